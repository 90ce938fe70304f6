/*
 * Maps a MongoDB document with Epc, PosId, WarehouseCode and CreatedDate; stored fields that have
 * no matching property are skipped on read instead of raising an error.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace JsonDataClass.Mongo
{
    [BsonIgnoreExtraElements]
    public class RawSerialModel
    {
        public DateTime CreatedDate { get; set; }
        public string Epc { get; set; }
        public string PosId { get; set; }
        public string WarehouseCode { get; set; }
    }
}
