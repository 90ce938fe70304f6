/*
 * Carries the RefNo and TripID pair for a delivery order request.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonGetDeliveryOrderBody
    {
        public string RefNo { get; set; }
        public int TripID { get; set; }
    }
}
