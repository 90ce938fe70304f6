/*
 * Plain criteria row attached to a stock count by StockCountId: a Type string plus optional zone,
 * bin, item, group and subgroup ids, a transaction date range, an assigned user and a VirtualZone.
 * Every criterion apart from StockCountId can be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_parameter
    {
        public j_stock_count_parameter()
        {
        }

        public long StockCountParameterId { get; set; }

        public long StockCountId { get; set; }

        public string Type { get; set; }

        public int? ZoneID { get; set; }
        public int? BinId { get; set; }

        public int? ItemMasterId { get; set; }

        public int? ItemGroupId { get; set; }
        /// <summary>
        /// TranStart and TranEnd are set independently; the class imposes no ordering between them.
        /// </summary>
        public DateTime? TranStart { get; set; }

        public DateTime? TranEnd { get; set; }

        public int? AssignedUser { get; set; }

        public string VirtualZone { get; set; }
        public int? SubGroupId { get; set; }
        public int? SubGroup2Id { get; set; }
    }
}
