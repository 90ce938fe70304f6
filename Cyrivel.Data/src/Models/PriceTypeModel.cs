/*
 * Defines the price-type edit model and its listing row. The edit model carries validated form
 * fields, audit columns and the full listing, and both types start with a fresh CustomField so it
 * is never null after construction. Labels and error texts are resolved by key from
 * Resources.Localization.
 */
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class PriceTypeModel
    {
        /// <summary>
        /// Pre-creates PriceListing and CustomField, so a page can read both on a new model without
        /// null checks.
        /// </summary>
        public PriceTypeModel()
        {
            PriceListing = new List<pricetype>();
            CustomField = new CustomField();
        }

        public CustomField CustomField { get; set; }

        public List<pricetype> PriceListing { get; set; }

        public int PriceTypeId { get; set; }

        /// <summary>
        /// CurrencyId is an int, so it cannot be null and an unselected currency arrives as 0.
        /// Currency holds the display text alongside the id.
        /// </summary>
        [Display(Name = "a_currency", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceName = "a_currency", ErrorMessageResourceType = typeof(Localization))]
        public int CurrencyId { get; set; }
        public string Currency { get; set; }

        [Display(Name = "a_company_Name", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Localization))]
        public int CompanyId { get; set; }
        public string Company { get; set; }

        /// <summary>
        /// The Code must be present and non-blank, and at most 100 characters, for example 101
        /// characters fails.
        /// </summary>
        [Display(Name = "a_price_type_Code", ResourceType = typeof(Localization))]
        [Required(ErrorMessageResourceName = "a_price_type_Code_E1", ErrorMessageResourceType = typeof(Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_price_type_Code_E2", ErrorMessageResourceType = typeof(Localization))]

        public string Code { get; set; }

        [Display(Name = "a_price_type_Desription", ResourceType = typeof(Localization))]
        [MaxLength(250, ErrorMessageResourceName = "a_price_type_Code_E2", ErrorMessageResourceType = typeof(Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// DisplayFormat renders the date as two-digit day, two-digit month and four-digit year
        /// joined by hyphens. By default it applies to display templates only, not to edit inputs.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date), DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? CreatedDate { get; set; }

        [Display(Name = "CreatedBy", ResourceType = typeof(Localization))]
        public int? CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date), DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }

        [Display(Name = "UpdatedBy", ResourceType = typeof(Localization))]
        public int? UpdatedBy { get; set; }

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Localization))]
        [DataType(DataType.Date), DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Localization))]

        public int? DeactivatedBy { get; set; }
        /// <summary>
        /// CD, UD and DD are free strings paired with the username fields, and are kept apart from
        /// the nullable DateTime audit values above.
        /// </summary>
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }
    }

    /// <summary>
    /// Listing row for a price type. IsActive is a string here, unlike the bool on PriceTypeModel,
    /// so converting between the two takes explicit code.
    /// </summary>
    public class pricetype
    {
        public pricetype()
        {
            CustomField = new CustomField();
        }

        public int PriceTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string Currency { get; set; }
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }
    }
}
