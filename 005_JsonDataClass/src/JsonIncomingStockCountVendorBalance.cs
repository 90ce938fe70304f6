namespace JsonDataClass
{
    public class JsonIncomingStockCountVendorBalance
    {
        public object StockCountVendorBals { get; set; }
    }
}
