/*
 * Gives one received serial with its item code and decimal quantity.
 */
namespace JsonDataClass
{
    public class JsonReceiveItemSerial
    {
        public string ItemMasterCode { get; set; }
        public string ItemSerial { get; set; }
        public decimal Quantity { get; set; }
    }
}
