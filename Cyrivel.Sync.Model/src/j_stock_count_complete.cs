/*
 * Plain per-item result row linked to a stock count by StockCountId, holding system and counted
 * package and quantity figures for one Attempt and VirtualZone. Counted figures are nullable, so a
 * row can stay null on that side.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_complete
    {
        public j_stock_count_complete()
        {
        }

        public long StockCountCompleteId { get; set; }

        public long StockCountId { get; set; }

        public int? ItemMasterIdId { get; set; }
        public int? ItemUomId { get; set; }
        /// <summary>
        /// SystemPackage is non-nullable and reads 0 when unset, unlike the nullable SystemQty.
        /// </summary>
        public int SystemPackage { get; set; }

        public decimal? SystemQty { get; set; }

        public int? CountedPackage { get; set; }

        public decimal? CountedQty { get; set; }

        public string VirtualZone { get; set; }

        public int Attempt { get; set; }
    }
}
