/*
 * Plain record for a country row; it has no CompanyId, so nothing in it scopes a country to a
 * company.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Country code list; regions point to a country.
    /// </summary>
    public class j_country
    {
        public j_country()
        {
        }

        public int CountryId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
