/*
 * Plain row recording a BalanceQty for an item and unit within a stock count. It keeps both the
 * optional ids and the SKU and UOM text, plus an active flag and creation and deactivation audit
 * fields. The id and text forms are stored side by side with no check that they agree.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_vendor_balance
    {
        public long StockCountVendorBalanceId { get; set; }

        public long StockCountId { get; set; }

        public int? ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }

        public decimal BalanceQty { get; set; }
        public bool IsActive { get; set; }

        public int CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }

        public int? DeactivatedBy { get; set; }

        public DateTime? DeactivatedDate { get; set; }
    }
}
