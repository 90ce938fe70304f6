namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonDODetailResponse
    {
        public string MGRORN { get; set; }
        public string MGTRNR { get; set; }
        public string OQDLIX { get; set; }
    }
}
