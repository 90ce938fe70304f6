/*
 * Closes a receiving record for an ASN order by marking it closed and received and moving each
 * qualifying received serial into the warehouse's receiving staging bin. It also finds or creates
 * pallet records named by the serials' remarks. All changes are first collected in memory, then
 * written inside one new transaction scope that shares the EF context's connection. Inside that
 * scope the code saves the pallets and tracked entity changes, records receiving-putaway
 * transactions, and refreshes the bin, zone and warehouse summaries in that order. PO and RDO
 * orders differ only in which serials qualify and which transaction list they feed. Failures
 * inside the scope are logged and returned as an unsuccessful response instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using LicenseManager;
using Newtonsoft.Json;
using Dapper;
using static Cyrivel.Core.Helpers.StandardHelper;
using Microsoft.AspNet.SignalR;
using Cyrivel.Sync;
using System.Collections.Concurrent;
using Z.Dapper.Plus;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass;
using System.Transactions;
using Cyrivel.Core.V2.Models;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {

        /// <summary>
        /// Returns a response naming data.OrderNumber. Success is true only once the transaction
        /// scope has completed; any exception inside the try block becomes Success false.
        /// existReceiving must be tracked by db, because its changes are persisted only through
        /// db.SaveChanges.
        /// </summary>
        private async Task<DetailedResponseFormat> ClosePO(int compId, int userId, DorvanixOrderStatusJson data, Cyrivel.Core.V2.Helpers.LogHelper logger, CyrivelDataEntities db, a_receiving existReceiving)
        {
            DetailedResponseFormat resp = new DetailedResponseFormat();

            // Fetched once, so every serial and new or existing pallet handled in this call lands
            // in the same bin. Its a_zone supplies the warehouse id used for the summaries and
            // transactions.
            a_bin receivingStagingBin = await GetStagingBinLocationWithConnAsync(existReceiving.WarehouseId, true, false, false, false);
            // These closure fields change only the tracked entity; they reach the database at
            // db.SaveChanges inside the scope. If that write fails, they stay changed in memory
            // only.
            existReceiving.IsClosed = true;
            existReceiving.ClosedBy = userId;
            existReceiving.ClosedDate = DateTime.Now;

            existReceiving.IsReceived = true;
            existReceiving.ReceivedBy = userId;
            existReceiving.ReceivedDate = DateTime.Now;

            // Every write and query in this method uses this connection: the Dapper pallet query,
            // the DapperPlus context and db.SaveChanges. The using block disposes it when the
            // method returns.
            using (DbConnection connection = db.Database.Connection)
            {
                DateTime now;
                // Collection lists are filled by the PO or RDO branch and consumed only inside the
                // transaction scope.
                List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
                List<SummaryModelSimple> dapperBinSummaries = new List<SummaryModelSimple>();
                var dapperSerialTransactions = new List<TransactionModel>();
                var dapperSerialTransactionsForTransferReceiving = new List<TransactionModel>();
                var dapperSerialTransactionsForDiscrepancyAutoIssance = new List<TransactionModel>();

                List<a_item_serial> dapperItemSerialContainer = new List<a_item_serial>();
                // Keyed by ItemSerialId, with the receiving serial's Remarks as the value; the
                // remarks are read as pallet codes.
                Dictionary<long, string> itemSerialContainerLookup = new Dictionary<long, string>();
                // Holds pallets that already exist in the database; their BinId is moved to the
                // staging bin before they are merged back.
                List<a_item_serial> itemSerialContainerList = new List<a_item_serial>();

                // Only the two ASN branches collect work. Any other DocType/ASNType pair leaves
                // every list empty, yet the closure flags are still saved and a success is
                // returned.
                if (data.DocType == "ASN" && data.ASNType == "PO")
                {
                    foreach (a_receiving_detail receivingDetail in existReceiving.a_receiving_detail.Where(s => s.IsActive))
                    {
                        foreach (a_receiving_serial receivingSerial in receivingDetail.a_receiving_serial.Where(s => s.IsActive))
                        {
                            var itemSerial = receivingSerial.a_item_serial;

                            // A serial qualifies when its receiving line is received but the item
                            // serial is not yet marked received. Serials handled by an earlier
                            // close are therefore skipped.
                            if (receivingSerial.IsReceived && !itemSerial.IsReceived)
                            {
                                // Dictionary.Add throws if the same ItemSerialId appears twice.
                                // Because this runs before the try block, that exception reaches
                                // the caller rather than becoming a failed response.
                                itemSerialContainerLookup.Add(itemSerial.ItemSerialId, receivingSerial.Remarks);

                                itemSerial.BinId = receivingStagingBin.BinId;
                                itemSerial.IsReceived = true;
                                itemSerial.ReceivedDate = DateTime.Now;
                                itemSerial.ReceivedBy = receivingSerial.ReceivedBy;
                                // Both ReceivedDate and ReservedDatetime3 take separate
                                // DateTime.Now reads, so they can differ by a few ticks.
                                itemSerial.ReservedDatetime3 = DateTime.Now;

                                dapperItemSerial.Add(itemSerial);

                                // One summary key per bin, item master and UOM. For example, three
                                // serials of item 5 in UOM 2 produce a single entry, so each
                                // summary row is recalculated once. ItemUomId.Value requires the
                                // receiving line to have a UOM.
                                if (dapperBinSummaries.Find(f => f.BinDetail.BinId == receivingStagingBin.BinId && f.ItemMasterId == receivingDetail.ItemMasterId && f.ItemUomId == receivingDetail.ItemUomId.Value) == null)
                                {
                                    dapperBinSummaries.Add(new SummaryModelSimple
                                    {
                                        BinDetail = new BinDetailSimple
                                        {
                                            BinId = receivingStagingBin.BinId,
                                            ZoneId = receivingStagingBin.ZoneId,
                                            WarehouseId = receivingStagingBin.a_zone.WarehouseId
                                        },
                                        ItemMasterId = receivingDetail.ItemMasterId,
                                        ItemUomId = receivingDetail.ItemUomId.Value
                                    });
                                }

                                // TransactionId carries the receiving serial id, and
                                // IsReceivingSerial marks the row as coming from a receiving
                                // serial. PO serials go to their own list, separate from RDO ones.
                                dapperSerialTransactions.Add(new TransactionModel
                                {
                                    ItemSerialId = itemSerial.ItemSerialId,
                                    ItemMasterId = itemSerial.ItemMasterId,
                                    Qty = itemSerial.Qty,
                                    WarehouseId = receivingStagingBin.a_zone.WarehouseId,
                                    TransactionType = TransactionType.ReceivingPutaway,
                                    Remark = existReceiving.ReceivingRefNo,
                                    IsReceivingSerial = true,
                                    TransactionId = receivingSerial.ReceivingSerialId
                                });
                            }
                        }
                    }

                    if (itemSerialContainerLookup.Count > 0)
                    {
                        // Several serials can share one pallet. The distinct codes are looked up
                        // once, and only the codes not found as pallets are created below. A
                        // serial received without a code goes on no pallet.
                        var containerList = itemSerialContainerLookup.Values.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray();

                        // Dapper expands the array into an IN list, so one round trip fetches
                        // every matching pallet. An empty array matches no rows.
                        var itemSerialContainersInDB = await connection.QueryAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE Serial IN @Serials AND IsPallet;", new { Serials = containerList });
                        itemSerialContainerList = itemSerialContainersInDB.AsList();
                        foreach (var item in itemSerialContainerList)
                        {
                            item.BinId = receivingStagingBin.BinId;
                        }

                        // For example, remarks "P1", "P1", "P2" and "" give containerList {P1,
                        // P2}. If P1 already exists as a pallet, only P2 is created.
                        var newContainerToAdd = containerList.Except(itemSerialContainerList.Select(s => s.Serial)).ToArray();
                        foreach (var containerCode in newContainerToAdd)
                        {
                            // New pallets carry Qty 1 and HasChild true. Their ItemSerialId is
                            // left unset because the Identity mapping reads the database-generated
                            // key back after the merge.
                            dapperItemSerialContainer.Add(new a_item_serial
                            {
                                BinId = receivingStagingBin.BinId,
                                Serial = containerCode,
                                Qty = decimal.One,
                                IsPallet = true,
                                HasChild = true,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            });
                        }
                    }
                }

                // This mirrors the PO branch with two differences. A serial qualifies by its
                // status instead of its IsReceived flag, and an existing received date is kept.
                if (data.DocType == "ASN" && data.ASNType == "RDO")
                {
                    foreach (a_receiving_detail receivingDetail in existReceiving.a_receiving_detail.Where(s => s.IsActive))
                    {
                        foreach (a_receiving_serial receivingSerial in receivingDetail.a_receiving_serial.Where(s => s.IsActive))
                        {
                            var itemSerial = receivingSerial.a_item_serial;
                            // The status comes from DCApi and is compared only with Active below.
                            var status = DCApi.GetItemSerialStatus(itemSerial);

                            if (receivingSerial.IsReceived && status == DCApi.ItemSerialStatus.Active) //RDO Allow partial receive
                            {
                                itemSerialContainerLookup.Add(itemSerial.ItemSerialId, receivingSerial.Remarks);

                                itemSerial.BinId = receivingStagingBin.BinId;
                                itemSerial.IsReceived = true;
                                // A serial that already has a received date from an earlier
                                // partial receipt keeps its original date and receiver. Only
                                // ReservedDatetime3 is refreshed.
                                if (!itemSerial.ReceivedDate.HasValue)
                                {
                                    itemSerial.ReceivedDate = DateTime.Now;
                                    itemSerial.ReceivedBy = receivingSerial.ReceivedBy;
                                }
                                itemSerial.ReservedDatetime3 = DateTime.Now;

                                dapperItemSerial.Add(itemSerial);

                                // Same per-bin, item and UOM de-duplication as the PO branch. Here
                                // the nullable ItemUomId is compared directly, while .Value is
                                // still read when the entry is created.
                                if (dapperBinSummaries.Find(f => f.BinDetail.BinId == receivingStagingBin.BinId && f.ItemMasterId == receivingDetail.ItemMasterId && f.ItemUomId == receivingDetail.ItemUomId) == null)
                                {
                                    dapperBinSummaries.Add(new SummaryModelSimple
                                    {
                                        BinDetail = new BinDetailSimple
                                        {
                                            BinId = receivingStagingBin.BinId,
                                            ZoneId = receivingStagingBin.ZoneId,
                                            WarehouseId = receivingStagingBin.a_zone.WarehouseId
                                        },
                                        ItemMasterId = receivingDetail.ItemMasterId,
                                        ItemUomId = receivingDetail.ItemUomId.Value
                                    });
                                }

                                // These rows go to a list kept apart from the PO list, so each
                                // list gets its own timestamp when the transactions are written.
                                dapperSerialTransactionsForTransferReceiving.Add(new TransactionModel
                                {
                                    ItemSerialId = itemSerial.ItemSerialId,
                                    ItemMasterId = itemSerial.ItemMasterId,
                                    Qty = itemSerial.Qty,
                                    WarehouseId = receivingStagingBin.a_zone.WarehouseId,
                                    TransactionType = TransactionType.ReceivingPutaway,
                                    Remark = existReceiving.ReceivingRefNo,
                                    TransactionId = receivingSerial.ReceivingSerialId,
                                    IsReceivingSerial = true
                                });
                            }
                        }
                    }

                    // Same pallet lookup and creation as the PO branch, using the RDO serials'
                    // remarks.
                    if (itemSerialContainerLookup.Count > 0)
                    {
                        var containerList = itemSerialContainerLookup.Values.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray();

                        var itemSerialContainersInDB = await connection.QueryAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE Serial IN @Serials AND IsPallet;", new { Serials = containerList });
                        itemSerialContainerList = itemSerialContainersInDB.AsList();
                        foreach (var item in itemSerialContainerList)
                        {
                            item.BinId = receivingStagingBin.BinId;
                        }

                        var newContainerToAdd = containerList.Except(itemSerialContainerList.Select(s => s.Serial)).ToArray();
                        foreach (var containerCode in newContainerToAdd)
                        {
                            dapperItemSerialContainer.Add(new a_item_serial
                            {
                                BinId = receivingStagingBin.BinId,
                                Serial = containerCode,
                                Qty = decimal.One,
                                IsPallet = true,
                                HasChild = true,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            });
                        }
                    }
                }
                // Only work inside this try block is turned into a failed response; preparation
                // errors above propagate to the caller.
                try
                {
                    var transactionOptions = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
                    // RequiresNew starts a transaction independent of any ambient one, and async
                    // flow keeps it across the awaits below. If Complete is not reached, disposing
                    // the scope rolls back the enlisted work. Work still running after five
                    // minutes aborts the transaction.
                    using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        using (var context = new DapperPlusContext(connection))
                        {
                            // Maps the generated key so that newly inserted pallets get their
                            // ItemSerialId filled in after the bulk merge.
                            context.Entity<a_item_serial>().Identity(s => s.ItemSerialId);

                            context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                            // Ignore keeps the log collection out of the column mapping. After an
                            // insert or merge, the hook copies the parent's generated
                            // WarehouseSummaryId onto each child log, so the later AlsoBulkMerge
                            // writes logs that point at the right summary row. The zone and bin
                            // mappings below follow the same pattern.
                            context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                            context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                            context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                            context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                            context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                            // The pallets, and the receiving and serial changes tracked by db,
                            // are written through the shared pipeline under its execution policy.
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                // Existing pallets are merged with their new staging BinId, and
                                // new pallets are inserted.
                                context.BulkMerge(itemSerialContainerList);
                                context.BulkMerge(dapperItemSerialContainer);
                                context.SaveChanges();
                                // Writes everything the EF context tracks, including the receiving
                                // closure fields and the item serial edits made in the branches
                                // above.
                                db.SaveChanges();
                            });

                            // Each list is written only when non-empty, with its own timestamp
                            // taken just before the call. The format yields 17 digits, down to
                            // milliseconds.
                            if (dapperSerialTransactions.Count > 0)
                            {
                                now = DateTime.Now;
                                InventoryHelper.UpdateSerialTransaction(now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions, userId, connection, context);
                            }

                            if (dapperSerialTransactionsForDiscrepancyAutoIssance.Count > 0)
                            {
                                now = DateTime.Now;
                                InventoryHelper.UpdateSerialTransaction(now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForDiscrepancyAutoIssance, userId, connection, context);
                            }

                            if (dapperSerialTransactionsForTransferReceiving.Count > 0)
                            {
                                now = DateTime.Now;
                                InventoryHelper.UpdateSerialTransaction(now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForTransferReceiving, userId, connection, context);
                            }

                            // The summaries are refreshed after the serials and transactions are
                            // written, inside the same scope, so the recount sees this close's
                            // changes.
                            try
                            {
                                if (dapperBinSummaries.Any())
                                {
                                    var inventorySumary = new InventorySummary();
                                    // Bin summaries are computed for the collected keys over the
                                    // same connection, then merged together with their log rows.
                                    inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, connection).ConfigureAwait(false);
                                    if (inventorySumary.BinSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                    }

                                    // Zone and then warehouse summaries are derived from the same
                                    // bin keys. Each level is merged only when the helper returns
                                    // rows.
                                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                    if (inventorySumary.ZoneSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                    }

                                    inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                    if (inventorySumary.WarehouseSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failing summary keys are logged before rethrowing. The outer
                                // catch then builds the failure response, and the scope is
                                // disposed without Complete.
                                logger.LogUpdateSummaryException(ex, dapperBinSummaries);
                                throw;
                            }
                        }

                        // Commits everything written in the scope. The success response is built
                        // only after this call.
                        scope.Complete();

                        // For example, ASNType "PO", DocType "ASN" and OrderNumber "1001" give the
                        // message "PO ASN Order (1001) closed".
                        resp = new DetailedResponseFormat
                        {
                            Identifier = data.OrderNumber,
                            Success = true,
                            Message = data.ASNType + " " + data.DocType + " Order (" + data.OrderNumber + ") closed",
                        };
                    }

                    // This runs after the scope is disposed, so it is outside the transaction. If
                    // it throws, the catch below replaces the success response with a failure even
                    // though the commit has happened.
                    await logger.LogAsync(compId, "ClosePO", data.ASNType + " " + data.DocType + " Order (" + data.OrderNumber + ") closed");
                }
                catch (Exception ex)
                {
                    // The exception is recorded both through the injected logger and through
                    // Serilog, which carries the order number and doc type as properties.
                    logger.ExceptionLog(compId, "ClosePO", ex);

                    Serilog.Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                        .ForContext("ExceptionMessage2", ex, true)
                        .Error(ex, "Order Number: {RefNo1}, Doc Type: {RefNo2} hit an exception error", data.OrderNumber, data.DocType);

                    // The caller gets a failure response instead of an exception, with a generic
                    // message that contains no exception detail.
                    resp = new DetailedResponseFormat
                    {
                        Identifier = data.OrderNumber,
                        Success = false,
                        Message = data.ASNType + " " + data.DocType + " Order (" + data.OrderNumber + ") hit an exception error! Please contact the administrator.",
                    };
                }

                // This returns the default empty response only when the try block finishes without
                // setting resp, which the code above does not allow.
                return resp;
            }
        }
    }
}
