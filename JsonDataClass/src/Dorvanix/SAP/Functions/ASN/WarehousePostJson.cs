/*
 * Single warehouse post with code, abbreviation, name and address fields, all strings. These match
 * the fields of one BulkWarehouseMessageJson entry.
 */
namespace JsonDataClass.Dorvanix.SAP.Functions.ASN
{
    public class WarehousePostJson
    {
        public string Address { get; set; }
        public string Area { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string WarehouseAbbr { get; set; }
        public string WarehouseCode { get; set; }
        public string WarehouseName { get; set; }
    }
}
