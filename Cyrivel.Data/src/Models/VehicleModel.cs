/*
 * Model for vehicles: VehicleModel holds one record's fields, validated through attributes whose
 * labels and messages are keys on Resources.Localization, with company name, audit fields and an
 * a_company reference. It also carries two lists, flattened vehicle rows and a_vehicle objects,
 * which the constructor creates empty together with CustomField. vehicle is the row shape, holding
 * company and active state as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class VehicleModel
    {
        /// <summary>
        /// Creating all three members here lets callers add to or enumerate the lists without null
        /// checks.
        /// </summary>
        public VehicleModel()
        {
            this.CustomField = new CustomField();
            this.VehicleListing = new List<vehicle>();
            this.Vehicle = new List<a_vehicle>();
        }
        #region Properties
        public CustomField CustomField { get; set; }
        public List<vehicle> VehicleListing { get; set; }
        public List<a_vehicle> Vehicle { get; set; }
        public int VehicleId { get; set; }

        /// <summary>
        /// The Required attribute has effect only on null, and this int can't be null, so an unset
        /// CompanyId of 0 passes the attribute.
        /// </summary>
        [Display(Name = "a_company_Name", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int CompanyId { get; set; }

        public string CompanyName { get; set; }

        /// <summary>
        /// Code allows 50 characters while Description allows 100; both are required, so empty or
        /// whitespace-only text fails with the E1 message.
        /// </summary>
        [Display(Name = "a_vehicle_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_vehicle_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(50, ErrorMessageResourceName = "a_vehicle_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        [Display(Name = "a_vehicle_Description", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_vehicle_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_vehicle_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// Formatted for display only, as day-month-year with hyphens; edit fields use the default
        /// format.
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
        #endregion

        public string CD { get; set; }

        public string usernameCreated { get; set; }

        public string UD { get; set; }

        public string usernameUpdated { get; set; }

        public string DD { get; set; }

        public string usernameDeactivated { get; set; }

        /// <summary>
        /// Separate from CompanyId and CompanyName; nothing here keeps the three in step.
        /// </summary>
        public virtual a_company a_company { get; set; } //FK
    }
    public class vehicle
    {
        public vehicle()
        {
            this.CustomField = new CustomField();
        }
        #region Properties
        /// <summary>
        /// VehicleId is an int, as in VehicleModel, so values copy across directly.
        /// </summary>
        public int VehicleId { get; set; }
        public string Code { get; set; }

        public string Description { get; set; }

        public string Company { get; set; }

        /// <summary>
        /// Text, unlike the bool on VehicleModel, so the caller filling rows chooses how the active
        /// state is written.
        /// </summary>
        public string IsActive { get; set; }

        public CustomField CustomField { get; set; }
        #endregion
    }
}
