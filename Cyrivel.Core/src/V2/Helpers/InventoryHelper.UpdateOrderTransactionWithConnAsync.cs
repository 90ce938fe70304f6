/*
 * Turns order-transaction models into a_order_tran header rows, each carrying a_order_tran_detail
 * child rows, and bulk-inserts them with Dapper Plus. Each method first maps the a_order_tran
 * table with OrderTranId as its identity and adds an after-action hook that copies the new key
 * into the children. This mapping must be set up before BulkInsert runs. The first overload opens
 * its own connection inside a TransactionScope. The second uses the caller's connection and runs
 * the insert through a shared pipeline. UpdateOrderTransactionWithConnAsync2 only builds the rows
 * and returns them to the caller.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Inserts every transaction in one ambient transaction on a connection it creates and
        /// disposes itself; a failure is logged and then rethrown.
        /// </summary>
        public async static Task UpdateOrderTransactionWithConnAsync(IEnumerable<Models.OrderTransactionModel> orderTransaction, int userId, string username, string ipAddress, int compId, OperationType operationType)
        {
            // The logger is filled in before the try block so the catch can record the client IP,
            // user and action for any failure.
            var log = new Cyrivel.Core.Helpers.LogHelper();
            log.Controller = "Helper";
            log.ClientIP = ipAddress;
            log.Username = username;
            log.Action = "UpdateOrderTransactionWithConnAsync";

            try
            {
                // The connection is created and opened inside the scope so that it enlists in the
                // ambient transaction; if an exception skips scope.Complete, disposing the scope
                // rolls back both the header and detail inserts.
                using (TransactionScope scope = new TransactionScope())
                using (var dapperConn = new CyrivelDataEntities().Database.Connection)
                {
                    dapperConn.Open();
                    DapperPlusContext context = new DapperPlusContext(dapperConn);

                    // Marking OrderTranId as the identity lets Dapper Plus read back the generated
                    // key after each insert or merge. The hook then writes that key into every
                    // child's OrderTranId, so the later AlsoBulkInsert of details carries the
                    // right foreign key.
                    context.Entity<a_order_tran>().Table("a_order_tran").Identity(x => x.OrderTranId).AfterAction((ActionType, x) => {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_order_tran_detail.ToList().ForEach(s => { s.OrderTranId = x.OrderTranId; });
                        }
                    });
                    var dapper_order_tran = new List<a_order_tran>();
                    foreach (var tran in orderTransaction)
                    {
                        // Exactly one of the seven id columns takes TransactionId, picked by
                        // OrderType, and the other six stay null. For example, a Picking entry
                        // with TransactionId 42 gets PickingId = 42, and each of its details puts
                        // DetailId into PickingDetailId. An OrderType outside these seven leaves
                        // all ids null. A null TransactionDetail makes Select throw, which the
                        // catch logs and rethrows.
                        var order_tran = new a_order_tran()
                        {
                            TranType = operationType.GetEnumDescription(),
                            ReceivingId = tran.OrderType == OrderType.Receiving ? tran.TransactionId : null,
                            OrderId = tran.OrderType == OrderType.PurchaseOrder ? tran.TransactionId : null,
                            PickingId = tran.OrderType == OrderType.Picking ? tran.TransactionId : null,
                            DeliveryOrderId = tran.OrderType == OrderType.DeliveryOrder ? tran.TransactionId : null,
                            DiscrepancyId = tran.OrderType == OrderType.Discrepancy ? (int?)tran.TransactionId : null,
                            AdjustmentId = tran.OrderType == OrderType.Adjustment ? tran.TransactionId : null,
                            MiscId = tran.OrderType == OrderType.Miscellaneous ? tran.TransactionId : null,
                            TransactionBy = userId,
                            TransactionDate = DateTime.Now,
                            a_order_tran_detail = tran.TransactionDetail.Select(x => new a_order_tran_detail
                            {
                                ReceivingDetailId = tran.OrderType == OrderType.Receiving ? x.DetailId : null,
                                OrderDetailId = tran.OrderType == OrderType.PurchaseOrder ? x.DetailId : null,
                                PickingDetailId = tran.OrderType == OrderType.Picking ? x.DetailId : null,
                                DeliveryOrderDetailId = tran.OrderType == OrderType.DeliveryOrder ? x.DetailId : null,
                                DiscrepancyDetailId = tran.OrderType == OrderType.Discrepancy ? (int?)x.DetailId : null,
                                AdjustmentSerialId = tran.OrderType == OrderType.Adjustment ? x.DetailId : null,
                                MiscDetailId = tran.OrderType == OrderType.Miscellaneous ? x.DetailId : null,
                                JsonOldValue = x.JsonOldValue,
                                JsonNewValue = x.JsonNewValue,
                                IsEdited = x.IsEdited,
                            }).ToList()
                        };
                        dapper_order_tran.Add(order_tran);
                    }

                    // Parents are inserted before children so the identity hook has filled each
                    // detail's OrderTranId before the detail rows are written.
                    context.BulkInsert(dapper_order_tran).AlsoBulkInsert(s => s.a_order_tran_detail);

                    // Complete marks the scope to commit when it is disposed; without this call
                    // the work is rolled back.
                    scope.Complete();
                }
            }
            catch (Exception ex)
            {
                log.Log(compId, operationType.ToString(), "Error Transaction: " + Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex), null);
                // The bare throw keeps the original stack trace once the error has been logged.
                throw;
            }
        }
        /// <summary>
        /// Same row building as the first overload, but the caller owns the connection. This
        /// overload does not open, close or dispose it, and it opens no TransactionScope of its
        /// own.
        /// </summary>
        public async static Task UpdateOrderTransactionWithConnAsync(IEnumerable<Models.OrderTransactionModel> orderTransaction, int userId, string username, string ipAddress, int compId, OperationType operationType, DbConnection connection)
        {
            var log = new Cyrivel.Core.Helpers.LogHelper();
            log.Controller = "Helper";
            log.ClientIP = ipAddress;
            log.Username = username;
            log.Action = "UpdateOrderTransactionWithConnAsync";

            try
            {
                // A new context is built over the supplied connection, so the mapping below
                // applies only to this call's inserts.
                DapperPlusContext context = new DapperPlusContext(connection);
                // Registers the identity and the key-copy hook before any insert; the detail
                // inserts depend on OrderTranId having been filled in by this hook.
                context.Entity<a_order_tran>().Table("a_order_tran").Identity(x => x.OrderTranId).AfterAction((ActionType, x) => {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_order_tran_detail.ToList().ForEach(s => { s.OrderTranId = x.OrderTranId; });
                    }
                });
                var dapper_order_tran = new List<a_order_tran>();
                foreach (var tran in orderTransaction)
                {
                    // Applies the same OrderType-to-column routing as the first overload, with one
                    // header per model and one detail per TransactionDetail entry.
                    var order_tran = new a_order_tran()
                    {
                        TranType = operationType.GetEnumDescription(),
                        ReceivingId = tran.OrderType == OrderType.Receiving ? tran.TransactionId : null,
                        OrderId = tran.OrderType == OrderType.PurchaseOrder ? tran.TransactionId : null,
                        PickingId = tran.OrderType == OrderType.Picking ? tran.TransactionId : null,
                        DeliveryOrderId = tran.OrderType == OrderType.DeliveryOrder ? tran.TransactionId : null,
                        DiscrepancyId = tran.OrderType == OrderType.Discrepancy ? (int?)tran.TransactionId : null,
                        AdjustmentId = tran.OrderType == OrderType.Adjustment ? tran.TransactionId : null,
                        MiscId = tran.OrderType == OrderType.Miscellaneous ? tran.TransactionId : null,
                        TransactionBy = userId,
                        TransactionDate = DateTime.Now,
                        a_order_tran_detail = tran.TransactionDetail.Select(x => new a_order_tran_detail
                        {
                            ReceivingDetailId = tran.OrderType == OrderType.Receiving ? x.DetailId : null,
                            OrderDetailId = tran.OrderType == OrderType.PurchaseOrder ? x.DetailId : null,
                            PickingDetailId = tran.OrderType == OrderType.Picking ? x.DetailId : null,
                            DeliveryOrderDetailId = tran.OrderType == OrderType.DeliveryOrder ? x.DetailId : null,
                            DiscrepancyDetailId = tran.OrderType == OrderType.Discrepancy ? (int?)x.DetailId : null,
                            AdjustmentSerialId = tran.OrderType == OrderType.Adjustment ? x.DetailId : null,
                            MiscDetailId = tran.OrderType == OrderType.Miscellaneous ? x.DetailId : null,
                            JsonOldValue = x.JsonOldValue,
                            JsonNewValue = x.JsonNewValue,
                            IsEdited = x.IsEdited,
                        }).ToList()
                    };
                    dapper_order_tran.Add(order_tran);
                }

                // The header and detail bulk inserts run together inside
                // DeadlockResilience.DapperExtensions.pipeline.Execute, so whatever handling that
                // pipeline applies covers both statements as one unit.
                DeadlockResilience.DapperExtensions.pipeline.Execute(() => { context.BulkInsert(dapper_order_tran).AlsoBulkInsert(s => s.a_order_tran_detail); });
            }
            catch (Exception ex)
            {
                log.Log(compId, operationType.ToString(), "Error Transaction: " + Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex), null);
                // Rethrows after logging, so callers see the original exception.
                throw;
            }
        }
        /// <summary>
        /// Builds the entity graph but writes nothing. The caller gets the list back and runs the
        /// insert on the given context.
        /// </summary>
        public async static Task<List<a_order_tran>> UpdateOrderTransactionWithConnAsync2(IEnumerable<Models.OrderTransactionModel> orderTransaction, int userId, string username, string ipAddress, int compId, OperationType operationType, DapperPlusContext context, System.Data.Common.DbConnection connection)
        {
            var log = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Helper",
                ClientIP = ipAddress,
                Username = username,
                Action = "UpdateOrderTransactionWithConnAsync"
            };

            try
            {
                // This changes the mapping of the caller's shared context. Any a_order_tran
                // inserted later through that context also gets its identity read back and copied
                // into its details.
                context.Entity<a_order_tran>().Table("a_order_tran").Identity(x => x.OrderTranId).AfterAction((ActionType, x) => {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_order_tran_detail.ToList().ForEach(s => { s.OrderTranId = x.OrderTranId; });
                    }
                });
                var dapper_order_tran = new List<a_order_tran>();
                foreach (var tran in orderTransaction)
                {
                    // Uses the same routing as the other overloads; TransactionDate is read from
                    // DateTime.Now for each entry, so rows built in one call can carry slightly
                    // different times.
                    var order_tran = new a_order_tran()
                    {
                        TranType = operationType.GetEnumDescription(),
                        ReceivingId = tran.OrderType == OrderType.Receiving ? tran.TransactionId : null,
                        OrderId = tran.OrderType == OrderType.PurchaseOrder ? tran.TransactionId : null,
                        PickingId = tran.OrderType == OrderType.Picking ? tran.TransactionId : null,
                        DeliveryOrderId = tran.OrderType == OrderType.DeliveryOrder ? tran.TransactionId : null,
                        DiscrepancyId = tran.OrderType == OrderType.Discrepancy ? (int?)tran.TransactionId : null,
                        AdjustmentId = tran.OrderType == OrderType.Adjustment ? tran.TransactionId : null,
                        MiscId = tran.OrderType == OrderType.Miscellaneous ? tran.TransactionId : null,
                        TransactionBy = userId,
                        TransactionDate = DateTime.Now,
                        a_order_tran_detail = tran.TransactionDetail.Select(x => new a_order_tran_detail
                        {
                            ReceivingDetailId = tran.OrderType == OrderType.Receiving ? x.DetailId : null,
                            OrderDetailId = tran.OrderType == OrderType.PurchaseOrder ? x.DetailId : null,
                            PickingDetailId = tran.OrderType == OrderType.Picking ? x.DetailId : null,
                            DeliveryOrderDetailId = tran.OrderType == OrderType.DeliveryOrder ? x.DetailId : null,
                            DiscrepancyDetailId = tran.OrderType == OrderType.Discrepancy ? (int?)x.DetailId : null,
                            AdjustmentSerialId = tran.OrderType == OrderType.Adjustment ? x.DetailId : null,
                            MiscDetailId = tran.OrderType == OrderType.Miscellaneous ? x.DetailId : null,
                            JsonOldValue = x.JsonOldValue,
                            JsonNewValue = x.JsonNewValue,
                            IsEdited = x.IsEdited,
                        }).ToList()
                    };
                    dapper_order_tran.Add(order_tran);
                }

                // An empty orderTransaction yields an empty list, not null.
                return dapper_order_tran;
            }
            catch (Exception ex)
            {
                log.Log(compId, operationType.ToString(), "Error Transaction: " + Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex), null);
                // Unlike the other two methods, a failure here is logged and then swallowed, and
                // null is returned. Callers must check for null before passing the result to
                // BulkInsert.
                return null;
            }
        }

        /// <summary>
        /// The body looks up the serial by SerialId with Find, which checks entities the context
        /// already tracks before querying. Any exception from the lookup is caught and not
        /// rethrown, so callers see no failure.
        /// </summary>
        public static void UpdateSerialWarehouseTransaction(string TransactionId, string TranType, long SerialId, int PackageQty, int? OriginWarehouseId, int DestinationWarehouseId, decimal Qty, int TransactionWarehouseId, int UserId, string Remark)
        {
            var db = new CyrivelDataEntities();
            try
            {
                var serial = db.a_item_serial.Find(SerialId);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Works like UpdateSerialWarehouseTransaction, but takes zone ids in place of warehouse
        /// ids. The body again runs only the Find on SerialId, inside a catch that swallows errors.
        /// </summary>
        public static void UpdateSerialZoneTransaction(string TransactionId, string TranType, long SerialId, int PackageQty, int? OriginZoneId, int DestinationZoneId, decimal Qty, int TransactionWarehouseId, int UserId, string Remark)
        {
            var db = new CyrivelDataEntities();
            try
            {
                var serial = db.a_item_serial.Find(SerialId);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
