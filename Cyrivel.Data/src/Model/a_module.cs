/*
 * Describes a module entry for a company, with a name, a controller, an optional display order and
 * icon CSS. It has flags for alternate names, IsHHT and active state, plus audit fields. It can
 * refer to another module through ParentModuleId, and it holds its actions, its alternate names
 * and a collection of other a_module objects.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_module
    {
        public a_module()
        {
            // All three collections start as empty HashSets, so a new module has no actions,
            // alternate names or related modules until some are added.
            this.a_action = new HashSet<a_action>();
            this.a_module_alt_name = new HashSet<a_module_alt_name>();
            this.a_module1 = new HashSet<a_module>();
        }
    
        public int ModuleId { get; set; }
        public int CompanyId { get; set; }
        public string Name { get; set; }
        public string Controller { get; set; }
        /// <summary>
        /// DisplayOrder is int?, and ordering on it with the default comparer puts null values
        /// before any number.
        /// </summary>
        public Nullable<int> DisplayOrder { get; set; }
        /// <summary>
        /// ParentModuleId is nullable, so a module may point to no other module. a_module1 is a
        /// collection of the class's own type, and a_module2 is a single reference to it.
        /// </summary>
        public Nullable<int> ParentModuleId { get; set; }
        public string IconCSS { get; set; }
        public bool EnableAltName { get; set; }
        public bool IsHHT { get; set; }
        public bool IsActive { get; set; }
        public Nullable<int> CreatedBy { get; set; }
        public Nullable<System.DateTime> CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual ICollection<a_action> a_action { get; set; }
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_module_alt_name> a_module_alt_name { get; set; }
        public virtual ICollection<a_module> a_module1 { get; set; }
        public virtual a_module a_module2 { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
