/*
 * Tag conversion request with EPCs as unsigned 64-bit values, a warehouse id and a nullable
 * decimal ItemMasterId.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonTagConvertPosting
    {
        public List<ulong> EpcDetails { get; set; }
        public decimal? ItemMasterId { get; set; }
        public int WarehouseId { get; set; }
    }
}
