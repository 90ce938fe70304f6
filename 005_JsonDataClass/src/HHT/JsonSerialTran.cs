namespace JsonDataClass.HHT
{
    public class JsonSerialTran
    {
    }
}
