namespace JsonDataClass.Dorvanix.SAP
{
    public class RespFormatWithCartonId
    {
    }
}
