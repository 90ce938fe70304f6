namespace JsonDataClass
{
    public class JsonIncomingItemSubGroup
    {
        public object ItemSubGrps { get; set; }
    }
}
