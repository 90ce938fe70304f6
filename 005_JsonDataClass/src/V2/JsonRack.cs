namespace JsonDataClass.V2
{
    public class JsonRack
    {
        public string Description { get; set; }
    }
}
