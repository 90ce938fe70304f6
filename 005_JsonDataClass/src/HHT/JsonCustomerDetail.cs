namespace JsonDataClass.HHT
{
    public class JsonCustomerDetail
    {
    }
}
