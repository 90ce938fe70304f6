/*
 * A single RefNo and TripID pair, not a list as in the delivery delete body.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonDeletePickingOrderBody
    {
        public string RefNo { get; set; }
        public int TripID { get; set; }
    }
}
