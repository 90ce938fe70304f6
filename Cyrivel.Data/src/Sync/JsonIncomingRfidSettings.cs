/*
 * Holds a Success flag, a Message and a list of a_rfid_settings rows, which the constructor sets
 * empty so it is not null at first.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRfidSettings
    {
        public JsonIncomingRfidSettings()
        {
            RfidSettings = new List<a_rfid_settings>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_rfid_settings> RfidSettings { get; set; }
    }
}
