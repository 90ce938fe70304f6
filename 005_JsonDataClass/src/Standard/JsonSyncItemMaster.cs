namespace JsonDataClass.Standard
{
    public class JsonSyncItemMaster
    {
    }
}
