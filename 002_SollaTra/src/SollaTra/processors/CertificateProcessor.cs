/*
 * Watches MongoDB for new certificate work and runs it against a CA. Start reads
 * ADCS_DRIVER_THREADS, defaulting to 5, and launches that many background threads, all running
 * CsrWatcher on one shared CertificateProcessorThread. Each worker waits until MongoDbHelper
 * reports a connection, then blocks on a change stream over the notify collection. On an insert it
 * runs processCertRequests, which claims pending messages for this agent one by one.
 * processOneRequest sends each message to revocation or issuance through an Adcs instance whose
 * credentials come from CredUtils, then writes COMPLETED or FAILED back onto the message document.
 */
using System;
using System.Linq;
using System.Threading;
using SollaTra.log;
using MongoDB.Bson;
using SollaTra.model;
using MongoDB.Driver;
using SollaTra.utils;
using SollaTra.model.helpers;
using SollaTra.model.msg;
using CERTCLILib;

namespace SollaTra.processors
{
    public class CertificateProcessor
    {
        public static void Start()
        {
            String threadsString = Environment.GetEnvironmentVariable("ADCS_DRIVER_THREADS");

            // Default worker count, kept when ADCS_DRIVER_THREADS is unset or empty.
            int numThreads = 5;            
            
            if(threadsString != null && threadsString.Length > 0)
            {
                try
                {
                    // If Int32.Parse rejects the value, the empty catch swallows the error, the
                    // count stays at 5 and nothing is logged. A parsed value of 0 or less starts
                    // no workers.
                    numThreads = Int32.Parse(threadsString);
                    FileLogger.Write("ADCS_DRIVER_THREADS set to " + threadsString);
                }

                catch(Exception e)
                {
                    
                }
            }
            

            // One instance serves every thread. It holds no fields, so the workers share state
            // only through MongoDbHelper and the database.
            CertificateProcessorThread certProcessor = new CertificateProcessorThread();

            for(int i = 0; i < numThreads; i++)
            {
                Thread workerThread = new Thread(certProcessor.CsrWatcher);
                // Background threads do not keep the process alive, so these end when the host's
                // foreground threads end.
                workerThread.IsBackground = true;
                workerThread.Start();
            }
        }
    }

    public class CertificateProcessorThread
    {
        /// <summary>
        /// Values of the requestType field in a request message. Only REVOCATION_REQUEST is tested
        /// explicitly.
        /// </summary>
        public const int CERT_REQUEST = 1;
        public const int REVOCATION_REQUEST = 2;

        public CertificateProcessorThread()
        {
        }

        public void CsrWatcher()
        {
            while (true) // Main watcher loop
            {
                // Polls every 5 seconds until DatabaseIsConnected is true. DatabaseConnectorThread
                // clears the flag when its liveness check fails.
                if (MongoDbHelper.DatabaseIsConnected == false)
                {
                    Thread.Sleep(5000);
                    continue;
                }

                try
                {
                    var notifyCollection = MongoDbHelper.GetCollection(DbCollections.CERTS_NOTIFY_REQ);

                    var options = new ChangeStreamOptions { FullDocument = ChangeStreamFullDocumentOption.UpdateLookup };

                    // A fresh change stream is opened for each notification and disposed after it
                    // is handled. The loop below skips batches that come back empty.
                    using (var cursor = notifyCollection.Watch(options))
                    {
                        while (cursor.MoveNext() && cursor.Current.Count() == 0) ;

                        ChangeStreamDocument<BsonDocument> next = cursor.Current.FirstOrDefault();

                        // Only an insert triggers a scan, and only the first change in the batch
                        // is looked at. The notification's id serves only the log line, because
                        // processCertRequests finds the actual work itself.
                        if (next != null && next.OperationType == ChangeStreamOperationType.Insert)
                        {
                            if (next.FullDocument != null)
                            {
                                ObjectId id = new ObjectId(next.FullDocument.GetElement("_id").Value.ToString());
                                FileLogger.Write("Notification received with id: " + id);
                                processCertRequests();
                            }
                        }
                    }
                }

                catch (Exception e)
                {
                    // Any error from the stream or from request handling ends up here, and the
                    // outer loop then opens a new stream.
                    Logger.Write("There was an error processing request. Details: " + e.Message, null, Logger.LOG_LEVEL_ERROR);
                    // A pause, so that a lasting failure does not spin.
                    Thread.Sleep(5000);
                }
            }
        }

