/*
 * Wraps one location code as an entry of a license's location list.
 */
namespace JsonDataClass.Subscription
{
    public class LocationDetails
    {
        public string Code { get; set; }
    }
}
