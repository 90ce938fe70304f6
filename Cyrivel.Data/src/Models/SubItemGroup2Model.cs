/*
 * Form model for one item sub group 2 record with audit fields, plus the listing shown with it;
 * SubItemGroup2 is the row type of that listing. Every label and error message is a key into
 * Resources.Localization, and the record is linked to its parent sub group through ItemSubGroupId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class SubItemGroup2Model
    {
        /// <summary>
        /// CustomField and the listing start as new objects, so a fresh model can use them at once;
        /// SubItemGroup2 rows get no such default, so their CustomField is null until assigned.
        /// </summary>
        public SubItemGroup2Model()
        {
            CustomField = new CustomField();
            SubItemGroup2Listing = new List<SubItemGroup2>();
        }
        public CustomField CustomField { get; set; }
        public List<SubItemGroup2> SubItemGroup2Listing { get; set; }

        public int ItemSubGroup2Id { get; set; }

        [Display(Name = "a_company_Name", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int CompanyId { get; set; }

        public string Company { get; set; }

        /// <summary>
        /// MaxLength reads its message from the resource key and formats it with the display name
        /// and the limit, so a resource text containing {0} and {1} shows the label and 100.
        /// </summary>
        [Display(Name = "a_item_sub_group2_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_sub_group2_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_item_sub_group2_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        [Display(Name = "a_item_sub_group2_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(250, ErrorMessageResourceName = "a_item_sub_group2_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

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
        /// As int? with [Required], a null parent sub group fails validation, and the error text
        /// reuses the key a_item_sub_group_Code, the same key as the label.
        /// </summary>
        [Display(Name = "a_item_sub_group_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_sub_group_Code", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int? ItemSubGroupId { get; set; }

        [Display(Name = "a_item_sub_group_Code", ResourceType = typeof(Resources.Localization))]
        public string ItemSubGroup { get; set; }

        /// <summary>
        /// String forms of the audit fields sit alongside the typed ones, and nothing here converts
        /// between them.
        /// </summary>
        public string createdate { get; set; }
        public string created { get; set; }
        public string updatedate { get; set; }
        public string updated { get; set; }
        public string deactivatedate { get; set; }
        public string deactivate { get; set; }

        public bool IsPelvilix { get; set; }
    }

    public class SubItemGroup2 
    {
        public int ItemSubGroup2Id { get; set; }
        public int? ItemSubGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string ItemSubGroup { get; set; }
        /// <summary>
        /// IsActive is a string in the row, unlike the bool on the form model, so a row holds text
        /// rather than true or false.
        /// </summary>
        public string IsActive { get; set; }

        public CustomField CustomField { get; set; }
    }
}
