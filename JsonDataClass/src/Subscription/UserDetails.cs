/*
 * Wraps one username as an entry of a license's user list.
 */
namespace JsonDataClass.Subscription
{
    public class UserDetails
    {
        public string Username { get; set; }
    }
}
