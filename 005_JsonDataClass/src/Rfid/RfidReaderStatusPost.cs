using System;
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class RfidReaderStatusPost
    {
        public List<RfidReaderStatusPostReader> Readers { get; set; }
        public DateTime? SyncDate { get; set; }
    }
}
