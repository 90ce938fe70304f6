namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkGetPurchaseOrder
    {
    }
}
