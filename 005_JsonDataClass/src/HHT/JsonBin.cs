namespace JsonDataClass.HHT
{
    public class JsonBin
    {
    }
}
