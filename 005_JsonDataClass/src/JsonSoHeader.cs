namespace JsonDataClass
{
    public class JsonSoHeader
    {
    }
}
