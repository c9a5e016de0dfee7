/*
 * Reads the arguments passed to the process, keeps the first one containing "StiDevice", and
 * extracts a device id from it to start a scanner import through Launcher.LaunchImport. All
 * arguments and progress are written to a trace log in the temp folder. A false result from the
 * launcher, or any exception, is shown to the user in an error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Meldatec.Shell;

namespace Meldatec.ShellWrapper
{
    class Program
    {
        static void Main(string[] args)
        {
            // initialize
            string outFile = Path.Combine(Path.GetTempPath(), "Meldatec.ShellWrapper.log"); 
            TextWriterTraceListener myListener = new TextWriterTraceListener(outFile);
            Trace.Listeners.Add(myListener);
            // AutoFlush writes each trace line to the file at once, so the log stays complete even
            // if the process ends abruptly.
            Trace.AutoFlush = true;
            
            // write args out
            foreach (string s in args)
            {
                Trace.WriteLine("Arg: " + s);
            }

            // parse and launch import wizard
            try
            {
                string deviceId = string.Empty;
                foreach (string arg in args)
                {
                    // Only the first matching argument is used; if none matches, deviceId stays
                    // empty and the regex match below fails.
                    if (arg.IndexOf("StiDevice") >= 0)
                    {
                        deviceId = arg;
                        break;
                    }
                }
                // The capture runs from the first '{' to the end of the string, so
                // "StiDevice:{ABC}\0001" gives "{ABC}\0001".
                Regex rx = new Regex("(?<device_id>\\{.*}.*)");
                Match match = rx.Match(deviceId);
                if (match.Success)
                {
                    // got device_id
                    deviceId = match.Groups["device_id"].Value;
                }
                else
                {
                    Trace.WriteLine("No device_id found");
                    return;
                }

                Trace.WriteLine("device_id: " + deviceId);
                
                // launch wizard
                bool retVal = Launcher.LaunchImport(ImportType.Scanner, deviceId);
                if (!retVal)
                {
                    // error occured
                    string msg = "Oops!\n\n";
                    msg += "Error occured during import.";
                    MessageBox.Show(msg, "Meldatec Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before the dialog is shown, because MessageBox.Show
                // blocks until the user closes it.
                Trace.WriteLine(ex.ToString());
                string msg = "Oops!\n\n";
                msg += "Meldatec has encountered a serious problem from which it cannot recover.\n\n";
                msg += ex.ToString();
                MessageBox.Show(msg, "Meldatec Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
