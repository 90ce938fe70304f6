/*
 * Reply about one serial: its text and id, a received date, a message and a success flag.
 */
using System;

namespace JsonDataClass.HHT
{
    public class JsonResponse
    {
        public string Message { get; set; }
        public DateTime ReceivedDate { get; set; }
        public string Serial { get; set; }
        public ulong SerialId { get; set; }
        public bool Success { get; set; }
    }
}
