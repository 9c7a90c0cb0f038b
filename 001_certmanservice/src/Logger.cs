/*
 * Writes messages to the Windows Application event log under one fixed source and event ID. If
 * creating the source or writing the entry fails, the message goes instead to a text file under
 * the machine's common application data folder. Neither path throws to the caller.
 */
using System;
using System.Linq;

namespace certman_service
{
    public class Logger
    {
        private static string EVENT_LOG_SOURCE = "Teltalin EzCert Service";
        private static int EVENT_LOG_ID = 7172;


        public enum LogType
        {
            /// <summary>
            /// ERROR becomes an Error entry and EVENT an Information entry.
            /// </summary>
            ERROR = 1,
            EVENT = 2
        }



        public static void WriteToEventLog(String message, LogType logType)
        {
            try
            {
                if (!System.Diagnostics.EventLog.SourceExists(EVENT_LOG_SOURCE))
                {
                    System.Diagnostics.EventLog.CreateEventSource(EVENT_LOG_SOURCE, "Application");
                }

                // Error is the default, so any value other than EVENT is logged as an error.
                System.Diagnostics.EventLogEntryType entryType = System.Diagnostics.EventLogEntryType.Error;
                if (logType == LogType.EVENT)
                {
                    entryType = System.Diagnostics.EventLogEntryType.Information;
                }

                System.Diagnostics.EventLog.WriteEntry(EVENT_LOG_SOURCE, message, entryType, EVENT_LOG_ID);
            }
            catch (Exception e)
            {
                WriteToFileLog("Unable to write to the event log. " + e.Message + " Message: " + message);
            }
        }



        /// <summary>
        /// Each read creates the folder if it is missing, so the path returned can always be opened
        /// for writing.
        /// </summary>
        public static String LogFilename
        {
            get
            {
                string commonAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                commonAppData = System.IO.Path.Combine(commonAppData, "Teltalin\\EzCert\\");
                if (!System.IO.Directory.Exists(commonAppData))
                {
                    System.IO.Directory.CreateDirectory(commonAppData);
                }

                return commonAppData + @"servicelog.txt";
            }
        }

        public static void WriteToFileLog(String message)
        {
            // Errors here are swallowed, because there is no further place to report them.
            try
            { 
                // Append creates the file when absent, and ReadWrite sharing lets other writers or
                // readers hold the file at the same time.
                using (System.IO.FileStream fs = new System.IO.FileStream(LogFilename, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fs))
                {
                    // The timestamp is UTC, with milliseconds, in front of each line.
                    writer.WriteLine(DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss.fff - ") + message);
                }
            }
            catch (Exception) { }
        }

    }
}
