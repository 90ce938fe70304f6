namespace JsonDataClass.Standard
{
    /// <summary>
    /// One serial on a delivery line: its long id, supplier serial and decimal quantity.
    /// </summary>
    public class JsonSqlDeliveryOrderSerial
    {
        public decimal Qty { get; set; }
        public long ItemSerialId { get; set; }
        public string SupplierSerial { get; set; }
    }
}