        private void processCertRequests()
        {
            var certReqMessageCollection = MongoDbHelper.GetCollection(DbCollections.CERTIFICATES_REQ_MSGS);

            var notStartedFilter = MongoDB.Driver.Builders<BsonDocument>.Filter.Eq("status", MessageStatus.NOT_STARTED);
            // For an array field such as agentIds, an Eq filter matches when any element equals
            // the value, so one message can name several agents.
            var isForMeFilter = MongoDB.Driver.Builders<BsonDocument>.Filter.Eq("agentIds", MongoDbHelper.AgentId.ToString());
            var filter = MongoDB.Driver.Builders<BsonDocument>.Filter.And(notStartedFilter, isForMeFilter);

            // FindOneAndUpdate matches and flips the status in one atomic server-side step, so two
            // workers cannot claim the same NOT_STARTED message.
            var update = MongoDB.Driver.Builders<BsonDocument>.Update.Set("status", MessageStatus.IN_PROGRESS);

            BsonDocument reqMsg = null;

            int attempts = 0; // attempt counter
            // Trace: after a message is processed the counter is 0. Each miss adds 1 and sleeps
            // 200 ms, so the loop ends on the tenth consecutive miss, about 2 seconds after the
            // queue empties. Any hit resets the count.
            int maxAttempts = 10; // Stop looking after this many attempts if there has been no requests for us

            do
            {
                reqMsg = certReqMessageCollection.FindOneAndUpdate(filter, update);
                attempts++;

                if (reqMsg != null) // We got a request
                {
                    processOneRequest(certReqMessageCollection, reqMsg);
                    attempts = 0; // Reset the attempt counter since we processed one
                }

                else
                {
                    FileLogger.Write("Request not for me or no more request messages available. Attempt " + attempts);
                    Thread.Sleep(200);
                }

            } while (reqMsg != null || attempts < maxAttempts);
        }

