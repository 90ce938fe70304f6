/*
 * Wraps a single entity code as one entry of a license's entity list.
 */
namespace JsonDataClass.Subscription
{
    public class EntityDetails
    {
        public string Code { get; set; }
    }
}
