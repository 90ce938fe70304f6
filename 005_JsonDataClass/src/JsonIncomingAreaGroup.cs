namespace JsonDataClass
{
    public class JsonIncomingAreaGroup
    {
        public object AreaGroups { get; set; }
    }
}
