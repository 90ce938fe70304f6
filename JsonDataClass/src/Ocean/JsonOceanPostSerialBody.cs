/*
 * Holds a Listing of detail entries, each a warehouse code with its serials.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanPostSerialBody
    {
        public List<detail> Listing { get; set; }
    }
}
