/*
 * Entity Framework entity for one item line of a loan: the loan and item it belongs to, its
 * quantity, the user who created it, and the serials lent under it.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_loan_detail
    {
        /// <summary>
        /// Entity Framework entity for one item line of a loan; its serials start empty.
        /// </summary>
        public a_loan_detail()
        {
            // Callers can add serials to this collection without checking it for null first.
            this.a_loan_serial = new HashSet<a_loan_serial>();
        }
    
        public long LoanDetailId { get; set; }
        public long LoanId { get; set; }
        public int ItemMasterId { get; set; }
        public decimal Qty { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_loan a_loan { get; set; }
        public virtual ICollection<a_loan_serial> a_loan_serial { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
