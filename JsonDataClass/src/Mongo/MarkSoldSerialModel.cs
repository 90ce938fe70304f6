/*
 * Records a sold serial: EPC, item code, POS id, store, quantity, remark and creation time. Qty is
 * an int, so fractional quantities cannot be held.
 */
using System;

namespace JsonDataClass.Mongo
{
    public class MarkSoldSerialModel
    {
        public DateTime CreatedDate { get; set; }
        public string Epc { get; set; }
        public string ItemMasterCode { get; set; }
        public string PosId { get; set; }
        public int Qty { get; set; }
        public string Remark { get; set; }
        public string StoreCode { get; set; }
    }
}
