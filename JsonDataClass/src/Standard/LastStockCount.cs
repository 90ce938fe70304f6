using System;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Describes the latest stock count: its long id, reference, description, completion date,
    /// whole days since that check, and a decimal accuracy percentage.
    /// </summary>
    public class LastStockCount
    {
        public decimal AccuracyPercentage { get; set; }
        public DateTime ComplatedDate { get; set; }
        public int DaysSinceLastCheck { get; set; }
        public string Description { get; set; }
        public string RefNo { get; set; }
        public long StockCountId { get; set; }
    }
}
