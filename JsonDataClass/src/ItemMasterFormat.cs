/*
 * Item master record with code, description, brand, group, unit, multiplier and base and serial
 * flags; lower-case name and unit fields sit beside them as separate values.
 */
namespace JsonDataClass
{
    public class ItemMasterFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
        [System.Text.Json.Serialization.JsonIgnore] // binding is case-insensitive, so "description" fills Description; this is its other caller's spelling
        public string description { get { return Description; } set { Description = value; } }
        public long? IntegrationKey { get; set; }
        public bool IsBase { get; set; }
        public string ItemBrand { get; set; }
        public string ItemGroup { get; set; }
        public string ItemUOM { get; set; }
        public decimal Multiplier { get; set; }
        public string name { get; set; }
        public bool SerialEnabled { get; set; }
        public string unit { get; set; }
    }
}
