/*
 * Holds one sub-warehouse row as a plain property bag with no logic, tied by WarehouseId to its
 * parent warehouse and carrying created, updated and deactivated audit pairs.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Subdivision of a warehouse.
    /// </summary>
    public class j_sub_warehouse
    {
        public j_sub_warehouse()
        {
        }

        public int SubWarehouseId { get; set; }
        public int WarehouseId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// The update and deactivation fields are nullable because a row may never have been
        /// changed, while CreatedBy and CreatedDate hold 0 and DateTime.MinValue until set.
        /// </summary>
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
