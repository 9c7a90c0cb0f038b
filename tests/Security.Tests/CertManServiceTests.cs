/*
 * Exercises CertManService start and stop, CmManager's install-location lookup and Logger's event
 * log fallback against a real registry, real PowerShell scripts and a Mono local event log. Each
 * test builds a fresh temporary install folder with start and stop scripts in its bin folder, and
 * points the registry value, the credential store and the event log at it. Dispose deletes the
 * registry keys and the folder. Tests run one at a time because they share registry keys, process
 * environment variables and the static CertManService.MasterPassword. Scripts record what they saw
 * in seen.txt, which Seen reads back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using certman_service;
using certman_service.Properties;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Drives CertManService as mono-service does: OnStart with the start parameters, then OnStop,
    /// with the registry value, an install folder of small scripts and a local event log.
    /// </summary>
    public class CertManServiceTests : IDisposable
    {
        private static readonly string Key = CmSettings.Default.RegistryKeyName;
        private static readonly string AltKey = CmSettings.Default.AltRegistryKeyName;
        private static readonly string Value = CmSettings.Default.RegistryValueName;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder and starts
        /// with an empty credential store and event log.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "certman-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Exposes the protected OnStart and OnStop so tests can call them directly, without a
        /// service host.
        /// </summary>
        private class Service : CertManService
        {
            public void Start(params string[] args) { OnStart(args); }
            public void End() { OnStop(); }
        }

        public CertManServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            // Both paths lie under dir, so deleting dir in Dispose also removes stored passwords
            // and logged events.
            Environment.SetEnvironmentVariable("CREDENTIAL_STORE", Path.Combine(dir, "credentials"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "events"));
            Registry.LocalMachine.CreateSubKey(Key).SetValue(Value, dir);
            // The password is static and would otherwise carry over from the previous test.
            CertManService.MasterPassword = null;
            // The default scripts succeed, so tests that don't replace them see the success path.
            Script("start-tomcat.ps1", "exit 0");
            Script("stop-tomcat.ps1", "exit 0");
        }

        public void Dispose()
        {
            // The false argument avoids an exception when a test has already deleted Key, or never
            // created AltKey.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            Registry.LocalMachine.DeleteSubKeyTree(AltKey, false);
            Directory.Delete(dir, true);
        }

        private void Script(string name, string body)
        {
            File.WriteAllText(Path.Combine(dir, "bin", name), body + "\n");
        }

        private string Seen()
        {
            return File.ReadAllText(Path.Combine(dir, "seen.txt")).Trim();
        }

        private string SaveSeen(string value)
        {
            // Builds one PowerShell line that writes a double-quoted string to seen.txt, so
            // PowerShell expands any variable in value. For example, "$env:cmmasterpassword"
            // writes the password that the script received.
            return "\"" + value + "\" | Set-Content '" + Path.Combine(dir, "seen.txt") + "'";
        }

        private EventLogEntry[] Events()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
        }

        private string[] Messages()
        {
            return Events().Select(e => e.Message).ToArray();
        }

        [Fact]
        public void StartWithPasswordStoresItAndHandsItToTheStartScript()
        {
            // More on stderr than a pipe holds does not hold the start up.
            Script("start-tomcat.ps1", SaveSeen("$env:cmmasterpassword") + "\n[Console]::Error.WriteLine('x' * 200000)");

            // The 60-second wait makes a start that blocks on a full stderr pipe fail the test
            // instead of hanging the run.
            Assert.True(System.Threading.Tasks.Task.Run(() => new Service().Start("s3cret")).Wait(60000));

            Assert.Equal("s3cret", Seen());
            Assert.Equal("s3cret", CmCredentialStore.GetMasterPassword());
            // Message order matters: the password is stored before the start script runs.
            Assert.Equal(new[] { "A new master password was set", "The system has started OK" }, Messages());
        }

        [Fact]
        public void StartWithoutParameterUsesTheStoredPassword()
        {
            CmCredentialStore.SetMasterPassword("stored");
            Script("start-tomcat.ps1", SaveSeen("$env:cmmasterpassword"));

            new Service().Start();

            Assert.Equal("stored", Seen());
            Assert.Equal(new[] { "The system has started OK" }, Messages());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StartWithNoPasswordIsRefusedAndStops(bool emptyParameter)
        {
            // Both an empty argument list and a single empty string count as no password.
            new Service().Start(emptyParameter ? new[] { "" } : new string[0]);

            string[] messages = Messages();
            Assert.StartsWith("Unable to start the system. No master password has been set", messages[0]);
            Assert.Equal("The system has stopped OK", messages[1]);
        }

        [Fact]
        public void StartScriptFailureLogsTheWholeOutputAndStops()
        {
            Script("start-tomcat.ps1", "Write-Output 'first'\nWrite-Output 'second'\nWrite-Output 'third'\nexit 1");

            new Service().Start("pw");

            // Index 1 is used because entry 0 records that the new password was set.
            EventLogEntry failed = Events()[1];
            Assert.Equal(EventLogEntryType.Error, failed.EntryType);
            Assert.StartsWith("The system failed to start", failed.Message);
            // The check expects every output line, joined with CRLF, not just the first or last
            // line.
            Assert.Contains("first\r\nsecond\r\nthird\r\n", failed.Message);
            Assert.Equal("The system has stopped OK", Messages()[2]);
        }

        [Fact]
        public void StartScriptWithAnotherExitCodeIsLoggedAndTheServiceKeepsRunning()
        {
            Script("start-tomcat.ps1", "Write-Output 'odd'\nexit 7");

            new Service().Start("pw");

            string[] messages = Messages();
            // An exit code other than 0 or 1 is logged without a stop, so no third entry follows.
            Assert.Equal(2, messages.Length);
            Assert.StartsWith("During startup a return code of 7 was recieved", messages[1]);
            Assert.Contains("odd\r\n", messages[1]);
        }

        [Theory]
        [InlineData(0, "The system has stopped OK")]
        [InlineData(1, "The system failed to stop because the database could not be stopped")]
        [InlineData(2, "The database has stopped OK but the API service has failed to stop")]
        [InlineData(9, "During shutdown a return code of 9 was recieved")]
        public void StopRunsTheStopScriptWithoutThePassword(int exitCode, string expected)
        {
            CertManService.MasterPassword = "pw";
            // The brackets show what the variable expanded to. The expected "[]" means the stop
            // script saw no password even though one is set.
            Script("stop-tomcat.ps1", SaveSeen("[$env:cmmasterpassword]") + "\nexit " + exitCode);

            new Service().End();

            Assert.Equal("[]", Seen());
            Assert.StartsWith(expected, Messages().Single());
        }

        [Fact]
        public void InstallLocationFallsBackToTheAltRegistryKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Key);
            // The trailing backslash is expected back unchanged, so the lookup doesn't normalize
            // the path.
            Registry.LocalMachine.CreateSubKey(AltKey).SetValue(Value, dir + "\\");

            Assert.Equal(dir + "\\", new CmManager().GetInstallLocation());
        }

        [Fact]
        public void InstallLocationErrors()
        {
            // Checks three failures in turn: a path that is missing on disk, a missing value, then
            // a missing key.
            Registry.LocalMachine.CreateSubKey(Key).SetValue(Value, Path.Combine(dir, "gone"));
            Exception e = Assert.Throws<Exception>(() => new CmManager().GetInstallLocation());
            Assert.Contains("does not exist on the file system", e.Message);

            Registry.LocalMachine.CreateSubKey(Key).DeleteValue(Value);
            e = Assert.Throws<Exception>(() => new CmManager().GetInstallLocation());
            Assert.Contains("the value for the location was empty", e.Message);

            Registry.LocalMachine.DeleteSubKeyTree(Key);
            e = Assert.Throws<Exception>(() => new CmManager().GetInstallLocation());
            // The key-missing error is wrapped once, so its prefix appears twice.
            Assert.StartsWith("Unable to obtain the installation location. Error: Unable to obtain the installation location. Either", e.Message);

            new Service().Start("pw");
            // The failure is entry 1, after the new-password entry.
            Assert.StartsWith("Unable to start the system. Unable to obtain the installation location", Messages()[1]);
        }

        [Fact]
        public void EventsGoToTheApplicationLogElseToTheFileLog()
        {
            Logger.WriteToEventLog("informed", Logger.LogType.EVENT);
            Logger.WriteToEventLog("failed", Logger.LogType.ERROR);
            Assert.Equal(new[] { EventLogEntryType.Information, EventLogEntryType.Error }, Events().Select(e => e.EntryType).ToArray());

            string message = "lost event " + Guid.NewGuid();
            // An unsupported log type makes the event log write fail. Logger then appends the
            // error and the original message to Logger.LogFilename.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "unsupported");
            Logger.WriteToEventLog(message, Logger.LogType.ERROR);

            Assert.Contains("Unable to write to the event log. ", File.ReadAllText(Logger.LogFilename));
            Assert.Contains(message, File.ReadAllText(Logger.LogFilename));
        }
    }
}
