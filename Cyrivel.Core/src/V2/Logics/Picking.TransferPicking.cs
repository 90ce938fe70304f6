/*
 * Each step in this method runs in sequence and blocks the calling thread through
 * Task.Run(...).Wait(), and every step shares one connection chosen by comparing the warehouse
 * codes. The result list is the shared lookup for the picking, delivery, log and bin-summary
 * stages. It is first filled from the serial query and then extended with the serials inserted
 * here. The order, picking and delivery trees are built in memory, linked by reference, and
 * written in a single chained bulk insert. Posting then reads the picking serial ids that the
 * insert produced. A separate background task reuses the connection and the generated ids to
 * notify the external system.
 */
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using ControllerBase = Microsoft.AspNetCore.Mvc.ControllerBase;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Records a completed issuance in one call: registers unknown serials, writes order,
        /// picking and delivery records, updates stock movements, bin totals and the activity log,
        /// then starts the external integration without awaiting it. The returned task is already
        /// complete, so callers cannot observe integration success or failure.
        /// </summary>
        public static Task TransferPicking(this ControllerBase controller, JsonItemSerialList pickingList, int userId, string userName, string ipAddress, int compId,Helpers.LogHelper Logger,Core.Helpers.LogHelper LoggerV1)
        {
            // When source and sub-warehouse share a code the master connection is used; otherwise
            // the default one. Every later read and write in this method, including the background
            // integration, goes through this single connection.
            var connection = pickingList.Warehouse.Code == pickingList.SubWarehouse.Code ? connConfig.GetConnectionMaster() : connConfig.GetConnection();

            // Opens the connection only when it is not already open, so a connection handed back
            // already open is reused as is. An open failure reaches the caller wrapped in an
            // AggregateException by Wait().
            Task.Run(() =>
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
            }).Wait();

            // This stays null until the query below assigns it. All later lookups read this list,
            // so it must be filled before any document is built.
            List<a_item_serial> result = null;
            // This GUID is one id shared by the whole batch of movements posted below, while each
            // movement row carries its own PickingSerialId.
            var TransactionId = Guid.NewGuid().ToString();

            // A row qualifies when its ItemSerialId is among the submitted ids or its Serial
            // equals a submitted item code. It must also be active and sit in the source
            // warehouse, so serials held elsewhere are treated as unknown and created again.
            Task.Run(() =>
            {
                // The split columns must follow the join order exactly: a_item_serial, a_bin,
                // a_zone, a_warehouse, a_entity, a_entity_group, a_item_master, a_item_uom. Adding
                // a join or reordering the tables requires updating the type list, the map and
                // splitOn together.
                result = connection.Query<a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid inner join a_item_master g on g.ItemMasterId = a.ItemMasterId inner join a_item_uom h on h.ItemUomId = a.ItemUomId where ( ItemSerialId in @Serials or Serial in @ItemMasterCode ) and d.WarehouseId = @WarehouseId and a.IsActive",
                new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse), typeof(a_entity), typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom) },
                objects =>
                {
                    // The array positions follow the type list passed to Query, so index 0 is
                    // always the serial and index 7 always the unit.
                    var serial = (a_item_serial)objects[0];
                    var bin = (a_bin)objects[1];
                    var zone = (a_zone)objects[2];
                    var warehouse = (a_warehouse)objects[3];
                    var entity = (a_entity)objects[4];
                    var entityGroup = (a_entity_group)objects[5];
                    var itemMaster = (a_item_master)objects[6];
                    var itemUom = (a_item_uom)objects[7];

                    // This builds the graph that later stages walk: bin summaries read
                    // serial.a_bin, and log lines read a_item_master.Code and a_item_uom.Code.
                    serial.a_bin = bin;
                    bin.a_zone = zone;
                    zone.a_warehouse = warehouse;
                    warehouse.a_entity = entity;
                    entity.a_entity_group = entityGroup;
                    serial.a_item_master = itemMaster;
                    serial.a_item_uom = itemUom;

                    // The serial is returned once per row, so result holds one entry for each
                    // matching database row.
                    return serial;
                },
                new
                {
                    Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId),
                    WarehouseId = pickingList.Warehouse.WarehouseId,
                    ItemMasterCode = pickingList.ItemSerialList.Select(x => x.ItemMasterCode)
                },
                splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList();
            }).Wait();

            // The context wraps the same connection, so both bulk inserts below write through it.
            var context = new DapperPlusContext(connection);

            // A submitted item counts as known when either its serial id or its code matches a row
            // found in this warehouse. Only items with neither match are created, each placed in
            // the staging bin with Qty 100 and marked as received, and then joined to the found
            // serials with the bin, item and UOM that the log and bin summary read.
            var newSerials = pickingList.ItemSerialList.Where(submittedItem => !result.Any(resultItem => resultItem.ItemSerialId == submittedItem.ItemSerialId || resultItem.Serial == submittedItem.ItemMasterCode)).Select(item => new a_item_serial
            {
                Serial = item.ItemMasterCode,
                EncodedEPC = item.ItemMasterCode,
                ItemMasterId = item.ItemMasterId,
                ItemUomId = StandardHelper.GetItemUom(item.ItemMasterId.Value).ItemUomId,
                BinId = StandardHelper.GetStagingBinLocation(pickingList.Warehouse.WarehouseId, true, false, false).BinId,
                SubWarehouseId = pickingList.SubWarehouse.WarehouseId,
                Qty = 100,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                IsReceived = true,
                ReceivedDate = DateTime.Now,
                ReservedFlag = false,
                a_bin = StandardHelper.GetStagingBinLocation(pickingList.Warehouse.WarehouseId, true, false, false),
                a_item_master = Core.Helpers.StandardHelper.GetItemMaster(item.ItemMasterId.Value),
                a_item_uom = StandardHelper.GetItemUom(item.ItemMasterId.Value),
            }).ToList();

            // New serials are written before the documents are built, so the picking and delivery
            // serials created later can reference rows that already exist.
            Task.Run(() =>
            {
                context.BulkInsert(newSerials);
            }).Wait();
            // Appending lets the later lookups find new serials by the code fallback, because each
            // new serial's Serial was set to the submitted code.
            result.AddRange(newSerials);

            // The posting task below replaces this list, while logDescription and summaries are
            // appended to.
            var transactions = new List<TransactionModel>();
            var logDescription = new List<string>();

            var summaries = new List<SummaryModel>();

            var order = new a_order
            {
                CompanyId = compId,
                RefNo = StandardHelper.GetSequence(SequenceModule.Shipment.Value, compId),
                TransactionDateTime = DateTime.Now,
                ProcessedDateTime = DateTime.Now,
                OrderStatus = JsonHelper.ToJsonData(OrderStatus.Submitted),
                OrderType = JsonHelper.ToJsonData(OrderType.Issuance),
                OrderTypeId = StandardHelper.GetOrderType(OrderType.Issuance, compId, pickingList.SubWarehouse.WarehouseId).OrderTypeId,
                OrderMethod = JsonHelper.ToJsonData(OrderMethodType.Online),
                IsProcessed = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                UpdatedBy = userId,
                UpdatedDate = DateTime.Now,
                a_order_detail = pickingList.ItemSerialList.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select((item, index) => new a_order_detail
                {
                    ItemMasterId = item.FirstOrDefault().ItemMasterId.Value,
                    ItemUomId = (int)StandardHelper.GetItemUom(item.FirstOrDefault().ItemMasterId.Value).ItemUomId,
                    LineNo = index + 1,
                    Qty = item.Sum(v => v.Qty),
                    PickedQty = item.Sum(v => v.Qty),
                    IssuedDOQty = item.Sum(v => v.Qty),
                    IssuedQty = item.Sum(v => v.Qty),
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = DateTime.Now
                }).ToList()
            };

            // Picking details repeat the order's grouping, and LINQ keeps groups in first-seen
            // order, so ElementAt(index1) pairs each picking line with the order line of the same
            // index. When order.IsTransfer is false, both warehouse ids come from the source
            // warehouse and DestinationId is null.
            var pckorder = new a_picking
            {
                CompanyId = compId,
                RefNo = StandardHelper.GetSequence(SequenceModule.Picking.Value, compId),
                OrderId = order.OrderId,
                SubWarehouseId = order.IsTransfer ? pickingList.SubWarehouse.WarehouseId : StandardHelper.GetWarehouse(pickingList.Warehouse.WarehouseId).WarehouseId,
                WarehouseId = order.IsTransfer ? pickingList.SubWarehouse.WarehouseId : StandardHelper.GetWarehouse(pickingList.Warehouse.WarehouseId).WarehouseId,
                DestinationId = order.IsTransfer ? pickingList.DestinationLocation.WarehouseId : new Nullable<int>(),
                TransactionDateTime = DateTime.Now,
                ProcessedDateTime = DateTime.Now,
                PickingStatus = JsonHelper.ToJsonData(PickingStatus.Completed),
                PickingType = JsonHelper.ToJsonData(OrderType.Issuance),
                PickingMethod = JsonHelper.ToJsonData(PickingMethodType.Manual),
                IsProcessed = true,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                UpdatedBy = userId,
                UpdatedDate = DateTime.Now,
                a_picking_detail = pickingList.ItemSerialList.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select((item, index1) => new a_picking_detail
                {
                    ItemMasterId = item.FirstOrDefault().ItemMasterId.Value,
                    ItemUomId = (int)StandardHelper.GetItemUom(item.FirstOrDefault().ItemMasterId.Value).ItemUomId,
                    TransactionDateTime = DateTime.Now,
                    ProcessedDateTime = DateTime.Now,
                    LineNo = index1 + 1,
                    Qty = item.Sum(v => v.Qty),
                    PickedQty = item.Sum(v => v.Qty),
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = DateTime.Now,
                    a_order_detail = order.a_order_detail.ElementAt(index1)
                }).ToList()
            };

            foreach (var dtl in pckorder.a_picking_detail)
            {
                // Serials are matched to a detail by the bin and item group that produced its line,
                // then by unit, so an item picked from two bins is split between both details. Each
                // links to its serial as the item was known above: by serial id, else by code.
                dtl.a_picking_serial = pickingList.ItemSerialList.GroupBy(x => new { x.BinId, x.ItemMasterId }).ElementAt((int)dtl.LineNo - 1).Where(y => y.ItemUomId == dtl.a_order_detail.ItemUomId).Select(x => new a_picking_serial
                {
                    ItemSerialId = (result.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId) ?? result.FirstOrDefault(v => v.Serial == x.ItemMasterCode)).ItemSerialId,
                    IsIssuedDO = true,
                    IsIssued = true,
                    Qty = x.Qty,
                    IsActive = true,
                    IsPicked = true,
                    PickedBy = userId,
                    PickedDate = DateTime.Now,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    a_picking_detail = dtl,
                    a_item_serial = result.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId) ?? result.FirstOrDefault(v => v.Serial == x.ItemMasterCode),
                    LastSyncedDate = DateTime.Now
                }).ToList();
            }

            // Both warehouse columns take the sub-warehouse. Each picking detail yields one
            // delivery detail with DeliveredQty equal to PickedQty and DamagedQty 0, and each
            // picking serial yields one delivery serial with the same quantity.
            var deliveryorder = new a_delivery_order
            {
                CompanyId = compId,
                DeliveryRefNo = StandardHelper.GetSequence(SequenceModule.Delivery.Value, compId),
                SubWarehouseId = pickingList.SubWarehouse.WarehouseId,
                WarehouseId = pickingList.SubWarehouse.WarehouseId,
                DestinationId = order.IsTransfer ? pickingList.DestinationLocation.WarehouseId : new Nullable<int>(),
                TransactionDateTime = DateTime.Now,
                ProcessedDateTime = DateTime.Now,
                DeliveryType = JsonHelper.ToJsonData(OrderType.Issuance),
                DeliveryDateTime = DateTime.Now,
                DeliveryMethod = JsonHelper.ToJsonData(OrderMethodType.Manual),
                IsProcessed = true,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                UpdatedBy = userId,
                UpdatedDate = DateTime.Now,
                a_picking = pckorder,
                a_picking_id = pckorder.PickingId,
                LastSyncedDate = DateTime.Now,
                a_delivery_order_detail = pckorder.a_picking_detail.Select(detail => new a_delivery_order_detail
                {
                    a_picking_detail = detail,
                    a_picking_detail_id = detail.PickingDetailId,
                    LineNo = detail.LineNo,
                    ItemMasterId = detail.ItemMasterId,
                    ItemUomId = detail.ItemUomId,
                    TransactionDateTime = DateTime.Now,
                    ProcessedDateTime = DateTime.Now,
                    Qty = detail.Qty,
                    DeliveredQty = detail.PickedQty,
                    DamagedQty = 0,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = DateTime.Now,
                    a_delivery_order_serial = detail.a_picking_serial.Select(serial => new a_delivery_order_serial
                    {
                        DeliveredQty = serial.Qty,
                        ItemSerialId = serial.ItemSerialId,
                        IsDelivered = true,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_delivery_order_detail = serial.a_picking_detail.a_delivery_order_detail.FirstOrDefault(),
                        a_item_serial = result.FirstOrDefault(y => y.ItemSerialId == serial.ItemSerialId)
                    }).ToList()
                }).ToList()
            };

            // This repoints every delivery serial at the delivery detail that contains it. It
            // replaces the parent taken from the picking detail during construction, so the insert
            // links each serial row to its own delivery detail.
            foreach (var deliveryDetail in deliveryorder.a_delivery_order_detail)
            {
                foreach (var deliverySerial in deliveryDetail.a_delivery_order_serial)
                {
                    deliverySerial.a_delivery_order_detail = deliveryDetail;
                }
            }

            // In ThenBulkInsert, x is the collection written by the previous step. The steps that
            // return pckorder and deliveryorder ignore x and switch to the root of the next tree.
            Task.Run(() =>
            {
                // Insert order matters: each ThenBulkInsert runs after its parent is stored, so
                // generated keys such as OrderId and PickingId exist before child rows are
                // written. Reordering these steps would store children without their parent ids.
                context.BulkInsert(order)
                    .ThenBulkInsert(x => x.a_order_detail.ToList())
                    .ThenBulkInsert(x => pckorder)
                    .ThenBulkInsert(x => x.a_picking_detail.ToList())
                    .ThenBulkInsert(x => x.SelectMany(y => y.a_picking_serial).ToList())
                    .ThenBulkInsert(x => deliveryorder)
                    .ThenBulkInsert(x => x.a_delivery_order_detail.ToList())
                    .ThenBulkInsert(x => x.SelectMany(y => y.a_delivery_order_serial).ToList());
            }).Wait();

            // Movements, bin totals and the log are written only after the bulk insert completes,
            // because TransactionId uses PickingSerialId, which is generated by that insert.
            Task.Run(async () =>
            {
                // Each picking serial becomes one movement typed DeliveryOrder and tied to its
                // picking serial row. The batch is posted under DeliveryOrderRequest below.
                transactions = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_picking_detail.a_order_detail.ItemMasterId,
                    Qty = y.Qty,
                    WarehouseId = y.a_picking_detail.a_picking.WarehouseId,
                    TransactionId = y.PickingSerialId,
                    TransactionType = TransactionType.DeliveryOrder
                }).ToList();

                // Each lookup uses the ItemSerialId copied from a result entry when the picking
                // serial was built, so it finds that same entry.
                pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().ForEach(y =>
                {
                    logDescription.Add("Serial Transfer Picking [Serial: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).Serial + "; Qty: " + y.Qty + "; SKU: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_master.Code + "; UOM: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_uom.Code + "; Delivery Order: " + deliveryorder.DeliveryRefNo + "; Picking Order: " + pckorder.RefNo + "; Shipment Order: " + order.RefNo + "]");
                });

                // Totals group by the stored serial's bin, not the submitted BinId, so new serials
                // count against the staging bin. For example, serials of Qty 1 and 1 in bin 5 of
                // item 7, plus one of Qty 2 in bin 6, give -2 for each bin.
                summaries.AddRange(
                pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).GroupBy(x => new { x.a_item_serial.BinId, x.a_item_serial.ItemMasterId }).Select(s => new SummaryModel
                {
                    Bin = s.FirstOrDefault().a_item_serial.a_bin,
                    ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                    TotalQty = 0 - s.Sum(a => a.Qty)
                }).ToList());

                // The three posts are awaited in turn, so bin totals are written only after
                // movements succeed, and the log only after both. Each is skipped when its list is
                // empty.
                if (transactions.Count > 0)
                    await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.DeliveryOrderRequest);

                if (summaries.Count > 0)
                    await InventoryHelper.UpdateBinSummaryWithConnAsync(summaries, compId);

                if (logDescription.Count > 0)
                    await Logger.LogWithConnAsync(TransactionType.DeliveryOrder.ToString(), logDescription);
            }).Wait();

            // This task is started and never awaited, so its exceptions never reach the caller and
            // are only logged by the catch below. It keeps using the same connection after the
            // method returns, so the connection must not be disposed by the caller while this work
            // runs.
            Task.Factory.StartNew(async () =>
            {
                // Every exception in the integration is caught here, so a failure in the read, the
                // requests or the email ends only this background work.
                try
                {
                    // Each stage writes its own log line, so the log shows how far the background
                    // work got before a failure.
                    LoggerV1.Log(1, TransactionType.DeliveryOrderRequest.ToString(), "Transfer picking integration initiated");

                    // Order lines are read back from the database, not from memory, so the
                    // integration sends exactly what was stored for this OrderId.
                    var orderDetails = connection.Query<a_order_detail, a_item_master, a_order_detail>("select * from a_order_detail a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.OrderId = @Order",
                    (header, itemmaster) =>
                    {
                        // The item master is attached so each adjustment line can send its Code.
                        header.a_item_master = itemmaster;
                        return header;
                    },
                    new
                    {
                        Order = order.OrderId
                    },
                    splitOn: "ItemMasterId").ToList();

                    // ToList never returns null, so only an order with no stored lines takes the
                    // "not initiated" branch.
                    if (orderDetails != null && orderDetails.Count > 0)
                    {
                        // WHSL is the sub-warehouse code, CUNO the destination code and WHLO the
                        // source code. RPDT is today as four-digit year, month and day. Any
                        // fractional part of Qty is dropped, so both quantities carry the same
                        // whole number. TRTP is "STW" only when the destination's LocationTypeId
                        // equals the string "1", and "STS" otherwise.
                        var dodnModel = new DODNAdjustmentModel
                        {
                            WHSL = pickingList.SubWarehouse.Code,
                            CUNO = StandardHelper.GetWarehouse(pickingList.DestinationLocation.WarehouseId).Code,
                            WHLO = StandardHelper.GetWarehouse(pickingList.Warehouse.WarehouseId).Code,
                            RPDT = DateTime.Now.ToString("yyyyMMdd"),
                            RORN = order.RefNo,
                            MSGN = "",
                            DODNAdjustmentDetails = orderDetails.Select(x => new DODNAdjustmentDetails()
                            {
                                ITNO = x.a_item_master.Code,
                                ALQT = ((int)x.Qty).ToString(),
                                DLQT = ((int)x.Qty).ToString(),
                                TRTP = StandardHelper.GetWarehouse(pickingList.DestinationLocation.WarehouseId).LocationTypeId == 1.ToString() ? "STW" : "STS"
                            }).ToList()
                        };

                        LoggerV1.Log(1, TransactionType.DeliveryOrderRequest.ToString(), "M3 DODNRequest initiated");
                        // The order's OrderId and the TransferIssuance name go with the model, so
                        // the request is tied to the order stored above.
                        var DODNRequest = await PelvilixAPI.DODNRequest(compId, userId, userName, dodnModel, true, nameof(TransactionType.TransferIssuance), order.OrderId, false);

                        LoggerV1.Log(1, TransactionType.DeliveryOrderRequest.ToString(), "M3 DODNRequest completed");

                        // A failed request logs and stops. The order, picking and delivery rows
                        // already written stay as they are.
                        if (DODNRequest.Success)
                        {
                            // The delivery number is requested and the notification sent only when
                            // the order is not a transfer and the first request succeeded.
                            if (!order.IsTransfer)
                            {
                                // The order RefNo fills all three reference fields, and the
                                // delivery order's generated id is sent with them.
                                var getDoNumberRequestorFromM3 = await PelvilixAPI.GetDONumber2(compId, userId, userName, new GetM3DOModel
                                {
                                    MGRORN = order.RefNo,
                                    F_RORN = order.RefNo,
                                    T_RORN = order.RefNo,
                                    ANTZDOId = deliveryorder.DeliveryOrderId
                                }, true, "DONumberRetrieval", null, true);

                                if (getDoNumberRequestorFromM3.Success)
                                {
                                    // The name must match an a_notification row exactly, together
                                    // with the company and IsActive.
                                    var notificationName = "Transfer Out";
                                    // An email is sent only when an active notification with this
                                    // name exists for the company.
                                    if (connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new
                                    {
                                        Type = notificationName,
                                        compId
                                    }) != null)
                                    {
                                        // This is reached only when both requests succeeded, the
                                        // order is not a transfer and an active notification row
                                        // exists.
                                        EmailHelper.SendDODNMappedEmail(compId, deliveryorder.DeliveryOrderId, true, notificationName);
                                    }
                                }
                                else
                                    LoggerV1.Log(1, TransactionType.DeliveryOrderRequest.ToString(), "Transfer picking (vsfa to non-vsfa) DO number retrieval failed");
                            }
                        }
                        else
                            LoggerV1.Log(1, TransactionType.DeliveryOrderRequest.ToString(), "Transfer picking integration failed");
                    }
                    else
                        LoggerV1.Log(1, TransactionType.DeliveryOrderRequest.ToString(), "M3 DODNRequest not initiated");
                }
                catch (Exception ex)
                {
                    // The exception is turned into text and logged. It is not rethrown, so the
                    // background task ends normally.
                    var exMessage = LogHelper.GetExceptionMessage(ex);
                    LoggerV1.Log(1, TransactionType.DeliveryOrderRequest.ToString(), "Transfer picking integration exception occured: " + exMessage);
                }
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning);

            // This returns an already completed task. All database work is finished by now, and
            // awaiting it does not wait for the integration.
            return Task.FromResult(0);
        }
    }
}
