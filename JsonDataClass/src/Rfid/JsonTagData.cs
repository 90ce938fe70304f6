/*
 * Holds a single Epc string; JsonReaderDataPelrinia lists these.
 */
namespace JsonDataClass.Rfid
{
    public class JsonTagData
    {
        public string Epc { get; set; }
    }
}
