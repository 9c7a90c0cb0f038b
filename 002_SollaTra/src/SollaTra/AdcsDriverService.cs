using SollaTra.crypto;
using SollaTra.log;
using SollaTra.model;
using SollaTra.model.helpers;
using SollaTra.Properties;
using SollaTra.processors;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Timers;

namespace SollaTra
{
    /// <summary>
    /// Windows service that loads the signing key, applies an optional database URL, sends a
    /// heartbeat and starts the processors.
    /// </summary>
    public class AdcsDriverService : ServiceBase
    {
        private static System.Timers.Timer agentRegisterTimer;

        private System.ComponentModel.IContainer components;

        public AdcsDriverService()
        {
            InitializeComponent();
        }

        /**
         * A timer to update the agent registry record in the mongodb database
         **/
        private void startTimers()
        {
            agentRegisterTimer = new Timer();
            // 30000 ms, so the heartbeat record is updated every 30 seconds.
            agentRegisterTimer.Interval = 30000; // in miliseconds
            agentRegisterTimer.Elapsed += OnAgentTimer;
            agentRegisterTimer.Enabled = true;
        }


        private void OnAgentTimer(Object source, ElapsedEventArgs e)
        {
            // A failed registration only writes an error event; the timer stays enabled and the
            // next tick tries again.
            try
            {
                //update the heartbeat
                MongoDbHelper.Register();
            }
            catch (Exception)
            {
                WindowsEventLogger.LogEntry("Unable to register. Check database is running and connection is not being blocked.", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Only the first argument is read; a missing or empty one leaves the stored URL unchanged.
        /// </summary>
        private void updateDatabaseUrl(string[] args)
        {
            // if this is a service start, args will be null, if this is a per run from command line, args will be populated
            if (args != null && args.Length > 0)
            {
                var dbUrl = args[0];
                if (dbUrl != null && dbUrl.Length > 0)
                {
                    MongoDbHelper.SetDatabaseUrl(dbUrl);
                    WindowsEventLogger.LogEntry("A new database URL was set. The service is now configured and ready to operate", EventLogEntryType.Information);
                }
            }
        }


        private bool initialise(string[] args)
        {
            try
            {
                //enable file logging if required. This operation is wrapped in a try catch so we don't interfere with the rest of the service if it fails.
                //No Exception will be thrown out
                try
                {
                    String fileLogging = Environment.GetEnvironmentVariable("ADCS_DRIVER_FILE_LOGGING");
                    if (fileLogging != null && fileLogging.Length > 0)
                    {
                        String fileLogValue = fileLogging.ToUpper();
                        // ToUpper makes the match case-insensitive; any other value, such as "1"
                        // or "yes", leaves file logging off.
                        if (fileLogValue.Equals("TRUE") || fileLogValue.Equals("ON"))
                        {
                            FileLogger.EnableFileLogging(true);
                        }
                    }

                }
                catch (Exception)
                {
                }

                //load local keypair for signing
                AgentCrypto.LoadKeyPair();

                //update the database url if required.
                updateDatabaseUrl(args);

                // Read after updateDatabaseUrl, so a URL passed in the start arguments is applied
                // before the configured flag is checked.
                if (!SollaTra.Properties.Settings.Default.Initialised)
                {
                    throw new Exception("The service has not yet been configured. Run the configuration utility to set the database URL");
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure here, including key loading, is logged, a stop is requested and OnStart
                // starts nothing.
                WindowsEventLogger.LogEntry("There was a problem during initialisation. " + e.Message + ". Service now stopping...", EventLogEntryType.Information);
                Stop();
                return false;
            }
        }

        /// <summary>
        /// initialise runs first so the key pair and database URL are loaded before the timer and
        /// processors start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            //perform any initialisation
            if (!this.initialise(args))
            {
                return;
            }

            //start timers
            this.startTimers();

            //start database processors
            DatabaseConnector.Start();
            TemplateProcessor.Start();
            CertificateProcessor.Start();
        }

        protected override void OnStop()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "CertdogAdcsDriver";
        }
    }
}
