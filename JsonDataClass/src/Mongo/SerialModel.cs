/*
 * Maps a MongoDB serial document: EPC, sold flag, item and unit codes, warehouse, and an
 * UpdatedDate that keeps its UTC offset. Unknown stored fields are skipped when reading.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace JsonDataClass.Mongo
{
    [BsonIgnoreExtraElements]
    public class SerialModel
    {
        public string Epc { get; set; }
        public bool IsSold { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public DateTimeOffset UpdatedDate { get; set; }
        public string WarehouseCode { get; set; }
    }
}
