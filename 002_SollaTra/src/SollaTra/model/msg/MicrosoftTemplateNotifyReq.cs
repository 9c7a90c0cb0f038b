using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace SollaTra.model.msg
{
    //
    // Represents an object that the API service uses as a notification that a request for templates has been made
    //

    [BsonIgnoreExtraElements]
    class MicrosoftTemplateNotifyReq
    {
        /// <summary>
        /// Notification document. Only its _id is read.
        /// </summary>
        [BsonId]
        public ObjectId Id { get; set; }
    }
}
