/*
 * Receives delivered serials into a warehouse's staging bin through an authorized PUT request.
 * After an access check, it loads the requested delivery order serials in one joined query,
 * together with their picking serial, item serial, bin and zone. It drops the serials already
 * received, marks the rest and their item serials as received in the staging bin, and bulk-writes
 * them. It then reloads the affected delivery orders with all their details and serials,
 * recomputes received quantities, closes the orders that are fulfilled, and writes them back.
 * Last, it posts per-serial inbound transactions and per-item summary quantities, and logs
 * whatever descriptions were collected.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Api.Middleware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Services;
using Swashbuckle.AspNetCore.Annotations;
using System.Data.Common;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {

        /// <summary>
        /// Response Success and Message report which branch ran: no access, no staging bin, no
        /// unreceived serial among those requested, or success.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving_Dapper(JsonItemSerialList receivingList)
        {
            JsonBatchResponse response = new JsonBatchResponse();
            var logHelper = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving",
            };
            var logHelperV2 = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving",
                CompId = _userService.GetUserCompanyId()
            };
            // Collects one entry per received serial and one per closed order; it is still written
            // at the end when a failure branch leaves it empty.
            List<string> logDescription = new List<string>();

            // All the work needs Update access on Receiving for the caller's username, company and
            // client IP.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    // Every transaction posted in this call shares this one id: a 17-digit
                    // timestamp running from year to milliseconds.
                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    // Every received serial moves to this bin, and its a_zone must be populated
                    // because DestinationZone and DestinationWarehouse read it below.
                    var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);
                    if(receivingBin != null)
                    {
                        //Dapper
                        var serialSql = "select * from a_delivery_order_serial a " +
                                        "inner join a_delivery_order_detail b on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId " +
                                        "inner join a_delivery_order c on c.DeliveryOrderId = b.DeliveryOrderId " +
                                        "inner join a_picking_serial d on d.PickingSerialId = a.PickingSerialId " +
                                        "inner join a_item_serial e on e.ItemSerialId = d.ItemSerialId " +
                                        "inner join a_bin f on f.BinId = e.BinId " +
                                        "inner join a_zone g on g.ZoneId = f.ZoneId " +
                                        "where a.DeliveryOrderSerialId in @Serials";
                        // Dapper cuts each joined row at the splitOn columns into seven objects,
                        // in the same order as the joins. The callback chains them from the
                        // delivery order serial down to the zone, so later code can reach the
                        // order reference, item serial, original bin and zone through navigation
                        // properties.
                        var serialCbFunc = new Func<a_delivery_order_serial, a_delivery_order_detail, a_delivery_order, a_picking_serial, a_item_serial, a_bin, a_zone, a_delivery_order_serial>
                            ((header, dtl, order, pckserial,serial, bin, zone) =>
                            {
                                header.a_delivery_order_detail = dtl;
                                dtl.a_delivery_order = order;
                                header.a_picking_serial = pckserial;
                                pckserial.a_item_serial = serial;
                                serial.a_bin = bin;
                                bin.a_zone = zone;
                                return header;
                            });

                        // The IsReceived filter runs in memory after the query. Already received
                        // serials drop out without error, so sending the same list again gives an
                        // empty result and the "Delivery serials not found!" branch.
                        List<a_delivery_order_serial> deliverySerialList = conn.Query(serialSql, serialCbFunc, new { Serials = receivingList.ItemSerialList.Select(x => x.DeliveryOrderSerialId) }, splitOn: "DeliveryOrderDetailId, DeliveryOrderId, PickingSerialId, ItemSerialId, BinId, ZoneId").Where(x => !x.IsReceived).ToList();

                        if (deliverySerialList.Count > 0)
                        {
                            // A second list over the same objects, so the changes made below are
                            // also visible through it.
                            var receivedSerials = deliverySerialList.ToList();
                            deliverySerialList.ForEach(x =>
                            {
                                x.IsReceived = true;
                                x.ReceivedBy = _userService.GetUserId();
                                x.ReceivedDate = DateTime.Now;
                                x.a_picking_serial.a_item_serial.IsPicked = false;
                                x.a_picking_serial.a_item_serial.IsReceived = true;
                                x.a_picking_serial.a_item_serial.IsIssued = false;
                                x.a_picking_serial.a_item_serial.IsTransferTransit = false;
                                // BinId moves to the staging bin, but a_bin still holds the bin
                                // loaded by the query. Because of this, OriginBin and OriginZone
                                // in the transactions show where the serial was before receiving.
                                x.a_picking_serial.a_item_serial.BinId = receivingBin.BinId;

                                logDescription.Add("Serial Received[Serial: " + x.a_picking_serial.a_item_serial.Serial + "; Qty: " + x.a_picking_serial.Qty + "; Delivery Order: " + x.a_delivery_order_detail.a_delivery_order.DeliveryRefNo + "]");
                            });
                            // Serials and item serials are written before the order query, so the
                            // reload sees the new IsReceived flags when it sums ReceivedQty.
                            conn.BulkUpdate(deliverySerialList).AlsoBulkMerge(x => x.a_picking_serial.a_item_serial);

                            // Loads every detail and serial of the affected orders, not only the
                            // serials received now. Because the joins are inner joins, a detail
                            // with no serial rows does not come back and plays no part in the
                            // completeness check.
                            var deliveryOrderSql = "select * from a_delivery_order a " + 
                                                   "inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId "+
                                                   "inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId "+
                                                   "inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId "+
                                                   "where a.DeliveryOrderId in @Orders";

                            // Dapper builds new objects for each row, so each header returned
                            // holds exactly one detail with one serial; the grouping below merges
                            // them.
                            var deliveryOrderCbFunc = new Func<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>
                                ((header, dtl, serial, pckserial) =>
                                {
                                    header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                    header.a_delivery_order_detail.Add(dtl);
                                    dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                                    dtl.a_delivery_order_serial.Add(serial);
                                    serial.a_picking_serial = pckserial;
                                    return header;
                                });

                            // Example: an order with two details of three serials each returns six
                            // rows and six headers. Grouping by DeliveryOrderId keeps the first
                            // header, grouping its details by DeliveryOrderDetailId leaves two
                            // details, and each detail collects its three serials through
                            // Single().
                            List<a_delivery_order> doList = conn.Query(deliveryOrderSql, deliveryOrderCbFunc, new { Orders = deliverySerialList.Select(x => x.a_delivery_order_detail.DeliveryOrderId).Distinct() }, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId")
                                .GroupBy(x => x.DeliveryOrderId)
                                .Select(g =>
                                {
                                    var hdr = g.First();
                                    hdr.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single())
                                        .GroupBy(a => a.DeliveryOrderDetailId)
                                        .Select(v =>
                                        {
                                            var dtl = v.First();
                                            if(dtl.a_delivery_order_serial.Count > 0)
                                            {
                                                dtl.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                                            }
                                            return dtl;
                                        }).ToList();
                                    return hdr;
                                })
                                .ToList();

                            foreach (a_delivery_order order in doList) {
                                order.a_delivery_order_detail.ToList().ForEach(x => {
                                    // Recomputed from scratch as the summed picking Qty of every
                                    // received serial on the detail, including serials received in
                                    // earlier calls.
                                    x.ReceivedQty = x.a_delivery_order_serial.Where(a=> a.IsReceived).Sum(s => s.a_picking_serial.Qty);
                                });

                                // Example: a detail with Qty 10 and received serials of 4 and 6
                                // gives 10 - 10 = 0 and passes. The order closes only if every
                                // returned detail passes, so one detail with 3 still outstanding
                                // keeps it open.
                                if (order.a_delivery_order_detail.All(x => x.Qty - x.ReceivedQty <= 0))
                                {
                                    order.IsReceived = true;
                                    order.ReceivedBy = _userService.GetUserId();
                                    order.ReceivedDate = DateTime.Now;

                                    logDescription.Add("Delivery order [" + order.DeliveryRefNo + "] received by " + _userService.GetUsername() + "!");
                                }
                            }
                            
                            // Writes back every reloaded order and its details, so the new
                            // ReceivedQty values are saved even for orders that stay open.
                            conn.BulkMerge(doList).AlsoBulkMerge(x => x.a_delivery_order_detail);

                            // Example: three received serials of one item master with Qty 2, 2 and
                            // 1 give one summary with TotalQty 5 against the staging bin.
                            var summaryList = receivedSerials.GroupBy(x => new  { Id = x.a_picking_serial.a_item_serial.ItemMasterId }).Select(s => new SummaryModel() {
                                Bin = receivingBin,
                                ItemMasterId = s.FirstOrDefault().a_picking_serial.a_item_serial.ItemMasterId,
                                TotalQty = s.Sum(a => a.a_picking_serial.Qty)
                            }).ToList();

                            // One inbound transaction per serial received in this call, keyed by
                            // its DeliveryOrderSerialId. WarehouseId comes from the request, while
                            // DestinationWarehouse comes from the staging bin's zone.
                            var transList = receivedSerials.Select(y => new TransactionModel() {
                                ItemSerialId = y.a_picking_serial.ItemSerialId,
                                ItemMasterId = y.a_picking_serial.a_item_serial.ItemMasterId,
                                Qty = y.a_picking_serial.Qty,
                                WarehouseId = receivingList.Warehouse.WarehouseId,
                                OriginBin = y.a_picking_serial.a_item_serial.a_bin.BinId,
                                DestinationBin = receivingBin.BinId,
                                OriginZone = y.a_picking_serial.a_item_serial.a_bin.a_zone.ZoneId,
                                DestinationZone = receivingBin.a_zone.ZoneId,
                                OriginWarehouse = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                                DestinationWarehouse = receivingBin.a_zone.WarehouseId,
                                TransactionType = TransactionType.Inbound,
                                TransactionId = y.DeliveryOrderSerialId
                            }).ToList();

                            // Both calls get only the serials received in this call; serials
                            // skipped as already received are left out.
                            InventoryHelper.UpdateSerialTransaction(transactionId, transList, _userService.GetUserId());
                            InventoryHelper.UpdateSummary2(summaryList, _userService.GetUserCompanyId());

                            response.Success = true;
                            response.Message = "Serials received successfully";
                        }
                        else
                        {
                            response.Success = false;
                            response.Message = "Delivery serials not found!";
                        }
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = "Receiving bin not found!";
                    }
                }   
            }
            else
            {
                response.Success = false;
                response.Message = "Not authenticated!";
            }
            // Runs on every branch, failures included, under the action name "Transfer Receiving".
            logHelperV2.Log("Transfer Receiving", logDescription);
            return new JsonResult(response);
        }

    }
}
