namespace JsonDataClass.V2
{
    public class JsonReaderSettings
    {
    }
}
