/*
 * Wraps the DODetails list, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Keysight
{
    public class JsonJitterbitOrder
    {
        public List<JsonJitterbitOrderDODetail> DODetails { get; set; }
    }
}
