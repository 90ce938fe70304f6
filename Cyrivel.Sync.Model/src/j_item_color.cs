/*
 * Plain record for an item colour row scoped to a company; no member holds logic.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Item colour code of a company.
    /// </summary>
    public class j_item_color
    {
        public j_item_color()
        {
        }

        public int ItemColorId { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// Colour code as text; nothing here checks its format or uniqueness.
        /// </summary>
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// Nullable, like UpdatedDate; nothing here keeps the two set together.
        /// </summary>
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
