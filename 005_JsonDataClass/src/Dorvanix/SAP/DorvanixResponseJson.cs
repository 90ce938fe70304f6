namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixResponseJson
    {
    }
}
