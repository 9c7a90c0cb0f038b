/*
 * Empty BSON-mapped type; every stored field is ignored when deserializing.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace SollaTra.model.msg
{
    [BsonIgnoreExtraElements]
    public class MicrosoftTemplates
    {
    }
}
