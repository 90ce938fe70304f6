/*
 * Posted serial adjustment covering a warehouse and order, an adjustment type code, a reason and
 * remarks, with the affected stock given three ways: EPC strings, serial ids and SKU lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSerialAdjustPosting
    {
        public string AdjustmentTypeCode { get; set; }
        public string BatchNo { get; set; }
        public string Code { get; set; }
        public int? CustomerId { get; set; }
        public List<string> EpcDetails { get; set; }
        public int? ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public string LooseType { get; set; }
        /// <summary>
        /// NewQty and OriginalQty are nullable, so a value left unset stays null instead of
        /// defaulting to zero, as the customer and item master ids do too.
        /// </summary>
        public decimal? NewQty { get; set; }
        public ulong OrderId { get; set; }
        public decimal? OriginalQty { get; set; }
        public int PalletSerialId { get; set; }
        public string Reason { get; set; }
        public string Remark { get; set; }
        public string Remark2 { get; set; }
        public List<long> SerialIdDetails { get; set; }
        public List<JsonSKU> SkuDetailList { get; set; }
        public int WarehouseId { get; set; }
    }
}
