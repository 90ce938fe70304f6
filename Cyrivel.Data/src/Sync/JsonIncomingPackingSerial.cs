/*
 * Pairs Success and Message with a list of a_packing_serial records. The constructor starts
 * PackingSerials as an empty list, so a new instance does not hold null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPackingSerial
    {
        public JsonIncomingPackingSerial()
        {
            PackingSerials = new List<a_packing_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_packing_serial> PackingSerials { get; set; }
    }
}
