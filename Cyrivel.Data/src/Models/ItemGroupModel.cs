/*
 * These are models for item group screens. ItemGroupModel backs one group's edit form and also
 * carries the display listing, the raw a_item_group records and CustomField settings. itemgroup is
 * one listing row. Both constructors create their lists and CustomField objects up front, so views
 * can enumerate and read them without null checks. Most labels and messages are resource keys in
 * Resources.Localization, and the audit values are kept both as typed fields and as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ItemGroupModel
    {
        public ItemGroupModel()
        {
            CustomField = new Models.CustomField();
            GroupListing = new List<itemgroup>();
            // Group holds the raw data-layer records, while GroupListing holds display rows. Both
            // start empty and are filled independently.
            Group = new List<Cyrivel.Data.Model.a_item_group>();
        }
        public Models.CustomField CustomField { get; set; }
        public List<itemgroup> GroupListing { get; set; }
        public List<Cyrivel.Data.Model.a_item_group> Group { get; set; }

        [Display(Name = "Item Group ID")]
        public int ItemGroupId { get; set; }

        /// <summary>
        /// This uses a fixed English message and literal label rather than resource keys, so
        /// neither text follows the UI culture.
        /// </summary>
        [Display(Name = "Company ID"), Required(ErrorMessage = "* Please select an option.")]
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }

        /// <summary>
        /// Required rejects null or whitespace, and MaxLength(100) fails a code of 101 characters
        /// or more with the E3 message.
        /// </summary>
        [Display(Name = "a_item_group_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_group_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_item_group_Code_E3", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        /// <summary>
        /// Here Description is required and is limited to 100 characters. Empty text fails with E1
        /// and text that is too long fails with E2.
        /// </summary>
        [Display(Name = "a_item_group_Description", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_group_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_item_group_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public Boolean IsActive { get; set; }

        /// <summary>
        /// Shown as day, month and four-digit year with hyphens; null renders as empty text.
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
        /// <summary>
        /// CD, UD and DD are text slots that pair with the user name strings beside them. They are
        /// separate from the DateTime? audit fields, so whoever builds the model must set both.
        /// </summary>
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }

        /// <summary>
        /// Plain bool with no attributes, so it reads false unless set.
        /// </summary>
        public bool IsPelvilix { get; set; }
    }

    public class itemgroup
    {
        /// <summary>
        /// The row creates its own CustomField, so a new itemgroup never starts with that property
        /// null.
        /// </summary>
        public itemgroup()
        {
            this.CustomField = new Models.CustomField();
        }
        public int ItemGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The active state is held as text for display, not as the bool used on the form.
        /// </summary>
        public string IsActive { get; set; }
        public Models.CustomField CustomField { get; set; }
    }

}
