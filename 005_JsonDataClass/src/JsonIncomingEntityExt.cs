namespace JsonDataClass
{
    public class JsonIncomingEntityExt
    {
        public string EntityExt { get; set; }
    }
}
