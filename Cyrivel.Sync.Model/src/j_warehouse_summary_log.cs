/*
 * Plain dated snapshot linked to a j_warehouse_summary by WarehouseSummaryId. It stores Count and
 * three Value figures alongside a matching set of BF-prefixed figures and a nullable BFFromDate,
 * with an active flag and timestamps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_warehouse_summary_log
    {
        public int WarehouseSummaryLogId { get; set; }

        public int WarehouseSummaryId { get; set; }

        public DateTime Date { get; set; }

        public decimal Count { get; set; }

        public decimal Value { get; set; }

        public decimal Value2 { get; set; }

        public decimal Value3 { get; set; }

        /// <summary>
        /// BFFromDate is nullable while the BF figures are non-nullable decimals, so a row with no
        /// BFFromDate still reads 0 for each of them.
        /// </summary>
        public DateTime? BFFromDate { get; set; }

        public decimal BFCount { get; set; }

        public decimal BFValue { get; set; }

        public decimal BFValue2 { get; set; }

        public decimal BFValue3 { get; set; }

        public bool IsActive { get; set; }

        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }
}
