/*
 * These are plain data holders for inventory screens and contain no logic. They hold quantity
 * totals per item and unit, per-location quantity breakdowns, serial and pallet rows, pallet layer
 * rows and a table row that carries the item's unit records. Two types link to others through
 * lists: InventoryLocationModel holds LocationQtyDetailsModel entries, and InventoryTableListing
 * holds a_item_uom records. Quantities are decimals, so fractional amounts are kept. The Qty
 * fields on the serial and pallet rows carry a format that shows them rounded to whole numbers.
 */
using Cyrivel.Data.Model;
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Web;
using Resources;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// Flat row that carries each id next to its display code (ItemMasterId with Code, ItemUomId
    /// with UOMCode), so a listing can show the codes and still link back by id without a second
    /// lookup.
    /// </summary>
    public class Inventory
    {
        public long ItemMasterId { get; set; }
        public String Code { get; set; }
        public String Description { get; set; }
        public String ItemGroup { get; set; }
        public long ItemUomId { get; set; }
        public String UOMCode { get; set; }
        public String ItemBrand { get; set; }
        public String Batch { get; set; }
        /// <summary>
        /// The four totals are independent decimals. Nothing here derives one from another, so
        /// whoever fills the row decides how the incoming, required and expected totals relate to
        /// TotalQty.
        /// </summary>
        public decimal TotalQty { get; set; }
        public decimal TotalIncomingQty { get; set; }
        public decimal TotalRequiredQty { get; set; }
        public decimal TotalExpectedQty { get; set; }
        public String Customer { get; set; }
        /// <summary>
        /// Decimal factor with no rule attached in this class. ItemMasterModel.Multiplier and
        /// ItemMasterUOM.Uom_Multiplier are also decimal, so a value can be copied between them
        /// without conversion or loss.
        /// </summary>
        public decimal Multiplier { get; set; }
    }

    public class InventoryLocationModel
    {
        /// <summary>
        /// The list is created empty so callers can Add or enumerate at once without a null check.
        /// Assigning null through the setter later removes that guarantee.
        /// </summary>
        public InventoryLocationModel()
        {
            this.LocationQty = new List<LocationQtyDetailsModel>();
        }

        public long StockId { get; set; }
        public String Code { get; set; }
        public String Description { get; set; }
        public List<LocationQtyDetailsModel> LocationQty { get; set; }

    }

    /// <summary>
    /// Most values here are strings, including ReceivingTimestamp, Reserved and Missing, so they
    /// reach the view already as text and are printed as they stand.
    /// </summary>
    public class ItemSerialsListing
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        /// <summary>
        /// N0 shows the number with group separators and no decimals; for example, 1234.4 renders
        /// as 1,234 under a culture that groups with commas. ApplyFormatInEditMode also applies
        /// this format in edit templates, so an edit box shows the rounded text rather than the
        /// stored fraction.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        /// <summary>
        /// Nullable here, while the other rows use plain ids, so a row can carry no item id.
        /// Compare with HasValue or GetValueOrDefault before matching it against a long.
        /// </summary>
        public long? ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string Description { get; set; }
        public string ArticleId { get; set; }
        public string BinCode { get; set; }
        public string warehouseCode { get; set; }
        public string UomCode { get; set; }
        public string ReceivingTimestamp { get; set; }
        public string OriginSerial { get; set; }
        public string RegradedSerial { get; set; }
        public string RegradedItemMasterCode { get; set; }
        public string BatchNo { get; set; }
        public string Reserved { get; set; }
        public string Missing { get; set; }
        public string SupplierSerial { get; set; }
        public string ItemMasterRemark { get; set; }
        public string Remark { get; set; }

    }

    public class PalletLayerListing
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public int Layer { get; set; }
        /// <summary>
        /// ParentSerial is a serial string, not an id, so finding a row's parent means matching it
        /// against another row's Serial.
        /// </summary>
        public string ParentSerial { get; set; }
    }

    /// <summary>
    /// One row carries both its own bin and quantity and the parent's bin id, code and quantity, so
    /// the two can be shown side by side from a single row.
    /// </summary>
    public class ItemPalletsListing
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        public string batch { get; set; }
        /// <summary>
        /// Nullable, so a missing package number stays null instead of becoming 0.
        /// </summary>
        public int? packageNo { get; set; }
        public string BinCode { get; set; }
        public string ParentSerial { get; set; }
        public string OriginSerial { get; set; }
        /// <summary>
        /// Non-nullable int, so it reads 0 when no value has been set.
        /// </summary>
        public int ParentBinId { get; set; }
        public string ParentBinCode { get; set; }
        public decimal ParentQty { get; set; }

    }
    public class LocationQtyDetailsModel
    {
        public decimal Qty { get; set; }
        public string Location { get; set; }
        public int LocId { get; set; }
    }

    /// <summary>
    /// Unlike Inventory, these ids are int rather than long. Copying ItemMasterId or ItemUomId from
    /// an Inventory row needs an explicit cast, which overflows silently unless the code runs in a
    /// checked context.
    /// </summary>
    public class InventoryTableListing
    {
        public int ItemMasterId { get; set; }
        public string ItemMaster { get; set; }
        public string Description { get; set; }
        public int ItemUomId { get; set; }
        /// <summary>
        /// No constructor sets this list, so it is null until assigned.
        /// </summary>
        public List<a_item_uom> ItemUOM { get; set; }
        public string ItemGroup { get; set; }
        public string ItemBrand { get; set; }
        public string Customer { get; set; }
        /// <summary>
        /// A single Quantity beside TotalRequiredQty; this row carries none of Inventory's other
        /// totals.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal TotalRequiredQty { get; set; }
    }
}
