namespace JsonDataClass.Mongo
{
    public class JsonReaderCfg
    {
    }
}
