namespace JsonDataClass.HHT
{
    public class JsonSerialSoldInfo
    {
    }
}
