/*
 * Holds a Success flag, a Message text and a list of a_printing_queue records in PrintQueues. The
 * constructor starts that list empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPrintQueue
    {
        public JsonIncomingPrintQueue()
        {
            PrintQueues = new List<a_printing_queue>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_printing_queue> PrintQueues { get; set; }
    }
}
