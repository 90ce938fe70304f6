/*
 * Serves two receiving endpoints, one for transfer putaway and one for discrepancy orders. The
 * putaway endpoint checks API access and resolves the warehouse and destination bin. It then walks
 * the posted serials inside one database transaction, matching each to an open transfer delivery
 * order, a detail line and a received delivery-order serial, marking that serial put away and
 * moving the item serial to the destination bin. A serial that cannot be matched rolls back the
 * whole batch. After commit, a second context updates bin inventory summaries and serial
 * transaction history; the discrepancy endpoint lists a warehouse's open discrepancy orders,
 * filtered one way for receiving and another for putaway.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using MySql.Data.MySqlClient;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderSerialBin"
            };

            // Access is checked as an Update on GoodsReceived for the calling user, company and
            // client IP; without it nothing is read or written.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.Update.ToString(), JsonDataClass.ControllerType.GoodsReceived.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // With automatic change detection off, SaveChangesAsync only persists entities
                    // whose state is set explicitly; other edits to tracked entities are written
                    // only after the DetectChanges call at the end of the loop.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = putawayList.ItemSerialList;
                    // Serials and delivery orders are loaded whole and then filtered in memory, so
                    // every lookup in the loop below works on entities tracked by this one
                    // context.
                    var serials = await db.a_item_serial.ToListAsync();
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();

                    var transactions = new List<TransactionModel>();
                    var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

                    //GET WAREHOUSE
                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                        var debug = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }

                    //GET BIN
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";
                        var debug = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }

                    // The company id comes from the warehouse's entity group and is used only to
                    // tag log entries.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // The millisecond timestamp becomes one shared id for every transaction
                        // record written by this request.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // A single transaction covers every serial, so a failure on any serial
                        // also undoes the saves already made for earlier serials in the same
                        // request.
                        var dbTran = db.Database.BeginTransaction();
                        //loop thru serial list
                        foreach (var serial in serialList)
                        {
                            // Only an active, uncancelled delivery order whose parent order is a
                            // transfer can match. A serial whose order number matches none is
                            // skipped without an error and does not fail the batch.
                            var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);

                            if (deliveryOrder != null)
                            {
                                // The item serial matches on serial number or, when an EPC is
                                // sent, on encoded EPC. It must also be received, active and
                                // currently sitting in a bin of the requested warehouse.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (!string.IsNullOrEmpty(serial.EpcNo) && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(compId, "Transfer Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                    // The first detail line for the same item that still has room
                                    // is used (Qty minus PutawayQty above zero). Because the
                                    // detail is updated in memory, a detail with Qty 2 accepts two
                                    // one-unit serials and a third finds no line.
                                    var detail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && ((x.Qty - x.PutawayQty) > 0));

                                    if (detail != null)
                                    {
                                        a_delivery_order_serial pickedSerial;
                                        // A loose serial is linked through its picking serial
                                        // directly. A packaged serial is linked through its
                                        // packing serial's picking serial, and only delivery-order
                                        // serials that have a packing serial are considered.
                                        if (!serial.IsPackage)
                                        {
                                            pickedSerial = detail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                        }
                                        else
                                        {
                                            pickedSerial = detail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_packing_serial != null && y.a_packing_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                        }

                                        if (pickedSerial != null)
                                        {
                                            // The serial's quantity is added to its detail line,
                                            // which the remaining-capacity check above and the
                                            // leftover check below both read.
                                            pickedSerial.a_delivery_order_detail.PutawayQty += sn.Qty;
                                            pickedSerial.IsPutaway = true;
                                            pickedSerial.PutawayDate = DateTime.Now;
                                            pickedSerial.PutawayBy = _userService.GetUserId();

                                            // Marking the serial Modified makes this save write it
                                            // despite change detection being off. The detail's
                                            // PutawayQty and the serial's new BinId wait for the
                                            // final DetectChanges.
                                            db.Entry(pickedSerial).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            // The source bin and zone are captured before BinId is
                                            // changed, so the transaction record keeps where the
                                            // serial came from.
                                            var sourceBin = sn.a_bin;
                                            var sourceZone = sn.a_bin.a_zone;

                                            sn.BinId = bin.BinId;

                                            // Each successful putaway adds one history record,
                                            // keyed by the delivery-order serial id and written
                                            // after commit under the shared transaction id.
                                            transactions.Add(new TransactionModel
                                            {
                                                ItemSerialId = sn.ItemSerialId,
                                                ItemMasterId = sn.ItemMasterId,
                                                Qty = sn.Qty,
                                                WarehouseId = sn.a_bin.a_zone.WarehouseId,
                                                OriginBin = sourceBin.BinId,
                                                DestinationBin = bin.BinId,
                                                OriginZone = sourceZone.ZoneId,
                                                DestinationZone = bin.a_zone.ZoneId,
                                                OriginWarehouse = sourceBin.a_zone.WarehouseId,
                                                TransactionId = pickedSerial.DeliveryOrderSerialId,
                                                DestinationWarehouse = bin.a_zone.WarehouseId,
                                                TransactionType = JsonDataClass.TransactionType.TransferPutaway
                                            });

                                            Logger.Log(compId, "Transfer Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + "; Location: " + sn.a_bin.Code + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                                            //Update pallet bin
                                            if (sn.IsPallet)
                                            {
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found in order " + deliveryOrder.DeliveryRefNo;
                                            // The transaction is rolled back and disposed before
                                            // the early return, so all putaway changes from this
                                            // request are discarded.
                                            dbTran.Rollback();
                                            dbTran.Dispose();
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found in order " + deliveryOrder.DeliveryRefNo;
                                        dbTran.Rollback();
                                        dbTran.Dispose();
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    // This branch is taken when no received, active item serial in
                                    // the warehouse matches by serial number or EPC.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    dbTran.Rollback();
                                    dbTran.Dispose();

                                    return new JsonResult(resp);
                                }


                                // Completion is checked after each serial, but only for orders
                                // already received or closed and not yet put away.
                                if (!deliveryOrder.IsPutaway)
                                {
                                    if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                    {
                                        // Leftovers are measured against ReceivedQty, not Qty. For
                                        // example, a detail with ReceivedQty 5 and PutawayQty 5
                                        // has none, and if every detail is like that the order is
                                        // marked put away.
                                        var hasLeftovers = deliveryOrder.a_delivery_order_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);
                                        if (!hasLeftovers)
                                        {
                                            deliveryOrder.IsPutaway = true;
                                            deliveryOrder.PutawayDate = DateTime.Now;                                            
                                        }                                        
                                    }
                                }
                            }
                        }

                        // DetectChanges picks up the in-memory edits (detail PutawayQty, serial
                        // BinId, order putaway flags) so this save writes them before the commit.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();
                        dbTran.Commit();
                        dbTran.Dispose();

                        // Inventory summaries and transaction history are updated through a fresh
                        // context after the commit, outside the transaction.
                        using (var context = new CyrivelDataEntities())
                        {
                            DbConnection conn = context.Database.Connection;

                            //update inventories
                            var summaryList = new List<SummaryModel>();
                            var sql = "select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds";
                            // Dapper maps each joined row into a bin with its zone attached,
                            // splitting columns at ZoneId, for the bin ids sent in the request.
                            var bins = conn.Query<a_bin, a_zone, a_bin>(sql, (k, zone) => { k.a_zone = zone; return k; }, new { BinIds = putawayList.ItemSerialList.Select(x => x.BinId) }, splitOn: "ZoneId").ToList();

                            // One summary entry is made per distinct item and request bin pair, so
                            // the bins named in the request are recounted.
                            summaryList.AddRange(
                                serialList.GroupBy(x => new { x.ItemMasterId, x.BinId })
                                    .Select(f => new SummaryModel
                                    {
                                        Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId),
                                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                                    })
                                    .ToList());

                            // One more entry per distinct item points at the destination bin, so
                            // the bin that received the serials is recounted too.
                            summaryList.AddRange(
                                serialList.GroupBy(x => new { x.ItemMasterId })
                                    .Select(f => new SummaryModel
                                    {
                                        Bin = bin,
                                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                                    })
                                    .ToList());

                            if (summaryList != null && summaryList.Count > 0)
                            {
                                InventoryHelper.UpdateSummary2(summaryList, _userService.GetUserCompanyId());
                            }

                            //update trasaction
                            if (transactions != null && transactions.Count > 0)
                            {
                                // History is written only when at least one serial was actually
                                // put away, using the timestamp id and the current user.
                                InventoryHelper.UpdateSerialTransaction(transactionId, transactions, _userService.GetUserId());
                            }
                        }

                        resp.Success = true;
                        resp.Message = "Serials have done putaway";
                    }
                    else
                    {
                        // A missing serial list returns a failure without opening a transaction.
                        resp.Success = false;
                        resp.Message = "No items found";
                        var debug = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                var debug = _userService.GetUserCompany().EnableDebugMode;
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDiscrepancyOrdersByLoc"
            };

            // Access is checked as a View on GoodsReceivedByLocation; without it the response
            // carries a failure and no orders.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.View.ToString(), JsonDataClass.ControllerType.GoodsReceivedByLocation.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    //get warehouse
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    List<a_discrepancy> discrepancies = null;
                    if (wareHouse != null)
                    {
                        // For receiving, only discrepancies that are active and not yet received,
                        // put away, closed or cancelled are listed.
                        if (query.IsReceiving)
                        {
                            discrepancies = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                        }
                        else
                        {
                            // For putaway, received or closed discrepancies are also allowed,
                            // provided they are active and neither put away nor cancelled.
                            discrepancies = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                        }
                        if (discrepancies != null)
                        {
                            List<JsonItemOrder> orderList = new List<JsonItemOrder>();
                            // In receiving mode each matching discrepancy is listed as is, with
                            // its reference number, created date and remark.
                            if (query.IsReceiving)
                            {
                                foreach (var order in discrepancies)
                                {
                                    JsonItemOrder item = new JsonItemOrder
                                    {
                                        OrderNo = order.DiscrepancyRefNo,
                                        CreatedDate = order.CreatedDate,
                                        Remark = order.Remark
                                    };
                                    orderList.Add(item);
                                }
                            }
                            else
                            {
                                foreach (var order in discrepancies)
                                {
                                    foreach (var detail in order.a_discrepancy_detail.ToList())
                                    {
                                        // In putaway mode an order is listed only if some detail
                                        // has a serial that is received but not yet put away.
                                        if (detail.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                        {
                                            JsonItemOrder item = new JsonItemOrder
                                            {
                                                OrderNo = order.DiscrepancyRefNo,
                                                CreatedDate = order.CreatedDate,
                                                Remark = order.Remark
                                            };
                                            orderList.Add(item);
                                            // Breaking after the first qualifying detail keeps
                                            // each order in the list once, however many details
                                            // qualify.
                                            break;
                                        }
                                    }
                                }
                            }
                            resp.Orders = orderList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";
                            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        }
                    }
                    else
                    {
                        // An unknown warehouse code ends the request with a failure naming that
                        // code, and no query is run.
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                // Requests failing the access check get this message and no order list.
                resp.Success = false;
                resp.Message = "Not authenticated!";
                var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }

            return new JsonResult(resp);
        }
    }
}
