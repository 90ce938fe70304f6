/*
 * Request envelope with an endpoint string, a map of header names to values, and a payload typed
 * as object so that any value fits.
 */
using System.Collections.Generic;

namespace JsonDataClass.Garvonia
{
    public class TxnHeader
    {
        public string endpoint { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public object payload { get; set; }
    }
}
