/*
 * Form model for one item sub group record with audit fields, a CustomField and the listing shown
 * with it; SubItemGroup is the row type of that listing. Most labels and all error messages are
 * looked up by key in Resources.Localization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class SubItemGroupModel
    {
        /// <summary>
        /// The constructor creates CustomField and an empty listing, so both are non-null on a new
        /// model; SubItemGroup rows get no such default.
        /// </summary>
        public SubItemGroupModel()
        {
            CustomField = new CustomField();
            SubItemGroupListing = new List<SubItemGroup>();
        }
        public CustomField CustomField { get; set; }
        public List<SubItemGroup> SubItemGroupListing { get; set; }

        /// <summary>
        /// The label here is fixed text, not a resource key as on the other labelled members.
        /// </summary>
        [Display(Name = "Sub Item Group Id")]
        public int SubItemGroupId { get; set; }

        /// <summary>
        /// A non-nullable int always has a value, so [Required] here accepts 0.
        /// </summary>
        [Display(Name = "a_company_Name", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int CompanyId { get; set; }

        public string Company { get; set; }

        /// <summary>
        /// A null or blank Code fails the required check, and more than 100 characters fails the
        /// limit with the message from a_item_sub_group_Code_E2.
        /// </summary>
        [Display(Name = "a_item_sub_group_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_sub_group_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_item_sub_group_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        [Display(Name = "a_item_sub_group_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(250, ErrorMessageResourceName = "a_item_sub_group_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// The audit dates are nullable and use the day-month-year format only in display mode;
        /// they, like DeactivateBy, stay null until set.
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
        public int? DeactivateBy { get; set; }

        public string createdate { get; set; }
        public string created { get; set; }
        public string updatedate { get; set; }
        public string updated { get; set; }
        public string deactivatedate { get; set; }
        public string deactivate { get; set; }

        public bool IsPelvilix { get; set; }
    }

    /// <summary>
    /// Listing row: IsActive is a string rather than a bool, and the parent appears only as
    /// ItemGroup text, with no id.
    /// </summary>
    public class SubItemGroup 
    {
        public int ItemSubGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string ItemGroup { get; set; }
        public string IsActive { get; set; }

        public CustomField CustomField { get; set; }
    }
}
