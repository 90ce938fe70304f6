/*
 * Carries the RefNo and TripID pair for a picking order request.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonGetPickingOrderBody
    {
        public string RefNo { get; set; }
        public int TripID { get; set; }
    }
}
