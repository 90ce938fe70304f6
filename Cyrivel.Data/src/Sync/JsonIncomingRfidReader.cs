/*
 * Carries a Success flag, a Message and a list of a_rfid_reader rows named Readers; the
 * constructor starts that list empty, never null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRfidReader
    {
        public JsonIncomingRfidReader()
        {
            Readers = new List<a_rfid_reader>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_rfid_reader> Readers { get; set; }
    }
}
