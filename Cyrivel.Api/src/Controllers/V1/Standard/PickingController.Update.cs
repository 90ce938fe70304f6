/*
 * Handles a picking confirmation for one picking order: each submitted serial is marked picked and
 * moved to the warehouse's staging (issuance) bin, and picked quantities are added to both the
 * picking detail and its shipment order detail. The request must pass an API access check, name a
 * known warehouse and contain serials. Before any change, the picking and order rows are read
 * through Dapper and serialized into OrderTransactionModel snapshots. All serials are validated
 * before any is written. Once the serials are processed, the picking header and the shipment order
 * are marked picked when no active detail has quantity left, and a stock card summary job is
 * started for the batch.
 */
using Cyrivel.Api.Jobs;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
        /// <summary>
        /// Returns a JsonBatchResponse for every outcome, so failures reach the caller as Success
        /// false with a message rather than as an HTTP error status.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Update([FromBody] JsonDataClass.JsonItemSerialList pickingList)
        {
            JsonDataClass.JsonBatchResponse result = new JsonDataClass.JsonBatchResponse();
            // The logger carries the caller's identity and IP, so every later Logger.Log entry in
            // this request is tagged with them.
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            // Access is checked for the Update action on the Standard controller for this user,
            // company and client IP; if it fails, no database work is done.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.Update.ToString(), JsonDataClass.ControllerType.Standard.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities Entities = new CyrivelDataEntities())
                {
                    List<JsonDataClass.JsonItemSerial> itemSerial = pickingList.ItemSerialList;
                    // Every a_item_serial row is loaded once, and all later serial lookups by
                    // SerialNo are made in memory against this list.
                    var lstItemSerials = await (from x in Entities.a_item_serial select x).ToListAsync();


                    List<OrderTransactionModel> orderTran = new List<OrderTransactionModel>();
                    int userId = _userService.GetUserId();
                    string userName = _userService.GetUsername();
                    int compId = _userService.GetUserCompanyId();
                    string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                    // With automatic change detection off, EF does not scan tracked entities on
                    // each call, so later code sets Entry(...).State to Modified by hand and calls
                    // DetectChanges explicitly before the final save.
                    Entities.Configuration.AutoDetectChangesEnabled = false;

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", $"Incoming Picking: {JsonConvert.SerializeObject(pickingList)}");
                    }

                    // If no warehouse matches, the method returns straight away; the using block
                    // still disposes the context.
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(pickingList.Warehouse);
                    if (wareHouse != null)
                    {
                        if (itemSerial != null)
                        {
                            try
                            {
                                // This block only builds the orderTran snapshots; any exception
                                // inside it is caught and logged, and picking goes on.
                                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                                {
                                    // Dapper expands @Orders, the OrderId of every submitted
                                    // serial, into an IN list; each result row is one picking
                                    // header joined to one detail row.
                                    string sql = "select * from a_picking a inner join a_picking_detail b on a.pickingid = b.pickingid where a.pickingid in @Orders";
                                    // Multi-mapping splits each row at the PickingDetailId column,
                                    // so the first columns fill a_picking and the rest fill
                                    // a_picking_detail.
                                    var data = (connection.Query<a_picking, a_picking_detail, a_picking>(sql, (header, detail) =>
                                    {
                                        // Dapper builds a fresh header object for each row, so
                                        // each mapped header holds exactly one detail at this
                                        // point; the grouping below merges them.
                                        header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                        header.a_picking_detail.Add(detail);
                                        return header;
                                    }, new { Orders = pickingList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "PickingDetailId")).ToList();

                                    if (data != null)
                                    {
                                        // Rows are merged per PickingId: picking 5 with details 10
                                        // and 11 comes back as two headers of one detail each, and
                                        // becomes one header whose list is [10, 11].
                                        var pickings = data.GroupBy(x => x.PickingId).Select(g =>
                                        {
                                            var picking = g.First();
                                            // Single() relies on each row-level header holding one
                                            // detail; grouping by PickingDetailId then drops any
                                            // repeated detail rows.
                                            picking.a_picking_detail = g.Select(p => p.a_picking_detail.Single())
                                            .GroupBy(a => a.PickingDetailId)
                                            .Select(v =>
                                            {
                                                return v.First();


                                            }).ToList();
                                            return picking;
                                        }).ToList();
                                        if (pickings.Count > 0)
                                        {
                                            // Each detail row is serialized to JSON as it stood
                                            // before this request changed anything, keyed by
                                            // PickingDetailId under the Picking order type.
                                            orderTran = pickings.Select(x => new OrderTransactionModel
                                            {
                                                TransactionId = x.PickingId,
                                                OrderType = JsonDataClass.OrderType.Picking,
                                                TransactionDetail = x.a_picking_detail.Select(d => new OrderTransactionDetailModel
                                                {
                                                    DetailId = d.PickingDetailId,
                                                    JsonOldValue = JsonConvert.SerializeObject(d)
                                                }).ToList()
                                            }).ToList();
                                        }

                                        // The same join-and-merge pattern is used for the shipment
                                        // orders of the pickings found, split at OrderDetailId.
                                        string shipmentSQL = "select * from a_order a inner join a_order_detail b on a.orderid = b.orderid where a.orderid in @Orders";
                                        var shipmentData = (connection.Query<a_order, a_order_detail, a_order>(shipmentSQL, (header, detail) =>
                                        {
                                            header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                            header.a_order_detail.Add(detail);
                                            return header;
                                        }, new { Orders = pickings.Select(x => x.OrderId) }, splitOn: "OrderDetailId")).ToList();

                                        if (shipmentData != null)
                                        {
                                            var shipmentOrders = shipmentData.GroupBy(x => x.OrderId).Select(g =>
                                            {
                                                var order = g.First();
                                                order.a_order_detail = g.Select(p => p.a_order_detail.Single())
                                                .GroupBy(a => a.OrderDetailId)
                                                .Select(v =>
                                                {
                                                    return v.First();
                                                }).ToList();
                                                return order;
                                            }).ToList();
                                            if (shipmentOrders.Count > 0)
                                            {
                                                // Shipment snapshots are appended after the picking
                                                // ones, so orderTran holds both kinds, told apart by
                                                // OrderType.
                                                orderTran.AddRange(shipmentOrders.Select(x => new OrderTransactionModel
                                                {
                                                    TransactionId = x.OrderId,
                                                    OrderType = JsonDataClass.OrderType.Shipment,
                                                    TransactionDetail = x.a_order_detail.Select(d => new OrderTransactionDetailModel
                                                    {
                                                        DetailId = d.OrderDetailId,
                                                        JsonOldValue = JsonConvert.SerializeObject(d)
                                                    }).ToList()
                                                }).ToList());
                                            }
                                        }

                                    }
                                }
                            }
                            catch (Exception logex)
                            {
                                Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(logex));
                            }

                            // The target picking is the first one in this warehouse whose RefNo
                            // matches the request's OrderNo and that is active, not picked, not
                            // cancelled and not closed.
                            var pklHeader = await (from x in Entities.a_picking where x.RefNo == pickingList.OrderNo && x.WarehouseId == wareHouse.WarehouseId && !x.IsPicked && x.IsActive && !x.IsCancelled && !x.IsClosed select x).FirstOrDefaultAsync();
                            if (pklHeader != null)
                            {
                                // Picked serials are moved to this staging bin; if none is found,
                                // nothing is picked.
                                a_bin issuanceBin = StandardHelper.GetStagingBinLocation(wareHouse.WarehouseId, false, false, true);
                                if (issuanceBin != null)
                                {
                                    // A millisecond timestamp such as 20240101093015123 serves as
                                    // the batch number that ties together this request's bin and
                                    // zone transactions and the stock card job.
                                    string batchNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                    // This first pass only validates: every serial must exist and
                                    // its item master and UOM must match some order detail on this
                                    // picking. Any failure returns before anything is written, so
                                    // a bad serial rejects the whole request.
                                    foreach (JsonDataClass.JsonItemSerial checkSerial in itemSerial)
                                    {
                                        a_item_serial checkSn = lstItemSerials.FirstOrDefault(x => x.Serial == checkSerial.SerialNo);
                                        if (checkSn == null)
                                        {
                                            result.Success = false;
                                            result.Message = $"Serial: {checkSerial.SerialNo} not found";
                                            return new JsonResult(result);
                                        }
                                        if (!pklHeader.a_picking_detail.Any(x => x.a_order_detail.ItemMasterId == checkSn.ItemMasterId && x.a_order_detail.ItemUomId == checkSn.ItemUomId))
                                        {
                                            result.Success = false;
                                            result.Message = "Detail not found!";
                                            return new JsonResult(result);
                                        }
                                    }
                                    foreach (JsonDataClass.JsonItemSerial serial in itemSerial)
                                    {
                                        a_item_serial sn = lstItemSerials.FirstOrDefault(x => x.Serial == serial.SerialNo);
                                        if ( sn != null)
                                        {

                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(compId, "Picking", $"Serial Processing [Serial: {sn.Serial}]");
                                            }

                                            // The detail is matched by item master and UOM through
                                            // its order detail; when several details match, the
                                            // first one takes every such serial.
                                            a_picking_detail pklDetail = pklHeader.a_picking_detail.FirstOrDefault(x => x.a_order_detail.ItemMasterId == sn.ItemMasterId && x.a_order_detail.ItemUomId == sn.ItemUomId);
                                            if (pklDetail != null)
                                            {
                                                // Only an active picking serial row for this item
                                                // serial counts as existing.
                                                a_picking_serial pklSerial = pklDetail.a_picking_serial.FirstOrDefault(x => x.ItemSerialId == sn.ItemSerialId && x.IsActive == true);
                                                if (pklSerial == null)
                                                {
                                                    pklSerial = new a_picking_serial()
                                                    {
                                                        ItemSerialId = sn.ItemSerialId,
                                                        Qty = sn.Qty,
                                                        IsActive = true,
                                                        IsPicked = true,
                                                        PickedBy = userId,
                                                        PickedDate = DateTime.Now,
                                                        PickingDetailId = pklDetail.PickingDetailId,
                                                        CreatedBy = userId,
                                                        CreatedDate = System.DateTime.Now
                                                    };
                                                    // The new row is saved at once so that its
                                                    // PickingSerialId is set before it is passed to the
                                                    // bin transaction below.
                                                    Entities.a_picking_serial.Add(pklSerial);
                                                    await Entities.SaveChangesAsync();
                                                }
                                                else
                                                {
                                                    // A serial that is already picked is skipped, so
                                                    // sending it again does not move it a second time or
                                                    // add its quantity twice.
                                                    if (pklSerial.IsPicked == true)
                                                    {
                                                        continue;
                                                    }
                                                    pklSerial.IsPicked = true;
                                                    pklSerial.PickedBy = userId;
                                                    pklSerial.PickedDate = DateTime.Now;
                                                    Entities.Entry(pklSerial).State = System.Data.Entity.EntityState.Modified;
                                                    sn.IsReserved = false;
                                                }

                                                // The original bin and zone are captured before
                                                // BinId is overwritten, because the transaction
                                                // records need both source and destination.
                                                int origBinId = sn.BinId;
                                                int origZoneId = sn.a_bin.ZoneId;

                                                sn.IsPicked = true;
                                                sn.BinId = issuanceBin.BinId;
                                                // Pallet serials report their package count and
                                                // other serials report 0; the record is linked to
                                                // the picking serial row by PickingSerialId.
                                                InventoryHelper.UpdateSerialBinTransaction(batchNo, "Picking", sn.ItemSerialId, sn.IsPallet == true ? sn.Packages.Value : 0, origBinId, sn.BinId, sn.Qty, wareHouse.WarehouseId, userId, string.Empty,
                                                    JsonDataClass.TransactionType.Picking, pklSerial.PickingSerialId);
                                                // A zone transaction is recorded only when the
                                                // staging bin lies in a different zone from the
                                                // serial's original bin.
                                                if (issuanceBin.ZoneId != origZoneId)
                                                {
                                                    InventoryHelper.UpdateSerialZoneTransaction(batchNo, "Picking", sn.ItemSerialId, sn.IsPallet == true ? sn.Packages.Value : 0, origZoneId, issuanceBin.ZoneId, sn.Qty, wareHouse.WarehouseId, userId, string.Empty);
                                                }

                                                if ( sn.IsPallet)
                                                {
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }


                                                // The quantity is added to both the picking detail
                                                // and the shipment order detail: with Qty 10 and
                                                // PickedQty 6, a serial of Qty 4 brings both to 10,
                                                // leaving nothing to pick.
                                                pklDetail.PickedQty += sn.Qty;
                                                pklDetail.UpdatedBy = userId;
                                                pklDetail.UpdatedDate = DateTime.Now;

                                                pklDetail.a_order_detail.PickedQty += sn.Qty;
                                                pklDetail.a_order_detail.UpdatedBy = userId;
                                                pklDetail.a_order_detail.UpdatedDate = DateTime.Now;

                                                // Only the picking detail's state is set here;
                                                // changes to the serial and the order detail are
                                                // left for change detection.
                                                Entities.Entry(pklDetail).State = System.Data.Entity.EntityState.Modified;

                                                // Each serial is saved as it is processed, so
                                                // serials handled before a later failure stay
                                                // committed.
                                                await Entities.SaveChangesAsync();

                                                Logger.Log(compId, "Picking", $"Serial Picked [Serial: {sn.Serial}; Qty: {sn.Qty.ToString()}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Picking Order: {pklHeader.RefNo}; Shipment Order: {pklHeader.a_order.RefNo}]");
                                            }
                                            else
                                            {
                                                result.Success = false;
                                                result.Message = "Detail not found!";
                                                return new JsonResult(result);
                                            }
                                        }
                                        else
                                        {
                                            result.Success = false;
                                            result.Message = $"Serial: {serial.SerialNo} not found";
                                            return new JsonResult(result);
                                        }
                                    }
                                    // DetectChanges finds the edits made without an explicit entry
                                    // state, such as the serial's bin and flags and the order
                                    // detail quantities, so the next save writes them; automatic
                                    // detection is then turned back on.
                                    Entities.ChangeTracker.DetectChanges();

                                    Entities.Configuration.AutoDetectChangesEnabled = true;
                                    await Entities.SaveChangesAsync();
                                    // The stock card summary runs in the background for this
                                    // warehouse and batch; the response does not wait for it, and
                                    // its errors do not reach this request.
                                    _ = Task.Run(() => JobSchedulerHelper.StockCardJob.InitSummary(wareHouse.WarehouseId, batchNo));
                                    // The picking is complete only when no active detail still has
                                    // quantity left; inactive details are ignored. Otherwise it
                                    // stays open for later requests.
                                    if (!pklHeader.a_picking_detail.Any(x => x.IsActive && (x.Qty - x.PickedQty > 0)))
                                    {
                                        pklHeader.IsPicked = true;
                                        pklHeader.PickedBy = userId;
                                        pklHeader.PickedDate = DateTime.Now;
                                        pklHeader.UpdatedBy = userId;
                                        pklHeader.UpdatedDate = DateTime.Now;
                                        Entities.Entry(pklHeader).State = System.Data.Entity.EntityState.Modified;

                                        await Entities.SaveChangesAsync();

                                        Logger.Log(compId, "Picking", $"Picking Order Picked [Order No: {pklHeader.RefNo}]");
                                    }

                                    // The shipment order is checked even if the picking is not
                                    // complete, because its details can also be filled by other
                                    // pickings.
                                    a_order pickingOrder = pklHeader.a_order;
                                    if (!pickingOrder.IsPicked)
                                    {
                                        // The order is marked picked when every active order
                                        // detail has PickedQty at least Qty.
                                        if (!pickingOrder.a_order_detail.Any(x => x.IsActive && (x.Qty - x.PickedQty > 0)))
                                        {
                                            pickingOrder.IsPicked = true;
                                            pickingOrder.PickedBy = _userService.GetUserId();
                                            // The order's picked date is the latest UpdatedDate
                                            // among its details, i.e. the time of the last detail
                                            // update, not the current time.
                                            pickingOrder.PickedDate = pickingOrder.a_order_detail.OrderByDescending(x => x.UpdatedDate).FirstOrDefault().UpdatedDate;
                                            pickingOrder.UpdatedBy = _userService.GetUserId();
                                            pickingOrder.UpdatedDate = DateTime.Now;
                                            Entities.Entry(pickingOrder).State = System.Data.Entity.EntityState.Modified;

                                            await Entities.SaveChangesAsync();

                                            Logger.Log(compId, "Picking", $"Order Picked [Order No: {pickingOrder.RefNo}]");
                                        }
                                    }

                                    // Success is reported once every serial has been processed,
                                    // including serials that were skipped because they were
                                    // already picked.
                                    result.Success = true;
                                    result.Message = "Picking has been done successfully";
                                }
                                else
                                {
                                    result.Success = false;
                                    result.Message = "Issuance bin not found";
                                }
                            }
                            else
                            {
                                // Reached when no open picking matches OrderNo in this warehouse,
                                // including one that is already fully picked.
                                result.Success = false;
                                result.Message = $"Picking order: {pickingList.OrderNo} not found";
                            }
                        }
                        else
                        {
                            result.Success = false;
                            result.Message = "No items found";
                        }
                    }
                    else
                    {
                        result.Success = false;
                        // The message uses the request's warehouse code, the value that failed the
                        // lookup.
                        result.Message = $"Warehouse: {pickingList.Warehouse.Code} not found";
                        return new JsonResult(result);
                    }
                }
            }
            else
            {
                result.Success = false;
                result.Message = "Not authenticated!";
            }
            return new JsonResult(result);
        }

    }
}
