namespace JsonDataClass
{
    public class JsonIncomingAreaGroup
    {
        public string AreaGroups { get; set; }
    }
}
