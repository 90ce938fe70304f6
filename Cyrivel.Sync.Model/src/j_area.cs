/*
 * Plain record for an area row; no member validates or derives anything, so Code and Description
 * may be null.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Area in an area group.
    /// </summary>
    public class j_area
    {
        public j_area()
        {
        }

        public int AreaId { get; set; }
        /// <summary>
        /// An int, not nullable, so it always holds a value; left unset it reads as 0.
        /// </summary>
        public int AreaGroupId { get; set; }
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
