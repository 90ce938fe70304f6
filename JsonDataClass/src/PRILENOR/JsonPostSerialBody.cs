/*
 * Batch of orders, each with a RefNo, a TripID and serial detail entries.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostSerialBody
    {
        public List<JsonPostSerialOrderBody> Orders { get; set; }
    }
}
