/*
 * Form models for printer setup and print templates. PrinterModel covers identity, connection,
 * print settings and audit columns, with literal validation messages. PrintTemplateModel is a
 * small record pairing a template code with a company.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class PrinterModel
    {
        [Display(Name = "Printer ID")]
        public int PrinterId { get; set; }

        [Display(Name = "Company ID")]
        [Required(ErrorMessage = "* Please select Company.")]
        public int CompanyId { get; set; }

        [Display(Name = "Company Name")]
        public string CompanyName { get; set; }

        [Display(Name = "Printer Code")]
        [Required(ErrorMessage = "* Please enter Printer Code.")]
        [MaxLength(30, ErrorMessage = "* Printer Code cannot be more than 30 characters.")]
        public string Code { get; set; }

        [Display(Name = "Description")]
        [Required(ErrorMessage = "* Please enter description.")]
        [MaxLength(100, ErrorMessage = "* Desription cannot be more than 100 characters.")]
        public string Description { get; set; }

        /// <summary>
        /// With IsUSB set, Address can hold a printer name instead of an IP. Address is required
        /// and capped at 100 characters either way.
        /// </summary>
        [Display(Name = "USB Printer?")]
        public bool IsUSB { get; set; }

        [Display(Name = "Printer IP/Name")]
        [Required(ErrorMessage = "* Please enter Printer IP or Printer Name.")]
        [MaxLength(100, ErrorMessage = "* Desription cannot be more than 100 characters.")]
        public string Address { get; set; }

        /// <summary>
        /// Port, Darkness and PrintingDelayMs are nullable, so "not set" is represented by null
        /// rather than 0. PrintingDelayMs is measured in milliseconds.
        /// </summary>
        [Display(Name = "Port")]
        public int? Port { get; set; }

        [Display(Name = "Printing Darkness")]
        public int? Darkness { get; set; }

        [Display(Name = "Printing Delay(Milliseconds)")]
        public int? PrintingDelayMs { get; set; }

        [Display(Name = "Active?")]
        public bool IsActive { get; set; }

        /// <summary>
        /// CreatedDate is a non-nullable DateTime, unlike the updated and deactivated dates, so an
        /// unset value reads as DateTime.MinValue.
        /// </summary>
        [Display(Name = "Created Date")]
        [DataType(DataType.Date), DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime CreatedDate { get; set; }

        [Display(Name = "Created By")]
        public int CreatedBy { get; set; }

        [Display(Name = "Updated Date")]
        [DataType(DataType.Date), DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }

        [Display(Name = "Updated By")]
        public int? UpdatedBy { get; set; }

        [Display(Name = "Deactivated Date")]
        [DataType(DataType.Date), DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = "Deactivated By")]
        public int? DeactivatedBy { get; set; }

        /// <summary>
        /// The username strings and CD, UD and DD are plain text with no validation.
        /// </summary>
        public string usernameCreated { get; set; }

        public string CD { get; set; }
        public string usernameUpdated { get; set; }

        public string UD { get; set; }
        public string usernameDeactivated { get; set; }

        public string DD { get; set; }
    }

    /// <summary>
    /// Pairs a template's id and code with the company that owns it.
    /// </summary>
    public class PrintTemplateModel
    {
        public int TemplateId { get; set; }
        public string TemplateCode { get; set; }
        public int CompanyId { get; set; }
    }
}
