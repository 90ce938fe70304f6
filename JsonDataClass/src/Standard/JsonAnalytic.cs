/*
 * Gathers inventory analytics into one object: movement quantities as decimals, stock measures
 * such as DaysOnHand and WeeksOnHand, four KpiDetail blocks, and lists of aging, transit,
 * replenishment and SKU rows. No nested object or list has an initializer, so any part left
 * unfilled stays null and readers must check it before dereferencing.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonAnalytic
    {
        public decimal AdjustedInQty { get; set; }
        public decimal AdjustedOutQty { get; set; }
        public List<AgingItemSummaryDetail> AgingItemSummary { get; set; }
        public AverageInventoryDetail AverageInventory { get; set; }
        public BackorderDetail Backorder { get; set; }
        public decimal CostOfGoodsSoldInQty { get; set; }
        public decimal DaysOnHand { get; set; }
        public decimal DisposedQty { get; set; }
        public FulfillmentDetail Fulfillment { get; set; }
        /// <summary>
        /// One KpiDetail type serves all four process KPIs (receiving, putaway, picking, issuance),
        /// so each carries completed, overdue and pending order counts.
        /// </summary>
        public KpiDetail IssuanceKpi { get; set; }
        public decimal IssuedQty { get; set; }
        public LastStockCount LastStockCount { get; set; }
        public List<LeastPerformingSku> LeastPerformingSku { get; set; }
        public decimal MarkSoldQty { get; set; }
        public OrderCycleTimeDetail OrderCycleTime { get; set; }
        public decimal OrderQty { get; set; }
        public KpiDetail PickingKpi { get; set; }
        public KpiDetail PutawayKpi { get; set; }
        public decimal ReceivedQty { get; set; }
        public KpiDetail ReceivingKpi { get; set; }
        public List<ReplenishmentDetail> Replenishment { get; set; }
        public decimal SalesReturnQty { get; set; }
        public StockSummary StockSummary { get; set; }
        public List<TopSellingSku> TopSellingSku { get; set; }
        public decimal TransferedQty { get; set; }
        public List<TransitItemSummaryDetail> TransitItemSummary { get; set; }
        public WarehouseUtilizationDetail WarehouseUtilization { get; set; }
        public decimal WeeksOnHand { get; set; }
        public decimal WrittenOffQty { get; set; }
    }
}
