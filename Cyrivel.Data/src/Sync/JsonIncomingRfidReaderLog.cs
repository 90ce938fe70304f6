/*
 * Wraps a ReaderLogs list of a_rfid_reader_log rows with a Success flag and a Message; the list is
 * built empty so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRfidReaderLog
    {
        public JsonIncomingRfidReaderLog()
        {
            ReaderLogs = new List<a_rfid_reader_log>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_rfid_reader_log> ReaderLogs { get; set; }
    }
}
