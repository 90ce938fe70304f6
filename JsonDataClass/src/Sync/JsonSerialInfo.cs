/*
 * Describes one serial record: EPC, item and unit codes, warehouse, PosId, an integer quantity and
 * an integer ItemWithEpc value. It has a required creation date and an optional update date.
 */
using System;

namespace JsonDataClass.Sync
{
    public class JsonSerialInfo
    {
        public DateTime CreatedDate { get; set; }
        public string Epc { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public int ItemWithEpc { get; set; }
        public string PosId { get; set; }
        public int Qty { get; set; }
        public string Remark { get; set; }
        public string WarehouseCode { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }
}
