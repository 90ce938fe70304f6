/*
 * Carries the data for linking a user as a system administrator: the chosen UserId and CompanyId,
 * the existing a_system_admin rows in AdminList, and UserList as dropdown options.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Cyrivel.Data.Models
{
    public class AdminMapModel
    {
        public AdminMapModel()
        {
            this.AdminList = new List<Cyrivel.Data.Model.a_system_admin>();

        }

        public List<Cyrivel.Data.Model.a_system_admin> AdminList { get; set; }

        public int SystemAdminId { get; set; }



        /// <summary>
        /// Required on an int never sees null, so an unselected value of 0 still passes this
        /// attribute.
        /// </summary>
        [Required(ErrorMessage = "* A value is required.")]
        public int UserId { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }


        public string Username { get; set; }

        [Display(Name = "Created By")]
        public int CreatedBy { get; set; }

        [Display(Name = "Created Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> CreatedDate { get; set; }

        public SelectList UserList { get; set; }


    }
}
