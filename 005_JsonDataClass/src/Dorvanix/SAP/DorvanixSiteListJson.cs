namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixSiteListJson
    {
    }
}
