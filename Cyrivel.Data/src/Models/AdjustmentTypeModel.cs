/*
 * Holds the edit form and listing data for an adjustment type record. Editable fields carry
 * data-annotation rules whose labels and error texts come from Localization resource keys, while
 * the audit fields and the adjustmenttype rows are for display. Only the listing is created in the
 * constructor; CustomField and IsAdjustInList start as null and must be assigned before a view
 * reads them.
 */
using Resources;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Web;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Cyrivel.Data.Models
{
    public class AdjustmentTypeModel
    {
        public AdjustmentTypeModel()
        {
            // An empty list means enumerating a fresh model yields zero rows instead of throwing
            // on null.
            this.AdjustmentTypeListing = new List<adjustmenttype>();

        }


        public CustomField CustomField { get; set; }

        public int AdjustmentTypeId { get; set; }

        public List<adjustmenttype> AdjustmentTypeListing { get; set; }

        /// <summary>
        /// An empty or missing Code fails with the E1 message, because Required rejects empty
        /// strings by default; a 101-character value fails with E2.
        /// </summary>
        [Display(Name = "a_adjustment_type_Code", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_adjustment_type_Code_E1")]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_adjustment_type_Code_E2")]
        public string Code { get; set; }

        /// <summary>
        /// Description has only a length cap, so null or empty passes validation.
        /// </summary>
        [Display(Name = "a_adjustment_type_Description", ResourceType = typeof(Localization))]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_adjustment_type_Description_E2")]
        public string Description { get; set; }

        /// <summary>
        /// As a non-nullable bool, IsAdjustIn always holds true or false, so the Required attribute
        /// itself cannot fail on the bound value.
        /// </summary>
        [Display(Name = "a_adjustment_type_IsAdjustIn", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_adjustment_type_IsAdjustIn_E1")]
        public bool IsAdjustIn { get; set; }

        /// <summary>
        /// This takes its Required message from the IsAdjustIn_E1 resource key, so editing that
        /// text changes both messages; a value of 0 still counts as present.
        /// </summary>
        [Display(Name = "a_adjustment_type_ApprovalLevel", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_adjustment_type_IsAdjustIn_E1")]
        public int ApprovalLevel { get; set; }

        public SelectList IsAdjustInList { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// The dd-MM-yyyy pattern gives a two-digit day and month and a four-digit year joined by
        /// hyphens; DisplayFormat without ApplyFormatInEditMode affects display, not edit inputs.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> CreatedDate { get; set; }

        [Display(Name = "CreatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> UpdatedDate { get; set; }

        [Display(Name = "UpdatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> UpdatedBy { get; set; }

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> DeactivatedBy { get; set; }
        public string CD { get; set; }
        /// <summary>
        /// These username strings sit beside the numeric CreatedBy, UpdatedBy and DeactivatedBy
        /// ids, so names can be shown without looking the ids up again.
        /// </summary>
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }

        [Display(Name = "a_adjustment_type_ImageCompulsory", ResourceType = typeof(Localization))]
        public bool ImageCompulsory { get; set; }

        [Display(Name = "a_adjustment_type_AttachmentCompulsory", ResourceType = typeof(Localization))]
        public bool AttachmentCompulsory { get; set; }
    }

    /// <summary>
    /// In this flat listing row IsAdjustIn and IsActive are strings, so they carry
    /// already-formatted text rather than the bool values of the edit model.
    /// </summary>
    public class adjustmenttype
    {
        public int AdjustmentTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string IsAdjustIn { get; set; }
        public int ApprovalLevel { get; set; }
        public string IsActive { get; set; }

    }
}
