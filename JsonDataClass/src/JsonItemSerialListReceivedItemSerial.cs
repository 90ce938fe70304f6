/*
 * Holds a received serial's number, RFID chip id, vendor id and Returned flag.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListReceivedItemSerial
    {
        public bool Returned { get; set; }
        public string RFIDChipId { get; set; }
        public string SerialNo { get; set; }
        public int VendorId { get; set; }
    }
}
