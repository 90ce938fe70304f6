/*
 * Plain record for an area group row with an optional grower link and create, update and
 * deactivate audit fields; no member holds logic.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Group of areas of a grower.
    /// </summary>
    public class j_area_group
    {
        public j_area_group()
        {
        }

        public int AreaGroupId { get; set; }
        /// <summary>
        /// Nullable, so a group can carry no grower at all, which is distinct from a grower id of
        /// 0.
        /// </summary>
        public Nullable<int> GrowerId { get; set; }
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
