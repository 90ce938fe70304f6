/*
 * Order keyed by RefNo and TripID whose details use JsonOrderSerial from the HHT namespace.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostSerialOrderBody
    {
        public List<JsonDataClass.HHT.JsonOrderSerial> Details { get; set; }
        public string RefNo { get; set; }
        public int TripID { get; set; }
    }
}
