/*
 * Marks a batch of item serials as received in one warehouse and rolls the result up to their
 * receiving orders. After an access check and a check that the warehouse belongs to the caller's
 * company, one joined Dapper query loads the matching serials with their receiving links, bin,
 * zone and item master. Each serial, and its first open receiving serial, is then flagged as
 * received in memory, and the changes are bulk-written. The affected orders are reloaded to
 * recompute received quantities and completion, and the inventory transactions and bin summaries
 * are handed to InventoryHelper. Messages gathered along the way are written through log2 just
 * before the final return.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using IDbConnection = System.Data.IDbConnection;
using IDbTransaction = System.Data.IDbTransaction;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {

        /// <summary>
        /// Marks the listed serials as received and updates their receiving orders
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingOrder_Dapper(JsonItemSerialList receivingList)
        {
            // The single response object that every branch fills in; the early exits return it as
            // soon as Success and Message are set.
            JsonBatchResponse jsonResponse = new JsonBatchResponse();
            Cyrivel.Core.Helpers.LogHelper log = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = nameof(ReceivingController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };
            // This logger carries the company id, and its Log call at the end of the method writes
            // the collected messages.
            Cyrivel.Core.V2.Helpers.LogHelper log2 = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = nameof(ReceivingController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder",
                CompId = _userService.GetUserCompanyId()
            };

            // Gathers one line per received serial and per completed order; the whole list is
            // passed to log2.Log at the end.
            var logList = new List<string>();
            // Access requires Create rights on the Inbound controller type for this user, company
            // and client IP. Without them nothing is read or written, and the response says "Not
            // authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Inbound.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var context = new CyrivelDataEntities())
                {
                    // The connection behind a fresh entities context; Dapper's Query and
                    // Z.Dapper.Plus's BulkUpdate are extension methods that run on it.
                    using (var conn = new CyrivelDataEntities().Database.Connection)
                    {
                        var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        // A null result ends the request before any serial is read.
                        var writeWarehouse = StandardHelper.GetWarehouse(receivingList.Warehouse);

                        if (writeWarehouse == null)
                        {
                            jsonResponse.Success = false;
                            jsonResponse.Message = $"Warehouse: {receivingList.Warehouse.Code} not found";
                            if (enableDebugMode)
                                return new JsonResult(jsonResponse);
                            else
                                return new JsonResult(jsonResponse);
                        }
                        // The owning company is reached through warehouse, entity and entity
                        // group. A warehouse from another company gets the same "not found"
                        // message as a missing one.
                        var compId = writeWarehouse.a_entity.a_entity_group.CompanyId;
                        if (compId != _userService.GetUserCompanyId())
                        {
                            jsonResponse.Success = false;
                            jsonResponse.Message = $"Warehouse: {receivingList.Warehouse.Code} not found";
                            return new JsonResult(jsonResponse);
                        }

                        var enableDebug = _userService.GetUserCompany().EnableDebugMode;
                        var serials = receivingList.ItemSerialList;

                        // Dapper multi-mapping splits each row at the splitOn key columns into
                        // seven objects, and their order must match the type list. A serial
                        // matches by Serial or EncodedEPC within the warehouse's zones. Every row
                        // builds a new a_item_serial, so a serial linked to two receiving serials
                        // comes back as two objects.
                        var serialInDB = conn.Query<a_item_serial, a_receiving_serial, a_receiving_detail, a_receiving, a_bin, a_zone, a_item_master, a_item_serial>
                            ("select * from a_item_serial a inner join a_receiving_serial b on a.ItemSerialId = b.ItemSerialId " +
                            "inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId " +
                            "inner join a_receiving d on d.ReceivingId = c.ReceivingId " +
                            "inner join a_bin e on e.BinId = a.BinId " +
                            "inner join a_zone f on f.ZoneId = e.ZoneId " +
                            "inner join a_item_master g on g.ItemMasterId = a.ItemMasterId " +
                            "where f.WarehouseId = @WarehouseId AND (Serial in @Serial OR EncodedEPC in @EPC)",
                            (serial, rcv_serial, rcv_detail, rcv, bin, zone, itemmaster) =>
                            {
                                // Each row's serial object is new, so this list holds only the
                                // receiving serial from this row.
                                serial.a_receiving_serial = serial.a_receiving_serial ?? new List<a_receiving_serial>();
                                serial.a_receiving_serial.Add(rcv_serial);
                                rcv_serial.a_receiving_detail = rcv_detail;
                                rcv_detail.a_receiving = rcv;
                                serial.a_bin = bin;
                                bin.a_zone = zone;
                                serial.a_item_master = itemmaster;
                                return serial;
                            },
                            new
                            {
                                WarehouseId = writeWarehouse.WarehouseId,
                                Serial = receivingList.ItemSerialList.Select(s => s.SerialNo),
                                EPC = receivingList.ItemSerialList.Select(s => s.EpcNo)
                            },
                            splitOn: "ReceivingSerialId, ReceivingDetailId, ReceivingId, BinId, ZoneId, ItemMasterId").ToList();

                        // Collapses the per-row copies to one object per ItemSerialId and collects
                        // each row's single receiving serial into it. For example, serial 7 on two
                        // receiving rows becomes one object with two a_receiving_serial entries.
                        var groupedSerials = serialInDB.GroupBy(x => x.ItemSerialId)
                                    .Select(g =>
                                    {
                                        var v = g.First();
                                        v.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).ToList();
                                        return v;
                                    }).ToList();

                        if (serials != null)
                        {
                            // When IsPairing is true, nothing is written, but the response still
                            // reports success.
                            if (!receivingList.IsPairing)
                            {
                                //process data to database

                                var transId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                List<a_item_serial> writeSerial = new List<a_item_serial>();
                                List<TransactionModel> transactionList = new List<TransactionModel>();
                                List<SummaryModel> summary = new List<SummaryModel>();
                                List<long> affectedOrder = new List<long>();

                                foreach (var serial in serials)
                                {
                                    var itemSerial = groupedSerials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive);
                                    if (itemSerial != null)
                                    {
                                        // Takes the first active receiving serial that is neither
                                        // received nor a discrepancy. If there is none, the item
                                        // serial is still marked received, but no order or
                                        // transaction is recorded for it.
                                        var receivingSerial = itemSerial.a_receiving_serial.FirstOrDefault(x => !x.IsReceived && !x.IsDiscrepancy && x.IsActive);
                                        if (receivingSerial != null)
                                        {
                                            receivingSerial.IsReceived = true;
                                            receivingSerial.ReceivedBy = _userService.GetUserId();
                                            receivingSerial.ReceivedDate = System.DateTime.Now;

                                            // Records the order id so its header can be recomputed
                                            // after the bulk update.
                                            affectedOrder.Add(receivingSerial.a_receiving_detail.ReceivingId);
                                            logList.Add($"Serial Received [Serial: {itemSerial.Serial}" +
                                                $"; Qty: {itemSerial.Qty}" +
                                                $"; SKU: {itemSerial.a_item_master.Code}" +
                                                $"; Receiving Order: {receivingSerial.a_receiving_detail.a_receiving.ReceivingRefNo}]");
                                        }

                                        itemSerial.IsReceived = true;
                                        itemSerial.ReceivedBy = _userService.GetUserId();
                                        itemSerial.ReceivedDate = System.DateTime.Now;

                                        if (receivingSerial != null)
                                        {
                                            // The quantity comes from the receiving serial, not
                                            // the item serial. The origin fields come from the
                                            // serial's current bin and zone.
                                            TransactionModel t = new TransactionModel()
                                            {
                                                ItemSerialId = itemSerial.ItemSerialId,
                                                TransactionId = receivingSerial.ReceivingSerialId,
                                                Qty = receivingSerial.Qty,
                                                ItemMasterId = itemSerial.ItemMasterId,
                                                WarehouseId = writeWarehouse.WarehouseId,
                                                OriginBin = itemSerial.a_bin.BinId,
                                                OriginZone = itemSerial.a_bin.a_zone.ZoneId,
                                                OriginWarehouse = itemSerial.a_bin.a_zone.WarehouseId,
                                                TransactionType = TransactionType.Receive
                                            };

                                            transactionList.Add(t);
                                        }
                                        writeSerial.Add(itemSerial);
                                    }
                                    else
                                    {
                                        // This return comes before any bulk write, so one
                                        // unmatched serial leaves the database untouched for the
                                        // whole batch.
                                        jsonResponse.Success = false;
                                        jsonResponse.Message = $"Serial: {serial.SerialNo} not found";
                                        if (enableDebug)
                                            return new JsonResult(jsonResponse);
                                        else
                                            return new JsonResult(jsonResponse);
                                    }
                                }

                                // Sums Qty over every loaded serial, grouped by bin and item
                                // master. For example, three serials of item 9 in bin 4 with Qty
                                // 2, 3 and 5 give one entry with TotalQty 10.
                                summary = groupedSerials.GroupBy(x => new { x.BinId, x.ItemMasterId })
                                        .Select(s => new SummaryModel()
                                        {
                                            Bin = s.FirstOrDefault().a_bin,
                                            TotalQty = s.Sum(a => a.Qty),
                                            ItemMasterId = s.FirstOrDefault().ItemMasterId
                                        }).ToList();

                                // Updates the serials, then each serial's receiving-serial list,
                                // then each receiving serial's detail, all through the relations
                                // set up by the mapping.
                                conn.BulkUpdate(writeSerial)
                                    .ThenBulkUpdate(s => s.a_receiving_serial)
                                    .ThenBulkUpdate(s => s.a_receiving_detail);

                                // Distinct ids, so an order that receives several serials is
                                // reloaded and recomputed only once.
                                var ids = affectedOrder.Distinct().Select(s => s);
                                // Reloaded after the bulk update, so the received flags written
                                // above feed the quantity totals. As with the first query, every
                                // row yields a new header object.
                                var orderRows = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>("select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid " +
                                    "inner join a_receiving_serial c on b.receivingdetailid = c.receivingdetailid where a.ReceivingId in @ReceivingId",
                                    (rcv_header, rcv_detail, rcv_serial) =>
                                    {
                                        rcv_header.a_receiving_detail = rcv_header.a_receiving_detail ?? new List<a_receiving_detail>();
                                        rcv_header.a_receiving_detail.Add(rcv_detail);
                                        rcv_detail.a_receiving_serial = rcv_detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                        rcv_detail.a_receiving_serial.Add(rcv_serial);
                                        return rcv_header;
                                    }, new { ReceivingId = ids },
                                    splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                                // Regroups in two levels: headers by ReceivingId, then details by
                                // ReceivingDetailId with their serials. An order with 2 details
                                // and 3 serials each returns 6 rows and becomes 1 header, 2
                                // details and 3 serials per detail.
                                var orders = orderRows.GroupBy(x => x.ReceivingId)
                                            .Select(g =>
                                            {
                                                var v = g.First();
                                                v.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                                                        .GroupBy(x => x.ReceivingDetailId)
                                                                        .Select(g =>
                                                                        {
                                                                            var v = g.First();
                                                                            v.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).ToList();
                                                                            return v;
                                                                        }).ToList();
                                                return v;
                                            }).ToList();

                                foreach (var ord in orders)
                                {
                                    foreach (var orderDetail in ord.a_receiving_detail.ToList())
                                    {
                                        // Adds the quantities of the active, received serials
                                        // only. Received serials with Qty 4 and 6 and a pending
                                        // one with Qty 5 give ReceivedQty 10.
                                        orderDetail.ReceivedQty = orderDetail.a_receiving_serial.Where(x => x.IsActive && x.IsReceived).Sum(s => s.Qty);
                                    }
                                    // Complete only when every detail's Qty minus ReceivedQty is
                                    // zero or less. A detail with Qty 10 and ReceivedQty 10 counts
                                    // as done, and so does an over-received one.
                                    ord.IsReceived = ord.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0);
                                    if (ord.IsReceived)
                                    {
                                        ord.ReceivedBy = _userService.GetUserId();
                                        ord.ReceivedDate = System.DateTime.Now;

                                        logList.Add($"Order Received [Order No: {ord.ReceivingRefNo}]");
                                    }
                                }

                                // Writes the headers' received state and, through AlsoBulkUpdate,
                                // the recomputed ReceivedQty of their details.
                                conn.BulkUpdate(orders).AlsoBulkUpdate(x => x.a_receiving_detail);

                                // Runs only after the database rows are written, using the batch
                                // id and the list built in the loop.
                                InventoryHelper.UpdateSerialTransaction(transId, transactionList, _userService.GetUserId());
                                InventoryHelper.UpdateSummary2(summary, _userService.GetUserCompanyId());
                            }

                            // Also reached on the IsPairing path, where nothing was written.
                            jsonResponse.Success = true;
                            jsonResponse.Message = "Serials have done receiving";
                        }
                        else
                        {
                            jsonResponse.Success = false;
                            jsonResponse.Message = "No items found";
                        }
                    }
                }
            }
            else
            {
                jsonResponse.Success = false;
                jsonResponse.Message = "Not authenticated!";
                var enableDebug = _userService.GetUserCompany().EnableDebugMode;
            }

            // Writes the collected lines under "Normal Receiving". The early returns inside the
            // method leave before this call.
            log2.Log("Normal Receiving", logList);
            return new JsonResult(jsonResponse);
        }
    }
}
