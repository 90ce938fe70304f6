/*
 * Carries the data behind the receiving screens: one view model, ReceivingModel, and the row
 * classes its lists use. The lists are named after the stages of an order, such as generate,
 * reprint, received and cancel. Labels and validation messages are looked up by key in
 * Resources.Localization, and DisplayFormat makes quantities render with group separators and no
 * decimals. ReceivingJson and ReceivingDetailJson pair each value with an _Edited flag. The
 * constructor creates every list property empty, while PrinterList stays null until a caller
 * builds it.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ReceivingModel
    {
        #region ListBox & List 
        /// <summary>
        /// Every list property gets its own empty instance, including pairs that share an element
        /// type (Items and ReceivingDetail, GenerateItems and GenerateDetailsList), so adding to
        /// one never shows up in the other.
        /// </summary>
        public ReceivingModel()
        {
            ReceivingList = new List<a_receiving>();
            ReceivingOrderList = new List<ReceivingList>();
            GenerateList = new List<GenerateList>();
            CompleteOrderList = new List<CompleteOrderList>();
            ReceivingSerialList = new List<ReceivingSerialList>();
            GenerateDetailsList = new List<GenerateDetailsList>();
            ReprintList = new List<ReprintList>();
            ReceivedList = new List<ReceivedList>();
            Details = new List<Details>();
            ReceivingDetail = new List<ReceivingDetails>();
            SerialDetails = new List<SerialDetails>();
            Items = new List<ReceivingDetails>();
            //for cancel btn
            CancelItems = new List<CancelDetails>();
            GenerateItems = new List<GenerateDetailsList>();
            GenerateSerials = new List<GenerateSerials>();
        }
        /// <summary>
        /// SelectList for the printer choice; it is null on a new model, so a view that binds it
        /// needs it assigned first, and PrinterId defaults to 0 until a value is chosen.
        /// </summary>
        public Microsoft.AspNetCore.Mvc.Rendering.SelectList PrinterList { get; set; }

        /// <summary>
        /// With ResourceType set, Name is a resource key: the label shown is the Localization entry
        /// named PrintTo, not the literal text.
        /// </summary>
        [Display(Name = "PrintTo", ResourceType = typeof(Resources.Localization))]
        public int PrinterId { get; set; }
        /// <summary>
        /// Holds a_receiving entities, while ReceivingOrderList holds the flat ReceivingList rows;
        /// the two are separate lists and nothing here keeps them in sync.
        /// </summary>
        public List<a_receiving> ReceivingList { get; set; }
        public List<ReceivingList> ReceivingOrderList { get; set; }
        /// <summary>
        /// Several properties share the name of their element type (GenerateList, ReprintList,
        /// ReceivedList, Details and more); C# allows this, and a qualified name such as
        /// Cyrivel.Data.Models.GenerateList makes clear when the type is meant inside this class.
        /// </summary>
        public List<GenerateList> GenerateList { get; set; }
        public List<CompleteOrderList> CompleteOrderList { get; set; }

        public List<ReceivingSerialList> ReceivingSerialList { get; set; }
        
        public List<GenerateDetailsList> GenerateDetailsList { get; set; }
        public List<ReprintList> ReprintList { get; set; }
        public List<ReceivedList> ReceivedList { get; set; }
        public List<ReceivingDetails> ReceivingDetail { get; set; }
        public List<Details> Details { get; set; }

        public List<GenerateDetailsList> GenerateItems { get; set; }

        public List<GenerateSerials> GenerateSerials { get; set; }
        public List<SerialDetails> SerialDetails { get; set; }

        public List<ReceivingDetails> Items { get; set; }
        public List<CancelDetails> CancelItems { get; set; }
        /// <summary>
        /// EditMode defaults to false, so a new model starts out of edit mode until the caller sets
        /// it.
        /// </summary>
        public bool EditMode { get; set; }
        #endregion

        /// <summary>
        /// Display without ResourceType uses the text as given, so this label and the Batch No
        /// label below are not localized, unlike their neighbours.
        /// </summary>
        [Display(Name = "Receiving ID")]
        public long ReceivingId { get; set; }
        /// <summary>
        /// Required takes its message from the Localization entry a_receiving_DocType_E1; a null,
        /// empty or whitespace-only DocType fails validation.
        /// </summary>
        [Display(Name = "a_receiving_DocType", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_receiving_DocType_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string DocType { get; set; }
        /// <summary>
        /// MaxLength(50) fails validation for a DocNo longer than 50 characters; null passes, since
        /// there is no Required here.
        /// </summary>
        [Display(Name = "a_receiving_ReceivingRefNo", ResourceType = typeof(Resources.Localization))]
        [MaxLength(50, ErrorMessageResourceName = "a_receiving_ReceivingRefNo_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string DocNo { get; set; }
        /// <summary>
        /// Same rule with a limit of 100: a 101-character Remark fails, while an empty or null one
        /// passes.
        /// </summary>
        [MaxLength(100, ErrorMessageResourceName = "a_receiving_Remark_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Remark { get; set; }

        /// <summary>
        /// itemMasterId and itemMasterCode, like ItemUomId and ItemUomCode, are independent;
        /// setting an id does not fill its code, so the caller assigns both.
        /// </summary>
        [Display(Name = "a_item_master_Code", ResourceType = typeof(Resources.Localization))]
        public int itemMasterId { get; set; }

        public string itemMasterCode { get; set; }

        /// <summary>
        /// N0 shows the value with group separators and no decimals, for example 12500 as 12,500
        /// under an en-US culture; ApplyFormatInEditMode shows the same formatted text in edit
        /// fields.
        /// </summary>
        [Display(Name = "Qty", ResourceType = typeof(Resources.Localization))]
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public int quantity { get; set; }

        /// <summary>
        /// itemSerialId and serialNo both use the a_item_serial_Serial key, so they show the same
        /// label.
        /// </summary>
        [Display(Name = "a_item_serial_Serial", ResourceType = typeof(Resources.Localization))]
        public int itemSerialId { get; set; }

        [Display(Name = "a_item_uom_Code", ResourceType = typeof(Resources.Localization))]
        public int ItemUomId { get; set; }
        public string ItemUomCode { get; set; }

        [Display(Name = "a_item_serial_Serial", ResourceType = typeof(Resources.Localization))]
        public string serialNo { get; set; }
        
        [Display(Name = "a_vendor_Code", ResourceType = typeof(Resources.Localization))]
        public int vendorID { get; set; }

        public String SupplierSerial { get; set; }

        /// <summary>
        /// UnitCost has no validation, and nothing here ties it to the three flags that follow; any
        /// hiding or locking based on them happens in the code that reads the model.
        /// </summary>
        public decimal UnitCost { get; set; }
        public bool EnableUnitCost { get; set; }
        public bool AllowViewCost { get; set; }
        public bool AllowCostEdit { get; set; }

        public int CompId { get; set; }
        public bool EnableUomConversion { get; set; }
        
        [Display(Name = "Batch No")]
        public string BatchNo { get; set; }

        // for Order Count Button
        public int ActiveOrderCount { get; set; }
        /// <summary>
        /// These counts are set by the caller and are not computed from the lists above, so they
        /// can differ from, say, GenerateList.Count.
        /// </summary>
        public int GenerateOrderCount { get; set; }
        public int ReceivingOrderCount { get; set; }

    }
    /// <summary>
    /// One row of the order list. status is free text, while isGenerate, isReceived, isCancelled
    /// and isClosed are separate bools that nothing here keeps consistent with it or with each
    /// other. The four ButtonHide flags default to false, so every button shows unless the caller
    /// sets them.
    /// </summary>
    public class ReceivingList
    {
        public long ReceivingId { get; set; }
        public string ReceivingRefNo { get; set; }
        public string DocType { get; set; }
        public string Remark { get; set; }
        public string vendorCode{ get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public string status { get; set; }
        public bool isGenerate { get; set; }
        public bool isReceived { get; set; }
        public bool isCancelled { get; set; }
        public bool isClosed { get; set; }
        public decimal GenerateQty { get; set; }
        public decimal ReceiveQty { get; set; }
        public bool EditButtonHide { get; set; }
        public bool ReprintButtonHide { get; set; }
        public bool CancelButtonHide { get; set; }
        public bool CloseButtonHide { get; set; }

    }
    /// <summary>
    /// isGenerated is a string here, not a bool like the is-flags of ReceivingList, so its meaning
    /// rests on the text the caller stores; GenerateButtonHide false leaves the button shown.
    /// </summary>
    public class GenerateList
    {
        public long ReceivingId { get; set; }
        public string ReceivingRefNo { get; set; }
        public string DocType { get; set; }
        public string Remark { get; set; }
        public string vendorCode { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
       
        /// <summary>
        /// With N0 a fractional total is displayed as a whole number, for example 2.4 shows as 2,
        /// so the view may not show the exact decimal kept in the model.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal totalQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal totalGenerateQty { get; set; }

        public string isGenerated { get; set; }
        public bool GenerateButtonHide { get; set; }
    }
    public class CompleteOrderList
    {
        public long ReceivingId { get; set; }
        public string ReceivingRefNo { get; set; }
        public string DocType { get; set; }
        public string Remark { get; set; }
        public string vendorCode { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public string status { get; set; }
    }
    /// <summary>
    /// ItemUomId is nullable, so a row can lack a unit id while UOMCode still holds text. Qty,
    /// ReceivedQty, GenerateQty, RemainingQty, PackageQty, LastPkg and TotalLabel are all stored
    /// values; none is computed from the others here.
    /// </summary>
    public class GenerateDetailsList
    {
        public long ReceivingDetailsID { get; set; }
        public int itemMasterId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public string UOMCode { get; set; }
        public string SKU { get; set; }
        public string ItemGroup { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal ReceivedQty { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal GenerateQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal RemainingQty { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal PackageQty { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal LastPkg { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal TotalLabel { get; set; }
        public string Remark { get; set; }
        public string BatchNo { get; set; }
    }

    /// <summary>
    /// One serial row, tied to its order by ReceivingId and ReceivingDetailId and to the item by
    /// itemMasterId. Quantity goes with UOM, while Base_UOM and Base_uom_Quantity hold a second
    /// unit and amount that nothing here converts between.
    /// </summary>
    public class GenerateSerials
    {
        public long ReceivingId { get; set; }
        public long ReceivingDetailId { get; set; }
        public string ReceivingRefNo { get; set; }
        public string Serial { get; set; }
        public int itemMasterId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public string ItemGroup { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public string Remark { get; set; }
        public string SupplierSerial { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Quantity { get; set; }
        /// <summary>
        /// The Reserved fields are nullable, so null means unset; SerialDetails uses the same names
        /// as strings and a non-nullable decimal, so copying across needs formatting and a null
        /// check.
        /// </summary>
        public Nullable<System.DateTime> ReservedDatetime2 { get; set; }
        public Nullable<System.DateTime> ReservedDatetime3 { get; set; }
        public Nullable<decimal> ReservedInt { get; set; }

        public string Base_UOM { get; set; }
        public decimal Base_uom_Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public string BatchNo { get; set; }
        public long ItemSerialId { get; set; }
    }
    /// <summary>
    /// checkedBox defaults to false, so no row starts selected; PrintedCount starts at 0 and
    /// nothing here increments it.
    /// </summary>
    public class ReprintList
    {
        public long ReceivingDetailsID { get; set; }
        public Nullable<int> itemMasterId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public string UOMCode { get; set; }
        public string SKU { get; set; }
        public long itemSerialId { get; set; }
        public bool checkedBox { get; set; }
        public string Serial { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        public int PrintedCount { get; set; }
        public decimal UnitCost { get; set; }
        public string BaseUom { get; set; }
        public decimal BaseQty { get; set; }
        public string BatchNo { get; set; }
    }
    /// <summary>
    /// ItemMasterId is nullable here, unlike the int itemMasterId of GenerateSerials, so a value
    /// copied from this row into that one needs a null check.
    /// </summary>
    public class ReceivingSerialList
    {
        public long itemSerialId { get; set; }
        public string Serial { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public string Description { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        public string Base_UOM { get; set; }
        public decimal Base_Qty { get; set; }
        public decimal UnitCost { get; set; }
        public string BatchNo { get; set; }
    }
    /// <summary>
    /// Same header fields as GenerateList plus totalReceivedQty; ReceivingButtonHide false leaves
    /// the button shown.
    /// </summary>
    public class ReceivedList
    {

        public long ReceivingId { get; set; }
        public string ReceivingRefNo { get; set; }
        public string DocType { get; set; }
        public string Remark { get; set; }
        public string vendorCode { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
       
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal totalQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal totalGenerateQty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal totalReceivedQty { get; set; }

        public bool ReceivingButtonHide { get; set; }
    }

    /// <summary>
    /// One order line. itemSerialId is int here while the same id is long in ReprintList and
    /// CancelDetails, so copying it in needs an explicit cast; above int.MaxValue (2,147,483,647)
    /// that cast throws OverflowException in a checked context and wraps otherwise.
    /// </summary>
    public class ReceivingDetails
    {
        public long ReceivingDetailId { get; set; }
        public int itemSerialId { get; set; }
        public string Serial { get; set; }

        public int itemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public decimal quantity { get; set; }
        public decimal unitcost { get; set; }

        public decimal Generatedquantity { get; set; }
        /// <summary>
        /// Generatedquantity and Receiveddquantity are stored beside quantity; nothing here derives
        /// one from another or compares them.
        /// </summary>
        public decimal Receiveddquantity { get; set; }

        public Nullable<int> ItemUomId { get; set; }
        public string UOMCode { get; set; }

        public int numberQueue { get; set; }

        public string BatchNo { get; set; }

        public string PartNo { get; set; }
    }

    /// <summary>
    /// isReceived is a string here while ReceivingList has a bool of the same name, so values do
    /// not convert directly between the two.
    /// </summary>
    public class CancelDetails
    {
        public long ReceivingDetailId { get; set; }
        public long ReceivingSerialId { get; set; }
        public long itemSerialId { get; set; }
        public string Serial { get; set; }

        public Nullable<int> itemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal quantity { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Generatedquantity { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Receivedquantity { get; set; }
        public string isReceived { get; set; }
        public decimal UnitCost { get; set; }
        public string BaseUOM { get; set; }
        public decimal BaseQty { get; set; }

        public string BatchNo { get; set; }
    }
    /// <summary>
    /// ReceivedDate is text, not a DateTime, so it is shown as given and needs parsing before it
    /// can be sorted or compared as a date; enableviewcost is carried per row.
    /// </summary>
    public class Details
    {
        public long ReceivingDetailsID { get; set; }
        public int itemMasterID { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOMCode { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}",ApplyFormatInEditMode =true)]
        public decimal OrderedQuantity { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal GeneratedQuantity { get; set; }
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal ReceivedQuantity { get; set; }
        
        public string ReceivedDate { get; set; }
        public bool isCancelled { get; set; }
        public decimal unitcost { get; set; }
        public bool enableviewcost { get; set; }

        public string BatchNo { get; set; }
    }
    /// <summary>
    /// Cancellable, isreceived and isqc are strings rather than bools, so their meaning rests on
    /// the text the caller puts in; CreatedDate and both ReservedDatetime fields are strings too.
    /// </summary>
    public class SerialDetails
    {
        public string Cancellable { get; set; }
        public long SerialId { get; set; }
        public string Serial { get; set; }
        public string BatchNo { get; set; }
        public string BinCode { get; set; }
        public string UOMCode { get; set; }
        
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
        public string CreatedDate { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
        public string isreceived { get; set; }
        public string isqc { get; set; }

        public String Supplierserial { get; set; }
        public decimal unitcost { get; set; }
        public string BaseUom { get; set; }
        public decimal BaseQty { get; set; }
        public string Remark { get; set; }
        public string ReservedDatetime2 { get; set; }
        public string ReservedDatetime3 { get; set; }
        public decimal ReservedInt { get; set; }
    }

    /// <summary>
    /// Each header value sits next to a bool of the same name plus _Edited, and all flags start
    /// false, so a new instance reports nothing edited until the caller sets them. One flag,
    /// Vendor_Edited, covers both VendorId and Vendor.
    /// </summary>
    public class ReceivingJson
    {
        /// <summary>
        /// Only the detail list needs setting here; the bools already default to false and the
        /// strings to null.
        /// </summary>
        public ReceivingJson()
        {
            ReceivingDetail = new List<ReceivingDetailJson>();
        }
        public string RefNo { get; set; }
        public bool RefNo_Edited { get; set; }
        public string DocType { get; set; }
        public bool DocType_Edited { get; set; }
        public Int32 VendorId { get; set; }
        public string Vendor { get; set; }
        public bool Vendor_Edited { get; set; }
        public string Remark { get; set; }
        public bool Remark_Edited { get; set; }
        public List<ReceivingDetailJson> ReceivingDetail { get; set; }
    }
    public class ReceivingDetailJson
    {
        /// <summary>
        /// Both flags are set false, which is also the bool default, so a new line counts as
        /// neither deleted nor edited.
        /// </summary>
        public ReceivingDetailJson()
        {
            LineDeleted = false;
            AnyEdited = false;
        }
        public bool LineDeleted { get; set; }
        /// <summary>
        /// AnyEdited is not computed from the per-field _Edited flags, so a caller that sets a
        /// field flag must set it too.
        /// </summary>
        public bool AnyEdited { get; set; }
        public Int32 ItemMasterId { get; set; }
        public string Code { get; set; }
        public bool Code_Edited { get; set; }
        public string Description { get; set; }
        public bool Description_Edited { get; set; }
        public Int32? ItemUomId { get; set; }
        public string ItemUOM { get; set; }
        public bool ItemUOM_Edited { get; set; }
        public string BatchNo { get; set; }
        public bool BatchNo_Edited { get; set; }
        public decimal OrderQty { get; set; }
        public bool OrderQty_Edited { get; set; }
        public decimal GeneratedQty { get; set; }
        public bool GeneratedQty_Edited { get; set; }
        public decimal ReceivedQty { get; set; }
        public bool ReceivedQty_Edited { get; set; }
        public string CreatedDate { get; set; }
        public bool CreatedDate_Edited { get; set; }
    }
    public class ReprintSerial
    {
        public long SerialId { get; set; }
        public string Serial { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDesc { get; set; }
    }
    /// <summary>
    /// Pairs one serial with a vendor serial as two plain strings; nothing here checks either for
    /// null or duplicates.
    /// </summary>
    public class VendorSerialsPair
    {
        public string Serial { get; set; }
        public string VendorSerial { get; set; }
    }
}
