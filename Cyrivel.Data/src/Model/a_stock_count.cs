/*
 * Describes one stock count in one warehouse of a company: its reference, its flags for completion
 * and adjustment, its planned dates and an attempt counter. Six child collections hang off it:
 * completed results, scanned entries, custom field values, parameters, summaries and vendor
 * balances. Each child type carries a StockCountId that points back here. The object is a plain
 * holder, so setting IsCompleted or IsAdjusted triggers nothing by itself.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_stock_count
    {
        /// <summary>
        /// Starts every child collection as an empty HashSet, so code can add children to a new
        /// count without a null check; assigning a collection later replaces that set.
        /// </summary>
        public a_stock_count()
        {
            this.a_stock_count_complete = new HashSet<a_stock_count_complete>();
            this.a_stock_count_entry = new HashSet<a_stock_count_entry>();
            this.a_stock_count_ext = new HashSet<a_stock_count_ext>();
            this.a_stock_count_parameter = new HashSet<a_stock_count_parameter>();
            this.a_stock_count_summary = new HashSet<a_stock_count_summary>();
            this.a_stock_count_vendor_balance = new HashSet<a_stock_count_vendor_balance>();
        }
    
        public long StockCountId { get; set; }
        public int CompanyId { get; set; }
        public int WarehouseId { get; set; }
        public string Type { get; set; }
        public string RefNo { get; set; }
        public string Description { get; set; }
        public bool ScanPallet { get; set; }
        public string Remark { get; set; }
        public string Reason { get; set; }
        public bool IsActive { get; set; }
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> CompletedBy { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        /// <summary>
        /// VirtualZones is a single string, while the complete, detail, entry and parameter rows
        /// each hold one VirtualZone string; this class sets no format for either.
        /// </summary>
        public string VirtualZones { get; set; }
        /// <summary>
        /// TotalAttempt is a plain int, and the complete and entry rows each carry their own
        /// Attempt number; nothing here keeps the two in step.
        /// </summary>
        public int TotalAttempt { get; set; }
        public Nullable<System.DateTime> StockCountDate { get; set; }
        public bool IsAdjusted { get; set; }
        public Nullable<System.DateTime> PlanStartDate { get; set; }
        public Nullable<System.DateTime> PlanEndDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_stock_count_complete> a_stock_count_complete { get; set; }
        public virtual ICollection<a_stock_count_entry> a_stock_count_entry { get; set; }
        public virtual ICollection<a_stock_count_ext> a_stock_count_ext { get; set; }
        public virtual ICollection<a_stock_count_parameter> a_stock_count_parameter { get; set; }
        public virtual ICollection<a_stock_count_summary> a_stock_count_summary { get; set; }
        public virtual ICollection<a_stock_count_vendor_balance> a_stock_count_vendor_balance { get; set; }
        /// <summary>
        /// There are three references to a_user, and this class does not say which of CreatedBy,
        /// UpdatedBy or CompletedBy each one follows, so don't infer it from the suffix.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
