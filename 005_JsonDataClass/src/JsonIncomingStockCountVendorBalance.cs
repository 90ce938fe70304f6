namespace JsonDataClass
{
    public class JsonIncomingStockCountVendorBalance
    {
        public string StockCountVendorBals { get; set; }
    }
}
