namespace JsonDataClass.Subscription
{
    public class LocationDetails
    {
    }
}
