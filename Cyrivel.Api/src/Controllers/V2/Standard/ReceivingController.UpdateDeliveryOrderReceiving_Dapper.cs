/*
 * Marks a batch of transferred delivery-order serials as received into the staging bin of the
 * requested warehouse, after an access check. One joined Dapper query loads each requested
 * delivery-order serial with its detail, order, picking serial, item serial, bin and zone. The
 * flags are set in memory and written back with one bulk update and merge. A second query then
 * reloads the affected delivery orders with all their details and serials, so each detail's
 * received quantity and each order's received flag can be recomputed and bulk merged. Serial
 * transactions, bin summaries and any enabled integration run on an unawaited background task, and
 * the collected log lines are written once at the end on every path.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        #region Initialization

        #endregion

        #region Transfer Receiving
        /// <summary>
        /// Returns a JsonBatchResponse whose Success and Message report one of four outcomes: no
        /// API access, no staging bin, no matching serials, or received. The outcome of the
        /// background work never reaches the caller.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Microsoft.AspNetCore.Mvc.Route("UpdateDeliveryOrderReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderReceiving_Dapper(JsonItemSerialList receivingList)
        {
            JsonBatchResponse jsonBatchResponse = new JsonBatchResponse();
            // There are two loggers. The V1 one writes single entries: the debug payload and the
            // integration results. The V2 one takes the whole logDescription list at the end of
            // the method.
            Core.Helpers.LogHelper LoggerV1 = new Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving"
            };
            Core.V2.Helpers.LogHelper LoggerV2 = new Core.V2.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving",
                CompId = _userService.GetUserCompanyId()
            };
            // Gets one line per received serial and one per fully received order. It stays empty
            // on every failure branch, but it is still passed to LoggerV2 at the end.
            List<string> logDescription = new List<string>();

            // Access is checked for the Update action on the Inbound controller type, for this
            // user, company and client IP. Without it nothing is read or written.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Inbound.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Dapper and Dapper Plus use this connection directly, taken from a new entity
                // context. Disposing it at the end of the block closes it.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // With the company's debug mode on, the whole incoming request is logged as
                    // JSON before the bin and serial checks.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        LoggerV1.Log(_userService.GetUserCompanyId(), "Transfer Receiving", $"Incoming Transfer Receiving: {JsonConvert.SerializeObject(receivingList)}");
                    }

                    // This is the user's own warehouse, not the one in the request. Below it
                    // supplies only the location code of the Smart B2B receipt.
                    a_warehouse warehouse = StandardHelper.GetWarehouse(_userService.GetUserWarehouseId());
                    a_company company = _userService.GetUserCompany();
                    int userId = _userService.GetUserId();
                    string userName = _userService.GetUsername();
                    // A yyyyMMddHHmmssfff timestamp of this request. It is shared as the batch id
                    // of every serial transaction written by the background task.
                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    // The staging bin of the warehouse named in the request. Every received item
                    // serial is moved into it, and it is the destination of every transaction and
                    // the bin of every summary.
                    var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true);
                    if (receivingBin != null)
                    {
                        // Dapper cuts each row at the splitOn columns in the given order, so the
                        // joined tables must keep those key column names. A requested
                        // DeliveryOrderSerialId comes back only if its item serial's current bin
                        // lies in a warehouse of the user's company, and only if the request's
                        // warehouse also belongs to that company. Other ids simply produce no row.
                        var query = conn.Query<a_delivery_order_serial, a_delivery_order_detail, a_delivery_order, a_picking_serial, a_item_serial, a_bin, a_zone, a_delivery_order_serial>(
                         "select * from a_delivery_order_serial a " +
                         "inner join a_delivery_order_detail b on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId " +
                         "inner join a_delivery_order c on c.DeliveryOrderId = b.DeliveryOrderId " +
                         "inner join a_picking_serial d on d.PickingSerialId = a.PickingSerialId " +
                         "inner join a_item_serial e on e.ItemSerialId = d.ItemSerialId " +
                         "inner join a_bin f on f.BinId = e.BinId " +
                         "inner join a_zone g on g.ZoneId = f.ZoneId " +
                         "where a.DeliveryOrderSerialId in @Serials " +
                         "and g.WarehouseId in (select h.WarehouseId from a_warehouse h inner join a_entity i on i.EntityId = h.EntityId inner join a_entity_group j on j.EntityGroupId = i.EntityGroupId where j.CompanyId = @CompanyId) " +
                         "and @WarehouseId in (select h.WarehouseId from a_warehouse h inner join a_entity i on i.EntityId = h.EntityId inner join a_entity_group j on j.EntityGroupId = i.EntityGroupId where j.CompanyId = @CompanyId)",
                         (header, dtl, order, pckserial, serial, bin, zone) =>
                         {
                             // Each row is exactly one delivery-order serial, so its chain of
                             // parents is attached directly and no grouping is needed.
                             header.a_delivery_order_detail = dtl;
                             header.a_delivery_order_detail.a_delivery_order = order;
                             header.a_picking_serial = pckserial;
                             header.a_picking_serial.a_item_serial = serial;
                             header.a_picking_serial.a_item_serial.a_bin = bin;
                             header.a_picking_serial.a_item_serial.a_bin.a_zone = zone;
                             return header;
                         },
                        new
                        {
                            Serials = receivingList.ItemSerialList.Select(x => x.DeliveryOrderSerialId),
                            CompanyId = _userService.GetUserCompanyId(),
                            WarehouseId = receivingList.Warehouse.WarehouseId
                        },
                        splitOn: "DeliveryOrderDetailId, DeliveryOrderId, PickingSerialId, ItemSerialId, BinId, ZoneId");

                        var serials = query.ToList();
                        // If none of the ids matched, nothing is written and the caller gets the
                        // not-found message.
                        if (serials.Count != 0)
                        {
                            // These changes exist only in memory until the bulk call below.
                            serials.ForEach(x =>
                            {
                                x.IsReceived = true;
                                x.ReceivedBy = _userService.GetUserId();
                                x.ReceivedDate = DateTime.Now;

                                // The item serial leaves the picked, issued and transit states and
                                // is moved to the staging bin. Its attached a_bin object still
                                // holds the old bin, which the transactions below read as the
                                // origin.
                                x.a_picking_serial.a_item_serial.IsPicked = false;
                                x.a_picking_serial.a_item_serial.IsReceived = true;
                                x.a_picking_serial.a_item_serial.ReceivedBy = userId;
                                x.a_picking_serial.a_item_serial.ReceivedDate = DateTime.Now;
                                x.a_picking_serial.a_item_serial.IsIssued = false;
                                x.a_picking_serial.a_item_serial.IsTransferTransit = false;
                                x.a_picking_serial.a_item_serial.BinId = receivingBin.BinId;

                                logDescription.Add("Serial Received[Serial: " + x.a_picking_serial.a_item_serial.Serial + "; Qty: " + x.a_picking_serial.Qty + "; Delivery Order: " + x.a_delivery_order_detail.a_delivery_order.DeliveryRefNo + "]");
                            });

                            // Bulk updates the delivery-order serials, then bulk merges each one's
                            // item serial through the navigation chain. This must run before the
                            // reload below, which reads IsReceived back from the database.
                            conn.BulkUpdate(serials).AlsoBulkMerge(x => x.a_picking_serial.a_item_serial);

                            // Reloads every delivery order touched, with all of its details and
                            // not only the received ones, so the full-order check sees every line.
                            // The parenthesised left join keeps details that have no serial, and
                            // the mapper then gets a null serial.
                            var doc = conn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_order, a_delivery_order>(
                             "select * from a_delivery_order a " +
                             "inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId " +
                             "left join (a_delivery_order_serial c inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId) " +
                             "on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId " +
                             "inner join a_order e on a.OrderId = e.OrderId " +
                             "where a.DeliveryOrderId in @Orders",
                             (header, dtl, serial, pckserial, order) =>
                             {
                                 // Dapper builds new objects for every row, so each header gets a
                                 // list holding one detail. The rows are merged per order and per
                                 // detail further down.
                                 header.a_delivery_order_detail ??= new List<a_delivery_order_detail>();
                                 header.a_delivery_order_detail.Add(dtl);

                                 // A detail from a row without a serial gets an empty list. The
                                 // grouping below uses this to tell the two cases apart.
                                 dtl.a_delivery_order_serial ??= new List<a_delivery_order_serial>();
                                 if (serial != null)
                                 {
                                     dtl.a_delivery_order_serial.Add(serial);

                                     serial.a_picking_serial = pckserial;
                                 }

                                 header.a_order = order;

                                 return header;
                             },
                            new
                            {
                                Orders = serials.Select(x => x.a_delivery_order_detail.DeliveryOrderId).Distinct()
                            },
                            splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId, OrderId").ToList();

                            // Per DeliveryOrderId, the first header is kept and each row's single
                            // detail is gathered. Then, per DeliveryOrderDetailId, the first
                            // detail is kept and, when it has a serial, each row's single serial
                            // is gathered. E.g. an order with detail 1 (serials A, B) and detail 2
                            // (no serial) arrives as three rows and leaves as one order with
                            // details [A, B] and [].
                            var deliveryOrders = doc.GroupBy(x => x.DeliveryOrderId).Select(g => { var groupedOrder = g.First(); groupedOrder.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList().GroupBy(a => a.DeliveryOrderDetailId).Select(v => { var groupedDetail = v.First(); if (groupedDetail.a_delivery_order_serial.Count != 0) groupedDetail.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList(); return groupedDetail; }).ToList(); return groupedOrder; }).ToList();

                            foreach (a_delivery_order do_doc in deliveryOrders)
                            {
                                // ReceivedQty is the sum of picking-serial Qty over the received
                                // serials. A detail with no serials sums to 0.
                                do_doc.a_delivery_order_detail.ToList().ForEach(x => { x.ReceivedQty = x.a_delivery_order_serial.Where(a => a.IsReceived).Sum(s => s.a_picking_serial.Qty); });

                                // An order is received only when every detail has Qty −
                                // ReceivedQty ≤ 0. E.g. details 5/5 and 4/4 close it, while 5/5
                                // and 3/4 leave it open. Open orders keep the flag they were read
                                // with.
                                if (do_doc.a_delivery_order_detail.All(x => x.Qty - x.ReceivedQty <= 0))
                                {
                                    do_doc.IsReceived = true;
                                    do_doc.ReceivedBy = _userService.GetUserId();
                                    do_doc.ReceivedDate = DateTime.Now;

                                    logDescription.Add("Delivery order [" + do_doc.DeliveryRefNo + "] received by " + _userService.GetUsername() + "!");
                                }
                            }

                            // Summaries come from the request lines, not from the matched rows.
                            // There is one per ItemMasterId, holding the staging bin and the
                            // summed request Qty.
                            var summaries = receivingList.ItemSerialList.GroupBy(x => new
                            {
                                x.ItemMasterId
                            }).Select(s => new SummaryModel()
                            {
                                Bin = receivingBin,
                                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                TotalQty = s.Sum(a => a.Qty)
                            }).ToList();

                            // Makes one transaction per matched serial, keyed by its
                            // DeliveryOrderSerialId. The origin fields come from the bin attached
                            // by the first query, which is the bin before the move; the
                            // destination is the staging bin.
                            var transactions = serials.Select(x => new TransactionModel()
                            {
                                ItemMasterId = x.a_picking_serial.a_item_serial.ItemMasterId,
                                ItemSerialId = x.a_picking_serial.a_item_serial.ItemSerialId,
                                Qty = x.a_picking_serial.Qty,
                                WarehouseId = receivingBin.a_zone.WarehouseId,
                                TransactionId = x.DeliveryOrderSerialId,
                                TransactionType = TransactionType.WAREHOUSE_TRANSFER_RECEIVE,
                                OriginBin = x.a_picking_serial.a_item_serial.a_bin.BinId,
                                OriginBinCode = x.a_picking_serial.a_item_serial.a_bin.Code,
                                OriginZone = x.a_picking_serial.a_item_serial.a_bin.ZoneId,
                                OriginWarehouse = x.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                                DestinationBin = receivingBin.BinId,
                                DestinationZone = receivingBin.ZoneId,
                                DestinationWarehouse = receivingBin.a_zone.WarehouseId,
                                Serial = x.a_picking_serial.a_item_serial.Serial
                            }).ToList();

                            // The bulk merge of the orders and their details writes the recomputed
                            // ReceivedQty and any new received flags.
                            conn.BulkMerge(deliveryOrders).AlsoBulkMerge(x => x.a_delivery_order_detail);

                            // Success is set before the background work starts. The caller
                            // therefore sees success whatever the transactions, summaries or
                            // integration do later.
                            jsonBatchResponse.Success = true;
                            jsonBatchResponse.Message = $"Serials received successfully";

                            // The task is not awaited, so it runs after the answer and its
                            // exceptions are not seen by this request. It reads only values
                            // captured above, not the user service.
                            _ = Task.Run(async () =>
                            {
                                if (transactions.Count > 0)
                                {
                                    // The transactions are recorded under the shared
                                    // TransactionId.
                                    Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                                }

                                if (summaries.Count > 0)
                                {
                                    Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, company.CompanyId);
                                }

                                // The integration parameters are checked in a fixed order, and
                                // only the first one enabled runs.
                                if (company.EnableIntegration)
                                {
                                    if (Core.Helpers.StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.Smart_B2B_Integration))
                                    {
                                        // Makes one receipt per request OrderId. Its poid is the
                                        // DeliveryRefNo of the reloaded delivery order with that
                                        // OrderId. Its items list, per ItemMasterId, the item
                                        // code, the user's warehouse code and the summed Qty.
                                        var result = receivingList.ItemSerialList.GroupBy(x => x.OrderId).Select(x => new ItemReceiptModel()
                                        {
                                            poid = deliveryOrders.FirstOrDefault(o => o.OrderId == x.Key).DeliveryRefNo,
                                            items = x.GroupBy(e => e.ItemMasterId).Select(e => new ItemDetailsModel()
                                            {
                                                item_id = e.FirstOrDefault().ItemMasterCode,
                                                location = warehouse.Code,
                                                qty = e.Sum(s => s.Qty)
                                            }).ToList()
                                        }).ToList();

                                        if (result.Count != 0)
                                        {
                                            foreach (var item in result)
                                            {
                                                // Receipts are posted one after another. Each result
                                                // is logged as success or error, and an unsuccessful
                                                // response does not stop the remaining posts.
                                                var responseModel = await IntegrationHelper.PostDataAsync(new IntegrationModel()
                                                {
                                                    CompId = company.CompanyId,
                                                    UserId = userId,
                                                    ItemReceiptModel = item
                                                });

                                                if (responseModel.Success)
                                                {
                                                    LoggerV1.Log(company.CompanyId, "API Integration", $"Success: [{responseModel.Message}], Receipt: [{responseModel.Receipt_Id}]");
                                                }
                                                else
                                                {
                                                    LoggerV1.Log(company.CompanyId, "API Integration", $"Error: [{responseModel.Message}], Receipt: [{responseModel.Receipt_Id}]");
                                                }
                                            }
                                        }
                                    }
                                    else if (Core.Helpers.StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.Smart_B2B_Integration_v2))
                                    {
                                        // Makes one call per request line, passing its
                                        // ItemSerialId cast to int.
                                        foreach (var item in receivingList.ItemSerialList)
                                        {
                                            await Cyrivel.Core.V1.Logics.Integration.OCEAN.SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)item.ItemSerialId, LoggerV1);
                                        }
                                    }
                                    else if (Core.Helpers.StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.Smart_Ocean_Integration_v3))
                                    {
                                        // Here the call is made once per reloaded delivery order,
                                        // passing DeliveryOrderId with IsTransferReceiving set.
                                        foreach (var item in deliveryOrders)
                                        {
                                            await Cyrivel.Core.V1.Logics.Integration.OCEAN.SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)item.DeliveryOrderId, LoggerV1, IsTransferReceiving: true);
                                        }
                                    }
                                    else if (Core.Helpers.StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.EnableGuardianIntegration))
                                    {
                                        foreach (var item in receivingList.ItemSerialList)
                                        {
                                            // Makes one Guardian call per request line, passing
                                            // the ItemSerialId without a cast.
                                            await GuardianIntegrationHelper.PostStockAdjustRFIDSimple(userId, userName, company.CompanyId, true, item.ItemSerialId, LoggerV1);
                                        }
                                    }
                                }
                            });
                        }
                        else
                        {
                            // No write happened on this path.
                            jsonBatchResponse.Success = false;
                            jsonBatchResponse.Message = $"Delivery serials not found!";
                        }
                    }
                    else
                    {
                        jsonBatchResponse.Success = false;
                        jsonBatchResponse.Message = $"Receiving bin not found!";
                    }
                }
            }
            else
            {
                jsonBatchResponse.Success = false;
                jsonBatchResponse.Message = $"Not authenticated!";
            }

            // Runs on every path, while the background task may still be running. logDescription
            // holds only the lines added on this request's thread and loop.
            LoggerV2.Log("Transfer Receiving", logDescription);

            return new JsonResult(jsonBatchResponse);
        }
        #endregion
    }
}
