namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_module_alt_name_detail
    {
        /// <summary>
        /// Entity Framework entity that applies one alternate module name to one entity.
        /// </summary>
        public int ModuleAltNameDetailId { get; set; }
        public int ModuleAltNameId { get; set; }
        public int EntityId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_entity a_entity { get; set; }
        public virtual a_module_alt_name a_module_alt_name { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
