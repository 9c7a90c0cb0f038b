/*
 * Runs end-to-end request tests against one SollaTra driver process shared through an xUnit class
 * fixture. RunningDriver starts the local MongoDB server and the driver, waits for the driver to
 * register in caagents, then encrypts a fixed 32-byte key with the driver's RSA public key and
 * waits until the driver changes lastUpdate. Each test then writes issuer, credential and request
 * documents the way the API service does, inserts one notification document, and polls the
 * requests until each is completed, failed or addressed to another agent. Because the fixture is
 * shared, all tests see the same collections and the same driver.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoServer;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One driver under mono-service for all the request tests: registered by its timer, then
    /// given an encryption key as the API service gives it, which it takes at its next tick.
    /// </summary>
    public class RunningDriver : IDisposable
    {
        /// <summary>
        /// Constructed with 0; the port actually in use is always read back from Server.Port.
        /// </summary>
        public readonly Server Server = new Server(0);
        public readonly Driver Driver = new Driver();
        public readonly string AgentId;
        /// <summary>
        /// Bytes 1 through 32, so the key is 32 bytes and identical on every run; credential
        /// passwords below are encrypted with it too.
        /// </summary>
        public readonly string EncryptionKey = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

        public RunningDriver()
        {
            Server.Start();
            // TestCa.Use must come before the driver starts, because Driver.Start passes
            // TestCa.Home to the process as CERTSRV_HOME.
            TestCa.Use();
            Driver.Start("mongodb://127.0.0.1:" + Server.Port);
            var agents = Collection("caagents");
            // The driver registers from its timer, so the agent document may take up to the 60 s
            // wait to appear.
            Driver.WaitFor(() => agents.Find(new BsonDocument()).Any(), 60);
            BsonDocument agent = agents.Find(new BsonDocument()).Single();
            AgentId = agent["_id"].AsObjectId.ToString();
            using (var rsa = Driver.Key())
            {
                // Encrypt with false selects PKCS#1 v1.5 padding, which the driver has to match
                // when it decrypts with its own key pair.
                agents.UpdateOne(new BsonDocument("_id", agent["_id"]), new BsonDocument("$set", new BsonDocument("encEncryptionKey", Convert.ToBase64String(rsa.Encrypt(Convert.FromBase64String(EncryptionKey), false)))));
            }
            // BsonValue overloads !=, so this compares values; a changed lastUpdate is the sign
            // the driver has taken the key.
            Driver.WaitFor(() => agents.Find(new BsonDocument()).Single()["lastUpdate"] != agent["lastUpdate"], 60);
        }

        public IMongoCollection<BsonDocument> Collection(string name)
        {
            return Driver.Collection(Server.Port, name);
        }

        /// <summary>The stop after the requests below, template requests among them, ends the process.</summary>
        public void Dispose()
        {
            // The driver is stopped, then the server, and only then is the result asserted, so a
            // failed stop still shuts the server down.
            bool stopped = Driver.Stop();
            Server.Stop();
            Assert.True(stopped);
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same RunningDriver, created before the
    /// first test and disposed after the last.
    /// </summary>
    public class DriverRequestTests : IClassFixture<RunningDriver>
    {
        private readonly RunningDriver running;

        public DriverRequestTests(RunningDriver running)
        {
            this.running = running;
            // TestCa.Use runs again for each test, ahead of the TestCa.Csr, Name and Folder uses
            // below.
            TestCa.Use();
        }

        /// <summary>A CA in certissuers, as the API service writes it.</summary>
        private string Issuer(string caName, string template, string credentialId = null)
        {
            // msConfig joins the machine name and the CA name with a backslash; a CA name that
            // doesn't exist still gives a valid issuer document, so the failure only shows when
            // the driver acts on it.
            var issuer = new BsonDocument { { "caType", 1 }, { "msConfig", Environment.MachineName + "\\" + caName }, { "template", template }, { "caName", caName } };
            if (credentialId != null)
            {
                issuer["credentialId"] = credentialId;
            }
            running.Collection("certissuers").InsertOne(issuer);
            // InsertOne fills in _id, which is returned as a hex string for caId and credentialId
            // references.
            return issuer["_id"].AsObjectId.ToString();
        }

        private string Credential(string username)
        {
            // The password is encrypted with the key the fixture gave the driver, so the driver
            // can decrypt it.
            var credential = new BsonDocument { { "credentialType", 1 }, { "username", username }, { "password", TestCa.Encrypt("secret", running.EncryptionKey) } };
            running.Collection("cacredentials").InsertOne(credential);
            return credential["_id"].AsObjectId.ToString();
        }

        /// <summary>Writes the requests, then one notification, and waits until none is left not-started or in progress.</summary>
        private BsonDocument[] Process(string requests, string notifications, params BsonDocument[] messages)
        {
            // Each message is forced to not-started and gets this driver's agent id unless the
            // caller set agentIds already.
            foreach (BsonDocument message in messages)
            {
                message.Set("status", "not-started");
                if (!message.Contains("agentIds"))
                {
                    message["agentIds"] = new BsonArray { running.AgentId };
                }
            }
            // The requests are written before the notification, so they are all present when the
            // driver is woken.
            running.Collection(requests).InsertMany(messages);
            running.Collection(notifications).InsertOne(new BsonDocument("requested", DateTime.UtcNow));
            Func<BsonDocument[]> current = () => messages.Select(m => running.Collection(requests).Find(new BsonDocument("_id", m["_id"])).Single()).ToArray();
            // A message is settled when completed or failed, or when its first agent id isn't this
            // driver's; without that last case a request for another agent would hold the wait
            // until the 60 s timeout.
            Driver.WaitFor(() => current().All(m => m["status"] == "completed" || m["status"] == "failed" || m["agentIds"][0] != running.AgentId), 60);
            // Each message is reloaded by _id, so the result keeps the order the messages were
            // passed in.
            return current();
        }

        private BsonDocument[] Certificates(string caId, params string[] csrs)
        {
            // Each CSR becomes a requestType 1 message for the given CA with alice as requesting
            // user; an empty CSR string is passed through as is.
            return Process("certificaterequestmsgs", "certsnotifyreq", csrs.Select(csr => new BsonDocument { { "requestType", 1 }, { "csr", csr }, { "requestingUser", "alice" }, { "caId", caId } }).ToArray());
        }

        private bool Logged(string message, string user)
        {
            // Matches on both message and username, so an entry logged under another user doesn't
            // count.
            return running.Collection("logs").Find(new BsonDocument { { "message", message }, { "username", user } }).Any();
        }

        [Fact]
        public void TemplateRequestsGetTheTemplatesAndCaCertificates()
        {
            // One notification has the watcher take both template requests.
            BsonDocument[] done = Process("mstemplates", "mstemplatesnotifyreq",
                new BsonDocument("caId", Issuer(TestCa.Name, "WebServer")), new BsonDocument("caId", Issuer("No Such CA", "WebServer")));

            Assert.Equal("completed", done[0]["status"]);
            // The templates come back in the CA's order, WebServer then Manual.
            Assert.Equal(new BsonArray { "WebServer", "Manual" }, done[0]["templates"]);
            string pem = done[0]["caCertificates"][0].AsString;
            // caCertificates holds PEM text, so the headers are removed before base64 decoding.
            Assert.Equal("CN=" + TestCa.Name, new X509Certificate2(Convert.FromBase64String(SollaTra.utils.Utils.RemovePemCertHeaders(pem))).Subject);

            // The second request names a CA that doesn't exist; only it fails, while the first
            // completes.
            Assert.Equal("failed", done[1]["status"]);
            Assert.StartsWith("There was an error obtaining the templates", done[1]["message"].AsString);
        }

        [Fact]
        public void ARequestForAnotherAgentStaysNotStarted()
        {
            BsonDocument[] done = Process("mstemplates", "mstemplatesnotifyreq",
                new BsonDocument { { "caId", Issuer(TestCa.Name, "WebServer") }, { "agentIds", new BsonArray { ObjectId.GenerateNewId().ToString() } } },
                new BsonDocument("caId", Issuer(TestCa.Name, "WebServer")));

            // done keeps insert order: index 0 is addressed to a random agent id and must be left
            // untouched, while index 1 is completed by this driver.
            Assert.Equal("completed", done[1]["status"]);
            Assert.Equal("not-started", done[0]["status"]);
        }

        [Fact]
        public void CertificateRequestsAreIssued()
        {
            BsonDocument done = Certificates(Issuer(TestCa.Name, "WebServer"), TestCa.Csr("e2e.example.org")).Single();

            Assert.Equal("completed", done["status"]);
            // pemCertificate decodes directly from base64, so it holds DER without PEM headers.
            X509Certificate2 issued = new X509Certificate2(Convert.FromBase64String(done["pemCertificate"].AsString));
            Assert.Equal("CN=e2e.example.org", issued.Subject);
            Assert.Equal("CN=" + TestCa.Name, issued.Issuer);
            // The log says local credential because this issuer has no credentialId.
            Assert.True(Logged("Successfully processed certificate request with ID " + done["_id"] + " using local credential", "alice"));
        }

        [Fact]
        public void CertificateRequestOutcomes()
        {
            // The empty CSR is refused by the driver with a fixed message; the second CSR reaches
            // the CA and fails on the unknown template.
            BsonDocument[] failed = Certificates(Issuer(TestCa.Name, "NoSuchTemplate"), "", TestCa.Csr("denied.example.org"));
            Assert.Equal("Failed to process request. No CSR data was provided", failed[0]["message"]);
            Assert.Equal("failed", failed[1]["status"]);
            Assert.Contains("The submission of the CSR to the CA failed", failed[1]["message"].AsString);
            Assert.Contains("NoSuchTemplate", failed[1]["message"].AsString);
        }

        [Fact]
        public void SeveralRequestsAreEachClaimedByOneWorker()
        {
            // Eight requests in one batch against the three worker threads the driver is started
            // with, so several workers compete for them.
            BsonDocument[] done = Certificates(Issuer(TestCa.Name, "WebServer"), Enumerable.Range(1, 8).Select(i => TestCa.Csr("many" + i + ".example.org")).ToArray());

            Assert.All(done, d => Assert.Equal("completed", d["status"]));
            foreach (BsonDocument d in done)
            {
                // Exactly one success entry per request shows that no request was processed twice.
                Assert.Single(running.Collection("logs").Find(new BsonDocument("message", "Successfully processed certificate request with ID " + d["_id"] + " using local credential")).ToList());
            }
        }

        [Fact]
        public void RevocationRequests()
        {
            string caId = Issuer(TestCa.Name, "WebServer");
            // A certificate is issued first so there is a real serial number to revoke.
            X509Certificate2 issued = new X509Certificate2(Convert.FromBase64String(Certificates(caId, TestCa.Csr("revoke-e2e.example.org")).Single()["pemCertificate"].AsString));

            BsonDocument[] done = Process("certificaterequestmsgs", "certsnotifyreq",
                new BsonDocument { { "requestType", 2 }, { "serialNumberToRevoke", issued.SerialNumber }, { "revocationReason", "superseded" }, { "requestingUser", "bob" }, { "caId", caId } },
                new BsonDocument { { "requestType", 2 }, { "serialNumberToRevoke", "1234567890" }, { "revocationReason", "superseded" }, { "requestingUser", "bob" }, { "caId", caId } });

            Assert.Equal("completed", done[0]["status"]);
            string cer = Directory.GetFiles(TestCa.Folder, "*.cer").Single(f => new X509Certificate2(f).SerialNumber == issued.SerialNumber);
            // superseded is recorded as reason code 4 in the .revoked file.
            Assert.Equal("4", File.ReadAllLines(Path.ChangeExtension(cer, ".revoked"))[0]);
            // An unknown serial fails only its own message; the other revocation in the same batch
            // still completes.
            Assert.Equal("failed", done[1]["status"]);
            Assert.Contains("Check the serial number is correct", done[1]["message"].AsString);
        }

        [Fact]
        public void CaCredentialsAreUsedThroughTheImpersonator()
        {
            BsonDocument[] done = Certificates(Issuer(TestCa.Name, "WebServer", Credential("CORP\\svc-ca")), TestCa.Csr("cred.example.org"));
            Assert.Equal("completed", done[0]["status"]);
            Assert.True(Logged("Successfully processed certificate request with ID " + done[0]["_id"] + " using credential CORP\\svc-ca", "alice"));
        }
    }
}
