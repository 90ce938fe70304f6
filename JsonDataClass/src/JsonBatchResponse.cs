/*
 * Batch reply carrying order entries, item serials and sync serials, with a done-order flag, a
 * message and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonBatchResponse
    {
        public bool DoneOrder { get; set; }
        public string Message { get; set; }
        public List<JsonDataClass.PRILENOR.JsonBatchResponseOrder> OrderList { get; set; } = new List<JsonDataClass.PRILENOR.JsonBatchResponseOrder>();
        public List<JsonItemSerial> SerialList { get; set; } = new List<JsonItemSerial>(); // callers add to it right after new
        public bool Success { get; set; }
        /// <summary>
        /// SyncSerial has no initializer, unlike OrderList and SerialList, so it is null until
        /// assigned.
        /// </summary>
        public List<JsonSyncItemSerialPelvilix> SyncSerial { get; set; }
    }
}
