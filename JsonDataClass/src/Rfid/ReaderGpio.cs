/*
 * One GPIO line of a reader: number, name, Type and Action strings, ActiveHigh polarity, enable
 * and motion-sensor flags, and an antenna number.
 */
namespace JsonDataClass.Rfid
{
    public class ReaderGpio
    {
        public string Action { get; set; }
        public bool ActiveHigh { get; set; }
        public int AntNo { get; set; }
        public bool Enable { get; set; }
        public string IoName { get; set; }
        public int IoNo { get; set; }
        public bool IsMotionSensor { get; set; }
        public string Type { get; set; }
    }
}
