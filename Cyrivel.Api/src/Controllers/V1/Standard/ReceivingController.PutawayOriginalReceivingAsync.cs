/*
 * Handles a putaway request for serialised stock against one receiving detail: it checks the
 * scanned serials, marks each one received, raises the detail's counts, and returns at once while
 * follow-up work runs in the background. A first pass checks every serial against the caller's
 * warehouse before anything is written. A second pass opens a fresh data context for each serial
 * and updates the receiving detail the request names. It also writes before-and-after revision
 * logs, stamps any receiving-exceed record, and collects serial snapshots, transaction logs and
 * per-item summaries. The background task reloads the affected receivings with Dapper, records the
 * order transaction, can post the collected EPCs, and refreshes the bin's inventory summaries.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Dtos;
using Cyrivel.Core.Development;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using static Cyrivel.Core.Helpers.StandardHelper;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        public async Task<JsonResult> PutawayOriginalReceivingAsync([FromBody] JsonItemSerialList receivingList)
        {
            // The logger is used only inside the background task, so failures there are logged
            // rather than returned to the caller.
            var Logger = new LogHelper(LogHelper.SystemCode.HHT_API2);

            #region GlobalVariable, Serial Info, Mark Inactive Old Serial & Epc

            // The warehouse comes from the caller's token. It is checked against each serial's bin
            // zone in the first pass and stamped on each serial in the second.
            var wareHouse = await GetWareHouseByJWT();
            var orderTran = new List<OrderTransactionModel>();
            var userId = _userService.GetUserId();
            var userName = _userService.GetUserName();
            var ipAddress = _userService.GetIpAddress();
            var compId = _userService.GetUserCompanyId();
            var serialList = new List<JsonItemSerial>();
            var summaries = new List<SummaryModel>();
            // The response is returned at the end unchanged. It reports nothing about the updates
            // or the background work.
            var response = new JsonBatchResponse();

            // One bin lookup serves the whole request, so every summary built below points at this
            // same bin object.
            var receivingBin = await GetTbBinAsync(wareHouse.WarehouseCode, receivingList.Bin);

            // All serials pass through this check before the second loop writes anything. A serial
            // passes only if it exists, matches by serial number or EPC, is active and not yet
            // received, and sits in a bin whose zone belongs to the caller's warehouse. Each
            // failing case calls its own helper with true. The passing case calls the duplicate
            // helper with false.
            foreach (var serial in receivingList.ItemSerialList)
            {
                // The lookup takes both the EPC and the serial number, so the next condition
                // confirms that at least one of them matches what was scanned.
                var itemSerial = await GetTbItemSerialAsync(serial.EpcNo, serial.SerialNo);
                if (itemSerial != null)
                    if (itemSerial.Serial == serial.SerialNo || itemSerial.EncodedEPC == serial.EpcNo)
                        if (itemSerial.IsReceived == false && itemSerial.IsActive == true)
                            if (itemSerial.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)
                                ThrowApiExceptionIfSerialEpcAreDuplicate(false);
                            else
                                ThrowApiExceptionIfSerialWarehouseMismatched(true);
                        else
                            ThrowApiExceptionIfSerialIsReceived(true);
                    else
                        ThrowApiExceptionIfSerialIsNotFound(true);
                else
                    ThrowApiExceptionIfSerialIsNotFound(true);
            }

            #endregion

            foreach (var serial in receivingList.ItemSerialList)
            {
                var itemMaster = await GetTbItemMasterAsync(serial.ItemCode);
                var uomMaster = await GetTbItemUomAsync(serial.IUom);

                // Each entry in the request gets the ids resolved for its own item and unit of
                // measure. Lines 356 to 362 group on these values.
                serial.ItemMasterId = itemMaster.ItemMasterId;
                serial.ItemUomId = uomMaster.ItemUomId;

                // A new context per serial means each query below sees the counts saved by the
                // previous serial. The context is disposed at the end of the iteration.
                using var context = new CyrivelDataEntities();

                // Only details with an outstanding quantity are loaded. For example, with Qty 3
                // and ReceivedQty 2, the first serial raises ReceivedQty to 3. The next serial's
                // query then leaves that detail out, so nothing is updated for it.
                var receivingDetails = await context.a_receiving_detail
                    .Where(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId &&
                                x.Qty - x.ReceivedQty > 0).ToListAsync();

                #region Update a_receiving, a_receiving_detail, a_receiving_serial

                foreach (var receivingDetail in receivingDetails)
                {
                    // The query filters only by item and unit of measure, so this check limits the
                    // update to the receiving and detail named in the request. Any other
                    // outstanding details are skipped.
                    if (receivingList.ReceivingId == receivingDetail.ReceivingId &&
                        receivingList.ReceivingDetailId == receivingDetail.ReceivingDetailId)
                    {
                        var receivingSerial = await GetTbReceivingSerialAsync(receivingDetail.ReceivingDetailId,
                            serial.SerialNo, serial.EpcNo);
                        var receiving = await context.a_receiving.Where(x =>
                            x.ReceivingId == receivingList.ReceivingId && x.IsActive).FirstOrDefaultAsync();

                        //store revision log before update
                        await context.StoreRevisionChangeLogAsync(
                            JsonConvert.SerializeObject(new OrderTransactionModel
                            {
                                TransactionId = receivingList.ReceivingId,
                                TransactionDetail = new List<OrderTransactionDetailModel>
                                {
                                    new()
                                    {
                                        DetailId = receivingDetail.ReceivingDetailId,
                                        JsonOldValue = JsonConvert.SerializeObject(receivingDetail)
                                    }
                                }
                            }),
                            Table.a_receiving, receivingList.ReceivingId, ActionType.Update, userId, userName);

                        receivingSerial.IsReceived = true;
                        // Each serial counts as one unit, so ReceivedSerial and ReceivedQty both
                        // rise by one. For example, with Qty 5 and ReceivedQty 4, the detail
                        // reaches 5 and is no longer outstanding.
                        receivingDetail.ReceivedSerial++;
                        receivingDetail.ReceivedQty++;
                        receivingDetail.PostBy = userName;
                        receivingDetail.PostDate = DateTime.UtcNow;
                        await context.SaveChangesAsync(true);

                        //store revision log after update
                        await context.StoreRevisionChangeLogAsync(
                            JsonConvert.SerializeObject(new OrderTransactionModel
                            {
                                TransactionId = receivingList.ReceivingId,
                                TransactionDetail = new List<OrderTransactionDetailModel>
                                {
                                    new()
                                    {
                                        DetailId = receivingDetail.ReceivingDetailId,
                                        JsonOldValue =
                                            JsonConvert.SerializeObject(context.a_receiving_detail.Find(receivingDetail
                                                .ReceivingDetailId))
                                    }
                                }
                            }),
                            Table.a_receiving, receivingList.ReceivingId, ActionType.Update, userId, userName);

                        var itemSerial = await GetTbItemSerialAsync(serial.EpcNo, serial.SerialNo);

                        // The serial takes the caller's warehouse from the token, not a value from
                        // the request.
                        itemSerial.WarehouseId = wareHouse.WarehouseId;

                        #region Receiving Exceed

                        // When an exceed record exists for this EPC, it gets the header's ids and
                        // references and is marked put away by the current user.
                        var receivingExceed = await GetReceivingExceedAsync(itemSerial.EncodedEPC, true);

                        if (receivingExceed != null)
                        {
                            receivingExceed.ReceivingId = receiving.ReceivingId;
                            // This links the record to the header's first detail, not necessarily
                            // the one just updated. It is null when the header has no details.
                            receivingExceed.ReceivingDetailId = receiving.a_receiving_detail.FirstOrDefault()
                                ?.ReceivingDetailId;
                            receivingExceed.Ref1 = receiving.ReferenceNo1;
                            receivingExceed.Ref2 = receiving.ReferenceNo2;
                            receivingExceed.Ref3 = receiving.ReferenceNo3;
                            receivingExceed.Ref4 = receiving.ReferenceNo4;
                            receivingExceed.Ref5 = receiving.ReferenceNo5;
                            receivingExceed.PutawayBy = _userService.GetUserName();
                            receivingExceed.PutawayDate = DateTime.UtcNow;
                            receivingExceed.IsPutaway = true;
                            await context.SaveChangesAsync(true);
                        }

                        #endregion

                        // The snapshot copies the serial's fields after the warehouse is set. Only
                        // the EncodedEPC values are read later, when they are posted in the
                        // background.
                        serialList.Add(new JsonItemSerial
                        {
                            AdjustedDate = itemSerial.AdjustedDate,
                            AdjustedQty = itemSerial.AdjustedQty,
                            AdjustedReasonCode = itemSerial.AdjustedReasonCode,
                            CompanyId = itemSerial.CompanyId,
                            EncodedEPC = itemSerial.EncodedEPC,
                            EPCType = itemSerial.EPCType,
                            GRNId = itemSerial.GRNId,
                            GRNDId = itemSerial.GRNDId,
                            IPODId = itemSerial.IPODId,
                            IsActive = itemSerial.IsActive,
                            IsAdjusted = itemSerial.IsAdjusted,
                            IsCancel = itemSerial.IsCancel,
                            IsChecked = itemSerial.IsChecked,
                            IsDisposed = itemSerial.IsDisposed,
                            IsProblemSerial = itemSerial.IsProblemSerial,
                            IsQuarantine = itemSerial.IsQuarantine,
                            IsQuarantined = itemSerial.IsQuarantined,
                            IsRead = itemSerial.IsRead,
                            IsSelected = itemSerial.IsSelected,
                            IsSet = itemSerial.IsSet,
                            IsSO = itemSerial.IsSO,
                            IsSTC = itemSerial.IsSTC,
                            ItemMasterId = itemSerial.ItemMasterId,
                            Serial = itemSerial.Serial,
                            SerialId = itemSerial.SerialId,
                            STCDId = itemSerial.STCDId,
                            StockTakeSerialId = itemSerial.StockTakeSerialId,
                            WarehouseId = itemSerial.WarehouseId
                        });

                        #region Order Transaction & Change Log

                        // An entry is added only while the list is empty, and every entry uses the
                        // request's receiving, so the list never holds more than one transaction.
                        if (orderTran.Any())
                        {
                            var transaction = orderTran.FirstOrDefault(x => x.TransactionId == receiving.ReceivingId);

                            if (transaction != null)
                                foreach (var detail in receiving.a_receiving_detail.ToList())
                                {
                                    var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x =>
                                        x.DetailId == detail.ReceivingDetailId);

                                    if (transactionDetail != null)
                                    {
                                        transactionDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                        // IsEdited is true when the stored JSON and the current
                                        // detail's JSON differ. For example, ReceivedQty 9 before
                                        // and 10 after gives true.
                                        transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(
                                            transactionDetail.JsonNewValue);
                                    }
                                }
                        }
                        else
                        {
                            // The new transaction carries the header's number and company with the
                            // fixed type "Receiving". The loop that follows fills new values for
                            // any details it already lists.
                            orderTran.Add(new OrderTransactionModel
                            {
                                TransactionId = receiving.ReceivingId,
                                Transaction = receiving.ReceivingNo,
                                TransactionType = "Receiving",
                                Company = receiving.CompanyCode
                            });

                            foreach (var detail in receiving.a_receiving_detail.ToList())
                            {
                                var transaction = orderTran.FirstOrDefault(x => x.TransactionId == receiving.ReceivingId);

                                if (transaction != null)
                                {
                                    var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x =>
                                        x.DetailId == detail.ReceivingDetailId);

                                    if (transactionDetail != null)
                                    {
                                        transactionDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                        transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(
                                            transactionDetail.JsonNewValue);
                                    }
                                }
                            }
                        }

                        #endregion
                    }
                }

                #endregion

                #region Update Summary

                // This runs once per scanned serial, even when no receiving detail matched.
                var s = new SummaryModel
                {
                    Bin = receivingBin,
                    ItemMasterId = itemMaster.ItemMasterId
                };

                // Summaries are keyed by ItemMasterId. A repeated item appends the bin's first
                // pallet entry to the existing summary instead of adding a second summary.
                var j = summaries.FirstOrDefault(x => x.ItemMasterId == s.ItemMasterId);

                if (j == null)
                    summaries.Add(s);
                else
                    j.Bin.a_item_summary_pallet.Add(
                        s.Bin.a_item_summary_pallet.FirstOrDefault());

                #endregion
            }

            #region Update Order Transaction, Posting & Inventory

            // The task is started and not awaited, so the method returns before any of this work
            // finishes. Errors inside it never reach the response.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A context is created only to borrow its connection. The using block disposes
                    // that connection when the query work is done.
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        var sql =
                            "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.receivingid in @Orders";

                        // Dapper expands the collection of order ids into the IN list and splits
                        // each row at ReceivingDetailId. Each row yields its own header holding
                        // just that row's detail.
                        var receivings = connection.Query<a_receiving, a_receiving_detail, a_receiving>(sql,
                            (header, detail) =>
                            {
                                header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                header.a_receiving_detail.Add(detail);
                                return header;
                            },
                            new { Orders = receivingList.ItemSerialList.Select(x => x.OrderId) },
                            splitOn: "ReceivingDetailId").ToList();

                        if (receivings != null)
                        {
                            // Headers are grouped by receiving id and their single details are
                            // merged, with duplicates removed by detail id. For example, receiving
                            // 5 with rows for details 11 and 12 becomes one header holding both.
                            var orders = receivings.GroupBy(x => x.ReceivingId).Select(g =>
                            {
                                var order = g.First();
                                order.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList()
                                    .GroupBy(a => a.ReceivingDetailId)
                                    .Select(v => v.First())
                                    .ToList();
                                return order;
                            }).ToList();

                            if (orders.Count > 0)
                                foreach (var order in orders)
                                {
                                    // The transaction's details get the reloaded detail JSON as
                                    // their new value, and IsEdited is set against the stored old
                                    // value.
                                    var transaction = orderTran.FirstOrDefault(x => x.TransactionId == order.ReceivingId);

                                    if (transaction != null)
                                        foreach (var detail in order.a_receiving_detail.ToList())
                                        {
                                            var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x =>
                                                x.DetailId == detail.ReceivingDetailId);

                                            if (transactionDetail != null)
                                            {
                                                transactionDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(
                                                    transactionDetail.JsonNewValue);
                                            }
                                        }
                                }

                            // The order transaction is written only if the second loop recorded
                            // one.
                            if (orderTran.Count > 0)
                                await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, userId, userName,
                                    ipAddress, compId, OperationType.Update);
                        }
                    }

                    // Posting depends on a per-company system parameter.
                    var isPostingEnabled = GetSystemParameter<bool>(compId, SystemParameter.ODOO_Integration_Inbound);

                    // Posting errors are caught here and dropped, so they are not logged and do
                    // not stop the inventory step.
                    if (isPostingEnabled)
                        try
                        {
                            var posting = await new POCApi().Posting(compId, _userService.GetUserId(), "Outbound",
                                new LeatherWare
                                {
                                    line = "Outbound",
                                    process = "Outbound",
                                    EPCs = serialList.Select(x => x.EncodedEPC).ToList()
                                });
                        }
                        catch (Exception)
                        {
                        }
                }
                catch (Exception e)
                {
                    // Any failure in the reload, transaction or parameter steps is logged under
                    // the "Discrepancy Putaway" title for the caller's company.
                    Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(e), null);
                }

                #region Inventory

                // This region sits outside the try block, so it runs after a logged failure too.
                // It regroups the request by the ItemMasterId values set in the second loop,
                // replacing the summaries built there. For example, serials for items 7, 7 and 9
                // give two summaries on the same bin.
                var itemMasterList = receivingList.ItemSerialList.GroupBy(x => new { x.ItemMasterId });

                summaries = itemMasterList.Select(f => new SummaryModel
                {
                    Bin = receivingBin,
                    ItemMasterId = f.Key.ItemMasterId
                }).ToList();

                // The inventory summary update runs only when at least one item was grouped.
                if (summaries != null && summaries.Count > 0)
                    InventoryHelper.UpdateSummary2(summaries, compId);

                #endregion
            });

            #endregion

            // The result goes back as soon as the background task starts, without waiting for it.
            return new JsonResult(response);
        }
    }
}
