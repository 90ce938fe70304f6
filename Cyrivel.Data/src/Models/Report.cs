/*
 * Holds the data a report screen works with: filter choices in, a set of enable flags, and result
 * lists out. ReportModel gathers all of these in one object. Its constructor turns every enable
 * flag on and gives most result lists an empty list, so a report that fills only one list can
 * leave the others untouched. The smaller classes are row shapes for individual reports, many with
 * dates and flags already turned into strings. PrintingListing, PrintingItem and PrintingImage
 * split printable output into numbered pages of items and images.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// One instance serves many report kinds, so most members matter only to some reports. Type and
    /// the various report type strings are plain text, with no fixed set of values in this class.
    /// </summary>
    public class ReportModel
    {
        public string Type { get; set; }
        /// <summary>
        /// The id filters are non-nullable ints, so any left unset arrive as 0; how 0 is read
        /// depends on the code that runs the report.
        /// </summary>
        public int LocationId2 { get; set; }
        public int RegionId { get; set; }
        public int GroupId { get; set; }
        public int StockId { get; set; }
        public int ItemUomId { get; set; }
        public string Description { get; set; }
        public string SerialNo { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// From and To are non-nullable DateTime values, so unset ones hold DateTime.MinValue
        /// rather than null. The same holds for date and SingleDate.
        /// </summary>
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int VehicleId { get; set; }
        public int DeliveryOrderId { get; set; }
        public string RefNo { get; set; }
        public int ReservationId { get; set; }
        public string ReservationNo { get; set; }
        public int ContractId { get; set; }
        public string DisposalReason { get; set; }
        public int DisposalReasonId { get; set; }
        public int WriteOffReasonId { get; set; }
        public string TranType { get; set; }
        public string TranType2 { get; set; }
        /// <summary>
        /// IntegrationType is an array that the constructor does not create, so it stays null until
        /// assigned.
        /// </summary>
        public string[] IntegrationType { get; set; }
        public int Warehouse { get; set; }
        public int itemGroup { get; set; }
        public int SKUCategories { get; set; }


        public string KPIType { get; set; }
        public string DocType { get; set; }
        public string PickingDocType { get; set; }
        public string ReservationDocType { get; set; }

        public int EntityId { get; set; }
        public int DisposalId { get; set; }
        public string DisposalRef { get; set; }

        public int CustomerId { get; set; }
        public string Keyword { get; set; }

        public string ReceivingReportType { get; set; }
        public string PickingReportType { get; set; }
        public string ReservationReportType { get; set; }
        public string IssuanceReportType { get; set; }
        public string IventoryMovementTransactionReportType { get; set; }
        public string StockMovementReportType { get; set; }
        public string InventoryAgingReportType { get; set; }
        /// <summary>
        /// All enable flags start true in the constructor, so only the flags a caller sets to false
        /// end up off.
        /// </summary>
        public bool enableLocation { get; set; }
        public bool enableRegion { get; set; }
        public bool enableGroup { get; set; }
        public bool enableStock { get; set; }
        public bool enableDesc { get; set; }
        public bool enableSerial { get; set; }
        public bool enableUser { get; set; }
        public bool enableVehicle { get; set; }
        public bool enableReservationOrder { get; set; }
        public bool enableDeliveryOrder { get; set; }
        public bool enableContractRef { get; set; }
        public bool enableDamageReason { get; set; }
        public bool enableTransactionType { get; set; }
        public bool enableCustomerSKU{ get; set; }
        public string customerno { get; set; }
        public string disposalorderno { get; set; }
        public string customer { get; set; }
        public DateTime date { get; set; }
        public string DO { get; set; }
        public int TotalPage { get; set; }
        public string issueby { get; set; }
        /// <summary>
        /// Unlike most lists that follow, PrintingListing is not created by the constructor and
        /// stays null until a caller assigns it.
        /// </summary>
        public List<PrintingListing> PrintingListing { get; set; }
        public List<a_system_log> systemlog { get; set; }
        public List<a_write_off> WriteOffList { get; set; }
        public List<a_write_off_serial> writeoff { get; set; }
        public List<a_disposal> DisposalList { get; set; }
        public List<a_disposal_serial> disposal { get; set; }
        /// <summary>
        /// TransferList and IssuanceList share the type a_order, and transfer and issuance share
        /// a_order_detail. They are still separate lists, so filling one leaves the other empty.
        /// </summary>
        public List<a_order> TransferList { get; set; }
        public List<a_order_detail> transfer { get; set; }
        public List<a_order_detail> issuance { get; set; }
        public List<a_order> IssuanceList { get; set; }
        public List<TopSelling> sku_listing { get; set; }
        public List<a_receiving> ReceivingList { get; set; }
        public List<a_receiving_detail> receiving { get; set; }
        public List<KPIReceiving> kpiReceiving { get; set; }
        public List<KPIIssuance> kpiIssuance { get; set; }
        /// <summary>
        /// inventorytranssummary and InventoryTransactions both hold a_item_tran rows, in separate
        /// lists that the constructor creates independently.
        /// </summary>
        public List<a_item_tran> inventorytranssummary { get; set; }
        public List<a_item_tran_detail> inventorytransdetail { get; set; }
        public List<inventoryMovement> inventorymovement { get; set; }


        public List<ReportReceivingDetails> ReceivingDetails { get; set; }
        public List<ReportReceivingSerials> ReceivingSerials { get; set; }
        public List<ReportTransferDetails> TransferDetails { get; set; }
        public List<ReportTransferSerials> TransferSerials { get; set; }
        public List<ReportIssuanceDetails> IssuanceDetails { get; set; }
        public List<ReportIssuanceSerials> IssuanceSerials { get; set; }
        public List<WriteOffDetails> WriteOffDetails { get; set; }
        public List<InventorySummaryDetails> InventorySummaryDetails { get; set; }
        public List<DisposalDetails> DisposalDetails { get; set; }
        /// <summary>
        /// DownloadedImages keeps raw bytes, with no format recorded in this class.
        /// </summary>
        public List<byte[]> DownloadedImages { get; set; }
        public List<a_item_tran> InventoryTransactions { get; set; }
        public List<TransactionsDetails> TransactionsDetails { get; set; }
        /// <summary>
        /// CRList and VRList are two separate lists of the same a_misc type.
        /// </summary>
        public List<a_misc> CRList { get; set; }
        public List<a_misc> VRList { get; set; }
        public List<MiscDetails> MiscDetails { get; set; }
        public List<MiscSerials> MiscSerials { get; set; }
        public List<StockBalance> StockBalance { get; set; }
        public List<StockAdjustment> StockAdjustment { get; set; }
        public List<inventoryMovementSummary> InventoryMovementList { get; set; }
        /// <summary>
        /// The constructor does not create Periods, PeriodsName or PeriodNames, so all three start
        /// null. PeriodsName holds plain strings, while PeriodNames holds PeriodName objects.
        /// </summary>
        public List<Period> Periods { get; set; }
        public List<string> PeriodsName { get; set; }
        public List<PeriodName> PeriodNames { get; set; }
        public List<MarkSoldDetailedReport> MarkSoldDetailedReport { get; set; }


        /// <summary>
        /// SingleDate is a non-nullable date and ReportDate a string, so a date value and a text
        /// form travel with the model side by side.
        /// </summary>
        public DateTime SingleDate { get; set; }
        public string ReportDate { get; set; }
        public string AccountNo { get; set; }
        public string CustomerGroup { get; set; }
        public string CustomerName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string PostCode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PIC { get; set; }
        public string Phone { get; set; }
        public string SelectedFields { get; set; }
        /// <summary>
        /// AccountDetails pairs each label with its content through GeneralFormat. Like
        /// RentalDetails, it starts null because the constructor does not create it.
        /// </summary>
        public List<GeneralFormat> AccountDetails { get; set; }
        public List<RentalDetails> RentalDetails { get; set; }
        public string JsonFileName { get; set; }
        /// <summary>
        /// Sets every enable flag to true and creates an empty list for most list members. A list
        /// added to the class needs a line here as well if callers expect it to be non-null.
        /// </summary>
        public ReportModel()
        {
            enableLocation = true;
            enableRegion = true;
            enableGroup = true;
            enableStock = true;
            enableDesc = true;
            enableSerial = true;
            enableUser = true;
            enableVehicle = true;
            enableDeliveryOrder= true;
            enableReservationOrder = true;
            enableContractRef = true;
            enableDamageReason = true;
            enableTransactionType = true;
            enableCustomerSKU= true;

            // The lists are created one by one, and their order does not matter because none
            // depends on another.
            systemlog = new List<a_system_log>();
            writeoff = new List<a_write_off_serial>();
            WriteOffList = new List<a_write_off>();
            WriteOffDetails = new List<WriteOffDetails>();
            DisposalList = new List<a_disposal>();
            disposal = new List<a_disposal_serial>();
            DisposalDetails = new List<DisposalDetails>();
            ReceivingList= new List<a_receiving>();
            ReceivingDetails = new List<ReportReceivingDetails>();
            ReceivingSerials = new List<ReportReceivingSerials>();
            TransferList = new List<a_order>();
            TransferDetails = new List<ReportTransferDetails>();
            TransferSerials = new List<ReportTransferSerials>();
            IssuanceList = new List<a_order>();
            IssuanceDetails = new List<ReportIssuanceDetails>();
            IssuanceSerials = new List<ReportIssuanceSerials>();
            InventorySummaryDetails = new List<InventorySummaryDetails>();
            DownloadedImages = new List<byte[]>();
            transfer = new List<a_order_detail>();
            issuance = new List<a_order_detail>();
            sku_listing = new List<TopSelling>();
            receiving = new List<a_receiving_detail>();
            kpiReceiving = new List<KPIReceiving>();
            kpiIssuance = new List<KPIIssuance>();
            inventorytranssummary = new List<a_item_tran>();
            inventorytransdetail = new List<a_item_tran_detail>();
            inventorymovement = new List<inventoryMovement>();
            InventoryTransactions = new List<a_item_tran>();
            TransactionsDetails = new List<TransactionsDetails>();
            InventoryMovementList = new List<inventoryMovementSummary>();
            CRList = new List<a_misc>();
            VRList = new List<a_misc>();
            MiscDetails = new List<MiscDetails>();
            MiscSerials = new List<MiscSerials>();
            StockBalance = new List<StockBalance>();
            StockAdjustment = new List<StockAdjustment>();
            MarkSoldDetailedReport = new List<MarkSoldDetailedReport>();
        }
    }

    /// <summary>
    /// GeneralFormat is a label and content pair, both strings, so each account detail line is text
    /// only.
    /// </summary>
    public class GeneralFormat
    {
        public string Label { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// KPIReceiving keeps dates and hour and day totals as strings, so they arrive already
    /// formatted. Its three booleans are set independently, since nothing in this class ties
    /// KPIResult to ReceivingKPI or PutawayKPI.
    /// </summary>
    public class KPIReceiving
    {
        public string ReceivingOrder { get; set; }
        public string Warehouse { get; set; }
        public string CreatedDate { get; set; }
        public string ReceivingDate { get; set; }
        public string TotalReceivingKPIHour { get; set; }
        public string TotalReceivingKPIDay { get; set; }
        public string PutawayDate { get; set; }
        public string TotalPutawayKPIHour { get; set; }
        public string TotalPutawayKPIDays { get; set; }
        public string CreatedBy { get; set; }
        public string ReceivedBy { get; set; }
        public string PutawayBy { get; set; }
        public bool KPIResult { get; set; }
        public bool ReceivingKPI { get; set; }
        public bool PutawayKPI { get; set; }
    }

    /// <summary>
    /// inventoryMovementSummary groups movement rows under one ItemMasterId and Code. Its
    /// constructor creates MovementList, so an item with no movements holds an empty list.
    /// </summary>
    public class inventoryMovementSummary
    {
        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public List<inventoryMovement> MovementList { get; set; }

        public inventoryMovementSummary()
        {
            MovementList = new List<inventoryMovement>();
        }
    }
    /// <summary>
    /// inventoryMovement keeps quantities as decimals and TranTimestamp as a DateTime rather than
    /// text, unlike the string dates in the KPI and serial rows. Formatting is left to whatever
    /// displays it.
    /// </summary>
    public class inventoryMovement
    {
        public string TransactionId { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string TranType { get; set; }
        public decimal TotalQty { get; set; }
        public decimal Cumulative { get; set; }
        public string TranRefNo { get; set; }
        public string originBin { get; set; }
        public string destinationBin { get; set; }
        public DateTime TranTimestamp { get; set; }
        public string TransactedBy { get; set; }
        public string TransactionWarehouse { get; set; }
    }
    /// <summary>
    /// KPIIssuance mirrors KPIReceiving for the picking and issuance steps, with dates and totals
    /// as strings and three independent booleans.
    /// </summary>
    public class KPIIssuance
    {
        public string OrderRefNo { get; set; }
        public string PickingOrderRefNo { get; set; }
        public string Warehouse { get; set; }
        public string CreatedDate { get; set; }
        public string PickingDate { get; set; }
        public string TotalPickingKPIHour { get; set; }
        public string TotalPickingKPIDay { get; set; }
        public string IssuanceDate { get; set; }
        public string TotalIssuanceKPIHour { get; set; }
        public string TotalIssuanceKPIDays { get; set; }
        public string CreatedBy { get; set; }
        public string IssuanceBy { get; set; }
        public string PickedBy { get; set; }
        public bool KPIResult { get; set; }
        public bool PickingKPI { get; set; }
        public bool IssuanceKPI { get; set; }
    }

    /// <summary>
    /// StockId is a long while Qty is an int. EffectiveDate and TotalDays are strings, so no date
    /// arithmetic can be done on this row without parsing.
    /// </summary>
    public class RentalDetails
    {
        public long StockId { get; set; }
        public string StockCode { get; set; }
        public string EffectiveDate { get; set; }
        public string TranType { get; set; }
        public string TranSite { get; set; }
        public string Vehicle { get; set; }
        public string DONo { get; set; }
        public string Contract { get; set; }
        public int Qty { get; set; }
        public string TotalDays { get; set; }
    }

    /// <summary>
    /// WriteOffDetails mixes types. isCompleted and CompletedDate are strings, while IsCancelled
    /// and IsRejected are booleans. CreatedDate, ApprovedDate and RejectedDate are non-nullable, so
    /// a write-off never approved or rejected holds DateTime.MinValue there.
    /// </summary>
    public class WriteOffDetails
    {
        public int WriteOffSerialId { get; set; }
        public long ItemSerialId { get; set; }
        public string SerialNo { get; set; }
        public string WriteOffReason { get; set; }
        public int ItemMasterId { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string Remark { get; set; }
        public string isCompleted { get; set; }
        public string CompletedDate { get; set; }
        public string CompletedBy { get; set; }
        public string BatchNo { get; set; }
        public string RefNo { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime ApprovedDate { get; set; }
        public string RejectedBy { get; set; }
        public DateTime RejectedDate { get; set; }
        public string RejectedRemark { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        /// <summary>
        /// Qty is a decimal, so fractional quantities are allowed.
        /// </summary>
        public decimal Qty { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsRejected { get; set; }
        public string ItemGroup { get; set; }
    }

    /// <summary>
    /// DisposalDetails differs from DisposalDetail further down: this one carries serial and item
    /// ids, while that one carries dimension, colour and an int Qty.
    /// </summary>
    public class DisposalDetails
    {
        public int DisposalSerialId { get; set; }
        public long ItemSerialId { get; set; }
        public string SerialNo { get; set; }
        public string DisposalReason { get; set; }
        public string Remark { get; set; }
        public int ItemMasterId { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string isCompleted { get; set; }
        public string CompletedDate { get; set; }
        public string CompletedBy { get; set; }
        /// <summary>
        /// ImageExist only records yes or no; this class holds no image data.
        /// </summary>
        public bool ImageExist { get; set; }
        public string BatchNo { get; set; }
    }

    /// <summary>
    /// TotalPackages is nullable while TotalQty is not, so a row can lack a package count but
    /// always has a quantity, which is 0 if never set.
    /// </summary>
    public class InventorySummaryDetails
    {
        public string OriginWarehouse { get; set; }
        public string DestinationWarehouse { get; set; }
        public string OriginZone { get; set; }
        public string DestinationZone { get; set; }
        public string OriginBin { get; set; }
        public string DestinationBin { get; set; }
        public int? TotalPackages { get; set; }
        public decimal TotalQty { get; set; }
    }

    /// <summary>
    /// ReportTransferDetails and ReportIssuanceDetails have the same members but stay separate
    /// types, so a change to one is not reflected in the other.
    /// </summary>
    public class ReportTransferDetails
    {
        public long OrderDetailId { get; set; }
        public int LineNo { get; set; }
        public long ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string UOMCode { get; set; }
        /// <summary>
        /// Qty, PickedQty, IssuedDOQty and IssuedQty are separate decimals, and nothing here keeps
        /// them in any order relative to each other.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal IssuedDOQty { get; set; }
        public decimal IssuedQty { get; set; }
    }

    /// <summary>
    /// Every status and date in a serial row is a string, so IsPicked, IsIssuedDO and IsIssued
    /// carry whatever text the report builder puts in them rather than true or false.
    /// </summary>
    public class ReportTransferSerials
    {
        public string Serial { get; set; }
        public decimal Qty { get; set; }
        public string PickingRefNo { get; set; }
        public string DeliveryRefNo { get; set; }
        public string IsPicked { get; set; }
        public string PickedDate { get; set; }
        public string IsIssuedDO { get; set; }
        public string IssuedDODate { get; set; }
        public string IsIssued { get; set; }
        public string IssuedDate { get; set; }
    }

    public class ReportIssuanceDetails
    {
        public long OrderDetailId { get; set; }
        public int LineNo { get; set; }
        public long ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string UOMCode { get; set; }
        public decimal Qty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal IssuedDOQty { get; set; }
        public decimal IssuedQty { get; set; }
    }

    /// <summary>
    /// ReportIssuanceSerials has the same string-only layout as ReportTransferSerials.
    /// </summary>
    public class ReportIssuanceSerials
    {
        public string Serial { get; set; }
        public decimal Qty { get; set; }
        public string PickingRefNo { get; set; }
        public string DeliveryRefNo { get; set; }
        public string IsPicked { get; set; }
        public string PickedDate { get; set; }
        public string IsIssuedDO { get; set; }
        public string IssuedDODate { get; set; }
        public string IsIssued { get; set; }
        public string IssuedDate { get; set; }
    }

    /// <summary>
    /// ItemMasterId is a long and ItemUomId a nullable int, so a receiving line may have no unit of
    /// measure. CreatedDate is already a string.
    /// </summary>
    public class ReportReceivingDetails
    {
        public long ReceivingDetailId { get; set; }
        public int LineNo { get; set; }
        public string LineRef { get; set; }
        public long ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string UOMCode { get; set; }
        /// <summary>
        /// OrderQty, GeneratedQty, ReceivedQty and PutawayQty are tracked separately as decimals
        /// for each line.
        /// </summary>
        public decimal OrderQty { get; set; }
        public decimal GeneratedQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal PutawayQty { get; set; }
        public string CreatedDate { get; set; }
        public string BatchNo { get; set; }
    }

    /// <summary>
    /// Each receiving serial row carries its own SKUCode and Description, so it can be shown
    /// without looking up its parent detail line.
    /// </summary>
    public class ReportReceivingSerials
    {
        public string Serial { get; set; }
        public string BatchNo { get; set; }
        public string BinCode { get; set; }
        public string UOMCode { get; set; }
        public decimal Qty { get; set; }
        public string ReceivedDate { get; set; }
        public string PutawayDate { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string IsReceived { get; set; }
        public string IsPutaway { get; set; }
        public string Supplierserial { get; set; }
    }
    /// <summary>
    /// DeliveryLogFormat keeps DeliveryOrderId as an int but StockId as a long, and every date is
    /// already a string.
    /// </summary>
    public class DeliveryLogFormat
    {
        public int DeliveryOrderId { get; set; }
        public long StockId { get; set; }
        public string Entity { get; set; }
        public string ReservationNo { get; set; }
        public string DeliveryOrderNo { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
        public int TotalQty { get; set; }
        public string DeliveryDate { get; set; }
        public string FromSite { get; set; }
        public string ToSite { get; set; }
        public string PreCheckOutDate { get; set; }
        public string CheckOutDate { get; set; }
        public string CheckInDate { get; set; }

    }
    public class DisposalDetail
    {
        public string SerialNo { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
        public string Dimension { get; set; }
        public string Colour { get; set; }
        public int Qty { get; set; }
    }
    /// <summary>
    /// DeliveryDetail and QCDetail hold the same three strings but are separate types.
    /// </summary>
    public class DeliveryDetail
    {
        public string SerialNo { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
    }
    /// <summary>
    /// EnRouteDetail names its fields Size and Colour, while InventoryBalanceFormat spells the
    /// second one Color. Code reading these rows must use each class's own spelling.
    /// </summary>
    public class EnRouteDetail
    {
        public string SerialNo { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
        public string Size { get; set; }
        public string Colour { get; set; }
        public int Qty { get; set; }
    }
    public class QCDetail
    {
        public string SerialNo { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
    }
    /// <summary>
    /// TotalQty is an int here, unlike the decimal quantities in the receiving and order rows.
    /// </summary>
    public class InventoryBalanceFormat
    {
        public long StockId { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
        public string Size { get; set; }
        public string Color { get; set; }
        public int TotalQty { get; set; }
    }
    /// <summary>
    /// RegistrationDate and TransactionDate are strings, so their format is fixed by whatever fills
    /// the row.
    /// </summary>
    public class InventoryBalanceDetail
    {
        public string SerialNo { get; set; }
        public string StockCode { get; set; }
        public string Description { get; set; }
        public string Size { get; set; }
        public string Colour { get; set; }
        public string RegistrationDate { get; set; }
        public string Site { get; set; }
        public string TransactionDate { get; set; }
    }
    /// <summary>
    /// PrintingListing is one page numbered by PageNo. Its constructor creates both lists, so an
    /// empty page holds empty lists rather than null.
    /// </summary>
    public class PrintingListing
    {
        public PrintingListing()
        {
            PrintingItem = new List<PrintingItem>();
            PrintingImage = new List<PrintingImage>();
        }
        public int PageNo { get; set; }
        public List<PrintingItem> PrintingItem { get; set; }
        public List<PrintingImage> PrintingImage { get; set; }
    }
    public class PrintingItem
    {
        /// <summary>
        /// PrintSerial is created empty here, so an item with no serials to print still exposes a
        /// usable list.
        /// </summary>
        public PrintingItem()
        {
            PrintSerial = new List<string>();
        }
        /// <summary>
        /// SerialNo holds one serial as text while PrintSerial can hold several, so an item can
        /// carry both forms.
        /// </summary>
        public int ItemNo { get; set; }
        public string SerialNo { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string DamageReason { get; set; }
        public List<string> PrintSerial { get; set; }
    }
    /// <summary>
    /// PrintingImage wraps raw image bytes, with no format, size or order recorded.
    /// </summary>
    public class PrintingImage
    {
        public byte[] Image { get; set; }
    }
}
