/*
 * Location record with a description, three address lines, a phone and a text IsActive flag; its
 * id is spelled AcLocationId, not AcLocationID.
 */
namespace JsonDataClass.Ocean
{
    public class Warehouse
    {
        public string AcLocationDesc { get; set; }
        public string AcLocationId { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string IsActive { get; set; }
        public string Phone1 { get; set; }
    }
}
