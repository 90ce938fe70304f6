/*
 * View models for editing access control: a group's actions, grouped by module, each with an
 * active flag, plus import options and a super-admin switch for the page. A separate shape lists
 * controller actions with whether each already exists.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Cyrivel.Data.Models
{
    public class AclManageModel
    {
        public int GroupId { get; set; }
        /// <summary>
        /// Not initialised, so it is null until a caller assigns a list.
        /// </summary>
        public List<aclinfo2> aclinfo { get; set; }

    }
    public class AclManageModuleModel
    {
        public int GroupId { get; set; }
        public bool CheckAll { get; set; }
        public List<aclModule> aclModule { get; set; }
        /// <summary>
        /// A SelectList from ASP.NET Core MVC, used to fill a drop-down in the view.
        /// </summary>
        public SelectList ImportOption { get; set; }
        public bool IsSuperAdmin { get; set; }
    }
    public class aclModule
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        public bool IsAllActive { get; set; }
        public List<aclinfo2> aclinfo { get; set; }
    }
    public class aclinfo2 {
        /// <summary>
        /// Nullable, so a row can describe an action that has no id yet.
        /// </summary>
        public int? ActionId { get; set; }
        public string ActionName { get; set; }
        public string Description { get; set; }
        public bool FlagActive { get; set; }
    }
    public class RefreshActions
    {
        public int ModuleId { get; set; }
        public string Controller { get; set; }
        public int? ActionId { get; set; }
        public string ActionName { get; set; }
        /// <summary>
        /// The two nullable-id shapes differ in that this one also carries the controller name and
        /// an IsExist flag.
        /// </summary>
        public bool IsExist { get; set; }
    }
    
}
