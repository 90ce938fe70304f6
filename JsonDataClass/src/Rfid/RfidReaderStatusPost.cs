/*
 * Batch of RfidReaderStatus entries with a nullable SyncDate that stays null when absent.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class RfidReaderStatusPost
    {
        public List<RfidReaderStatus> Readers { get; set; }
        public DateTime? SyncDate { get; set; }
    }
}
