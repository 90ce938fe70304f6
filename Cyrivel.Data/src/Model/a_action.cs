/*
 * Holds one action record: its company and module keys, name, description, public and active
 * flags, and creation and update audit fields. It also has navigation properties to the related
 * company, module and users, and to its user-action links.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_action
    {
        public a_action()
        {
            // The link collection starts empty rather than null, so code can add links to a new
            // action straight away.
            this.a_user_action = new HashSet<a_user_action>();
        }
        public int ActionId { get; set; }
        public int CompanyId { get; set; }
        public int ModuleId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsPublic { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual ICollection<a_user_action> a_user_action { get; set; }
        public virtual a_company a_company { get; set; }
        public virtual a_module a_module { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
