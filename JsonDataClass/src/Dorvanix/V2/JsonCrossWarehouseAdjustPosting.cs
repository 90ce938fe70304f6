/*
 * Cross-warehouse adjustment for a container. It holds per-warehouse serial id lists in Details,
 * the user id, and PostingMethod, PostingName and PostingPath strings.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonCrossWarehouseAdjustPosting
    {
        public string Container { get; set; }
        public List<JsonWarehouseSerial> Details { get; set; }
        public string PostingMethod { get; set; }
        public string PostingName { get; set; }
        public string PostingPath { get; set; }
        public int UserId { get; set; }
    }
}
