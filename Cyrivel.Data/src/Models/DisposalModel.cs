/*
 * Carries disposal orders between views and controllers. DisposalModel holds one order's header
 * state, the fields of a single serial being added and three display lists; DisposalList and
 * DisposalSerialList are the row shapes. The approved, rejected and cancelled flags each have a
 * nullable by/date pair beside them, alongside IsActive. DisposalSerialImageList pairs a serial
 * with posted files and a list of image ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Data.Model;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Http;

namespace Cyrivel.Data.Models
{
    public class DisposalModel
    {
        public DisposalModel()
        {
            // ApprovalList uses the same row type as DisposalList; all three lists start empty so
            // views can enumerate them straight away.
            this.DisposalList = new List<DisposalList>();
            this.ApprovalList = new List<DisposalList>();
            this.DisposalSerialList = new List<DisposalSerialList>();
        }
        public List<DisposalList> DisposalList { get; set; }
        public List<DisposalList> ApprovalList { get; set; }
        public List<DisposalSerialList> DisposalSerialList { get; set; }

        public int DisposalId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
        /// <summary>
        /// Unlike the later audit pairs, CreatedBy and CreatedDate are not nullable, so an unset
        /// model carries 0 and DateTime.MinValue rather than null.
        /// </summary>
        public int CreatedBy { get;set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? ApprovedBy { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public int? RejectedBy { get; set; }
        public DateTime? RejectedDate { get; set; }
        public int? CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }

        public long ItemSerialId { get; set; }
        public string Serial { get; set; }

        /// <summary>
        /// DisposeReasonId is the validated selection. DisposeReasonCode is an int here, while
        /// DisposalSerialList holds the code as a string.
        /// </summary>
        [Required(ErrorMessage = "* Please select reason.")]        
        public int DisposeReasonId { get; set; }
        public int DisposeReasonCode { get; set; }

        public string SerialRemark { get; set; }

        public bool EditMode { get; set; } // true = Approved/Rejected/Cancelled; false = Open by default

        public string WarehouseCode { get; set; }	// just for passing value from control to controller
        public decimal DisposalCancelThreshold { get; set; }	// read setting

        public int CompId { get; set; } // prevent cross comp to edit
    }

    public class DisposalList
    {
        /// <summary>
        /// DisposalId is a long here but an int in DisposalModel, so copying a row's id back into
        /// the model needs a narrowing cast.
        /// </summary>
        public long DisposalId { get; set; }
        public string DisposalOrder { get; set; }
        public int TotalQty { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string ApprovedBy { get; set; }
        public string ApprovedDate { get; set; }
        /// <summary>
        /// ApprovalDate holds the approval time as a nullable DateTime next to the preformatted
        /// ApprovedDate string; the two are independent and can differ if set separately.
        /// </summary>
        public DateTime? ApprovalDate { get; set; }
        public string Status { get; set; }
        public string Remarks { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsActive { get; set; }
    }

    public class DisposalSerialList
    {
        /// <summary>
        /// Nullable, unlike the int DisposalSerialId in DisposalSerialImageList, so a row can carry
        /// no id.
        /// </summary>
        public int? DisposalSerialId { get; set; }
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string DisposeReasonCode { get; set; }
        public int DisposeReasonId { get; set; }
        public string SerialRemark { get; set; }
        public bool ImageAvailable { get; set; }
        public string RegradedSerial { get; set; }
        public string RegradedItemMasterCode { get; set; }
        public string BatchNo { get; set; }
        public decimal Qty { get; set; }
    }

    public class DisposalSerialImageList
    {
        /// <summary>
        /// Only the id list is created up front; Images has no default and is null until assigned.
        /// </summary>
        public DisposalSerialImageList()
        {
            this.DisposalSerialImageId = new List<int>();
        }

        public string RefNo { get; set; }
        public int DisposalSerialId { get; set; }
        public string Serial { get; set; }
        public List<int> DisposalSerialImageId { get; set; }
        public IFormFile[] Images { get; set; }
    }

}
