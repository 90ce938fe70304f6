/*
 * Refreshes order-transaction audit records and inventory summaries after a putaway or a receiving
 * discrepancy. PutawayTask and ReceivingDiscrepancyTask are filled through their public fields,
 * and then RunAsync is called. Each task reloads the header and detail rows its serials point at
 * and writes each detail's current JSON into the matching entry in orderTran. It flags that entry
 * edited when the JSON changed, saves the transactions, and then passes item/bin pairs to
 * InventoryHelper.UpdateSummary2. Failures in the transaction step are logged and do not stop the
 * summary step. SerialMatch pairs one serial with a PutawayTask so that its methods can serve as
 * predicates.
 */
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        private sealed partial class PutawayTask
        {
            /// <summary>
            /// Reloads the delivery orders named by the serials' OrderId values and records their
            /// new state in orderTran. It then updates summaries for every item, both in the bin
            /// each serial went to and in the task's own bin.
            /// </summary>
            internal async Task RunAsync()
            {
                List<SummaryModel> summary;
                // The connection is disposed at the end of this block, after the bin query as well
                // as the order query.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    try
                    {
                        // Dapper's multi-mapping calls the lambda once per joined row with a fresh
                        // header, so an order with three details comes back as three headers
                        // holding one detail each; they are merged below. splitOn makes
                        // DeliveryOrderDetailId the first column of the detail object.
                        var orders = connection.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order>(
                            "select * from a_delivery_order a inner join a_delivery_order_detail b on a.deliveryorderid = b.deliveryorderid where a.deliveryorderid in @Orders",
                            (header, detail) =>
                            {
                                header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                header.a_delivery_order_detail.Add(detail);
                                return header;
                            },
                            new { Orders = putawayList.ItemSerialList.Select(x => x.OrderId) },
                            splitOn: "DeliveryOrderDetailId").ToList();

                        if (orders != null)
                        {
                            // Merges the per-row headers: the first header for each
                            // DeliveryOrderId keeps one detail per DeliveryOrderDetailId. Single
                            // relies on each row header holding exactly one detail, as built
                            // above. Example: rows (order 7, detail 1), (7, 2), (7, 1) give one
                            // order 7 with details 1 and 2.
                            var groupedOrders = orders.GroupBy(x => x.DeliveryOrderId).Select(g =>
                            {
                                var header = g.First();
                                header.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList()
                                    .GroupBy(a => a.DeliveryOrderDetailId)
                                    .Select(v => v.First())
                                    .ToList();
                                return header;
                            }).ToList();

                            if (groupedOrders.Count > 0)
                            {
                                foreach (var order in groupedOrders)
                                {
                                    // Orders without a matching transaction, and details without a
                                    // matching transaction detail, are left untouched.
                                    var transaction = orderTran.FirstOrDefault(x => x.TransactionId == order.DeliveryOrderId);
                                    if (transaction != null)
                                    {
                                        foreach (var detail in order.a_delivery_order_detail.ToList())
                                        {
                                            var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x => x.DetailId == detail.DeliveryOrderDetailId);
                                            if (transactionDetail != null)
                                            {
                                                // The new value is the detail as it is now stored.
                                                // IsEdited is an exact string comparison with
                                                // JsonOldValue, so a difference in any serialized
                                                // column counts as an edit.
                                                transactionDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(transactionDetail.JsonNewValue);
                                            }
                                        }
                                    }
                                }
                            }

                            if (orderTran.Count > 0)
                            {
                                // The whole orderTran list is passed, including transactions whose
                                // details found no match above.
                                await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, userId, userName, ipAddress, compId, OperationType.Update);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the order query, the merge or the transaction update end
                        // here and are only logged, so the summary refresh below still runs.
                        Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
                    }

                    summary = new List<SummaryModel>();
                    // Loads each destination bin together with its zone. A BinId with no matching
                    // row leaves that summary entry's Bin null.
                    var bins = connection.Query<a_bin, a_zone, a_bin>(
                        "select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds",
                        (b, zone) =>
                        {
                            b.a_zone = zone;
                            return b;
                        },
                        new { BinIds = putawayList.ItemSerialList.Select(x => x.BinId) },
                        splitOn: "ZoneId").ToList();

                    // Adds one entry per distinct (item, bin) pair. Example: serials (item 5, bin
                    // 10), (item 5, bin 10), (item 5, bin 11) and (item 6, bin 10) give three
                    // entries.
                    summary.AddRange(putawayList.ItemSerialList
                        .GroupBy(x => new { x.ItemMasterId, x.BinId })
                        .Select(f => new SummaryModel
                        {
                            Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId),
                            ItemMasterId = f.FirstOrDefault().ItemMasterId
                        })
                        .ToList());

                    // Adds one entry per distinct item against the task's bin field. With the
                    // example above this adds two more entries, for five in all.
                    summary.AddRange(putawayList.ItemSerialList
                        .GroupBy(x => new { x.ItemMasterId })
                        .Select(f => new SummaryModel
                        {
                            Bin = bin,
                            ItemMasterId = f.FirstOrDefault().ItemMasterId
                        })
                        .ToList());

                    if (summary != null && summary.Count > 0)
                    {
                        InventoryHelper.UpdateSummary2(summary, compId);
                    }
                }
            }
        }

        /// <summary>
        /// Holds one serial and its PutawayTask so that the two tests below can be passed as
        /// predicates over delivery orders and item serials.
        /// </summary>
        private sealed class SerialMatch
        {
            public JsonItemSerial serial;
            public PutawayTask putaway;

            internal bool IsTransferOrder(a_delivery_order x)
            {
                // Matches on the reference number against the serial's OrderNo. Only active,
                // uncancelled orders whose parent a_order is a transfer qualify, and reading
                // x.a_order needs that navigation loaded.
                return x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer;
            }

            internal bool IsReceivedInWarehouse(a_item_serial x)
            {
                // Matches on the serial number or, only when the serial carries an EPC, on the
                // encoded EPC. The null check keeps a serial without an EPC from matching items
                // whose EncodedEPC is null.
                if (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                {
                    if (x.IsReceived && x.IsActive)
                    {
                        // Needs the a_bin and a_zone navigations loaded. It compares the item's
                        // current warehouse with the putaway's warehouse.
                        return x.a_bin.a_zone.WarehouseId == putaway.wareHouse.WarehouseId;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Does for receiving discrepancies what PutawayTask does for delivery orders. Its fields
        /// are set first; RunAsync then updates orderTran from the discrepancy details and
        /// refreshes summaries against receivingBin.
        /// </summary>
        private sealed class ReceivingDiscrepancyTask
        {
            /// <summary>
            /// Each serial's OrderId is used as a DiscrepancyId, while ItemMasterId and BinId drive
            /// the summary grouping.
            /// </summary>
            public JsonItemSerialList receivingList;
            public LogHelper Logger;
            /// <summary>
            /// Transactions keyed by DiscrepancyId; their details get JsonNewValue and IsEdited set
            /// and are then saved.
            /// </summary>
            public List<OrderTransactionModel> orderTran;
            public int userId;
            public string userName;
            public string ipAddress;
            public int compId;
            /// <summary>
            /// Bin assigned to every summary entry this task produces.
            /// </summary>
            public a_bin receivingBin;

            internal async Task RunAsync()
            {
                List<SummaryModel> summary;
                try
                {
                    // The connection is created inside the try here, so a failure to create or
                    // open it is logged rather than thrown.
                    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                    {
                        // Same per-row mapping as the delivery-order query: one header per joined
                        // row, merged below by DiscrepancyId and DiscrepancyDetailId.
                        var discrepancies = connection.Query<a_discrepancy, a_discrepancy_detail, a_discrepancy>(
                            "select * from a_discrepancy a inner join a_discrepancy_detail b on a.discrepancyid = b.discrepancyid where a.discrepancyid in @Orders",
                            (header, detail) =>
                            {
                                header.a_discrepancy_detail = header.a_discrepancy_detail ?? new List<a_discrepancy_detail>();
                                header.a_discrepancy_detail.Add(detail);
                                return header;
                            },
                            new { Orders = receivingList.ItemSerialList.Select(x => x.OrderId) },
                            splitOn: "DiscrepancyDetailId").ToList();

                        if (discrepancies != null)
                        {
                            var groupedDiscrepancies = discrepancies.GroupBy(x => x.DiscrepancyId).Select(g =>
                            {
                                var header = g.First();
                                header.a_discrepancy_detail = g.Select(p => p.a_discrepancy_detail.Single()).ToList()
                                    .GroupBy(a => a.DiscrepancyDetailId)
                                    .Select(v => v.First())
                                    .ToList();
                                return header;
                            }).ToList();

                            if (groupedDiscrepancies.Count > 0)
                            {
                                foreach (var order in groupedDiscrepancies)
                                {
                                    var transaction = orderTran.FirstOrDefault(x => x.TransactionId == order.DiscrepancyId);
                                    if (transaction != null)
                                    {
                                        foreach (var detail in order.a_discrepancy_detail.ToList())
                                        {
                                            var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x => x.DetailId == detail.DiscrepancyDetailId);
                                            if (transactionDetail != null)
                                            {
                                                transactionDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(transactionDetail.JsonNewValue);
                                            }
                                        }
                                    }
                                }
                            }

                            if (orderTran.Count > 0)
                            {
                                await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, userId, userName, ipAddress, compId, OperationType.Update);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Uses the same log label as the putaway task.
                    Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
                }

                // Groups by item and bin but gives every entry receivingBin. Example: serials
                // (item 5, bin 10) and (item 5, bin 11) give two entries for item 5, both pointing
                // at receivingBin.
                summary = receivingList.ItemSerialList
                    .GroupBy(x => new { x.ItemMasterId, x.BinId })
                    .Select(f => new SummaryModel
                    {
                        Bin = receivingBin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                    })
                    .ToList();

                if (summary != null && summary.Count > 0)
                {
                    InventoryHelper.UpdateSummary2(summary, compId);
                }
            }
        }

        private sealed partial class PutawayTask
        {
            /// <summary>
            /// Serials of the putaway. OrderId selects delivery orders, and ItemMasterId and BinId
            /// drive the summaries.
            /// </summary>
            public JsonItemSerialList putawayList;
            public LogHelper Logger;
            /// <summary>
            /// Warehouse that SerialMatch.IsReceivedInWarehouse compares against.
            /// </summary>
            public a_warehouse wareHouse;
            /// <summary>
            /// Transactions keyed by DeliveryOrderId; their details get JsonNewValue and IsEdited
            /// set and are then saved.
            /// </summary>
            public List<OrderTransactionModel> orderTran;
            /// <summary>
            /// The user and request values are passed to the transaction update. compId is also
            /// used for logging and for the summary update.
            /// </summary>
            public int userId;
            public string userName;
            public string ipAddress;
            public int compId;
            /// <summary>
            /// Extra bin summarised for every item in putawayList, in addition to each serial's own
            /// BinId.
            /// </summary>
            public a_bin bin;
        }
    }
}
