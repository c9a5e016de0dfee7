using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Meldatec.Backend;
using Meldatec.Shell;
using Xunit;

namespace Meldatec.Tests
{
    /// <summary>
    /// A device import from the shell wrapper, and one from the program's command line, reach
    /// Acquisition.ImportRequested the way the Cache subscribes to it.
    /// </summary>
    public class ImportHandOffTests : IDisposable
    {
        const string Device = @"{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\0001";

        readonly string _dir = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));
        readonly List<AcquisitionEventArgs> _requested = new List<AcquisitionEventArgs>();

        public ImportHandOffTests()
        {
            Directory.CreateDirectory(_dir);
            Acquisition.ImportWaiting += Acquisition_ImportWaiting;
            Acquisition.ImportRequested += Acquisition_ImportRequested;
        }

        public void Dispose()
        {
            Acquisition.ImportWaiting -= Acquisition_ImportWaiting;
            Acquisition.ImportRequested -= Acquisition_ImportRequested;
            Directory.Delete(_dir, true);
        }

        void Acquisition_ImportWaiting(object sender, EventArgs e)
        {
            Acquisition.FlushPendingImports();
        }

        void Acquisition_ImportRequested(object sender, AcquisitionEventArgs e)
        {
            lock (_requested)
                _requested.Add(e);
        }

        /// <summary>
        /// Runs the wrapper under Xvfb with its temp folder set to this test's folder, which holds
        /// its log file and (under Mono, as the socket CoreFxPipe_&lt;name&gt;) the pipe it connects to.
        /// </summary>
        int RunWrapperToListener(params string[] args)
        {
            string wrapper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Meldatec.ShellWrapper.exe");
            var info = new ProcessStartInfo("xvfb-run", "-a timeout 60 mono \"" + wrapper + "\" \"" + string.Join("\" \"", args) + "\"");
            info.UseShellExecute = false;
            info.EnvironmentVariables["TMPDIR"] = _dir;
            using (new ImportListener(Path.Combine(_dir, "CoreFxPipe_" + Launcher.PipeName)))
            using (Process process = Process.Start(info))
            {
                Assert.True(process.WaitForExit(90000), "the wrapper did not exit");
                return process.ExitCode;
            }
        }

        string Log()
        {
            return File.ReadAllText(Path.Combine(_dir, "Meldatec.ShellWrapper.log"));
        }

        [Fact]
        public void WrapperHandsTheStillImageDeviceToTheRunningProgram()
        {
            Assert.Equal(0, RunWrapperToListener("/import", "sti", "/StiDevice:" + Device, "/StiEvent:{A6C5A715-8C6E-11D2-977A-0000F87A926F}"));

            var request = Assert.Single(_requested);
            Assert.Equal(ImportType.Scanner, request.Type);
            Assert.Equal(Device, request.Path);
            Assert.Contains("Arg: /StiDevice:" + Device, Log());
            Assert.Contains("device_id: " + Device, Log());
        }

        [Fact]
        public void WrapperWithoutDeviceOnlyLogsIt()
        {
            Assert.Equal(0, RunWrapperToListener("/import", "sti"));

            Assert.Empty(_requested);
            Assert.Contains("No device_id found", Log());
        }

        [Fact]
        public void CommandLineImportReachesAcquisition()
        {
            Assert.True(ImportListener.EnqueueCommandLine(new[] { "/import", "scanner", "/photos/scan 1" }));
            Assert.False(ImportListener.EnqueueCommandLine(new[] { "/import", "camera", "/photos/scan 2" }));

            var request = Assert.Single(_requested);
            Assert.Equal(ImportType.Scanner, request.Type);
            Assert.Equal("/photos/scan 1", request.Path);
        }
    }
}
