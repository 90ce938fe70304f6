/*
 * Picking submission for one picking detail id and warehouse, with a reference, a remark and
 * nested batch scans.
 */
using System.Collections.Generic;

namespace JsonDataClass.Document.Outbound
{
    public class PickingProcessingJson
    {
        /// <summary>
        /// Nested two deep, as batches and then the serials within each batch.
        /// </summary>
        public List<PickingProcessingBatchScannedJson> BatchScanned { get; set; }
        public long PickingDetailId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public int WarehouseId { get; set; }
    }
}
