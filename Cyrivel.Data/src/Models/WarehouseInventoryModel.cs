/*
 * Holds the data behind warehouse inventory views. WarehouseInventoryModel bundles zone and bin
 * lists, four lists of WarehouseInventory rows, serial, pallet, item master and print listings,
 * feature flags and a printer choice. The other classes are the row shapes those lists use, plus
 * separate shapes for per-location quantities and for incoming and outgoing order lines. No class
 * has logic beyond constructors that start collections empty, and number formats come from
 * DataAnnotations attributes that the rendering code applies.
 */
using Cyrivel.Data.Model;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class WarehouseInventoryModel
    {
        /// <summary>
        /// Starts every collection property as an empty list, so a freshly built model can be
        /// enumerated or appended to without null checks; a setter can still replace any list with
        /// null later.
        /// </summary>
        public WarehouseInventoryModel()
        {
            this.zone = new System.Collections.Generic.List<Cyrivel.Data.Model.a_zone>();
            this.bin = new System.Collections.Generic.List<Cyrivel.Data.Model.a_bin>();
            this.Summary = new System.Collections.Generic.List<WarehouseInventory>();
            this.ZoneSummary = new System.Collections.Generic.List<WarehouseInventory>();
            this.BinSummary = new System.Collections.Generic.List<WarehouseInventory>();
            this.Items = new System.Collections.Generic.List<WarehouseInventory>();
            this.ItemSerialsListing = new System.Collections.Generic.List<ItemSerialsListing1>();
            this.PalletLayerListing = new System.Collections.Generic.List<PalletLayerListing1>();
            this.ItemPalletListing = new System.Collections.Generic.List<ItemPalletsListing1>();
            this.ItemMasterListing = new System.Collections.Generic.List<ItemMasterListing>();
            this.PrintList = new System.Collections.Generic.List<Print>();
        }
        public System.Collections.Generic.List<Cyrivel.Data.Model.a_zone> zone { get; set; }
        public System.Collections.Generic.List<Cyrivel.Data.Model.a_bin> bin { get; set; }
        /// <summary>
        /// These four lists share the WarehouseInventory row type but nothing links them, so the
        /// code that fills Items, Summary, ZoneSummary and BinSummary decides which fields each row
        /// carries.
        /// </summary>
        public System.Collections.Generic.List<WarehouseInventory> Items { get; set; }
        public System.Collections.Generic.List<WarehouseInventory> Summary { get; set; }
        public System.Collections.Generic.List<WarehouseInventory> ZoneSummary { get; set; }
        public System.Collections.Generic.List<WarehouseInventory> BinSummary { get; set; }

        public System.Collections.Generic.List<ItemMasterListing> ItemMasterListing { get; set; }
        public System.Collections.Generic.List<ItemSerialsListing1> ItemSerialsListing { get; set; }
        public System.Collections.Generic.List<PalletLayerListing1> PalletLayerListing { get; set; }
        public System.Collections.Generic.List<ItemPalletsListing1> ItemPalletListing { get; set; }
        public System.Collections.Generic.List<Print> PrintList { get; set; }

        public int CompId { get; set; }
        public bool EnableCustomerSku { get; set; }
        public bool EnableOutgoingInfo { get; set; }
        public bool EnableIncomingInfo { get; set; }

        /// <summary>
        /// Name is a resource key looked up in Resources.Localization, not literal label text; that
        /// class must expose a matching public static property or reading the label throws.
        /// </summary>
        [Display(Name = "PrintTo", ResourceType = typeof(Resources.Localization))]
        public int PrinterId { get; set; }
    }

    /// <summary>
    /// One inventory row holding both numeric keys (ZoneId, BinId, StockId, ItemMasterId) and their
    /// display text (Zone, Bin, Code), so the same shape can serve both detail and summary lists.
    /// </summary>
    public class WarehouseInventory
    {
        public int ZoneId { get; set; }
        public int BinId { get; set; }
        public long StockId { get; set; }
        public long ItemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string ItemGroup { get; set; }
        public string Customer { get; set; }
        public string Brand { get; set; }
        public string UOM { get; set; }
        public string Batch { get; set; }
        public string Zone { get; set; }
        public string Bin { get; set; }
        /// <summary>
        /// N0 renders group separators and no decimals in the current culture, so 1234.56 appears
        /// as 1,235 in en-US; because ApplyFormatInEditMode is set, an edit box shows the rounded
        /// text too.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal TotalQty { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal TotalRequiredQty { get; set; }
        /// <summary>
        /// Unlike the two quantities above, these have no DisplayFormat, so they render with
        /// default decimal formatting, fraction digits included.
        /// </summary>
        public decimal TotalIncomingQty { get; set; }
        public decimal TotalExpectedQty { get; set; }
        public string Remark { get; set; }
        public bool HasDefaultUom { get; set; }
        public decimal DefaultMultiplier { get; set; }
    }

    public class InventoryLocationModel1
    {
        public InventoryLocationModel1()
        {
            this.LocationQty = new System.Collections.Generic.List<LocationQtyDetailsModel1>();
        }
        public long StockId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public System.Collections.Generic.List<LocationQtyDetailsModel1> LocationQty { get; set; }
    }
    public class ItemSerialsListing1
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        /// <summary>
        /// Nullable, unlike WarehouseInventory.ItemMasterId, so a serial row can exist without an
        /// item master id and readers must check HasValue.
        /// </summary>
        public long? ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string Description { get; set; }
        public string BinCode { get; set; }
        public string UomCode { get; set; }
    }

    public class PalletLayerListing1
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public int Layer { get; set; }
        public string ParentSerial { get; set; }
    }

    public class ItemPalletsListing1
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        public string batch { get; set; }
        public int? packageNo { get; set; }
        public string BinCode { get; set; }
        public string ParentSerial { get; set; }
        public string OriginSerial { get; set; }
        /// <summary>
        /// ParentBinId is a plain int, so a missing parent bin shows up as 0 rather than null.
        /// </summary>
        public int ParentBinId { get; set; }
        public string ParentBinCode { get; set; }
        public decimal ParentQty { get; set; }
    }

    public class ItemMasterListing
    {
        public long? ItemMasterId { get; set; }
        public long? ItemUOMId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UomCode { get; set; }
        public decimal Qty { get; set; }
    }

    public class LocationQtyDetailsModel1
    {
        public decimal Qty { get; set; }
        public string Location { get; set; }
        public int LocId { get; set; }
    }

    public class OutgoingInfo
    {
        public string OrderRefNo { get; set; }
        public string CustDescription { get; set; }
        /// <summary>
        /// The sort key is a real DateTime while CreatedDate is a string, so ordering should use
        /// CreatedDateSort; sorting the text orders by characters, not by time.
        /// </summary>
        public DateTime CreatedDateSort { get; set; }
        public string CreatedDate { get; set; }
        public string PickingRefNo { get; set; }
        /// <summary>
        /// Qty is an int here while the inventory quantities above are decimal; assigning a decimal
        /// needs an explicit cast that truncates any fraction.
        /// </summary>
        public int Qty { get; set; }
    }

    public class IncomingInfo
    {
        public string OrderRefNo { get; set; }
        public string VendorDescription { get; set; }
        public DateTime CreatedDateSort { get; set; }
        public string CreatedDate { get; set; }
        public int Qty { get; set; }
    }

    /// <summary>
    /// Pairs a quantity in its own unit with a base quantity; the class does not compute one from
    /// the other, so the caller must set both.
    /// </summary>
    public class Print
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string BaseUom { get; set; }
        public decimal Qty { get; set; }
        public decimal BaseQty { get; set; }
    }
}
