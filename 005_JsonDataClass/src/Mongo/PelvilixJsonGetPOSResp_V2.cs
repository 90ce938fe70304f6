namespace JsonDataClass.Mongo
{
    public class PelvilixJsonGetPOSResp_V2
    {
        public string Details { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
