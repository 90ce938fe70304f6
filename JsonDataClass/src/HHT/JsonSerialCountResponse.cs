/*
 * Reply giving an id range bounded by the nullable StartId and EndId, plus brand ids, a message
 * and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSerialCountResponse
    {
        public long? EndId { get; set; }
        public List<int> ItemBrandIds { get; set; }
        public string Message { get; set; }
        public long? StartId { get; set; }
        public bool Success { get; set; }
    }
}
