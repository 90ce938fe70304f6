/*
 * Builds and bulk-saves inventory transaction records for a batch of serial movements. Serials are
 * grouped by item master: the first serial of an item creates an a_item_tran header, and every
 * serial adds an a_item_tran_detail line to its item's header, whose TotalQty sums the serial
 * quantities. Each detail line stores the serial's source document id in the column picked by its
 * flags or, when no flag is set, by its transaction type. A Dapper Plus context on the Entity
 * Framework connection inserts the headers, copies each generated header id onto its detail lines
 * through an after-insert hook, and then inserts those lines.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Saves one warehouse transaction as one a_item_tran header per item, each with one
        /// a_item_tran_detail line per serial. Every header gets the TransactionId argument, userId
        /// as TransactionBy and the current time. Failures are logged and then rethrown, so the
        /// caller sees that nothing was saved.
        /// </summary>
        public static void UpdateSerialTransaction(string TransactionId, IEnumerable<TransactionModel> serials, int userId)
        {
            // The context owns the connection that Dapper Plus borrows below, so that connection
            // lives only until this block ends.
            using (var _db = new Cyrivel.Data.Model.CyrivelDataEntities())
            {               
                var connection = _db.Database.Connection;
                // Dapper Plus works on the same connection as the Entity Framework context, so
                // both act on one database session.
                var dpocontext = new DapperPlusContext(connection);

                // The mapping must be configured before BulkInsert runs. ItemTranId is marked as
                // identity so the generated key is read back, and the detail navigation is ignored
                // as a column. The AfterAction hook then writes that key into every child line,
                // which is what gives the later AlsoBulkInsert of details their ItemTranId foreign
                // key.
                dpocontext.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                    {
                        // ToList is used only to reach ForEach; the lines it touches are the same
                        // objects that AlsoBulkInsert later saves.
                        x.a_item_tran_detail.ToList().ForEach(s => { s.ItemTranId = x.ItemTranId; });
                    }
                });

                // The logger is created outside the try so the catch block can use it.
                LogHelper log = new LogHelper();
                try
                {
                    var dataList = new List<a_item_tran>();

                    // The connection is opened once here rather than per insert; a connection that
                    // is already open is left alone.
                    if (connection != null && connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    // Serials are enumerated once, in the caller's order, so header fields come
                    // from the first serial seen for each item.
                    foreach (var item in serials)
                    {
                        // Every header carries the same TransactionId argument, so in effect this
                        // matches on ItemMasterId alone. The lookup is a linear scan, so the work
                        // grows with items times serials. A serial with a null ItemMasterId
                        // matches no header, reaches the else branch and throws at the .Value
                        // read.
                        var existItem = dataList.FirstOrDefault(s => s.TransactionId == TransactionId && s.ItemMasterId == item.ItemMasterId);
                        if (existItem != null)
                        {
                            // Example: three serials of one item with Qty 1, 2 and 5 leave one
                            // header with TotalQty 8 and three detail lines.
                            existItem.TotalQty = existItem.TotalQty + item.Qty;

                            var detailModel = new a_item_tran_detail
                            {
                                ItemSerialId = item.ItemSerialId,
                                Qty = item.Qty
                            };

                            // A TransactionId of zero or less leaves all ten reference columns
                            // null, so the line records only the serial and its quantity.
                            if (item.TransactionId > 0)
                            {
                                // The explicit flags take precedence over TransactionType. If more
                                // than one flag is set, each flagged column receives the same id.
                                if (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial
                                || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial)
                                {
                                    // Example: IsPickingSerial true with TransactionId 42 gives
                                    // PickingSerialId 42, and the other nine columns are null.
                                    detailModel.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : default(long?);
                                    detailModel.PickingSerialId = item.IsPickingSerial ? item.TransactionId : default(long?);
                                    detailModel.PackingSerialId = item.IsPackingSerial ? item.TransactionId : default(long?);
                                    detailModel.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : default(long?);
                                    detailModel.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : default(long?);
                                    // These four columns are int?, so the id goes through an
                                    // explicit cast to int?; the other columns take it as long?.
                                    detailModel.DisposalSerialId = item.IsDisposalSerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.WriteOffSerialId = item.IsWriteOffSerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.DiscrepancySerialId = item.IsDiscrepancySerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.QcOrderSerialId = item.IsQcOrderSerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : default(long?);
                                }
                                else
                                {             
                                    // This fallback maps groups of transaction types onto a
                                    // column. For example, RETURN_GOODS with TransactionId 7 sets
                                    // ReceivingSerialId to 7. A type that appears in none of these
                                    // lists leaves every column null.
                                    detailModel.ReceivingSerialId = (item.TransactionType == TransactionType.SN_RECEIVING || item.TransactionType == TransactionType.SN_RECEIVING_ORDER || item.TransactionType == TransactionType.RETURN_GOODS || item.TransactionType == TransactionType.RETURN_GOODS_TO_FLOOR_STORAGE || item.TransactionType == TransactionType.RECEIVE_FROM_GALA_SALES)
                                        ? item.TransactionId : default(long?);
                                    detailModel.PickingSerialId = (item.TransactionType == TransactionType.PICKING_COMPLETED || item.TransactionType == TransactionType.PICKING_STARTED)
                                        ? item.TransactionId : default(long?);
                                    detailModel.PackingSerialId = item.TransactionType == TransactionType.PACKING_COMPLETED ? item.TransactionId : default(long?);
                                    detailModel.DeliveryOrderSerialId = (item.TransactionType == TransactionType.DELIVERY_LIST || item.TransactionType == TransactionType.DELIVERY_LIST_START || item.TransactionType == TransactionType.DELIVERY_LIST_START_OVER || item.TransactionType == TransactionType.DELIVERY_LIST_COMPLETED)
                                        ? item.TransactionId : default(long?);
                                    detailModel.StockCountEntryId = item.TransactionType == TransactionType.STOCK_COUNT ? item.TransactionId : default(long?);
                                    detailModel.DisposalSerialId = (item.TransactionType == TransactionType.DISPOSAL || item.TransactionType == TransactionType.DISPOSE_TO_MANAGEMENT)
                                        ? (int?)item.TransactionId : default(int?);
                                    detailModel.WriteOffSerialId = (item.TransactionType == TransactionType.WRITE_OFF || item.TransactionType == TransactionType.WRITTEN_OFF_RETURN_TO_QUARANTINE)
                                        ? (int?)item.TransactionId : default(int?);
                                    detailModel.DiscrepancySerialId = item.TransactionType == TransactionType.DISCREPANCY ? (int?)item.TransactionId : default(int?);
                                    detailModel.QcOrderSerialId = item.TransactionType == TransactionType.QC_ORDER ? (int?)item.TransactionId : default(int?);
                                    detailModel.AdjustmentSerialId = (item.TransactionType == TransactionType.ADJUSTMENT_ADD || item.TransactionType == TransactionType.ADJUSTMENT_DEDUCT)
                                        ? item.TransactionId : default(long?);

                                }
                            }

                            // Only the quantity and detail list of an existing header change; its
                            // type, warehouse, locations and remark stay as the first serial of
                            // that item set them.
                            existItem.a_item_tran_detail.Add(detailModel);
                        }
                        else
                        {
                            // TranType stores the enum name as text, so renaming a TransactionType
                            // member changes what gets saved.
                            var model = new a_item_tran
                            {
                                TransactionId = TransactionId,
                                TranType = item.TransactionType.ToString(),
                                IsInventoryTransaction = true
                            };
                            // Throws InvalidOperationException when ItemMasterId is null; the
                            // catch block logs it and rethrows, and nothing is inserted.
                            model.ItemMasterId = item.ItemMasterId.Value;
                            model.TotalQty = item.Qty;
                            model.TransactionWarehouseId = item.WarehouseId;
                            model.TransactionBy = userId;
                            // The local time is taken per header, so headers from one call can
                            // carry slightly different timestamps.
                            model.TransactionDate = DateTime.Now;
                            // Each null test returns the same value either way, so these six lines
                            // copy the origin and destination locations as given.
                            model.OriginWarehouseId = item.OriginWarehouse == null ? null : item.OriginWarehouse;
                            model.DestinationWarehouseId = item.DestinationWarehouse == null ? null : item.DestinationWarehouse;
                            model.OriginZoneId = item.OriginZone == null ? null : item.OriginZone;
                            model.DestinationZoneId = item.DestinationZone == null ? null : item.DestinationZone;
                            model.OriginBinId = item.OriginBin == null ? null : item.OriginBin;
                            model.DestinationBinId = item.DestinationBin == null ? null : item.DestinationBin;
                            model.Remark = item.Remark;

                            // existItem is reused so that the detail code below reads the same as
                            // in the branch above.
                            existItem = model;

                            // Picking headers are the only ones marked as non-inventory; every
                            // other type keeps true.
                            if (item.TransactionType == TransactionType.PICKING_STARTED || item.TransactionType == TransactionType.PICKING_COMPLETED)
                            {
                                existItem.IsInventoryTransaction = false;
                            }

                            // From here to the end of this branch the detail mapping repeats the
                            // one in the existing-header branch; a change to either copy has to be
                            // made in both.
                            var detailModel = new a_item_tran_detail
                            {
                                ItemSerialId = item.ItemSerialId,
                                Qty = item.Qty
                            };

                            if (item.TransactionId > 0)
                            {
                                if (item.IsReceivingSerial || item.IsPickingSerial || item.IsPackingSerial || item.IsDeliveryOrderSerial || item.IsStockCountEntry || item.IsDisposalSerial
                                    || item.IsWriteOffSerial || item.IsDiscrepancySerial || item.IsQcOrderSerial || item.IsAdjustmentSerial)
                                {
                                    detailModel.ReceivingSerialId = item.IsReceivingSerial ? item.TransactionId : default(long?);
                                    detailModel.PickingSerialId = item.IsPickingSerial ? item.TransactionId : default(long?);
                                    detailModel.PackingSerialId = item.IsPackingSerial ? item.TransactionId : default(long?);
                                    detailModel.DeliveryOrderSerialId = item.IsDeliveryOrderSerial ? item.TransactionId : default(long?);
                                    detailModel.StockCountEntryId = item.IsStockCountEntry ? item.TransactionId : default(long?);
                                    detailModel.DisposalSerialId = item.IsDisposalSerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.WriteOffSerialId = item.IsWriteOffSerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.DiscrepancySerialId = item.IsDiscrepancySerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.QcOrderSerialId = item.IsQcOrderSerial ? (int?)item.TransactionId : default(int?);
                                    detailModel.AdjustmentSerialId = item.IsAdjustmentSerial ? item.TransactionId : default(long?);

                                }
                                else
                                {
                                    detailModel.ReceivingSerialId = (item.TransactionType == TransactionType.SN_RECEIVING || item.TransactionType == TransactionType.SN_RECEIVING_ORDER || item.TransactionType == TransactionType.RETURN_GOODS || item.TransactionType == TransactionType.RETURN_GOODS_TO_FLOOR_STORAGE || item.TransactionType == TransactionType.RECEIVE_FROM_GALA_SALES)
                                        ? item.TransactionId : default(long?);
                                    detailModel.PickingSerialId = (item.TransactionType == TransactionType.PICKING_COMPLETED || item.TransactionType == TransactionType.PICKING_STARTED)
                                        ? item.TransactionId : default(long?);
                                    detailModel.PackingSerialId = item.TransactionType == TransactionType.PACKING_COMPLETED ? item.TransactionId : default(long?);
                                    detailModel.DeliveryOrderSerialId = (item.TransactionType == TransactionType.DELIVERY_LIST || item.TransactionType == TransactionType.DELIVERY_LIST_START || item.TransactionType == TransactionType.DELIVERY_LIST_START_OVER || item.TransactionType == TransactionType.DELIVERY_LIST_COMPLETED)
                                        ? item.TransactionId : default(long?);
                                    detailModel.StockCountEntryId = item.TransactionType == TransactionType.STOCK_COUNT ? item.TransactionId : default(long?);
                                    detailModel.DisposalSerialId = (item.TransactionType == TransactionType.DISPOSAL || item.TransactionType == TransactionType.DISPOSE_TO_MANAGEMENT)
                                        ? (int?)item.TransactionId : default(int?);
                                    detailModel.WriteOffSerialId = (item.TransactionType == TransactionType.WRITE_OFF || item.TransactionType == TransactionType.WRITTEN_OFF_RETURN_TO_QUARANTINE)
                                        ? (int?)item.TransactionId : default(int?);
                                    detailModel.DiscrepancySerialId = item.TransactionType == TransactionType.DISCREPANCY ? (int?)item.TransactionId : default(int?);
                                    detailModel.QcOrderSerialId = item.TransactionType == TransactionType.QC_ORDER ? (int?)item.TransactionId : default(int?);
                                    detailModel.AdjustmentSerialId = (item.TransactionType == TransactionType.ADJUSTMENT_ADD || item.TransactionType == TransactionType.ADJUSTMENT_DEDUCT)
                                        ? item.TransactionId : default(long?);

                                }
                            }

                            // The header joins dataList only after its first detail line is
                            // attached, so every saved header has at least one line.
                            existItem.a_item_tran_detail.Add(detailModel);
                            dataList.Add(existItem);
                        }
                    }

                    // Headers go in first, in one bulk insert. The AfterAction hook then fills
                    // their ids into the detail lines, and the lines are bulk inserted from each
                    // header's collection.
                    dpocontext.BulkInsert(dataList).AlsoBulkInsert(s => s.a_item_tran_detail);



                }
                catch (Exception ex)
                {
                    // Any exception, including one from the bulk insert, is written to the
                    // "Transaction" log and then rethrown.
                    log.Log("Transaction", new List<string> { LogHelper.GetExceptionMessage(ex) });
                    // The bare throw keeps the original exception and stack trace for the caller.
                    throw;
                }
            }
        }

    }
}
