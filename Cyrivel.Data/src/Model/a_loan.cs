/*
 * Describes a loan document raised at one warehouse, with a reference number, an int Type,
 * optional borrower and customer ids, and its lines in a_loan_detail. Each step in its life is
 * kept as a bool flag with a nullable user id and date. These steps are cancel, close, approve,
 * reject, assign and return, and updates are tracked the same way without a flag.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_loan
    {
        public a_loan()
        {
            // a_loan_detail starts as an empty set, so lines can be added to a new loan without a
            // null check.
            this.a_loan_detail = new HashSet<a_loan_detail>();
        }
    
        public long LoanId { get; set; }
        public int WarehouseId { get; set; }
        public string RefNo { get; set; }
        public int Type { get; set; }
        public Nullable<int> BorrowerId { get; set; }
        public Nullable<int> CustomerId { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// Each flag and its By and Date pair are separate properties, so setting IsCancelled does
        /// not fill CancelledBy or CancelledDate. The class also does not stop IsApproved and
        /// IsRejected from both being true.
        /// </summary>
        public bool IsCancelled { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        public bool IsClosed { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
        public bool IsApproved { get; set; }
        public Nullable<int> ApprovedBy { get; set; }
        public Nullable<System.DateTime> ApprovedDate { get; set; }
        public bool IsRejected { get; set; }
        public Nullable<int> RejectedBy { get; set; }
        public Nullable<System.DateTime> RejectedDate { get; set; }
        public string RejectedRemark { get; set; }
        public bool IsAssigned { get; set; }
        public Nullable<int> AssignedBy { get; set; }
        public Nullable<System.DateTime> AssignedDate { get; set; }
        public bool IsReturned { get; set; }
        public Nullable<int> ReturnedBy { get; set; }
        public Nullable<System.DateTime> ReturnedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_customer a_customer { get; set; }
        public virtual ICollection<a_loan_detail> a_loan_detail { get; set; }
        /// <summary>
        /// Nine a_user references, a_user to a_user8, stand beside the user id fields, and nothing
        /// in the class says which id each one follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_user a_user6 { get; set; }
        public virtual a_user a_user7 { get; set; }
        public virtual a_user a_user8 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
