/*
 * One delivery line: an EPC, its serial and a text status.
 */
namespace JsonDataClass.PRILENOR
{
    public class DeliveryOrderDetail
    {
        public string EPC { get; set; }
        public string Serial { get; set; }
        public string Status { get; set; }
    }
}
