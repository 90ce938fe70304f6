using Cyrivel.Data.Model;
using System.Collections.Generic;

namespace Cyrivel.Core.V2.Models
{
    public class SummaryModel
    {
        /// <summary>
        /// Bin is the full a_bin entity; SummaryModelSimple carries only the bin fields it needs in
        /// BinDetailSimple.
        /// </summary>
        public a_bin Bin { get; set; }
        /// <summary>
        /// Item and UOM ids are nullable here but plain int in SummaryModelSimple, so copying needs
        /// a rule for null.
        /// </summary>
        public int? ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public decimal TotalQty { get; set; }
        public string Batch { get; set; }

        /// <summary>The bin's id, read from Bin (the id set, or 0, when no bin is set).</summary>
        public int BinId { get { return Bin != null ? Bin.BinId : _binId; } set { _binId = value; } }
        private int _binId;
        /// <summary>The quantity of the row: the same value as TotalQty.</summary>
        public decimal Qty { get { return TotalQty; } set { TotalQty = value; } }
        /// <summary>Item code and unit of measure, for summaries listed by item.</summary>
        public string ItemCode { get; set; }
        public string UOM { get; set; }
        /// <summary>The stock status of the row (Available, Blocked, Booking, Booked).</summary>
        public string Status { get; set; }
        /// <summary>
        /// The V1 receiving history reads one row per serial: the serial and its pallet, the
        /// receiving order and line it came in on, and its stock by zone (bins and pallets).
        /// </summary>
        public long ItemSerialId { get; set; }
        public string PalletNo { get; set; }
        public long ReceivingId { get; set; }
        public string ReceivingNo { get; set; }
        public long ReceivingDetailId { get; set; }
        public List<JsonDataClass.Request.ZoneProjection> Summary_Zone { get; set; }
        /// <summary>
        /// The partial delivery-order posting notes with the row the received serial's item code
        /// (ItemCode), warehouse, zone, kind of movement, unit price, batch (Batch) and lot, the
        /// posting's number and the company.
        /// </summary>
        public string ItemMasterCode { get { return ItemCode; } set { ItemCode = value; } }
        public int WarehouseId { get; set; }
        public a_zone Zone { get; set; }
        public int ZoneId { get; set; }
        public JsonDataClass.TransactionType TransactionType { get; set; }
        public decimal UnitPrice { get; set; }
        public string BatchNo { get { return Batch; } set { Batch = value; } }
        public string LotNo { get; set; }
        public string TransactionId { get; set; }
        public int CompanyId { get; set; }
    }

    /// <summary>
    /// All four summary levels start as empty lists, so a level with no rows is empty rather than
    /// null.
    /// </summary>
    public class SummariesCollectionModel
    {
        public SummariesCollectionModel()
        {
            WarehouseSummary = new List<a_warehouse_summary>();
            ZoneSummary = new List<a_zone_summary>();
            BinSummary = new List<a_bin_summary>();
            ItemMasterSummary = new List<a_item_master_summary>();
        }

        public List<a_warehouse_summary> WarehouseSummary { get; set; }
        public List<a_zone_summary> ZoneSummary { get; set; }
        public List<a_bin_summary> BinSummary { get; set; }
        public List<a_item_master_summary> ItemMasterSummary { get; set; }
    }

    public class SummaryModelSimple
    {
        public BinDetailSimple BinDetail { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public string Batch { get; set; }
        public decimal TotalQty { get; set; }
        /// <summary>
        /// The putaway receiving fills the row under these names: Qty is the same value as
        /// TotalQty; Value and Amt the summed unit cost; ContainUomIds the units grouped in;
        /// PieceQty the quantity in base units.
        /// </summary>
        public decimal Qty { get { return TotalQty; } set { TotalQty = value; } }
        public decimal Value { get; set; }
        public decimal Amt { get; set; }
        public List<int> ContainUomIds { get; set; }
        public decimal PieceQty { get; set; }
        /// <summary>
        /// The Dorvanix picking pairing marks item-level rows by their serial count: 1 where each
        /// serial counts as one piece, 0 where it does not (ECOM).
        /// </summary>
        public decimal SerialQty { get; set; }
    }

