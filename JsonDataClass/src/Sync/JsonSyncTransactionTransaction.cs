/*
 * Describes one transaction record: a serial number, item code, folder id, remark, creation date
 * and its TransactionType.
 */
using System;

namespace JsonDataClass.Sync
{
    public class JsonSyncTransactionTransaction
    {
        public DateTime CreatedDate { get; set; }
        public long FolderId { get; set; }
        public string ItemMasterCode { get; set; }
        public string Remark { get; set; }
        public string SerialNumber { get; set; }
        public TransactionType TransactionType { get; set; }
    }
}
