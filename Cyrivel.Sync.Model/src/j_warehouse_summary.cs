/*
 * Plain total row for an item and unit in a warehouse: a decimal Count, three decimal Value
 * figures, an optional StockLevelPercentage, an active flag and timestamps. This class only holds
 * the figures and does not recompute them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_warehouse_summary
    {
        /// <summary>
        /// Empty constructor; the decimals start at 0 and StockLevelPercentage at null.
        /// </summary>
        public j_warehouse_summary()
        {
        }

        public int WarehouseSummaryId { get; set; }

        public int WarehouseId { get; set; }

        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public decimal Count { get; set; }
        public decimal? StockLevelPercentage { get; set; }
        public decimal Value { get; set; }

        public decimal Value2 { get; set; }

        public decimal Value3 { get; set; }

        public bool IsActive { get; set; }

        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }
}
