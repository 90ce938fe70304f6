/*
 * Names a receiving order by RefNo and CollectionID instead of a TripID.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonDeleteReceivingOrderBody
    {
        public int CollectionID { get; set; }
        public string RefNo { get; set; }
    }
}
