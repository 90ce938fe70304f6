/*
 * One carton in a posting, with its container id and SKU rows.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonSerialCartonPosting
    {
        public string ContainerId { get; set; }
        public List<JsonDataClass.HHT.JsonSKU> Details { get; set; }
    }
}
