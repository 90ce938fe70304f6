/*
 * Pairs a Success flag and a Message with a list of a_rfid_raw rows, which the constructor creates
 * empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRfidRaw
    {
        public JsonIncomingRfidRaw()
        {
            RfidRaws = new List<a_rfid_raw>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_rfid_raw> RfidRaws { get; set; }
    }
}
