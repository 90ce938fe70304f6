/*
 * View models for stock adjustments. The main model combines listings of adjustments and of those
 * pending approval, the serial lines with their quantities, and image uploads per serial, with the
 * header fields of one adjustment. It carries approval levels, lifecycle flags with nullable
 * who-and-when pairs, and string copies of those audit values for display.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace Cyrivel.Data.Models
{
    public class AdjustmentModel
    {
        /// <summary>
        /// All four lists start empty, so a view can loop over them without a null check even when
        /// a listing was not filled.
        /// </summary>
        public AdjustmentModel()
        {
            AdjustmentList = new List<AdjustmentList>();
            PendingApprovalAdjustmentList = new List<AdjustmentList>();
            AdjustmentSerialList = new List<AdjustmentSerialList>();
            AdjustmentSerialImageList = new List<AdjustmentSerialImageList>();
        }

        public List<AdjustmentList> AdjustmentList { get; set; }
        public List<AdjustmentList> PendingApprovalAdjustmentList { get; set; }
        public List<AdjustmentSerialList> AdjustmentSerialList { get; set; }
        public List<AdjustmentSerialImageList> AdjustmentSerialImageList { get; set; }

        public int AdjustmentId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public int AdjustmentTypeId { get; set; }
        public string AdjustmentType { get; set; }
        public int TotalApprovalLevel { get; set; }
        /// <summary>
        /// Paired with TotalApprovalLevel; nothing here keeps the current level within the total.
        /// </summary>
        public int CurrenApprovalLevel { get; set; }
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? ApprovedBy { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public int? RejectedBy { get; set; }
        public DateTime? RejectedDate { get; set; }
        public int? CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        /// <summary>
        /// Decimal threshold; it is only carried here, with no comparison in this class.
        /// </summary>
        public decimal AdjustmentCancelThreshold { get; set; }
        public bool EditMode { get; set; }
        public string WarehouseCode { get; set; }
        public int CompId { get; set; }
        /// <summary>
        /// Here the serial is a long, whereas the serial line type below holds it as a string.
        /// </summary>
        public long Serial { get; set; }
        public string SerialRemark { get; set; }
        public long ItemMasterId { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Qty and OriginalQty are separate values; no difference between them is computed here.
        /// </summary>
        public decimal OriginalQty { get; set; }

        /// <summary>
        /// These strings mirror the typed audit fields above as display text and are not derived
        /// from them in this class.
        /// </summary>
        public string Status { get; set; }
        public string CreatedByString { get; set; }
        public string CreatedDateString { get; set; }
        public string UpdatedByString { get; set; }
        public string UpdatedDateString { get; set; }
        public string ApprovedByString { get; set; }
        public string ApprovedDateString { get; set; }
        public string RejectedByString { get; set; }
        public string RejectedDateString { get; set; }
        public string CancelledByString { get; set; }
        public string CancelledDateString { get; set; }

        /// <summary>
        /// Lower-case and separate from CurrenApprovalLevel and TotalApprovalLevel; the class does
        /// not relate the three.
        /// </summary>
        public int approvalLevel { get; set; }
    }

    /// <summary>
    /// One row of the adjustment listing and of the pending-approval listing. No caller reads a
    /// member of a row yet, so it holds none.
    /// </summary>
    public class AdjustmentList
    {
    }

    /// <summary>
    /// One serial line of an adjustment, with the item's code and description and its quantities.
    /// </summary>
    public class AdjustmentSerialList
    {
        public long AdjustmentSerialId { get; set; }
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public decimal OriginalQty { get; set; }
        public decimal NewQty { get; set; }
        /// <summary>
        /// Stored, not computed: the class does not derive it from OriginalQty and NewQty, so
        /// callers must keep the three consistent.
        /// </summary>
        public decimal QtytoAdjust { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// Groups the uploaded images for one adjustment serial with the ids of images already stored
    /// for it.
    /// </summary>
    public class AdjustmentSerialImageList
    {
        public AdjustmentSerialImageList()
        {
            // Only the id list is initialised; Images stays null until model binding or a caller
            // fills it.
            AdjustmentSerialImageId = new List<long>();
        }

        public string RefNo { get; set; }
        public int AdjustmentSerialId { get; set; }
        public string Serial { get; set; }
        public List<long> AdjustmentSerialImageId { get; set; }
        /// <summary>
        /// IFormFile is the ASP.NET Core type for an uploaded file, so the array is filled from a
        /// multipart form post.
        /// </summary>
        public IFormFile[] Images { get; set; }
    }
}
