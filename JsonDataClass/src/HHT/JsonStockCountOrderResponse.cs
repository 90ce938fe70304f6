/*
 * Stock count order reply: the count id and type, and the bins, container ids and item master ids
 * it targets, with a message and success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonStockCountOrderResponse
    {
        public string Message { get; set; }
        public long StockCountId { get; set; }
        public bool Success { get; set; }
        public List<JsonBin> TargetBinList { get; set; }
        public List<ulong> TargetContainerList { get; set; }
        public List<ulong> TargetItemMasterList { get; set; }
        public string Type { get; set; }
    }
}
