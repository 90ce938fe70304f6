/*
 * Returns a receiving outcome through two separate pairs, IsError with ErrorMessage and success
 * with message, plus detail records and a list of serials.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonReceivingResponse
    {
        public string ErrorMessage { get; set; }
        public bool IsError { get; set; }
        public string message { get; set; }
        public List<JsonDataClass.LorveDex.JsonReceivingResponseDetail> responseDetail { get; set; }
        public List<JsonItemSerial> ResultList { get; set; }
        public bool success { get; set; }
    }
}
