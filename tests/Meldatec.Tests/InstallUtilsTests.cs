using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Xunit;

namespace Meldatec.Tests
{
    public class InstallUtilsTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "gac-" + Guid.NewGuid().ToString("N"));

        public InstallUtilsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        string MakeAssembly(string name, bool strongNamed)
        {
            var assemblyName = new AssemblyName(name);
            if (strongNamed)
                assemblyName.KeyPair = new StrongNameKeyPair(new RSACryptoServiceProvider(1024).ExportCspBlob(true));
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Save, _dir);
            builder.DefineDynamicModule(name, name + ".dll").DefineType(name + ".Probe", TypeAttributes.Public).CreateType();
            builder.Save(name + ".dll");
            return Path.Combine(_dir, name + ".dll");
        }

        string RunInstallUtils(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Meldatec.InstallUtils.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MELDATEC_GAC_ROOT"] = _dir;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "InstallUtils did not exit");
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void InstallsIntoTheGacAndRemovesAgain()
        {
            string plain = MakeAssembly("GacPlainProbe", false);
            string signed = MakeAssembly("GacSignedProbe", true);
            string gacEntry = Path.Combine(_dir, "mono", "gac", "GacSignedProbe");

            string output = RunInstallUtils("/install", plain, signed);
            Assert.Contains("GAC[1]: failed to install!", output);
            Assert.Contains("GAC[2]: installing " + signed, output);
            Assert.DoesNotContain("GAC[2]: failed", output);
            Assert.Single(Directory.GetFiles(gacEntry, "GacSignedProbe.dll", SearchOption.AllDirectories));

            output = RunInstallUtils("/uninstall", signed);
            Assert.DoesNotContain("failed", output);
            Assert.False(Directory.Exists(gacEntry));
        }
    }
}
