/*
 * Records one quantity of one item serial placed under a loan line, with a creator and creation
 * date. It carries its own return flag, user and date, so each serial on a line can be marked
 * returned separately.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_loan_serial
    {
        public long LoanSerialId { get; set; }
        public long LoanDetailId { get; set; }
        public long ItemSerialId { get; set; }
        public decimal Qty { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public bool IsReturned { get; set; }
        public Nullable<int> ReturnedBy { get; set; }
        public Nullable<System.DateTime> ReturnedDate { get; set; }
    
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_loan_detail a_loan_detail { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