        private void processOneRequest(IMongoCollection<BsonDocument> certReqMessageCollection, BsonDocument reqMsg)
        {
            // Built before the try so that the catch can still mark this message FAILED.
            var docIdFilter = MongoDB.Driver.Builders<BsonDocument>.Filter.Eq("_id", MongoDbHelper.GetId(reqMsg));
            // Stays 0 if the failure happens before requestType is read, and the catch then logs
            // the request without a type word.
            int requestType = 0;
            string requestingUser = null;

            try
            {
                // A missing field, or one of another BSON type, throws here, and the catch turns
                // that into a FAILED status.
                requestingUser = reqMsg["requestingUser"].AsString;
                FileLogger.Write("Received request with ID " + SollaTra.model.helpers.MongoDbHelper.GetId(reqMsg) + " for user " + requestingUser + " processing now...");

                // First we need to find out what CA this request is for
                MicrosoftCa ca = MongoDbHelper.GetCaFromId(reqMsg["caId"].AsString);

                if (ca == null)
                {
                    FileLogger.Write("Received a request but no CA has been specified in the certificate request message. This should not happen (API service should confirm there is a CA entry before sending the request to the agent)");
                    throw new Exception("No CA was specified");
                }

                CaCredential credential = MongoDbHelper.GetCaCredentialFromId(ca.credentialId);

                // A missing credential record is not an error. The null is passed on to
                // CredUtils.SetCreds, and the logs report a local credential.
                bool usingLocalCredential = (credential == null);

                requestType = reqMsg["requestType"].AsInt32;

                // Any type other than REVOCATION_REQUEST is handled as a certificate request.
                if (requestType == REVOCATION_REQUEST)
                {
                    // Revocation request
                    string serialNumberToRevoke = reqMsg["serialNumberToRevoke"].AsString;
                    string revocationReason = reqMsg["revocationReason"].AsString;

                    revokeCertificate(serialNumberToRevoke, credential, ca.msConfig, revocationReason, requestingUser);

                    // This update is written only if revokeCertificate returned normally. If it
                    // threw, the catch records FAILED instead.
                    var completedUpdate = MongoDB.Driver.Builders<BsonDocument>.Update.Set("status", MessageStatus.COMPLETED).Set("completeTime", DateTime.Now);

                    certReqMessageCollection.FindOneAndUpdate(docIdFilter, completedUpdate);
                    Logger.Write("Successfully processed revocation request for serial number " + serialNumberToRevoke + " and CA config '" + ca.msConfig + "' using " + (usingLocalCredential ? "local credential" : "credential " + credential.username), requestingUser, Logger.LOG_LEVEL_INFO);
                }

                else
                {
                    // Certificate request
                    string requestCsr = reqMsg["csr"].AsString;

                    FileLogger.Write("Retrieved the csr data: " + requestCsr);

                    // The PEM string from getCertificate is stored in pemCertificate in the same
                    // update that sets COMPLETED.
                    BsonValue pemCertificate = BsonValue.Create(getCertificate(requestCsr, credential, ca.msConfig, ca.template));

                    var completedUpdate = MongoDB.Driver.Builders<BsonDocument>.Update.Set("pemCertificate", pemCertificate).Set("status", MessageStatus.COMPLETED).Set("completeTime", DateTime.Now);

                    certReqMessageCollection.FindOneAndUpdate(docIdFilter, completedUpdate);
                    Logger.Write("Successfully processed certificate request with ID " + MongoDbHelper.GetId(reqMsg) + " using " + (usingLocalCredential ? "local credential" : "credential " + credential.username), requestingUser, Logger.LOG_LEVEL_INFO);
                    
                }
            }

            catch (Exception e)
            {
                // The exception message is saved alongside the FAILED status, so the reason stays
                // on the message document.
                var failedUpdate = MongoDB.Driver.Builders<BsonDocument>.Update.Set("status", MessageStatus.FAILED).Set("message", "Failed to process request. " + e.Message);
                certReqMessageCollection.FindOneAndUpdate(docIdFilter, failedUpdate);
                // With requestType 2 this reads "Failed to process revocation request with ID
                // ...". With 0 the type word is dropped.
                Logger.Write("Failed to process" + ((requestType == 0) ? "" : ((requestType == REVOCATION_REQUEST) ? " revocation" : " certificate")) + " request with ID " + MongoDbHelper.GetId(reqMsg) + ". Details: " + e.Message, requestingUser, Logger.LOG_LEVEL_ERROR);
            }
        }

        /// <summary>
        /// Any error from setting credentials or from the CA call is rethrown with the serial
        /// number and CA config prefixed, and the inner message is kept.
        /// </summary>
        private void revokeCertificate(string serialNum, CaCredential cred, string caConfig, string reason, string requestingUser)
        {
            try
            {
                SollaTra.CAs.Adcs adCs = new SollaTra.CAs.Adcs();           // adcs instance for revoking
                adCs = SollaTra.Credentials.CredUtils.SetCreds(adCs, cred);

                adCs.revokeCert(caConfig, serialNum, reason);
            }

            catch (Exception e)
            {
                throw new Exception("Could not revoke certificate with serial number: " + serialNum + " using CA Config '" + caConfig + "'. " + e.Message);
            }
        }

        private string getCertificate(string csr, CaCredential cred, string caConfig, string template)
        {
            // A null or empty CSR is rejected before any CA object is built.
            if(csr == null || csr.Length == 0)
            {
                throw new Exception("No CSR data was provided");
            }

            SollaTra.CAs.Adcs adCs = new SollaTra.CAs.Adcs();           // new adcs instance to submit a request
            // The instance returned by SetCreds replaces adCs, and that returned instance is the
            // one that submits the request.
            adCs = SollaTra.Credentials.CredUtils.SetCreds(adCs, cred);

            FileLogger.Write("Submitting request to CA for " + caConfig + " and template " + template);

            string result = adCs.submitRequest(csr, caConfig, template, false); // Returns the cert in PEM format

            FileLogger.Write("Retrieved cert OK. Cert data: " + result);

            return result;
        }
    }
}
