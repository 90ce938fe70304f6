namespace JsonDataClass.Request
{
    public class ZoneProjection
    {
    }
}
