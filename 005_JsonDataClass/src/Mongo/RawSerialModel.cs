using System;

namespace JsonDataClass.Mongo
{
    public class RawSerialModel
    {
        public DateTime CreatedDate { get; set; }
        public string Epc { get; set; }
        public string PosId { get; set; }
        public string WarehouseCode { get; set; }
    }
}
