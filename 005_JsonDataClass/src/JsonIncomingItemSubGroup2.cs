namespace JsonDataClass
{
    public class JsonIncomingItemSubGroup2
    {
        public string ItemSubGrps { get; set; }
    }
}
