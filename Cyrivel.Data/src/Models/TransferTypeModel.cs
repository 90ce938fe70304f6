/*
 * Model for transfer types: TransferTypeModel holds one record's editable fields, validated
 * through attributes whose labels and messages come from Resources.Localization, plus audit fields
 * and a list of transfertype rows. The constructor fills CustomField and an empty list so callers
 * can read both without null checks. transfertype is the lighter row shape, with IsActive held as
 * text rather than bool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class TransferTypeModel
    {
        /// <summary>
        /// Because the list is created here, code enumerating TransferTypeListing sees zero items
        /// rather than null when nothing was added.
        /// </summary>
        public TransferTypeModel()
        {
            this.CustomField = new CustomField();
            this.TransferTypeListing = new List<transfertype>();
        }
        #region Properties
        public CustomField CustomField { get; set; }
        public int TransferTypeId { get; set; }

        #endregion
        public List<transfertype> TransferTypeListing { get; set; }

        /// <summary>
        /// Each Display Name and ErrorMessageResourceName is the name of a static string property
        /// on Resources.Localization, looked up at runtime; a key with no matching property makes
        /// the lookup fail when the label or message is read.
        /// </summary>
        [Display(Name = "a_transfer_type_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_transfer_type_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_transfer_type_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        /// <summary>
        /// There is no Required attribute, so a null or empty description passes; only lengths over
        /// 100 are rejected.
        /// </summary>
        [Display(Name = "a_trnasfer_type_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_transfer_type_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }


        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// The format applies only to display, since ApplyFormatInEditMode is not set: day, month
        /// and four-digit year joined by hyphens.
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

    }
    public class transfertype
    {
        /// <summary>
        /// Only CustomField is created here; the string members start null.
        /// </summary>
        public transfertype()
        {
            this.CustomField = new CustomField();
        }
        #region Properties
        public int TransferTypeId { get; set; }
        public string Code { get; set; }

        public string Description { get; set; }

        public string IsActive { get; set; }

        public CustomField CustomField { get; set; }
        #endregion
    }
}
