namespace JsonDataClass
{
    public class JsonIncomingEntityGroupExt
    {
        public string EntityGroupExt { get; set; }
    }
}
