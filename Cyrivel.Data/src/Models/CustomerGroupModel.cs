/*
 * Backs a customer group form and its table. CustomerGroupModel carries one group's validated
 * fields plus two lists, the a_customer_group entities and the flat CustomerGroupListing rows,
 * both created empty in the constructor. Labels and validation messages are looked up by key on
 * Resources.Localization. CustomerGroupListing holds display-ready strings, with Active kept as
 * text rather than a bool.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class CustomerGroupModel
    {
        public CustomerGroupModel()
        {
            this.CustomerGroup = new List<a_customer_group>();
            this.CustomerGroupListing = new List<CustomerGroupListing>();
        }
        //for datatabling
        public List<CustomerGroupListing> CustomerGroupListing { get; set; }
        public List<Cyrivel.Data.Model.a_customer_group> CustomerGroup { get; set; }
        public int CustomerGroupId { get; set; }
        public string CompanyName { get; set; }

        /// <summary>
        /// Code and Description are both required and capped at 100 characters; for example, a
        /// 100-character value passes and a 101-character one fails with the matching E2 message.
        /// </summary>
        [Display(Name = "a_customer_group_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_customer_group_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_customer_group_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        /// <summary>
        /// Unlike the currency description, this one is required, so a blank value fails with the
        /// E1 message.
        /// </summary>
        [Display(Name = "a_customer_group_Description", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_customer_group_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_customer_group_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// Nullable, so an unset date stays null and renders empty. When set, it displays as a
        /// two-digit day, a two-digit month and a four-digit year joined by dashes.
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
        /// CD, UD, DD and the username strings carry no attributes, so they get no label or
        /// validation. They sit apart from the typed audit fields, and nothing here sets one from
        /// the other.
        /// </summary>
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }

    }

    public class CustomerGroupListing
    {
        public int CustomerGroupId { get; set; }
        public string Code { get; set; }
        public string CustomerGroup { get; set; }
        public string Description { get; set; }
        public string Active { get; set; }
    }

}
