/*
 * Pairs a PACKING_SLIP string with its EPC_DETAILS lines; the upper-case names must match the JSON
 * keys under case-sensitive mapping.
 */
using System.Collections.Generic;

namespace JsonDataClass.Keysight
{
    public class JsonJitterbitOrderDODetail
    {
        public List<JsonJitterbitOrderDODetailEPCDETAILS> EPC_DETAILS { get; set; }
        public string PACKING_SLIP { get; set; }
    }
}
