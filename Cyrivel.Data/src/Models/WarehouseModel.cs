/*
 * Backs warehouse maintenance screens. WarehouseModel is the editable form: its fields carry
 * validation and localized labels through DataAnnotations, and it holds lists of listing rows,
 * price types, warehouse entities and SKU mappings. The lowercase warehouse class is a flat
 * listing row, and warehousepricetype is a price type row tied to a warehouse by id. Constructors
 * only create empty collections and a new CustomField, so nothing here reads data or validates on
 * its own; checks run when a validator evaluates the attributes.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class WarehouseModel
    {
        /// <summary>
        /// Builds a fresh CustomField and empty lists, so a new form can be rendered and appended
        /// to before any data is loaded.
        /// </summary>
        public WarehouseModel()
        {
            this.CustomField = new CustomField();
            // Models.warehouse is this namespace's listing row, while a_warehouse below comes from
            // the singular Cyrivel.Data.Model namespace; the two lists hold different types.
            this.WarehouseListing = new System.Collections.Generic.List<Models.warehouse>();
            this.WarehousePriceTypeListing = new System.Collections.Generic.List<Models.warehousepricetype>();
            this.Warehouse = new System.Collections.Generic.List<Cyrivel.Data.Model.a_warehouse>();
            this.SKUList = new System.Collections.Generic.List<Cyrivel.Data.Model.a_sku_warehouse_map>();
            this.MainSKUList = new System.Collections.Generic.List<Cyrivel.Data.Model.a_item_master>();
        }
        public CustomField CustomField { get; set; }
        public System.Collections.Generic.List<Models.warehousepricetype> WarehousePriceTypeListing { get; set; }
        public System.Collections.Generic.List<Models.warehouse> WarehouseListing { get; set; }
        public System.Collections.Generic.List<Cyrivel.Data.Model.a_warehouse> Warehouse { get; set; }

        public System.Collections.Generic.List<Cyrivel.Data.Model.a_sku_warehouse_map> SKUList { get; set; }
        public System.Collections.Generic.List<Cyrivel.Data.Model.a_item_master> MainSKUList { get; set; }

        /// <summary>
        /// A Display Name without ResourceType is used as literal label text, unlike the resource
        /// keys on the fields that follow.
        /// </summary>
        [Display(Name = "Warehouse ID")]
        public int WhId { get; set; }
        /// <summary>
        /// Name is a key looked up in Resources.Localization, which must expose a public static
        /// property of that name or reading the label throws. EntId is a non-nullable int, so
        /// Required never sees null and never rejects 0.
        /// </summary>
        [Display(Name = "a_entity_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_entity_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int EntId { get; set; }
        public string EntityName { get; set; }
        /// <summary>
        /// Required rejects null, empty and whitespace-only strings; MaxLength then lets 100
        /// characters pass and fails at 101, while a null value passes MaxLength.
        /// </summary>
        [Display(Name = "a_warehouse_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_warehouse_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_warehouse_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }
        [Display(Name = "a_warehouse_Description", ResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_warehouse_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }
        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }
        /// <summary>
        /// The dd-MM-yyyy format (day, month and four-digit year joined by dashes) applies only in
        /// display mode because ApplyFormatInEditMode is not set; DataType.Date asks editors for a
        /// date-only input.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> CreatedDate { get; set; }
        [Display(Name = "CreatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> CreatedBy { get; set; }
        [Display(Name = "UpdatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> UpdatedDate { get; set; }
        [Display(Name = "UpdatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> UpdatedBy { get; set; }
        [Display(Name = "DeactivatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<DateTime> DeactivatedDate { get; set; }
        [Display(Name = "DeactivatedBy", ResourceType = typeof(Resources.Localization))]
        public Nullable<int> DeactivatedBy { get; set; }

        public string CD { get; set; }
        [Display(Name = "Region")]
        public int RegionId { get; set; }


        public string RegionCode { get; set; }

        public string usernameCreated { get; set; }

        public string UD { get; set; }

        public string usernameUpdated { get; set; }

        public string DD { get; set; }

        public string usernameDeactivated { get; set; }

        [Display(Name = "Address Line 1")]
        public string AddressLine1 { get; set; }

        [Display(Name = "Address Line 2")]
        public string AddressLine2 { get; set; }

        [Display(Name = "Address Line 3")]
        public string AddressLine3 { get; set; }

        /// <summary>
        /// Plain decimals with no range attribute, so any value passes validation here.
        /// </summary>
        public decimal Longitude { get; set; }
        public decimal Latitude { get; set; }


        public virtual Cyrivel.Data.Model.a_company a_company { get; set; }
        public virtual Cyrivel.Data.Model.a_user a_user { get; set; } 

        [Display(Name = "a_item_brand_Code", ResourceType = typeof(Resources.Localization))]
        public int? ItemBrandId { get; set; }

        public string ItemBrand { get; set; }
        public bool TrackInventory { get; set; }

        [Display(Name = "Price Type")]
        public int? PriceTypeId { get; set; }

        /// <summary>
        /// SKU is an int, while SKUList and MainSKUList hold entity rows; nothing here ties the
        /// number to either list.
        /// </summary>
        public int SKU { get; set; }
    }

    /// <summary>
    /// Listing row whose IsActive and TrackInventory are strings, not the bools used on
    /// WarehouseModel, so the code that fills it chooses their text and readers must compare
    /// strings.
    /// </summary>
    public class warehouse
    {
        public warehouse()
        {
            this.CustomField = new CustomField();
        }
        public int WarehouseId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Region { get; set; }
        public string Entity { get; set; }
        public string IsActive { get; set; }
        public string ItemBrand { get; set; }
        public string TrackInventory { get; set; }
        public CustomField CustomField { get; set; }
    }

    /// <summary>
    /// Tied to a warehouse only through WarehouseId; the code, description and currency are held as
    /// plain text.
    /// </summary>
    public class warehousepricetype
    {
        public int PriceTypeId { get; set; }
        public int WarehouseId { get; set; }
        public string PriceTypeCode { get; set; }
        public string PriceTypeDescription { get; set; }
        public string PriceTypeCurrency { get; set; }
    }
}
