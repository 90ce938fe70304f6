/*
 * Holds sub-warehouse data for display and editing. SubWarehouseModel carries one record's ids,
 * codes, audit fields and two lists. SubWarehouse is a flat listing row whose region, entity,
 * warehouse, brand and active state are all text. The constructors create the CustomField holder
 * and the lists up front, so callers can read them or add to them without null checks.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    public class SubWarehouseModel
    {
        /// <summary>
        /// Starts both lists empty and the custom-field holder non-null, so a view that enumerates
        /// SubWarehouse or SubWarehouseListing on a new model sees zero rows instead of a null
        /// reference.
        /// </summary>
        public SubWarehouseModel()
        {
            CustomField = new CustomField();
            SubWarehouse = new List<Model.a_sub_warehouse>();
            SubWarehouseListing = new List<SubWarehouse>();
        }
        public CustomField CustomField { get; set; }
        public List<Model.a_sub_warehouse> SubWarehouse { get; set; }
        public List<SubWarehouse> SubWarehouseListing { get; set; }
        public int SubWarehouseId { get; set; }
        public int WhId { get; set; }
        public string WarehouseName { get; set; }
        public int RegionId { get; set; }
        public string RegionCode { get; set; }
        public int EntId { get; set; }
        public string EntityCode { get; set; }
        /// <summary>
        /// Nullable, unlike the warehouse, region and entity ids, so a record can exist with no
        /// brand id at all.
        /// </summary>
        public int? ItemBrandId { get; set; }
        public string ItemBrand { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CompId { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string CD { get; set; }
        public int? CreatedBy { get; set; }
        public string CreatedByUser { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string UD { get; set; }
        public int? UpdatedBy { get; set; }
        public string UpdatedByUser { get; set; }
        public DateTime? DeactivatedDate { get; set; }
        public string DD { get; set; }
        public int? DeactivatedBy { get; set; }
        public string DeactivatedByUser { get; set; }
    }

    /// <summary>
    /// IsActive here is a string, unlike the bool on SubWarehouseModel, so copying a record into a
    /// listing row needs an explicit conversion.
    /// </summary>
    public class SubWarehouse
    {
        public SubWarehouse()
        {
            CustomField = new CustomField();
        }
        public int SubWarehouseId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Region { get; set; }
        public string Entity { get; set; }
        public string Warehouse { get; set; }
        public string ItemBrand { get; set; }
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }
    }
}
