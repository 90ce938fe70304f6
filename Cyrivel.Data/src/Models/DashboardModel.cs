/*
 * Carries figures for dashboard screens without computing any of them; every value is set by the
 * code that builds these objects. DashboardModel holds plain counts per period and string series,
 * and DashboardItem is a single dated count. RFIDDashBoard gathers for one view the receiving,
 * putaway, picking and issuance rows, their KPI lists, replenishment, map and notification data,
 * with summary numbers beside each stage. The remaining classes are the row and KPI shapes those
 * lists hold, plus a keyed KPI container and a top-five pair of lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// Sixteen integer counts: four measures, RM order, RM consume, FG order and FG delivery, each
    /// for day, week, month and year.
    /// </summary>
    public class DashboardModel
    {
        public int TotalRMOrderDay { get; set; }
        public int TotalRMConsumeDay { get; set; }
        public int TotalFGOrderDay { get; set; }
        public int TotalFGDeliveryDay { get; set; }

        public int TotalRMOrderWeek { get; set; }
        public int TotalRMConsumeWeek { get; set; }
        public int TotalFGOrderWeek { get; set; }
        public int TotalFGDeliveryWeek { get; set; }

        public int TotalRMOrderMonth { get; set; }
        public int TotalRMConsumeMonth { get; set; }
        public int TotalFGOrderMonth { get; set; }
        public int TotalFGDeliveryMonth { get; set; }

        public int TotalRMOrderYear { get; set; }
        public int TotalRMConsumeYear { get; set; }
        public int TotalFGOrderYear { get; set; }
        public int TotalFGDeliveryYear { get; set; }

        /// <summary>
        /// The series arrive as single strings, not lists, so whatever builds them fixes their
        /// format; only week and month have series, while day and year are counts alone.
        /// </summary>
        public string RMOrderWeekStrArry { get; set; }
        public string RMOrderMonthStrArry { get; set; }
        public string RMConsumeWeekStrArry { get; set; }
        public string RMConsumeMonthStrArry { get; set; }
        public string FGOrderWeekStrArry { get; set; }
        public string FGOrderMonthStrArry { get; set; }
        public string FGDeliveryWeekStrArry { get; set; }
        public string FGDeliveryMonthStrArry { get; set; }

    }

    /// <summary>
    /// One count for one date, tagged with a DashItemType and a DateType value.
    /// </summary>
    public class DashboardItem
    {
        public DashItemType Type { get; set; }
        public DateTime Date { get; set; }
        public DateType DateTyp { get; set; }
        public int Count { get; set; }
    }

    public class RFIDDashBoard
    {
        /// <summary>
        /// The constructor creates every list property, 25 in all, so a view can loop over any of
        /// them on a fresh object; numeric fields start at zero and LayoutId at null.
        /// </summary>
        public RFIDDashBoard()
        {
            SKUSummaryList = new List<SKUSummaryDetails>();
            OrderFulfilmentList = new List<OrderFulfilment>();
            OrderFulfilmentDetailList = new List<OrderFulfilmentDetail>();
            ReceivingList = new List<ReceivingDashboard>();
            ReceivingDetailList = new List<ReceivingDashboard>();
            ReceivingSerialList = new List<ReceivingDashboard>();
            ReceivingKPIList = new List<ReceivingKPI>();
            PutawayList = new List<PutawayDashboard>();
            PutawayDetailList = new List<PutawayDashboard>();
            PutawaySerialList = new List<PutawayDashboard>();
            PutawayKPIList = new List<PutawayKPI>();
            PickingList = new List<PickingDashboard>();
            PickingDetailList = new List<PickingDashboard>();
            PickingSerialList = new List<PickingDashboard>();
            PickingKPIList = new List<PickingKPI>();
            IssuanceList = new List<IssuanceDashboard>();
            IssuanceDetailList = new List<IssuanceDashboard>();
            IssuanceSerialList = new List<IssuanceDashboard>();
            IssuanceKPIList = new List<IssuanceKPI>();
            ReplenishmentList = new List<ReplenishmentAlert>();
            ReplenishmentDetailsList = new List<ReplenishmentDetails>();
            SKUIssuanceList = new List<SKUIssuance>();
            SKUReceivingList = new List<SKUReceiving>();
            NotificationMessage = new List<NotificationMessage>();
            MapLocation = new List<MapLocation>();
        }

        public List<SKUSummaryDetails> SKUSummaryList { get; set; }
        public List<OrderFulfilment> OrderFulfilmentList { get; set; }
        public List<OrderFulfilmentDetail> OrderFulfilmentDetailList { get; set; }
        public string LayoutId { get; set; }
        public bool EnableGenerate { get; set; }
        /// <summary>
        /// The three receiving lists share the ReceivingDashboard row type, which carries
        /// receiving, line and serial columns together.
        /// </summary>
        public List<ReceivingDashboard> ReceivingList { get; set; }
        public List<ReceivingDashboard> ReceivingDetailList { get; set; }
        public List<ReceivingDashboard> ReceivingSerialList { get; set; }
        /// <summary>
        /// Totals, pending counts and KPI figures are integers while the time-limit figures are
        /// decimals; putaway, picking and issuance repeat this pattern, with the stage name
        /// prefixed on their time-limit fields.
        /// </summary>
        public int TotalOffloaded { get; set; }
        public int PendingReceiving { get; set; }
        public int ReceivingKPI { get; set; }
        public decimal OutOfTimeLimit { get; set; }
        public decimal WithinTimeLimit { get; set; }
        public int TotalReceived { get; set; }

        public List<ReceivingKPI> ReceivingKPIList { get; set; }
        public List<PutawayDashboard> PutawayList { get; set; }
        public List<PutawayDashboard> PutawayDetailList { get; set; }
        public List<PutawayDashboard> PutawaySerialList { get; set; }
        public int PendingPutaway { get; set; }
        public int PutawayKPI { get; set; }
        public decimal PutawayOutOfTimeLimit { get; set; }
        public decimal PutawayWithinTimeLimit { get; set; }
        public List<PutawayKPI> PutawayKPIList { get; set; }
        public List<PickingDashboard> PickingList { get; set; }
        public List<PickingDashboard> PickingDetailList { get; set; }
        public List<PickingDashboard> PickingSerialList { get; set; }
        public int TotalShipment { get; set; }
        public int PendingPicking { get; set; }
        public int PickingKPI { get; set; }
        public decimal PickingOutOfTimeLimit { get; set; }
        public decimal PickingWithinTimeLimit { get; set; }
        public int TotalPickedShipment { get; set; }

        public List<PickingKPI> PickingKPIList { get; set; }
        public List<IssuanceDashboard> IssuanceList { get; set; }
        public List<IssuanceDashboard> IssuanceDetailList { get; set; }
        public List<IssuanceDashboard> IssuanceSerialList { get; set; }
        public int PendingIssuance { get; set; }
        public int IssuanceKPI { get; set; }
        public decimal IssuanceOutOfTimeLimit { get; set; }
        public decimal IssuanceWithinTimeLimit { get; set; }
        public List<IssuanceKPI> IssuanceKPIList { get; set; }
        public List<ReplenishmentAlert> ReplenishmentList { get; set; }
        public List<ReplenishmentDetails> ReplenishmentDetailsList { get; set; }
        public List<SKUIssuance> SKUIssuanceList { get; set; }
        public List<SKUReceiving> SKUReceivingList { get; set; }
        public List<NotificationMessage> NotificationMessage { get; set; }
        public int Count { get; set; }
        public List<MapLocation> MapLocation { get; set; }
        /// <summary>
        /// The map centre is held as double coordinates while mapzoom is decimal.
        /// </summary>
        public double centerlongitude { get; set; }
        public double centerlatitude { get; set; }
        public decimal mapzoom { get; set; }
        public int WarehouseId { get; set; }
    }

    /// <summary>
    /// Quantities are decimals, so fractional amounts fit; timestamps and users are strings, so
    /// they arrive already formatted and no date formatting applies here.
    /// </summary>
    public class ReceivingDashboard
    {

        public long ReceivingId { get; set; }
        public long ReceivingDetailId { get; set; }
        public string ReceivingNumber { get; set; }
        public string Remark { get; set; }
        public int LineNo { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal GeneratedQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public string serial { get; set; }
        public decimal SerialQuantity { get; set; }
        public string Vendor { get; set; }
        public string UOM { get; set; }
        public string CreatedTimestamp { get; set; }
        public string CreatedUser { get; set; }
        public string GeneratedTimestamp { get; set; }
        public string GeneratedUser { get; set; }
        public string ReceivedTimestamp { get; set; }
        public string ReceivedUser { get; set; }
    }

    /// <summary>
    /// KPI rows carry just an ID and its document number; PutawayKPI has the same shape but stays a
    /// separate type.
    /// </summary>
    public class ReceivingKPI
    {
        public long ReceivingId { get; set; }
        public string ReceivingNumber { get; set; }
    }

    /// <summary>
    /// Putaway rows mirror receiving rows, with putaway quantity, timestamp and user in place of
    /// the generated ones.
    /// </summary>
    public class PutawayDashboard
    {
        public long ReceivingId { get; set; }
        public long ReceivingDetailId { get; set; }
        public string ReceivingNumber { get; set; }
        public string Remark { get; set; }
        public int LineNo { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal PutawayQuantity { get; set; }
        public string serial { get; set; }
        public decimal SerialQuantity { get; set; }
        public string Vendor { get; set; }
        public string UOM { get; set; }
        public string CreatedTimestamp { get; set; }
        public string CreatedUser { get; set; }
        public string ReceivedTimestamp { get; set; }
        public string ReceivedUser { get; set; }
        public string PutawayTimestamp { get; set; }
        public string PutawayUser { get; set; }
    }

    public class PutawayKPI
    {
        public long ReceivingId { get; set; }
        public string ReceivingNumber { get; set; }
    }

    /// <summary>
    /// Picking rows carry header, detail and serial IDs alongside both the ordered Quantity and
    /// PickedQuantity; IsTransfer is text, not a bool.
    /// </summary>
    public class PickingDashboard
    {
        public long PickingId { get; set; }
        public long PickingDetailId { get; set; }
        public long PickingSerialId { get; set; }
        public string ReservationNumber { get; set; }
        public string PickingOrderNumber { get; set; }
        public string Customer { get; set; }
        public string Remark { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public decimal Quantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public string Serial { get; set; }
        public decimal SerialQty { get; set; }
        public string IsTransfer { get; set; }
        public string Destination { get; set; }
        public string CreatedTimestamp { get; set; }
        public string CreatedUser { get; set; }
        public string PickedTimestamp { get; set; }
        public string PickedUser { get; set; }
        public string IssuedTimestamp { get; set; }
        public string IssuedUser { get; set; }
    }

    public class PickingKPI
    {
        public long PickingId { get; set; }
        public string PickingOrderNumber { get; set;}
    }

    /// <summary>
    /// Issuance rows follow the picking shape but key on delivery IDs and carry a single Quantity.
    /// </summary>
    public class IssuanceDashboard
    {
        public long DeliveryId { get; set; }
        public long DeliveryDetailId { get; set; }
        public long DeliverySerialId { get; set; }
        public string DeliveryOrderNumber { get; set; }
        public string ReservationNumber { get; set; }
        public string PickingNumber { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public decimal Quantity { get; set; }
        public string Serial { get; set; }
        public string Customer { get; set; }
        public string IsTransfer { get; set; }
        public string Destination { get; set; }
        public string CreatedTimestamp { get; set; }
        public string CreatedUser { get; set; }
        public string IssuedTimestamp { get; set; }
        public string IssuedUser { get; set; }
    }

    public class IssuanceKPI
    {
        public long DeliveryId { get; set; }
        public string DeliveryOrderNumber { get; set; }
    }

    /// <summary>
    /// MinQuantity is nullable while StockBalance is not, so an item can have a balance with no
    /// minimum set; StockLevelColor is plain text.
    /// </summary>
    public class ReplenishmentAlert
    {
        public int ItemMasterId { get; set; }
        public int No { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public decimal? MinQuantity { get; set; }
        public decimal StockBalance { get; set; }
        public string StockLevelColor { get; set; }
    }

    /// <summary>
    /// Each row places a serial and batch quantity at a warehouse, zone and bin code.
    /// </summary>
    public class ReplenishmentDetails
    {
        public int No { get; set; }
        public string Serial { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Batch { get; set; }
        public decimal Qty { get; set; }
        public string WarehouseCode { get; set; }
        public string ZoneCode { get; set; }
        public string BinCode { get; set; }
        public string ReceivedTimeStamp { get; set; }
    }

    /// <summary>
    /// Maps a text key to a set of quantities and starts empty; Add throws on a repeated key, while
    /// the indexer replaces the existing entry.
    /// </summary>
    public class KPIData
    {
        public KPIData()
        {
            KPIDetails = new Dictionary<string, KPIDetails>();
        }
        public Dictionary<string, KPIDetails> KPIDetails { get; set; }
    }

    /// <summary>
    /// Completed, pending and overdue amounts are decimals, so they can hold fractional quantities.
    /// </summary>
    public class KPIDetails
    {
        public decimal CompletedOrdersQty { get; set; }
        public decimal PendingOrdersQty { get; set; }
        public decimal OverdueOrdersQty { get; set; }
    }

    /// <summary>
    /// Counts are ints while StartTime and ElapsedTime are text, so any time arithmetic happens
    /// before values reach this type.
    /// </summary>
    public class RennotraStockCountKPI
    {
        public string StockCountType { get; set; }
        public int TotalAsset { get; set; }
        public int TotalValidCount { get; set; }
        public int TotalInValidCount { get; set; }
        public int Discrepancy { get; set; }
        public string StartTime { get; set; }
        public string ElapsedTime { get; set; }
    }

    public class RetailTop5
    {
        /// <summary>
        /// Both lists start empty; values and labels sit in separate lists, and nothing in the type
        /// pairs them by index or keeps their lengths equal.
        /// </summary>
        public RetailTop5()
        {
            Top5Datas = new List<long>();
            Top5Labels = new List<string>();
        }
        public List<long> Top5Datas { get; set; }
        public List<string> Top5Labels { get; set; }
    }
}
