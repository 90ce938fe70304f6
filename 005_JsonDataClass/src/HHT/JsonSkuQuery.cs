namespace JsonDataClass.HHT
{
    public class JsonSkuQuery
    {
    }
}
