/*
 * Describes one line of an a_item_tran. It ties a quantity, a value and an optional package count
 * for one item serial to the transaction through ItemTranId. It also holds optional ids for each
 * kind of document serial or entry the line may refer to. Each optional id has its own navigation
 * reference beside it.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_item_tran_detail
    {
        public long ItemTranDetailId { get; set; }
        public long ItemTranId { get; set; }
        public long ItemSerialId { get; set; }
        public Nullable<int> Package { get; set; }
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
        public Nullable<long> ReceivingSerialId { get; set; }
        public Nullable<long> PickingSerialId { get; set; }
        public Nullable<long> PackingSerialId { get; set; }
        public Nullable<long> DeliveryOrderSerialId { get; set; }
        public Nullable<long> StockCountEntryId { get; set; }
        /// <summary>
        /// These four ids are int? while the other document serial ids are long?, so they can only
        /// hold values up to 2,147,483,647.
        /// </summary>
        public Nullable<int> DisposalSerialId { get; set; }
        public Nullable<int> WriteOffSerialId { get; set; }
        public Nullable<int> DiscrepancySerialId { get; set; }
        public Nullable<int> QcOrderSerialId { get; set; }
        public Nullable<long> OriginSerialId { get; set; }
        public Nullable<long> ParentSerialId { get; set; }
        public Nullable<long> AdjustmentSerialId { get; set; }
        public Nullable<long> MiscSerialId { get; set; }
    
        public virtual a_adjustment_serial a_adjustment_serial { get; set; }
        public virtual a_delivery_order_serial a_delivery_order_serial { get; set; }
        public virtual a_discrepancy_serial a_discrepancy_serial { get; set; }
        public virtual a_disposal_serial a_disposal_serial { get; set; }
        /// <summary>
        /// Three a_item_serial references stand beside ItemSerialId, OriginSerialId and
        /// ParentSerialId. Nothing in the class says which id each one follows, so code should not
        /// assume that a_item_serial1 follows OriginSerialId.
        /// </summary>
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_item_serial a_item_serial1 { get; set; }
        public virtual a_item_serial a_item_serial2 { get; set; }
        public virtual a_item_tran a_item_tran { get; set; }
        public virtual a_misc_serial a_misc_serial { get; set; }
        public virtual a_packing_serial a_packing_serial { get; set; }
        public virtual a_picking_serial a_picking_serial { get; set; }
        public virtual a_qc_order_serial a_qc_order_serial { get; set; }
        public virtual a_receiving_serial a_receiving_serial { get; set; }
        public virtual a_stock_count_entry a_stock_count_entry { get; set; }
        public virtual a_write_off_serial a_write_off_serial { get; set; }
    }
}
