/*
 * Backs a currency form and its listing: CurrencyModel holds one currency's editable fields plus
 * the Currency rows for the table, while Currency is a flat row whose IsActive is already text.
 * Labels and error texts are looked up by key on Resources.Localization, so renaming a key there
 * changes or breaks the text shown. The constructor fills CustomField and CurrencyListing, so
 * views can read them without null checks; Currency has no constructor, so its CustomField stays
 * null until assigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Cyrivel.Data.Model;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class CurrencyModel
    {
        public CurrencyModel()
        {
            this.CustomField = new CustomField();
            this.CurrencyListing = new List<Currency>();
        }
        
        //for datatabling

        public CustomField CustomField { get; set; }
        public List<Currency> CurrencyListing { get; set; }


        /// <summary>
        /// Unlike the other labels, this Name is literal text rather than a resource key, so it is
        /// not localized.
        /// </summary>
        [Display(Name ="Currency Id")]
        public int CurrencyId { get; set; }

        [Display(Name = "a_company_Name", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int CompanyId { get; set; }

        public string Company { get; set; }


        /// <summary>
        /// Fails validation when null, empty or whitespace-only, which is Required's default, or
        /// when longer than 100 characters; for example, a 101-character code shows the E2 message.
        /// </summary>
        [Display(Name = "a_currency_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_currency_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_currency_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        /// <summary>
        /// Optional, so null passes, but it is capped at 250 characters.
        /// </summary>
        [Display(Name = "a_currency_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(250, ErrorMessageResourceName = "a_currency_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// DataType.Date asks editors for a date-only input. The display format prints a two-digit
        /// day, a two-digit month and a four-digit year joined by dashes, and it applies only when
        /// displaying, not in edit fields.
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
        public int? DeactivateBy { get; set; }


        /// <summary>
        /// String companions to the typed audit fields above. Nothing in this class copies values
        /// between them, so each pair is set independently.
        /// </summary>
        public string createdate { get; set; }
        public string created { get; set; }

        public string updatedate { get; set; }
        public string updated { get; set; }

        public string deactivatedate { get; set; }
        public string deactivate { get; set; }
    }

    public class Currency
    {
        
        public int CurrencyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string IsActive { get; set; }

        public CustomField CustomField { get; set; }


    }
}
