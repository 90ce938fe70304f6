/*
 * Branch record for forms: every property has a display label, and validation comes only from
 * [Required] and [MaxLength], which check presence and length but not format.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class StockLocationModel
    { 
        [Display(Name = "Branch ID")]
        public int LocationId { get; set; }

        /// <summary>
        /// CompanyId and RegionId are non-nullable ints, so [Required] always finds a value, and 0
        /// passes it.
        /// </summary>
        [Display(Name = "Company ID")]
        [Required(ErrorMessage = "* Please select an option.")]
        public int CompanyId { get; set; }

        [Display(Name = "Region")]
        [Required(ErrorMessage = "* Please select an option.")]
        public int RegionId { get; set; }

        /// <summary>
        /// Code is the only required string: null or blank fails, and 21 characters exceed the
        /// 20-character limit.
        /// </summary>
        [Display(Name = "Branch Code")]
        [Required(ErrorMessage = "* Please enter branch code.")]
        [MaxLength(20, ErrorMessage = "* Branch Code cannot be more than 20 characters.")]
        public string Code { get; set; }

        [Display(Name = "Description 1")]
        [MaxLength(200, ErrorMessage = "* Description 1 cannot be more than 200 characters.")]
        public string Description { get; set; }

        [Display(Name = "Description 2")]
        [MaxLength(200, ErrorMessage = "* Description 2 cannot be more than 200 characters.")]
        public string Description2 { get; set; }

        [Display(Name = "Description 3")]
        [MaxLength(200, ErrorMessage = "* Description 3 cannot be more than 200 characters.")]
        public string Description3 { get; set; }

        /// <summary>
        /// IsHQ and IsActive are plain bools, so an unchecked or missing field binds as false.
        /// </summary>
        [Display(Name = "is HQ?")]
        public bool IsHQ { get; set; }

        [Display(Name = "Active Branch?")]
        public bool IsActive { get; set; }

        /// <summary>
        /// ApplyFormatInEditMode defaults to false, so day-month-year with hyphens and a four-digit
        /// year is used only for display; DataType.Date lets editor templates render a date-only
        /// field.
        /// </summary>
        [Display(Name = "Created Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime CreatedDate { get; set; }

        [Display(Name = "Created By")]
        public int CreatedBy { get; set; }

        /// <summary>
        /// Unlike CreatedDate, this is nullable, so a branch that was never updated can hold null
        /// here and in UpdatedBy.
        /// </summary>
        [Display(Name = "Updated Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }

        [Display(Name = "Updated By")]
        public int? UpdatedBy { get; set; }

        /// <summary>
        /// Address lines are capped at 60, Attention at 70, phones and faxes at 30 and Email at
        /// 200. None is required and none is checked against a pattern, so any text within the
        /// limit passes.
        /// </summary>
        [Display(Name = "Address 1")]
        [MaxLength(60, ErrorMessage = "* Address 1 cannot be more than 60 characters.")]
        public string Address1 { get; set; }

        [Display(Name = "Address 2")]
        [MaxLength(60, ErrorMessage = "* Address 2 cannot be more than 60 characters.")]
        public string Address2 { get; set; }

        [Display(Name = "Address 3")]
        [MaxLength(60, ErrorMessage = "* Address 3 cannot be more than 60 characters.")]
        public string Address3 { get; set; }

        [Display(Name = "Address 4")]
        [MaxLength(60, ErrorMessage = "* Address 4 cannot be more than 60 characters.")]
        public string Address4 { get; set; }

        [Display(Name = "Attention To")]
        [MaxLength(70, ErrorMessage = "* Attention To cannot be more than 70 characters.")]
        public string Attention { get; set; }

        [Display(Name = "Phone 1")]
        [MaxLength(30, ErrorMessage = "* Phone 1 cannot be more than 30 characters.")]
        public string Phone1 { get; set; }

        [Display(Name = "Phone 2")]
        [MaxLength(30, ErrorMessage = "* Phone 2 cannot be more than 30 characters.")]
        public string Phone2 { get; set; }

        [Display(Name = "Fax 1")]
        [MaxLength(30, ErrorMessage = "* Fax 1 cannot be more than 30 characters.")]
        public string Fax1 { get; set; }

        [Display(Name = "Fax 2")]
        [MaxLength(30, ErrorMessage = "* Fax 2 cannot be more than 30 characters.")]
        public string Fax2 { get; set; }

        [Display(Name = "Email")]
        [MaxLength(200, ErrorMessage = "* Email cannot be more than 200 characters.")]
        public string Email { get; set; }
    }
}
