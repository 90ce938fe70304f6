/*
 * Envelope pairing a success flag and message with a j_transfer_type list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncTransferType
    {
        public JsonSyncTransferType()
        {
            TransferType = new List<j_transfer_type>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_transfer_type> TransferType { get; set; }
    }
}
