namespace JsonDataClass
{
    public class JsonIncomingItemSubGroup
    {
        public string ItemSubGrps { get; set; }
    }
}
