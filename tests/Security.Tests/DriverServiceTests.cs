/*
 * Tests the driver's start-up, database connection, registration and logging, each test with its
 * own local MongoDB server and Driver folder that Dispose stops. Some tests run SollaTra.exe as a
 * separate process and observe it only through the database, its event log files, its user.config
 * and its key container. Others call MongoDbHelper and Logger in this process after pointing
 * MongoDbHelper.DataBase at the test server.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoServer;
using SollaTra.crypto;
using SollaTra.log;
using SollaTra.model.helpers;
using Xunit;

namespace Security.Tests
{
    public class DriverServiceTests : IDisposable
    {
        private readonly Server server = new Server(0);
        private readonly Driver driver = new Driver();

        public DriverServiceTests()
        {
            server.Start();
        }

        public void Dispose()
        {
            // Driver.Stop returns at once when no process was started or it has already ended, so
            // tests that stop it themselves or never start it still dispose normally.
            driver.Stop();
            server.Stop();
        }

        private string Url
        {
            get { return "mongodb://127.0.0.1:" + server.Port; }
        }

        /// <summary>
        /// Opened with FileShare.ReadWrite so the log can be read while a logger holds it, and only
        /// the text past the given byte offset is returned.
        /// </summary>
        private static string FileLogAfter(long length)
        {
            using (var reader = new StreamReader(new FileStream(FileLogger.LogFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(length, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void FirstStartStoresTheUrlEncryptedAndConnectsAndLaterStartsUseIt()
        {
            // The file log's length is taken before the start, so only text added by this run is
            // searched.
            long logLength = new FileInfo(FileLogger.LogFilename).Length;
            driver.Start(Url);
            Driver.WaitFor(() => Driver.Logged(server.Port, "ADCS Agent started OK"), 30);

            Assert.StartsWith("A new database URL was set", driver.Events()[0]);
            string stored = driver.Setting("DatabaseConnectionString");
            // The stored setting is base64 RSA ciphertext; decrypting it with the key pair from
            // the driver's HOME, PKCS#1 v1.5 padding, gives back the ASCII URL.
            Assert.Equal(Url, Encoding.ASCII.GetString(driver.Key().Decrypt(Convert.FromBase64String(stored), false)));
            Assert.Contains("Log to EventLog: A new database URL was set", FileLogAfter(logLength));
            Assert.True(driver.Stop());

            // Started again without arguments, the driver must use the stored URL; a second
            // start-up log entry shows it connected.
            driver.Start();
            Driver.WaitFor(() => Driver.Collection(server.Port, "logs").Find(new BsonDocument("message", "ADCS Agent started OK")).ToList().Count == 2, 30);
            Assert.True(driver.Stop());
        }

        [Fact]
        public void StartWithNoUrlEverStoredStops()
        {
            driver.Start();
            Driver.WaitFor(() => driver.Events().Length > 0, 30);
            // With no URL given and none stored, initialisation reports that the service is
            // unconfigured.
            Assert.StartsWith("There was a problem during initialisation. The service has not yet been configured", driver.Events()[0]);
            // Nothing else starts: no attempt to reach a database.
            System.Threading.Thread.Sleep(3000);
            // Three seconds later there is still only that one event, so nothing else ran.
            Assert.Single(driver.Events());
            Assert.True(driver.Stop());
        }

        [Fact]
        public void ConnectsOnceTheServerIsUp()
        {
            int port = server.Port;
            // The driver is given the port of a stopped server, so its first connection attempt
            // fails.
            server.Stop();
            driver.Start("mongodb://127.0.0.1:" + port);
            Driver.WaitFor(() => driver.Events().Any(e => e.StartsWith("Unable to connect to database at mongodb://127.0.0.1:" + port)), 30);
            // The driver retries after 30 s, so the 90 s wait below leaves room for a retry to
            // reach the restarted server.
            Assert.Contains("Will try again in 30 seconds", driver.Events().Last());

            var restarted = new Server(port);
            restarted.Start();
            try
            {
                Driver.WaitFor(() => Driver.Logged(port, "ADCS Agent started OK"), 90);
            }
            finally
            {
                // Stopped in finally, since Dispose only stops the original server.
                restarted.Stop();
            }
        }

        [Fact]
        public void TheTimerRegistersTheAgent()
        {
            driver.Start(Url);
            var agents = Driver.Collection(server.Port, "caagents");
            Driver.WaitFor(() => agents.Find(new BsonDocument()).Any(), 60);
            driver.Stop();

            BsonDocument agent = agents.Find(new BsonDocument()).Single();
            RSAParameters key = driver.Key().ExportParameters(false);
            // The agent document carries the host FQDN, approved false, and the public key's
            // modulus and exponent in base64, matching the key pair in the driver's HOME.
            Assert.Equal(Network.GetFQDN(), agent["fqdn"].AsString);
            Assert.False(agent["approved"].AsBoolean);
            Assert.Equal(Convert.ToBase64String(key.Modulus), agent["agentPublicKeyModulus"].AsString);
            Assert.Equal(Convert.ToBase64String(key.Exponent), agent["agentPublicKeyExponent"].AsString);
        }

        [Fact]
        public void RegistrationTakesTheEncryptionKeyOrRegistersAgain()
        {
            // Registration runs in this process here: MongoDbHelper is pointed at the test
            // database and marked connected before Register.
            MongoDbHelper.DataBase = Driver.Database(server.Port);
            MongoDbHelper.DatabaseIsConnected = true;
            var agents = Driver.Collection(server.Port, "caagents");

            MongoDbHelper.Register();
            BsonDocument agent = agents.Find(new BsonDocument()).Single();
            // The first Register inserts one agent document and keeps its _id as AgentId.
            Assert.Equal(MongoDbHelper.AgentId, agent["_id"].AsObjectId);

            byte[] encryptionKey = new byte[32];
            new Random().NextBytes(encryptionKey);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(agent["agentPublicKeyModulus"].AsString), Exponent = Convert.FromBase64String(agent["agentPublicKeyExponent"].AsString) });
                // A random 32-byte key is encrypted with the registered public key, as the API
                // service would do.
                agents.UpdateOne(new BsonDocument("_id", agent["_id"]), new BsonDocument("$set", new BsonDocument("encEncryptionKey", Convert.ToBase64String(rsa.Encrypt(encryptionKey, false)))));
            }
            // The next Register decrypts encEncryptionKey into AgentCrypto.EncryptionKey and moves
            // lastUpdate forward.
            MongoDbHelper.Register();
            Assert.Equal(Convert.ToBase64String(encryptionKey), AgentCrypto.EncryptionKey);
            Assert.True(agents.Find(new BsonDocument()).Single()["lastUpdate"].ToUniversalTime() > agent["lastUpdate"].ToUniversalTime());

            agents.UpdateOne(new BsonDocument("_id", agent["_id"]), new BsonDocument("$set", new BsonDocument("encEncryptionKey", "corrupt: not base64")));
            // A value that can't be decoded makes Register delete the agent document.
            MongoDbHelper.Register();
            Assert.False(agents.Find(new BsonDocument()).Any());
            // With no agent document left, Register creates a new agent with a different _id.
            MongoDbHelper.Register();
            Assert.NotEqual(agent["_id"], agents.Find(new BsonDocument()).Single()["_id"]);
        }

        [Fact]
        public void LoggerWritesToTheLogsCollectionAndTheFileLog()
        {
            MongoDbHelper.DataBase = Driver.Database(server.Port);
            // File logging is switched on in this process so Logger.Write goes to the file as well
            // as the collection.
            FileLogger.EnableFileLogging(true);
            long logLength = new FileInfo(FileLogger.LogFilename).Length;

            Logger.Write("careful now", "alice", Logger.LOG_LEVEL_WARN);

            BsonDocument entry = Driver.Collection(server.Port, "logs").Find(new BsonDocument("message", "careful now")).Single();
            Assert.Equal("alice", entry["username"].AsString);
            // LOG_LEVEL_WARN is stored with the text Warning, and the source names the driver and
            // the host FQDN.
            Assert.Equal("Warning", entry["logLevelStr"].AsString);
            Assert.Equal("ADCS Driver @ " + Network.GetFQDN(), entry["source"].AsString);
            Assert.Contains("Log to Database: careful now", FileLogAfter(logLength));
        }
    }
}
