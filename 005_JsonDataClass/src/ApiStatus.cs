namespace JsonDataClass
{
    public class ApiStatus
    {
    }
}
