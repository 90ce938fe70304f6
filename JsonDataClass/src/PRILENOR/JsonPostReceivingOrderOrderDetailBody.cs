/*
 * One received line: item code, EPC, serial, an int quantity and a UOM string.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonPostReceivingOrderOrderDetailBody
    {
        public string Code { get; set; }
        public string EPC { get; set; }
        public int Quantity { get; set; }
        public string Serial { get; set; }
        public string UOM { get; set; }
    }
}
