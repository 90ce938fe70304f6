/*
 * Converts a batch of per-serial transaction models into item-level inventory transaction records,
 * with one header per item master and one detail row for every contributing model. GetItemTran
 * walks the input once. It merges models that share an item master into the same header by summing
 * their quantity and value, and routes each model's numeric transaction id into whichever
 * serial-id column its transaction type selects. Header-level fields come from the first model
 * seen for each item.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// TransactionId is the string id stamped on every header produced, and userId becomes
        /// TransactionBy. A null or empty customizedTranType falls back to the enum name of the
        /// first model's TransactionType for each item.
        /// </summary>
        public static List<a_item_tran> GetItemTran(string TransactionId, IEnumerable<TransactionModel> tranList, bool IsInventoryTransaction, int userId, string customizedTranType = "")
        {
            var itemTran = new List<a_item_tran>();
            // Empty input returns an empty list rather than null, so callers can iterate the
            // result directly.
            if (!tranList.Any()) return itemTran;

            foreach (var tran in tranList)
            {
                // Every header built here takes the same TransactionId parameter, so this lookup
                // in effect groups by ItemMasterId alone, searching linearly over the headers
                // built so far. Example: models for item 7 (qty 2, value 10), item 9 (qty 1, value
                // 5) and item 7 (qty 3, value 15) yield two headers, with item 7 ending at
                // TotalQty 5 and TotalValue 25 and holding two details.
                var existItem = itemTran.FirstOrDefault(s => s.TransactionId == TransactionId && s.ItemMasterId == tran.ItemMasterId);
                if (existItem != null)
                {
                    // Only the totals change on a merge. Warehouse, origin/destination, remark and
                    // TranType stay as set by the first model for this item.
                    existItem.TotalQty += tran.Qty;
                    existItem.TotalValue += tran.Value;
                    // At most one serial column is filled, picked by transaction type, and only
                    // when the model's TransactionId is above zero. For example, stock_discrepancy
                    // with id 42 sets DiscrepancySerialId to 42, while id 0, or a type in none of
                    // the lists, leaves every serial column null. This mapping is repeated in the
                    // new-header branch, so both must change together.
                    var itemDetail = new a_item_tran_detail
                    {
                        ItemSerialId = tran.ItemSerialId,
                        Qty = tran.Qty,
                        Value = tran.Value,
                        ReceivingSerialId = tran.TransactionType == TransactionType.purchase_from_vendor || tran.TransactionType == TransactionType.production_in || tran.TransactionType == TransactionType.warehouse_transfer_in || tran.TransactionType == TransactionType.consignment_out || tran.TransactionType == TransactionType.stock_purchase ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                        PickingSerialId = tran.TransactionType == TransactionType.sales_to_customer || tran.TransactionType == TransactionType.stock_sales ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                        PackingSerialId = tran.TransactionType == TransactionType.packing ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                        DeliveryOrderSerialId = tran.TransactionType == TransactionType.delivery || tran.TransactionType == TransactionType.purchase_delivery || tran.TransactionType == TransactionType.partial_delivery || tran.TransactionType == TransactionType.direct_delivery ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                        StockCountEntryId = tran.TransactionType == TransactionType.stock_take ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                        DiscrepancySerialId = tran.TransactionType == TransactionType.stock_discrepancy ? (tran.TransactionId > 0 ? (int?)tran.TransactionId : null) : null,
                        QcOrderSerialId = tran.TransactionType == TransactionType.qc_process ? (tran.TransactionId > 0 ? (int?)tran.TransactionId : null) : null,
                        AdjustmentSerialId = tran.TransactionType == TransactionType.opening_adjustment || tran.TransactionType == TransactionType.stock_adjustment_out || tran.TransactionType == TransactionType.stock_adjustment_in || tran.TransactionType == TransactionType.return_in || tran.TransactionType == TransactionType.warehouse_transfer_out || tran.TransactionType == TransactionType.return_out ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                        MiscSerialId = tran.TransactionType == TransactionType.auto_production ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                    };
                    // The detail keeps the per-model quantity and value, so the details of a
                    // header sum to its TotalQty and TotalValue.
                    existItem.a_item_tran_detail.Add(itemDetail);

                }
                else
                {
                    // A new header starts from the first model for an item. ItemMasterId.Value
                    // throws if that model has no item master, since a null id never matches an
                    // existing header and lands here. TransactionDate is read from DateTime.Now as
                    // each header is created, so headers from one call can differ slightly.
                    itemTran.Add(new a_item_tran
                    {
                        TransactionId = TransactionId,
                        TranType = string.IsNullOrEmpty(customizedTranType) ? tran.TransactionType.ToString() : customizedTranType,
                        IsInventoryTransaction = IsInventoryTransaction,
                        ItemMasterId = tran.ItemMasterId.Value,
                        TotalQty = tran.Qty,
                        TotalValue = tran.Value,
                        TransactionWarehouseId = tran.WarehouseId,
                        TransactionBy = userId,
                        TransactionDate = DateTime.Now,
                        a_item_tran_detail = new List<a_item_tran_detail>
                    {
                        new a_item_tran_detail
                        {
                            // Same type-to-column mapping as the merge branch, applied to the
                            // header's first detail.
                            ItemSerialId = tran.ItemSerialId,
                            Qty = tran.Qty,
                            Value = tran.Value,
                            ReceivingSerialId = tran.TransactionType == TransactionType.purchase_from_vendor || tran.TransactionType == TransactionType.production_in || tran.TransactionType == TransactionType.warehouse_transfer_in || tran.TransactionType == TransactionType.consignment_out || tran.TransactionType == TransactionType.stock_purchase ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                            PickingSerialId = tran.TransactionType == TransactionType.sales_to_customer || tran.TransactionType == TransactionType.stock_sales ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                            PackingSerialId = tran.TransactionType == TransactionType.packing ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                            DeliveryOrderSerialId = tran.TransactionType == TransactionType.delivery || tran.TransactionType == TransactionType.purchase_delivery || tran.TransactionType == TransactionType.partial_delivery || tran.TransactionType == TransactionType.direct_delivery ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                            StockCountEntryId = tran.TransactionType == TransactionType.stock_take ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                            DiscrepancySerialId = tran.TransactionType == TransactionType.stock_discrepancy ? (tran.TransactionId > 0 ? (int?)tran.TransactionId : null) : null,
                            QcOrderSerialId = tran.TransactionType == TransactionType.qc_process ? (tran.TransactionId > 0 ? (int?)tran.TransactionId : null) : null,
                            AdjustmentSerialId = tran.TransactionType == TransactionType.opening_adjustment || tran.TransactionType == TransactionType.stock_adjustment_out || tran.TransactionType == TransactionType.stock_adjustment_in || tran.TransactionType == TransactionType.return_in || tran.TransactionType == TransactionType.warehouse_transfer_out || tran.TransactionType == TransactionType.return_out ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                            MiscSerialId = tran.TransactionType == TransactionType.auto_production ? (tran.TransactionId > 0 ? tran.TransactionId : null) : null,
                        }
                    },
                        OriginWarehouseId = tran.OriginWarehouse == null ? null : tran.OriginWarehouse,
                        DestinationWarehouseId = tran.DestinationWarehouse == null ? null : tran.DestinationWarehouse,
                        OriginZoneId = tran.OriginZone == null ? null : tran.OriginZone,
                        DestinationZoneId = tran.DestinationZone == null ? null : tran.DestinationZone,
                        OriginBinId = tran.OriginBin == null ? null : tran.OriginBin,
                        DestinationBinId = tran.DestinationBin == null ? null : tran.DestinationBin,
                        Remark = tran.Remark
                    });
                }
            }

            // Headers come back in the order their item masters first appear in tranList; nothing
            // is saved here.
            return itemTran;
        }
    }
}
