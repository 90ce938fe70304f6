/*
 * Records a transfer picking for a list of item serials against an existing order. It loads the
 * serials and the order (found by reference number), then builds a new picking and a new delivery
 * order, each with detail and serial rows, and saves them in one chained DapperPlus bulk
 * operation. The AfterAction hooks registered on the mapper copy each generated key into the child
 * rows, so parents must be written before their children. After the write, SQL recomputes the
 * order-detail quantities and sets the order's issue flags once every active detail is fully
 * issued. Finally it posts inventory transactions, negative bin summaries and a log entry through
 * shared helpers.
 */
using JsonDataClass;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using JsonDataClass.V2;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// pickingList supplies the warehouse, the order's reference number and the serials being
        /// picked, each with its item, UOM and quantity. Serials are matched to order details by
        /// the (ItemMasterId, ItemUomId) pair, so every pair in the list needs a matching detail on
        /// the order.
        /// </summary>
        public static async Task CreateValritoTransferPicking(int userId, int compId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            LogHelper Logger = new LogHelper { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "CreatePelvilixTransferPicking", CompId = compId };
            Cyrivel.Core.Helpers.LogHelper Logger1 = new Cyrivel.Core.Helpers.LogHelper { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "CreatePelvilixTransferPicking" };
            var context = new CyrivelDataEntities();
            // The DapperPlus mapper, both multi-map queries and the final UPDATE all run on this
            // one underlying connection, which is disposed when the block ends.
            using (var connection = context.Database.Connection)
            {              
                // Seventeen-digit timestamp down to milliseconds. It keys the whole batch passed
                // to InventoryHelper.UpdateSerialTransaction, separate from the per-serial
                // TransactionId inside each TransactionModel.
                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                List<string> logDescription = new List<string>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<SummaryModel> summaries = new List<SummaryModel>();
                List<a_picking_serial> picking_serials = new List<a_picking_serial>();
                List<a_order> orders = new List<a_order>();
                a_delivery_order deliveryorder = new a_delivery_order();
                var comp = StandardHelper.GetCompany(compId);
                // Staging bin of the target warehouse. Every picked serial is moved here, and it
                // is the destination bin and zone in each transaction record.
                var bin = StandardHelper.GetStagingBinLocation(pickingList.Warehouse.WarehouseId, false, false, true);
                
                // Each registration names the identity key and ignores one child collection. Its
                // AfterAction copies the key obtained on insert or update into that collection, so
                // child rows written later in the chain carry the parent's id.
                var mapper = new DapperPlusContext(connection);
                mapper.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).Ignore(x => x.a_delivery_order_serial)
                    .AfterAction((type, x) =>
                    {
                        // Other action kinds leave the children untouched.
                        if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                        {
                            // Gives each delivery-order serial the PickingSerialId generated when
                            // its picking serial is inserted.
                            x.a_delivery_order_serial.ToList().ForEach(s =>
                            {
                                s.PickingSerialId = x.PickingSerialId;
                            });
                        }
                    });
                // Together with the picking-serial hook, this gives each delivery-order serial
                // both foreign keys before it is inserted last in the chain.
                mapper.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).Ignore(x => x.a_delivery_order_serial)
                    .AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                        {
                            x.a_delivery_order_serial.ToList().ForEach(s =>
                            {
                                s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                            });
                        }
                    });
                // Propagates the new DeliveryOrderId into the delivery-order details.
                mapper.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).Ignore(x => x.a_delivery_order_detail)
                    .AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                        {
                            x.a_delivery_order_detail.ToList().ForEach(s =>
                            {
                                s.DeliveryOrderId = x.DeliveryOrderId;
                            });
                        }
                    });
                // a_order is registered three times here and below, each registration ignoring and
                // feeding a different child collection: delivery orders, pickings and order
                // details.
                mapper.Entity<a_order>().Identity(x => x.OrderId).Ignore(x => x.a_delivery_order)
                    .AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                        {
                            x.a_delivery_order.ToList().ForEach(s =>
                            {
                                s.OrderId = x.OrderId;
                            });
                        }
                    });

                // Propagates the new PickingDetailId into the picking serials of that detail.
                mapper.Entity<a_picking_detail>().Identity(x => x.PickingDetailId).Ignore(x => x.a_picking_serial)
                    .AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                        {
                            x.a_picking_serial.ToList().ForEach(s =>
                            {
                                s.PickingDetailId = x.PickingDetailId;
                            });
                        }
                    });
                // Order details are merged, so this hands their existing or new OrderDetailId to
                // the picking details added below.
                mapper.Entity<a_order_detail>().Identity(x => x.OrderDetailId).Ignore(x => x.a_picking_detail)
                   .AfterAction((type, x) =>
                   {
                       if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                       {
                           x.a_picking_detail.ToList().ForEach(s =>
                           {
                               s.OrderDetailId = x.OrderDetailId;
                           });
                       }
                   });
                // Propagates the new PickingId into the picking details attached to pckorder.
                mapper.Entity<a_picking>().Identity(x => x.PickingId).Ignore(x => x.a_picking_detail)
                  .AfterAction((type, x) =>
                  {
                      if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                      {
                          x.a_picking_detail.ToList().ForEach(s =>
                          {
                              s.PickingId = x.PickingId;
                          });
                      }
                  });
                mapper.Entity<a_order>().Identity(x => x.OrderId).Ignore(x => x.a_picking)
                  .AfterAction((type, x) =>
                  {
                      if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                      {
                          x.a_picking.ToList().ForEach(s =>
                          {
                              s.OrderId = x.OrderId;
                          });
                      }
                  });
                mapper.Entity<a_order>().Identity(x => x.OrderId).Ignore(x => x.a_order_detail)
                  .AfterAction((type, x) =>
                  {
                      if (type == DapperPlusActionKind.Update || type == DapperPlusActionKind.Insert)
                      {
                          x.a_order_detail.ToList().ForEach(s =>
                          {
                              s.OrderId = x.OrderId;
                          });
                      }
                  });

                // Loads the requested serials with their current bin, zone, item master and UOM.
                // Dapper expands @Serials into an IN list, and splitOn marks where each joined
                // table's columns begin, in the same order as the types array.
                var sql = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on c.ZoneId = b.ZoneId inner join a_item_master g on g.ItemMasterId = a.ItemMasterId inner join a_item_uom h on h.ItemUomId = a.ItemUomId where ItemSerialId in @Serials";
                var result = connection.Query<a_item_serial>(
                  sql,
                  new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_item_master), typeof(a_item_uom) },
                  objects =>
                  {
                      var serial = (a_item_serial)objects[0];
                      var bin = (a_bin)objects[1];
                      var zone = (a_zone)objects[2];
                      var itemMaster = (a_item_master)objects[3];
                      var itemUom = (a_item_uom)objects[4];
                      // Links the objects so that serial.a_bin.a_zone is reachable; the
                      // transaction records read the origin zone and warehouse through it.
                      serial.a_bin = bin;
                      bin.a_zone = zone;
                      serial.a_item_master = itemMaster;
                      serial.a_item_uom = itemUom;
                      return serial;
                  },
                  new { Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId) }, splitOn: "BinId, ZoneId, ItemMasterId, ItemUomId"
              ).ToList();

                var serials = pickingList.ItemSerialList.ToList();
                // Only the loaded rows change here; the final BulkMerge(result) saves the flags
                // and the new BinId. The a_bin navigation is not replaced, so y.a_bin still
                // describes the original bin, and the transaction and summary code below relies on
                // that for origin values.
                foreach (var item in result.ToList())
                {
                    item.IsIssued = true;
                    item.IsPicked = true;
                    item.IsTransferTransit = true;
                    item.IsReceived = false;
                    item.BinId = bin.BinId;
                }

                // Each row pairs one order detail with one picking and one picking detail. The
                // left joins yield nulls when the order has no picking yet, so the same order
                // appears on many rows.
                var sql1 = @"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId left join a_picking c on a.orderid = c.orderid left join a_picking_detail d on d.PickingId = c.PickingId  where a.RefNo = @OrderNo";
                var orderRows = (await connection.QueryAsync<a_order, a_order_detail, a_picking, a_picking_detail, a_order>(
                sql1,
                (header, detail, picking, pickingDetail) =>
                {
                    // Dapper passes a fresh header per row, so each header ends up holding only
                    // that row's detail and picking.
                    header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                    header.a_order_detail.Add(detail);
                    if (picking != null)
                    {
                        header.a_picking = header.a_picking ?? new List<a_picking>();
                        header.a_picking.Add(picking);
                        if(pickingDetail != null)
                        {
                            picking.a_picking_detail = picking.a_picking_detail ?? new List<a_picking_detail>();
                            picking.a_picking_detail.Add(pickingDetail);
                        }
                       
                    }
                    return header;
                },
                new { OrderNo = pickingList.OrderNo  }, splitOn: "OrderDetailId, PickingId, PickingDetailId"
            ).ConfigureAwait(false)).ToList();

                // Merges the rows back into one order per OrderId. For example, an order with 2
                // details and 1 existing picking with 3 picking details yields 2×3=6 rows; merging
                // keeps 2 distinct details and 1 picking with 3 distinct picking details. Only the
                // first order group is kept.
                var order = orderRows.GroupBy(x => x.OrderId).Select(g =>
                {
                    var mergedOrder = g.First();
                    mergedOrder.a_order_detail = g.Select(f => f.a_order_detail.Single()).GroupBy(l => l.OrderDetailId)
                                            .Select(c => c.First()).ToList();

                    if (mergedOrder.a_picking.Count > 0)
                    {
                        mergedOrder.a_picking = g.Select(p => p.a_picking.Single()).ToList().GroupBy(a => a.PickingId).Select(v =>
                        {
                            var mergedPicking = v.First();
                            if (mergedPicking.a_picking_detail.Count > 0)
                            {
                                mergedPicking.a_picking_detail = v.Select(o => o.a_picking_detail.Single())
                                    .ToList().GroupBy(n => n.PickingDetailId).Select(s => s.First()).ToList();
                            }
                            return mergedPicking;
                        }).ToList();
                    }
                    return mergedOrder;
                }).FirstOrDefault();

                // One number serves as both the picking RefNo and the DeliveryRefNo, which the log
                // lines below print side by side.
                string refNo = StandardHelper.GetOrderNumber(true, false, true);
                // The picking is created already picked and issued, since picking and issuing
                // happen in this one step.
                var pckorder = new a_picking
                {
                    RefNo = refNo,
                    WarehouseId = pickingList.Warehouse.WarehouseId,
                    DocType = "DODN",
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
                    OrderId = order.OrderId
                };

                // For a transfer order IsReceived stays false, matching the IsTransferTransit flag
                // set on the serials; a non-transfer delivery order counts as received at once.
                deliveryorder = new a_delivery_order
                {
                    DeliveryRefNo = refNo,
                    IsTransfer = order.IsTransfer,
                    IsActive = true,
                    IsIssued = true,
                    IsReceived = order.IsTransfer ? false : true,
                    IsPutaway = false,
                    IsLoan = false,
                    IsReturn = false,
                    IsClosed = false,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now,
                    IssuedBy = userId,
                    IssuedDate = DateTime.Now,
                    OrderId = order.OrderId
                };

                // Groups the requested serials by item and UOM and sums their quantities. Serials
                // (item 5, UOM 1, qty 2), (5, 1, 3) and (7, 2, 1) give two details: (5, 1, 5) and
                // (7, 2, 1).
                var dtls = serials.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select(d => new JsonDetail { ItemMasterId = d.FirstOrDefault().ItemMasterId.Value, 
                    ItemUomId = d.FirstOrDefault().ItemUomId.Value, OrderQty = d.Sum(x => x.Qty) }).ToList();

                foreach (var dtl in dtls)
                {
                    // The new picking detail hangs on the matching order detail and also points to
                    // pckorder, so both sides of the object graph reach it.
                    var detail = order.a_order_detail.FirstOrDefault(x => x.ItemMasterId == dtl.ItemMasterId && x.ItemUomId == dtl.ItemUomId);
                    detail.a_picking_detail.Add(new a_picking_detail
                    {
                        Qty = dtl.OrderQty,
                        PickedQty = dtl.OrderQty,
                        IssuedDOQty = dtl.OrderQty,
                        IssuedQty = dtl.OrderQty,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_order_detail = detail,
                        a_picking = pckorder
                    });
                }

                // Collects the picking details hanging off the order details, including the ones
                // just added. Distinct removes repeats by reference.
                var picks = order.a_order_detail.SelectMany(x => x.a_picking_detail).Distinct().ToList();
                foreach (var dtl in picks)
                {
                    // Each requested serial with this detail's item and UOM becomes a picking
                    // serial, linked to its loaded a_item_serial from result so the summary
                    // grouping can read its origin bin.
                    var details = pickingList.ItemSerialList.Where(y => y.ItemMasterId == dtl.a_order_detail.ItemMasterId && y.ItemUomId == dtl.a_order_detail.ItemUomId)
                        .Select(x => new a_picking_serial { ItemSerialId = x.ItemSerialId, IsIssuedDO = true, IsIssued = true, Qty = x.Qty, IsActive = true, IsPicked = true, 
                            PickedBy = userId, PickedDate = DateTime.Now, CreatedBy = userId, CreatedDate = DateTime.Now,  a_picking_detail = dtl,
                            a_item_serial = result.FirstOrDefault(v => v.ItemSerialId == x.ItemSerialId) }).ToList();

                    foreach (var dd in details.ToList())
                    {
                        // One delivery-order serial per picking serial. Its foreign keys are
                        // filled in by the AfterAction hooks during the bulk write.
                        dd.a_delivery_order_serial.Add(new a_delivery_order_serial {
                            a_picking_serial = dd
                        });
                    }

                    dtl.a_picking_serial = details.ToList();
                }
                // ThenBulkInsert(x => x.a_picking_detail) walks this collection.
                pckorder.a_picking_detail = picks.ToList();

                var deliveryOrderSerials = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial.SelectMany(v => v.a_delivery_order_serial)).ToList();

                // One delivery-order detail per item/UOM group, with the same summed quantity as
                // the picking detail.
                var deliveryOrderDetails = dtls.Select(x => new a_delivery_order_detail { ItemMasterId = x.ItemMasterId, ItemUomId = x.ItemUomId, Qty = x.OrderQty }).ToList();
                foreach (var dtl in deliveryOrderDetails)
                {
                    // Delivery-order serials are assigned to a delivery-order detail by
                    // ItemMasterId and ItemUomId.
                    dtl.a_delivery_order_serial = deliveryOrderSerials.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail.ItemMasterId == dtl.ItemMasterId
                        && x.a_picking_serial.a_picking_detail.a_order_detail.ItemUomId == dtl.ItemUomId).ToList();
                }
                // The delivery order's AfterAction reads this collection to hand its new id to the
                // details.
                deliveryorder.a_delivery_order_detail = deliveryOrderDetails.ToList();

                // Attaching the new picking and delivery order to the order lets the order's
                // AfterAction hooks give them its OrderId.
                order.a_picking.Add(pckorder);
                order.a_delivery_order.Add(deliveryorder);

                // The chain runs in this order: the order and its details are merged (they already
                // exist, so they are updated), then the picking, its details and serials are
                // inserted, then the delivery order, its details and serials. Each step's x is
                // what the previous step returned, so x => pckorder and x => deliveryorder switch
                // the chain's root. Parents go before children so their keys propagate. Serials
                // are merged last to save their flags and BinId.
                mapper.BulkMerge(order).ThenBulkMerge(x => x.a_order_detail.ToList())
                .ThenBulkInsert(x => pckorder)
                .ThenBulkInsert(x => x.a_picking_detail.ToList())
                .ThenBulkInsert(x => x.SelectMany(l => l.a_picking_serial).ToList())
                .ThenBulkInsert(x => deliveryorder)
                .ThenBulkInsert(x => x.a_delivery_order_detail.ToList())
                .ThenBulkInsert(x => x.SelectMany(l => l.a_delivery_order_serial).ToList())
                .BulkMerge(result);

                string orderdtl = string.Join(",", order.a_order_detail.Select(x=>x.OrderDetailId).ToArray());
                // The first statement sets three quantity columns on each order detail to the
                // total IssuedQty over all its picking details, earlier pickings included. The
                // second sets the order flags only when the count of active details with IssuedQty
                // >= Qty equals the count of all active details; the derived table (select * from
                // a_order) lets MySQL read a_order inside an UPDATE of that same table. Example:
                // details with Qty 10 and 4, totalling 10 and 2, give 1 of 2, so the flags are
                // left unchanged.
                var picking = @"UPDATE a_order_detail a
                        INNER JOIN (SELECT OrderDetailId, SUM(IssuedQty) TotalQty FROM a_picking_detail
                        where orderdetailid in @Details GROUP BY OrderDetailId) b ON a.OrderDetailId = b.OrderDetailId
                        SET a.IssuedQty = b.TotalQty, a.PickedQty = b.TotalQty, a.IssuedDOQty = b.TotalQty
                        WHERE a.OrderDetailId > 0 and a.OrderDetailId in @Details;
                        
                        update a_order set IsIssued = b'1', IsPicked = b'1', IsIssuedDO = b'1', IssuedBy = @User, PickedBy = @User, IssuedDOBy = @User,
                        IssuedDate = now(), PickedDate = now(), IssuedDODate = now()
                        WHERE OrderId > 0 and ((select count(b.orderdetailid) total from (select * from a_order) a inner join a_order_detail b on a.OrderId 
                        = b.OrderId where b.IsActive and (b.IssuedQty >= b.Qty) and a.OrderId = @Order) = 
                        (select count(b.orderdetailid) total from (select * from a_order) a inner join a_order_detail b on a.OrderId 
                        = b.OrderId where b.IsActive and a.OrderId = @Order)) 
                        and OrderId = @Order";
                // Details binds as an IN list of the merged order's detail ids.
                await connection.ExecuteAsync(picking, new { Details = order.a_order_detail.Select(x => x.OrderDetailId), Order = order.OrderId ,User = userId }).ConfigureAwait(false);

                // One transaction per serial. The origin comes from the serial's original bin (see
                // the note on the flag loop above) and the destination is the staging bin.
                // TransactionId is the PickingSerialId generated by the bulk insert.
                transactions.AddRange(result.Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.ItemMasterId,
                    Qty = y.Qty,
                    WarehouseId = order.WarehouseId,
                    OriginBin = y.a_bin.BinId,
                    DestinationBin = bin.BinId,
                    OriginZone = y.a_bin.ZoneId,
                    DestinationZone = bin.ZoneId,
                    OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                    TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                    TransactionType = TransactionType.TransferPicking
                })
                );
                // Adds one log line per picking serial, naming the serial, quantity, SKU, UOM, and
                // the delivery, picking and shipment reference numbers.
                pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList().ForEach(y => { logDescription.Add("Serial Transfer Picking [Serial: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).Serial + "; Qty: " + y.Qty.ToString()
                        + "; SKU: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_master.Code + "; UOM: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_uom.Code
                        + "; Delivery Order: " + deliveryorder.DeliveryRefNo + "; Picking Order: " + pckorder.RefNo + "; Shipment Order: " + order.RefNo +  "]"); });

                
                // Groups picking serials by origin bin and item, with negated totals that subtract
                // stock from the origin. Two serials with qty 2 and 3 from bin 11, item 5, give
                // one summary of -5.
                summaries.AddRange(pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).GroupBy(x => new { x.a_item_serial.a_bin.BinId, x.a_item_serial.ItemMasterId })
                    .Select(s => new SummaryModel { Bin = s.FirstOrDefault().a_item_serial.a_bin, ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId, TotalQty = -(s.Sum(a => a.Qty)) })
                    .ToList());

                // These calls run after the bulk write and the UPDATE, so the picking-serial ids
                // used as transaction ids already exist.
                InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                InventoryHelper.UpdateSummary2(summaries, compId);
                // Written under the Action name set on Logger when it was created.
                Logger.Log(TransactionType.TransferPicking.ToString(), logDescription);
            }
        }
    }
}
