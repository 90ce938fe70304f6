namespace JsonDataClass.Subscription
{
    public class EntityDetails
    {
    }
}
