/*
 * Runs as a Windows service that starts and stops the application by running PowerShell scripts
 * from the `bin` folder of the install location recorded in the registry. On start, the master
 * password is resolved before anything else, then passed to the start script through CmManager.
 * The password comes from the first start argument, which is also saved to the credential store,
 * or else from the stored credential. Each start and stop creates its own CmManager, so the script
 * output logged belongs to that call only. Script exit codes are turned into event log entries
 * that carry the script's captured output.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace certman_service
{
    public class CertManService : ServiceBase
    {
        /// <summary>
        /// Static and shared by every instance; manageMasterPassword sets it and OnStart then hands
        /// it to the start script, so it must be set before the script runs.
        /// </summary>
        public static String MasterPassword;
        public static string RegistryLocationKey = "Software\\Teltalin\\EzCert";
        public static string LocationContainer = "InstallLocation";

        private System.ComponentModel.IContainer components = null;

        public CertManService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With no arguments the stored credential is read. With a non-empty first argument, that
        /// value is used and also saved for later starts. If the first argument is null or empty,
        /// neither path runs and the field keeps its earlier value. On a first start with args
        /// {""}, the field is still null, so the check below throws.
        /// </summary>
        private void manageMasterPassword(string[] args)
        {
            if(args == null || args.Length == 0)
            { 
                MasterPassword = CmCredentialStore.GetMasterPassword();
            }
            else
            { 
                String masterPasswordInput = args[0];
                if (masterPasswordInput != null && masterPasswordInput.Length > 0)
                {
                    MasterPassword = masterPasswordInput;
                    CmCredentialStore.SetMasterPassword(masterPasswordInput);
                    Logger.WriteToEventLog("A new master password was set", Logger.LogType.EVENT);
                }
            }
            // This one check covers both branches; the exception reaches OnStart's catch, which
            // logs it and stops the service.
            if (MasterPassword == null || MasterPassword.Length == 0)
            {
                throw new Exception("No master password has been set. Run the set master password script");
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                CmManager install = new CmManager();

                // Resolved before the install lookup, so a missing password stops the service
                // without any script being run.
                manageMasterPassword(args);

                // GetInstallLocation always ends in a backslash, so a registered "C:\App" gives
                // the working directory "C:\App\bin".
                String workingDirectory = install.GetInstallLocation() + "bin";
                String startScript = workingDirectory + "\\" + certman_service.Properties.CmSettings.Default.StartScript;

                int exitCode = install.RunPowershellScript(startScript, workingDirectory, MasterPassword);
                if (exitCode == 0)
                {
                    Logger.WriteToEventLog("The system has started OK", Logger.LogType.EVENT);
                }
                else if (exitCode == 1 || exitCode == 2)
                {
                    Logger.WriteToEventLog("The system failed to start.\r\n" +
                        "The output from the " + startScript + " script was:\r\n" + install.GetScriptOutput() + "\r\n" +
                        "Check the system was installed correctly and no changes have been made to the file system\r\n" +
                        "Confirm the correct privileges are in place to run the script\r\n" +
                        "If the script can be run from a powershell window OK then this indicates that this service does not have the correct permissions", Logger.LogType.ERROR);
                    // Only exit codes 1 and 2 stop the service; any other non-zero code is logged
                    // below, but the service keeps running.
                    Stop();
                }
                else
                {
                    Logger.WriteToEventLog("During startup a return code of " + exitCode +
                        " was recieved when running " + startScript + "\r\n" +
                        "The output from the script was:\r\n" + install.GetScriptOutput() + "\r\n", Logger.LogType.ERROR);
                }
            }
            catch (Exception e)
            {
                // Password errors, registry or missing-directory errors and a missing script file
                // all end up here, with only the wrapped message logged.
                Logger.WriteToEventLog("Unable to start the system. " + e.Message, Logger.LogType.ERROR);
                Stop();
            }
        }

        protected override void OnStop()
        {
            try
            { 
                // A fresh instance, so the output logged below comes only from the stop script and
                // not from the earlier start run.
                CmManager install = new CmManager();
                String workingDirectory = install.GetInstallLocation() + "bin";
                String stopScript = workingDirectory + "\\" + certman_service.Properties.CmSettings.Default.StopScript;

                // A null password means the stop script gets no password environment variable.
                int exitCode = install.RunPowershellScript(stopScript, workingDirectory, null);
                if (exitCode == 0)
                {
                    Logger.WriteToEventLog("The system has stopped OK", Logger.LogType.EVENT);
                }
                else if (exitCode == 1)
                {
                    Logger.WriteToEventLog("The system failed to stop because the database could not be stopped\r\n" +
                        "The output from the " + stopScript + " script was:\r\n" + install.GetScriptOutput() + "\r\n" +
                        "Confirm the correct privileges are in place to run the script\r\n" +
                        "If the script can be run from a powershell window OK then this indicates that this service does not have the correct permissions\r\n" +
                        "Run this script (or the specific stop-db.ps1 script) manually from an elevated powershell to manually stop the service", Logger.LogType.ERROR);
                }
                else if (exitCode == 2)
                {
                    Logger.WriteToEventLog("The database has stopped OK but the API service has failed to stop\r\n" +
                        "The output from the " + stopScript + " script was:\r\n" + install.GetScriptOutput() + "\r\n" +
                        "Check that no changes have been made to the file system\r\n" +
                        "Confirm the correct privileges are in place to run the script\r\n" +
                        "If the script can be run from a powershell window OK then this indicates that this service does not have the correct permissions\r\n" +
                        "Run this script (or the specific stop-api.ps1 script) manually from an elevated powershell to manually stop the service", Logger.LogType.ERROR);
                }
                else
                {
                    Logger.WriteToEventLog("During shutdown a return code of " + exitCode +
                        " was recieved when running " + stopScript + "\r\n" +
                        "The output from the script was:\r\n" + install.GetScriptOutput() + "\r\n", Logger.LogType.ERROR);
                }
            }
            catch (Exception e)
            {
                // Failures during stop are only logged; nothing is retried, and the service stop
                // still proceeds.
                Logger.WriteToEventLog("Unable to stop the system. " + e.Message, Logger.LogType.ERROR);
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This name matches the ServiceName set in the installer's designer code; the service
        /// control manager finds the service by that name.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Teltalin CertDog Service";
        }
    }
}
