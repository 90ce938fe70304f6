/*
 * Marks a set of item serials as picked and in transfer transit by building a complete
 * auto-approved transfer document chain in memory and bulk-inserting it. The chain runs from order
 * to order details, picking, picking details and picking serials, then to a delivery order with
 * its details and serials. The requested serials are loaded with their bin, zone, warehouse,
 * entity, group, item master and UOM, then moved to the source warehouse's staging bin and merged
 * back after the inserts. Once the transaction commits, per-serial transaction records and summary
 * keys are derived and handed to the inventory helpers.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Claims;
using System.Security.Policy;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;


namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {       
        /// <summary>
        /// The response is returned in both outcomes and never thrown from here: Success is true
        /// only when at least one requested serial was found active and the whole chain was
        /// written.
        /// </summary>
        public static async Task<JsonBatchResponse> CreateTransferPicking(int userId, int compId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // Two log helpers from different namespaces are set up with the same controller,
            // client and action values; only this one also carries the company id.
            Cyrivel.Core.V2.Helpers.LogHelper trackinglog = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "CreatePelvilixTransferPicking",
                CompId = compId
            };

            Cyrivel.Core.Helpers.LogHelper log = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "CreatePelvilixTransferPicking"
            };

            var company = StandardHelper.GetCompany(compId);
            // The connection is taken from a new Entity Framework context and disposed at the end
            // of the using block, so every query, bulk insert and inventory call below shares this
            // single connection.
            using (var connection = (new Cyrivel.Data.Model.CyrivelDataEntities()).Database.Connection)
            {
                // Opening goes through the same DapperExtensions.pipeline wrapper as the query and
                // the bulk chain, and it is skipped when the connection is already open.
                DapperExtensions.pipeline.Execute(() =>
                {
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                });
                // A 17-digit timestamp string running from year to millisecond, used only as the
                // request number for the serial transaction update at the end.
                var requestNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var logDescription = new List<string>();
                List<TransactionModel> txs = new List<TransactionModel>();
                List<SummaryModel> summaries = new List<SummaryModel>();

                List<a_item_serial> itemSerials = null;

                var dapperContext = new DapperPlusContext(connection);
                // The staging bin of the source warehouse is the destination for every picked
                // serial; its BinId, ZoneId and zone warehouse feed the serial updates,
                // transactions and summaries.
                var issuanceStagingBin = StandardHelper.GetStagingBinLocationWithConn(pickingList.Warehouse.WarehouseId, connection, false, false, true);
                // Each AfterAction callback runs after an insert or merge of its entity type and
                // copies the newly generated identity onto the children in memory. The chained
                // ThenBulkInsert calls therefore write child rows with real foreign keys instead
                // of the zero the unsaved parents held when the children were built.
                dapperContext.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_delivery_order_serial.ToList().ForEach(s =>
                        {
                            s.PickingSerialId = x.PickingSerialId;
                        });
                    }
                });

                dapperContext.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_delivery_order_serial.ToList().ForEach(s =>
                        {
                            s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                        });
                    }
                });

                // A delivery order passes its key down to its details; the delivery order serials
                // get their detail key and their picking serial key from the two callbacks
                // registered above.
                dapperContext.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_delivery_order_detail.ToList().ForEach(s =>
                        {
                            s.DeliveryOrderId = x.DeliveryOrderId;
                        });
                    }
                });

                dapperContext.Entity<a_picking_detail>().Identity(x => x.PickingDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_picking_serial.ToList().ForEach(s =>
                        {
                            s.PickingDetailId = x.PickingDetailId;
                        });
                    }
                });

                dapperContext.Entity<a_order_detail>().Identity(x => x.OrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_picking_detail.ToList().ForEach(s =>
                        {
                            s.OrderDetailId = x.OrderDetailId;
                        });
                    }
                });

                dapperContext.Entity<a_picking>().Identity(x => x.PickingId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_picking_detail.ToList().ForEach(s =>
                        {
                            s.PickingId = x.PickingId;
                        });
                    }
                });

                // An order is the root of the chain and pushes its key to three collections at
                // once: its pickings, its order details and its delivery orders.
                dapperContext.Entity<a_order>().Identity(x => x.OrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_picking.ToList().ForEach(s =>
                        {
                            s.OrderId = x.OrderId;
                        });
                        x.a_order_detail.ToList().ForEach(s =>
                        {
                            s.OrderId = x.OrderId;
                        });
                        x.a_delivery_order.ToList().ForEach(s =>
                        {
                            s.OrderId = x.OrderId;
                        });
                    }
                });

                DapperExtensions.pipeline.Execute(() =>
                {
                    // Only rows that are active and whose ItemSerialId is in the request are
                    // returned. Unknown or inactive ids drop out silently, and the method fails
                    // only when none of the requested ids match.
                    var query = @"select * from a_item_serial a 
                    inner join a_bin b on a.BinId = b.BinId
                    inner join a_zone c on b.ZoneId = c.ZoneId
                    inner join a_warehouse d on c.warehouseid = d.warehouseid
                    inner join a_entity e on d.entityid = e.entityid
                    inner join a_entity_group f on e.entitygroupid = f.entitygroupid
                    inner join a_item_master g on g.ItemMasterId = a.ItemMasterId
                    inner join a_item_uom h on h.ItemUomId = a.ItemUomId
                    where ItemSerialId in @Serials and a.IsActive";

                    // The multi-map call splits each joined row at the listed key columns, so the
                    // splitOn order must match the join order. The lambda then wires the
                    // navigation graph so later code can read serial.a_bin.a_zone.WarehouseId and
                    // the item and UOM codes without further queries.
                    itemSerials = connection.Query<a_item_serial>(query, new[]
                    {
                        typeof(a_item_serial),
                        typeof(a_bin),
                        typeof(a_zone),
                        typeof(a_warehouse),
                        typeof(a_entity),
                        typeof(a_entity_group),
                        typeof(a_item_master),
                        typeof(a_item_uom)
                    }, objects =>
                    {
                        var itemSerial = (a_item_serial)objects[0];
                        var bin = (a_bin)objects[1];
                        var zone = (a_zone)objects[2];
                        var warehouse = (a_warehouse)objects[3];
                        var entity = (a_entity)objects[4];
                        var entityGroup = (a_entity_group)objects[5];
                        var itemMaster = (a_item_master)objects[6];
                        var itemUom = (a_item_uom)objects[7];

                        itemSerial.a_bin = bin;
                        bin.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entityGroup;
                        itemSerial.a_item_master = itemMaster;
                        itemSerial.a_item_uom = itemUom;

                        return itemSerial;
                    }, param: new
                    {
                        Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId)
                    }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList();
                });


                // From here on, order and picking quantities come from the request list, while the
                // state changes apply to the serial rows that were actually loaded.
                if (itemSerials != null && itemSerials.Count > 0)
                {
                    var jsonSerials = pickingList.ItemSerialList.ToList();

                    // Every loaded serial is flagged as picked, issued and in transfer transit,
                    // and BinId is moved to the staging bin. Its a_bin navigation still holds the
                    // originally loaded bin, which the transaction and summary code below relies
                    // on for the origin location.
                    itemSerials.ForEach(x =>
                    {
                        x.IsIssued = true;
                        x.IsReceived = false;
                        x.IsTransferTransit = true;
                        x.IsPicked = true;
                        x.BinId = issuanceStagingBin.BinId;
                    });

                    // The Unix time in milliseconds becomes the shared reference number for the
                    // order, the picking and the delivery order.
                    var refNo = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                    var order1 = new a_order
                    {
                        RefNo = refNo,
                        CompanyId = compId,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        IsTransfer = true,
                        IsLoan = false,
                        IsApproved = true,
                        IsRejected = false,
                        DestinationWarehouseId = pickingList.DestinationLocation.WarehouseId,
                        DocType = "Auto",
                        IsActive = true,
                        IsReserved = false,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsCancelled = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now
                    };

                    // At this point order1.OrderId is still its default value; the a_order
                    // callback overwrites it once the order row is inserted.
                    var pckorder = new a_picking
                    {
                        RefNo = refNo,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        DocType = "Auto",
                        IsActive = true,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsClosed = false,
                        IsCancelled = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order1.OrderId,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now
                    };

                    // For a transfer order IsReceived is false, and it would only be true for a
                    // non-transfer order; here IsTransfer is always true.
                    var deliveryorder1 = new a_delivery_order
                    {
                        DeliveryRefNo = refNo,
                        IsTransfer = order1.IsTransfer,
                        IsActive = true,
                        IsIssued = true,
                        IsReceived = order1.IsTransfer ? false : true,
                        IsPutaway = false,
                        IsLoan = false,
                        IsReturn = false,
                        IsClosed = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order1.OrderId,
                        SyncUpdatedDate = DateTime.Now
                    };

                    var orderDtls = jsonSerials.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((y, index) => new a_order_detail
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
                        UpdatedDate = DateTime.Now
                    }).ToList();

                    // Each order detail gets one picking detail that mirrors its quantities and
                    // points back to both the order detail and the picking header.
                    foreach (var detail in orderDtls)
                    {
                        detail.a_picking_detail.Add(new a_picking_detail
                        {
                            Qty = detail.Qty,
                            PickedQty = detail.PickedQty,
                            IssuedDOQty = detail.IssuedDOQty,
                            IssuedQty = detail.IssuedQty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            a_order_detail = detail,
                            a_picking = pckorder,
                            UpdatedDate = DateTime.Now,
                            UpdatedBy = userId
                        });
                    }



                    // The picking details just attached are flattened into one list so serials can
                    // be hung under each of them.
                    var pickingDtls = orderDtls.SelectMany(x => x.a_picking_detail).Distinct().ToList();

                    foreach (var dtl in pickingDtls)
                    {
                        // Request serials are matched to a picking detail through the item and UOM
                        // of its order detail, the same key used for grouping. Each match links to
                        // the loaded serial entity with the same id, which is null when that id
                        // was not returned by the query.
                        var serial = jsonSerials.Where(y => y.ItemMasterId == dtl.a_order_detail.ItemMasterId && y.ItemUomId == dtl.a_order_detail.ItemUomId).Select(x => new a_picking_serial()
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
                            a_item_serial = itemSerials.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId),
                            LastSyncedDate = DateTime.Now
                        }).ToList();

                        // Each picking serial gets exactly one delivery order serial that points
                        // back to it; its keys are filled later by the callbacks.
                        foreach (var ser in serial.ToList())
                        {
                            ser.a_delivery_order_serial.Add(new a_delivery_order_serial
                            {
                                a_picking_serial = ser,
                                LastSyncedDate = DateTime.Now
                            });
                        }


                        dtl.a_picking_serial = serial.ToList();
                    }
                    // The picking header takes ownership of the details, which is the collection
                    // the a_picking callback walks to push PickingId down.
                    pckorder.a_picking_detail = pickingDtls.ToList();

                    // All delivery order serials are collected across every picking detail so they
                    // can be redistributed by order detail below.
                    var deliveryorderSerials = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial.SelectMany(v => v.a_delivery_order_serial)).ToList();

                    // One delivery order detail is built per order detail, in the same order,
                    // carrying the item and total quantity.
                    var deliveryorderDtls = orderDtls.Select(x => new a_delivery_order_detail
                    {
                        ItemMasterId = x.ItemMasterId,
                        Qty = x.Qty,
                        SyncUpdatedDate = DateTime.Now,
                    }).ToList();

                    // Delivery details are paired with order details by list position, so the i-th
                    // delivery detail receives the delivery serials whose picking detail belongs
                    // to the i-th order detail.
                    foreach (var dtl in deliveryorderDtls)
                    {
                        dtl.a_delivery_order_serial = deliveryorderSerials.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail == orderDtls[deliveryorderDtls.IndexOf(dtl)]).ToList();
                    }

                    deliveryorder1.a_delivery_order_detail = deliveryorderDtls.ToList();
                    order1.a_order_detail = orderDtls;


                    // Attaching the picking and delivery order to the order lets the a_order
                    // callback set OrderId on both after the order insert.
                    order1.a_picking.Add(pckorder);
                    order1.a_delivery_order.Add(deliveryorder1);

                    // The bulk chain runs while a transaction on the same connection is open, and
                    // Commit runs only if the chain returns without throwing.
                    using (var transaction = connection.BeginTransaction())
                    {
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            // Parents are inserted before children: order, order details, picking,
                            // picking details, picking serials, delivery order, delivery details
                            // and delivery serials. Each step's callback has therefore set the
                            // foreign keys the next step needs. The final BulkMerge writes the
                            // updated flags and staging BinId of the loaded serials.
                            dapperContext.BulkInsert(order1).ThenBulkInsert(x => x.a_order_detail.ToList()).ThenBulkInsert(x => pckorder).ThenBulkInsert(x => x.a_picking_detail.ToList()).ThenBulkInsert(x => x.SelectMany(v => v.a_picking_serial).ToList()).ThenBulkInsert(x => deliveryorder1).ThenBulkInsert(x => x.a_delivery_order_detail.ToList()).ThenBulkInsert(x => x.SelectMany(v => v.a_delivery_order_serial).ToList()).BulkMerge(itemSerials);
                        });
                        transaction.Commit();
                    }

                    // One transaction per loaded serial records a quantity of -1 moving from its
                    // original bin, zone and warehouse to the staging bin. TransactionId is the
                    // PickingSerialId generated during the insert, looked up by serial id.
                    txs = itemSerials.Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId.Value,
                        TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                        Qty = -1,
                        IsPickingSerial = true,
                        TransactionType = TransactionType.Picking,
                        WarehouseId = y.a_bin.a_zone.WarehouseId,
                        OriginBin = y.a_bin.BinId,
                        DestinationBin = issuanceStagingBin.BinId,
                        OriginZone = y.a_bin.ZoneId,
                        DestinationZone = issuanceStagingBin.ZoneId,
                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                        DestinationWarehouse = issuanceStagingBin.a_zone.WarehouseId
                    }).ToList();

                    // One log line is built per picking serial, combining the serial number,
                    // quantity, item and UOM codes, and the shared reference number of the
                    // delivery order, picking and order.
                    pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().ForEach(y =>
                    {
                        logDescription.Add("Serial Transfer Picking [Serial: " + itemSerials.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).Serial
                        + "; Qty: " + y.Qty.ToString()
                        + "; SKU: " + itemSerials.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_master.Code
                        + "; UOM: " + itemSerials.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_uom.Code
                        + "; Delivery Order: " + deliveryorder1.DeliveryRefNo
                        + "; Picking Order: " + pckorder.RefNo
                        + "; Shipment Order: " + order1.RefNo + "]");
                    });

                    // Summary keys cover both sides of the move: one per item and original bin,
                    // then one per item at the staging bin. For example, item 5 picked from bins
                    // 10 and 11 yields (5, 10), (5, 11) and (5, staging).
                    summaries = itemSerials.GroupBy(x => new
                    {
                        x.ItemMasterId,
                        x.a_bin.BinId
                    }).Select(y => new SummaryModel
                    {
                        Bin = y.FirstOrDefault().a_bin,
                        ItemMasterId = y.FirstOrDefault().ItemMasterId,
                    }).ToList();

                    summaries.AddRange(itemSerials.GroupBy(x => x.ItemMasterId).Select(y => new SummaryModel
                    {
                        Bin = issuanceStagingBin,
                        ItemMasterId = y.Key.Value,
                    }).ToList());

                    // The serial transaction update reuses the open connection and runs after the
                    // commit, so it sees the inserted picking serials.
                    if (txs.Count > 0)
                    {
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(requestNo, txs, userId, userName, ipAddress, compId, TransactionType.Picking, connection);
                    }

                    // Unlike the transaction update, the summary update receives only the summary
                    // keys and the company id, not the connection.
                    if (summaries.Count > 0)
                    {
                        InventoryHelper.UpdateSummary2(summaries, compId);
                    }
                    resp.Success = true;
                    resp.Message = "Successfully picked for transfer";
                }
                else
                {
                    // This branch is reached only when none of the requested serials were found
                    // active, and in that case nothing has been written.
                    resp.Success = false;
                    resp.Message = "Serials not found";
                }


                return resp;
            }
        }
    }
 }
