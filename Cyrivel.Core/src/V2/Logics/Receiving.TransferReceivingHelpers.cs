/*
 * Helpers for receiving transferred stock. They load delivery orders and scanned item serials from
 * the database with Dapper multi-mapping, mark delivery-order serials as received, recompute
 * received quantities, and save changed rows in bulk with Z.Dapper.Plus. A separate path builds
 * one transfer-in confirmation per receiving order and sends it through PelvilixAPI. ScopeContext
 * carries the company, user and logger that these helpers share. GetDeliveryOrders returns the
 * object graph that ToTransaction and the BulkSaveReceiving overloads read: details, serials,
 * picking serials and item serials.
 */
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Per-request identity and logger. NonVSFATransferInIntegration reads every field, and
        /// UpdateReceivedQty stamps userId onto the order.
        /// </summary>
        private sealed class ScopeContext
        {
            public int compId;
            public int userId;
            public string userName;
            public LogHelper Logger;
        }

        /// <summary>
        /// Sends one transfer-in confirmation per order id, one after another. The try wraps the
        /// whole loop, so an exception logs a single message and skips any order ids not yet sent.
        /// Nothing is rethrown, so the caller cannot tell from the return whether anything was
        /// sent.
        /// </summary>
        private static async Task NonVSFATransferInIntegration(ScopeContext scopeContext, List<a_receiving> orders, List<JsonItemSerial> nonDuplicateSerials, IEnumerable<long> orderids)
        {
            try
            {
                // A null or empty id list sends nothing and only logs that integration was not
                // started.
                if (orderids != null && orderids.Count() > 0)
                {
                    foreach (long orderid in orderids)
                    {
                        // The header comes from the receiving whose ReceivingId matches. Lines
                        // come from that order's serials grouped by DetailId. Each group becomes
                        // one line: the matching receiving detail supplies SupplierRefNo (used for
                        // both RIDI and DLIX), LineNo and item code. RVQA is the group's quantity
                        // total, with each serial's Qty cast to int before summing. RPDT is
                        // today's date as yyyyMMdd. For example, serials with DetailId 7 and
                        // quantities 2 and 3 yield one line with RVQA "5".
                        var model = new TransferInConfirmationModel()
                        {
                            SUNO = orders.FirstOrDefault(x => x.ReceivingId == orderid).a_vendor.Code,
                            WHLO = StandardHelper.GetWarehouse(orders.FirstOrDefault(x => x.ReceivingId == orderid).WarehouseId).Code,
                            RIDN = orders.FirstOrDefault(x => x.ReceivingId == orderid).ReceivingRefNo,
                            MSGN = "",
                            TransferInConfirmationDetails = nonDuplicateSerials.Where(x => x.OrderId == orderid)
                            .GroupBy(x => x.DetailId)
                            .Select(grp => new TransferInConfirmationDetail()
                            {
                                RIDI = orders.FirstOrDefault(x => x.ReceivingId == orderid)
                                        .a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId)
                                        .SupplierRefNo,
                                DLIX = orders.FirstOrDefault(x => x.ReceivingId == orderid)
                                        .a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId)
                                        .SupplierRefNo,
                                RIDL = orders.FirstOrDefault(x => x.ReceivingId == orderid)
                                        .a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId)
                                        .LineNo.ToString(),
                                ITNO = orders.FirstOrDefault(x => x.ReceivingId == orderid)
                                        .a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId)
                                        .a_item_master.Code,
                                RVQA = grp.Sum(d => (int)d.Qty).ToString(),
                                RPDT = DateTime.Now.ToString("yyyyMMdd")
                            }).ToList()
                        };
                        // Logged before each send, so every order produces its own entry.
                        scopeContext.Logger.LogWithConnAsync(TransactionType.TransferInIntegration.ToString(), new List<string>() { "Non VSFA transfer receiving integration initiated" });
                        // Awaited inside the loop, so confirmations go out strictly in orderids
                        // sequence.
                        await PelvilixAPI.TransferInConfirmation(scopeContext.compId, scopeContext.userId, scopeContext.userName, model, true, "NonVSFAReceiving", orderid, false);
                    }
                }
                else
                {
                    scopeContext.Logger.LogWithConnAsync(TransactionType.TransferInIntegration.ToString(), new List<string>() { "Non VSFA transfer receiving integration not initiated" });
                }
            }
            catch (Exception ex)
            {
                // The exception text goes into the log under the same transaction type as the
                // progress messages.
                var message = LogHelper.GetExceptionMessage(ex);
                scopeContext.Logger.LogWithConnAsync(TransactionType.TransferInIntegration.ToString(), new List<string>() { "Non VSFA transfer receiving exception occured: " + message });
            }
        }

        /// <summary>
        /// ReceivedQty is recomputed as the total of all the detail's serials, not incremented, so
        /// calling it twice gives the same value. For example, serials of 2 and 3 give 5. The order
        /// is stamped only when some serial's ReceivedDate matches rcvDate.
        /// </summary>
        private static void UpdateReceivedQty(ScopeContext scopeContext, string rcvDate, a_receiving order, a_receiving_detail detail)
        {
            detail.ReceivedQty = detail.a_receiving_serial.Sum(s => s.Qty);

            // The match compares text. ReceivedDate.ToString() uses the current culture's default
            // format, so rcvDate must be written in that same format to match.
            if (detail.a_receiving_serial.Any(r => r.ReceivedDate.ToString().Equals(rcvDate.ToString())))
            {
                // Reached only on a textual match, and then the order's UpdatedDate is the parsed
                // rcvDate rather than the current time.
                order.UpdatedDate = DateTime.Parse(rcvDate);
                order.UpdatedBy = scopeContext.userId;
            }
        }

        /// <summary>
        /// Maps a delivered serial to an AddReceiving stock transaction in the receiving warehouse.
        /// Item and quantity come through the picking serial, and TransactionId is the
        /// DeliveryOrderSerialId. It needs a_picking_serial and its a_item_serial loaded, which
        /// GetDeliveryOrders wires for every row.
        /// </summary>
        private static TransactionModel ToTransaction(a_delivery_order_serial orderSerial, JsonItemSerialList receivingList)
        {
            return new TransactionModel()
            {
                ItemSerialId = orderSerial.a_picking_serial.ItemSerialId,
                ItemMasterId = orderSerial.a_picking_serial.a_item_serial.ItemMasterId,
                Qty = orderSerial.a_picking_serial.Qty,
                WarehouseId = receivingList.Warehouse.WarehouseId,
                TransactionId = orderSerial.DeliveryOrderSerialId,
                TransactionType = TransactionType.AddReceiving
            };
        }

        /// <summary>
        /// Opens only when the state is not Open, so callers can invoke it before every command
        /// without reopening.
        /// </summary>
        private static void EnsureConnectionOpen(DbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }

        private static void ExecSubordinateFn(int userId, DbConnection connection, JsonItemSerialList receivingList)
        {
            connection.Execute(@"update a_delivery_order_serial set IsReceived = b'1', ReceivedBy = @UserId, 
                                ReceivedDate = now() where DeliveryOrderSerialId in @Serials
                                and DeliveryOrderSerialId > 0",
                new
                {
                    UserId = userId,
                    Serials = receivingList.ItemSerialList.Where(d => d.OriginalQty - d.Qty <= 0).Select(x => x.DeliveryOrderSerialId)
                });
        }

        /// <summary>
        /// Loads active item serials whose Serial is among the scanned serial numbers. Each one is
        /// joined up through bin, zone, warehouse, entity, entity group and item master. Because
        /// every join is inner, a serial lacking any of these links is not returned.
        /// </summary>
        private static List<a_item_serial> ExecSpecificLinkFn(DbConnection connection, List<string> logDescription, JsonItemSerialList receivingList, string userName)
        {
            var result = connection.Query<
                                        a_item_serial,
                                        a_bin,
                                        a_zone,
                                        a_warehouse,
                                        a_entity,
                                        a_entity_group,
                                        a_item_master,
                                        a_item_serial>(
                                        @"select * 
                                                from a_item_serial a
                                                inner join a_bin b on a.BinId = b.BinId
                                                inner join a_zone c on b.ZoneId = c.ZoneId
                                                inner join a_warehouse d on c.warehouseid = d.warehouseid
                                                inner join a_entity e on d.entityid = e.entityid
                                                inner join a_entity_group f on e.entitygroupid = f.entitygroupid
                                                inner join a_item_master g on g.itemmasterid = a.itemmasterid
                                                where a.Serial in @Serials and a.IsActive",
                                        (
                                            header,
                                            bin,
                                            zone,
                                            warehouse,
                                            entity,
                                            entitygroup,
                                            itemmaster) =>
                                        {
                                            // Each row yields a new header with its own chain
                                            // attached. The splitOn column names must follow the
                                            // table order of the joins, or the wrong columns land
                                            // in each object.
                                            header.a_bin = bin;
                                            header.a_item_master = itemmaster;
                                            bin.a_zone = zone;
                                            zone.a_warehouse = warehouse;
                                            warehouse.a_entity = entity;
                                            entity.a_entity_group = entitygroup;
                                            return header;
                                        },
                                        new { WarehouseId = receivingList.Warehouse.WarehouseId, Serials = receivingList.ItemSerialList.Select(x => x.SerialNo) },
                                             splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId").ToList();

            // Appends one message per serial found to the caller's list, so unmatched scans
            // produce no message here.
            result.ForEach(y => logDescription.Add("Serial [" + y.Serial + "] received by " + userName + "!"));

            return result;
        }

        /// <summary>
        /// Turns one group of picking serials into a summary for the receiving bin. The item comes
        /// from the first member, and TotalQty sums every member. For example, quantities 1, 4 and
        /// 5 give 15.
        /// </summary>
        private static SummaryModel ToSummary<TKey>(IGrouping<TKey, a_picking_serial> s, a_bin receivingBin)
        {
            return new SummaryModel()
            {
                Bin = receivingBin,
                ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                TotalQty = s.Sum(a => a.Qty)
            };
        }

        /// <summary>
        /// Loads every delivery order referenced by the scanned serials as one nested graph. The
        /// joins produce one row per serial and order-detail combination. The dictionaries and sets
        /// below make repeated rows reuse the same header, detail and order instances and add each
        /// child once. The final Distinct then collapses the repeated header references into one
        /// entry per order.
        /// </summary>
        private static List<a_delivery_order> GetDeliveryOrders(DbConnection connection, JsonItemSerialList receivingList)
        {
            var headers = new Dictionary<long, a_delivery_order>();
            var details = new Dictionary<long, a_delivery_order_detail>();
            var orders = new Dictionary<long, a_order>();
            var serials = new HashSet<long>();
            var orderDetails = new HashSet<long>();
            return connection.Query<a_delivery_order>(
                                @"select * 
                                  from a_delivery_order a
                                  inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId
                                  inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId
                                  inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId
                                  inner join a_item_serial e on e.ItemSerialId = d.ItemSerialId
                                  inner join a_bin f on f.BinId = e.BinId
                                  inner join a_zone g on g.ZoneId = f.ZoneId
                                  inner join a_warehouse h on h.warehouseid = g.warehouseid
                                  inner join a_entity i on i.entityid = h.entityid
                                  inner join a_entity_group j on j.entitygroupid = i.entitygroupid
                                  inner join a_order k on k.orderid = a.orderid
                                  inner join a_order_detail l on l.orderid = k.orderid
                                  inner join a_item_master m on m.itemmasterid = b.itemmasterid
                                  where a.DeliveryOrderId in @OrderIds",
                                new[]
                                {
                                    typeof(a_delivery_order), typeof(a_delivery_order_detail), typeof(a_delivery_order_serial),
                                    typeof(a_picking_serial), typeof(a_item_serial), typeof(a_bin), typeof(a_zone),
                                    typeof(a_warehouse), typeof(a_entity), typeof(a_entity_group), typeof(a_order),
                                    typeof(a_order_detail), typeof(a_item_master)
                                },
                                (objects) =>
                                {
                                    var header = (a_delivery_order)objects[0];
                                    var detail = (a_delivery_order_detail)objects[1];
                                    var dtl_serial = (a_delivery_order_serial)objects[2];
                                    var pckg_serial = (a_picking_serial)objects[3];
                                    var item_serial = (a_item_serial)objects[4];
                                    var bin = (a_bin)objects[5];
                                    var zone = (a_zone)objects[6];
                                    var warehouse = (a_warehouse)objects[7];
                                    var entity = (a_entity)objects[8];
                                    var entitygroup = (a_entity_group)objects[9];
                                    var order = (a_order)objects[10];
                                    var order_detail = (a_order_detail)objects[11];
                                    var itemmaster = (a_item_master)objects[12];

                                    // The first row of a delivery order registers its header.
                                    // Later rows switch to that cached instance, so all details
                                    // gather under one object.
                                    if (headers.TryGetValue(header.DeliveryOrderId, out var knownHeader)) header = knownHeader; else headers.Add(header.DeliveryOrderId, header);
                                    header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                    // A detail is added to the header's list only when first seen.
                                    // Later rows reuse the instance so its serial list keeps
                                    // growing.
                                    if (details.TryGetValue(detail.DeliveryOrderDetailId, out var knownDetail)) detail = knownDetail;
                                    else { details.Add(detail.DeliveryOrderDetailId, detail); header.a_delivery_order_detail.Add(detail); }

                                    detail.a_delivery_order_serial = detail.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                                    // HashSet.Add returns false for an id already seen. This stops
                                    // the same serial being added again when the a_order_detail
                                    // join repeats it once per order detail.
                                    if (serials.Add(dtl_serial.DeliveryOrderSerialId)) detail.a_delivery_order_serial.Add(dtl_serial);
                                    detail.a_item_master = itemmaster;

                                    // The parent order is cached by id the same way, and its
                                    // order-detail list is deduplicated by OrderDetailId.
                                    if (orders.TryGetValue(order.OrderId, out var knownOrder)) order = knownOrder; else orders.Add(order.OrderId, order);
                                    header.a_order = order;
                                    order.a_order_detail = order.a_order_detail ?? new List<a_order_detail>();
                                    if (orderDetails.Add(order_detail.OrderDetailId)) order.a_order_detail.Add(order_detail);

                                    // The picking serial, item serial and location chain come
                                    // fresh from each row. They are linked here so ToTransaction
                                    // and warehouse checks can walk from a delivery serial to its
                                    // bin, zone and warehouse.
                                    dtl_serial.a_picking_serial = pckg_serial;
                                    pckg_serial.a_item_serial = item_serial;
                                    item_serial.a_bin = bin;
                                    bin.a_zone = zone;
                                    zone.a_warehouse = warehouse;
                                    warehouse.a_entity = entity;
                                    entity.a_entity_group = entitygroup;

                                    return header;
                                },
                                new { OrderIds = receivingList.ItemSerialList.Select(x => x.OrderId).Distinct() },
                                splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId, ItemSerialId, BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, OrderId, OrderDetailId, ItemMasterId").Distinct().ToList();
        }

        /// <summary>
        /// A non-RFID scan matches only a serial with the same number whose bin lies in the
        /// receiving warehouse.
        /// </summary>
        private static bool IsNonRfidSerialInWarehouse(a_item_serial x, JsonItemSerial nonRfidSerial, JsonItemSerialList receivingList)
        {
            return x.Serial == nonRfidSerial.SerialNo && x.a_bin.a_zone.WarehouseId == receivingList.Warehouse.WarehouseId;
        }

        /// <summary>
        /// An RFID scan matches on serial number alone, with no warehouse check.
        /// </summary>
        private static bool IsRfidSerial(a_item_serial x, JsonItemSerial rfidSerial)
        {
            return x.Serial == rfidSerial.SerialNo;
        }

        /// <summary>
        /// Matches a stock row whose Serial equals the other serial's item master code, within the
        /// receiving warehouse reached through bin and zone.
        /// </summary>
        private static bool IsItemCodeSerialInWarehouse(a_item_serial x, a_item_serial serial, JsonItemSerialList receivingList)
        {
            return x.Serial == serial.a_item_master.Code && x.a_bin.a_zone.WarehouseId == receivingList.Warehouse.WarehouseId;
        }

        /// <summary>
        /// Writes the delivery orders, then all their details flattened from every order, in one
        /// chain. It then merges the item serials, inserting new rows and updating existing ones.
        /// Every order needs a non-null detail list, which GetDeliveryOrders always sets.
        /// </summary>
        private static void BulkSaveReceiving(DbConnection connection, List<a_delivery_order> orders, List<a_item_serial> result)
        {
            connection.BulkUpdate(orders)
                .AlsoBulkUpdate(x => x.SelectMany(a => a.a_delivery_order_detail).ToList())
                .BulkMerge(result);
        }

        /// <summary>
        /// Same chain as the shorter overload, but the invalid-scan rows are inserted before the
        /// item serials are merged.
        /// </summary>
        private static void BulkSaveReceiving(DbConnection connection, List<a_delivery_order> orders, List<a_invalid_scan> dapper_invalid_scan, List<a_item_serial> result)
        {
            connection.BulkUpdate(orders)
                .AlsoBulkUpdate(x => x.SelectMany(a => a.a_delivery_order_detail).ToList())
                .BulkInsert(dapper_invalid_scan)
                .BulkMerge(result);
        }
    }
}
