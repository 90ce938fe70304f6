/*
 * Wraps a list of a_receiving rows with a Success flag and a Message; the list is created empty
 * when the object is built.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingReceiving
    {
        public JsonIncomingReceiving()
        {
            Receivings = new List<a_receiving>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_receiving> Receivings { get; set; }
    }
}
