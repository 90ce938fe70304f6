/*
 * Returns Success, a Message and the Readers list of settings, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Mongo
{
    public class JsonReaderCfgResponse
    {
        public string Message { get; set; }
        public List<JsonReaderCfg> Readers { get; set; }
        public bool Success { get; set; }
    }
}
