/*
 * Plain record of one company vehicle with code, description, an active flag and the created,
 * updated and deactivated audit pairs, with no behaviour.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Vehicle of a company used for deliveries.
    /// </summary>
    public class j_vehicle
    {
        public j_vehicle()
        {
        }

        public int VehicleId { get; set; }
        /// <summary>
        /// CompanyId is a plain int, so a newly built vehicle belongs to company 0 until it is set.
        /// </summary>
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
