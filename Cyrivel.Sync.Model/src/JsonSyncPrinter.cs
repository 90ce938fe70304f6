/*
 * Envelope pairing a success flag and message with a j_printer list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncPrinter
    {
        public JsonSyncPrinter()
        {
            Printers = new List<j_printer>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_printer> Printers { get; set; }
    }
}
