/*
 * Handles receiving work for the LorveDex route: exporting closed orders and flagging them as
 * posted, recording serials as received, unpairing serials from an order, and looking up an item
 * master by code or barcode. Entity Framework 6 contexts are mixed with raw Dapper queries and
 * Z.Dapper.Plus bulk writes on the underlying database connection. When serials are received, they
 * are loaded by a multi-join query, updated in memory and bulk-written; the affected orders are
 * then reloaded to recompute quantities and close flags, and inventory, summary and integration
 * updates run on a background task. Outcomes are reported through Success and Message fields of a
 * JsonResult.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using JsonDataClass;
using JsonDataClass.LorveDex;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using System.Linq;
using Z.Dapper.Plus;
using System.Data.Entity;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Api.Controllers.V1.LorveDex
{
    [Route("api/v1/lorvedex/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Per-request user service supplying username, user id, company id and company record for
        /// access checks, scoping and audit fields.
        /// </summary>
        private readonly IUserService _userService;

        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Returns the closed, not yet posted order with the given reference number in the caller's
        /// company, and marks each returned order as posted in the same call. A second call for the
        /// same number therefore finds nothing, because the posted flag now excludes it.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Return receiving orders that yet to be synced")]
        [Route("ReceivingOrder")]
        [HttpGet]
        public async Task<JsonResult> ReceivingOrder(string orderNo)
        {
            JsonReceivingResponse resp = new();
            LogHelper Logger = new()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ReceivingOrder",
            };

            // Access is checked for the View action on the Receiving controller type, from the
            // caller's username, company and client IP.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new())
                {
                    // In debug mode the incoming reference number is logged before the query runs.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Receiving Order Query " + orderNo, null);
                    }
                    int companyId = _userService.GetUserCompanyId();
                    // Only orders that are active and closed but not yet posted qualify.
                    var receivingOrders = await db.a_receiving.Where(x => x.ReceivingRefNo == orderNo && x.a_company.CompanyId == companyId && x.IsActive && x.IsClosed && !x.IsPosted).ToListAsync();
                    if (receivingOrders != null)
                    {
                        var orders = new List<JsonReceivingResponseDetail>();
                        foreach (var receivingOrder in receivingOrders)
                        {
                            // The order date is the creation date rendered as eight digits, year
                            // then month then day, with no separators.
                            JsonReceivingResponseDetail ord = new JsonReceivingResponseDetail()
                            {
                                ReceivingRefNo = receivingOrder.ReceivingRefNo,
                                OrderDate = receivingOrder.CreatedDate.ToString("yyyyMMdd"),
                                Details = new List<JsonOrderDetail>()
                            };

                            // Only active lines with a positive Qty are exported, and Qty is the
                            // stored line quantity rather than the received quantity.
                            foreach (var orderDetail in receivingOrder.a_receiving_detail.Where(x => x.IsActive && x.Qty > 0))
                            {
                                JsonOrderDetail orderDetailx = new JsonOrderDetail()
                                {
                                    ItemCode = orderDetail.a_item_master.Code,
                                    LineNo = orderDetail.LineNo,
                                    Qty = orderDetail.Qty
                                };
                                ord.Details.Add(orderDetailx);
                            }
                            orders.Add(ord);
                            // The posted flag, local time and user id are set on the tracked
                            // entity; nothing is written until the single save after the loop, so
                            // all returned orders are flagged together.
                            receivingOrder.IsPosted = true;
                            receivingOrder.PostedDate = DateTime.Now;
                            receivingOrder.PostedBy = _userService.GetUserId();
                            db.Entry(receivingOrder).State = EntityState.Modified;
                        }
                        await db.SaveChangesAsync();
                        resp.responseDetail = orders;
                        resp.success = true;
                        resp.message = string.Format("{0} order(s) returned", orders.Count);
                        // The serialized response is logged on every successful call, not only in
                        // debug mode.
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Receiving Order Response " + JsonConvert.SerializeObject(resp), null);
                    }
                    else
                    {
                        resp.success = false;
                        resp.message = "No order found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.message + "]", null);
                        }
                    }
                }
            }
            else
            {
                resp.success = false;
                resp.message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.message + "]", null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Handles the route UpdateReceivingOrder. It resolves the warehouse, loads the requested
        /// serials by serial number or EPC, marks each one and its first open receiving link as
        /// received, and bulk-writes them. It then reloads the affected orders, recomputes each
        /// line's ReceivedQty from its received serials and, depending on a system parameter,
        /// closes fully received orders. Inventory transactions, bin summaries and integration
        /// pushes run afterwards on a background task. An unknown serial aborts the whole batch
        /// before anything is written.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingOrder_Dapper(JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper LoggerV1 = new()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };
            // Two loggers are used: LoggerV1 writes single messages, while this one takes the
            // systemLogs list and writes it once at the end of the method. The early returns for a
            // missing warehouse or an unknown serial leave before that write.
            var Logger = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder",
                CompId = _userService.GetUserCompanyId()
            };
            List<string> systemLogs = new List<string>();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new())
                {
                    // A second context supplies the connection used by every Dapper query and bulk
                    // write below; the using block disposes it when the method leaves.
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            LoggerV1.Log(_userService.GetUserCompanyId(), "Normal Receiving", "Incoming Receiving: " + JsonConvert.SerializeObject(receivingList));
                        }
                        // The company is reached through the warehouse's entity and entity group,
                        // not from the user service.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                            return new JsonResult(resp);
                        }
                        a_company company = wareHouse.a_entity.a_entity_group.a_company;
                        int userId = _userService.GetUserId();
                        string userName = _userService.GetUsername();

                        var serialList = receivingList.ItemSerialList;

                        var dtl = conn;
                        // One query joins each serial to its receiving link, receiving line,
                        // receiving header, bin, zone and item master. Rows are limited to serials
                        // whose bin lies in a zone of the resolved warehouse and whose Serial or
                        // EncodedEPC is in the requested lists; Dapper expands each list parameter
                        // into a set of values for the IN clause.
                        var serialSQL = "select * from a_item_serial a inner join a_receiving_serial b on a.ItemSerialId = b.ItemSerialId inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId inner join a_receiving d on d.ReceivingId = c.ReceivingId inner join a_bin e on e.BinId = a.BinId inner join a_zone f on f.ZoneId = e.ZoneId inner join a_item_master g on g.ItemMasterId = a.ItemMasterId where f.WarehouseId = @WarehouseId AND (Serial in @Serial OR EncodedEPC in @EPC)";
                        // Builds the object graph for one row: the serial gets a list holding that
                        // row's receiving link, and the link, line, header, bin, zone and item
                        // master are wired to each other. Each row yields a fresh serial object,
                        // so a serial linked to several receiving lines arrives as several
                        // objects.
                        var serialMap = new Func<a_item_serial, a_receiving_serial, a_receiving_detail, a_receiving, a_bin, a_zone, a_item_master, a_item_serial>((serial, rcv_serial, rcv_detail, rcv, bin, zone, itemmaster) => {
                            serial.a_receiving_serial = serial.a_receiving_serial ?? new List<a_receiving_serial>();
                            serial.a_receiving_serial.Add(rcv_serial);
                            rcv_serial.a_receiving_detail = rcv_detail;
                            rcv_detail.a_receiving = rcv;
                            serial.a_bin = bin;
                            bin.a_zone = zone;
                            serial.a_item_master = itemmaster;
                            return serial;
                        });

                        // splitOn names the first column of each joined table after the first, in
                        // join order, and must match the order of the map's parameters and of the
                        // SELECT * columns.
                        var serials = dtl.Query(serialSQL, serialMap, new { WarehouseId = wareHouse.WarehouseId, Serial = receivingList.ItemSerialList.Select(s => s.SerialNo), EPC = receivingList.ItemSerialList.Select(s => s.EpcNo) }, splitOn: "ReceivingSerialId, ReceivingDetailId, ReceivingId, BinId, ZoneId, ItemMasterId");

                        // Collapses the duplicate rows per ItemSerialId: the first object is kept
                        // and its receiving link list is rebuilt from the single link each row
                        // carries. A serial linked to two receiving lines comes back as two rows
                        // and leaves here as one serial with two links.
                        List<a_item_serial> serialsx = serials.GroupBy(x => x.ItemSerialId).Select(g => {
                            var groupedItemSerial = g.First();
                            groupedItemSerial.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).ToList();
                            return groupedItemSerial;
                        }).ToList();

                        if (serialList != null)
                        {
                            // When IsPairing is set this block is skipped, and the response below
                            // still reports success.
                            if (!receivingList.IsPairing)
                            {
                                // One id, built from the local time down to milliseconds, is
                                // shared by every transaction produced in this request.
                                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                List<a_item_serial> receivedSerials = new List<a_item_serial>();

                                List<TransactionModel> transactions = new List<TransactionModel>();
                                List<SummaryModel> summaries = new List<SummaryModel>();

                                List<long> rcvIds = new List<long>();

                                foreach (var serial in serialList)
                                {
                                    // A request entry matches by serial number, or by EPC when one
                                    // is sent, and only active serials not yet received qualify.
                                    // Because the matched serial is marked received in memory
                                    // below, the same serial listed twice fails its second lookup
                                    // and ends the batch with "not found".
                                    var thisSerial = serialsx.FirstOrDefault(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && (!x.IsReceived && x.IsActive)));
                                    if (thisSerial != null)
                                    {
                                        // The first active receiving link that is neither received
                                        // nor marked as a discrepancy is consumed; the line's
                                        // ReceivedQty is raised by that link's Qty, and the order
                                        // id is kept for the reload below.
                                        a_receiving_serial receivingSerial = thisSerial.a_receiving_serial.FirstOrDefault(x => !x.IsReceived && !x.IsDiscrepancy && x.IsActive);
                                        if (receivingSerial != null)
                                        {
                                            receivingSerial.IsReceived = true;
                                            receivingSerial.ReceivedBy = _userService.GetUserId();
                                            receivingSerial.ReceivedDate = DateTime.Now;
                                            receivingSerial.a_receiving_detail.ReceivedQty += receivingSerial.Qty;
                                            rcvIds.Add(receivingSerial.a_receiving_detail.ReceivingId);
                                            systemLogs.Add("Serial Received [Serial: " + thisSerial.Serial + "; Qty: " + thisSerial.Qty + "; SKU: " + thisSerial.a_item_master.Code + "; Receiving Order: " + receivingSerial.a_receiving_detail.a_receiving.ReceivingRefNo + "]");
                                        }

                                        // The item serial is marked received even when no open
                                        // receiving link was found; in that case no inventory
                                        // transaction is created for it.
                                        thisSerial.IsReceived = true;
                                        thisSerial.ReceivedBy = _userService.GetUserId();
                                        thisSerial.ReceivedDate = DateTime.Now;

                                        if (receivingSerial != null)
                                        {
                                            // Origin and destination bin, zone and warehouse are
                                            // the same, so the transaction records a receipt at
                                            // the serial's current bin without moving it;
                                            // TransactionId here is the receiving link id.
                                            TransactionModel transaction = new TransactionModel()
                                            {
                                                ItemSerialId = thisSerial.ItemSerialId,
                                                TransactionId = receivingSerial.ReceivingSerialId,
                                                Qty = receivingSerial.Qty,
                                                ItemMasterId = thisSerial.ItemMasterId,
                                                WarehouseId = wareHouse.WarehouseId,
                                                OriginBin = thisSerial.a_bin.BinId,
                                                DestinationBin = thisSerial.a_bin.BinId,
                                                OriginZone = thisSerial.a_bin.a_zone.ZoneId,
                                                DestinationZone = thisSerial.a_bin.a_zone.ZoneId,
                                                OriginWarehouse = thisSerial.a_bin.a_zone.WarehouseId,
                                                DestinationWarehouse = thisSerial.a_bin.a_zone.WarehouseId,
                                                TransactionType = TransactionType.ReceivingSerial,
                                                Remark = receivingSerial.a_receiving_detail.a_receiving.ReceivingRefNo
                                            };
                                            transactions.Add(transaction);
                                        }

                                        receivedSerials.Add(thisSerial);
                                    }
                                    else
                                    {
                                        // Nothing has been written yet, because the bulk updates
                                        // come after the loop, so an unknown serial leaves the
                                        // database unchanged.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        return new JsonResult(resp);
                                    }
                                }

                                // Totals come from every serial the query returned, not only from
                                // those received in this request, grouped by bin and item master;
                                // two serials of Qty 1 and 3 in the same bin and item give
                                // TotalQty 4.
                                summaries = serialsx.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                                {
                                    Bin = s.FirstOrDefault().a_bin,
                                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                    TotalQty = s.Sum(a => a.Qty)
                                }).ToList();

                                // Bulk-writes the received serials, then their receiving links,
                                // then those links' lines, on the shared connection without an
                                // explicit transaction.
                                dtl.BulkUpdate(receivedSerials).ThenBulkUpdate(s => s.a_receiving_serial).ThenBulkUpdate(s => s.a_receiving_detail);

                                List<a_receiving> groupedRcv = new List<a_receiving>();
                                // Reloads the touched orders with all their lines and serial links
                                // after the bulk write, so the sums below see the newly received
                                // serials; the left join keeps lines that have no serials.
                                var receivingSQL = "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on b.receivingdetailid = c.receivingdetailid where a.ReceivingId in @ReceivingId";
                                // For a line without serials the serial part of the row is null,
                                // so the line keeps an empty list.
                                var receivingMap = new Func<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>((rcv_header, rcv_detail, rcv_serial) => {
                                    rcv_header.a_receiving_detail = rcv_header.a_receiving_detail ?? new List<a_receiving_detail>();
                                    rcv_header.a_receiving_detail.Add(rcv_detail);
                                    rcv_detail.a_receiving_serial = rcv_detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                    if (rcv_serial != null)
                                    {
                                        rcv_detail.a_receiving_serial.Add(rcv_serial);
                                    }
                                    return rcv_header;
                                });

                                var rcvOrders = dtl.Query(receivingSQL, receivingMap, new { ReceivingId = rcvIds.Distinct().Select(s => s) }, splitOn: "ReceivingDetailId, ReceivingSerialId");

                                // Groups rows back into one header per ReceivingId and one line
                                // per ReceivingDetailId; a line's serial list is rebuilt from its
                                // rows only when its first row carried a serial, so lines without
                                // serials keep an empty list.
                                groupedRcv = rcvOrders.GroupBy(p => p.ReceivingId).Select(g =>
                                {
                                    var groupedReceiving = g.First();
                                    groupedReceiving.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v =>
                                    {
                                        var grpRcv = v.First();
                                        if (grpRcv.a_receiving_serial.Count > 0)
                                        {
                                            grpRcv.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                        }
                                        return grpRcv;
                                    }).ToList();
                                    return groupedReceiving;
                                }).ToList();

                                // With EnableCloseRcvToRecvdQty set, only each line's ReceivedQty
                                // is recomputed and the order flags are left as they are;
                                // otherwise fully received orders are also marked received and
                                // closed.
                                if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.EnableCloseRcvToRecvdQty))
                                {
                                    foreach (var rcv in groupedRcv)
                                    {
                                        foreach (var rcvdetail in rcv.a_receiving_detail.ToList())
                                        {
                                            // ReceivedQty becomes the sum of Qty over active,
                                            // received serial links, replacing the running total
                                            // raised earlier; links of Qty 2 and 3 received and
                                            // one of Qty 5 not received give 5.
                                            rcvdetail.ReceivedQty = rcvdetail.a_receiving_serial.Where(x => x.IsActive && x.IsReceived).Sum(s => s.Qty);
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var rcv in groupedRcv)
                                    {
                                        foreach (var rcvdetail in rcv.a_receiving_detail.ToList())
                                        {
                                            rcvdetail.ReceivedQty = rcvdetail.a_receiving_serial.Where(x => x.IsActive && x.IsReceived).Sum(s => s.Qty);
                                        }
                                        // An order counts as received only when every line loaded
                                        // for it, active or not, has Qty minus ReceivedQty at or
                                        // below zero; lines at 10/10 and 4/3 leave it open. A
                                        // received order is closed at the same time with the same
                                        // user and local time.
                                        rcv.IsReceived = rcv.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0);
                                        if (rcv.IsReceived)
                                        {
                                            rcv.IsClosed = true;
                                            rcv.ClosedDate = DateTime.Now;
                                            rcv.ClosedBy = _userService.GetUserId();
                                            rcv.ReceivedBy = _userService.GetUserId();
                                            rcv.ReceivedDate = DateTime.Now;
                                            systemLogs.Add("Order Received [Order No: " + rcv.ReceivingRefNo + "]");
                                        }
                                    }
                                }

                                // Bulk-writes the headers and their lines, carrying the recomputed
                                // quantities and any new close flags.
                                dtl.BulkUpdate(groupedRcv).AlsoBulkUpdate(k => k.a_receiving_detail);

                                // Started without being awaited, so the response is returned
                                // before these updates finish and an exception inside them does
                                // not reach the caller. The closure uses the lists, company,
                                // warehouse and LoggerV1 captured from this request.
                                _ = Task.Run(async () =>
                                {
                                    #region "Update Item Trans

                                    if (transactions.Count > 0)
                                    {
                                        InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                                    }

                                    #endregion

                                    #region "Update Summary"

                                    if (summaries.Count > 0)
                                    {
                                        // All grouped totals are passed for the company in one
                                        // call.
                                        InventoryHelper.UpdateSummary2(summaries, company.CompanyId);
                                    }

                                    #endregion

                                    #region "Update Integration"

                                    // Integration runs only when the company has it enabled; the
                                    // PushOcean parameter is checked first, and PushOceanPharos
                                    // only when PushOcean is off.
                                    if (company.EnableIntegration)
                                    {
                                        if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.PushOcean))
                                        {
                                            // One receipt is built per OrderId in the request,
                                            // named by the reference number of the reloaded order
                                            // with that id; its items are grouped by ItemMasterId,
                                            // with the request's item code, the warehouse code as
                                            // location and the sum of the request's quantities.
                                            var receipts = receivingList.ItemSerialList.GroupBy(x => x.OrderId).Select(y => new ItemReceiptModel()
                                            {
                                                poid = groupedRcv.FirstOrDefault(o => o.ReceivingId == y.Key).ReceivingRefNo,
                                                items = y.GroupBy(a => a.ItemMasterId).Select(e => new ItemDetailsModel()
                                                {
                                                    item_id = e.FirstOrDefault().ItemMasterCode,
                                                    location = wareHouse.Code,
                                                    qty = e.Sum(s => s.Qty)
                                                }).ToList()
                                            }).ToList();

                                            if (receipts.Count > 0)
                                            {
                                                foreach (var receipt in receipts)
                                                {
                                                    // Each receipt is posted separately and its outcome,
                                                    // message and receipt id are written to the log, so
                                                    // one failed receipt does not stop the others.
                                                    var resp = await IntegrationHelper.PostDataAsync(new IntegrationModel()
                                                    {
                                                        CompId = company.CompanyId,
                                                        UserId = userId,
                                                        ItemReceiptModel = receipt
                                                    });

                                                    if (resp.Success)
                                                    {
                                                        LoggerV1.Log(company.CompanyId, "API Integration", "Success: [" + resp.Message + "], Receipt: [" + resp.Receipt_Id + "]");
                                                    }
                                                    else
                                                    {
                                                        LoggerV1.Log(company.CompanyId, "API Integration", "Error: [" + resp.Message + "], Receipt: [" + resp.Receipt_Id + "]");
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.PushOceanPharos))
                                            {
                                                foreach (var order in groupedRcv)
                                                {
                                                    // Called once per reloaded order, with the order id
                                                    // cast to int and fixed flags whose meaning is
                                                    // defined by that method.
                                                    await Cyrivel.Core.V1.Logics.Integration.OCEAN.SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)order.ReceivingId, LoggerV1, false, false, false, true, false, false, false, false);
                                                }
                                            }
                                        }
                                    }

                                    #endregion
                                });
                            }
                            // Reported for both the pairing and the receiving path once the loop
                            // has finished without an unknown serial.
                            resp.Success = true;
                            resp.Message = "Serials have done receiving";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            // The collected log lines are written here on every path that reaches the end,
            // including the not-authenticated one, where the list is empty.
            Logger.Log("Normal Receiving", systemLogs);
            return new JsonResult(resp);
        }

        /// <summary>
        /// Removes selected serials from a receiving order. Received serials with no item
        /// transaction detail pointing at their receiving link get ReceiveCancellation
        /// transactions, written inside a database transaction; serials not yet received are
        /// deactivated and their line's Qty and GeneratedQty reduced. The generated flags are
        /// cleared once no line has generated quantity left, an order transaction is recorded, and
        /// audit rows are bulk-inserted in debug mode. An exception inside the main block is
        /// reported as Success false with its message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Unpair serials in a receiving order")]
        [Route("UnpairSerialsInReceivingOrder")]
        [HttpPost]
        public async Task<JsonResult> UnpairSerialsInReceivingOrder(JsonUnpairReceiving serialList)
        {
            JsonUnpairReceiving resp = new JsonUnpairReceiving();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UnpairSerialsInReceivingOrder"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    int compId = _userService.GetUserCompanyId();
                    int userId = _userService.GetUserId();
                    // Debug mode is read from the caller's company row through this context rather
                    // than from the user service.
                    bool comDebugMode = db.a_company.FirstOrDefault(s => s.CompanyId == compId).EnableDebugMode;

                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    a_receiving receiving = await db.a_receiving.FindAsync(serialList.ReceivingId);
                    int counter = 0;

                    // A missing order, one without a company, and one belonging to another company
                    // all produce the same "Document not found." answer.
                    if (receiving == null || receiving.a_company == null || receiving.a_company.CompanyId != compId)
                    {
                        resp.Success = false;
                        resp.Message = "Document not found.";
                        return new JsonResult(resp);
                    }
                    if (receiving.IsCancelled)
                    {
                        resp.Success = false;
                        resp.Message = "Document has already been cancelled.";
                        return new JsonResult(resp);
                    }

                    try
                    {
                        #region "Cancel Trans"
                        List<long> itemserials = new List<long>();
                        // Only active, received links of this order are candidates for
                        // cancellation, and of these only the ones whose ItemSerialId is in
                        // CancelItems are kept.
                        List<a_receiving_serial> receivedSerials = db.a_receiving_serial.Where(x => x.a_receiving_detail.a_receiving.ReceivingId == serialList.ReceivingId && x.IsActive && x.IsReceived).ToList();
                        foreach (var serial in receivedSerials)
                        {
                            if (serialList.CancelItems.Any(x => x.ItemSerialId == serial.ItemSerialId))
                            {
                                var ss = serial.a_item_serial;
                                itemserials.Add(ss.ItemSerialId);
                            }
                        }

                        List<TransactionModel> cancelSerialTransactions = new List<TransactionModel>();
                        foreach (var rcvDetail in receiving.a_receiving_detail.Where(x => x.IsActive))
                        {
                            foreach (var thisSerial in rcvDetail.a_receiving_serial.Where(x => x.IsActive))
                            {
                                if (itemserials.Contains(thisSerial.ItemSerialId))
                                {
                                    // check if serial has been consumed
                                    var isConsumed = db.a_item_tran_detail.Any(x => x.ReceivingSerialId == thisSerial.ReceivingSerialId);
                                    // A link referenced by any item transaction detail row is
                                    // skipped without an error, so it gets no cancellation.
                                    if (!isConsumed)
                                    {
                                        // Cancellation
                                        var itemserial = thisSerial.a_item_serial;
                                        // The cancellation stays in the serial's current bin, zone
                                        // and warehouse for both origin and destination, and is
                                        // flagged as a non-inventory receiving-serial transaction.
                                        var thisTran = new TransactionModel()
                                        {
                                            ItemSerialId = itemserial.ItemSerialId,
                                            ItemMasterId = itemserial.ItemMasterId,
                                            TransactionId = thisSerial.ReceivingSerialId,
                                            Qty = thisSerial.Qty,
                                            IsInventoryTransaction = false,
                                            TransactionType = TransactionType.ReceiveCancellation,
                                            WarehouseId = receiving.WarehouseId,
                                            OriginBin = itemserial.BinId,
                                            DestinationBin = itemserial.BinId,
                                            OriginZone = itemserial.a_bin.ZoneId,
                                            DestinationZone = itemserial.a_bin.ZoneId,
                                            OriginWarehouse = itemserial.a_bin.a_zone.WarehouseId,
                                            DestinationWarehouse = itemserial.a_bin.a_zone.WarehouseId,
                                            IsReceivingSerial = true,
                                            Remark = thisSerial.a_receiving_detail.a_receiving.ReceivingRefNo
                                        };
                                        cancelSerialTransactions.Add(thisTran);
                                    }
                                }
                            }
                        }

                        if (cancelSerialTransactions.Any())
                        {
                            // The context's own connection is opened here so the helper's writes
                            // and the bulk insert share one database transaction; on any exception
                            // the transaction is rolled back and the exception is rethrown to the
                            // outer catch.
                            DbConnection conn = db.Database.Connection;
                            {
                                conn.Open();
                                // Begin Transaction
                                using (var transaction = conn.BeginTransaction())
                                {
                                    try
                                    {
                                        var context = new DapperPlusContext(conn, transaction);
                                        // The helper builds the item transaction records to
                                        // insert; a null result is treated as failure and rolls
                                        // everything back.
                                        var it = await InventoryHelper.UpdateSerialTransactionWithConnAsync2(DateTime.Now.ToString("yyyyMMddHHmmssfff"), cancelSerialTransactions, userId, _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), compId, TransactionType.ReceiveCancellation, context, conn);
                                        if (it == null)
                                        {
                                            throw new Exception("Failed to update item trans!");
                                        }
                                        // Inserts the transaction headers together with their
                                        // detail rows whose ItemSerialId is positive, then
                                        // commits.
                                        context.BulkInsert(it).AlsoBulkInsert(s => s.a_item_tran_detail.Where(x => x.ItemSerialId > 0));
                                        // Commit all work here
                                        transaction.Commit();
                                    }
                                    catch (Exception)
                                    {
                                        // Do rollback
                                        transaction.Rollback();
                                        throw;
                                    }
                                }
                                conn.Close();
                            }
                        }
                        #endregion

                        #region "Logs"
                        // Audit rows are gathered in memory during the method and inserted
                        // together near the end.
                        List<a_system_log> dapperSystemLog = new List<a_system_log>();
                        if (comDebugMode)
                        {
                            a_system_log log = new a_system_log();
                            log.CompanyId = compId;
                            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
                            log.Controller = Logger.Controller;
                            log.Action = Logger.Action;
                            log.Operation = Resources.Localization.ReceivingOrder + " Unpair Details";
                            // The unpaired-by field shows the numeric user id, and the order's
                            // company name and warehouse code come from its navigation properties.
                            log.Description = String.Format("{0} -> [{1} :{2}, {3} : {4}, {5} : {6}, {7} : {8}, Unpaired By : {9}, Unpaired Date : {10}] unpaired.",
                                Resources.Localization.ReceivingOrder, Resources.Localization.a_receiving_ReceivingRefNo, receiving.ReceivingRefNo, Resources.Localization.a_company_Name, receiving.a_company.Name, Resources.Localization.a_warehouse_Code, receiving.a_warehouse.Code,
                                Resources.Localization.a_receiving_DocType, receiving.DocType, userId, DateTime.Now);
                            log.TransactedBy = _userService.GetUsername();
                            log.TransactedDate = DateTime.Now;
                            dapperSystemLog.Add(log);
                        }
                        #endregion

                        // Deactivation covers only links that are not yet received; received
                        // serials handled above get a cancellation transaction but stay active.
                        // For each matching active item serial, the link and serial are
                        // deactivated and the serial's Qty is taken off the line: a line with Qty
                        // 10 and GeneratedQty 10 that loses two serials of Qty 1 ends at 8 and 8.
                        foreach (var item in receiving.a_receiving_detail.ToList())
                        {
                            var receivingSerials = item.a_receiving_serial.Where(s => !s.IsReceived).ToList();
                            foreach (var receivingSerial in receivingSerials.ToList())
                            {
                                var serials = db.a_item_serial.Where(s => s.ItemSerialId == receivingSerial.ItemSerialId && s.IsActive).ToList();
                                foreach (var ItemSerial in serials.ToList())
                                {
                                    if (serialList.CancelItems.Any(x => x.ItemSerialId == ItemSerial.ItemSerialId))
                                    {
                                        receivingSerial.IsActive = false;
                                        receivingSerial.DeactivatedBy = userId;
                                        receivingSerial.DeactivatedDate = DateTime.Now;
                                        db.Entry(receivingSerial).State = EntityState.Modified;

                                        ItemSerial.IsActive = false;
                                        db.Entry(ItemSerial).State = EntityState.Modified;

                                        item.Qty -= ItemSerial.Qty;
                                        item.GeneratedQty -= ItemSerial.Qty;
                                        db.Entry(item).State = EntityState.Modified;

                                        if (comDebugMode)
                                        {
                                            Logger.Log(compId, "Serial Deactivated", "Serial [" + ItemSerial.Serial + "] deactivated from receiving order [" + receiving.ReceivingRefNo + "]");
                                        }

                                        // Counts deactivated serials only; cancellations of
                                        // received serials are not included in the reported
                                        // number.
                                        counter++;
                                        #region "Logs"
                                        if (comDebugMode)
                                        {
                                            a_system_log log = new a_system_log();
                                            log.CompanyId = compId;
                                            log.ClientIP = HttpContext.Connection.RemoteIpAddress.ToString();
                                            log.Controller = Logger.Controller;
                                            log.Action = Logger.Action;
                                            log.Operation = Resources.Localization.a_receiving_serial_ItemSerialId + " Deactivated";
                                            log.Description = String.Format("{0} [{1}:{2}, {3} : {4}, {5} : {6}, {7} : {8}] deactivated from {9} [{10}:{11}]",
                                                Resources.Localization.a_item_serial_Serial, Resources.Localization.a_item_serial_Serial, ItemSerial.Serial, Resources.Localization.a_receiving_serial_Qty, ItemSerial.Qty, Resources.Localization.a_item_master_Code, ItemSerial.a_item_master.Code, Resources.Localization.a_item_uom_Code, item.a_item_uom.Code,
                                                Resources.Localization.ReceivingOrder, Resources.Localization.a_receiving_ReceivingRefNo, receiving.ReceivingRefNo);
                                            log.TransactedBy = _userService.GetUsername();
                                            log.TransactedDate = DateTime.Now;
                                            dapperSystemLog.Add(log);
                                        }
                                        #endregion
                                    }
                                }
                            }
                        }

                        // Once no line has generated quantity left, the order loses its generated
                        // flag, user and date.
                        if (!receiving.a_receiving_detail.Any(x => x.GeneratedQty > 0))
                        {
                            receiving.IsGenerated = false;
                            receiving.GeneratedBy = null;
                            receiving.GeneratedDate = null;
                            db.Entry(receiving).State = EntityState.Modified;
                        }

                        // Saves the deactivations and quantity changes; this is separate from the
                        // database transaction above, so cancellations committed there remain even
                        // if this save fails.
                        await db.SaveChangesAsync();
                        #region "Order Transaction"
                        // The order transaction is built in two steps from the updated order and
                        // then written with the Receive operation type.
                        OrderTransactionModel orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(receiving, null, null, null);

                        orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, receiving, null, null, null);

                        await InventoryHelper.UpdateOrderTransactionWithConnAsync(new List<OrderTransactionModel> { orderTran }, userId, _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), compId, OperationType.Receive);
                        if (comDebugMode)
                        {
                            dapperSystemLog.Add(new a_system_log()
                            {
                                CompanyId = compId,
                                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                                Controller = Logger.Controller,
                                Action = Logger.Action,
                                Operation = "Add",
                                Description = string.Format("Order Tran Added [Receiving ID: {0}, Transaction Type: Line Cancelled]", orderTran.TransactionId),
                                TransactedBy = _userService.GetUsername(),
                                TransactedDate = DateTime.Now,
                            });
                        }
                        #endregion

                        // The context's connection is opened again, this time inside a using block
                        // that disposes it, and the audit rows are inserted in their own
                        // transaction; outside debug mode the list holds no rows.
                        using (DbConnection conn = db.Database.Connection)
                        {
                            conn.Open();
                            using (var transaction = conn.BeginTransaction())
                            {
                                try
                                {
                                    var context = new DapperPlusContext(conn, transaction);
                                    context.BulkInsert(dapperSystemLog);
                                    transaction.Commit();
                                }
                                catch
                                {
                                    transaction.Rollback();
                                    throw;
                                }
                            }
                        }

                        resp.Success = true;
                        resp.Message = string.Format("{0} serial have been unpaired successfully", counter);
                    }
                    catch (Exception ex)
                    {
                        // Work committed by earlier steps stays in place when a later step throws;
                        // only the message reports the failure.
                        resp.Success = false;
                        resp.Message = "Error occurred: " + ex.Message;
                        if (comDebugMode)
                        {
                            Logger.Log(compId, "Error", "Error: [" + ex.Message + "]");
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves an item master from a code that is either an item code or a mapped barcode.
        /// This action relies only on the Authorize attribute and makes no AclHelper check.
        /// </summary>
        [Authorize]
        [Route("GetItemMasterByCode")]
        [HttpGet]
        public async Task<JsonResult> GetItemMasterByCode(string Code)
        {
            JsonItemMasterResponse resp = new JsonItemMasterResponse();

            try
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var item = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == Code && x.IsActive);

                    if (item == null)
                    {
                        // When no active item has this code, the barcode map is tried; a missing
                        // mapping gives id 0, which is reported as not found.
                        var sku = await db.a_sku_barcode_map.FirstOrDefaultAsync(x => x.Barcode == Code);
                        var itemmasterid = sku != null ? sku.ItemMasterId : 0;

                        if (itemmasterid > 0)
                        {
                            // The item found through a barcode is not filtered on IsActive; if
                            // none comes back, the response below reports success with a null
                            // Item.
                            item = await db.a_item_master.FirstOrDefaultAsync(x => x.ItemMasterId == itemmasterid);
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "SKU: " + Code + " not found";
                            return new JsonResult(resp);
                        }
                    }

                    if (item != null)
                    {
                        // ItemMasterCode joins code, description and the first UOM code, so code
                        // A1, description Shirt and UOM PC give "A1 - Shirt (PC)"; Description
                        // carries the item size code, and IsActive is always reported true.
                        resp.Item = new JsonItemMaster()
                        {
                            IsActive = true,
                            ItemMasterCode = item.Code + " - " + item.Description + " (" + item.a_item_uom.FirstOrDefault().Code + ")",
                            Description = item.a_item_size.Code,
                            ItemMasterId = item.ItemMasterId,
                            ItemUomId = item.a_item_uom != null ? item.a_item_uom.FirstOrDefault().ItemUomId : 0
                        };
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Item = null;
                        resp.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception during the lookups is returned as Success false with its message.
                resp.Success = false;
                resp.Message = ex.Message;
            }

            return new JsonResult(resp);
        }
    }
}
