/*
 * Holds an ObjectId key and a request id string for BSON mapping.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace SollaTra.model.msg
{
    class MicrosoftTemplateNotifyResp
    {
        [BsonId]
        public ObjectId Id { get; set; }
        public string requestId { get; set; }

    }
}
