/*
 * Stores one alternate name for a module, with an active flag, a creator and a creation date. Its
 * detail rows are held in a_module_alt_name_detail, which the constructor starts as an empty set.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_module_alt_name
    {
        public a_module_alt_name()
        {
            this.a_module_alt_name_detail = new HashSet<a_module_alt_name_detail>();
        }
    
        public int ModuleAltNameId { get; set; }
        public int ModuleId { get; set; }
        public string AltName { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_module a_module { get; set; }
        public virtual ICollection<a_module_alt_name_detail> a_module_alt_name_detail { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
