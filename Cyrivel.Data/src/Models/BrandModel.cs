/*
 * Holds the edit form and listing data for an item brand. The constructor creates the CustomField,
 * the a_item_brand entity list and the itembrand row list, so none start null. Code and
 * Description are both required and capped at 100 characters through Localization keys; CompanyId
 * uses a fixed English message instead.
 */
using Resources;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Data.SqlClient;

namespace Cyrivel.Data.Models
{
    public class BrandModel
    {
        public BrandModel()
        {
            this.CustomField = new CustomField();
            Brand = new List<Cyrivel.Data.Model.a_item_brand>();
            BrandListing = new List<itembrand>();
        }

        public CustomField CustomField { get; set; }
        public List<itembrand> BrandListing { get; set; }
        public List<Cyrivel.Data.Model.a_item_brand> Brand { get; set; }
        public int ItemBrandId { get; set; }

        /// <summary>
        /// CompanyId is an int, so Required passes when no company is chosen and the value stays 0.
        /// </summary>
        [Display(Name = "Company ID")]
        [Required(ErrorMessage = "* Please select an option.")]
        public int CompanyId { get; set; }

        [Display(Name = "a_item_brand_Code", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_item_brand_Code_E2")]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_item_brand_Code_E3")]
        public string Code { get; set; }

        /// <summary>
        /// The Required message for Description comes from the a_bin_Description_E1 key, so
        /// changing that resource text affects the bin form too.
        /// </summary>
        [Display(Name = "a_item_brand_Description", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_bin_Description_E1")]
        [MaxLength(100, ErrorMessageResourceType = typeof(Localization), ErrorMessageResourceName = "a_item_brand_Description_E2")]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// CreatedDate and CreatedBy are non-nullable here, so an unset model shows
        /// DateTime.MinValue and 0 rather than blanks, and no DisplayFormat is applied.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Localization))]
        public System.DateTime CreatedDate { get; set; }

        [Display(Name = "CreatedBy", ResourceType = typeof(Localization))]
        public int CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Localization))]
        public Nullable<System.DateTime> UpdatedDate { get; set; }

        [Display(Name = "UpdatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> UpdatedBy { get; set; }

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Localization))]
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Localization))]
        public Nullable<int> DeactivatedBy { get; set; }
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }

        public bool IsPelvilix { get; set; }
    }

    public class itembrand
    {
        /// <summary>
        /// Each row gets its own CustomField, so reading custom values on any row needs no null
        /// check.
        /// </summary>
        public itembrand()
        {
            CustomField = new CustomField();
        }
        public int ItemBrandId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string IsActive { get; set; }

        public CustomField CustomField { get; set; }
    }
}
