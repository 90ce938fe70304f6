/*
 * Request carrying scanned EPC strings with the warehouse id, document type, stock count id,
 * attempt number and an issued flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSerialRequest
    {
        public int Attempt { get; set; }
        public string DocType { get; set; }
        public List<string> EpcList { get; set; }
        public bool IsIssued { get; set; }
        public long StockCountId { get; set; }
        public int WarehouseId { get; set; }
    }
}
