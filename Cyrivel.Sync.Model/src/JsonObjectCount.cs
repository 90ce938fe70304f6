/*
 * Result holder with a success flag, a message, one count slot per numeric type, an int list and
 * optional start and last ids.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonObjectCount
    {
        public JsonObjectCount()
        {
            // The constructor seeds IntList, so a new instance has an empty list rather than null.
            IntList = new List<int>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public int CountInt { get; set; }
        public long CountLong { get; set; }
        public double CountDouble { get; set; }
        public float CountFloat { get; set; }
        public decimal CountDecimal { get; set; }
        public List<int> IntList { get; set; }
        public int? StartId { get; set; }
        public int? LastId { get; set; }

    }
}
