namespace JsonDataClass.HHT
{
    public class JsonReason
    {
    }
}
