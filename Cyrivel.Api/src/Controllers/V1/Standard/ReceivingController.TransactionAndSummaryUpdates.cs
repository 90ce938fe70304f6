/*
 * Refreshes order-transaction audit records and inventory summaries after a set of serials is put
 * away or received. Both update methods first load the orders named in the serial list with their
 * detail rows through a Dapper join. They merge the repeated header rows into one header per order
 * with distinct details, write each detail as JSON into the matching transaction detail, and save
 * the transactions as a transaction update. Errors in that stage are logged and swallowed, so the
 * summary stage still runs; it builds item/bin pairs and hands them to the summary update. Two
 * predicates match stored serials and misc-detail rows against request data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// orderTran must already hold the old-value snapshot: TransactionId matches ReceivingId
        /// and DetailId matches ReceivingDetailId. stagingBin gets one summary per distinct item,
        /// next to one per destination item/bin pair.
        /// </summary>
        private static async Task UpdateReceivingTransactionAndSummaryAsync(JsonItemSerialList putawayList,
            LogHelper logger, List<OrderTransactionModel> orderTran, int userId, string userName, string ipAddress,
            int compId, a_bin stagingBin)
        {
            // The connection is shared by both queries. The bin query sits outside the try, so an
            // exception there reaches the caller instead of being logged.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                try
                {
                    // Dapper calls the map function once per joined row and splits columns at
                    // ReceivingDetailId, giving each row a fresh header with one detail. An order
                    // with three details comes back as three header objects with one detail each.
                    var receivings = connection.Query<a_receiving, a_receiving_detail, a_receiving>(
                        @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.receivingid in @Orders",
                        (header, detail) =>
                        {
                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                            header.a_receiving_detail.Add(detail);
                            return header;
                        }, new
                        {
                            Orders = putawayList.ItemSerialList.Select(x => x.OrderId)
                        }, buffered: true, splitOn: "ReceivingDetailId").ToList();

                    if (receivings != null)
                    {
                        // The first header of each ReceivingId is kept and gets the one detail
                        // from every row, made unique by ReceivingDetailId. Single() depends on
                        // the map step leaving exactly one detail per header.
                        var orders = receivings.GroupBy(x => x.ReceivingId)
                            .Select(g =>
                            {
                                var header = g.First();
                                header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList()
                                    .GroupBy(a => a.ReceivingDetailId)
                                    .Select(v => v.First())
                                    .ToList();
                                return header;
                            })
                            .ToList();

                        if (orders.Count > 0)
                        {
                            foreach (var order in orders)
                            {
                                // Orders with no preloaded transaction are skipped, so their
                                // details are not recorded.
                                var transaction = orderTran.FirstOrDefault(x => x.TransactionId == order.ReceivingId);
                                if (transaction == null)
                                    continue;

                                foreach (var receivingDetail in order.a_receiving_detail.ToList())
                                {
                                    var detail =
                                        transaction.TransactionDetail.FirstOrDefault(x =>
                                            x.DetailId == receivingDetail.ReceivingDetailId);
                                    if (detail != null)
                                    {
                                        // The new value is the detail's current database state as
                                        // JSON. IsEdited is true only when that text differs from
                                        // the stored old JSON.
                                        detail.JsonNewValue = JsonConvert.SerializeObject(receivingDetail);
                                        detail.IsEdited = !detail.JsonOldValue.Equals(detail.JsonNewValue);
                                    }
                                }
                            }
                        }

                        // The whole orderTran list is saved, including transactions that matched
                        // no loaded order, as long as it is not empty.
                        if (orderTran.Count > 0)
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(
                                orderTran,
                                userId,
                                userName,
                                ipAddress,
                                compId,
                                OperationType.TransactionUpdate);
                    }
                }
                catch (Exception ex)
                {
                    // The error is only logged, so the summary updates below still run after a
                    // failed transaction update.
                    logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
                }

                var summaries = new List<SummaryModel>();

                // Destination bins come with their zones, split at ZoneId.
                var bins = connection.Query<a_bin, a_zone, a_bin>(
                    @"select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds",
                    (bin, zone) =>
                    {
                        bin.a_zone = zone;
                        return bin;
                    }, new
                    {
                        BinIds = putawayList.ItemSerialList.Select(x => x.BinId)
                    }, buffered: true, splitOn: "ZoneId").ToList();

                // One summary per distinct item/bin pair. Bin stays null when the bin id was not
                // loaded. For example, item A twice in bin 5 and once in bin 6 gives two
                // summaries.
                summaries.AddRange(putawayList.ItemSerialList.GroupBy(x => new {x.ItemMasterId, x.BinId})
                    .Select(f => new SummaryModel()
                    {
                        Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId),
                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                    })
                    .ToList());

                // Adds one summary per distinct item against the staging bin. In the example
                // above, item A gets one more, for three in total.
                var stagingSummaries = putawayList.ItemSerialList.GroupBy(x => new {x.ItemMasterId})
                    .Select(f => new SummaryModel()
                    {
                        Bin = stagingBin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId,
                    })
                    .ToList();

                summaries.AddRange(stagingSummaries);

                // Not awaited: the method can return before summaries are written, and exceptions
                // from UpdateSummary2 never reach this method.
                Task.Run(() => InventoryHelper.UpdateSummary2(summaries, compId));
            }
        }

        /// <summary>
        /// Same flow as the receiving version, keyed on delivery order ids. Here the connection is
        /// opened inside the try, so its failures are logged too. Every summary targets
        /// receivingBin.
        /// </summary>
        private static async Task UpdateDeliveryTransactionAndSummaryAsync(JsonItemSerialList receivingList,
            LogHelper logger, List<OrderTransactionModel> orderTran, int userId, string userName, string ipAddress,
            int compId, a_bin receivingBin)
        {
            try
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Same per-row mapping, split at DeliveryOrderDetailId: each row gives a
                    // header with one detail.
                    var deliveries = connection.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order>(
                        @"select * from a_delivery_order a inner join a_delivery_order_detail b on a.deliveryorderid = b.deliveryorderid where a.deliveryorderid in @Orders",
                        (header, detail) =>
                        {
                            header.a_delivery_order_detail =
                                header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                            header.a_delivery_order_detail.Add(detail);
                            return header;
                        }, new
                        {
                            Orders = receivingList.ItemSerialList.Select(x => x.OrderId)
                        }, buffered: true, splitOn: "DeliveryOrderDetailId").ToList();

                    if (deliveries != null)
                    {
                        // Merges rows to one header per DeliveryOrderId with details made unique
                        // by DeliveryOrderDetailId. Single() relies on the one-detail-per-row
                        // mapping.
                        var orders = deliveries.GroupBy(x => x.DeliveryOrderId)
                            .Select(g =>
                            {
                                var header = g.First();
                                header.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single())
                                    .ToList()
                                    .GroupBy(a => a.DeliveryOrderDetailId)
                                    .Select(v => v.First())
                                    .ToList();
                                return header;
                            })
                            .ToList();

                        if (orders.Count > 0)
                        {
                            foreach (var order in orders)
                            {
                                // DeliveryOrderId is matched against TransactionId, and
                                // DeliveryOrderDetailId against DetailId below.
                                var transaction =
                                    orderTran.FirstOrDefault(x => x.TransactionId == order.DeliveryOrderId);
                                if (transaction == null)
                                    continue;

                                foreach (var deliveryDetail in order.a_delivery_order_detail.ToList())
                                {
                                    var detail =
                                        transaction.TransactionDetail.FirstOrDefault(x =>
                                            x.DetailId == deliveryDetail.DeliveryOrderDetailId);
                                    if (detail != null)
                                    {
                                        detail.JsonNewValue = JsonConvert.SerializeObject(deliveryDetail);
                                        detail.IsEdited = !detail.JsonOldValue.Equals(detail.JsonNewValue);
                                    }
                                }
                            }
                        }

                        if (orderTran.Count > 0)
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(
                                orderTran,
                                userId,
                                userName,
                                ipAddress,
                                compId,
                                OperationType.TransactionUpdate);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
            }

            // Grouping uses item and bin, but every summary gets receivingBin. Item A in bins 5
            // and 6 therefore yields two summaries, both for A in receivingBin.
            var summaries = receivingList.ItemSerialList.GroupBy(x => new {x.ItemMasterId, x.BinId})
                .Select(f => new SummaryModel()
                {
                    Bin = receivingBin,
                    ItemMasterId = f.Key.ItemMasterId
                })
                .ToList();

            // Runs whether or not the transaction stage succeeded, called directly instead of
            // through Task.Run.
            if (summaries != null && summaries.Count > 0)
                InventoryHelper.UpdateSummary2(summaries, compId);
        }

        /// <summary>
        /// Matches on serial number, or on EPC when the request carries one, and requires the
        /// serial to be received, active and in a bin whose zone belongs to the warehouse. x.a_bin
        /// and its a_zone must be loaded.
        /// </summary>
        private static bool IsActiveSerialInWarehouse(a_item_serial x, JsonItemSerial serial, a_warehouse wareHouse)
        {
            return (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                   && x.IsReceived && x.IsActive
                   && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId;
        }

        /// <summary>
        /// Matches on both item master and unit of measure. The serial's ItemMasterId and ItemUomId
        /// must have values, or .Value throws InvalidOperationException.
        /// </summary>
        private static bool IsMiscDetailForSerial(a_misc_detail x, a_item_serial serial)
        {
            return x.ItemMasterId == serial.ItemMasterId.Value && x.ItemUomId == serial.ItemUomId.Value;
        }
    }
}
