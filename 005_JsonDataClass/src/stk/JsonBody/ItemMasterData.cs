namespace JsonDataClass.stk.JsonBody
{
    public class ItemMasterData
    {
    }
}
