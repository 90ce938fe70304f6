/*
 * Reports sync counts per category as long values alongside Success and Message; each count is
 * zero until set.
 */
namespace JsonDataClass.Standard
{
    public class JsonSyncSummary
    {
        public long AdjustmentType { get; set; }
        public long BarcodeMapping { get; set; }
        public string Message { get; set; }
        public long Serial { get; set; }
        public long SKU { get; set; }
        public bool Success { get; set; }
        public long TransferType { get; set; }
    }
}
