/*
 * Identifies one delivery order by its RefNo and int TripID.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonDeleteDeliveryOrderOrderBody
    {
        public string RefNo { get; set; }
        public int TripID { get; set; }
    }
}
