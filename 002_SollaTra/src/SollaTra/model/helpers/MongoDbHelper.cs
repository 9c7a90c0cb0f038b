/*
 * Holds the process-wide database handle and agent identity and wraps the MongoDB calls the agent
 * makes. The connection string is kept in application settings encrypted with the agent's public
 * key and decrypted with the private key, so SetDatabaseUrl must run before ConnectToDatabase.
 * ConnectToDatabase fills DataBase and, once a ping succeeds, sets DatabaseIsConnected, which
 * Register requires and the processor threads poll. Register then sets AgentId, which limits the
 * queued requests this agent claims.
 */
using SollaTra.crypto;
using SollaTra.log;
using SollaTra.Properties;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SollaTra.model.helpers
{
    class MongoDbHelper
    {
        public static String DATABASE_NAME = "certman";

        //
        // Changes to true when the DatabaseAliveHelper thread establishes that the database is up
        // This is used so that the thread doesnt start querying other threads are setup
        public static bool DatabaseIsConnected = false;
        public static IMongoDatabase DataBase { get; set; }

        // Agent ID - used to only process queues established for it to process
        public static ObjectId AgentId;
        /// <summary>
        /// Initialised is saved together with the encrypted URL; GetDatabaseUrl reverses the
        /// encryption with the private key.
        /// </summary>
        public static void SetDatabaseUrl(string url)
        {
            SollaTra.Properties.Settings.Default.DatabaseConnectionString = AgentCrypto.EncryptDataWithPublicKey(url);
            SollaTra.Properties.Settings.Default.Initialised = true;
            SollaTra.Properties.Settings.Default.Save();
        }

        public static IMongoCollection<BsonDocument> GetCollection(String collectionName)
        {
            return DataBase.GetCollection<BsonDocument>(collectionName);
        }

        public static String GetDatabaseUrl()
        {
            return AgentCrypto.DecryptDataWithPrivateKey(SollaTra.Properties.Settings.Default.DatabaseConnectionString);
        }

        public static String GetCleanDatabaseUrl()
        {
            string url = AgentCrypto.DecryptDataWithPrivateKey(SollaTra.Properties.Settings.Default.DatabaseConnectionString);
            return url.Substring(url.LastIndexOf('@') + 1);
        }

        //
        // Opens the connection to the database
        //
        public static void ConnectToDatabase()
        {
            String url = GetDatabaseUrl();
            MongoUrl mongoUrl = new MongoUrl(url);
            MongoClientSettings settings = MongoClientSettings.FromUrl(mongoUrl);
            // With majority write concern, each insert and update waits for acknowledgement from
            // most replica set members.
            settings.WriteConcern = WriteConcern.WMajority;

            MongoClient mongoClient = new MongoClient(settings);
            DataBase = mongoClient.GetDatabase(DATABASE_NAME);
            if (DatabaseIsAlive())
            {
                DatabaseIsConnected = true;
            } else
            {
                throw new Exception("Connection to database is down. Check URL and connectivity - including any whitelists");
            }
        }

        //
        // Pings the database, if it answers within 5 seconds returns true
        // returns false if an exception occurs 
        //
        public static Boolean DatabaseIsAlive()
        {
            try
            {
                var command = new BsonDocumentCommand<BsonDocument>(new BsonDocument { { "ping", 1 } });
                // Wait(5000) returns false if the ping is still running after five seconds; a
                // failed ping completes faulted, Wait then throws, and the catch turns that into
                // false.
                return DataBase.RunCommandAsync(command).Wait(5000);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static ObjectId GetId(BsonDocument item)
        {
            BsonValue val = item.GetValue("_id");
            return val.AsObjectId;
        }

        public static MicrosoftCa GetCaFromId(String caId)
        {
            if (DataBase == null)
            {
                return null;
            }

            if (caId == null || caId.Length == 0)
            {
                return null;
            }

            var caCollection = DataBase.GetCollection<BsonDocument>(DbCollections.CAS);
            // The ObjectId constructor throws on a string that is not 24 hex digits; nothing here
            // catches it, so the caller gets the exception.
            var filter = Builders<BsonDocument>.Filter.Eq("_id", new ObjectId(caId));
            BsonDocument caDoc = caCollection.Find(filter).FirstOrDefault();
            if (caDoc == null)
            {
                return null;
            }

            return BsonSerializer.Deserialize<MicrosoftCa>(caDoc);
        }

        public static CaCredential GetCaCredentialFromId(String credId)
        {
            try
            {
                if (DataBase == null)
                {
                    return null;
                }

                if (credId == null || credId.Length == 0)
                {
                    return null;
                }

                // An id of "0" or one shorter than six characters, such as "12345", returns null
                // without a query.
                if (credId.CompareTo("0") == 0 || credId.Length < 6)
                {
                    return null;
                }

                var credCollection = DataBase.GetCollection<BsonDocument>(DbCollections.CREDENTIALS);
                var filter = Builders<BsonDocument>.Filter.Eq("_id", new ObjectId(credId));
                BsonDocument cred = credCollection.Find(filter).FirstOrDefault();
                if (cred == null)
                {
                    return null;
                }

                return BsonSerializer.Deserialize<CaCredential>(cred);
            }
            catch (Exception)
            {
                // Any failure, including a malformed id or a server error, yields null, the same
                // result as a missing credential.
                return null;
            }
        }

        /// <summary>
        /// Creates the collection only if no listed name matches. A MongoCommandException from the
        /// create is printed to the console and not rethrown; other exceptions reach the caller.
        /// </summary>
        public static void CreateCollection(string collection)
        {
            IAsyncCursor<String> names = DataBase.ListCollectionNames();
            bool exists = false;
            foreach (string name in names.ToList())
            {
                if (name.CompareTo(collection) == 0)
                {
                    exists = true;
                }
            }
            if (!exists)
            {
                try
                {
                    DataBase.CreateCollection(collection);
                }
                catch (MongoCommandException e)
                {
                    Console.WriteLine(e.ErrorMessage);
                }
            }
        }

        //
        // Will register the windows certificate service so that the API service can instruct certain certificates to be issued from the CA
        //
        public static void Register()
        {
            if (!DatabaseIsConnected)
            {
                FileLogger.Write("Unable to register as database is not connected. Attempting to connect to " + GetCleanDatabaseUrl());
                throw new Exception();
            }

            var agentCollection = DataBase.GetCollection<BsonDocument>(DbCollections.AGENTS);
            string fqdn = Network.GetFQDN();
            var filter = Builders<BsonDocument>.Filter.Eq("fqdn", fqdn);
            var agentDoc = agentCollection.Find(filter).FirstOrDefault();
            // Loaded before both branches: a new entry needs the public modulus and exponent, and
            // an existing one needs the private key to decrypt.
            AgentCrypto.LoadKeyPair();
            if (agentDoc == null)
            {
                FileLogger.Write("No agent registration exists. Creating a new registration entry for FQDN " + fqdn);
                // A new entry has approved false and no encEncryptionKey, so on a later call it
                // lands in the KeyNotFoundException branch below.
                var toInsert = new BsonDocument {
                        { "lastUpdate", DateTime.Now },
                        { "fqdn", fqdn },
                        { "approved", false },
                        { "agentPublicKeyModulus", AgentCrypto.GetPublicModulus() },
                        { "agentPublicKeyExponent", AgentCrypto.GetPublicExponent() }

                     };
                // InsertOne adds a generated _id to a document that has none, so AgentId can be
                // read from toInsert afterwards.
                agentCollection.InsertOne(toInsert);
                AgentId = toInsert.GetValue("_id").AsObjectId;
                FileLogger.Write("Agent created a new registration with agent ID: " + AgentId);
                Logger.Write("Agent created a new registration with agent ID: " + AgentId, null, Logger.LOG_LEVEL_INFO);
                return;
            }
            AgentId = agentDoc.GetValue("_id").AsObjectId;
            try
            {
                // BsonDocument.GetValue throws KeyNotFoundException when the field is absent,
                // which is treated as waiting; any other failure is taken as a key the private key
                // cannot open.
                AgentCrypto.DecryptEncryptionKeyWithPrivateKey(agentDoc.GetValue("encEncryptionKey").AsString);
            }
            catch (KeyNotFoundException)
            {
                FileLogger.Write("Failed to locate encEncryptionKey entry in the ca-agents collection. Normally this means the API service has not updated the database yet");
                Logger.Write("The API service has not yet placed an encryption key in the database. Waiting...", null, Logger.LOG_LEVEL_DEBUG);
            }
            catch (Exception e)
            {
                FileLogger.Write("There was an exception when decrypting the encryption key with the agents private key. " +
                    "This may be because the API service has renewed its encryption key (or the settings collection in the database has been deleted or corrupted). " +
                    "We will now delete the registration entry. At the next trigger a new entry will be added and the API service will then update with new details");
                Logger.Write("The API service has changed the encryption key or it is corrupt. Deleting registration and re-registering... Details: " + e.Message, null, Logger.LOG_LEVEL_DEBUG);
                try
                {
                    // AgentId keeps the removed id until Register runs again; the next call finds
                    // no entry for this FQDN and inserts a new one.
                    var deleteFilter = Builders<BsonDocument>.Filter.Eq("_id", AgentId);
                    agentCollection.DeleteOne(deleteFilter);
                }
                catch (Exception deleteException)
                {
                    FileLogger.Write("Unable to delete the agent registration from the database. Either the database is down or the database account does not have permissions to delete. Details: " + deleteException.Message);
                    Logger.Write("Attempt to delete registration failed. Details: " + deleteException.Message, null, Logger.LOG_LEVEL_DEBUG);
                }
            }


            // Update the database to give the agent 'last updated' time
            var update = Builders<BsonDocument>.Update.Set("lastUpdate", DateTime.Now);
            // Reuses the FQDN filter, so after the delete above it matches nothing, and with
            // several entries for the host only the first is updated.
            agentCollection.UpdateOne(filter, update);
        }
    }
}
