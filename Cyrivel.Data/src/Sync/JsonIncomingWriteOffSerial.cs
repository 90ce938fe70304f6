/*
 * Wraps a list of a_write_off_serial rows with a Success flag and a Message; the constructor
 * creates the list empty so it begins non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWriteOffSerial
    {
        public JsonIncomingWriteOffSerial()
        {
            WriteOffSerials = new List<a_write_off_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_write_off_serial> WriteOffSerials { get; set; }
    }
}
