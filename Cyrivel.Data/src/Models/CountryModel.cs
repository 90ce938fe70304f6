/*
 * Holds a country for create, edit and listing screens: editable fields with validation, labels
 * looked up in the shared localization resources, audit dates and users, and two lists, one of
 * a_country objects and one of text-only country rows. The constructor fills both lists, so
 * neither is null on a new instance.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Resources;

namespace Cyrivel.Data.Models
{
    public class CountryModel
    {
        public CountryModel()
        {
            Country = new List<a_country>();
            CountryListing = new List<country>();
        }

        public List<a_country> Country { get; set; }
        public List<country> CountryListing { get; set; }

        [Display(Name = "Country ID")]
        public int CountryId { get; set; }

        /// <summary>
        /// Display names and error texts here are resource keys in Resources.Localization, not
        /// literal text; Code is required and capped at 25 characters, so 26 characters fail.
        /// </summary>
        [Display(Name = "a_country_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_country_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(25, ErrorMessageResourceName = "a_country_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        /// <summary>
        /// Description may be left out, since MaxLength lets null pass; only text over 100
        /// characters fails.
        /// </summary>
        [Display(Name = "a_country_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_country_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// DataType.Date marks a date-only value, and the format shows it as two-digit day,
        /// two-digit month and four-digit year joined by dashes; without ApplyFormatInEditMode this
        /// applies to display, not to edit fields.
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

        public virtual a_user a_user { get; set; }
        public string CD { get; set; }
        /// <summary>
        /// The username fields hold user names as text beside the numeric CreatedBy, UpdatedBy and
        /// DeactivatedBy IDs.
        /// </summary>
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }

    }

    public class country
    {
        public int CountryId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Active is a string rather than the bool used by CountryModel.IsActive, so a row carries
        /// already-rendered text.
        /// </summary>
        public string Active { get; set; }
    }
}
