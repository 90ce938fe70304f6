/*
 * Maps a barcode string to an item, optionally to one a_item_uom through the nullable ItemUomId,
 * and records who created the mapping and when.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_sku_barcode_map
    {
        public int SkuBarcodeMapId { get; set; }
        public int ItemMasterId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public string Barcode { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
