/*
 * Plain record of one warehouse, holding no logic. It points by id to an entity, a region and
 * optionally an item brand. It also keeps address lines, contact details and a decimal position.
 * Alongside these sit tracking and downtime flags, the last sync time, an optional integration
 * key, an apk version string and the standard audit pairs.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Warehouse of an entity in a region, with its address and position, the apk version it
    /// runs and when it last synced.
    /// </summary>
    public class j_warehouse
    {
        public j_warehouse()
        {
        }

        public int WarehouseId { get; set; }
        public int EntityId { get; set; }
        public int RegionId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsHQ { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// Longitude and Latitude are non-nullable decimals, so a warehouse with no position reads
        /// as 0, 0 rather than as missing.
        /// </summary>
        public decimal Longitude { get; set; }
        public decimal Latitude { get; set; }
        public Nullable<int> ItemBrandId { get; set; }
        public bool IsTrackInventory { get; set; }
        /// <summary>
        /// LocationTypeId is a string, although the other ids on this record are ints.
        /// </summary>
        public string LocationTypeId { get; set; }
        public bool IsDowntimeNotified { get; set; }
        /// <summary>
        /// Stays null until a sync time is stored.
        /// </summary>
        public Nullable<System.DateTime> LastSyncDate { get; set; }
        public Nullable<long> IntegrationKey { get; set; }
        public string ApkVersion { get; set; }
    }
}
