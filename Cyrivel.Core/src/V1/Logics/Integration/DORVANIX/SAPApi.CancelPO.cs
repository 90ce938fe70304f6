/*
 * Cancels a receiving record by reversing what it received. It first marks the receiving header as
 * cancelled, stamps every active detail and serial row as deactivated, and resets the linked item
 * serials in memory. While it does this it collects the distinct bin, item and UOM keys and the
 * negative-quantity serial transactions. It then opens a new transaction scope and, in order,
 * bulk-updates the serials, saves the Entity Framework changes, writes the transactions and
 * recomputes bin, zone and warehouse summaries. The result is a DetailedResponseFormat that
 * reports success or failure; only the persistence stage converts exceptions into a failure
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Newtonsoft.Json;
using Cyrivel.Data.Model;
using System.Transactions;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.Helpers;
using Serilog;
using System.Threading;
using Dapper;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Net.Http;
using System.Data;
using System.Data.Entity.Core.Metadata.Edm;
using System.Net.Http.Headers;
using System.Data.Entity;
using System.Web;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX {
    public partial class SAPApi {

        /// <summary>
        /// existReceiving must be tracked by db, because its header, detail and serial changes
        /// reach the database only through db.SaveChanges inside the scope. Its serials' a_bin and
        /// a_zone navigations are read directly during the loops.
        /// </summary>
        async private Task<DetailedResponseFormat> CancelPO(Int32 compId, Int32 userId, DorvanixOrderStatusJson data, Cyrivel.Core.V2.Helpers.LogHelper logger, CyrivelDataEntities db, a_receiving existReceiving) {
            // These header changes are made on the tracked entity and saved with the context below.
            existReceiving.IsCancelled = true;
            existReceiving.CancelledBy = userId;
            existReceiving.CancelledDate = DateTime.Now;
            DetailedResponseFormat resp = new DetailedResponseFormat();

            // The Dapper queries, the DapperPlus context and the InventoryHelper calls all run on
            // db's own underlying connection, so their work shares that connection with
            // SaveChanges.
            using (var connection = db.Database.Connection) {
                // These four lists are filled by the loops and used only after them. They hold the
                // serials to bulk-update, the distinct bin/item/UOM keys whose summaries must be
                // recomputed, and the transaction rows of each type.
                List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
                List<SummaryModelSimple> dapperBinSummaries = new List<SummaryModelSimple>();
                List<TransactionModel> dapperSerialTransactions = new List<TransactionModel>();
                List<TransactionModel> dapperSerialTransactionsForCancelTransferReceiving = new List<TransactionModel>();

                // An RDO-type ASN decides per serial using its received and missing flags and
                // whether its bin is in this receiving's warehouse. Every other document takes the
                // simpler path in the else branch.
                if (data.DocType == "ASN" && data.ASNType == "RDO") {
                    // Only active details and serials are visited. Rows that are already inactive
                    // keep their existing values and contribute no keys or transactions.
                    foreach (a_receiving_detail receivingDetail in existReceiving.a_receiving_detail.Where(s => s.IsActive)) {
                        receivingDetail.DeactivatedBy = userId;
                        receivingDetail.DeactivatedDate = DateTime.Now;
                        foreach (a_receiving_serial receivingSerial in receivingDetail.a_receiving_serial.Where(s => s.IsActive)) {
                            receivingSerial.DeactivatedBy = userId;
                            receivingSerial.DeactivatedDate = DateTime.Now;
                            receivingSerial.Remarks = null;
                            a_item_serial existSerial = receivingSerial.a_item_serial;
                            // ReservedFlag2 is cleared on every visited serial, whichever case
                            // below applies, including serials that match none of the cases.
                            existSerial.ReservedFlag2 = false;
                            // This case covers a serial that is received, not missing, and whose
                            // bin's zone belongs to the receiving's warehouse. Evaluating it
                            // requires the serial's a_bin and a_zone to be loaded.
                            if (existSerial.IsReceived == true && existSerial.IsMissing == false && existSerial.a_bin.a_zone.WarehouseId == existReceiving.WarehouseId) {
                                // The serial is reversed only if this receiving line itself
                                // recorded it as received.
                                if (receivingSerial.IsReceived) {
                                    existSerial.IsReceived = false;
                                    existSerial.ReceivedBy = null;
                                    // ReceivedDate is cleared only when it equals
                                    // ReservedDatetime3. For example, if both are 10:00 it becomes
                                    // null, but 09:00 against 10:00 keeps 09:00. This line must
                                    // run before ReservedDatetime3 is nulled two lines below.
                                    existSerial.ReceivedDate = existSerial.ReceivedDate == existSerial.ReservedDatetime3 ? null : existSerial.ReceivedDate;
                                    existSerial.ParentSerialId = null;
                                    existSerial.ReservedDatetime3 = null;
                                    // Unlike the missing-serial case below, this case also sets
                                    // the transit, issued and picked flags to true.
                                    existSerial.IsTransferTransit = true;
                                    existSerial.IsIssued = true;
                                    existSerial.IsPicked = true;

                                    // Dapper multi-mapping splits each row at the first ZoneId
                                    // column: the columns before it fill a_bin, the rest fill
                                    // a_zone, and the lambda attaches the zone to the bin. The
                                    // query reads the current bin of the serial.
                                    a_bin serialBin = (await connection.QueryAsync<a_bin, a_zone, a_bin>("select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId where BinId = @BinId", (bin, zone) => { bin.a_zone = zone; return bin; }, new { BinId = receivingSerial.a_item_serial.BinId }, null, true, "ZoneId")).FirstOrDefault();


                                    // Summary keys are deduplicated by bin, item and UOM. For
                                    // example, three serials of the same item and UOM in one bin
                                    // add a single entry. The (int) cast requires the detail's
                                    // ItemUomId to have a value.
                                    if (dapperBinSummaries.Find(s => s.BinDetail.BinId == serialBin.BinId && s.ItemMasterId == receivingDetail.ItemMasterId && s.ItemUomId == receivingDetail.ItemUomId) == null) {
                                        dapperBinSummaries.Add(new SummaryModelSimple {
                                            BinDetail = new BinDetailSimple {
                                                BinId = serialBin.BinId,
                                                ZoneId = serialBin.ZoneId,
                                                WarehouseId = serialBin.a_zone.WarehouseId,
                                            },
                                            ItemMasterId = receivingDetail.ItemMasterId,
                                            ItemUomId = (int)receivingDetail.ItemUomId
                                        });
                                    }

                                    // Qty is negated, so a serial with Qty 3 is written as -3. The
                                    // warehouse comes from the serial's tracked bin navigation,
                                    // not from the queried bin. TransactionId links the row to the
                                    // receiving serial.
                                    dapperSerialTransactionsForCancelTransferReceiving.Add(new TransactionModel {
                                        ItemSerialId = existSerial.ItemSerialId,
                                        ItemMasterId = existSerial.ItemMasterId,
                                        Qty = existSerial.Qty * -1,
                                        WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                        TransactionType = TransactionType.CancelTransferReceiving,
                                        Remark = existReceiving.ReceivingRefNo,
                                        IsReceivingSerial = true,
                                        TransactionId = receivingSerial.ReceivingSerialId
                                    });


                                }
                            }
                          
                            else if (existSerial.IsReceived == true && existSerial.IsMissing == false && existSerial.a_bin.a_zone.WarehouseId != existReceiving.WarehouseId) {
                                // A received serial that now sits in another warehouse only loses
                                // its parent link. Its received state is kept and it produces no
                                // summary key or transaction.
                                existSerial.ParentSerialId = null;
                            }
                            else if (existSerial.IsReceived == false && existSerial.IsMissing == true) {
                                // A missing, unreceived serial is reversed in the same way as the
                                // same-warehouse case. The exception is that its transit, issued
                                // and picked flags are left unchanged. It still yields a
                                // CancelTransferReceiving transaction.
                                if (receivingSerial.IsReceived) {
                                    existSerial.IsReceived = false;
                                    existSerial.ReceivedBy = null;
                                    existSerial.ReceivedDate = existSerial.ReceivedDate == existSerial.ReservedDatetime3 ? null : existSerial.ReceivedDate;
                                    existSerial.ParentSerialId = null;
                                    existSerial.ReservedDatetime3 = null;

                                    a_bin serialBin = (await connection.QueryAsync<a_bin, a_zone, a_bin>("select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId where BinId = @BinId", (bin, zone) => { bin.a_zone = zone; return bin; }, new { BinId = receivingSerial.a_item_serial.BinId }, null, true, "ZoneId")).FirstOrDefault();

                                    if (dapperBinSummaries.Find(s => s.BinDetail.BinId == serialBin.BinId && s.ItemMasterId == receivingDetail.ItemMasterId && s.ItemUomId == receivingDetail.ItemUomId) == null) {
                                        dapperBinSummaries.Add(new SummaryModelSimple {
                                            BinDetail = new BinDetailSimple {
                                                BinId = serialBin.BinId,
                                                ZoneId = serialBin.ZoneId,
                                                WarehouseId = serialBin.a_zone.WarehouseId,
                                            },
                                            ItemMasterId = receivingDetail.ItemMasterId,
                                            ItemUomId = (int)receivingDetail.ItemUomId
                                        });
                                    }

                                    dapperSerialTransactionsForCancelTransferReceiving.Add(new TransactionModel {
                                        ItemSerialId = existSerial.ItemSerialId,
                                        ItemMasterId = existSerial.ItemMasterId,
                                        Qty = existSerial.Qty * -1,
                                        WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                        TransactionType = TransactionType.CancelTransferReceiving,
                                        Remark = existReceiving.ReceivingRefNo,
                                        IsReceivingSerial = true,
                                        TransactionId = receivingSerial.ReceivingSerialId
                                    });
                                }
                            }
                            // Every visited serial is queued for the bulk update, including those
                            // where only ReservedFlag2 changed.
                            dapperItemSerial.Add(existSerial);
                        }
                    }

                } else {
                    // In this path every active detail and serial is deactivated in the same way,
                    // and reversal depends only on the two received flags.
                    foreach (a_receiving_detail receivingDetail in existReceiving.a_receiving_detail.Where(s => s.IsActive)) {
                        receivingDetail.DeactivatedBy = userId;
                        receivingDetail.DeactivatedDate = DateTime.Now;

                        foreach (a_receiving_serial receivingSerial in receivingDetail.a_receiving_serial.Where(s => s.IsActive)) {
                            receivingSerial.DeactivatedBy = userId;
                            receivingSerial.DeactivatedDate = DateTime.Now;
                            receivingSerial.Remarks = null;
                            a_item_serial existSerial = receivingSerial.a_item_serial;
                            existSerial.ReservedFlag2 = false;
                            // Both the receiving line and the item serial must be marked received.
                            // Here ReceivedDate is cleared unconditionally, unlike the RDO rule.
                            if (receivingSerial.IsReceived && existSerial.IsReceived) {
                                existSerial.IsReceived = false;
                                existSerial.ReceivedBy = null;
                                existSerial.ReceivedDate = null;
                                existSerial.ParentSerialId = null;
                                existSerial.ReservedDatetime3 = null;

                                a_bin serialBin = (await connection.QueryAsync<a_bin, a_zone, a_bin>("select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId where BinId = @BinId", (bin, zone) => { bin.a_zone = zone; return bin; }, new { BinId = receivingSerial.a_item_serial.BinId }, null, true, "ZoneId")).FirstOrDefault();

                                if (dapperBinSummaries.Find(s => s.BinDetail.BinId == serialBin.BinId && s.ItemMasterId == receivingDetail.ItemMasterId && s.ItemUomId == receivingDetail.ItemUomId) == null) {
                                    dapperBinSummaries.Add(new SummaryModelSimple {
                                        BinDetail = new BinDetailSimple {
                                            BinId = serialBin.BinId,
                                            ZoneId = serialBin.ZoneId,
                                            WarehouseId = serialBin.a_zone.WarehouseId,
                                        },
                                        ItemMasterId = receivingDetail.ItemMasterId,
                                        ItemUomId = (int)receivingDetail.ItemUomId
                                    });
                                }

                                // These rows use CancelReceiving and go to their own list, so that
                                // list is written in its own UpdateSerialTransaction call.
                                dapperSerialTransactions.Add(new TransactionModel {
                                    ItemSerialId = existSerial.ItemSerialId,
                                    ItemMasterId = existSerial.ItemMasterId,
                                    Qty = existSerial.Qty * -1,
                                    WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                    TransactionType = TransactionType.CancelReceiving,
                                    Remark = existReceiving.ReceivingRefNo,
                                    IsReceivingSerial = true,
                                    TransactionId = receivingSerial.ReceivingSerialId
                                });
                            }
                        
                            // As in the RDO path, every visited serial is bulk-updated whether or
                            // not it was reversed.
                            dapperItemSerial.Add(existSerial);
                        }
                    }
                }

                // Only the persistence stage is wrapped. An exception thrown during the collection
                // loops above reaches the caller directly, with the in-memory entity changes
                // already applied.
                try {
                    // RequiresNew starts a transaction independent of any ambient one, limited to
                    // five minutes. TransactionScopeAsyncFlowOption.Enabled lets the ambient
                    // transaction follow the awaits below onto their continuations.
                    TransactionOptions transactionOption = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
                    using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOption, TransactionScopeAsyncFlowOption.Enabled)) {
                        // The DapperPlus context runs over the same connection. The entity
                        // mappings below give each table name and identity column before any bulk
                        // operation runs.
                        using (var context = new Z.Dapper.Plus.DapperPlusContext(connection)) {
                            context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log")
                                .Identity(x => x.WarehouseSummaryLogId);
                            // The log collection is ignored as a column. AfterAction copies the
                            // summary's identity onto its child logs, so AlsoBulkMerge writes the
                            // logs with the parent key.
                            context.Entity<a_warehouse_summary>().Table("a_warehouse_summary")
                                .Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log)
                                .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) => {
                                    // After an insert or update, for example one that gives a
                                    // summary WarehouseSummaryId 42, each of its logs receives 42.
                                    // Other action kinds leave the logs untouched.
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                        x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                });
                            context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                            context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId)
                                .Ignore(x => x.a_zone_summary_log).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) => {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                        x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                });
                            context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                            context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId)
                                                                    .Ignore(x => x.a_bin_summary_log).AfterAction(
                                                                        (Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x)
                                                                            => {
                                                                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                                                                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                                                            });

                            // The serial rows go through BulkUpdate inside the shared pipeline,
                            // which DapperExtensions sets up, with the receiving changes tracked by db.
                            DapperExtensions.pipeline.Execute(() => {
                                // The serial bulk update runs before SaveChanges. SaveChanges then
                                // persists the header cancellation and the detail and serial
                                // deactivations tracked by db.
                                context.BulkUpdate(dapperItemSerial);
                                db.SaveChanges();
                            });

                            // Each list is written only if non-empty, with its own DateTime.Now
                            // formatted to 17 digits down to milliseconds. The two lists may
                            // therefore receive equal or different stamps.
                            if (dapperSerialTransactions.Count > 0) {
                                DateTime now = DateTime.Now;
                                InventoryHelper.UpdateSerialTransaction(now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions, userId, connection, context);
                            }
                            if (dapperSerialTransactionsForCancelTransferReceiving.Count > 0) {
                                DateTime now = DateTime.Now;
                                InventoryHelper.UpdateSerialTransaction(now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForCancelTransferReceiving, userId, connection, context);
                            }

                            // Summaries are recomputed only when at least one serial was reversed.
                            // The order is bin, then zone, then warehouse, and each helper is
                            // given the same collected keys and the shared connection.
                            try {
                                if (dapperBinSummaries.Count > 0) {
                                    InventorySummary inventorySumary = new InventorySummary();

                                    inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, connection).ConfigureAwait(false);
                                    if (inventorySumary.BinSummaryList.Any()) {
                                        // Each level is merged only when its helper returned rows.
                                        // Logs are merged after their parents so that the
                                        // AfterAction key copy has already happened.
                                        context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                    }
                                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                    if (inventorySumary.ZoneSummaryList.Any()) {
                                        context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                    }
                                    inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                    if (inventorySumary.WarehouseSummaryList.Any()) {
                                        context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                    }
                                }
                            } catch (Exception dapperException) {
                                // The keys are logged for diagnosis and the exception is rethrown.
                                // The outer catch then reports failure and the scope is left
                                // without Complete.
                                if (dapperBinSummaries.Any()) {
                                    logger.LogUpdateSummaryException(dapperException, dapperBinSummaries);
                                }
                                throw;
                            }
                        }
                        // Complete is reached only after every write above has succeeded. If the
                        // scope is disposed without it, the work enlisted in the transaction is
                        // rolled back.
                        scope.Complete();
                        // The success response is built before the scope is disposed. If the
                        // commit at disposal throws, the outer catch replaces this response with a
                        // failure.
                        resp = new DetailedResponseFormat {
                            Identifier = data.OrderNumber,
                            Success = true,
                            Message = data.ASNType + " " + data.DocType + " Order (" + data.OrderNumber + ") cancelled",
                        };
                    }
                    // This log entry is written after the scope has been disposed, so it is not
                    // part of the transaction.
                    await logger.LogAsync(compId, "CancelPO", data.ASNType + " " + data.DocType + " Order (" + data.OrderNumber + ") cancelled");
                } catch (Exception e) {
                    // The exception is recorded both through the supplied logger and through
                    // Serilog, with the order number and document type attached. The caller
                    // receives Success = false instead of an exception.
                    logger.ExceptionLog(compId, "CancelPO", e);
                    Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(e)).ForContext("ExceptionMessage2", e, true)
                        .Error(e, "Order Number: {RefNo1}, Doc Type: {RefNo2} hit an exception error", data.OrderNumber, data.DocType);
                    resp = new DetailedResponseFormat {
                        Identifier = data.OrderNumber,
                        Success = false,
                        Message = data.ASNType + " " + data.DocType + " Order (" + data.OrderNumber + ") hit an exception error! Please contact the administrator.",
                    };
                }
            }
            // Both the try path and the catch path assign resp, so the initial empty instance is
            // never what gets returned.
            return resp;
        }

      }
}
