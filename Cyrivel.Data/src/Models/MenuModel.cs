using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// What the menu is built from: the user actions (access list) and the modules.
    /// </summary>
    public class MenuModel
    {
        public IEnumerable<a_user_action> acl { get; set; }
        public List<a_module> module { get; set; }
    }
}
