/*
 * Holds one raw RFID read: its EPC string and its creation date as text.
 */
namespace JsonDataClass.Standard
{
    public class RfidRawViewFormat
    {
        public string CreatedDate { get; set; }
        public string EPC { get; set; }
    }
}
