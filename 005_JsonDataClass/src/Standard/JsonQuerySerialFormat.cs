namespace JsonDataClass.Standard
{
    public class JsonQuerySerialFormat
    {
    }
}
