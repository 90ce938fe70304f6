using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// One action of a module (a screen or operation) that user groups can be given.
    /// </summary>
    public class j_action
    {
        public j_action()
        {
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
    }
}
