/*
 * Holds the edit form and listing data for a bin. Localized data-annotation rules validate the
 * zone, bin type and code chosen on the form. Two flat row types back the listings: Bin carries a
 * warehouse and an Active text, while listing adds the bin type and a per-row CustomField. The
 * constructor creates every collection and the CustomField, so a new model never exposes null
 * lists.
 */
using Resources;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class BinMasterModel
    {
        public BinMasterModel()
        {
            // All four collections and CustomField are created up front, so a fresh model can be
            // enumerated or have its custom fields read without null checks.
            this.BinListing = new List<Cyrivel.Data.Model.a_bin>();
            this.CustomField = new CustomField();
            this.listing = new List<listing>();
            // Here Bin on the left is the property and Bin inside the generic argument is the
            // nested class; C# resolves each name by context, just as the listing property and the
            // listing class coexist.
            Bin = new List<Bin>();
        }

        public List<Cyrivel.Data.Model.a_bin> BinListing { get; set; }
        public CustomField CustomField { get; set; }
        public List<Bin> Bin { get; set; }
        public List<listing> listing { get; set; }

        public int BinId { get; set; }

        /// <summary>
        /// ZoneId and BinTypeId are ints, so their E3 Required messages cannot fire on an
        /// unselected value of 0, which passes the attribute.
        /// </summary>
        [Display(Name = "a_zone_Code", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_zone_Code_E3")]
        public int ZoneId { get; set; }
        [Display(Name = "a_bin_type_Code", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_type_Code_E3")]
        public int BinTypeId { get; set; }

        public string BinType { get; set; }

        /// <summary>
        /// Zone reuses the a_zone_Code label, so the zone text and the ZoneId field show the same
        /// caption.
        /// </summary>
        [Display(Name = "a_zone_Code", ResourceType = typeof(Localization))]
        public string Zone { get; set; }


        /// <summary>
        /// Code must be non-empty and at most 100 characters; Description below has only the length
        /// cap and reports it with its own E1 key.
        /// </summary>
        [Display(Name = "a_bin_Code", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_Code_E1")]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_Code_E2")]
        public string Code { get; set; }

        [Display(Name = "a_bin_Description", ResourceType = typeof(Localization))]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_Description_E1")]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Localization))]
        public bool IsActive { get; set; }

        [Display(Name = "CreatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> CreatedDate { get; set; }

        [Display(Name = "CreatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> UpdatedDate { get; set; }

        [Display(Name = "UpdatedBy", ResourceType = typeof(Localization))]

        public Nullable<int> UpdatedBy { get; set; }
        [Display(Name = "DeactivatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        /// <summary>
        /// StagingType is plain text shown under the a_bin_Type label.
        /// </summary>
        [Display(Name = "a_bin_Type", ResourceType = typeof(Localization))]
        public string StagingType { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> DeactivatedBy { get; set; }
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }

        /// <summary>
        /// These virtual properties hold the related zone and user entities next to the flat Zone
        /// text and audit ids.
        /// </summary>
        public virtual a_zone a_zone { get; set; }
        public virtual a_user a_user { get; set; }
    }

    /// <summary>
    /// Listing row with display-ready strings; Active is text, not a bool.
    /// </summary>
    public class Bin
    {
        public int BinId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Zone { get; set; }
        public string Warehouse { get; set; }
        public string Active { get; set; }
    }

    public class listing
    {
        /// <summary>
        /// Creating the CustomField here gives every listing row one, even when no custom values
        /// are loaded.
        /// </summary>
        public listing()
        {
            CustomField = new CustomField();
        }
        public int BinId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Zone { get; set; }

        public string BinType { get; set; }
        public string Warehouse { get; set; }
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }
    }
}
