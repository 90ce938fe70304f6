/*
 * One scanned batch with batch number, expiry, origin bin id, decimal quantity and the scanned
 * serial text; ExpiredDate is non-nullable.
 */
using System;

namespace JsonDataClass.Document.Outbound
{
    public class BatchScannedJsonModel
    {
        public DateTime ExpiredDate { get; set; }
        public string ItemBatchNo { get; set; }
        public int OrigBinId { get; set; }
        public decimal Qty { get; set; }
        public string SerialScanned { get; set; }
    }
}
