/*
 * Typed view of an agent registration: id, fully qualified host name, last update time.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace SollaTra.model
{
    public class MicrosoftAgent
    {
        [BsonId]
        public ObjectId Id { get; set; }

        [BsonElement]
        public string fqdn { get; set; }

        [BsonElement]
        public DateTime lastUpdate { get; set; }
    }
}
