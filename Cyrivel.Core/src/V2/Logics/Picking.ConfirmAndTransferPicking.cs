/*
 * Records a completed picking and delivery for a list of item serials, either as a confirmed
 * picking (ConfirmPicking) or as a sub-warehouse transfer (TransferPicking). Both methods open the
 * shared connection if needed and load matching active serials in the warehouse, with their bin,
 * zone, warehouse, entity, entity group, item master and UOM attached. They then take a document
 * number and build an order, picking, picking details and serials, and a delivery order in memory.
 * Dapper Plus bulk-inserts that graph parent-first and merges the loaded serial rows back. Next,
 * awaited background blocks write serial transactions, negative bin summaries and log lines.
 * Finally a DODN request is sent through PelvilixAPI, and its failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Z.Dapper.Plus;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using JsonDataClass;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.Helpers;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Confirms a picking for the serials in pickingList and records a closed, delivered
        /// delivery order whose IntegrationType is the given type. When ItemSerialList is empty,
        /// nothing is queried beyond the serial load and nothing is written; the method still
        /// returns success code 14, built from the blank order and picking created below. A
        /// requested serial that is missing from the loaded rows, a failed database write or an
        /// exception in the first background block returns failed code 22. A numbering failure
        /// returns the numbering helper's own response.
        /// </summary>
        public static async Task<JsonDefaultResponse> ConfirmPicking(string TransactionId, int userId, string userName, string ipAddress, int compId, JsonItemSerialList pickingList, string type, Cyrivel.Core.V2.Helpers.LogHelper Logger, Cyrivel.Core.Helpers.LogHelper LoggerV1, DbConnection connection)
        {
            // Both objects start blank so the result built at the end can read them even when the
            // list is empty and the try block is skipped.
            a_order order = new a_order();
            a_picking pckorder = new a_picking();

            // Every later query, the numbering helper and the integration block read through this
            // same connection, so it is opened once here.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            // Multi-mapped query with one row per active serial in the requested warehouse. The OR
            // means every serial of any requested item master is also loaded, not just the
            // requested serial ids, and all of these rows are merged back later. The inner joins
            // drop any serial whose bin, zone, warehouse, entity, entity group, item master or UOM
            // row is missing. The splitOn columns must stay in the same order as the type array.
            var result = connection.Query<a_item_serial>("select * from a_item_serial a " +
                "inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId " +
                "inner join a_warehouse d on c.warehouseid = d.warehouseid " +
                "inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid " +
                "inner join a_item_master g on g.ItemMasterId = a.ItemMasterId inner join a_item_uom h on h.ItemUomId = a.ItemUomId " +
                "where ( ItemSerialId in @Serials or a.ItemMasterId in @ItemMaster ) " +
                "and d.WarehouseId = @WarehouseId and a.IsActive",
                new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse), typeof(a_entity), typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom) },
                objects =>
                {
                    // The objects array follows the order of the type array passed to Query, so
                    // the indexes here must change whenever that array does.
                    var item = (a_item_serial)objects[0];
                    var bin = (a_bin)objects[1];
                    var zone = (a_zone)objects[2];
                    var warehouse = (a_warehouse)objects[3];
                    var entity = (a_entity)objects[4];
                    var entitygroup = (a_entity_group)objects[5];
                    var itemmaster = (a_item_master)objects[6];
                    var itemuom = (a_item_uom)objects[7];
                    // Builds the chain from serial through bin, zone and warehouse up to entity
                    // group. The bin summaries later read a_bin, and the log lines read the item
                    // master and UOM codes.
                    item.a_bin = bin;
                    bin.a_zone = zone;
                    zone.a_warehouse = warehouse;
                    warehouse.a_entity = entity;
                    entity.a_entity_group = entitygroup;
                    item.a_item_master = itemmaster;
                    item.a_item_uom = itemuom;
                    return item;
                },
                new
                {
                    Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId),
                    WarehouseId = pickingList.Warehouse.WarehouseId,
                    ItemMaster = pickingList.ItemSerialList.Select(x => x.ItemMasterId)
                }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList();

            // These are filled inside the first Task.Run block, after the bulk insert, because
            // each transaction needs the generated PickingSerialId.
            List<TransactionModel> transactions = new List<TransactionModel>();
            List<SummaryModel> summaries = new List<SummaryModel>();
            List<string> logDescription = new List<string>();

            // An empty serial list skips numbering, inserts and integration entirely and falls
            // through to the success result.
            if (pickingList.ItemSerialList.Count() > 0)
            {
                try
                {
                    string DocNoType = "";
                    // Only the exact text "Shipment" selects the "Shipment Order" numbering; any
                    // other value, including null, uses "Interstore".
                    if (pickingList.PickingType == "Shipment")
                    {
                        DocNoType = "Shipment Order";
                    }
                    else
                    {
                        DocNoType = "Interstore";
                    }

                    // Takes the next document number for the company through the open connection.
                    // On failure, the helper's response is logged and returned unchanged, before
                    // anything is written.
                    var pknumber = await InventoryHelper.GetNumberingWithConnAsync(compId, DocNoType, userId, connection);
                    if (pknumber.Success == false)
                    {
                        Logger.Log(JsonDataClass.TransactionType.Picking.ToString(), DocNoType + " Failed: " + pknumber.ResultMessage);
                        return pknumber;
                    }
                    string convertPkNumber = pknumber.ResultData.ToString();

                    order = new a_order
                    {
                        RefNo = convertPkNumber,
                        OrderDate = pickingList.PickingDate,
                        ReferenceNo = pickingList.RefDocNo,
                        Remark = pickingList.Remark,
                        OrderTypeId = pickingList.PickingTypeId,
                        Total = (double)-1,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        IsCompleted = true,
                        CompletedBy = userId,
                        CompletedDate = DateTime.Now,
                        CompanyId = compId,
                        ExternalReferenceNo = pickingList.ExternalReferenceNo,
                        ExternalReferenceDate = pickingList.ExternalReferenceDate,
                        IsIssued = true,
                        IsCancel = false,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_order_detail = pickingList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((y, index) =>
                        {
                            // ItemMasterId.Value and ItemUomId.Value throw when the request
                            // carries a null id, and the catch below then turns that into failed
                            // code 22.
                            return new a_order_detail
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
                                CreatedDate = DateTime.Now,
                                UpdatedBy = userId,
                                UpdatedDate = DateTime.Now,
                            };
                        }).ToList(),
                    };

                    // The picking reuses the order's RefNo and is marked picked and completed,
                    // while Status stays at PickingStatus.Initial. It has one detail per order
                    // line with the same quantities and line number. a_order_detail keeps the link
                    // that the serial matching and transaction building below depend on.
                    pckorder = new a_picking
                    {
                        RefNo = order.RefNo,
                        TransactionDate = pickingList.PickingDate,
                        ReferenceNo = pickingList.RefDocNo,
                        ExternalReferenceNo = pickingList.ExternalReferenceNo,
                        ExternalDocumentDate = pickingList.ExternalReferenceDate,
                        Status = (int)PickingStatus.Initial,
                        Remark = pickingList.Remark,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        PickedBy = userId,
                        PickedDate = DateTime.Now,
                        IsPicked = true,
                        IsCompleted = true,
                        CompletedBy = userId,
                        CompletedDate = DateTime.Now,
                        CompanyId = compId,
                        IsCancel = false,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_order = order,
                        a_picking_detail = order.a_order_detail.Select(dtl => new a_picking_detail
                        {
                            ItemMasterId = dtl.ItemMasterId,
                            ItemUomId = dtl.ItemUomId,
                            LineNo = dtl.LineNo,
                            Qty = dtl.Qty,
                            PickedQty = dtl.PickedQty,
                            IsPacked = true,
                            IsIssuedDO = true,
                            IsIssued = true,
                            IsActive = true,
                            IsPicked = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            UpdatedBy = userId,
                            UpdatedDate = DateTime.Now,
                            a_order_detail = dtl,
                        }).ToList(),
                    };

                    // Attaches each detail back to the picking and gives it one picking serial per
                    // request entry with the same item master and UOM. a_item_serial is the loaded
                    // row with that serial id, or null when the query did not return it.
                    foreach (var dtl in pckorder.a_picking_detail)
                    {
                        dtl.a_picking = pckorder;
                        dtl.a_picking_serial = pickingList.ItemSerialList.Where(y => y.ItemMasterId == dtl.a_order_detail.ItemMasterId && y.ItemUomId == dtl.a_order_detail.ItemUomId).Select(x => new a_picking_serial
                        {
                            ItemSerialId = x.ItemSerialId,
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
                            a_item_serial = result.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId),
                            LastSyncedDate = DateTime.Now
                        }).ToList();
                    }

                    // A requested serial that is inactive, belongs to another warehouse or lacks a
                    // joined row was not loaded, so the call fails with code 22 before any insert.
                    // This check also makes every later lookup by ItemSerialId in result find a
                    // row.
                    if (pckorder.a_picking_detail.Any(d => d.a_picking_serial.Any(s => s.a_item_serial == null)))
                    {
                        return DefaultResponseHelper.ReturnFailedResult(22);
                    }

                    // The delivery order is created already delivered and closed, and
                    // DeliveryRefNo carries the order number. No RefNo is assigned here.
                    // TotalAmount and Amount copy whatever the picking and its details hold, since
                    // this method does not set PackedAmount or TotalAmount. There is one delivery
                    // detail per picking detail and one delivery serial per picking serial.
                    var deliveryorder = new a_delivery_order
                    {
                        DeliveryDate = pckorder.TransactionDate,
                        DeliveredDate = pckorder.TransactionDate,
                        CreatedBy = pckorder.CreatedBy,
                        CreatedDate = pckorder.CreatedDate,
                        IsActive = true,
                        IsVoid = false,
                        IsClosed = true,
                        IsDelivered = true,
                        DeliveryRefNo = order.RefNo,
                        Picking_RefNo = pckorder.RefNo,
                        Remark = pckorder.Remark,
                        IsIntegration = false,
                        IntegrationType = type,
                        Type = pickingList.PickingType,
                        a_picking = pckorder,
                        TotalAmount = pckorder.TotalAmount,
                        a_delivery_order_detail = pckorder.a_picking_detail.Select(x => new a_delivery_order_detail
                        {
                            ItemMasterId = x.ItemMasterId,
                            ItemUomId = x.ItemUomId,
                            Qty = x.Qty,
                            DeliveredQty = x.PickedQty,
                            Amount = x.PackedAmount,
                            IsActive = true,
                            CreatedBy = pckorder.CreatedBy,
                            CreatedDate = pckorder.CreatedDate,
                            UpdatedBy = pckorder.CreatedBy,
                            UpdatedDate = pckorder.CreatedDate,
                            a_delivery_order_serial = x.a_picking_serial.Select(z => new a_delivery_order_serial
                            {
                                ItemMasterId = z.ItemMasterId,
                                ItemUomId = z.ItemUomId,
                                SubWarehouseId = z.SubWarehouseId,
                                BinId = z.BinId,
                                Qty = z.Qty,
                                IsActive = true,
                                CreatedBy = pckorder.CreatedBy,
                                CreatedDate = pckorder.CreatedDate,
                                UpdatedBy = pckorder.CreatedBy,
                                UpdatedDate = pckorder.CreatedDate,
                            }).ToList()
                        }).ToList()
                    };

                    // The chain inserts parents before children: order, order lines, picking,
                    // picking details, picking serials, delivery order, its details and its
                    // serials. BulkMerge then writes every loaded serial row back. Code after this
                    // point reads OrderId, PickingId, PickingSerialId and DeliveryOrderId, so it
                    // relies on these inserts having filled those keys.
                    var context = new DapperPlusContext();
                    //Insert Order, order details, picking, picking details, serial
                    //Update Item Serial
                    context.BulkInsert(order)
                        .ThenBulkInsert(orderheader => orderheader.a_order_detail)
                        .ThenBulkInsert(pickingorder => pckorder)
                        .ThenBulkInsert(pickingorders => pickingorders.a_picking_detail)
                        .ThenBulkInsert(pickingorderdetails => pickingorderdetails.SelectMany(x => x.a_picking_serial).ToList())
                        .ThenBulkInsert(pickingserials => deliveryorder)
                        .ThenBulkInsert(deliveryorders => deliveryorders.a_delivery_order_detail)
                        .ThenBulkInsert(deliveryorderdetail => deliveryorderdetail.SelectMany(x => x.a_delivery_order_serial).ToList())
                        .BulkMerge(result);

                    // Builds one log line per requested serial, with its quantity and the SKU and
                    // UOM codes taken from the loaded row. A PickingMode of "Library" adds the
                    // picking and shipment order numbers; any other mode writes "Outstanding
                    // Picking".
                    logDescription.AddRange(pickingList.ItemSerialList.Select(y => "Inserted new Item Serial: " + y.Serial + "; Qty: " + y.Qty + "; SKU: " + result.Where(x => x.ItemSerialId == y.ItemSerialId).FirstOrDefault().a_item_master.Code + "; UOM: " + result.Where(x => x.ItemSerialId == y.ItemSerialId).FirstOrDefault().a_item_uom.Code + "; " + (pickingList.PickingMode == "Library" ? "Picking Order: " + pckorder.RefNo + "; Shipment Order: " + order.RefNo : "Outstanding Picking") + "]").ToList());

                    // The block is awaited, so it finishes before the integration step starts. An
                    // exception here reaches the outer catch after the rows above have already
                    // been written.
                    await Task.Run(async () =>
                    {
                        // Creates one picking transaction per picking serial. TransactionId is the
                        // PickingSerialId generated by the bulk insert.
                        transactions = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Select(y =>
                        {
                            return new TransactionModel
                            {
                                ItemSerialId = y.ItemSerialId,
                                ItemMasterId = y.a_picking_detail.a_order_detail.ItemMasterId,
                                Qty = y.Qty,
                                WarehouseId = y.a_picking_detail.a_picking.WarehouseId,
                                TransactionId = y.PickingSerialId,
                                TransactionType = TransactionType.Picking
                            };
                        }).ToList();

                        // Sums the picked quantity per bin and item master and negates it. Two
                        // serials in the same bin for item 5 with qty 3 and 2 give TotalQty -5.
                        // The bin object comes from the first serial of each group.
                        summaries.AddRange(pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).GroupBy(x => new { x.a_item_serial.BinId, x.a_item_serial.ItemMasterId }).Select(s => new SummaryModel
                        {
                            Bin = s.FirstOrDefault().a_item_serial.a_bin,
                            ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                            TotalQty = (s.Sum(a => (a.Qty) * (-1)))
                        }).ToList());

                        // Each of the three writes runs only when its list is non-empty; the
                        // helpers' results are not inspected.
                        if (transactions.Count() > 0)
                        {
                            var transresult = await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, JsonDataClass.TransactionType.Picking);
                        }

                        if (summaries.Count() > 0)
                        {
                            var update = await InventoryHelper.UpdateBinSummaryWithConnAsync(summaries, compId);
                        }

                        if (logDescription.Count() > 0)
                        {
                            await Logger.LogWithConnAsync(JsonDataClass.TransactionType.Picking.ToString(), logDescription);
                        }
                    });

                    // Sends the stock movement to the external system. Every exception is caught
                    // and logged through LoggerV1, so nothing in this block changes the result
                    // returned to the caller.
                    await Task.Run(async () =>
                    {
                        try
                        {
                            LoggerV1.Log(1, JsonDataClass.TransactionType.Picking.ToString(), "Transfer picking integration initiated", null);

                            // Reads the order lines back from the database by the inserted
                            // OrderId, joined to item master for the item codes.
                            var line = connection.Query<a_order_detail, a_item_master, a_order_detail>(
                            "select * from a_order_detail a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.OrderId = @Order",
                            (header, itemmaster) =>
                            {
                                header.a_item_master = itemmaster;
                                return header;
                            },
                            new { Order = order.OrderId },
                            splitOn: "ItemMasterId").ToList();

                            // When the order has no stored lines, the request is not sent and only
                            // "not initiated" is logged.
                            if (line != null && line.Count > 0)
                            {
                                // WHSL and TWSL are the source and destination sub-warehouse
                                // codes, WHLO is the warehouse code looked up by id, and RPDT is
                                // today as an eight-digit year-month-day string. ALQT and DLQT
                                // both carry the line quantity cast to int, which drops any
                                // fraction, so 2.7 is sent as "2".
                                var json = new DODNAdjustmentModel()
                                {
                                    WHSL = pickingList.SubWarehouse.Code,
                                    TWSL = pickingList.DestinationSubWarehouse.Code,
                                    WHLO = StandardHelper.GetWarehouse(pickingList.Warehouse.WarehouseId).Code,
                                    RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                    RORN = order.RefNo,
                                    MSGN = "",
                                    DODNAdjustmentDetails = line.Select(x => new DODNAdjustmentDetails()
                                    {
                                        ITNO = x.a_item_master.Code,
                                        ALQT = ((int)x.Qty).ToString(),
                                        DLQT = ((int)x.Qty).ToString(),
                                        TRTP = "MVL"
                                    }).ToList()
                                };

                                LoggerV1.Log(1, JsonDataClass.TransactionType.Picking.ToString(), "M3 DODNRequest initiated", null);

                                // The call is tagged "ConfirmPicking" and carries the order id as
                                // its reference.
                                var response = await PelvilixAPI.DODNRequest(compId, userId, userName, json, true, "ConfirmPicking", (long?)order.OrderId, false);

                                LoggerV1.Log(1, JsonDataClass.TransactionType.Picking.ToString(), "M3 DODNRequest completed", null);

                                if (response.Success == true)
                                {
                                    // The DO number retrieval and the email run only for orders
                                    // not flagged as transfer and only after a successful DODN
                                    // request.
                                    if (order.IsTransfer == false)
                                    {
                                        // The order number fills all three reference fields, and
                                        // the delivery order's generated id links the retrieved
                                        // number back to it.
                                        GetM3DOModel doJson = new GetM3DOModel()
                                        {
                                            MGRORN = order.RefNo,
                                            F_RORN = order.RefNo,
                                            T_RORN = order.RefNo,
                                            ANTZDOId = deliveryorder.DeliveryOrderId
                                        };

                                        var DOnumRetrieval = await PelvilixAPI.GetDONumber2(compId, userId, userName, doJson, true, "DONumberRetrieval", null, true);

                                        if (DOnumRetrieval.Success == true)
                                        {
                                            string templateType = "Sublocation Transfer (New)";
                                            // The email goes out only when the company has an
                                            // active notification named "Sublocation Transfer
                                            // (New)". A failed DO number retrieval is logged and
                                            // no email is sent.
                                            var template = connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new { Type = templateType, compId = compId });

                                            if (template != null)
                                            {
                                                //full quantity sublocation transfer
                                                EmailHelper.SendSubLocationTransferEmail(compId, deliveryorder.DeliveryOrderId, templateType);
                                            }
                                        }
                                        else
                                        {
                                            LoggerV1.Log(1, JsonDataClass.TransactionType.Picking.ToString(), "Transfer picking (vsfa to non-vsfa) DO number retrieval failed", null);
                                        }
                                    }
                                }
                                else
                                {
                                    LoggerV1.Log(1, JsonDataClass.TransactionType.Picking.ToString(), "Transfer picking integration failed", null);
                                }
                            }
                            else
                            {
                                LoggerV1.Log(1, JsonDataClass.TransactionType.Picking.ToString(), "M3 DODNRequest not initiated", null);
                            }
                        }
                        catch (Exception ex)
                        {
                            string logerror = Cyrivel.Core.V2.Helpers.LogHelper.GetExceptionMessage(ex);
                            LoggerV1.Log(1, JsonDataClass.TransactionType.Picking.ToString(), "Transfer picking integration exception occured: " + logerror, null);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Any exception from numbering, graph building, the bulk insert or the first
                    // background block is logged and reported as failed code 22.
                    Logger.Log(JsonDataClass.TransactionType.Picking.ToString(), "Create O SQLException", "Transaction Error: " + ex.Message, "Transaction Rollbacked");

                    return DefaultResponseHelper.ReturnFailedResult(22);
                }
            }

            // OrderId and PickingId hold the values produced by the insert, or the defaults of the
            // blank objects when the list was empty.
            var results = new
            {
                OrderId = order.OrderId,
                message = "Picked Transfered Successfully",
                AffectedSerial = pickingList.ItemSerialList.ToList(),
                PickingRefNo = pckorder.RefNo,
                CYRIVELPickingId = pckorder.PickingId,
            };

            return DefaultResponseHelper.ReturnSuccessResult(14, "", results);
        }

        /// <summary>
        /// Moves the requested serials from pickingList.SubWarehouse to
        /// pickingList.DestinationSubWarehouse and records the move as a completed picking with a
        /// closed delivery order. Unlike ConfirmPicking, there is no empty-list guard. It takes two
        /// numbers, "Interstore" and "Delivery Order", flags the order as a transfer and prices
        /// each line from UOM quantity and cost price. It then rewrites or adds serial rows for the
        /// destination. Code 22 is returned when a requested serial was not loaded, and a numbering
        /// failure returns the helper's response.
        /// </summary>
        public static async Task<JsonDefaultResponse> TransferPicking(string TransactionId, int userId, string userName, string ipAddress, int compId, JsonItemSerialList pickingList, Cyrivel.Core.V2.Helpers.LogHelper Logger, Cyrivel.Core.Helpers.LogHelper LoggerV1, DbConnection connection)
        {
            // The numbering helper, the query and the integration block all share this connection,
            // so it is opened once here.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            // Same multi-mapped load as in ConfirmPicking, with the same OR on item master and the
            // same warehouse filter. The source and destination sub-warehouse serials of the
            // requested items come from this one result.
            var result = connection.Query<a_item_serial>("select * from a_item_serial a " +
                "inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId " +
                "inner join a_warehouse d on c.warehouseid = d.warehouseid " +
                "inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid " +
                "inner join a_item_master g on g.ItemMasterId = a.ItemMasterId inner join a_item_uom h on h.ItemUomId = a.ItemUomId " +
                "where ( ItemSerialId in @Serials or a.ItemMasterId in @ItemMaster ) " +
                "and d.WarehouseId = @WarehouseId and a.IsActive",
                new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse), typeof(a_entity), typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom) },
                objects =>
                {
                    // Indexes follow the type array order passed to Query.
                    var item = (a_item_serial)objects[0];
                    var bin = (a_bin)objects[1];
                    var zone = (a_zone)objects[2];
                    var warehouse = (a_warehouse)objects[3];
                    var entity = (a_entity)objects[4];
                    var entitygroup = (a_entity_group)objects[5];
                    var itemmaster = (a_item_master)objects[6];
                    var itemuom = (a_item_uom)objects[7];
                    item.a_bin = bin;
                    bin.a_zone = zone;
                    zone.a_warehouse = warehouse;
                    warehouse.a_entity = entity;
                    entity.a_entity_group = entitygroup;
                    item.a_item_master = itemmaster;
                    item.a_item_uom = itemuom;
                    // Every loaded serial is stamped here, and BulkMerge(result) later writes the
                    // stamp for all of them, including serials that are not moved.
                    item.LastSyncedDate = DateTime.Now;
                    return item;
                },
                new
                {
                    Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId),
                    WarehouseId = pickingList.Warehouse.WarehouseId,
                    ItemMaster = pickingList.ItemSerialList.Select(x => x.ItemMasterId)
                }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList();

            List<TransactionModel> transactions = new List<TransactionModel>();
            List<SummaryModel> summaries = new List<SummaryModel>();
            List<string> logDescription = new List<string>();

            // A transfer always uses "Interstore" numbering, whatever PickingType says.
            string DocNoType = "Interstore";

            // Both numbers are taken before any serial is validated. A failure on either returns
            // that helper's response unchanged.
            var pknumber = await InventoryHelper.GetNumberingWithConnAsync(compId, DocNoType, userId, connection);
            if (pknumber.Success == false)
            {
                Logger.Log(JsonDataClass.TransactionType.Picking.ToString(), DocNoType + " Failed: " + pknumber.ResultMessage);
                return pknumber;
            }
            string convertPkNumber = pknumber.ResultData.ToString();

            //Delivery Order
            var dcnumber = await InventoryHelper.GetNumberingWithConnAsync(compId, "Delivery Order", userId, connection);
            // The delivery order gets its own number here, while ConfirmPicking leaves the
            // delivery order RefNo unset.
            if (dcnumber.Success == false)
            {
                Logger.Log(JsonDataClass.TransactionType.Picking.ToString(), "Delivery Order Failed: " + dcnumber.ResultMessage);
                return dcnumber;
            }
            string convertDCNumber = dcnumber.ResultData.ToString();

            // IsTransfer is set to true here. The integration block tests this flag before
            // retrieving a DO number.
            var order = new a_order
            {
                RefNo = convertPkNumber,
                OrderDate = pickingList.PickingDate,
                ReferenceNo = pickingList.RefDocNo,
                Remark = pickingList.Remark,
                OrderTypeId = pickingList.PickingTypeId,
                Total = (double)-1,
                IssuedBy = userId,
                IssuedDate = DateTime.Now,
                IsCompleted = true,
                CompletedBy = userId,
                CompletedDate = DateTime.Now,
                CompanyId = compId,
                ExternalReferenceNo = pickingList.ExternalReferenceNo,
                ExternalReferenceDate = pickingList.ExternalReferenceDate,
                IsIssued = true,
                IsCancel = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                IsTransfer = true,
            };

            // Picking details are built straight from request groups keyed by item master and UOM,
            // each going through an a_order_detail that stays attached as a_order_detail.
            // PackedAmount adds UOM Quantity times CostPrice for each requested serial of that
            // item and UOM found in the source sub-warehouse. It does not multiply by the serial
            // quantity: two such serials with UOM Quantity 12 and CostPrice 0.5 give 12. Serials
            // outside the source sub-warehouse add nothing.
            var pckorder = new a_picking
            {
                RefNo = order.RefNo,
                TransactionDate = pickingList.PickingDate,
                ReferenceNo = pickingList.RefDocNo,
                ExternalReferenceNo = pickingList.ExternalReferenceNo,
                ExternalDocumentDate = pickingList.ExternalReferenceDate,
                Status = (int)PickingStatus.Initial,
                Remark = pickingList.Remark,
                WarehouseId = pickingList.Warehouse.WarehouseId,
                PickedBy = userId,
                PickedDate = DateTime.Now,
                IsPicked = true,
                IsCompleted = true,
                CompletedBy = userId,
                CompletedDate = DateTime.Now,
                CompanyId = compId,
                IsCancel = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                a_order = order,
                a_picking_detail = pickingList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((y, index) =>
                {
                    // ItemMasterId.Value and ItemUomId.Value throw on a null id in the request,
                    // and this method has no catch around them.
                    return new a_order_detail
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
                        CreatedDate = DateTime.Now,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now,
                    };
                }).Select(dtl => new a_picking_detail
                {
                    ItemMasterId = dtl.ItemMasterId,
                    ItemUomId = dtl.ItemUomId,
                    LineNo = dtl.LineNo,
                    Qty = dtl.Qty,
                    PickedQty = dtl.PickedQty,
                    PackedAmount = result.Where(y => y.ItemMasterId == dtl.ItemMasterId && y.ItemUomId == dtl.ItemUomId && y.SubWarehouseId == pickingList.SubWarehouse.WarehouseId && pickingList.ItemSerialList.Any(s => s.ItemSerialId == y.ItemSerialId)).Sum(o => o.a_item_uom.Quantity * o.a_item_master.CostPrice),
                    IsPacked = true,
                    IsIssuedDO = true,
                    IsIssued = true,
                    IsActive = true,
                    IsPicked = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = DateTime.Now,
                    a_order_detail = dtl,
                }).ToList(),
            };

            // Collects new serial rows for the destination sub-warehouse; BulkMerge writes them
            // after the loaded rows.
            var addserial = new List<a_item_serial>();

            // Every requested serial must be among the loaded rows; otherwise code 22 is returned
            // before any insert, although both numbers were already taken. Passing this loop also
            // guarantees that the later lookups by ItemSerialId in result find a row.
            foreach (var srl in pickingList.ItemSerialList)
            {
                var serial = result.FirstOrDefault(x => x.ItemSerialId == srl.ItemSerialId);
                if (serial == null)
                {
                    return DefaultResponseHelper.ReturnFailedResult(22);
                }
                // A requested serial already in the source sub-warehouse is moved by changing its
                // SubWarehouseId on the loaded object. The change reaches the database through
                // BulkMerge(result).
                if (result.Any(x => x.ItemSerialId == serial.ItemSerialId && x.SubWarehouseId == pickingList.SubWarehouse.WarehouseId))
                {
                    serial.SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId;
                    serial.UpdatedBy = userId;
                    serial.UpdatedDate = DateTime.Now;
                    serial.LastSyncedDate = DateTime.Now;
                }
                else
                {
                    // Otherwise the code finds the first loaded serial of the same item in the
                    // source and then the first of that item in the destination. When both exist,
                    // it adds a new destination row that copies the destination serial's number,
                    // bin, UOM, cost and dates and carries the requested qty. If either is
                    // missing, nothing is added and the requested serial is left as it is.
                    var oriItemMasterSerial = result.Where(x => x.ItemMasterId == serial.a_item_master.ItemMasterId && x.SubWarehouseId == pickingList.SubWarehouse.WarehouseId).FirstOrDefault();
                    if (oriItemMasterSerial != null)
                    {
                        var destItemMasterSerial = result.Where(x => x.ItemMasterId == oriItemMasterSerial.ItemMasterId && x.SubWarehouseId == pickingList.DestinationSubWarehouse.WarehouseId).FirstOrDefault();
                        if (destItemMasterSerial != null)
                        {
                            addserial.Add(new a_item_serial
                            {
                                Serial = destItemMasterSerial.Serial,
                                BinId = destItemMasterSerial.BinId,
                                ItemMasterId = destItemMasterSerial.ItemMasterId,
                                ItemUomId = destItemMasterSerial.ItemUomId,
                                Qty = srl.Qty,
                                Cost = destItemMasterSerial.Cost,
                                MfgDate = destItemMasterSerial.MfgDate,
                                ExpiryDate = destItemMasterSerial.ExpiryDate,
                                ExpiryPeriod = destItemMasterSerial.ExpiryPeriod,
                                ExpiryReminderDay = destItemMasterSerial.ExpiryReminderDay,
                                SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                LastSyncedDate = DateTime.Now,
                            });
                        }
                    }
                }
            }

            // Same linking as in ConfirmPicking: each picking serial takes the request entries of
            // its detail's item and UOM and the matching loaded serial row.
            foreach (var dtl in pckorder.a_picking_detail)
            {
                dtl.a_picking = pckorder;
                dtl.a_picking_serial = pickingList.ItemSerialList.Where(y => y.ItemMasterId == dtl.a_order_detail.ItemMasterId && y.ItemUomId == dtl.a_order_detail.ItemUomId).Select(x => new a_picking_serial
                {
                    ItemSerialId = x.ItemSerialId,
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
                    a_item_serial = result.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId),
                    LastSyncedDate = DateTime.Now
                }).ToList();
            }

            //Delivery Order
            var deliveryorder = new a_delivery_order
            {
                RefNo = convertDCNumber,
                DeliveryRefNo = order.RefNo,
                Picking_RefNo = pckorder.RefNo,
                Remark = pickingList.Remark,
                DeliveryDate = pickingList.PickingDate,
                DeliveredDate = pickingList.PickingDate,
                IsDelivered = true,
                IsClosed = true,
                IsVoid = false,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                TotalAmount = pckorder.a_picking_detail.Sum(x => x.PackedAmount),
                IntegrationType = "Transfer picking",
                Type = pickingList.PickingType,
                a_picking = pckorder,
                a_delivery_order_detail = pckorder.a_picking_detail.Select(dtl => new a_delivery_order_detail
                {
                    ItemMasterId = dtl.ItemMasterId,
                    ItemUomId = dtl.ItemUomId,
                    Qty = dtl.PickedQty,
                    DeliveredQty = (-1),
                    Amount = dtl.PackedAmount,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    UpdatedBy = userId,
                    UpdatedDate = DateTime.Now,
                    a_delivery_order_serial = dtl.a_picking_serial.Select(x => new a_delivery_order_serial
                    {
                        ItemMasterId = x.ItemMasterId,
                        ItemUomId = x.ItemUomId,
                        SubWarehouseId = x.SubWarehouseId,
                        BinId = x.BinId,
                        Qty = x.Qty,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now,
                    }).ToList()
                }).ToList()
            };

            // The chain inserts order, picking, picking details, picking serials, delivery order,
            // delivery details and delivery serials, parent before child. It then merges the
            // loaded serials, carrying the relocations and sync stamps, and finally the new
            // destination serials. The keys read afterwards, such as PickingSerialId, OrderId and
            // DeliveryOrderId, come from these inserts.
            var context = new DapperPlusContext();

            context.BulkInsert(order).ThenBulkInsert(pickingorder => pckorder)
                .ThenBulkInsert(pickingorders => pckorder.a_picking_detail)
                .ThenBulkInsert(pickingorderdetails => pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial))
                .ThenBulkInsert(pickingserials => deliveryorder).ThenBulkInsert(deliveryorderdetail => deliveryorder.a_delivery_order_detail)
                .ThenBulkInsert(deliveryorderserial => deliveryorder.a_delivery_order_detail.SelectMany(x => x.a_delivery_order_serial))
                .BulkMerge(result).BulkMerge(addserial);

            // Awaited, so transactions, summaries and logs are written before the integration
            // step. There is no catch here, so an exception propagates to the caller after the
            // bulk writes.
            await Task.Run(async () =>
            {
                // One transaction per picking serial, keyed by the generated PickingSerialId. The
                // type Transfer_Picking is applied when the transactions are written below.
                transactions = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().Select(y =>
                {
                    return new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.a_picking_detail.a_order_detail.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = y.a_picking_detail.a_picking.WarehouseId,
                        TransactionId = y.PickingSerialId,
                        TransactionType = TransactionType.Picking
                    };
                }).ToList();

                // The "Delivery Order" part of each log line shows DeliveryRefNo, which holds the
                // order number rather than the delivery order's own RefNo.
                pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().ForEach(y =>
                {
                    logDescription.Add("Serial Transfer Picking [Serial: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).Serial + "; Qty: " + y.Qty + "; SKU: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_master.Code + "; UOM: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_uom.Code + "; Delivery Order: " + deliveryorder.DeliveryRefNo + "; Picking Order: " + pckorder.RefNo + "; Shipment Order: " + order.RefNo + "]");
                });

                // Picked quantities are negated per bin and item master, taking the bin of the
                // serial's loaded row: qty 3 and 2 in one bin for one item give -5.
                summaries.AddRange(pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).GroupBy(x => new { x.a_item_serial.BinId, x.a_item_serial.ItemMasterId }).Select(s => new SummaryModel
                {
                    Bin = s.FirstOrDefault().a_item_serial.a_bin,
                    ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                    TotalQty = (s.Sum(a => (a.Qty) * (-1)))
                }).ToList());

                if (transactions.Count() > 0)
                {
                    // Unlike ConfirmPicking, these transactions are recorded as Transfer_Picking,
                    // while the log lines below still use the Picking category.
                    var transresult = await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, JsonDataClass.TransactionType.Transfer_Picking);
                }

                if (summaries.Count() > 0)
                {
                    var update = await InventoryHelper.UpdateBinSummaryWithConnAsync(summaries, compId);
                }

                if (logDescription.Count() > 0)
                {
                    await Logger.LogWithConnAsync(JsonDataClass.TransactionType.Picking.ToString(), logDescription);
                }
            });

            // Same external DODN request as in ConfirmPicking, tagged "TransferIssuance". Any
            // exception is caught and logged, so the method still returns success.
            await Task.Run(async () =>
            {
                try
                {
                    LoggerV1.Log(1, JsonDataClass.TransactionType.Transfer_Picking.ToString(), "Transfer picking integration initiated", null);

                    // Order lines are read back by the generated OrderId with their item master
                    // codes.
                    var line = connection.Query<a_order_detail, a_item_master, a_order_detail>(
                    "select * from a_order_detail a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.OrderId = @Order",
                    (header, itemmaster) =>
                    {
                        header.a_item_master = itemmaster;
                        return header;
                    },
                    new { Order = order.OrderId },
                    splitOn: "ItemMasterId").ToList();

                    // No stored lines means no request is sent; only "not initiated" is logged.
                    if (line != null && line.Count > 0)
                    {
                        // Source and destination sub-warehouse codes, the warehouse code and
                        // today's eight-digit date go in the header. Line quantities are cast to
                        // int, so any fraction is dropped.
                        var json = new DODNAdjustmentModel()
                        {
                            WHSL = pickingList.SubWarehouse.Code,
                            TWSL = pickingList.DestinationSubWarehouse.Code,
                            WHLO = StandardHelper.GetWarehouse(pickingList.Warehouse.WarehouseId).Code,
                            RPDT = DateTime.Now.ToString("yyyyMMdd"),
                            RORN = order.RefNo,
                            MSGN = "",
                            DODNAdjustmentDetails = line.Select(x => new DODNAdjustmentDetails()
                            {
                                ITNO = x.a_item_master.Code,
                                ALQT = ((int)x.Qty).ToString(),
                                DLQT = ((int)x.Qty).ToString(),
                                TRTP = "MVL"
                            }).ToList()
                        };

                        LoggerV1.Log(1, JsonDataClass.TransactionType.Transfer_Picking.ToString(), "M3 DODNRequest initiated", null);

                        var response = await PelvilixAPI.DODNRequest(compId, userId, userName, json, true, "TransferIssuance", (long?)order.OrderId, false);

                        LoggerV1.Log(1, JsonDataClass.TransactionType.Transfer_Picking.ToString(), "M3 DODNRequest completed", null);

                        if (response.Success == true)
                        {
                            // This branch depends on order.IsTransfer, which this method set when
                            // it built the order.
                            if (order.IsTransfer == false)
                            {
                                GetM3DOModel doJson = new GetM3DOModel()
                                {
                                    MGRORN = order.RefNo,
                                    F_RORN = order.RefNo,
                                    T_RORN = order.RefNo,
                                    ANTZDOId = deliveryorder.DeliveryOrderId
                                };

                                var DOnumRetrieval = await PelvilixAPI.GetDONumber2(compId, userId, userName, doJson, true, "DONumberRetrieval", null, true);

                                if (DOnumRetrieval.Success == true)
                                {
                                    string templateType = "Sublocation Transfer (New)";
                                    // An email is sent only when an active "Sublocation Transfer
                                    // (New)" notification exists for the company.
                                    var template = connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new { Type = templateType, compId = compId });

                                    if (template != null)
                                    {
                                        //full quantity sublocation transfer
                                        EmailHelper.SendSubLocationTransferEmail(compId, deliveryorder.DeliveryOrderId, templateType);
                                    }
                                }
                                else
                                {
                                    LoggerV1.Log(1, JsonDataClass.TransactionType.Transfer_Picking.ToString(), "Transfer picking (vsfa to non-vsfa) DO number retrieval failed", null);
                                }
                            }
                        }
                        else
                        {
                            LoggerV1.Log(1, JsonDataClass.TransactionType.Transfer_Picking.ToString(), "Transfer picking integration failed", null);
                        }
                    }
                    else
                    {
                        LoggerV1.Log(1, JsonDataClass.TransactionType.Transfer_Picking.ToString(), "M3 DODNRequest not initiated", null);
                    }
                }
                catch (Exception ex)
                {
                    string logerror = Cyrivel.Core.V2.Helpers.LogHelper.GetExceptionMessage(ex);
                    LoggerV1.Log(1, JsonDataClass.TransactionType.Transfer_Picking.ToString(), "Transfer picking integration exception occured: " + logerror, null);
                }
            });

            // Returns success code 14 with the inserted order id, the picking number and the
            // generated picking id.
            var pkresults = new
            {
                OrderId = order.OrderId,
                message = "Picked Transfered Successfully",
                AffectedSerial = pickingList.ItemSerialList.ToList(),
                PickingRefNo = pckorder.RefNo,
                CYRIVELPickingId = pckorder.PickingId
            };

            return DefaultResponseHelper.ReturnSuccessResult(14, "", pkresults);
        }
    }
}
