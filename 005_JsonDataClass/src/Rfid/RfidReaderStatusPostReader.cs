namespace JsonDataClass.Rfid
{
    public class RfidReaderStatusPostReader
    {
        public long ReaderId { get; set; }
    }
}
