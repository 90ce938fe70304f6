/*
 * Holds the data for stock count screens: StockCountMasterModel carries a count's header fields
 * together with lists of zones, bins, SKUs, category levels, results and adjustment rows, and the
 * classes after it are the element types of those lists. The master's constructor fills every list
 * property with an empty list, while StockCountTypeList leaves its own lists unset. Labels and
 * validation come only from data annotations, some with fixed text and some looked up by key in
 * Resources.Localization. No member here computes a quantity; totals and variances hold whatever
 * values are assigned.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Cyrivel.Data.Models
{
    public class StockCountMasterModel  
    {
        /// <summary>
        /// Each of the 18 list properties gets a new empty list here, so reading or appending needs
        /// no null check; a_stock_count, LastAttempStockCountType and SubWarehouseList stay null
        /// until set. The setters are public, so a caller can still replace any list with null.
        /// </summary>
        public StockCountMasterModel() {
            StockCountList = new List<a_stock_count>();
            StockCountSummary = new List<a_stock_count_complete>();
            StockCountDetailed = new List<a_stock_count_complete_detail>();
            StockCountIncomplete = new List<a_stock_count_entry>();
            SelectedBin = new List<SelectedBin>();
            SelectedSku = new List<SelectedSku>();
            ZoneItems = new List<SelectedZone>();
            BinItems = new List<SelectedBin>();
            SkuItems = new List<SelectedSku>();
            Categories = new List<SelectedCategory>();
            SubCategories = new List<SelectedSubCategory>();
            SubCategories2 = new List<SelectedSubSubCategory>();
            StockCountIncompleteSum = new List<StockCountIncompleteSum>();
            VirtualZones = new List<VirtualZone>();
            CategoriesReport = new List<CategoryReport>();
            StockCountAdjustmentList = new List<StockCountAdjustment>();
            StockCountTypeList = new List<StockCountTypeList>();
            StockCountSummaryList = new List<StockCountSummary>();
        }
        public List<a_stock_count> StockCountList { get; set; }
        public List<a_stock_count_complete> StockCountSummary { get; set; }
        public List<a_stock_count_complete_detail> StockCountDetailed { get; set; }
        public List<a_stock_count_entry> StockCountIncomplete { get; set; } 
        public List<StockCountIncompleteSum> StockCountIncompleteSum { get; set; }
        /// <summary>
        /// SelectedBin and BinItems share the element type SelectedBin, as SelectedSku and SkuItems
        /// share SelectedSku, but the constructor gives each list its own instance.
        /// </summary>
        public List<SelectedBin> SelectedBin { get; set; } 
        public List<SelectedSku> SelectedSku { get; set; }
        public List<SelectedZone> ZoneItems { get; set; }
        public List<SelectedBin> BinItems { get; set; }
        public List<SelectedSku> SkuItems { get; set; }
        public List<SelectedCategory> Categories { get; set; }
        public List<SelectedSubCategory> SubCategories { get; set; }
        public List<SelectedSubSubCategory> SubCategories2 { get; set; }
        public List<StockCountTypeList> StockCountTypeList { get; set; }
        public List<VirtualZone> VirtualZones { get; set; }
        public List<CategoryReport> CategoriesReport { get; set; }
        public List<StockCountAdjustment> StockCountAdjustmentList { get; set; }

        // Stock Count Master
        [Display(Name = "Stock Count ID")]
        public long StockCountId { get; set; }

        /// <summary>
        /// [Required] fails validation with the given message when RefNo is null, empty or
        /// whitespace only; the other text fields may be left empty.
        /// </summary>
        [Display(Name = "Ref No.")]
        [Required(ErrorMessage = "* Please enter Ref No.")]
        public string RefNo { get; set; }

        [Display(Name = "Type")]
        public string Type { get; set; }

        /// <summary>
        /// MaxLength counts the string's characters: a null Description passes, and 201 characters
        /// fail with the message given.
        /// </summary>
        [Display(Name = "Description")]
        [MaxLength(200, ErrorMessage = "* Description cannot be more than 200 chars.")]
        public string Description { get; set; }

        [Display(Name = "Remark")]
        [MaxLength(200, ErrorMessage = "* Remark cannot be more than 200 chars.")]
        public string Remark { get; set; }

        public bool ScanPallet { get; set; }

        /// <summary>
        /// zoneID is a plain int and stays 0 when no value is set, while binID is int? and can be
        /// null, so "no bin" is distinct from any bin id.
        /// </summary>
        [Display(Name = "Zone")]
        public int zoneID { get; set; }

        /// <summary>
        /// With ResourceType set, the label is read from the static property a_bin_Code on
        /// Resources.Localization and follows the current UI culture; if that property is missing,
        /// DisplayAttribute throws when the label is requested.
        /// </summary>
        [Display(ResourceType = typeof(Resources.Localization), Name = "a_bin_Code")]
        public int? binID { get; set; }

        [Display(Name = "Bin")]
        public string binCode { get; set; }
        
        [Display(Name = "Zone")]
        public string ZoneCode { get; set; }

        [Display(Name = "Item Master")]
        public int? itemMasterID { get; set; }

        [Display(Name = "Item Master")]
        public string itemMasterCode { get; set; }

        [Display(Name = "Item Group")]
        public int itemGroupID { get; set; }
        

        /// <summary>
        /// From and To are non-nullable, so an unset range holds DateTime.MinValue; Fromstring and
        /// Tostring are separate strings, and nothing here keeps them in step with the DateTime
        /// values.
        /// </summary>
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public string Fromstring { get; set; }

        public string Tostring { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_sub_group")]
        public int SubGroupID { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_sub_group2")]
        public int SubGroup2ID { get; set; }

        [Display(Name = "Stock Count Date")]
        public DateTime StockCountDate { get; set; }

        public DateTime ConfirmStockCountDate { get; set; }

        public string SCDate { get; set; }

        public string VirtualZone { get; set; }

        public int SubWarehouseId { get; set; }

        /// <summary>
        /// The constructor does not create this SelectList, so it is null until a caller assigns
        /// one.
        /// </summary>
        public SelectList SubWarehouseList { get; set; }

        public bool WholeWarehouse { get; set; }

        /**
         * Attempt
         * **/
        public int TotalAttempt { get; set; }

        /**
         * Stock Count
         * **/
        public a_stock_count a_stock_count { get; set; }

        /**
         * Extra Found / Stock Count new attempt
         * **/
        public bool NewAttempt { get; set; }

        /**
        * Stock Count Summary information.
        */
        public JsonDataClass.JsonStockCountType LastAttempStockCountType { get; set; }
        /// <summary>
        /// The constructor fills this list too, even though it is declared after the single-object
        /// properties.
        /// </summary>
        public List<StockCountSummary> StockCountSummaryList { get; set; }
    }

    /// <summary>
    /// Per-item row with system, ERP and counted quantities side by side; nothing here derives one
    /// from another.
    /// </summary>
    public class StockCountIncompleteSum
    {
        /// <summary>
        /// Nullable, so a row can carry a skuCode with no item id.
        /// </summary>
        public int? itemMasterID { get; set; }

        public string skuCode { get; set; }

        public string description { get; set; }
        
        public string skuremark { get; set; }

        public string UOM { get; set; }

        public decimal systemQty { get; set; } // decimal (38,10)
        public decimal ERPQty { get; set; } // decimal (38,10)

        public decimal countedQty { get; set; } // decimal (38,10)
    }
    /// <summary>
    /// Element type of ZoneItems and StockCountTypeList.SelectedZone; ZoneId and ZoneCode share the
    /// label "Zone".
    /// </summary>
    public class SelectedZone
    {
        [Display(Name = "Zone")]
        public int ZoneId { get; set; }

        [Display(Name = "Zone")]
        public string ZoneCode { get; set; }

        [Display(Name = "Zone Description")]
        public string Description { get; set; }
    }
    /// <summary>
    /// Each bin row carries its zone both as an id and as a code, and binID is nullable like the
    /// master's binID.
    /// </summary>
    public class SelectedBin
    {
        [Display(Name = "Zone")]
        public int zoneID { get; set; }

        [Display(Name = "Bin")]
        public int? binID { get; set; }

        [Display(Name = "Bin")]
        public string binCode { get; set; }

        [Display(Name = "Bin Description")]
        public string description { get; set; }

        [Display(Name = "Zone")]
        public string ZoneCode { get; set; }
    }
    /// <summary>
    /// Unlike the master's itemMasterID, this is a plain int, so a listed SKU always has an id, 0
    /// when unset.
    /// </summary>
    public class SelectedSku
    { 
        [Display(Name = "SKU ID")]
        public int itemMasterID { get; set; }

        [Display(Name = "SKU Code")]
        public string skuCode { get; set; }

        [Display(Name = "SKU Description")]
        public string description { get; set; }

        [Display(Name = "SKU Remark")]
        public string remark { get; set; }
    }
    /// <summary>
    /// This class and the two after it share one shape across three category levels: an int id plus
    /// a code and a description whose labels come from Resources.Localization.
    /// </summary>
    public class SelectedCategory
    {
        [Display(Name = "Category ID")]
        public int categoryID { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_group_Code")]
        public string CategoryCode { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_group_Description")]
        public string CategoryDescription { get; set; }
    }
    public class SelectedSubCategory
    {
        [Display(Name = "Sub Category ID")]
        public int SubCategoryID { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_sub_group_Code")]
        public string SubCategoryCode { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_sub_group_Description")]
        public string SubCategoryDescription { get; set; }
    }
    public class SelectedSubSubCategory
    {
        [Display(Name = "Sub Sub Category ID")]
        public int SubSubCategoryID { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_sub_group2_Code")]
        public string SubSubCategoryCode { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "a_item_sub_group2_Description")]
        public string SubSubCategoryDescription { get; set; }
    }
    /// <summary>
    /// Wraps a single code string; StockCountTypeList stores virtual zones as plain strings, so
    /// converting between the two means reading VirtualZoneCode.
    /// </summary>
    public class VirtualZone
    {
        [Display(Name = "Virtual Zone")]
        public string VirtualZoneCode { get; set; }
    }

    /// <summary>
    /// One row per item group and Round; VarianceQty and M3VarianceQty hold whatever value was
    /// assigned, since nothing here computes them from SystemQty, M3Qty or CountedQty.
    /// </summary>
    public class CategoryReport
    {
        public int ItemGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public decimal SystemQty { get; set; }
        public decimal M3Qty { get; set; }
        public int Round { get; set; }
        public decimal CountedQty { get; set; }
        public decimal VarianceQty { get; set; }
        public decimal M3VarianceQty { get; set; }
    }
     
    /// <summary>
    /// StockCountCompleteDetailId and ItemSerialId link the row to a detail record and a serial,
    /// and CheckBox binds as true or false for each row.
    /// </summary>
    public class StockCountAdjustment
    { 
        public long StockCountCompleteDetailId { get; set; }
        public bool CheckBox { get; set; }
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }

        /// <summary>
        /// N0 applies only in display mode; edit mode keeps the plain value, so quantities post
        /// back with their fraction digits and no group separators. For example, 1234.6 is displayed as "1,235".
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = false)]
        public decimal SystemQty { get; set; }

        /// <summary>
        /// Uses the same N0 rule as SystemQty, so a value of 0.4 is displayed as "0" even though it
        /// is not zero.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = false)]
        public decimal CountQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = false)]
        public decimal Variance { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = false)]
        public decimal AdjustQty { get; set; }
    }

    /// <summary>
    /// Scope of one attempt: the whole warehouse, or chosen zones, bins, category levels, SKUs and
    /// virtual zones. No constructor sets these lists, so each one is null until assigned and must
    /// be checked before it is enumerated.
    /// </summary>
    public class StockCountTypeList
    {
        public int Attempt { get; set; }
        public bool WholeWarehouse { get; set; }
        public List<SelectedZone> SelectedZone { get; set; }
        public List<SelectedBin> SelectedBin { get; set; }
        public List<SelectedCategory> SelectedCategory { get; set; }
        public List<SelectedSubCategory> SelectedSubCategory { get; set; }
        public List<SelectedSubSubCategory> SelectedSubSubCategory { get; set; }
        public List<SelectedSku> SelectedSku { get; set; }
        public List<string> SelectedVirtualZone { get; set; }
    }
    /// <summary>
    /// Totals for one attempt, by kind of read; nothing here requires TotalScanQty to equal the sum
    /// of the other three.
    /// </summary>
    public class StockCountSummary
    {
        public int Attempt { get; set; }
        public decimal TotalScanQty { get; set; }
        public decimal TotalUnknownQty { get; set; }
        public decimal TotalRfidQty { get; set; }
        public decimal TotalBarcodeQty { get; set; }
    }

    /// <summary>
    /// Declares only a public parameterless constructor and holds no data.
    /// </summary>
    public class StockCountViewModel { 
        public StockCountViewModel() { }
    }
}
