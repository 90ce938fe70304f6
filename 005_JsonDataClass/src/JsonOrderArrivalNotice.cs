namespace JsonDataClass
{
    public class JsonOrderArrivalNotice
    {
    }
}
