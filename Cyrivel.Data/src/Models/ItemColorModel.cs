/*
 * These are models for item colour screens. ItemColorModel backs one colour's edit form and also
 * carries the colour listing and the CustomField settings for the same page; ItemColor is a single
 * row of that listing. Labels and validation messages are resource keys looked up in
 * Resources.Localization, so their text follows the current UI culture. The constructor creates
 * CustomField and the listing up front, so views can read both without null checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ItemColorModel
    {
        public ItemColorModel()
        {
            this.CustomField = new Models.CustomField();
            this.ItemColorListing = new List<ItemColor>();
        }


        public Models.CustomField CustomField { get; set; }
        public List<ItemColor> ItemColorListing { get; set; }

        /// <summary>
        /// This Display has no ResourceType, so the label is this literal text and is not
        /// localised.
        /// </summary>
        [Display(Name = "Item Color Id")]
        public int ItemColorId { get; set; }

        /// <summary>
        /// With ResourceType set, Name is a resource key read from Resources.Localization when the
        /// label is built. A key that does not exist there raises an error at that point, not at
        /// compile time.
        /// </summary>
        [Display(Name = "a_company_Name", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int CompanyId { get; set; }

        public string Company { get; set; }

        /// <summary>
        /// Required rejects null, empty and whitespace-only text by default. MaxLength(100) counts
        /// characters, so a 101-character code fails with the E2 message.
        /// </summary>
        [Display(Name = "a_item_color_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_color_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_item_color_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        /// <summary>
        /// No Required here, so a null or empty description passes. Only text longer than 250
        /// characters is rejected.
        /// </summary>
        [Display(Name = "a_item_color_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(250, ErrorMessageResourceName = "a_item_color_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// DataType.Date asks editor templates for a date input. The format shows day, month and
        /// four-digit year separated by hyphens, and a null value renders as empty text.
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

        /// <summary>
        /// Text companions of the audit fields above. Nothing in the class keeps them in step with
        /// the DateTime and int values, so each pair has to be filled separately.
        /// </summary>
        public string createdate { get; set; }
        public string created { get; set; }
        public string updatedate { get; set; }
        public string updated { get; set; }
        public string deactivatedate { get; set; }
        public string deactivate { get; set; }
    }

    /// <summary>
    /// IsActive is text here but bool on the form model, so listing rows show a preformatted value.
    /// No constructor sets CustomField, so it stays null until assigned.
    /// </summary>
    public class ItemColor
    {
        public int ItemColorId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string IsActive { get; set; }
        public Models.CustomField CustomField { get; set; }
    }

}
