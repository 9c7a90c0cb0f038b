/*
 * Watches the template notification collection and, on each change, claims and answers this
 * agent's pending template requests. A notification only wakes the loop. The work items are
 * documents in the templates collection whose status is not-started and whose agentIds hold the
 * AgentId set by Register. Each claimed request gets its CA and credential looked up and its
 * templates and CA certificates fetched through Adcs. It ends completed with both lists, or failed
 * with the error message.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SollaTra.CAs;
using SollaTra.crypto;
using SollaTra.Credentials;
using SollaTra.log;
using SollaTra.model;
using SollaTra.model.helpers;
using SollaTra.model.msg;
using MongoDB.Bson;
using MongoDB.Driver;

namespace SollaTra.processors
{
    public class TemplateProcessorThread
    {
        public TemplateProcessorThread()
        {

        }

        /// <summary>
        /// Runs forever on its own thread. Each pass opens a new change stream, waits for one
        /// notification, handles every template request waiting for this agent and then starts
        /// again.
        /// </summary>
        public void TemplateWatcher()
        {
            while (true)
            {
                // Polls every five seconds until ConnectToDatabase has succeeded, since
                // GetCollection needs DataBase set.
                if (!MongoDbHelper.DatabaseIsConnected)
                {
                    Thread.Sleep(5000);
                    continue;
                }
                try
                {
                    var collection = MongoDbHelper.GetCollection(DbCollections.TEMPLATES_NOTIFY_REQ);
                    // UpdateLookup gives update events the whole current document; delete events
                    // carry none and are skipped below.
                    var options = new ChangeStreamOptions { FullDocument = ChangeStreamFullDocumentOption.UpdateLookup };
                    using (var cursor = collection.Watch(options))
                    {
                        // Blocks until the stream yields a non-empty batch, passing over empty
                        // ones returned while nothing changes.
                        while (cursor.MoveNext() && cursor.Current.Count() == 0)
                        {
                        }
                        var first = cursor.Current.FirstOrDefault();
                        if (first != null && first.FullDocument != null)
                        {
                            var id = new ObjectId(first.FullDocument.GetElement("_id").Value.ToString());
                            FileLogger.Write("Notification for templates received with id: " + id);
                            // Every waiting request is taken, so that those of the same batch, or that
                            // came meanwhile, are not left for a notification that has passed.
                            while (processTemplateRequest())
                            {
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every failure is logged and the loop goes on after a pause, so one bad request
                    // or a dropped stream does not end the watcher, and a lasting one does not spin.
                    Logger.Write("There was an error processing a template request. Details: " + e.Message, null, Logger.LOG_LEVEL_ERROR);
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Claims and handles one waiting request; false when none is waiting for this agent.
        /// </summary>
        private bool processTemplateRequest()
        {
            IMongoCollection<BsonDocument> templateCollection = MongoDbHelper.GetCollection(DbCollections.TEMPLATES);
            var filterPending = Builders<BsonDocument>.Filter.Eq("status", MessageStatus.NOT_STARTED);
            // Eq on an array field matches when any element equals the value, so a request listing
            // several agents goes to whichever claims it first.
            var filterAgent = Builders<BsonDocument>.Filter.Eq("agentIds", MongoDbHelper.AgentId.ToString());
            var filter = Builders<BsonDocument>.Filter.And(filterPending, filterAgent);

            var update = Builders<BsonDocument>.Update.Set("status", MessageStatus.IN_PROGRESS);
            // Finding and switching the status is one server operation, so two agents or passes
            // cannot claim the same request. The returned document is the pre-update one, which
            // suffices because only _id and caId are read.
            var result = templateCollection.FindOneAndUpdate(filter, update);
            if (result != null)
            {
                var requestFilter = Builders<BsonDocument>.Filter.Eq("_id", MongoDbHelper.GetId(result));
                Logger.Write("Processing certificate template request with ID " + MongoDbHelper.GetId(result), null, Logger.LOG_LEVEL_INFO);
                try
                {
                    // A missing or non-string caId makes AsString throw, and a malformed id makes
                    // GetCaFromId throw; both end in the failed branch.
                    MicrosoftCa ca = MongoDbHelper.GetCaFromId(result["caId"].AsString);
                    if (ca == null)
                    {
                        FileLogger.Write("No CA was provided in the template request. The API service should first check this");
                        throw new Exception("Failed to get templates - no CA at that location");
                    }

                    // The credential may be null, for example when credentialId is "0"; it is
                    // passed on as is.
                    CaCredential credential = MongoDbHelper.GetCaCredentialFromId(ca.credentialId);
                    string[] templateNames = getTemplates(credential, ca.msConfig);
                    BsonValue templates = BsonValue.Create(templateNames);
                    FileLogger.Write("Obtained templates OK");

                    // Errors here are logged and give an empty array, so a request can complete
                    // with templates but no CA certificates, while a template error fails the
                    // whole request.
                    string[] cas = getCaCertificates(credential, ca.msConfig);
                    BsonValue casBson = BsonValue.Create(cas);

                    FileLogger.Write("Obtained CA certificates OK");

                    var completedUpdate = Builders<BsonDocument>.Update.Set("templates", templates).Set("caCertificates", casBson).Set("status", MessageStatus.COMPLETED);
                    // Lists and completed status are written in one document update, so completed
                    // never appears without them.
                    templateCollection.FindOneAndUpdate(requestFilter, completedUpdate);

                    string templateStr = "";
                    foreach (var s in templateNames)
                    {
                        // For User and WebServer this builds "User WebServer " with a trailing
                        // space.
                        templateStr = templateStr + s + " ";
                    }

                    FileLogger.Write("Populated database with following templates: " + templateStr);
                    FileLogger.Write("Populated database with " + cas.Length + " CA certificates");
                }
                catch (Exception e)
                {
                    Logger.Write("Failed to process request for templates. Details: " + e.Message, null, Logger.LOG_LEVEL_ERROR);
                    // A failed request leaves the not-started set, so the drain loop cannot take
                    // it again; if this write throws, TemplateWatcher's catch handles it.
                    var failedUpdate = Builders<BsonDocument>.Update.Set("status", MessageStatus.FAILED).Set("message", e.Message);
                    templateCollection.FindOneAndUpdate(requestFilter, failedUpdate);
                }
                return true;
            }
            else
            {
                // Also reached once the drain loop has taken every waiting request.
                FileLogger.Write("Received template request notification but the request was not for this agent");
                return false;
            }
        }

        private String[] getTemplates(CaCredential cred, string caConfig)
        {
            Adcs client = new CAs.Adcs();
            // ToArray(typeof(string)) throws InvalidCastException if any returned element is not a
            // string.
            return (String[])CredUtils.SetCreds(client, cred).getTemplates(caConfig).ToArray(typeof(string));
        }

        private String[] getCaCertificates(CaCredential cred, string config)
        {
            try
            {
                Adcs client = new CAs.Adcs();
                ArrayList certs = CredUtils.SetCreds(client, cred).getCaCerts(config);
                ArrayList strArray = new ArrayList();
                foreach (X509Certificate c in certs)
                {
                    // Wraps the DER bytes as PEM, with the Base64 on one unbroken line between
                    // CRLF-separated markers.
                    string str = "-----BEGIN CERTIFICATE-----" + "\r\n" + Convert.ToBase64String(c.GetRawCertData()) + "\r\n-----END CERTIFICATE-----";
                    strArray.Add(str);
                }
                return (String[])strArray.ToArray(typeof(string));
            }
            catch (Exception e)
            {
                Logger.Write("There was an error whilst attempting to retrieve the CA certificates from the CA.\r\n" + e.Message, null, Logger.LOG_LEVEL_ERROR);
                return new String[0];
            }
        }
    }
}
