/*
 * Success, Message and a Settings list; Settings starts empty rather than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class JsonRfidSettingsList
    {
        public string Message { get; set; }
        public List<JsonRfidSettings> Settings { get; set; } = new List<JsonRfidSettings>();
        public bool Success { get; set; }
    }
}
