namespace JsonDataClass.Ocean
{
    public class JsonOceanPostOrderBody
    {
    }
}
