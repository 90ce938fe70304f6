namespace JsonDataClass.Dorvanix.SAP
{
    public class RespFormat
    {
    }
}
