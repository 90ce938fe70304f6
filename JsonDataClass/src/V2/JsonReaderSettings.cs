/*
 * Holds reader settings: an operation name, a power level, an RSSI value, a seen count and a tag
 * hold time in seconds.
 */
namespace JsonDataClass.V2
{
    public class JsonReaderSettings
    {
        public string Operation { get; set; }
        public int Power { get; set; }
        public double RSSI { get; set; }
        public int SeenCount { get; set; }
        public int TagHoldSecond { get; set; }
    }
}
