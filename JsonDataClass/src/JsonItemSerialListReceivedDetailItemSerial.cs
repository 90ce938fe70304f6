/*
 * Marks one item serial, by 64-bit id, as selected or not.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListReceivedDetailItemSerial
    {
        public bool IsSelected { get; set; }
        public long ItemSerialId { get; set; }
    }
}
