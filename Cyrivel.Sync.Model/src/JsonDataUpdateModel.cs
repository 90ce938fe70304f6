/*
 * Plain property bag with no logic, pairing a data id and remote API string with post-result and
 * sync-count fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class JsonDataUpdateModel
    {
        public long DataId { get; set; }
        public string RemoteApi { get; set; }
        public bool PostSuccess { get; set; }
        public int SyncCount { get; set; }
        public DateTime PostedDate { get; set; }
    }
}
