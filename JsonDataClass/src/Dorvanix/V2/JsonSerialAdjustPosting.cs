/*
 * Serial adjustment request with an adjustment type code, reason and remark, item master and unit
 * ids, warehouse and user ids, posting method, name and path. The serials are given both as EPC
 * strings and as serial id strings.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonSerialAdjustPosting
    {
        public string AdjustmentTypeCode { get; set; }
        public List<string> EpcDetails { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public string PostingMethod { get; set; }
        public string PostingName { get; set; }
        public string PostingPath { get; set; }
        public string Reason { get; set; }
        public string Remark { get; set; }
        public List<string> SerialIdDetails { get; set; }
        public int UserId { get; set; }
        public int WarehouseId { get; set; }
    }
}
