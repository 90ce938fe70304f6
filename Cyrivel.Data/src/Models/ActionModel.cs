/*
 * Form model for creating or editing an action, with validation and display attributes on its
 * editable fields, plus a listing of existing actions and audit values kept as preformatted
 * strings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class ActionModel
    {
        /// <summary>
        /// The listing starts as an empty list so the view can enumerate it even when nothing was
        /// loaded.
        /// </summary>
        public ActionModel()
        {
            ActionListing = new List<a_action>();
        }
        public List<a_action> ActionListing { get; set; }
        public int ActionId { get; set; }
        /// <summary>
        /// Required makes model validation fail with this message when the name is empty or
        /// missing.
        /// </summary>
        [Display(Name = "Action Name")]
        [Required(ErrorMessage = "* Action name cannot be empty")]
        public string Name { get; set; }
        [Display(Name = "Description")]
        public string Description { get; set; }
        [Display(Name = "Module")]
        public int ModuleId { get; set; }
        [Display(Name = "Module")]
        public string Module { get; set; }
        [Display(Name = "is Public?")]
        public bool isPublic { get; set; }
        [Display(Name = "is Active?")]
        public bool FlagActive { get; set; }
        public string menuIcon { get; set; }
        /// <summary>
        /// Dates and users are held as display strings, not DateTime or ids, so any formatting
        /// happens before they are set.
        /// </summary>
        public string DateEntry { get; set; }
        public string UserEntry { get; set; }
        public string DateUpdate { get; set; }
        public string UserUpdate { get; set; }
    }
}
