using System;
using System.Diagnostics;
using System.Threading;

using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

using Meldatec.Instrumentation;
using MeldatecMedia = Meldatec.MediaService;

namespace Meldatec.Diagnostics
{
    /// <summary>
    /// Sends error reports to the logging web service, showing a blocking dialog unless asked to
    /// stay silent.
    /// </summary>
    public static class Reporter
    {
        #region Methods

        public delegate void SendDiagnosticsDelegate();

        #region Report

        public static void Report(ReportEvent e, bool silent)
        {
            Report(e, silent, false, null);
        }

        public static void Report(ReportEvent e, bool silent, bool databaseFailure, string databaseFile)
        {
            // A null event returns at once without showing any dialog.
            if (e == null) { return; }

            ManualResetEvent showDialogDone = null;
            // A database failure always shows its dialog, even when silent is true.
            if (databaseFailure)
            {
                showDialogDone = new ManualResetEvent(false);
                Thread showDialogThread = new Thread(ShowDatabaseDialogThread);
                showDialogThread.Name = "Show Dialog Thread";
                // WPF and Windows Forms dialogs need an STA thread, which a caller on a pool or
                // MTA thread may not supply.
                showDialogThread.SetApartmentState(ApartmentState.STA);
                showDialogThread.Start(new object[] { e, showDialogDone, databaseFile});
            }
            else if (!silent)
            {
                // Bring up a fatal error dialog in its own thread, and wait until this method has at least finished trying
                // to send the error report over the internet.
                showDialogDone = new ManualResetEvent(false);
                Thread showDialogThread = new Thread(ShowDialogThread);
                showDialogThread.Name = "Show Dialog Thread";
                showDialogThread.SetApartmentState(ApartmentState.STA);
                showDialogThread.Start(new object[] { e, showDialogDone });
            }
            else
            {
                // Created already signalled so the final WaitOne returns immediately when no
                // dialog is shown.
                showDialogDone = new ManualResetEvent(true);
            }

            // This spews a lot of reports at us (it tends to crash the application in loops, so don't send infinite # of reports!
            if (Interlocked.Increment(ref _reportsThisSession) > MaximumReportsPerSession) { return; }

            // TestIsOnline is tried only when the cached state says offline. Returning here also
            // skips waiting for the dialog.
            if (!Backend.Connectivity.IsConnected && !Backend.Connectivity.TestIsOnline())
            {
                QueueReport(e);
                return;
            }
            else
            {
                MeldatecMedia.MediaService service = GetService();

                // The send happens while the dialog is still up, so the user is not kept waiting
                // for the network after dismissing it.
                SubmitReport(service, e);
            }

            // Wait until the dialog has been dismissed, then return to caller.
            showDialogDone.WaitOne();
        }

        private static void ShowDialogThread(object state)
        {
            object[] stateArray = state as object[];
            ReportEvent e = stateArray[0] as ReportEvent;
            ManualResetEvent dialogDone = stateArray[1] as ManualResetEvent;

            FatalErrorDialog fatal = new FatalErrorDialog(e);
            fatal.ShowDialog();

            dialogDone.Set();
        }

        private static void ShowDatabaseDialogThread(object state)
        {
            object[] stateArray = state as object[];
            ReportEvent e = stateArray[0] as ReportEvent;
            ManualResetEvent dialogDone = stateArray[1] as ManualResetEvent;
            string databaseFile = stateArray[2] as string;

            // The ReportEvent is unpacked but not passed on; this dialog only shows the database
            // file.
            DatabaseFailureDialog db = new DatabaseFailureDialog(databaseFile);
            db.ShowDialog();

            dialogDone.Set();
        }

        #endregion

        #region ReplayQueuedReports
        public static void ReplayQueuedReports()
        {
            GetService();
        }
        #endregion

        #region Private

        private static MeldatecMedia.MediaService GetService()
        {
            // Each call builds a new proxy using the current Windows credentials and a 10-second
            // timeout.
            return new MeldatecMedia.MediaService()
            {
                Credentials = System.Net.CredentialCache.DefaultCredentials,
                Timeout = 10 * 1000
            };
        }

        private static void QueueReport(ReportEvent e)
        {
            // Just disregard the queuing system as there are problems.
        }

        /// <summary>
        /// Submits an error report to the server.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="e"></param>
        private static bool SubmitReport(MeldatecMedia.MediaService service, ReportEvent e)
        {
            using (MeasureBlock block = new MeasureBlock("Report Submit"))
            {
                // These errors really suck - many times though, we just need to wait a little bit and retry the upload
                for (int i = 0; i <= 3; i++)
                {
                    try
                    {
                        if (e.Exceptions != null)
                        {
                            // When Exceptions is set, Errors is not sent.
                            service.LogException(e.SessionCookie, e.Events, e.Exceptions);
                        }
                        else
                        {
                            service.LogError(e.SessionCookie, e.Events, e.Errors);
                        }

                        break;
                    }
                    catch
                    {
                        // Only the last failure gives up. Returning here also skips the
                        // diagnostics callback.
                        if (i == 3)
                        {
                            // Lame, we tried, but the website just didn't accept the error report.
                            return false;
                        }
                        // Otherwise just retry.
                    }
                }

                double elapsed = block.Elapsed;
            }

            // Trigger another thread to send diagnostics log files, if we should.
            if (SendDiagnosticsLogs && (SendDiagnosticsCallback != null))
            {
                SendDiagnosticsCallback();
            }

            return true;
        }
        #endregion

        #endregion



        private static object _syncRoot = new object();

        
        /// <summary>
        /// Shared by all threads through Interlocked.Increment in Report.
        /// </summary>
        private const int MaximumReportsPerSession = 50; // This prevents some runaway errors from sending 100+ error reports during a session

        private static int _reportsThisSession;

        /// <summary>
        /// Stores information about the current version of the software, so creating a <see cref="Meldatec.Diagnostics.Report"/> doesn't
        /// require referencing the Meldatec.Utilities assembly.
        /// </summary>
        public static string CurrentVersionString = String.Empty;

        /// <summary>
        /// This hook is set by the store software.  If the report reporter is instructed to send recent activity logs, then it uses
        ///  this delegate to signal a background thread to do so.   The background thread will delete them as well, and has the ability
        /// to retry a send if there is an error reason why it can't connect.
        /// </summary>
        public static SendDiagnosticsDelegate SendDiagnosticsCallback;

        /// <summary>
        /// This flag is set by the store software.  If true, any error that causes a send to the meldatec error logging website is
        /// supplemented with the previous hour's Meldatec Activity logs, allowing us to trace what the customer has been doing prior
        /// to the failure.
        /// </summary>
        public static bool SendDiagnosticsLogs;
    }
}
