/*
 * Carries one supplier record with data-annotation rules that MVC validation reads: supplier code
 * and name are required, and most text fields have a MaxLength cap with its own error message.
 * Display names set the labels, and the date attributes set how the two audit dates render. The
 * three virtual properties reference entity-model company and user records next to the plain id
 * fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class SupplierModel
    {
        [Display(Name = "Supplier ID")]
        public long SupplierId { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// The supplier code is held in AccNo, while labels show "Supplier Code". An empty or
        /// whitespace-only value fails Required, and a 51-character value fails MaxLength, each
        /// with the message given.
        /// </summary>
        [Display(Name = "Supplier Code")]
        [Required(ErrorMessage = "* Please enter supplier code.")]
        [MaxLength(50, ErrorMessage = "* Supplier Code cannot be more than 50 characters.")]
        public string AccNo { get; set; }
        /// <summary>
        /// Required, and capped at 100 characters, which is twice the 50 used for the address and
        /// contact fields.
        /// </summary>
        [Display(Name = "Supplier Name")]
        [Required(ErrorMessage = "* Please enter supplier name.")]
        [MaxLength(100, ErrorMessage = "* Supplier Name cannot be more than 100 characters.")]
        public string CompanyName { get; set; }
        /// <summary>
        /// Description has no validation attributes, so null or text of any length passes model
        /// validation.
        /// </summary>
        [Display(Name = "Description")]
        public string Description { get; set; }
        /// <summary>
        /// Capped at 25 characters, which is tighter than the contact fields: a 26-character
        /// registration number fails with the message shown.
        /// </summary>
        [Display(Name = "Registration No")]
        [MaxLength(25, ErrorMessage = "* Registration No cannot be more than 25 characters.")]
        public string RegisterNo { get; set; }
        /// <summary>
        /// The address fields are optional because MaxLength treats null as valid; only text longer
        /// than 50 characters fails.
        /// </summary>
        [Display(Name = "Address 1")]
        [MaxLength(50, ErrorMessage = "* Address 1 cannot be more than 50 characters.")]
        public string Address1 { get; set; }
        [Display(Name = "Address 2")]
        [MaxLength(50, ErrorMessage = "* Address 2 cannot be more than 50 characters.")]
        public string Address2 { get; set; }
        [Display(Name = "Address 4")]
        [MaxLength(50, ErrorMessage = "* Address 4 cannot be more than 50 characters.")]
        public string Address4 { get; set; }
        [Display(Name = "Address 3")]
        [MaxLength(50, ErrorMessage = "* Address 3 cannot be more than 50 characters.")]
        public string Address3 { get; set; }
        /// <summary>
        /// Capped at 10 characters, so an 11-character post code is rejected.
        /// </summary>
        [Display(Name = "Post Code")]
        [MaxLength(10, ErrorMessage = "* Post Code cannot be more than 10 characters.")]
        public string PostCode { get; set; }
        [Display(Name = "Attention To")]
        [MaxLength(50, ErrorMessage = "* Attention To cannot be more than 50 characters.")]
        public string Attention { get; set; }
        /// <summary>
        /// Email has only a length cap and no format attribute, so any text of up to 50 characters
        /// passes.
        /// </summary>
        [Display(Name = "Email")]
        [MaxLength(50, ErrorMessage = "* Email cannot be more than 50 characters.")]
        public string Email { get; set; }
        [Display(Name = "Phone 1")]
        [MaxLength(50, ErrorMessage = "* Phone 1 cannot be more than 50 characters.")]
        public string Phone1 { get; set; }
        [Display(Name = "Phone 2")]
        [MaxLength(50, ErrorMessage = "* Phone 2 cannot be more than 50 characters.")]
        public string Phone2 { get; set; }
        [Display(Name = "Fax 1")]
        [MaxLength(50, ErrorMessage = "* Fax 1 cannot be more than 50 characters.")]
        public string Fax1 { get; set; }
        [Display(Name = "Fax 2")]
        [MaxLength(50, ErrorMessage = "* Fax 2 cannot be more than 50 characters.")]
        public string Fax2 { get; set; }
        /// <summary>
        /// DataType.Date asks editors for a date-only input, and DisplayFormat shows the day first
        /// as dd-MM-yyyy with no time. Because the type is non-nullable, an unset value is
        /// DateTime.MinValue rather than null.
        /// </summary>
        [Display(Name = "Last Updated Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// A non-nullable int, so a record with no updater set reads 0.
        /// </summary>
        [Display(Name = "Last Updated By")]
        public int UpdatedBy { get; set; }
        [Display(Name = "Created Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime CreatedDate { get; set; }
        [Display(Name = "Created By")]
        public int CreatedBy { get; set; }
        /// <summary>
        /// Navigation references to entity-model records. Nothing in this class links either a_user
        /// reference to CreatedBy or UpdatedBy.
        /// </summary>
        public virtual Cyrivel.Data.Model.a_company a_company { get; set; }
        public virtual Cyrivel.Data.Model.a_user a_user { get; set; }
        public virtual Cyrivel.Data.Model.a_user a_user1 { get; set; }
    }
}
