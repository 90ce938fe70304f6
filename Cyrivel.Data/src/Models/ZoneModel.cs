/*
 * Backs zone maintenance. ZoneModel is the zone form: it is tied to a warehouse by WhId, validated
 * by DataAnnotations and labelled from Resources.Localization. The zone class is the flat listing
 * row. The constructor creates a new CustomField and empty lists, and nothing here loads or saves
 * data.
 */
using Cyrivel.Data.Model;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ZoneModel
    {
        public ZoneModel()
        {
            this.CustomField = new CustomField();
            // Zone holds a_zone entity rows from the singular Cyrivel.Data.Model namespace, while
            // ZoneListing holds this file's zone rows; both start empty.
            this.Zone = new System.Collections.Generic.List<Cyrivel.Data.Model.a_zone>();
            this.ZoneListing = new System.Collections.Generic.List<Models.zone>();
        }
        public CustomField CustomField { get; set; }
        public System.Collections.Generic.List<Cyrivel.Data.Model.a_zone> Zone { get; set; }
        public System.Collections.Generic.List<Models.zone> ZoneListing { get; set; }
        [Display(Name = "Zone ID")]
        public int ZoneId { get; set; }
        /// <summary>
        /// Reuses the warehouse code resource keys for the label and error; WhId is a non-nullable
        /// int, so Required never sees null and 0 passes the attribute.
        /// </summary>
        [Display(Name = "a_warehouse_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_warehouse_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int WhId { get; set; }
        /// <summary>
        /// Holds warehouse code text beside WhId; nothing here keeps the two in step.
        /// </summary>
        public string WhCode { get; set; }
        /// <summary>
        /// Required rejects null, empty or whitespace-only codes, and MaxLength lets 100 characters
        /// pass and fails at 101. Description below has the same cap but is optional, and null
        /// passes MaxLength.
        /// </summary>
        [Display(Name = "a_zone_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_zone_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_zone_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }
        [Display(Name = "a_zone_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_zone_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }
        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }
        /// <summary>
        /// Shown as dd-MM-yyyy only in display mode, because ApplyFormatInEditMode is not set.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> CreatedDate { get; set; }
        [Display(Name = "CreatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> CreatedBy { get; set; }
        [Display(Name = "UpdatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> UpdatedDate { get; set; }
        [Display(Name = "UpdatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> UpdatedBy { get; set; }
        [Display(Name = "DeactivatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> DeactivatedDate { get; set; }
        [Display(Name = "DeactivatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> DeactivatedBy { get; set; }

        public string CD { get; set; }

        public string usernameCreated { get; set; }

        public string UD { get; set; }

        public string usernameUpdated { get; set; }

        public string DD { get; set; }

        public string usernameDeactivated { get; set; }


        public virtual Cyrivel.Data.Model.a_warehouse a_warehouse { get; set; }
        public virtual Cyrivel.Data.Model.a_user a_user { get; set; }
    }
    /// <summary>
    /// Listing row where Warehouse is text rather than the WhId number, and Active is a string
    /// rather than a bool.
    /// </summary>
    public class zone
    {
        public int ZoneId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Warehouse { get; set; }
        public string Active { get; set; }
    }

}
