/*
 * Turns a batch of serial-level transaction rows into a_item_tran headers with a_item_tran_detail
 * children, then bulk-inserts both through Dapper Plus on the caller's connection. Rows are folded
 * into one header for each distinct combination of transaction type, item master, inventory flag,
 * warehouse and origin bin. Quantities are summed on the header, and each row becomes one detail.
 * A detail can be tagged with its source record id, chosen from the explicit Is...Serial flags or,
 * when none is set, from the transaction type. A Dapper Plus AfterAction hook copies each inserted
 * header's identity onto its details, so the detail insert that follows carries the parent key.
 */
using Z.Dapper.Plus;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using DapperExtensions = Cyrivel.Core.V2.DeadlockResilience.DapperExtensions;
using TransactionType = JsonDataClass.TransactionType;
using System.Linq;
using System.Threading.Tasks;
namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Every header built here gets the TransactionId argument, while each row's
        /// item.TransactionId is a separate number that links a detail to its source record. The
        /// connection is handed to the Dapper Plus context and is neither opened nor disposed here.
        /// </summary>
        public static async Task UpdateSerialTransactionWithConnAsync(string TransactionId, IEnumerable<TransactionModel> serials, int userId, string username, string ipAddress, int compId, JsonDataClass.TransactionType type, System.Data.Common.DbConnection connection)
        {
            Cyrivel.Core.Helpers.LogHelper _logger = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = ("InventoryHelper"),
                ClientIP = ipAddress,
                Username = username,
                Action = ("UpdateSerialTransactionWithConnAsync")
            };
            // The mapping below is registered on this context instance only, so it applies just to
            // the inserts made in this call.
            DapperPlusContext context = new DapperPlusContext(connection);
            // Declaring ItemTranId as the identity lets the bulk insert read back generated keys,
            // and the AfterAction hook then runs with each header entity that was written.
            context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).AfterAction((ActionType, x) =>
            {
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    // Stamps the header's newly generated ItemTranId onto every detail. Without
                    // this, the chained AlsoBulkInsert would write details with no parent key.
                    // ToList copies only the list; the detail objects changed here are the same
                    // ones inserted later.
                    x.a_item_tran_detail.ToList().ForEach(s => { s.ItemTranId = x.ItemTranId; });
                }
            });

            // Headers are built only in memory while the loop runs, and nothing is written until
            // the bulk insert after it.
            List<a_item_tran> dapper_item_tran = new List<a_item_tran>();
            foreach (var item in serials)
            {
                // Every header in this call has the same TransactionId, so grouping rests on the
                // other five fields. For example, two rows that match on those fields, with Qty 1
                // and 2, give one header with TotalQty 3 and two details. The lookup is a linear
                // scan, so its cost grows with headers times rows.
                a_item_tran at = dapper_item_tran.FirstOrDefault(s => s.TransactionId == TransactionId && s.TranType == item.TransactionType.ToString() && s.ItemMasterId == item.ItemMasterId && s.IsInventoryTransaction == item.IsInventoryTransaction && s.TransactionWarehouseId == item.WarehouseId && s.OriginBinId == item.OriginBin);
                if (at != null)
                {
                    // Quantity is added here even for rows whose ItemSerialId is not positive,
                    // although those details are dropped from the insert at the end.
                    at.TotalQty += item.Qty;
                    a_item_tran_detail a_item_tran_detail = new a_item_tran_detail { ItemSerialId = item.ItemSerialId, Qty = item.Qty };
                    // 使用TransactionId來判斷是否是影標或需要寫入
                    if (item.TransactionId > 0)
                    {
                        // Explicit flags take precedence: if any flag is set, the type-based
                        // mapping is skipped, and each link column gets TransactionId only when
                        // its own flag is true. Example: IsPickingSerial with TransactionId 42
                        // gives PickingSerialId 42 and null in every other column. If several
                        // flags are set, 42 goes into each matching column.
                        if (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry ||
                            item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial)
                        {
                            a_item_tran_detail.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : null;
                            a_item_tran_detail.PickingSerialId = item.IsPickingSerial ? item.TransactionId : null;
                            a_item_tran_detail.PackingSerialId = item.IsPackingSerial ? item.TransactionId : null;
                            a_item_tran_detail.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : null;
                            a_item_tran_detail.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : null;
                            a_item_tran_detail.DisposalSerialId = item.IsDisposalSerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.WriteOffSerialId = item.IsWriteOffSerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.DiscrepancySerialId = item.IsDiscrepancySerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.QcOrderSerialId = item.IsQcOrderSerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : null;
                        }
                        else
                        {
                            // Check各種Transaction Type，以及需要被localSave進去的Type。
                            a_item_tran_detail.ReceivingSerialId = item.TransactionType == TransactionType.MIN || item.TransactionType == TransactionType.STW ||
                                                                    item.TransactionType == TransactionType.RV || item.TransactionType == TransactionType.RIX ? item.TransactionId : null;
                            // Several types can share one column; for example, an RTV row with
                            // TransactionId 7 gets DeliveryOrderSerialId 7. AdjustmentSerialId is
                            // never assigned on this path, and a type outside all these lists
                            // leaves every link column null.
                            a_item_tran_detail.PickingSerialId = item.TransactionType == TransactionType.PKO ? item.TransactionId : null;
                            a_item_tran_detail.PackingSerialId = item.TransactionType == TransactionType.SBM ? item.TransactionId : null;
                            a_item_tran_detail.DeliveryOrderSerialId = item.TransactionType == TransactionType.DOR || item.TransactionType == TransactionType.ASN
                                                                        || item.TransactionType == TransactionType.RTV || item.TransactionType == TransactionType.RTW ? item.TransactionId : null;
                            a_item_tran_detail.StockCountEntryId = item.TransactionType == TransactionType.SCNP ? item.TransactionId : null;
                            a_item_tran_detail.DisposalSerialId = item.TransactionType == TransactionType.DISP || item.TransactionType == TransactionType.PREDISP
                                                                    ? (int?)item.TransactionId : null;
                            a_item_tran_detail.WriteOffSerialId = item.TransactionType == TransactionType.WO || item.TransactionType == TransactionType.PREWOF
                                                                    ? (int?)item.TransactionId : null;
                            a_item_tran_detail.DiscrepancySerialId = item.TransactionType == TransactionType.DINBOUND ? (int?)item.TransactionId : null;
                            a_item_tran_detail.QcOrderSerialId = item.TransactionType == TransactionType.QCENT
                                                                    // WCS入庫回來沒有serialId。
                                                                    ? (int?)item.TransactionId : null;
                        }
                    }
                    // When item.TransactionId is 0 or negative, the detail added here carries only
                    // ItemSerialId and Qty.
                    at.a_item_tran_detail.Add(a_item_tran_detail);
                }
                else
                {
                    // The first row for a new key creates the header. IsInventoryTransaction comes
                    // from the type: false for PKO, PREPACING, RNP and PACING, and true for every
                    // other type. ItemMasterId.Value throws InvalidOperationException if the row
                    // has no item master. TransactionDate is taken from local server time when the
                    // header is built.
                    a_item_tran header = new a_item_tran
                    {
                        TransactionId = TransactionId,
                        TranType = item.TransactionType.ToString(),
                        IsInventoryTransaction = item.TransactionType == TransactionType.PKO || item.TransactionType == TransactionType.PREPACING ||
                                                    item.TransactionType == TransactionType.RNP || item.TransactionType == TransactionType.PACING ? false : true,
                        ItemMasterId = item.ItemMasterId.Value,
                        TotalQty = item.Qty,
                        TransactionWarehouseId = item.WarehouseId,
                        TransactionBy = userId,
                        TransactionDate = DateTime.Now,
                        OriginWarehouseId = item.OriginWarehouse == null ? null : item.OriginWarehouse,
                        DestinationWarehouseId = item.DestinationWarehouse == null ? null : item.DestinationWarehouse,
                        OriginZoneId = item.OriginZone == null ? null : item.OriginZone,
                        DestinationZoneId = item.DestinationZone == null ? null : item.DestinationZone,
                        OriginBinId = item.OriginBin == null ? null : item.OriginBin,
                        DestinationBinId = item.DestinationBin == null ? null : item.DestinationBin,
                        Remark = item.Remark
                    };

                    at = header;
                    // From here on, the detail is filled in exactly as in the branch for an
                    // existing header, using the same flag-first precedence and the same type
                    // lists.
                    a_item_tran_detail a_item_tran_detail = new a_item_tran_detail { ItemSerialId = item.ItemSerialId, Qty = item.Qty };
                    if (item.TransactionId > 0)
                    {
                        if (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry ||
                            item.IsDisposalSerial || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial)
                        {
                            a_item_tran_detail.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : null;
                            a_item_tran_detail.PickingSerialId = item.IsPickingSerial ? item.TransactionId : null;
                            a_item_tran_detail.PackingSerialId = item.IsPackingSerial ? item.TransactionId : null;
                            a_item_tran_detail.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : null;
                            a_item_tran_detail.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : null;
                            a_item_tran_detail.DisposalSerialId = item.IsDisposalSerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.WriteOffSerialId = item.IsWriteOffSerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.DiscrepancySerialId = item.IsDiscrepancySerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.QcOrderSerialId = item.IsQcOrderSerial ? (int?)item.TransactionId : null;
                            a_item_tran_detail.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : null;
                        }
                        else
                        {
                            a_item_tran_detail.ReceivingSerialId = item.TransactionType == TransactionType.MIN || item.TransactionType == TransactionType.STW ||
                                                                    item.TransactionType == TransactionType.RV || item.TransactionType == TransactionType.RIX ? item.TransactionId : null;
                            a_item_tran_detail.PickingSerialId = item.TransactionType == TransactionType.PKO ? item.TransactionId : null;
                            a_item_tran_detail.PackingSerialId = item.TransactionType == TransactionType.SBM ? item.TransactionId : null;
                            a_item_tran_detail.DeliveryOrderSerialId = item.TransactionType == TransactionType.DOR || item.TransactionType == TransactionType.ASN
                                                                        || item.TransactionType == TransactionType.RTV || item.TransactionType == TransactionType.RTW ? item.TransactionId : null;
                            a_item_tran_detail.StockCountEntryId = item.TransactionType == TransactionType.SCNP ? item.TransactionId : null;
                            a_item_tran_detail.DisposalSerialId = item.TransactionType == TransactionType.DISP || item.TransactionType == TransactionType.PREDISP
                                                                    ? (int?)item.TransactionId : null;
                            a_item_tran_detail.WriteOffSerialId = item.TransactionType == TransactionType.WO || item.TransactionType == TransactionType.PREWOF
                                                                    ? (int?)item.TransactionId : null;
                            a_item_tran_detail.DiscrepancySerialId = item.TransactionType == TransactionType.DINBOUND ? (int?)item.TransactionId : null;
                            a_item_tran_detail.QcOrderSerialId = item.TransactionType == TransactionType.QCENT
                                                                    // WCS入庫回來沒有serialId。
                                                                    ? (int?)item.TransactionId : null;
                        }
                    }
                    header.a_item_tran_detail.Add(a_item_tran_detail);
                    // Once the header is registered, later rows with the same key find it through
                    // the lookup at the top of the loop and are added to it instead of creating a
                    // new header.
                    dapper_item_tran.Add(at);
                }
            }
            // 軟斷鍊死鎖重試策略。
            DapperExtensions.pipeline.Execute(() =>
            {
                // Headers are inserted first so that the identity hook has filled ItemTranId
                // before the details are written. Details whose ItemSerialId is not positive are
                // skipped, so a header can be stored with fewer details than the rows it summed.
                // Both inserts run inside one delegate, so if the pipeline repeats the delegate,
                // both inserts run again.
                context.BulkInsert(dapper_item_tran)
                    .AlsoBulkInsert(s => s.a_item_tran_detail.Where(x => x.ItemSerialId > 0));
            });
            
        }
    }
}
