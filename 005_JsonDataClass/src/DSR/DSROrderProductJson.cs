namespace JsonDataClass.DSR
{
    public class DSROrderProductJson
    {
        public string epcCode { get; set; }
        public string skuCode { get; set; }
    }
}
