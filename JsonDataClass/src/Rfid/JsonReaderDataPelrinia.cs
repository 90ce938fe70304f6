/*
 * Tag reads for a readerId, held as a list of key/value pairs rather than a dictionary, so a key
 * may repeat.
 */
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class JsonReaderDataPelrinia
    {
        public List<KeyValuePair<string, List<JsonTagData>>> epcList { get; set; }
        public string readerId { get; set; }
    }
}
