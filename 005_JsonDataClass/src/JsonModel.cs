namespace JsonDataClass
{
    public class JsonModel
    {
        public string ItemMaster { get; set; }
        public string ResponseString { get; set; }
    }
}
