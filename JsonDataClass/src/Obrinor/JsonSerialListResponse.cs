/*
 * Same Success and Message pair as JsonResponse, plus a SerialList of JsonItemSerial entries.
 */
using System.Collections.Generic;

namespace JsonDataClass.Obrinor
{
    public class JsonSerialListResponse
    {
        public string Message { get; set; }
        public List<JsonItemSerial> SerialList { get; set; }
        public bool Success { get; set; }
    }
}
