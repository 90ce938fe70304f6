/*
 * Describes one item: its code and descriptions, required group and brand ids, and optional
 * subgroup, size, color, customer and info links. It also holds stock and weight settings, carton
 * and pallet ratios, an image as raw bytes, and active, created, updated and deactivated tracking.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_master
    {
        public j_item_master() { }

        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string LongDesription { get; set; }

        public int ItemGroupId { get; set; }
        public int ItemBrandId { get; set; }
        public int? ItemSubGroup2Id { get; set; }
        public int? ItemSizeId { get; set; }
        public int? ItemColorId { get; set; }
        public int? CustomerId { get; set; }
        public decimal? MinStockLevel { get; set; }
        /// <summary>
        /// TrackByRFID and isFA are nullable booleans, so each can be unset as well as true or
        /// false, while IsHighValue and IsStockItem default to false.
        /// </summary>
        public bool? TrackByRFID { get; set; }
        public bool IsHighValue { get; set; }
        public bool IsStockItem { get; set; }
        public decimal? GrossWeight { get; set; }
        public decimal? NettWeight { get; set; }
        /// <summary>
        /// DefaultBagWeight is non-nullable and reads 0 if unset, whereas GrossWeight and
        /// NettWeight can be null.
        /// </summary>
        public decimal DefaultBagWeight { get; set; }
        public int? PrintingTemplateId { get; set; }
        public byte[] Image { get; set; }
        public string Remark { get; set; }
        public bool? isFA { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
        public decimal? QtyPerCtn { get; set; }
        public decimal? CtnPerPallet { get; set; }

        public string Type { get; set; }
        public string LongRemark { get; set; }
        public string LongRemark2 { get; set; }
        public long? IntegrationKey { get; set; }
        public int? ItemInfoId { get; set; }
        public int? ItemInfo2Id { get; set; }
    }
}
