namespace JsonDataClass.Obrinor
{
    public class JsonUser
    {
    }
}
