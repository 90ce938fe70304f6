/*
 * Turns a batch of serial-level inventory movements into grouped item transaction headers, each
 * with one detail row per serial, and bulk inserts headers and details over a connection the
 * caller supplies. Every header built in one call shares a single timestamp-based TransactionId.
 * Serials that agree on type, item, inventory flag, warehouse and bins are folded into the same
 * header, and their quantities are summed. Each detail row records the serial's own TransactionId
 * in document-specific columns, chosen first by the serial's Is* flags and otherwise by its
 * TransactionType. An after-insert hook copies header identities into the details before the
 * details are inserted, and failures are logged rather than thrown.
 */
using Dapper;
using Newtonsoft.Json;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Polly;
using RestSharp;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using JsonDataClass;
using System.Linq.Expressions;
using System.Security;
using Z.BulkOperations;
using System.Data.Common;
using System.Data.Entity.Core.Common.EntitySql;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {

        /// <summary>
        /// userId becomes TransactionBy on every header. username and ipAddress only feed the log
        /// entry, and compId and type are used only when an exception is logged. The connection
        /// belongs to the caller; this method only wraps it in a DapperPlusContext.
        /// </summary>
        public static async Task UpdateMarkSoldSerialTransactionWithConnAsync(IEnumerable<TransactionModel> serials, int userId, string username, string ipAddress, int compId, TransactionType type, DbConnection connection)
        {
            // The logger is built before the try block so the catch block can use it. Its Action
            // text is fixed here and does not vary with the caller.
            Cyrivel.Core.Helpers.LogHelper log = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "InventoryHelper",
                ClientIP = ipAddress,
                Username = username,
                Action = "UpdateSerialTransactionWithConnAsync"
            };
            // Any exception ends in the catch block, whether it comes from a null ItemMasterId or
            // from the database. Callers therefore get a completed task with no error signal, and
            // nothing is inserted if the failure happens before the bulk insert.
            try
            {
                // The mapping below is registered on this context, and the bulk insert at the end
                // goes through the same context, so it picks up that mapping.
                using (var context = new DapperPlusContext(connection))
                {
                    // This must be set up before BulkInsert runs. It names the table, marks
                    // ItemTranId as the identity to read back, and hooks each insert or merge of a
                    // header so that the generated ItemTranId is written into every detail row of
                    // that header. Without the hook, AlsoBulkInsert would write details carrying
                    // whatever ItemTranId they were created with.
                    context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).AfterAction((ActionType, x) =>
                    {
                        // Only inserts and merges yield a new identity to propagate. Any other
                        // action kind leaves the details untouched.
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_item_tran_detail.ToList().ForEach(s =>
                            {
                                s.ItemTranId = x.ItemTranId;
                            });
                        }
                    });
                    // Holds the headers built in this call. For each serial it is searched
                    // linearly for a matching group, so the work grows with serials times headers.
                    var tran = new List<a_item_tran>();
                    // One 17-digit local-time stamp (year through milliseconds) is taken once and
                    // shared by every header. The TransactionId part of the grouping key therefore
                    // always matches within a call and only separates this batch from others. Two
                    // calls in the same millisecond get the same value.
                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // Serials whose ItemSerialId is not positive are skipped entirely and
                    // contribute no quantity or detail row.
                    foreach (var item in serials.Where(x =>
                            x.ItemSerialId > 0
                        ))
                    {
                        // The grouping key is the transaction type name, item, inventory flag,
                        // warehouse, and origin and destination bins. Fields outside this key,
                        // such as Timestamp, Remark, zones and origin/destination warehouses, come
                        // only from the first serial that opened the group. Example: three serials
                        // of item 7 moving from bin 3 to bin 5 in warehouse 2 with the same type
                        // make one header, while a fourth with destination bin 6 starts a second
                        // one.
                        var tranInfo = tran.FirstOrDefault(s =>
                                s.TransactionId == TransactionId &&
                                s.TranType == item.TransactionType.ToString() &&
                                s.ItemMasterId == item.ItemMasterId &&
                                s.IsInventoryTransaction == item.IsInventoryTransaction &&
                                s.TransactionWarehouseId == item.WarehouseId &&
                                s.OriginBinId == item.OriginBin &&
                                s.DestinationBinId == item.DestinationBin
                        );
                        if (tranInfo != null)
                        {
                            // The header total is the running sum of its members' quantities;
                            // serials with Qty 1, 2 and 4 give TotalQty 7.
                            tranInfo.TotalQty += item.Qty;
                            // Every document column follows the same two-stage rule. When
                            // TransactionId is greater than zero and at least one Is* flag is set,
                            // a column receives TransactionId only if its own flag is set, so
                            // several columns fill if several flags are true. When no flag is set,
                            // the column is chosen by TransactionType instead; AdjustmentSerialId
                            // has no type fallback and stays null. A null or non-positive
                            // TransactionId leaves every column null.
                            tranInfo.a_item_tran_detail.Add(new a_item_tran_detail
                            {
                                ItemSerialId = item.ItemSerialId,
                                Qty = item.Qty,
                                ReceivingSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsReceivingSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.InventorySetup || item.TransactionType == TransactionType.TransferAbnormalStockIn || item.TransactionType == TransactionType.TransferRepaireStockIn || item.TransactionType == TransactionType.RMA) ? item.TransactionId : null,
                                PickingSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsPickingSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.WorkOrderPicking) ? item.TransactionId : null,
                                PackingSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsPackingSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.WorkOrderPacking) ? item.TransactionId : null,
                                DeliveryOrderSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsDeliveryOrderSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.DeliveryOrder || item.TransactionType == TransactionType.TransferStockOut || item.TransactionType == TransactionType.TransferRepaireStockOut || item.TransactionType == TransactionType.TransferAbnormalStockOut) ? item.TransactionId : null,
                                StockCountEntryId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsStockCountEntry ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.StockTake) ? item.TransactionId : null,
                                DisposalSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsDisposalSerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.Dispose || item.TransactionType == TransactionType.Disposed) ? (int?)item.TransactionId : null,
                                WriteOffSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsWriteOffSerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.WriteOff || item.TransactionType == TransactionType.WroteOff) ? (int?)item.TransactionId : null,
                                DiscrepancySerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsDiscrepancySerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.Discrepancy) ? (int?)item.TransactionId : null,
                                QcOrderSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsQcOrderSerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.QualityControl) ? (int?)item.TransactionId : null,
                                AdjustmentSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsAdjustmentSerial ? item.TransactionId : null) : null
                            });
                        }
                        else
                        {
                            // A serial with no matching header opens a new one. ItemMasterId.Value
                            // throws when ItemMasterId is null, which aborts the whole batch
                            // through the catch block before anything is inserted. TranType stores
                            // the enum's name string, and the grouping key compares that same
                            // string.
                            tran.Add(new a_item_tran
                            {
                                TransactionId = TransactionId,
                                TranType = item.TransactionType.ToString(),
                                ItemMasterId = item.ItemMasterId.Value,
                                IsInventoryTransaction = item.IsInventoryTransaction,
                                TotalQty = item.Qty,
                                TransactionWarehouseId = item.WarehouseId,
                                TransactionBy = userId,
                                TransactionDate = item.Timestamp,
                                OriginWarehouseId = item.OriginWarehouse ?? null,
                                DestinationWarehouseId = item.DestinationWarehouse ?? null,
                                OriginZoneId = item.OriginZone ?? null,
                                DestinationZoneId = item.DestinationZone ?? null,
                                OriginBinId = item.OriginBin ?? null,
                                DestinationBinId = item.DestinationBin ?? null,
                                Remark = item.Remark,
                                a_item_tran_detail = new List<a_item_tran_detail>(){
                                    new a_item_tran_detail
                                    {
                                        // This is the same mapping as in the grouped branch, and
                                        // both copies must change together or first and later
                                        // serials of a group will be recorded differently. Traced
                                        // with TransactionId 42: IsPickingSerial set gives
                                        // PickingSerialId 42 and all others null. With no flags,
                                        // type TransferStockOut gives DeliveryOrderSerialId 42,
                                        // Disposed gives DisposalSerialId 42, and StockTake gives
                                        // StockCountEntryId 42.
                                        ItemSerialId = item.ItemSerialId,
                                        Qty = item.Qty,
                                        ReceivingSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsReceivingSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.InventorySetup || item.TransactionType == TransactionType.TransferAbnormalStockIn || item.TransactionType == TransactionType.TransferRepaireStockIn || item.TransactionType == TransactionType.RMA) ? item.TransactionId : null,
                                        PickingSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsPickingSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.WorkOrderPicking) ? item.TransactionId : null,
                                        PackingSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsPackingSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.WorkOrderPacking) ? item.TransactionId : null,
                                        DeliveryOrderSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsDeliveryOrderSerial ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.DeliveryOrder || item.TransactionType == TransactionType.TransferStockOut || item.TransactionType == TransactionType.TransferRepaireStockOut || item.TransactionType == TransactionType.TransferAbnormalStockOut) ? item.TransactionId : null,
                                        StockCountEntryId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsStockCountEntry ? item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.StockTake) ? item.TransactionId : null,
                                        DisposalSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsDisposalSerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.Dispose || item.TransactionType == TransactionType.Disposed) ? (int?)item.TransactionId : null,
                                        WriteOffSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsWriteOffSerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.WriteOff || item.TransactionType == TransactionType.WroteOff) ? (int?)item.TransactionId : null,
                                        DiscrepancySerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsDiscrepancySerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.Discrepancy) ? (int?)item.TransactionId : null,
                                        QcOrderSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsQcOrderSerial ? (int?)item.TransactionId : null) : item.TransactionId is > 0 && (item.TransactionType == TransactionType.QualityControl) ? (int?)item.TransactionId : null,
                                        AdjustmentSerialId = item.TransactionId is > 0 && (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial) ? (item.IsAdjustmentSerial ? item.TransactionId : null) : null
                                    }
                                }
                            });
                        }
                    }
                    // Headers are inserted first so the after-action hook can fill each detail's
                    // ItemTranId. AlsoBulkInsert then inserts the detail rows collected under
                    // every header.
                    context.BulkInsert(tran).AlsoBulkInsert(s => s.a_item_tran_detail);
                }
            }
            catch (Exception ex)
            {
                // The error is logged under compId and the caller's type name and is not rethrown.
                // No code here removes headers that were already inserted if the detail insert
                // fails.
                log.Log(compId, type.ToString(), "Error Transaction: " + LogHelper.GetExceptionMessage(ex), null);
            }
        }
    }
}
