/*
 * Full site record with name, site, brand and type, three street lines, postal code, city, region,
 * country, purchasing, sales and channel fields, and coordinates.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixSiteDetailJson
    {
        /// <summary>
        /// Kept as a string, so no date parsing happens during deserialization.
        /// </summary>
        public string Closing_date { get; set; }
        /// <summary>
        /// Coordinates are decimals, so the digits given in the payload are kept exactly rather
        /// than rounded to binary floating point.
        /// </summary>
        public decimal Latitudes { get; set; }
        public decimal Longtitudes { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A lowercase name among capitalised ones. Under default settings the serialized keys
        /// follow the names as written.
        /// </summary>
        public string rfid_zone { get; set; }
        public string Site { get; set; }
        public string Store_brand { get; set; }
        public string Store_type { get; set; }
        public string Street { get; set; }
        public string Street2 { get; set; }
        public string Street3 { get; set; }
        public string Purch_org { get; set; }
        public string Sales_org { get; set; }
        public string Dist_channel { get; set; }
        public string Postal_code { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string Country { get; set; }
    }
}
