/*
 * Maps reader settings, an int BufferTime and a Model; extra document fields are ignored on read.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace JsonDataClass.Mongo
{
    [BsonIgnoreExtraElements]
    public class ReaderModel
    {
        public int BufferTime { get; set; }
        public string Model { get; set; }
    }
}
