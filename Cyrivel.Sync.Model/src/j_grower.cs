/*
 * Plain record for a grower row scoped to a company, carrying audit fields; no member validates or
 * derives data.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Grower of a company; area groups belong to one.
    /// </summary>
    public class j_grower
    {
        public j_grower()
        {
        }

        /// <summary>
        /// Key that area groups may refer to through their nullable GrowerId.
        /// </summary>
        public int GrowerId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// Nullable, so an active row can leave it null; nothing here requires it to match
        /// IsActive.
        /// </summary>
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
