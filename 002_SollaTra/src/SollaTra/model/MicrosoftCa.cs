using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace SollaTra.model
{
    //
    // Corresponds to the Microsoft CA object defined in the API service mongo database
    //
    [BsonIgnoreExtraElements]
    class MicrosoftCa
    {
        /// <summary>
        /// CA record from certissuers. credentialId and msConfig are what the template fetch uses
        /// to reach the CA.
        /// </summary>
        [BsonId]
        public ObjectId Id { get; set; }
        public int caType { get; set; }
        /// <summary>
        /// Hex ObjectId string pointing to cacredentials.
        /// </summary>
        public string credentialId { get; set; }
        public string msConfig { get; set; }
        public string template { get; set; }
        public string caName { get; set; }
        public string[] agents { get; set; }
    }
}
