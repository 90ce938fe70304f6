/*
 * Analytics thresholds: KPI hours for receiving, putaway, picking and issuance, order lead-time
 * hours, green and red replenishment percentages, and stock-aging threshold days.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticParameters
    {
        public decimal IssuanceKPIHours { get; set; }
        public decimal OrderLeadTimeHours { get; set; }
        public decimal PickingKPIHours { get; set; }
        public decimal PutawayKPIHours { get; set; }
        public decimal ReceivingKPIHours { get; set; }
        public decimal ReplenishmentGreenPercent { get; set; }
        public decimal ReplenishmentRedPercent { get; set; }
        public int StockAgingThresholdDays { get; set; }
    }
}
