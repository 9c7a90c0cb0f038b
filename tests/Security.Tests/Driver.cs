using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using SollaTra;
using SollaTra.log;

namespace Security.Tests
{
    /// <summary>
    /// The ADCS driver run as a user runs it: SollaTra.exe under mono-service, with its own HOME
    /// (settings and key container), event log folder and environment, against a MongoDB stand-in.
    /// </summary>
    public class Driver
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "driver-" + Guid.NewGuid().ToString("N"));
        private Process process;

        public Driver()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "home", ".local", "share"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "events"));
        }

        public static IMongoDatabase Database(int port)
        {
            return new MongoClient("mongodb://127.0.0.1:" + port).GetDatabase("certman");
        }

        public static IMongoCollection<BsonDocument> Collection(int port, string name)
        {
            return Database(port).GetCollection<BsonDocument>(name);
        }

        public void Start(params string[] args)
        {
            // Started in the folder of SollaTra.exe, as the README does: elsewhere Mono keeps the
            // settings beside the exe instead of under HOME.
            string exe = typeof(AdcsDriverService).Assembly.Location;
            var start = new ProcessStartInfo("sh", "-c 'exec mono-service --debug -l:\"$0/lock\" SollaTra.exe \"$@\" >> \"$0/out.txt\" 2>&1' " + Folder + " " + string.Join(" ", args))
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false
            };
            start.EnvironmentVariables["HOME"] = Path.Combine(Folder, "home");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["ADCS_DRIVER_FILE_LOGGING"] = "on";
            start.EnvironmentVariables["ADCS_DRIVER_THREADS"] = "3";
            start.EnvironmentVariables["CERTSRV_HOME"] = TestCa.Home;
            start.EnvironmentVariables["CREDENTIAL_STORE"] = Path.Combine(Folder, "credentials");
            process = Process.Start(start);
        }

        /// <summary>kill -TERM, and true when the process then ends.</summary>
        public bool Stop()
        {
            if (process == null || process.HasExited)
            {
                return true;
            }
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            if (process.WaitForExit(20000))
            {
                return true;
            }
            process.Kill();
            return false;
        }

        /// <summary>The messages of the driver's events, read from the files of the local event log.</summary>
        public string[] Events()
        {
            string folder = Path.Combine(Folder, "events", "Application");
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return Directory.GetFiles(folder, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(File.ReadAllLines).Where(lines => lines.Length > 6 && lines[2] == "Source: " + WindowsEventLogger.EventLogSource)
                .Select(lines => string.Join("\n", lines.Skip(6)).TrimEnd('\0')).ToArray();
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Waited " + seconds + " s in vain");
                }
                Thread.Sleep(250);
            }
        }

        public static bool Logged(int port, string message)
        {
            return Collection(port, "logs").Find(new BsonDocument("message", message)).Any();
        }

        /// <summary>The driver's key pair, from the key container in its HOME.</summary>
        public RSACryptoServiceProvider Key()
        {
            string xml = File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "home", ".config", ".mono", "keypairs")).Single());
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue>"), xml.IndexOf("</RSAKeyValue>") + 14 - xml.IndexOf("<RSAKeyValue>")));
            return rsa;
        }

        /// <summary>A setting as the driver saved it in its user.config.</summary>
        public string Setting(string name)
        {
            string config = File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "home"), "user.config", SearchOption.AllDirectories).Single());
            int at = config.IndexOf("<value>", config.IndexOf("name=\"" + name + "\"")) + 7;
            return config.Substring(at, config.IndexOf("</value>", at) - at);
        }
    }
}
