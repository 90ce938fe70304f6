/*
 * Records an already-picked transfer-out as a closed order, a completed picking and a delivery
 * order, together with their detail and serial rows, then reports it to Pelvilix. The single
 * method first loads the involved serials with their bin, zone, warehouse, entity, item and UOM
 * rows, and builds order details grouped by item and UOM. It then wires one object graph (order,
 * picking, delivery order) and bulk-inserts it parent-first over one shared connection. Inventory
 * transactions, negative bin summaries and log lines are derived from the inserted picking
 * serials. Last, a guarded block sends a DO/DN adjustment, fetches a DO number and may send a
 * notification email, only logging any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Z.Dapper.Plus;
using System.Data;
using JsonDataClass;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1.Logics.Integration;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {

        #region Transfer

        /// <summary>
        /// Expects the order, picking and delivery order ids to be supplied by the caller, as they
        /// are assigned to the new rows rather than generated here; pickingList must carry
        /// Warehouse, SubWarehouse, DestinationLocation and a non-empty ItemSerialList for the
        /// later steps to work.
        /// </summary>
        private static async System.Threading.Tasks.Task IntegrateTransferOut(
            JsonItemSerialList pickingList,
            int compId,
            int userId,
            string userName,
            string transactionId,
            long pickingId,
            string pickingReferenceNo,
            long orderId,
            string orderRefNo,
            long deliveryOrderId)
        {
            var ipAddress = ApplicationSetting.GetIpAddress();

            // The V2 logger writes the per-serial picking log lines, while the V1 logger below
            // records the status messages of the external integration step.
            var Logger = new LogHelper(compId, pickingList.Warehouse.WarehouseId, userId, userName, ipAddress, GetRole.GetLoginType(),
                $"Transfer picking [{pickingReferenceNo}]");

            var LoggerV1 = new Cyrivel.Core.Helpers.LogHelper(compId, pickingList.Warehouse.WarehouseId, userId, userName, ipAddress, GetRole.GetLoginType(), $"Transfer picking [{pickingReferenceNo}]");

            var connection = ApplicationSetting.GetDefaultConnection();

            // The connection is opened once and reused by the multi-map query, the bulk context
            // and the later queries in the integration block.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            using (var context = new DapperPlusContext(connection))
            {
                // Matches rows whose serial id was picked or whose item master appears in the
                // list, limited to active serials of the source warehouse, so the result can also
                // hold unpicked serials of the same items; the splitOn columns must stay in the
                // same order as the type array for Dapper to cut each row correctly.
                var result = connection.Query<a_item_serial>(@"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid inner join a_item_master g on g.ItemMasterId = a.ItemMasterId inner join a_item_uom h on h.ItemUomId = a.ItemUomId where ( ItemSerialId in @Serials or a.ItemMasterId in @ItemMaster ) and d.WarehouseId = @WarehouseId and a.IsActive",
                new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse), typeof(a_entity), typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom) },
                objects =>
                {
                    var serial = (a_item_serial)objects[0];
                    var bin = (a_bin)objects[1];
                    var zone = (a_zone)objects[2];
                    var warehouse = (a_warehouse)objects[3];
                    var entity = (a_entity)objects[4];
                    var entityGroup = (a_entity_group)objects[5];
                    var itemMaster = (a_item_master)objects[6];
                    var itemUom = (a_item_uom)objects[7];
                    // Linking bin, zone, warehouse and entity, plus item and UOM, lets the summary
                    // step reach the bin and the log step reach the item and UOM codes without
                    // further queries.
                    serial.a_bin = bin;
                    bin.a_zone = zone;
                    zone.a_warehouse = warehouse;
                    warehouse.a_entity = entity;
                    entity.a_entity_group = entityGroup;
                    serial.a_item_master = itemMaster;
                    serial.a_item_uom = itemUom;
                    return serial;
                }, new
                {
                    Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId),
                    WarehouseId = pickingList.Warehouse.WarehouseId,
                    ItemMaster = pickingList.ItemSerialList.Select(x => x.ItemMasterId)
                }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList();

                // One detail per item and UOM pair, numbered in order of first appearance; for
                // example serials of item 5 and UOM 2 with quantities 1, 2 and 3 become one line
                // with Qty, PickedQty, IssuedDOQty and IssuedQty all equal to 6. ItemMasterId and
                // ItemUomId must be non-null, since reading Value on an empty nullable throws.
                var orderDetails = pickingList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((y, index) => new a_order_detail
                {
                    ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                    ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                    LineNo = index + 1,
                    Qty = y.Sum(v => v.Qty),
                    PickedQty = y.Sum(v => v.Qty),
                    IssuedDOQty = y.Sum(v => v.Qty),
                    IssuedQty = y.Sum(v => v.Qty),
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = System.DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = System.DateTime.Now
                }).ToList();

                var transactions = new List<TransactionModel>();

                var logDescription = new List<string>();

                var summaries = new List<SummaryModel>();

                // The order is created already closed, issued and flagged as a transfer from the
                // source to the destination warehouse, because the picking it backs is finished at
                // this point.
                var order = new a_order
                {
                    OrderId = orderId,
                    RefNo = orderRefNo,
                    OrderPaymentId = 1,
                    DocumentDate = System.DateTime.Now,
                    DocumentTime = System.DateTime.Now.TimeOfDay,
                    OrderStatusId = (int)OrderStatusType.Closed,
                    WarehouseId = pickingList.Warehouse.WarehouseId,
                    DestinationWarehouseId = pickingList.DestinationLocation.WarehouseId,
                    IsTransfer = true,
                    IsIssuedDO = true,
                    IsIssued = true,
                    IsActive = true,
                    Sync = true,
                    CreatedBy = userId,
                    CreatedDate = System.DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = System.DateTime.Now,
                    a_order_detail = orderDetails
                };

                // The picking shares the order id and is stored as picked and completed, with
                // document, expected and delivery times all set to the current moment.
                var pckorder = new a_picking
                {
                    PickingId = pickingId,
                    RRN = 0,
                    RefNo = pickingReferenceNo,
                    SubRefNo = string.Empty,
                    TransactionRefNo = string.Empty,
                    OrderId = orderId,
                    DocumentDate = System.DateTime.Now,
                    DocumentTime = System.DateTime.Now.TimeOfDay,
                    ExpectedDate = System.DateTime.Now,
                    ExpectedTime = System.DateTime.Now.TimeOfDay,
                    DeliveryDate = System.DateTime.Now,
                    DeliveryTime = System.DateTime.Now.TimeOfDay,
                    ShippingMethodId = 1,
                    InternalDelivery = true,
                    EntityName = string.Empty,
                    PickingStatusId = (int)PickingStatusType.Picked,
                    WarehouseId = pickingList.Warehouse.WarehouseId,
                    SubWarehouseId = pickingList.SubWarehouse.WarehouseId,
                    CancelRemarks = string.Empty,
                    IsPostedGITA = false,
                    IsCancelled = false,
                    IsCompleted = true,
                    IsPicked = true,
                    IsIssuedDO = true,
                    IsIssued = true,
                    IsKIV = false,
                    IsActive = true,
                    Sync = true,
                    CreatedBy = userId,
                    CreatedDate = System.DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = System.DateTime.Now,
                    LastSyncedDate = System.DateTime.Now,
                    a_order = order
                };

                // Each picking detail points back to both its order detail and the picking, so
                // later steps can walk from a serial up to the item and warehouse.
                pckorder.a_picking_detail = orderDetails.Select(x => new a_picking_detail
                {
                    a_order_detail = x,
                    a_picking = pckorder
                }).ToList();

                foreach (var dtl in pckorder.a_picking_detail)
                {
                    // Picked serials are attached to the detail with the same item and UOM; each
                    // is linked to its loaded serial row, which must exist in result, since the
                    // summary and log steps dereference that link.
                    dtl.a_picking_serial = pickingList.ItemSerialList
                        .Where(y => y.ItemMasterId == dtl.a_order_detail.ItemMasterId && y.ItemUomId == dtl.a_order_detail.ItemUomId)
                        .Select(x => new a_picking_serial
                        {
                            ItemSerialId = x.ItemSerialId,
                            IsIssuedDO = true,
                            IsIssued = true,
                            Qty = x.Qty,
                            IsActive = true,
                            IsPicked = true,
                            PickedBy = userId,
                            PickedDate = System.DateTime.Now,
                            CreatedBy = userId,
                            CreatedDate = System.DateTime.Now,
                            a_picking_detail = dtl,
                            a_item_serial = result.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId),
                            LastSyncedDate = System.DateTime.Now
                        }).ToList();
                }

                // The delivery order reuses the order object and mirrors the picking structure
                // one-to-one, wrapping every picking serial in a delivery order serial.
                var deliveryorder = new a_delivery_order
                {
                    DeliveryOrderId = deliveryOrderId,
                    DeliveryNo = 0,
                    RefNo = string.Empty,
                    DeliveryRefNo = pickingList.DocumentNo,
                    Sync = true,
                    IsTransfer = true,
                    LastSyncedDate = System.DateTime.Now,
                    a_order = order,
                    a_delivery_order_detail = pckorder.a_picking_detail.Select(x => new a_delivery_order_detail
                    {
                        DeliveryOrderDetailId = x.PickingDetailId,
                        a_delivery_order_serial = x.a_picking_serial.Select(v => new a_delivery_order_serial
                        {
                            a_picking_serial = v
                        }).ToList()
                    }).ToList()
                };

                // Inserts run parent before child, order, order details, picking, picking details,
                // picking serials, delivery order, its details and its serials, so that keys of
                // each level exist before its children are written; the loaded serial rows are
                // merged at the end.
                context.BulkInsert(order)
                    .ThenBulkInsert(x => x.a_order_detail.ToList())
                    .ThenBulkInsert(x => pckorder)
                    .ThenBulkInsert(x => x.a_picking_detail.ToList())
                    .ThenBulkInsert(x => x.SelectMany(y => y.a_picking_serial).ToList())
                    .ThenBulkInsert(x => deliveryorder)
                    .ThenBulkInsert(x => x.a_delivery_order_detail.ToList())
                    .ThenBulkInsert(x => x.SelectMany(y => y.a_delivery_order_serial).ToList())
                    .BulkMerge(result);

                // Built after the insert so that PickingSerialId, used as the transaction id, is
                // read from the stored picking serials; each carries the source warehouse of the
                // picking.
                transactions = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_picking_detail.a_order_detail.ItemMasterId,
                    Qty = y.Qty,
                    WarehouseId = y.a_picking_detail.a_picking.WarehouseId,
                    TransactionId = y.PickingSerialId,
                    TransactionType = TransactionType.Picking
                }).ToList();

                var pickingSerials = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList();

                // One log line per picking serial, with serial number, SKU and UOM looked up in
                // the loaded serial rows and the delivery, picking and order reference numbers.
                pickingSerials.ForEach(s => logDescription.Add($"Serial Transfer Picking [Serial: {result.FirstOrDefault(x => x.ItemSerialId == s.ItemSerialId).Serial}; Qty: {s.Qty}; SKU: {result.FirstOrDefault(x => x.ItemSerialId == s.ItemSerialId).a_item_master.Code}; UOM: {result.FirstOrDefault(x => x.ItemSerialId == s.ItemSerialId).a_item_uom.Code}; Delivery Order: {deliveryorder.DeliveryRefNo}; Picking Order: {pckorder.RefNo}; Shipment Order: {order.RefNo}]"));

                // Quantities are summed per bin and item and negated to take stock out of the bin;
                // for example two serials in the same bin and item with quantities 2 and 3 give a
                // TotalQty of -5.
                summaries.AddRange(pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).GroupBy(x => new { x.a_item_serial.BinId, x.a_item_serial.ItemMasterId }).Select(s => new SummaryModel
                {
                    Bin = s.FirstOrDefault().a_item_serial.a_bin,
                    ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                    TotalQty = -s.Sum(a => a.Qty)
                }).ToList());

                // Each helper call is skipped when its list is empty.
                if (transactions.Count > 0)
                {
                    await Helpers.InventoryHelper.UpdateSerialTransactionWithConnAsync(transactionId, transactions, userId, userName, ipAddress, compId, TransactionType.TransferIssuance);
                }

                if (summaries.Count > 0)
                {
                    await Helpers.InventoryHelper.UpdateBinSummaryWithConnAsync(summaries, compId);
                }

                if (logDescription.Count > 0)
                {
                    await Logger.LogWithConnAsync(TransactionType.Picking.ToString(), logDescription);
                }

                // Everything below is wrapped so that an exception only produces a log entry; the
                // rows inserted above are not undone here.
                try
                {
                    LoggerV1.Log(1, TransactionType.TransferIssuance.ToString(), "Transfer picking integration initiated");

                    // Order details are read back with their item master to obtain the item codes
                    // that the adjustment request needs.
                    var details = connection.Query<a_order_detail, a_item_master, a_order_detail>("select * from a_order_detail a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.OrderId = @Order",
                        (header, itemmaster) =>
                        {
                            header.a_item_master = itemmaster;
                            return header;
                        }, new
                        {
                            Order = order.OrderId
                        }, splitOn: "ItemMasterId").ToList();

                    // With no stored details, no request is sent and only a message is logged.
                    if (details != null && details.Count > 0)
                    {
                        // Warehouse codes come from the sub-warehouse, destination and source;
                        // RPDT is the current date as eight digits of year, month and day.
                        // Quantities are cast to int, so any fractional part is dropped, and TRTP
                        // is "STW" when the destination LocationTypeId is "1", otherwise "STS".
                        var dodn = new DODNAdjustmentModel
                        {
                            WHSL = pickingList.SubWarehouse.Code,
                            CUNO = StandardHelper.GetWarehouse(pickingList.DestinationLocation.WarehouseId).Code,
                            WHLO = StandardHelper.GetWarehouse(pickingList.Warehouse.WarehouseId).Code,
                            RPDT = DateTime.Now.ToString("yyyyMMdd"),
                            RORN = order.RefNo,
                            MSGN = "",
                            DODNAdjustmentDetails = details.Select(x => new DODNAdjustmentDetails
                            {
                                ITNO = x.a_item_master.Code,
                                ALQT = ((int)x.Qty).ToString(),
                                DLQT = ((int)x.Qty).ToString(),
                                TRTP = StandardHelper.GetWarehouse(pickingList.DestinationLocation.WarehouseId).LocationTypeId == "1" ? "STW" : "STS"
                            }).ToList()
                        };
                        LoggerV1.Log(1, TransactionType.TransferIssuance.ToString(), "M3 DODNRequest initiated");
                        // The request is bracketed by V1 log entries so that a hang or failure can
                        // be located between them.
                        var m3DODNRequest = await PELVILIX.PelvilixAPI.DODNRequest(compId, userId, userName, dodn, true, "TransferIssuance", order.OrderId, false);
                        LoggerV1.Log(1, TransactionType.TransferIssuance.ToString(), "M3 DODNRequest completed");

                        if (m3DODNRequest.Success)
                        {
                            // IsTransfer was set true when the order was built, so this branch
                            // runs whenever the request succeeds.
                            if (order.IsTransfer)
                            {
                                // The order reference is used both as the key and as the from and
                                // to bounds of the range, narrowing the lookup to this single
                                // order; the delivery order id links the reply to the new delivery
                                // order.
                                var getM3DO = new GetM3DOModel
                                {
                                    MGRORN = order.RefNo,
                                    F_RORN = order.RefNo,
                                    T_RORN = order.RefNo,
                                    ANTZDOId = deliveryorder.DeliveryOrderId
                                };

                                var doResponse = await PELVILIX.PelvilixAPI.GetDONumber2(compId, userId, userName, getM3DO, true, "DONumberRetrieval", null, true);

                                if (doResponse.Success)
                                {
                                    var type = "Transfer Out";
                                    // An email is sent only when an active "Transfer Out"
                                    // notification exists for the company; the query result is
                                    // used only to test for presence.
                                    var mail = connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new
                                    {
                                        Type = type,
                                        compId
                                    });

                                    if (mail != null)
                                    {
                                        EmailHelper.SendDODNMappedEmail(compId, deliveryorder.DeliveryOrderId, true, type);
                                    }
                                }
                                else
                                {
                                    // A failed DO number lookup is logged but does not affect the
                                    // stored records.
                                    LoggerV1.Log(1, TransactionType.TransferIssuance.ToString(), "Transfer picking (vsfa to non-vsfa) DO number retrieval failed");
                                }
                            }
                        }
                        else
                        {
                            LoggerV1.Log(1, TransactionType.TransferIssuance.ToString(), "Transfer picking integration failed");
                        }
                    }
                    else
                    {
                        LoggerV1.Log(1, TransactionType.TransferIssuance.ToString(), "M3 DODNRequest not initiated");
                    }
                }
                catch (System.Exception ex)
                {
                    // The extracted message is written to the V1 log instead of rethrowing, so the
                    // caller sees the method complete normally.
                    var msg = LogHelper.GetExceptionMessage(ex);

                    LoggerV1.Log(1, TransactionType.TransferIssuance.ToString(), $"Transfer picking integration exception occured: {msg}");
                }
            }
        }


        #endregion
    }
}
