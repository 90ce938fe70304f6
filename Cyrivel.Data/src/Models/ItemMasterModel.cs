/*
 * These are models for item master screens. ItemMasterModel backs one item's form, and besides its
 * own validated fields it carries lists of unit, cost, price, barcode and bin rows, plus the raw
 * records and listing rows. Its constructor creates every list and CustomField, so a view can loop
 * over them at once. The child rows tie back to a unit through ItemUomId or UomId. itemmaster and
 * ItemMaster are two listing shapes: one keeps IsActive as text, the other as bool with an
 * extension record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class ItemMasterModel
    {
        public ItemMasterModel()
        {
            this.UOMList = new List<ItemMasterUOM>();
            this.CostList = new List<ItemMasterCost>();
            this.PriceList = new List<ItemMasterPrice>();
            this.SKUBarcodeMapList = new List<ItemMasterBarcodeMap>();
            this.ItemMaster = new List<Model.a_item_master>();
            this.ItemMasterListing = new List<itemmaster>();
            this.BinList = new List<ItemMasterBin>();
            this.CustomField = new Models.CustomField();
        }

        public Models.CustomField CustomField { get; set; }

        public List<ItemMasterUOM> UOMList { get; set; }
        public List<ItemMasterCost> CostList { get; set; }
        public List<ItemMasterPrice> PriceList { get; set; }
        public List<ItemMasterBarcodeMap> SKUBarcodeMapList { get; set; }

        public List<Model.a_item_master> ItemMaster { get; set; }
        public List<itemmaster> ItemMasterListing { get; set; }
        public List<ItemMasterBin> BinList { get; set; }


        /// <summary>
        /// Plain int with no attributes; it is 0 until a value is set.
        /// </summary>
        public int ItemMasterId { get; set; }

        /// <summary>
        /// Required rejects null or whitespace, and MaxLength(100) fails a 101-character code with
        /// E2.
        /// </summary>
        [Display(Name = "a_item_master_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_master_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_item_master_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }
        public int CompanyId { get; set; }

        /// <summary>
        /// The label reuses the group code key, but the bound value is the numeric id; the group's
        /// display text is held in ItemGroup below.
        /// </summary>
        [Display(Name = "a_item_group_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_group_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]

        public int ItemGroupId { get; set; }
        public string ItemGroup { get; set; }

        /// <summary>
        /// Nullable, so no template id means null; the label is literal and not localised.
        /// </summary>
        [Display(Name = "Template ID")]

        public int? TemplateId { get; set; }

        [Display(Name = "a_item_brand_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_group_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]

        public int ItemBrandId { get; set; }
        public string ItemBrand { get; set; }


        [Display(Name = "a_printing_template_Code", ResourceType = typeof(Resources.Localization))]

        public int? PrintingTemplateId { get; set; }


        /// <summary>
        /// Required, with up to 250 characters; a 251-character description fails with E2.
        /// </summary>
        [Display(Name = "a_item_master_Description", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_master_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(250, ErrorMessageResourceName = "a_item_master_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        /// <summary>
        /// Nullable, so an unset minimum stays null, which is different from an entered 0.
        /// </summary>
        [Display(Name = "a_item_master_MinStockLevel", ResourceType = typeof(Resources.Localization))]
        public decimal? MinStockLevel { get; set; }


        /// <summary>
        /// The code is required and limited to 50 characters, half the limit used for the item
        /// code.
        /// </summary>
        [Display(Name = "a_item_uom_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_uom_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(50, ErrorMessageResourceName = "a_item_uom_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string ItemUOMCode { get; set; }

        [Display(Name = "a_item_uom_Code", ResourceType = typeof(Resources.Localization))]
        public long ItemUOMId { get; set; }

        /// <summary>
        /// Dimensions are nullable, so an unknown size stays null rather than 0. Any volume worked
        /// out from Length, Width and Height must handle a missing side, since decimal arithmetic
        /// with a null operand yields null.
        /// </summary>
        [Display(Name = "a_item_uom_Length", ResourceType = typeof(Resources.Localization))]
        public decimal? Length { get; set; }


        [Display(Name = "a_item_uom_Width", ResourceType = typeof(Resources.Localization))]
        public decimal? Width { get; set; }


        [Display(Name = "a_item_uom_Height", ResourceType = typeof(Resources.Localization))]
        public decimal? Height { get; set; }


        /// <summary>
        /// Weight has no Display attribute, so label helpers fall back to the property name.
        /// </summary>
        public decimal? Weight { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        [Display(Name = "CreatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? CreatedDate { get; set; }

        [Display(Name = "CreatedBy", ResourceType = typeof(Resources.Localization))]
        public int? CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }

        [Display(Name = "UpdatedBy", ResourceType = typeof(Resources.Localization))]
        public int? UpdatedBy { get; set; }

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Resources.Localization))]
        public int? DeactivatedBy { get; set; }

        /// <summary>
        /// CD, UD and DD are text companions of the created, updated and deactivated dates, each
        /// paired with a user name string. They are set apart from the DateTime? fields.
        /// </summary>
        public String CD { get; set; }
        public String usernameCreated { get; set; }

        public String UD { get; set; }
        public String usernameUpdated { get; set; }

        public String DD { get; set; }
        public String usernameDeactivated { get; set; }

        [Display(Name = "Item Bin")]
        public string ItemBinCode { get; set; }

        [Display(Name = "a_bin_Code", ResourceType = typeof(Resources.Localization))]
        public int ItemBinId { get; set; }

        /// <summary>
        /// Raw image bytes held in memory with the model; null when no image is set.
        /// </summary>
        [Display(Name = "Image")]
        public byte[] Image { get; set; }

        /// <summary>
        /// Cost and price are nullable, so a missing amount stays null rather than 0.
        /// </summary>
        [Display(Name = "Unit Cost")]
        public decimal? UnitCost { get; set; }
        [Display(Name = "Unit Price")]
        public decimal? UnitPrice { get; set; }
        /// <summary>
        /// CostDescription and PriceDescription show the same label text, so only the surrounding
        /// layout tells them apart on screen.
        /// </summary>
        [Display(Name = "Description")]
        public string CostDescription { get; set; }
        [Display(Name = "Description")]
        public string PriceDescription { get; set; }
        /// <summary>
        /// Both bounds are nullable and carry no ordering check at this level, so code that needs
        /// From to come before To has to compare them itself.
        /// </summary>
        [Display(Name = "Effective From")]
        public DateTime? EffectiveFrom { get; set; }
        [Display(Name = "Effective To")]
        public DateTime? EffectiveTo { get; set; }
        [Display(Name = "Include Date")]
        public bool IncludeDate { get; set; }

        /// <summary>
        /// These form fields match ItemMasterUOM by type: IsBase goes with Base_Uom, the default
        /// flags with DefaultInbound and DefaultOutbound, and Multiplier with Uom_Multiplier.
        /// </summary>
        public bool EnableCustomerSku { get; set; }
        public int CustomerId { get; set; }
        public string Customer { get; set; }
        public bool EnableUomConversion { get; set; }
        public bool IsBase { get; set; }
        public bool IsDefaultInbound { get; set; }
        public bool IsDefaultOutbound { get; set; }
        public Decimal Multiplier { get; set; }

        /// <summary>
        /// A bool that matches Uom_Display on ItemMasterUOM.
        /// </summary>
        public bool Display { get; set; }

        /// <summary>
        /// ItemSubGroup, ItemColor and ItemSize hold display text. ItemSubGroup2Id, ItemSizeId and
        /// ItemColorId below hold nullable ids under the same label keys.
        /// </summary>
        [Display(Name = "a_item_sub_group2", ResourceType = typeof(Resources.Localization))]
        public string ItemSubGroup { get; set; }
        [Display(Name = "a_item_color", ResourceType = typeof(Resources.Localization))]
        public string ItemColor { get; set; }
        [Display(Name = "a_item_size", ResourceType = typeof(Resources.Localization))]
        public string ItemSize { get; set; }
        /// <summary>
        /// Bool on the form, but a string in both listing row types.
        /// </summary>
        [Display(Name = "Full Assortment")]
        public bool IsVSFA { get; set; }

        /// <summary>
        /// Nullable, so null means no id is set. Compare with HasValue before using the value.
        /// </summary>
        [Display(Name = "a_item_sub_group2", ResourceType = typeof(Resources.Localization))]
        public int? ItemSubGroup2Id { get; set; }
        [Display(Name = "a_item_size", ResourceType = typeof(Resources.Localization))]
        public int? ItemSizeId { get; set; }
        [Display(Name = "a_item_color", ResourceType = typeof(Resources.Localization))]
        public int? ItemColorId { get; set; }

        [Display(Name = "Barcode")]
        public string Barcode { get; set; }
    }

    /// <summary>
    /// One unit row. Dimensions and weight are nullable, while the multiplier is a plain decimal
    /// that reads 0 when unset.
    /// </summary>
    public class ItemMasterUOM
    {
        public int UomId { get; set; }
        public string UOMCode { get; set; }
        public decimal? Length { get; set; }
        public decimal? Width { get; set; }
        public decimal? Height { get; set; }
        public decimal? Weight { get; set; }

        public bool Base_Uom { get; set; }
        public bool DefaultInbound { get; set; }
        public bool DefaultOutbound { get; set; }
        public decimal Uom_Multiplier { get; set; }

        public bool Uom_Display { get; set; }
        /// <summary>
        /// Plain bool with no rule in this class; it reads false unless set.
        /// </summary>
        public bool is_edit { get; set; }
    }

    /// <summary>
    /// This has the same shape as ItemMasterPrice, apart from the amount field. Each row links to a
    /// unit by a long ItemUomId and also carries the unit code as text.
    /// </summary>
    public class ItemMasterCost
    {
        public string Description { get; set; }
        public long ItemUomId { get; set; }
        public string UOM { get; set; }
        public decimal? UnitCost { get; set; }
        public DateTime? EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
    }

    public class ItemMasterPrice
    {
        public string Description { get; set; }
        public long ItemUomId { get; set; }
        public string UOM { get; set; }
        public decimal? UnitPrice { get; set; }
        public DateTime? EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
    }
    /// <summary>
    /// The listing row keeps IsActive and IsVSFA as text for display. Its constructor creates
    /// CustomField, so that property is never null on a new row.
    /// </summary>
    public class itemmaster
    {
        public itemmaster()
        {
            this.CustomField = new Models.CustomField();
        }
        public Models.CustomField CustomField { get; set; }

        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string IsActive { get; set; }
        public string UOM { get; set; }
        public string ItemGroup { get; set; }
        public string ItemBrand { get; set; }
        public string ItemSubGroup { get; set; }
        public string ItemColor { get; set; }
        public string ItemSize { get; set; }
        public string IsVSFA { get; set; }
        public string Customer { get; set; }
        /// <summary>
        /// Nullable, so items without a level stay null rather than 0.
        /// </summary>
        public Decimal? SafetyStockLevel { get; set; }
        public byte[] Image { get; set; }


        /// <summary>
        /// Six independent bools that read false unless set; nothing here links one to another.
        /// </summary>
        public Boolean EnableUnitCost { get; set; }
        public Boolean EnableUnitPrice { get; set; }
        public Boolean AllowUnitCostView { get; set; }
        public Boolean AllowUnitPriceView { get; set; }
        public Boolean EnableCustomerSku { get; set; }
        public Boolean EnableUOMConversion { get; set; }
    }

    public class ItemMasterBin
    {
        public string BinCode { get; set; }
        public int BinId { get; set; }
    }

    /// <summary>
    /// ItemUomId is int here but long in the cost and price rows. Comparing them widens the int,
    /// which loses nothing.
    /// </summary>
    public class ItemMasterBarcodeMap
    {
        public int BarcodeId { get; set; }
        public string Barcode { get; set; }
        public int ItemUomId { get; set; }
        public string UomCode { get; set; }
    }
    /// <summary>
    /// This is the same shape as itemmaster, but IsActive is a bool and there is an extra Custom
    /// record. The constructor creates CustomField but not Custom, so Custom stays null until
    /// assigned.
    /// </summary>
    public class ItemMaster
    {
        public ItemMaster()
        {
            this.CustomField = new Models.CustomField();
        }
        public Models.CustomField CustomField { get; set; }

        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public Boolean IsActive { get; set; }
        public Model.a_item_master_ext Custom { get; set; }
        public string UOM { get; set; }
        public string ItemGroup { get; set; }
        public string ItemBrand { get; set; }
        public string ItemSubGroup { get; set; }
        public string ItemColor { get; set; }
        public string ItemSize { get; set; }
        public string IsVSFA { get; set; }
        public string Customer { get; set; }
        public Decimal? SafetyStockLevel { get; set; }
        public byte[] Image { get; set; }

        public Boolean EnableUnitCost { get; set; }
        public Boolean EnableUnitPrice { get; set; }
        public Boolean AllowUnitCostView { get; set; }
        public Boolean AllowUnitPriceView { get; set; }
        public Boolean EnableCustomerSku { get; set; }
        public Boolean EnableUOMConversion { get; set; }
    }

    /// <summary>
    /// Codes and descriptions for the item, its group and its brand sit side by side as strings. A
    /// row can therefore be shown without loading the related records.
    /// </summary>
    public class rtitemmasters
    {
        public Int32 Id { get; set; }
        public String itemmastercode { get; set; }
        public String itemmasterdescription { get; set; }
        public String groupcode { get; set; }
        public String groupdescription { get; set; }
        public String brandcode { get; set; }
        public String branddescription { get; set; }
    }

}