    public class PatchSummaryModel
    {
        public PatchSummaryModel()
        {
            Details = new List<SummaryModelSimple>();
        }
        public List<SummaryModelSimple> Details { get; set; }
        /// <summary>
        /// BatchSize is not set by the constructor and so defaults to 0 until a caller sets it.
        /// </summary>
        public int BatchSize { get; set; }
    }

    public class BinDetailSimple
    {
        public int BinId { get; set; }
        public string BinCode { get; set; }
        public int ZoneId { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseCode { get; set; }
        public string Batch { get; set; }
        public decimal Qty { get; set; }
    }

    public class InventorySummary
    {
        public InventorySummary()
        {
            ItemMasterSummaryList = new List<a_item_master_summary>();
            WarehouseSummaryList = new List<a_warehouse_summary>();
            ZoneSummaryList = new List<a_zone_summary>();
            BinSummaryList = new List<a_bin_summary>();
        }

        public List<a_item_master_summary> ItemMasterSummaryList { get; set; }
        public List<a_warehouse_summary> WarehouseSummaryList { get; set; }
        public List<a_zone_summary> ZoneSummaryList { get; set; }
        public List<a_bin_summary> BinSummaryList { get; set; }
    }

    public class TransactionModel
    {
        /// <summary>
        /// A new transaction counts as an inventory transaction by default; every serial or entry
        /// flag starts false, so a caller sets the one flag that fits.
        /// </summary>
        public TransactionModel()
        {
            IsInventoryTransaction = true;
            IsReceivingSerial = false;
            IsPickingSerial = false;
            IsPackingSerial = false;
            IsDeliveryOrderSerial = false;
            IsStockCountEntry = false;
            IsDisposalSerial = false;
            IsWriteOffSerial = false;
            IsDiscrepancySerial = false;
            IsQcOrderSerial = false;
            IsAdjustmentSerial = false;
            IsLoanSerial = false;
        }

