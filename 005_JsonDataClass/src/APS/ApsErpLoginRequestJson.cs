namespace JsonDataClass.APS
{
    public class ApsErpLoginRequestJson
    {
        public string Data { get; set; }
    }
}
