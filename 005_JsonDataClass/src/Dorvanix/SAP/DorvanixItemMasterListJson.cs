namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixItemMasterListJson
    {
    }
}