        public long ItemSerialId { get; set; }
        public long? TransactionId { get; set; }
        /// <summary>
        /// Qty and Value are decimal, matching the summary totals they feed.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
        public int? ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public string Batch { get; set; }
        public int WarehouseId { get; set; }
        public JsonDataClass.TransactionType TransactionType { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Origin and destination ids are nullable, so a movement may carry only one side; each id
        /// has its matching code field next to it.
        /// </summary>
        public int? OriginWarehouse { get; set; }
        public string OriginWarehouseCode { get; set; }
        public int? DestinationWarehouse { get; set; }
        public string DestinationWarehouseCode { get; set; }
        public int? OriginZone { get; set; }
        public string OriginZoneCode { get; set; }
        public int? DestinationZone { get; set; }
        public string DestinationZoneCode { get; set; }
        public int? OriginBin { get; set; }
        public string OriginBinCode { get; set; }
        public int? DestinationBin { get; set; }
        public string DestinationBinCode { get; set; }
        /// <summary>
        /// Timestamp is a non-nullable DateTime and is DateTime.MinValue unless set.
        /// </summary>
        public System.DateTime Timestamp { get; set; }

        public bool IsInventoryTransaction { get; set; }
        public bool IsReceivingSerial { get; set; }
        public bool IsPickingSerial { get; set; }
        public bool IsPackingSerial { get; set; }
        public bool IsDeliveryOrderSerial { get; set; }
        public bool IsStockCountEntry { get; set; }
        public bool IsDisposalSerial { get; set; }
        public bool IsWriteOffSerial { get; set; }
        public bool IsDiscrepancySerial { get; set; }
        public bool IsQcOrderSerial { get; set; }
        public bool IsAdjustmentSerial { get; set; }
        public bool IsLoanSerial { get; set; }

        /// <summary>
        /// The mark-sold flow fills the row under these names: ReceivedQty is the row's Qty and
        /// TimeStampDate its Timestamp, so the transaction writers read what it set.
        /// </summary>
        public decimal ReceivedQty { get { return Qty; } set { Qty = value; } }
        public System.DateTime TimeStampDate { get { return Timestamp; } set { Timestamp = value; } }
        public decimal OrderQty { get; set; }
        public int InsertedBy { get; set; }
        public System.DateTime InsertedDate { get; set; }
        public string IpAddress { get; set; }
        public bool IsLoaded { get; set; }
        /// <summary>The unit of measure of the row, for converting its Qty to base units.</summary>
        public a_item_uom ItemUom { get; set; }
        /// <summary>The Valrito receiving notes the receiving detail and serial of the row.</summary>
        public long ReceivingDetailId { get; set; }
        public string Serial { get; set; }

        /// <summary>
        /// The Dorvanix picking pairing names the serial of a row by the role it plays in the
        /// movement (allocated, claimed in/out, issued in, received, missing, old, rolled back,
        /// package, EPC record, or the plain transaction serial). Whichever role is set, the row's
        /// ItemSerialId and Qty are that serial's (a Qty set after the role overrides it), which
        /// the transaction writers read.
        /// </summary>
        public a_item_serial AllocatedTransactionSerial { get { return _allocated; } set { _allocated = RoleSerial(value); } }
        public a_item_serial ClaimedInTransactionSerial { get { return _claimedIn; } set { _claimedIn = RoleSerial(value); } }
        public a_item_serial ClaimedOutTransactionSerial { get { return _claimedOut; } set { _claimedOut = RoleSerial(value); } }
        public a_item_serial EPCRecordTransactionSerial { get { return _epcRecord; } set { _epcRecord = RoleSerial(value); } }
        public a_item_serial IssuedInTransactionSerial { get { return _issuedIn; } set { _issuedIn = RoleSerial(value); } }
        public a_item_serial MissingTransactionSerial { get { return _missing; } set { _missing = RoleSerial(value); } }
        public a_item_serial OldTransactionSerial { get { return _old; } set { _old = RoleSerial(value); } }
        public a_item_serial RolledbackTransactionSerial { get { return _rolledback; } set { _rolledback = RoleSerial(value); } }
        public a_item_serial PackageSerial { get { return _package; } set { _package = RoleSerial(value); } }
        public a_item_serial ReceivedTransactionSerial { get { return _received; } set { _received = RoleSerial(value); } }
        public a_item_serial TransactionSerial { get { return _transaction; } set { _transaction = RoleSerial(value); } }

        private a_item_serial _allocated, _claimedIn, _claimedOut, _epcRecord, _issuedIn, _missing, _old, _rolledback, _package, _received, _transaction;

        private a_item_serial RoleSerial(a_item_serial serial)
        {
            if (serial != null)
            {
                ItemSerialId = serial.ItemSerialId;
                Qty = serial.Qty;
            }
            return serial;
        }

        /// <summary>
        /// The transaction log of a run is one TransactionModel carrying the run's Transactions,
        /// with the company, user and address they were made by: ClientIP is IpAddress, CreatedBy
        /// InsertedBy and CreatedDate InsertedDate under the log's names. Invoice marks a log made
        /// for an invoice.
        /// </summary>
        public string ClientIP { get { return IpAddress; } set { IpAddress = value; } }
        public int CompanyId { get; set; }
        public int CreatedBy { get { return InsertedBy; } set { InsertedBy = value; } }
        public System.DateTime CreatedDate { get { return InsertedDate; } set { InsertedDate = value; } }
        public string Username { get; set; }
        public List<TransactionModel> Transactions { get; set; }
        public bool Invoice { get; set; }
    }
}
