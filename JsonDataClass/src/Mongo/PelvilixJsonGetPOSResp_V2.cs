/*
 * Returns Success, a Message and POSRawRespDetails_V2 entries, with no id, reference or store
 * fields.
 */
using System.Collections.Generic;

namespace JsonDataClass.Mongo
{
    public class PelvilixJsonGetPOSResp_V2
    {
        public List<JsonDataClass.Pelvilix.POSRawRespDetails_V2> Details { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
