/*
 * Carries write-off data. WriteOffModel is the order form: it holds status flags, audit fields and
 * lists of order summaries, approval rows and serial lines, and WriteOffList and
 * WriteOffSerialList are those row shapes. WriteOffReasonModel and its writeoffreason row back the
 * maintenance of reasons. All classes are property bags: constructors only create empty lists, and
 * any checks come from DataAnnotations attributes evaluated by a validator.
 */
using Cyrivel.Data.Model;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class WriteOffModel
    {
        /// <summary>
        /// All three lists start empty and non-null; WriteOffOrderList and ApprovalList share the
        /// WriteOffList row type but are separate instances.
        /// </summary>
        public WriteOffModel()
        {
            WriteOffOrderList = new System.Collections.Generic.List<WriteOffList>();
            ApprovalList = new System.Collections.Generic.List<WriteOffList>();
            this.WriteOffSerialList = new System.Collections.Generic.List<WriteOffSerialList>();
        }
        public System.Collections.Generic.List<WriteOffList> WriteOffOrderList { get; set; }
        public System.Collections.Generic.List<WriteOffList> ApprovalList { get; set; }
        public System.Collections.Generic.List<WriteOffSerialList> WriteOffSerialList { get; set; }

        public int WriteOffId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Four independent flags; nothing in the class keeps them mutually exclusive or ties them
        /// to the Status string, so the code that sets them owns that rule.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        /// <summary>
        /// CreatedBy is an int and CreatedDate a DateTime, while CreateBy and CreateDate near the
        /// end are strings; the names differ by one letter, so check which one a view binds.
        /// </summary>
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<DateTime> UpdatedDate { get; set; }
        public Nullable<int> ApprovedBy { get; set; }
        public Nullable<DateTime> ApprovedDate { get; set; }
        public Nullable<int> RejectedBy { get; set; }
        public Nullable<DateTime> RejectedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<DateTime> CancelledDate { get; set; }

        public long ItemSerialId { get; set; }

        public string Serial { get; set; }

        /// <summary>
        /// The error text is a literal message, not a resource key; WriteOffReasonId is a
        /// non-nullable int, so Required never sees null and a value of 0 passes the attribute.
        /// </summary>
        [Required(ErrorMessage = "* Please select reason.")]
        public int WriteOffReasonId { get; set; }

        public string WriteOffReasonCode { get; set; }
        public string SerialRemark { get; set; }

        public bool EditMode { get; set; }

        [Display(Name = "Reject Remark")]
        public string RejectedRemark { get; set; }
        public string WarehouseCode { get; set; }
        /// <summary>
        /// A decimal carried with the form; nothing in this class compares any value against it.
        /// </summary>
        public decimal WriteOffCancelThreshold { get; set; }
        public string Status { get; set; }

        public string CreateDate { get; set; }
        public string CreateBy { get; set; }
    }

    /// <summary>
    /// WriteOffId is a long here but an int on WriteOffModel, so moving it across needs an explicit
    /// cast, which in an unchecked context wraps values above 2,147,483,647 to negative numbers.
    /// </summary>
    public class WriteOffList
    {
        public long WriteOffId { get; set; }
        public string WriteOffOrder { get; set; }
        public int TotalQty { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        /// <summary>
        /// ApprovedDate is a string while ApprovalDate is a nullable DateTime; sort or compare on
        /// ApprovalDate, checking HasValue first.
        /// </summary>
        public string ApprovedBy { get; set; }
        public string ApprovedDate { get; set; }
        public Nullable<System.DateTime> ApprovalDate { get; set; }
        public string Status { get; set; }
        public string Remarks { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// One serial line; WriteOffSerialId is nullable, so a line can exist without that id, and
    /// readers must check HasValue before using it.
    /// </summary>
    public class WriteOffSerialList
    {
        public int LineNo { get; set; }
        public Nullable<int> WriteOffSerialId { get; set; }
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string WriteOffReasonCode { get; set; }
        public int WriteOffReasonId { get; set; }
        public string SerialRemark { get; set; }
        public decimal Qty { get; set; }

        public string BatchNo { get; set; }
    }

    public class WriteOffReasonModel
    {
        public WriteOffReasonModel()
        {
            // Both lists start empty; WriteOffReason holds entity rows from Cyrivel.Data.Model and
            // WriteOffReasonListing holds the writeoffreason rows defined at the end of this file.
            this.WriteOffReasonListing = new System.Collections.Generic.List<Models.writeoffreason>();
            this.WriteOffReason = new System.Collections.Generic.List<Cyrivel.Data.Model.a_write_off_reason>();
        }
        public System.Collections.Generic.List<Cyrivel.Data.Model.a_write_off_reason> WriteOffReason { get; set; }
        public System.Collections.Generic.List<Models.writeoffreason> WriteOffReasonListing { get; set; }

        public int WriteOffReasonId { get; set; }

        /// <summary>
        /// Uses a literal label and message; Required on this non-nullable int never sees null, so
        /// 0 is not rejected by the attribute.
        /// </summary>
        [Display(Name = "Company")]
        [Required(ErrorMessage = "* Please enter Company")]
        public int CompanyId { get; set; }

        public string CompanyName { get; set; }

        /// <summary>
        /// Required rejects null, empty and whitespace-only codes, and MaxLength caps the code at
        /// 50 characters, half the Description limit below, so 51 characters fails.
        /// </summary>
        [Display(Name = "a_write_off_reason_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_write_off_reason_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(50, ErrorMessageResourceName = "a_write_off_reason_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        [Display(Name = "a_write_off_reason_Description", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_write_off_reason_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_write_off_reason_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// Day-month-year with dashes in display mode only; edit mode uses the default date format
        /// because ApplyFormatInEditMode is not set.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> CreatedDate { get; set; }

        [Display(Name = "CreatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> UpdatedDate { get; set; }

        [Display(Name = "UpdatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> UpdatedBy { get; set; }

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> DeactivatedBy { get; set; }

        public string CD { get; set; }

        public string usernameCreated { get; set; }

        public string UD { get; set; }

        public string usernameUpdated { get; set; }

        public string DD { get; set; }

        public string usernameDeactivated { get; set; }

        public virtual Cyrivel.Data.Model.a_company a_company { get; set; }
    }

    public class writeoffreason
    {
        public int WriteOffReasonId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Active is a string, not a bool, so its text is whatever the code filling the row puts
        /// there.
        /// </summary>
        public string Active { get; set; }
    }
}
