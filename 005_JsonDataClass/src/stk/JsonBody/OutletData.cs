namespace JsonDataClass.stk.JsonBody
{
    public class OutletData
    {
    }
}
