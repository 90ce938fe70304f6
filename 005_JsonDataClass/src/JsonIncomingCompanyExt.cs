namespace JsonDataClass
{
    public class JsonIncomingCompanyExt
    {
        public object CompanyExts { get; set; }
    }
}
