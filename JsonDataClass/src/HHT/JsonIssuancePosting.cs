/*
 * Posted issuance: an issuance id and warehouse id with nested detail entries, each listing order
 * serials.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonIssuancePosting
    {
        public List<JsonIssuanceDetailPosting> Details { get; set; }
        public ulong IssuanceId { get; set; }
        public int WarehouseId { get; set; }
    }
}
