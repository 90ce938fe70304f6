/*
 * Form model for a delivery request case whose data annotations drive labels and validation.
 * Description and Remarks must be present and are length-limited, while the ids, status and
 * resolver fields carry no rules.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models
{
    public class DeliveryRequestModel
    {
        [Display(Name = "Case ID")]
        public int CaseId { get; set; }
        [Display(Name = "Type")]
        public string CaseType { get; set; }
        [Display(Name = "Company ID")]
        public int CompanyId { get; set; }
        [Display(Name = "Locaton ID")]
        public int LocationId { get; set; }
        /// <summary>
        /// MaxLength counts characters, so a 501-character description fails with the message below
        /// while 500 characters pass.
        /// </summary>
        [Display(Name = "Description")]
        [Required(ErrorMessage = "* Please enter a description.")]
        [MaxLength(500, ErrorMessage = "* Description cannot be more than 500 characters.")]
        public string Description { get; set; }
        /// <summary>
        /// The limit here is 1024 characters, twice the description limit.
        /// </summary>
        [Display(Name = "Remarks")]
        [Required(ErrorMessage = "* Please enter a remarks.")]
        [MaxLength(1024, ErrorMessage = "* Remark cannot be more than 1024 characters.")]
        public string Remarks { get; set; }
        [Display(Name = "Reported Date")]
        [Required(ErrorMessage = "* Please enter reported date.")]
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// ResolvedDate and ResolvedBy below are nullable, so a case can be stored with neither
        /// set.
        /// </summary>
        [Display(Name = "Resolved Date")]
        public DateTime? ResolvedDate { get; set; }
        [Display(Name = "Status")]
        public int Status { get; set; }
        [Display(Name = "Reported By")]
        public int CreatedBy { get; set; }
        [Display(Name = "Resolved By")]
        public int? ResolvedBy { get; set; }
    }
}
