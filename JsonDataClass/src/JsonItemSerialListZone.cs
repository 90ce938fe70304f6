/*
 * Pairs a numeric ZoneId with a SubWarehouse string.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListZone
    {
        public string SubWarehouse { get; set; }
        public int ZoneId { get; set; }
    }
}
