/*
 * Keeps the MongoDB connection up from a single background loop. Every 30 seconds, if
 * DatabaseIsConnected is false, it calls MongoDbHelper.ConnectToDatabase. Success is reported to
 * the Windows event log and the main Logger; failure goes to the event log only. It then probes
 * DatabaseIsAlive and clears the flag on failure, so the certificate workers pause and this loop
 * reconnects on its next pass.
 */
using System;
using System.Threading;
using SollaTra.log;
using SollaTra.model.helpers;
using SollaTra.utils;

namespace SollaTra.processors
{
    class DatabaseConnector
    {
        public static void Start()
        {
            DatabaseConnectorThread connectorThread = new DatabaseConnectorThread();
            Thread workerThread = new Thread(connectorThread.ConnectToDatabase);
            workerThread.IsBackground = true;
            workerThread.Start();
        }
    }

    public class DatabaseConnectorThread
    {
        /// <summary>
        /// Used both for the sleep and in the retry message, so the logged wait matches the real
        /// one.
        /// </summary>
        private static int TIME_BETWEEN_RETRIES_SECS = 30;

        public void ConnectToDatabase()
        {
            // At this point, we know the database connection string and everything else is OK 
            // but we need to connect to it here.
            while (true)
            {
                if (!MongoDbHelper.DatabaseIsConnected)
                {
                    try
                    {
                        MongoDbHelper.ConnectToDatabase();
                        WindowsEventLogger.LogEntry("Connected to database OK. Future logging will go to the database unless the database fails", System.Diagnostics.EventLogEntryType.Information);
                        SollaTra.log.Logger.Write("ADCS Agent started OK", null, SollaTra.log.Logger.LOG_LEVEL_INFO);
                    }

                    catch (Exception e)
                    {
                        WindowsEventLogger.LogEntry("Unable to connect to database at " + MongoDbHelper.GetCleanDatabaseUrl() + "\r\nDetails: " + e.Message + "\r\nWill try again in " + TIME_BETWEEN_RETRIES_SECS + " seconds", System.Diagnostics.EventLogEntryType.Error);
                    }
                }

                // We should also check if we're still able to connect
                if (!MongoDbHelper.DatabaseIsAlive())
                {
                    MongoDbHelper.DatabaseIsConnected = false;
                }

                Thread.Sleep(TIME_BETWEEN_RETRIES_SECS * 1000);
            }
        }
    }
}
