namespace JsonDataClass
{
    public class JsonIncomingItemSubGroup2
    {
        public object ItemSubGrps { get; set; }
    }
}
