/*
 * One item order line: item and unit ids and codes, ordered, picked, received, remaining,
 * generated and discrepancy quantities, carton data, location, remark and suggested serials.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemOrderDetails
    {
        public string Batch { get; set; }
        public string CartonType { get; set; }
        public string CtnNo { get; set; }
        public string Description { get; set; }
        public long DetailId { get; set; }
        public decimal DiscrepancyQty { get; set; }
        /// <summary>
        /// Display quantities sit beside the plain ones; this type does not derive either from the
        /// other.
        /// </summary>
        public decimal DisplayPickedQty { get; set; }
        public decimal DisplayQty { get; set; }
        public decimal GeneratedQty { get; set; }
        /// <summary>
        /// IsFA and IsRfid are nullable bools, so null stays distinct from false.
        /// </summary>
        public bool? IsFA { get; set; }
        public bool? IsRfid { get; set; }
        public string ItemMasterCode { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemUomCode { get; set; }
        public int ItemUomId { get; set; }
        public int LineNo { get; set; }
        public string Location { get; set; }
        public decimal Multiplier { get; set; }
        public string OrderNo { get; set; }
        public decimal OrderQty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal? QtyPerCtn { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal RemainingQty { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Starts as an empty list, so suggestions can be added after construction without a null
        /// check.
        /// </summary>
        public List<JsonItemSerial> SuggestedSerials { get; set; } = new List<JsonItemSerial>();
    }
}
