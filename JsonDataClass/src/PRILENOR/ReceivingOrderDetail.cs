/*
 * One received EPC with its serial and a text status.
 */
namespace JsonDataClass.PRILENOR
{
    public class ReceivingOrderDetail
    {
        public string EPC { get; set; }
        public string Serial { get; set; }
        public string Status { get; set; }
    }
}
