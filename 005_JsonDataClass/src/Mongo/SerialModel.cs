using System;

namespace JsonDataClass.Mongo
{
    public class SerialModel
    {
        public string Epc { get; set; }
        public bool IsSold { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public DateTime UpdatedDate { get; set; }
        public string WarehouseCode { get; set; }
    }
}
