/*
 * Describes one reservation line as read back. It pairs the ordered Quantity with decimal amounts
 * for reserved, picked, issued and delivery-order-issued stock, and adds the unposted quantity and
 * serial lists.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class ReservationDetailsViewFormat
    {
        public string CreatedBy { get; set; }
        /// <summary>
        /// Dates are strings here, while the receiving detail view uses DateTime.
        /// </summary>
        public string CreatedDate { get; set; }
        public bool IsActive { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
        public string ItemMaster { get; set; }
        public string ItemUOM { get; set; }
        public int LineNo { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal Quantity { get; set; }
        public decimal ReservedQuantity { get; set; }
        public List<string> SupplierSerial { get; set; }
        public decimal UnpostedQty { get; set; }
        public List<string> UnpostedSerial { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
    }
}
