/*
 * Groups a batch of serial-level stock movements into transaction header rows, each with one
 * detail row per serial, ready for bulk saving through Dapper Plus; the method itself writes
 * nothing to the database. It first registers the a_item_tran mapping on the supplied context, so
 * that after an insert or merge of headers through that context, each header's generated
 * ItemTranId is copied onto its details. It then walks the serials in order. Each serial either
 * merges into an existing header with the same key or starts a new one, and its detail is linked
 * to a source document through one of several ID columns. Any exception is logged and turns the
 * result into null.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Z.Dapper.Plus;
using Polly;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        #region Update Serial
        /// <summary>
        /// Returns one a_item_tran per distinct combination of transaction type, item, inventory
        /// flag, warehouse and origin bin, in order of first appearance. The TransactionId, userId
        /// and date arguments are stamped on every header; compId and type are used only when
        /// logging a failure. An empty input gives an empty list.
        /// </summary>
        public static async Task<List<a_item_tran>> UpdateSerialTransactionWithConnAsync2(string TransactionId, IEnumerable<TransactionModel> serials,
            int userId, string username, string ipAddress, int compId, TransactionType type, DapperPlusContext context, DbConnection connection, DateTime? date = null)
        {
            // Built before the try so that the catch can log with the caller's IP address and user
            // name.
            var logHelper = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "InventoryHelper",
                ClientIP = ipAddress,
                Username = username,
                Action = "UpdateSerialTransactionWithConnAsync"
            };
            try
            {
                // The mapping is registered on the caller's context, so the identity copy applies
                // to later Insert or Merge calls made through that same context. Details created
                // here never set ItemTranId themselves and would otherwise keep its default.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        // Each detail of the header just written receives the identity value
                        // assigned to that header.
                        x.a_item_tran_detail.ToList().ForEach(s =>
                        {
                            s.ItemTranId = x.ItemTranId;
                        });
                    }
                });

                var entries = new List<a_item_tran>();
                // Resolved once, so every header from this call shares the same timestamp.
                if (date == null) date = DateTime.Now;
                foreach (var item in serials)
                {
                    // Linear search of the headers built so far. Every header carries the
                    // TransactionId argument, so that clause always matches and the effective key
                    // is the other five fields. Example: two serials with the same item, type,
                    // warehouse and origin bin, at Qty 1 each, give one header with TotalQty 2 and
                    // two details. A third serial with a different OriginBin starts a second
                    // header.
                    var entry = entries.FirstOrDefault(s => s.TransactionId == TransactionId
                        && s.TranType == item.TransactionType.ToString()
                        && s.ItemMasterId == item.ItemMasterId
                        && s.IsInventoryTransaction == item.IsInventoryTransaction
                        && s.TransactionWarehouseId == item.WarehouseId
                        && s.OriginBinId == item.OriginBin);
                    if (entry != null)
                    {
                        // A merge adds only quantity and a detail. Zones, destinations,
                        // destination bin, remark and the other header fields stay as taken from
                        // the first serial of the group.
                        entry.TotalQty += item.Qty;
                        var detail = new a_item_tran_detail
                        {
                            ItemSerialId = item.ItemSerialId,
                            Qty = item.Qty
                        };
                        // A detail is linked to a source document only when TransactionId is
                        // positive. Otherwise every link column stays unset, and only the serial
                        // and quantity are recorded.
                        if (item.TransactionId != null && item.TransactionId > 0)
                        {
                            // When any of these flags is set, the flags decide the link and
                            // TransactionType is ignored. Each flag is checked on its own, so a
                            // serial with several flags set gets the same ID in several columns.
                            if (item.IsReceivingSerial
                                || item.IsPickingSerial
                                || item.IsPackingSerial
                                || item.IsDeliveryOrderSerial
                                || item.IsStockCountEntry
                                || item.IsDisposalSerial
                                || item.IsWriteOffSerial
                                || item.IsDiscrepancySerial
                                || item.IsQcOrderSerial
                                || item.IsAdjustmentSerial)
                            {
                                detail.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : null;
                                detail.PickingSerialId = item.IsPickingSerial ? item.TransactionId : null;
                                detail.PackingSerialId = item.IsPackingSerial ? item.TransactionId : null;
                                detail.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : null;
                                detail.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : null;
                                // These four link columns take an int, so the ID value is narrowed
                                // with a cast.
                                detail.DisposalSerialId = item.IsDisposalSerial ? (int)item.TransactionId.Value : null;
                                detail.WriteOffSerialId = item.IsWriteOffSerial ? (int)item.TransactionId.Value : null;
                                detail.DiscrepancySerialId = item.IsDiscrepancySerial ? (int)item.TransactionId.Value : null;
                                detail.QcOrderSerialId = item.IsQcOrderSerial ? (int)item.TransactionId.Value : null;
                                detail.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : null;
                            }
                            else
                            {
                                // Used when no flag is set: the transaction type picks the column.
                                // A type not listed here leaves every link column null.
                                // AdjustmentSerialId has no type mapping here, so it is set only
                                // through its flag.
                                detail.ReceivingSerialId = (item.TransactionType == TransactionType.InventoryAge
                                    || item.TransactionType == TransactionType.ReceiveForward
                                    || item.TransactionType == TransactionType.Receiving
                                    || item.TransactionType == TransactionType.GoodsReceivingNote) ? item.TransactionId : null;
                                detail.PickingSerialId = (item.TransactionType == TransactionType.Picking) ? item.TransactionId : null;
                                detail.PackingSerialId = (item.TransactionType == TransactionType.Packing) ? item.TransactionId : null;
                                detail.DeliveryOrderSerialId = (item.TransactionType == TransactionType.TransferOut
                                    || item.TransactionType == TransactionType.DeliveryOrder
                                    || item.TransactionType == TransactionType.SalesOrder
                                    || item.TransactionType == TransactionType.CreditNote) ? item.TransactionId : null;
                                detail.StockCountEntryId = (item.TransactionType == TransactionType.StockCount) ? item.TransactionId : null;
                                detail.DisposalSerialId = (item.TransactionType == TransactionType.Inbound
                                    || item.TransactionType == TransactionType.DisposalOut) ? (int)item.TransactionId.Value : null;
                                detail.WriteOffSerialId = (item.TransactionType == TransactionType.WriteOffIn
                                    || item.TransactionType == TransactionType.WriteOffOut) ? (int)item.TransactionId.Value : null;
                                detail.DiscrepancySerialId = (item.TransactionType == TransactionType.DiscrepancyOut) ? (int)item.TransactionId.Value : null;
                                detail.QcOrderSerialId = (item.TransactionType == TransactionType.QcOrder) ? (int)item.TransactionId.Value : null;
                            }
                        }
                        // The new detail joins the matched header, whose TotalQty was already
                        // increased above.
                        entry.a_item_tran_detail.Add(detail);
                    }
                    else
                    {
                        // ItemMasterId.Value throws when the serial has no item master; that lands
                        // in the catch, and the whole call returns null.
                        entry = new a_item_tran
                        {
                            TransactionId = TransactionId,
                            TranType = item.TransactionType.ToString(),
                            IsInventoryTransaction = item.IsInventoryTransaction,
                            ItemMasterId = item.ItemMasterId.Value,
                            TotalQty = item.Qty,
                            TransactionWarehouseId = item.WarehouseId,
                            TransactionBy = userId,
                            TransactionDate = date.Value,
                            OriginWarehouseId = item.OriginWarehouse ?? null,
                            DestinationWarehouseId = item.DestinationWarehouse ?? null,
                            OriginZoneId = item.OriginZone ?? null,
                            DestinationZoneId = item.DestinationZone ?? null,
                            OriginBinId = item.OriginBin ?? null,
                            DestinationBinId = item.DestinationBin ?? null,
                            Remark = item.Remark
                        };
                        var detail = new a_item_tran_detail
                        {
                            ItemSerialId = item.ItemSerialId,
                            Qty = item.Qty
                        };
                        // Same linking rules as in the merge branch. The lifted comparison is
                        // false for a null TransactionId, which matches the explicit null check
                        // there.
                        if (item.TransactionId > 0)
                        {
                            if (item.IsReceivingSerial
                                || item.IsPickingSerial
                                || item.IsPackingSerial
                                || item.IsDeliveryOrderSerial
                                || item.IsStockCountEntry
                                || item.IsDisposalSerial
                                || item.IsWriteOffSerial
                                || item.IsDiscrepancySerial
                                || item.IsQcOrderSerial
                                || item.IsAdjustmentSerial)
                            {
                                detail.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : null;
                                detail.PickingSerialId = item.IsPickingSerial ? item.TransactionId : null;
                                detail.PackingSerialId = item.IsPackingSerial ? item.TransactionId : null;
                                detail.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : null;
                                detail.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : null;
                                detail.DisposalSerialId = item.IsDisposalSerial ? (int)item.TransactionId.Value : null;
                                detail.WriteOffSerialId = item.IsWriteOffSerial ? (int)item.TransactionId.Value : null;
                                detail.DiscrepancySerialId = item.IsDiscrepancySerial ? (int)item.TransactionId.Value : null;
                                detail.QcOrderSerialId = item.IsQcOrderSerial ? (int)item.TransactionId.Value : null;
                                detail.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : null;
                            }
                            else
                            {
                                detail.ReceivingSerialId = (item.TransactionType == TransactionType.InventoryAge
                                    || item.TransactionType == TransactionType.ReceiveForward
                                    || item.TransactionType == TransactionType.Receiving
                                    || item.TransactionType == TransactionType.GoodsReceivingNote) ? item.TransactionId : null;
                                detail.PickingSerialId = (item.TransactionType == TransactionType.Picking) ? item.TransactionId : null;
                                detail.PackingSerialId = (item.TransactionType == TransactionType.Packing) ? item.TransactionId : null;
                                detail.DeliveryOrderSerialId = (item.TransactionType == TransactionType.TransferOut
                                    || item.TransactionType == TransactionType.DeliveryOrder
                                    || item.TransactionType == TransactionType.SalesOrder
                                    || item.TransactionType == TransactionType.CreditNote) ? item.TransactionId : null;
                                detail.StockCountEntryId = (item.TransactionType == TransactionType.StockCount) ? item.TransactionId : null;
                                detail.DisposalSerialId = (item.TransactionType == TransactionType.Inbound
                                    || item.TransactionType == TransactionType.DisposalOut) ? (int)item.TransactionId.Value : null;
                                detail.WriteOffSerialId = (item.TransactionType == TransactionType.WriteOffIn
                                    || item.TransactionType == TransactionType.WriteOffOut) ? (int)item.TransactionId.Value : null;
                                detail.DiscrepancySerialId = (item.TransactionType == TransactionType.DiscrepancyOut) ? (int)item.TransactionId.Value : null;
                                detail.QcOrderSerialId = (item.TransactionType == TransactionType.QcOrder) ? (int)item.TransactionId.Value : null;
                            }
                        }
                        // The first detail of a new header carries the same quantity as TotalQty,
                        // so the header total equals the sum of its details.
                        entry.a_item_tran_detail.Add(detail);
                        // The header is added only after its first detail, so every header
                        // returned has at least one detail.
                        entries.Add(entry);
                    }
                }
                // The headers are returned unsaved; persisting them through the configured context
                // triggers the ItemTranId copy.
                return entries;
            }
            catch (Exception ex)
            {
                // Logged against compId with the type argument. The caller receives null rather
                // than a partial list and must check for it.
                logHelper.Log(compId, type.ToString(), "Error Transaction: " + LogHelper.GetExceptionMessage(ex), null);
                return null;
            }
        }
        #endregion
    }
}
