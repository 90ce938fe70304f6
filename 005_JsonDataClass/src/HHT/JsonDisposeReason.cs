namespace JsonDataClass.HHT
{
    public class JsonDisposeReason
    {
    }
}
