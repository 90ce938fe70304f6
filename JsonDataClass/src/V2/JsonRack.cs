/*
 * Describes a rack by code and description, with its bin, zone and bin type ids.
 */
namespace JsonDataClass.V2
{
    public class JsonRack
    {
        public string Description { get; set; }
        public int BinId { get; set; }
        public int ZoneId { get; set; }
        public int BinTypeId { get; set; }
        public string Code { get; set; }
    }
}
