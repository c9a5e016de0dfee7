// Stand-in for System.EnterpriseServices.Internal.Publish, compiled into Meldatec.InstallUtils off
// Windows only: Mono ships that class, but every member of it throws NotImplementedException.
// GacInstall/GacRemove do the real work with Mono's gacutil; the GAC root is taken from the setting
// MELDATEC_GAC_ROOT (environment) when it is set, else gacutil's own GAC is used. There is no COM
// registry here, so RegisterAssembly/UnRegisterAssembly only say so.
using System;
using System.Diagnostics;
using System.Reflection;

namespace Meldatec.InstallUtils
{
    class Publish
    {
        public void GacInstall(string assemblyPath)
        {
            Gacutil("-i \"" + assemblyPath + "\"");
        }

        public void GacRemove(string assemblyPath)
        {
            Gacutil("-u \"" + AssemblyName.GetAssemblyName(assemblyPath).FullName + "\"");
        }

        public void RegisterAssembly(string assemblyPath)
        {
            Console.WriteLine("No COM registry on this system: " + assemblyPath + " is not registered.");
        }

        public void UnRegisterAssembly(string assemblyPath)
        {
            Console.WriteLine("No COM registry on this system: " + assemblyPath + " is not unregistered.");
        }

        static void Gacutil(string arguments)
        {
            string root = Environment.GetEnvironmentVariable("MELDATEC_GAC_ROOT");
            if (!string.IsNullOrEmpty(root))
                arguments += " -root \"" + root + "\"";

            ProcessStartInfo info = new ProcessStartInfo("gacutil", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("gacutil " + arguments + ": " + output.Trim());
            }
        }
    }
}
