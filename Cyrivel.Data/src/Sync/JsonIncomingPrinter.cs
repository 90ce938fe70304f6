/*
 * Wraps Success, Message and a list of a_printer records. The constructor gives Printers an empty
 * list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPrinter
    {
        public JsonIncomingPrinter()
        {
            Printers = new List<a_printer>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_printer> Printers { get; set; }
    }
}
