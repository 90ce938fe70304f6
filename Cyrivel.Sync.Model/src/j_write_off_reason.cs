/*
 * Plain record of one write-off reason owned by a company, with code, description, an active flag
 * and the created, updated and deactivated audit pairs.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Reason a company gives for writing stock off.
    /// </summary>
    public class j_write_off_reason
    {
        public j_write_off_reason()
        {
        }

        /// <summary>
        /// Write-off serial rows point here through their WriteOffReasonId, so each serial carries
        /// its own reason rather than one reason per write-off.
        /// </summary>
        public int WriteOffReasonId { get; set; }
        public int CompanyId { get; set; }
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
