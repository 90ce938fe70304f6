/*
 * Model for vendors: VendorModel holds one record's fields, validated through attributes whose
 * labels and messages are keys on Resources.Localization, plus company name, audit fields, vendor
 * rows, a_vendor objects and a list of DisposalOrderDetailModel entries. The constructor creates
 * CustomField and both vendor lists, but not DisposalOrderDetails, which stays null until set.
 * vendor is the row shape, holding company and active state as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class VendorModel
    {
        public VendorModel()
        {
            this.CustomField = new CustomField();
			this.VendorListing = new List<vendor>();
            this.Vendor = new List<a_vendor>();
        }
        #region Properties
        public CustomField CustomField { get; set; }
        public List<vendor> VendorListing { get; set; }
        public List<a_vendor> Vendor { get; set; }

        /// <summary>
        /// An int that cannot be null, so the Required attribute itself does not fail when the
        /// value is left at 0.
        /// </summary>
        [Display(Name = "a_company_Name", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int CompanyId { get; set; }

        public string CompanyName { get; set; }

        /// <summary>
        /// An Int64 while vendor.VendorId is an int, so copying this value into a row needs an
        /// explicit cast, and values beyond int range cannot fit.
        /// </summary>
        public Int64 VendorId { get; set; }

        /// <summary>
        /// Required rejects null, empty and whitespace-only text; MaxLength(100) rejects 101
        /// characters or more.
        /// </summary>
        [Display(Name = "a_vendor_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_vendor_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_vendor_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]

        public string Code { get; set; }

        /// <summary>
        /// MultilineText asks editor templates for a multi-line input; validation is the same as
        /// for Code: required and at most 100 characters.
        /// </summary>
        [Display(Name = "a_vendor_Description", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.MultilineText)]
        [Required(ErrorMessageResourceName = "a_vendor_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_vendor_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
		public string Description { get; set; }

		[Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// These date formats apply only when displaying, not in edit fields, since
        /// ApplyFormatInEditMode is not set.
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

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Resources.Localization))]
        public int? DeactivatedBy { get; set; }
        #endregion

        public string CD { get; set; }

        public string usernameCreated { get; set; }

        public string UD { get; set; }

        public string usernameUpdated { get; set; }

        public string DD { get; set; }

        public string usernameDeactivated { get; set; }

        public List<DisposalOrderDetailModel> DisposalOrderDetails { get; set; }
    }
    public class vendor
    {
        /// <summary>
        /// Only CustomField is created; Code, Description, Company and IsActive start null.
        /// </summary>
        public vendor()
        {
            this.CustomField = new CustomField();
        }
        #region Properties
        public int VendorId { get; set; }
        public string Code { get; set; }

        public string Description { get; set; }

        public string Company { get; set; }

        public string IsActive { get; set; }

        public CustomField CustomField { get; set; }
        #endregion
    }
}
