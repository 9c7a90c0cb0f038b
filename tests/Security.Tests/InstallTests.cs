/*
 * Runs mono's installutil on each listed service's assembly from that assembly's own folder. The
 * test passes only when installutil exits with 0 and its standard output contains
 * "OnAfterInstall". The installutil path is fixed to the mono 4.5 profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class InstallTests
    {
        [Theory]
        [InlineData(typeof(certman_service.CertManService))]
        [InlineData(typeof(SollaTra.AdcsDriverService))]
        public void InstallUtilFindsTheProjectInstaller(Type service)
        {
            // installutil takes an argument that starts with '/' for an option, so the path is relative.
            string exe = service.Assembly.Location;
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + Path.GetFileName(exe))
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, because waiting first could block
                // once the redirected pipe filled.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("OnAfterInstall", output);
            }
        }
    }
}
