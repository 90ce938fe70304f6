/*
 * Plain data carriers with no behaviour: an inventory row located by company, warehouse, zone, bin
 * and batch with its quantities and value, a pending order line, and an order number paired with a
 * serial.
 */
namespace Cyrivel.Core.V2.Models
{
    internal class InventorySummaryModel
    {
        public decimal TotalQty { get; set; }
        public decimal TotalValue { get; set; }
        public decimal Qty { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public string Batch { get; set; }
        public int BinId { get; set; }
        public int ZoneId { get; set; }
        public int WarehouseId { get; set; }
        public int CompanyId { get; set; }
    }

    internal class OrderDetail
    {
        /// <summary>
        /// Ids here are ulong while InventorySummaryModel uses int, so copying ItemMasterId or
        /// ItemUomId between the two needs an explicit cast.
        /// </summary>
        public ulong OrderId { get; set; }
        public ulong OrderDetailId { get; set; }
        public ulong ItemMasterId { get; set; }
        public ulong ItemUomId { get; set; }
        public int PendingQty { get; set; }
    }

    public class GenerateReceivingLoggingModel
    {
        public string OrderNo { get; set; }
        public string Serial { get; set; }
    }

    internal class NotificationModel
    {
    }
}
