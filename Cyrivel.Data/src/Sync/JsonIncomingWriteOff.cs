/*
 * Pairs a Success flag and a Message with a list of a_write_off rows, which the constructor
 * creates empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWriteOff
    {
        public JsonIncomingWriteOff()
        {
            WriteOffs = new List<a_write_off>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_write_off> WriteOffs { get; set; }
    }
}
