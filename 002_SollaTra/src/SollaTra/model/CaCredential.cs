/*
 * Maps a credential document by id, type, username and password; any other stored fields are
 * ignored.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace SollaTra.model
{
    //
    // Represents a CA Credential within the database
    //
    [BsonIgnoreExtraElements]
    public class CaCredential
    {
        [BsonId]
        public ObjectId Id { get; set; }
        
        public int credentialType { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }
}
