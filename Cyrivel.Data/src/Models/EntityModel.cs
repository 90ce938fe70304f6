/*
 * View model for maintaining entities within entity groups. It holds an editable entity with its
 * group id and group name, code, description, active flag and audit stamps, plus lists of a_entity
 * records and flattened entity rows. Labels and messages are resolved by key from
 * Resources.Localization. The constructor creates CustomField and both lists, so they start empty
 * and not null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class EntityModel
    {

        public EntityModel()
        {
            this.CustomField = new CustomField();
            Entity = new List<Model.a_entity>();
            EntityListing = new List<entity>();
        }

        public CustomField CustomField { get; set; }

        public List<entity> EntityListing { get; set; }

        public List<Model.a_entity> Entity { get; set; }


        /// <summary>
        /// EntId identifies the entity in this edit model, while the listing row below uses
        /// EntityId.
        /// </summary>
        public int EntId { get; set; }
        /// <summary>
        /// The group selection reuses the group code label with its own _E3 required message;
        /// EntityGroup below holds the group as a string.
        /// </summary>
        [Display(Name = "a_entity_group_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_entity_group_Code_E3", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int EntityGroupId { get; set; }
        public string EntityGroup { get; set; }
        /// <summary>
        /// Code is required and capped at 100 characters.
        /// </summary>
        [Display(Name = "a_entity_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_entity_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_entity_Code_E3", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }
        /// <summary>
        /// Description is optional; only its length is checked, up to 100 characters.
        /// </summary>
        [Display(Name = "a_entity_Description", ResourceType = typeof(Resources.Localization))]


        [MaxLength(100, ErrorMessageResourceName = "a_entity_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }


        /// <summary>
        /// Dates render as dd-MM-yyyy with no time part, here and on the updated and deactivated
        /// stamps.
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


        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }
        /// <summary>
        /// Reference to the data-layer group record; nothing in this class keeps it in step with
        /// EntityGroupId.
        /// </summary>
        public virtual Cyrivel.Data.Model.a_entity_group a_entity_group { get; set; }

    }
    /// <summary>
    /// Listing row that carries both the group and IsActive as strings, with a CustomField created
    /// for each row.
    /// </summary>
    public class entity
    {
        public entity()
        {
            this.CustomField = new CustomField();
        }

        public int EntityId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string EntityGroup { get; set; }
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }
    }
}
