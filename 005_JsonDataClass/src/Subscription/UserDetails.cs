namespace JsonDataClass.Subscription
{
    public class UserDetails
    {
    }
}
