/*
 * Records a message in the file log, if enabled, and then as a document in the database logs
 * collection, with user, level name and host source. A failure on the database path is not thrown;
 * it becomes a Windows event log entry instead. Levels run from 1 (fatal) to 5 (debug).
 */
using SollaTra.model;
using SollaTra.model.helpers;
using MongoDB.Bson;
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace SollaTra.log
{
    class Logger
    {
        public const int LOG_LEVEL_DEBUG = 5;
        public const int LOG_LEVEL_INFO = 4;
        public const int LOG_LEVEL_WARN = 3;
        public const int LOG_LEVEL_ERROR = 2;
        public const int LOG_LEVEL_FATAL = 1;

        //
        // Writes to the log file and also to database if it can
        //
        public static void Write(String message, String user, int level)
        {
            try
            {
                // A null or empty user is replaced by the account the process runs under.
                if (user == null || user.Length == 0)
                {   // If null get the user that the service runs as
                    user = WindowsIdentity.GetCurrent().Name;
                }

                String logLevelStr = logLevelAsStr(level);
                // Write the log entry to the file
                FileLogger.Write("Log to Database: " + message);

                // Write the message to the database 
                var collection = MongoDbHelper.GetCollection(DbCollections.LOGS);
                string source = String.Format("ADCS Driver @ {0}", Network.GetFQDN());
                // Stored in local time; timestampStr keeps the same instant as fixed-format text.
                DateTime dateTimeNow = DateTime.Now;
                var toInsert = new BsonDocument {
                        { "timestamp", dateTimeNow },
                        { "timestampStr", dateTimeNow.ToString("yyyy-MM-dd HH:mm:ss.fff") },
                        { "username", user },
                        { "message", message },
                        { "logLevel", level },
                        { "logLevelStr", logLevelStr },
                        { "source", source }
                     };
                collection.InsertOne(toInsert);
            }
            catch (Exception)
            {
                // Reached for any exception in the try, including when DataBase has not been set
                // yet.
                WindowsEventLogger.LogEntry("Unable to connect to database at " + MongoDbHelper.GetCleanDatabaseUrl() + "\r\nWill try again in 10 seconds", EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// Unknown levels fall back to "Info": level 7 is stored with logLevel 7 and logLevelStr
        /// "Info".
        /// </summary>
        private static String logLevelAsStr(int logLevel)
        {
            switch (logLevel)
            {
                case LOG_LEVEL_DEBUG:
                    return "Debug";
                case LOG_LEVEL_INFO:
                    return "Info";
                case LOG_LEVEL_WARN:
                    return "Warning";
                case LOG_LEVEL_ERROR:
                    return "Error";
                case LOG_LEVEL_FATAL:
                    return "Fatal";
                default:
                    return "Info";
            }
        }
    }
}
