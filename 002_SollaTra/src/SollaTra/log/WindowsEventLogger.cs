/*
 * Writes a message to the Application event log under a fixed source and event ID, registering the
 * source on first use, and copies it to FileLogger.
 */
using System;
using System.Diagnostics;
namespace SollaTra.log
{
    public class WindowsEventLogger
    {
        public static int EVENTLOGID = 7171;
        public static string EventLogName = "Application";
        public static string EventLogSource = "CertdogAdcsDriver";
        public static void LogEntry(string message, EventLogEntryType type)
        {
            try
            {
                if (!EventLog.SourceExists(EventLogSource))
                {
                    // Creating an event source needs administrative rights; any failure is caught
                    // below and only printed to the console.
                    EventLog.CreateEventSource(EventLogSource, EventLogName);
                }
                EventLog.WriteEntry(EventLogSource, message, type, EVENTLOGID);
                // This runs only after the event log write succeeds, so a failed write skips the
                // file copy too.
                FileLogger.Write("Log to EventLog: " + message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
