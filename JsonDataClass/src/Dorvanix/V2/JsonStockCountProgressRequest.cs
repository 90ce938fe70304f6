/*
 * Stock count progress query with a count id, a warehouse, an unsigned item master id, and scanned
 * EPCs as unsigned 64-bit numbers.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonStockCountProgressRequest
    {
        public ulong ItemMasterId { get; set; }
        public List<ulong> ScannedEpcDetails { get; set; }
        public long StockCountId { get; set; }
        public int WarehouseId { get; set; }
    }
}
