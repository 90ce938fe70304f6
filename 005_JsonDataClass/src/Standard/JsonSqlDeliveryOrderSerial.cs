namespace JsonDataClass.Standard
{
    public class JsonSqlDeliveryOrderSerial
    {
        public decimal Qty { get; set; }
    }
}
