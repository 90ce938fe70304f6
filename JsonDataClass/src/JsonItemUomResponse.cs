/*
 * Returns Success, a Message and a list of units, which is null unless assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemUomResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<JsonUom> Uoms { get; set; }
    }
}
