/*
 * Each return line carries its own TripID beside the EPC and serial.
 */
namespace JsonDataClass.PRILENOR
{
    public class ReturnReceivingOrderDetail
    {
        public string EPC { get; set; }
        public string Serial { get; set; }
        public int TripID { get; set; }
    }
}
