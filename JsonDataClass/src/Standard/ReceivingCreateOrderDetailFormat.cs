namespace JsonDataClass.Standard
{
    /// <summary>
    /// One line of a receiving order to create: item and unit codes, batch, an int integration key
    /// and a whole-number quantity.
    /// </summary>
    public class ReceivingCreateOrderDetailFormat
    {
        public string Batch { get; set; }
        public int IntegrationKey { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public int Quantity { get; set; }
    }
}
