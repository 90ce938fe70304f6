/*
 * Online flag for one antenna number; RfidReaderStatus.Antennas lists these.
 */
namespace JsonDataClass.Rfid
{
    public class RfidAntennaStatus
    {
        public int AntNo { get; set; }
        public bool IsOnline { get; set; }
    }
}
