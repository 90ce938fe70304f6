/*
 * View model for maintaining disposal reasons. It holds one editable reason with company, code,
 * description, active flag and audit stamps, plus two lists: one of data-layer a_dispose_reason
 * records and one of flattened disposalreason listing rows. Labels and validation messages are
 * looked up by key in Resources.Localization, so the text on screen comes from that resource class
 * and not from these attributes. The constructor creates CustomField and both lists, so none of
 * them start null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models
{
    public class DisposalReasonModel
    {
        public DisposalReasonModel()
        {

            this.CustomField = new CustomField();
            DisposalReason = new List<Model.a_dispose_reason>();
            DisposalReasonListing = new List<disposalreason>();
        }

        public CustomField CustomField { get; set; }

        public List<disposalreason> DisposalReasonListing { get; set; }

        public List<Model.a_dispose_reason> DisposalReason { get; set; }
        public int DisposeReasonId { get; set; }
        [Display(Name = "Company")]
        [Required(ErrorMessage = "* Please enter Company")]
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// Code is required and limited to 50 characters; each failure shows the resource string
        /// named in ErrorMessageResourceName.
        /// </summary>
        [Display(Name = "a_disposal_reason_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_disposal_reason_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(50, ErrorMessageResourceName = "a_disposal_reason_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }
        /// <summary>
        /// Description is also required but allows up to 100 characters.
        /// </summary>
        [Display(Name = "a_disposal_reason_Description", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_disposal_reason_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_disposal_reason_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }


        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }


        /// <summary>
        /// DataType.Date and the dd-MM-yyyy format show only the day, month and four-digit year,
        /// with day and month padded to two digits and no time part; UpdatedDate and
        /// DeactivatedDate use the same format.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? CreatedDate { get; set; }


        [Display(Name = "CreatedBy", ResourceType = typeof(Resources.Localization))]
        public int? CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }


        [Display(Name = "UpdatedBy", ResourceType = typeof(Resources.Localization))]
        public int? UpdatedBy { get; set; }



        /// <summary>
        /// The deactivation date and user stay null until set, as do the created and updated stamps
        /// above.
        /// </summary>
        [Display(Name = "DeactivatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Resources.Localization))]
        public int? DeactivatedBy { get; set; }


        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }
        public virtual Model.a_company a_company { get; set; }
    }

    /// <summary>
    /// Flattened listing row. IsActive is a string here, not the bool of the edit model, so
    /// whatever the listing shows must be assigned as text; each row gets its own CustomField in
    /// the constructor.
    /// </summary>
    public class disposalreason
    {
        public disposalreason()
        {
            this.CustomField = new CustomField();
        }

        public int DisposeReasonId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }
    }

}
