/*
 * View model for maintaining entity groups, built like the disposal reason model. It holds an
 * editable group with company, code, description, active flag and audit stamps, plus lists of
 * a_entity_group records and flattened entitygroup rows. Display names and error messages come
 * from Resources.Localization by key. The constructor creates CustomField and both lists, so they
 * are never null on a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class EntityGroupModel
    {
        public EntityGroupModel()
        {
            this.CustomField = new CustomField();
            EntityGroup = new List<Model.a_entity_group>();
            EntityGroupListing = new List<entitygroup>();
        }

        public CustomField CustomField { get; set; }

        public List<entitygroup> EntityGroupListing { get; set; }

        public List<Model.a_entity_group> EntityGroup { get; set; }

        public int EntityGroupId { get; set; }
        [Display(Name = "Company")]
        [Required(ErrorMessage = "* Please enter Company")]
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }

        /// <summary>
        /// Code is required and may hold up to 100 characters.
        /// </summary>
        [Display(Name = "a_entity_group_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_entity_group_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_entity_group_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }
        /// <summary>
        /// Description has only a length limit of 100 characters, so an empty or null description
        /// passes validation; the limit uses the _E1 message key.
        /// </summary>
        [Display(Name = "a_entity_group_Description", ResourceType = typeof(Resources.Localization))]


        [MaxLength(100, ErrorMessageResourceName = "a_entity_group_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }


        /// <summary>
        /// Shown as day-month-year with two-digit day and month and no time; UpdatedDate and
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


        /// <summary>
        /// The audit user ids are nullable ints and stay null until set.
        /// </summary>
        [Display(Name = "UpdatedBy", ResourceType = typeof(Resources.Localization))]
        public int? UpdatedBy { get; set; }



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
        public virtual Cyrivel.Data.Model.a_company a_company { get; set; }
    }

    /// <summary>
    /// Listing row for one group. IsActive is a string, unlike the bool on the edit model, and the
    /// row carries its own CustomField created in the constructor.
    /// </summary>
    public class entitygroup
    {
        public entitygroup()
        {
            this.CustomField = new CustomField();
        }

        public int EntityGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }
     
    }

}
