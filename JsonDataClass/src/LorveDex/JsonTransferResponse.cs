/*
 * Returns lowercase success and message fields plus transfer detail records, which are null until
 * set.
 */
using System.Collections.Generic;

namespace JsonDataClass.LorveDex
{
    public class JsonTransferResponse
    {
        public string message { get; set; }
        public List<JsonTransferResponseDetail> responseDetail { get; set; }
        public bool success { get; set; }
    }
}
