/*
 * Holds a Success flag, a Message and a list of a_write_off_reason rows, which the constructor
 * sets empty so a fresh instance is not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWriteOffReason
    {
        public JsonIncomingWriteOffReason()
        {
            WriteOffReasons = new List<a_write_off_reason>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_write_off_reason> WriteOffReasons { get; set; }
    }
}
