/*
 * View model for a user group: code, description and company, validated with literal messages,
 * plus audit fields and display-only data such as company name, a SelectList of companies and the
 * a_company reference. It has no constructor, so UserGroupList and CompanyList stay null until a
 * caller sets them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;
using Cyrivel.Data;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.SqlClient;

namespace Cyrivel.Data.Models
{
    public class UserGroupModel
    {
        public List<a_user_group> UserGroupList { get; set; }
        #region Properties
        /* Handler for Server-side validation for HTML Data Annotations */
        [Display(Name = "User Group ID")]
        public int UserGroupId { get; set; }

        /// <summary>
        /// Required fails only on null, so for this non-nullable int an unset 0 passes the
        /// attribute itself.
        /// </summary>
        [Display(Name = "Company ID")]
        [Required(ErrorMessage = "* Please select company.")]
        public int CompanyId { get; set; }

        /// <summary>
        /// MaxLength(50) accepts 50 characters and rejects 51 with the message given.
        /// </summary>
        [Display(Name = "User Group Code")]
        [Required(ErrorMessage = "* Please enter a group code.")]
        [MaxLength(50, ErrorMessage = "* Group Code cannot be more than 50 characters.")]
        public string Code { get; set; }

        [Display(Name = "Description")]
        [MaxLength(50, ErrorMessage = "* Description cannot be more than 50 characters.")]
        public string Description { get; set; }

        [Display(Name = "Active User Group?")]
        public bool IsActive { get; set; }

        /// <summary>
        /// CreatedBy is a plain int while UpdatedBy is nullable, so an absent creator reads as 0
        /// rather than null.
        /// </summary>
        [Display(Name = "Created By")]
        public int CreatedBy { get; set; }

        /// <summary>
        /// Shown as day-month-year with hyphens; edit fields are not formatted this way, since
        /// ApplyFormatInEditMode is false.
        /// </summary>
        [Display(Name = "Created Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? CreatedDate { get; set; }

        [Display(Name = "Updated By")]
        public int? UpdatedBy { get; set; }

        [Display(Name = "Updated Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }
        #endregion
        #region Data Context only
        public string CD { get; set; }

        public string UsernameCreated { get; set; }

        public string UD { get; set; }

        public string UsernameUpdated { get; set; }
        public SelectList CompanyList { get; set; }
        public virtual a_company a_company { get; set; } //FK

		public string CompanyName { get; set; }
		#endregion
	}
}
