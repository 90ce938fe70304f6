namespace JsonDataClass.HHT
{
    public class JsonSerialQuery
    {
    }
}
