/*
 * Plain record for an entity row; it is scoped through EntityGroupId, not through a CompanyId of
 * its own.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Business entity in an entity group; warehouses and users belong to one.
    /// </summary>
    public class j_entity
    {
        public j_entity()
        {
        }

        public int EntityId { get; set; }
        /// <summary>
        /// Points at the entity group row, which in turn holds the company key, so the company is
        /// reached in two steps.
        /// </summary>
        public int EntityGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
