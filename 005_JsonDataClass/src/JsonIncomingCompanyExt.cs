namespace JsonDataClass
{
    public class JsonIncomingCompanyExt
    {
        public string CompanyExts { get; set; }
    }
}
