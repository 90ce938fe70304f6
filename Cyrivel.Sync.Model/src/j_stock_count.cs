/*
 * Plain header record for a stock count: company and warehouse ids, Type, RefNo and description
 * text, flags, and audit pairs for creation, update and completion. The class holds no logic, so
 * IsCompleted, CompletedBy and CompletedDate are set independently and nothing here keeps them in
 * step.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count
    {
        public j_stock_count()
        {
        }

        public long StockCountId { get; set; }

        public int CompanyId { get; set; }
        public int WarehouseId { get; set; }

        public string Type { get; set; }

        public string RefNo { get; set; }
        public string Description { get; set; }

        public Boolean ScanPallet { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? CompletedBy { get; set; }
        public DateTime? CompletedDate { get; set; }

        public string VirtualZones { get; set; }

        /// <summary>
        /// TotalAttempt is an int that starts at 0 on a new instance and is only stored here.
        /// </summary>
        public int TotalAttempt { get; set; }

        public DateTime? StockCountDate { get; set; }

        public bool IsAdjusted { get; set; }
    }
}
