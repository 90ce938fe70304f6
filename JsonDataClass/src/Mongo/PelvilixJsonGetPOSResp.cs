/*
 * Returns POS details with Success and Message, alongside a POS id, a reference and a store code.
 */
using System.Collections.Generic;

namespace JsonDataClass.Mongo
{
    public class PelvilixJsonGetPOSResp
    {
        public List<JsonDataClass.Pelvilix.POSRawRespDetails> Details { get; set; }
        public string Message { get; set; }
        public string PosId { get; set; }
        public string RefNo { get; set; }
        public string StoreCode { get; set; }
        public bool Success { get; set; }
    }
}
