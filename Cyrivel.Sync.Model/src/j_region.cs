/*
 * Plain record for a region row that holds both a company key and a country key, plus a position
 * and audit fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Region of a country, with its position.
    /// </summary>
    public class j_region
    {
        public j_region()
        {
        }

        public int RegionId { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// Points at a country row, which has no company key of its own.
        /// </summary>
        public int CountryId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Decimal and non-nullable, so an unset position reads as 0 for both Longitude and
        /// Latitude.
        /// </summary>
        public decimal Longitude { get; set; }
        public decimal Latitude { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
