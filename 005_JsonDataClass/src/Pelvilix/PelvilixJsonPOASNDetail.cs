namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonPOASNDetail
    {
        public string ItemCode { get; set; }
    }
}
