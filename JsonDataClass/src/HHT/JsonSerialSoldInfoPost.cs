/*
 * Request carrying a batch size, a last id and a last sync date.
 */
using System;

namespace JsonDataClass.HHT
{
    public class JsonSerialSoldInfoPost
    {
        public int BatchSize { get; set; }
        public ulong LastId { get; set; }
        public DateTime LastSyncDate { get; set; }
    }
}
