/*
 * Detail record tied to a header through OrderTranId, with optional per-source detail ids, old and
 * new values held as strings and an edited flag.
 */
namespace Cyrivel.Sync.Model
{
    public class j_order_tran_detail
    {
        public long OrderTranDetailId { get; set; }
        public long OrderTranId { get; set; }
        public long? ReceivingDetailId { get; set; }
        public long? OrderDetailId { get; set; }
        public long? PickingDetailId { get; set; }
        public long? DeliveryOrderDetailId { get; set; }
        /// <summary>
        /// DiscrepancyDetailId is int? while the other detail ids are long?.
        /// </summary>
        public int? DiscrepancyDetailId { get; set; }
        public long? AdjustmentSerialId { get; set; }
        public long? MiscDetailId { get; set; }
        /// <summary>
        /// Old and new values are kept as raw strings; nothing here parses or checks them as JSON.
        /// </summary>
        public string JsonOldValue { get; set; }
        public string JsonNewValue { get; set; }
        public bool IsEdited { get; set; }

        public j_order_tran_detail()
        {
        }
    }
}
