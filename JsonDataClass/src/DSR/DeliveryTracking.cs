/*
 * One tracking entry, holding only an integer update time.
 */
namespace JsonDataClass.DSR
{
    public class DeliveryTracking
    {
        public int updateTime { get; set; }
    }
}
