namespace JsonDataClass.APS
{
    public class APSSalesReturnDetailJson
    {
    }
}
