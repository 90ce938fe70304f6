/*
 * Defines the view model for editing one region and a flat row type for listing regions.
 * RegionModel carries the editable fields with localized labels and validation rules, audit fields
 * and lists of related rows. Its constructor makes CustomField and both lists non-null, so a view
 * can read them at once. region is a lighter row in which every value except the id, IsActive
 * included, is already text, for use in RegionListing.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System;
using Cyrivel.Data.Model;
using Resources;
using System.Collections.Generic;


namespace Cyrivel.Data.Models
{
    public class RegionModel
    {
        public RegionModel()
        {
            // All three reference members are created here, so a freshly built model never hands
            // null to a view unless a caller later assigns null.
            CustomField = new CustomField();
            RegionListing = new List<region>();
            Region = new List<a_region>();
        }

        public CustomField CustomField { get; set; }
        public List<region> RegionListing { get; set; }
        public List<a_region> Region { get; set; }

        /// <summary>
        /// RegionId and CompanyId are plain ints, so a new, unsaved model carries 0 in both until
        /// they are set.
        /// </summary>
        [Display(Name = "Region ID")]
        public int RegionId { get; set; }
        public int CompanyId { get; set; }

        /// <summary>
        /// Code must be present and at most 100 characters. The error texts are looked up in
        /// Localization by resource name, so renaming a key there breaks the lookup of that
        /// message.
        /// </summary>
        [Display(Name = nameof(Localization.a_region_Code), ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceName = "a_region_Code_E1", ErrorMessageResourceType = typeof(Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_region_Code_E2", ErrorMessageResourceType = typeof(Localization))]
        public string Code { get; set; }

        /// <summary>
        /// Description has a 100-character limit but no Required attribute, so it may be left
        /// empty.
        /// </summary>
        [Display(Name = nameof(Localization.a_region_Description), ResourceType = typeof(Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_region_Description_E1", ErrorMessageResourceType = typeof(Localization))]
        public string Description { get; set; }

        [Display(Name = nameof(Localization.IsActive), ResourceType = typeof(Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// The dd-MM-yyyy format gives the day and month as two digits each, then the four-digit
        /// year. ApplyFormatInEditMode is not set, so it applies when the value is displayed, not
        /// in edit fields.
        /// </summary>
        [Display(Name = nameof(Localization.CreatedDate), ResourceType = typeof(Localization))]
        [DataType(System.ComponentModel.DataAnnotations.DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? CreatedDate { get; set; }

        [Display(Name = nameof(Localization.CreatedBy), ResourceType = typeof(Localization))]
        public int? CreatedBy { get; set; }

        [Display(Name = nameof(Localization.UpdatedDate), ResourceType = typeof(Localization))]
        [DataType(System.ComponentModel.DataAnnotations.DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }

        [Display(Name = nameof(Localization.UpdatedBy), ResourceType = typeof(Localization))]
        public int? UpdatedBy { get; set; }

        [Display(Name = nameof(Localization.DeactivatedDate), ResourceType = typeof(Localization))]
        [DataType(System.ComponentModel.DataAnnotations.DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = nameof(Localization.DeactivatedBy), ResourceType = typeof(Localization))]
        public int? DeactivatedBy { get; set; }

        /// <summary>
        /// CD, UD and DD carry no attributes, so they get no label or validation. Each sits beside
        /// the user name string for the matching created, updated or deactivated step.
        /// </summary>
        public string CD { get; set; }

        public string usernameCreated { get; set; }

        public string UD { get; set; }

        public string usernameUpdated { get; set; }

        public string DD { get; set; }

        public string usernameDeactivated { get; set; }

        /// <summary>
        /// CountryId takes its label from the country code resource, while CountryCode below has no
        /// label of its own.
        /// </summary>
        [Display(Name = nameof(Localization.a_country_Code), ResourceType = typeof(Localization))]
        public int CountryId { get; set; }


        public string CountryCode { get; set; }

        /// <summary>
        /// Longitude and Latitude are non-nullable decimals, so a region without coordinates holds
        /// 0 for both.
        /// </summary>
        public decimal Longitude { get; set; }

        public decimal Latitude { get; set; }

        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }

    }
    public class region
    {
        /// <summary>
        /// Only CustomField is created here; the string members stay null until set.
        /// </summary>
        public region()
        {
            CustomField = new CustomField();
        }
        public int RegionId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Country { get; set; }
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }
    }
}
