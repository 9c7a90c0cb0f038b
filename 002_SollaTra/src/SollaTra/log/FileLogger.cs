/*
 * Appends timestamped lines to one shared log file, but only after EnableFileLogging(true) has
 * been called; until then Write returns at once. Each Write opens, writes and closes the file, and
 * any error is swallowed.
 */
using System;
using System.IO;
using System.Linq;

namespace SollaTra.log
{
    public class FileLogger
    {
        private static bool FILE_LOGGING_ENABLED = false;

        public static String LogFilename
        {
            get
            {
                var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The trailing separator lets the getter add the file name by plain concatenation;
                // the folder is created on demand at every read.
                path = Path.Combine(path, "Teltalin\\AdcsAgent\\");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path + "log.txt";
            }
        }

        public static void EnableFileLogging(bool enabled)
        {
            FILE_LOGGING_ENABLED = enabled;
        }

        //
        // Logs a message directory to the log file
        // This is useful for debugging or for events where connectivity to mongodb is down
        //
        public static void Write(String message)
        {
            if (!FILE_LOGGING_ENABLED)
            {
                return;
            }
            try
            {
                // ReadWrite sharing lets other handles keep the file open for reading or writing
                // while this line is appended.
                FileStream fs = new FileStream(LogFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter writer = new StreamWriter(fs);
                writer.WriteLine(DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss.fff - ") + message);
                writer.Close();
                writer.Dispose();
                fs.Close();
                fs.Dispose();
            }
            catch (Exception)
            {
                // Do nothing - certificate manager is the priority
            }
        }
    }
}
