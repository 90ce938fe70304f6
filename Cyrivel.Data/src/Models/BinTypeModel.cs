/*
 * Holds one bin type for the entry form, with its validated fields and audit fields, plus
 * BinTypeListing, a list of BinType rows for the grid. Labels and error messages come from
 * Localization resource keys named in the data annotations, so renaming a key in the resources
 * breaks the matching field's text. BinType repeats the editable fields without the audit data and
 * holds the active state as text.
 */
using Resources;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// View model for bin type entry and listing.
    /// </summary>
    public class BinTypeModel
    {
        /// <summary>
        /// Creating the list here means a view can loop over BinTypeListing even when no rows were
        /// loaded.
        /// </summary>
        public BinTypeModel()
        {
            this.BinTypeListing = new List<BinType>();

        }

        /// <summary>
        /// Holds BinType display rows, not entity objects, so callers must copy entity data into
        /// them.
        /// </summary>
        public List<BinType> BinTypeListing { get; set; }

        public int BinTypeId { get; set; }

        /// <summary>
        /// Code and Description are both required here and capped at 100 characters.
        /// </summary>
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_type_Code_E1")]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_type_Code_E2")]
        [Display(Name = "a_bin_type_Code", ResourceType = typeof(Localization))]
        public string Code { get; set; }

        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_type_Description_E1")]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_type_Description_E2")]
        [Display(Name = "a_bin_type_Description", ResourceType = typeof(Localization))]
        public string Description { get; set; }

        /// <summary>
        /// Dimensions and capacity limits are nullable, so a blank entry stays null rather than
        /// turning into zero.
        /// </summary>
        [Display(Name = "a_bin_type_Length", ResourceType = typeof(Localization))]
        public Nullable<decimal> Length { get; set; }

        [Display(Name = "a_bin_type_Width", ResourceType = typeof(Localization))]
        public Nullable<decimal> Width { get; set; }

        [Display(Name = "a_bin_type_Height", ResourceType = typeof(Localization))]
        public Nullable<decimal> Height { get; set; }

        /// <summary>
        /// No Range attribute is declared on any dimension or capacity field, so any decimal value
        /// passes model validation, including fractions.
        /// </summary>
        [Display(Name = "a_bin_type_MaxSerialQty", ResourceType = typeof(Localization))]
        public Nullable<decimal> MaxSerialQty { get; set; }

        [Display(Name = "a_bin_type_MaxPalletQty", ResourceType = typeof(Localization))]
        public Nullable<decimal> MaxPalletQty { get; set; }

        /// <summary>
        /// Required reuses the Code error key, so a missing capacity method shows the code's
        /// message.
        /// </summary>
        [Display(Name = "a_bin_type_CapacityMethod", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_type_Code_E1")]
        public string CapacityMethod { get; set; }

        /// <summary>
        /// There is no Required attribute, so a missing value binds as false.
        /// </summary>
        [Display(Name = "IsActive", ResourceType = typeof(Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// CreatedBy and CreatedDate are non-nullable, so a new model holds 0 and DateTime.MinValue
        /// until they are set.
        /// </summary>
        [Display(Name = "CreatedBy", ResourceType = typeof(Localization))]
        public int CreatedBy { get; set; }

        /// <summary>
        /// The DisplayFormat pattern shows day, month and four-digit year separated by dashes.
        /// Without ApplyFormatInEditMode it affects display only, not edit fields.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Unlike CreatedBy, the update and deactivation audit fields are nullable, so they can
        /// stay null on a record that has none.
        /// </summary>
        [Display(Name = "UpdatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> UpdatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> UpdatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> DeactivatedBy { get; set; }

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        /// <summary>
        /// Plain strings for showing audit dates beside the matching user names; this class neither
        /// fills nor validates them.
        /// </summary>
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }
    }

    /// <summary>
    /// Listing row for bin types; Active is text for display.
    /// </summary>
    public class BinType
    {
        /// <summary>
        /// Covers the same fields as the entry form except IsActive and the audit data, so it is a
        /// grid row only.
        /// </summary>
        public int BinTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public Nullable<decimal> Length { get; set; }
        public Nullable<decimal> Width { get; set; }
        public Nullable<decimal> Height { get; set; }
        public Nullable<decimal> MaxSerialQty { get; set; }
        public Nullable<decimal> MaxPalletQty { get; set; }
        /// <summary>
        /// Carries no validation here; the Required check exists only on the entry model.
        /// </summary>
        public string CapacityMethod { get; set; }
        /// <summary>
        /// Text, not a bool, so whoever fills the row must turn the model's IsActive into display
        /// wording.
        /// </summary>
        public string Active { get; set; }


    }
}
