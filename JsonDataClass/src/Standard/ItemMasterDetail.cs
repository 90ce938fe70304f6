/*
 * Holds per-item movement quantities as decimals, so fractional amounts are kept, and each
 * quantity is zero until set.
 */
namespace JsonDataClass.Standard
{
    public class ItemMasterDetail
    {
        public decimal AdjustedInQty { get; set; }
        public decimal AdjustedOutQty { get; set; }
        public decimal DisposedQty { get; set; }
        public decimal IssuedQty { get; set; }
        /// <summary>
        /// Nullable, so a record can exist with no linked item id; it reads null rather than 0 when
        /// absent.
        /// </summary>
        public int? ItemMasterId { get; set; }
        public decimal MarkSoldQty { get; set; }
        public decimal OrderQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal SalesReturnQty { get; set; }
        public decimal TransferedQty { get; set; }
        public decimal WrittenOffQty { get; set; }
    }
}
