/*
 * Installs or removes assemblies in the global assembly cache, or registers or unregisters them,
 * through System.EnterpriseServices.Internal.Publish. The first argument picks the action, and
 * each later argument is a path passed in turn to one shared Publish instance. An unrecognized
 * first argument does nothing.
 */
using System;
using System.EnterpriseServices.Internal;

namespace Meldatec.InstallUtils
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments the program exits before creating a Publish object.
            if (args.Length == 0)
                return;

            Publish _Publish = new Publish();

            // Switch matching is exact and case-sensitive, so "/Install" matches no branch and
            // nothing happens.
            if (args[0] == "/install")
            {
                // The index starts at 1 because args[0] is the switch, and n is also the number
                // printed in each log line, so the second path is logged as GAC[2].
                for (int n = 1; n < args.Length; n++)
                {
                    Console.WriteLine("GAC[" + n + "]: installing " + args[n]);
                    // Each path has its own try, so a failure is printed with its full exception
                    // text and the loop goes on to the next path.
                    try
                    {
                        _Publish.GacInstall(args[n]);
                    }
                    catch (Exception ex)
                    {
                        // Failures are only printed, so the void Main still ends with exit code 0.
                        Console.WriteLine("GAC[" + n + "]: failed to install! " + ex.ToString());
                    }
                }
            }
            else if (args[0] == "/uninstall")
            {
                for (int n = 1; n < args.Length; n++)
                {
                    Console.WriteLine("GAC[" + n + "]: uninstalling " + args[n]);
                    try
                    {
                        _Publish.GacRemove(args[n]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("GAC[" + n + "]: failed to uninstall! " + ex.ToString());
                    }
                }
            }
            else if (args[0] == "/register")
            {
                // This branch follows the GAC pattern, but logs under the REGASM tag.
                for (int n = 1; n < args.Length; n++)
                {
                    Console.WriteLine("REGASM[" + n + "]: registering " + args[n]);
                    try
                    {
                        _Publish.RegisterAssembly(args[n]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("REGASM[" + n + "]: failed to register! " + ex.ToString());
                    }
                }
            }
            else if (args[0] == "/unregister")
            {
                for (int n = 1; n < args.Length; n++)
                {
                    Console.WriteLine("REGASM[" + n + "]: unregistering " + args[n]);
                    try
                    {
                        _Publish.UnRegisterAssembly(args[n]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("REGASM[" + n + "]: failed to unregister! " + ex.ToString());
                    }
                }
            }
        }
    }
}
