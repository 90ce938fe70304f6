namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixSiteDetailJson
    {
        public string Closing_date { get; set; }
        public decimal Latitudes { get; set; }
        public decimal Longtitudes { get; set; }
        public string Name { get; set; }
        public string rfid_zone { get; set; }
        public string Site { get; set; }
        public string Store_brand { get; set; }
        public string Store_type { get; set; }
        public string Street { get; set; }
        public string Street2 { get; set; }
        public string Street3 { get; set; }
    }
}
