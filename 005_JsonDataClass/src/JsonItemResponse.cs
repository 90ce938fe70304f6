namespace JsonDataClass
{
    public class JsonItemResponse
    {
    }
}
