/*
 * Holds a Success flag, a Message string and a list of a_misc_serial records. The constructor
 * starts MiscSerials as an empty list, so it is not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingMiscSerial
    {
        public JsonIncomingMiscSerial()
        {
            MiscSerials = new List<a_misc_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_misc_serial> MiscSerials { get; set; }
    }
}
