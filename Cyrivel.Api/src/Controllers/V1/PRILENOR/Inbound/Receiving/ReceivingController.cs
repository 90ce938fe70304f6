/*
 * Exposes the receiving-order endpoints under api/v1/PRILENOR/Inbound/Receiving. Post, Put and
 * Delete each read the caller's company, user and debug flag from the injected user service, build
 * a LogHelper and pass the work to PetabytesApi, turning any exception into a failed JsonResponse.
 * UpdateReceivingOrder_Dapper marks scanned serials as received within one warehouse. After an ACL
 * check it loads the matching serials and their receiving links with a multi-mapped Dapper query
 * and flags them in memory, then bulk-writes them. It then reloads the affected orders to
 * recompute received quantities, writes those, and queues transaction, summary and integration
 * work on a background task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using JsonDataClass;
using JsonDataClass.PRILENOR;
using Microsoft.AspNetCore.Http;
using System.Data.Common;
using JsonDataClass.Ocean;
using V2ModelHelpers = Cyrivel.Core.V2.Models;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;
using Serilog;
using Cyrivel.Data.Models;
using Dapper;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Inbound.Receiving
{
    /// <summary>
    /// The [controller] token resolves to "Receiving", so the three unnamed actions share this path
    /// and differ only by HTTP verb. The Dapper action adds /UpdateReceivingOrder.
    /// </summary>
    [Route("api/v1/PRILENOR/Inbound/[controller]")]
    [ApiController]
    public class ReceivingController : Controller
    {
        /// <summary>
        /// Every action takes the caller's identity and company from this service. The service is
        /// queried again at each use rather than once per request.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// The user service is supplied by dependency injection; the controller keeps it for the
        /// lifetime of the request.
        /// </summary>
        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        // POST api/<controller> | Create receiving orders from Petabytes
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post(JsonDataClass.PRILENOR.JsonPostReceivingOrderBody items)
        {
            // Company, user and username are passed down to PetabytesApi, which does the work of
            // creating the orders.
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientIp = HttpContext.Connection.RemoteIpAddress.ToString();

            // The company's debug flag is passed through so the called logic can decide how much
            // to log.
            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // The response is created up front so the catch block has an object to mark as failed
            // when the call throws before assigning it.
            JsonDataClass.PRILENOR.JsonResponse<JsonPostReceivingOrderBody> resp = new JsonDataClass.PRILENOR.JsonResponse<JsonPostReceivingOrderBody>();
            // This logger tags entries with controller, IP, user and action. The catch block uses
            // it to record the exception against the company.
            LogHelper Logger = new LogHelper()
            {
                Controller = "ReceivingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Post"
            };

            // The incoming body is serialized and attached to the Serilog event. The third
            // ForContext argument, true, asks Serilog to destructure the value.
            string request = Newtonsoft.Json.JsonConvert.SerializeObject(items);
            string reqType = "Incoming";
            string externalSource = "Petabytes";
            Log.ForContext("RequestType", reqType)
                .ForContext("Response", request, true)
                .Information("[Incoming] POST Receiving Orders From Petabytes");

            try
            {
                // CreateReceivingOrder is static. Its returned response replaces the pre-built
                // one.
                resp = await PetabytesApi.CreateReceivingOrder(items, userId, username, compId, enableDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // A failure still returns a normal JsonResult with Success false. The exception
                // text goes only to the company log, not to the client.
                resp.Success = false;
                resp.Message = "Create error!";
                Logger.Log(compId, "CreateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Unlike Post and Delete, this action uses the [Authorize] attribute rather than
        /// ApiKeyAuthorize. It takes a plain list of order numbers instead of a typed body.
        /// </summary>
        [Authorize]
        [HttpPut]
        public async Task<IActionResult> Put(List<string> orderNos)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientIp = HttpContext.Connection.RemoteIpAddress.ToString();

            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // The response is created here so the catch block below can fill it in if the update
            // throws.
            JsonDataClass.PRILENOR.JsonResponse<JsonPutReceivingOrderBody> resp = new JsonDataClass.PRILENOR.JsonResponse<JsonPutReceivingOrderBody>();

            LogHelper Logger = new LogHelper()
            {
                Controller = "ReceivingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Put"
            };

            try
            {
                // This call uses a new PetabytesApi instance rather than a static method. Its
                // parameter order also differs from Post: the logger comes second and the username
                // last.
                resp = await new PetabytesApi().UpdateReceivingOrder(orderNos, Logger, compId, userId, enableDebugMode, username);
            }
            catch (Exception ex)
            {
                // The exception is logged under "UpdateError", and the client sees only the
                // generic message.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }

        // DELETE api/<controller>
        [ApiKeyAuthorize]
        [HttpDelete]
        public async Task<IActionResult> Delete(JsonDataClass.PRILENOR.JsonDeleteReceivingOrderBody items)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientIp = HttpContext.Connection.RemoteIpAddress.ToString();

            bool enableDebugMode = _userService.GetUserCompany().EnableDebugMode;

            // The response is typed to the cancel body. It is pre-created for the same reason as
            // in Post.
            JsonDataClass.PRILENOR.JsonResponse<JsonDeleteReceivingOrderBody> resp = new JsonDataClass.PRILENOR.JsonResponse<JsonDeleteReceivingOrderBody>();
            LogHelper Logger = new LogHelper()
            {
                Controller = "ReceivingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Delete"
            };

            // The cancel request body is logged with the same Incoming request type as Post.
            string request = Newtonsoft.Json.JsonConvert.SerializeObject(items);
            string reqType = "Incoming";
            string externalSource = "Petabytes";
            Log.ForContext("RequestType", reqType)
                .ForContext("Response", request, true)
                .Information("[Incoming] POST Cancel Receiving Orders From Petabytes");

            try
            {
                // CancelReceivingOrder receives the same identity arguments in the same order as
                // CreateReceivingOrder.
                resp = await PetabytesApi.CancelReceivingOrder(items,
                    userId, 
                    username, 
                    compId,
                    enableDebugMode, 
                    Logger);
            }
            catch (Exception ex)
            {
                // The failure path uses the same message and log category as the Put action.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// This action confirms receipt of scanned serials. It returns a JsonBatchResponse that
        /// lists each touched order and whether that order is now complete.
        /// </summary>
        [Authorize]
        [Route("UpdateReceivingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingOrder_Dapper(JsonDataClass.JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // Two loggers are used. LoggerV1 writes individual entries: the debug payload and the
            // integration results. The V2 Logger carries the company id and writes the collected
            // log_listing once at the end.
            LogHelper LoggerV1 = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder",
            };
            Cyrivel.Core.V2.Helpers.LogHelper Logger = new Cyrivel.Core.V2.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder",
                CompId = _userService.GetUserCompanyId()
            };
            // Collects one line per received serial and per completed order. The early returns for
            // a missing warehouse or serial leave before the final write, so nothing collected is
            // logged on those paths.
            List<string> log_listing = new List<string>();

            // Access is checked for the Create action on the Receiving controller, using username,
            // company and client IP. A refusal skips all work and answers "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                _userService.GetUserCompanyId(),
                ActionType.Create.ToString(),
                ControllerType.Receiving.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The Entity Framework context is used only for its underlying DbConnection. The
                // Dapper queries and the Z.Dapper.Plus bulk updates below all run on that
                // connection.
                using (var dataContext = new Cyrivel.Data.Model.CyrivelDataEntities())
                {
                    using (DbConnection connection = dataContext.Database.Connection)
                    {
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            LoggerV1.Log
                                (_userService.GetUserCompanyId(), "Normal Receiving", "Incoming Receiving: " +
                                Newtonsoft.Json.JsonConvert.SerializeObject(receivingList));
                        }

                        #region Pre-Validate
                        // The warehouse is resolved from the request. Every later query is limited
                        // to it, and when it is missing the request fails and reports the
                        // requested code.
                        Cyrivel.Data.Model.a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                            return new JsonResult(resp);
                        }
                        #endregion
                        // The company comes from the warehouse's entity group, not from the
                        // caller. Its integration flags and system parameters therefore follow the
                        // warehouse.
                        var company = wareHouse.a_entity.a_entity_group.a_company;
                        var userId = _userService.GetUserId();
                        var userName = _userService.GetUsername();

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                        }

                        var serialList = receivingList.ItemSerialList;

                        // One row is returned per pairing of serial and receiving serial, joined
                        // through detail, header, bin, zone and item master. Rows are limited to
                        // zones of this warehouse and match either a requested serial number or a
                        // requested EPC. The splitOn columns must mark the first column of each
                        // joined table in join order; otherwise the objects are cut at the wrong
                        // columns.
                        var serials = dataContext.Database.Connection.Query<Cyrivel.Data.Model.a_item_serial, Cyrivel.Data.Model.a_receiving_serial, Cyrivel.Data.Model.a_receiving_detail, Cyrivel.Data.Model.a_receiving, Cyrivel.Data.Model.a_bin, Cyrivel.Data.Model.a_zone, Cyrivel.Data.Model.a_item_master, Cyrivel.Data.Model.a_item_serial>(
                            "select * from a_item_serial a inner join a_receiving_serial b on a.ItemSerialId = b.ItemSerialId inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId inner join a_receiving d on d.ReceivingId = c.ReceivingId inner join a_bin e on e.BinId = a.BinId inner join a_zone f on f.ZoneId = e.ZoneId inner join a_item_master g on g.ItemMasterId = a.ItemMasterId where f.WarehouseId = @WarehouseId AND (Serial in @Serial OR EncodedEPC in @EPC)",
                            (serial, rcv_serial, rcv_detail, rcv, bin, zone, itemmaster) =>
                            {
                                // Dapper builds new objects for every row, so this list starts
                                // empty and holds exactly one receiving serial per row. The
                                // grouping below depends on that when it calls Single().
                                serial.a_receiving_serial = serial.a_receiving_serial ?? new List<Cyrivel.Data.Model.a_receiving_serial>();
                                serial.a_receiving_serial.Add(rcv_serial);

                                rcv_serial.a_receiving_detail = rcv_detail;
                                rcv_detail.a_receiving = rcv;

                                serial.a_bin = bin;
                                bin.a_zone = zone;

                                serial.a_item_master = itemmaster;
                                return serial;
                            }, new
                            {
                                WarehouseId = wareHouse.WarehouseId,
                                Serial = receivingList.ItemSerialList.Select(s => s.SerialNo),
                                EPC = receivingList.ItemSerialList.Select(s => s.EpcNo)
                            },
                            splitOn: "ReceivingSerialId, ReceivingDetailId, ReceivingId, BinId, ZoneId, ItemMasterId");

                        // Duplicate rows for the same serial are merged. The first instance keeps
                        // its bin and item master and collects the single receiving serial from
                        // each row. For example, rows (A, rs1) and (A, rs2) become one A with the
                        // list [rs1, rs2].
                        var serialGrouped = serials.GroupBy(x => x.ItemSerialId).Select(g =>
                        {
                            var group = g.First();
                            group.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).ToList();
                            return group;
                        }).ToList();


                        // A null serial list skips all updates and answers "No items found".
                        if (serialList != null)
                        {
                            #region Normal Receiving
                            // Only a false IsPairing is handled here. Any other value skips this
                            // block and still reaches the success message below.
                            if (receivingList.IsPairing == false)
                            {
                                // The local time, down to milliseconds, forms one transaction id
                                // that every serial transaction in this request shares.
                                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                List<Cyrivel.Data.Model.a_item_serial> inventories = new List<Cyrivel.Data.Model.a_item_serial>();

                                List<Cyrivel.Core.V2.Models.TransactionModel> transactions = new List<Cyrivel.Core.V2.Models.TransactionModel>();

                                List<V2ModelHelpers.SummaryModel> summaries = new List<V2ModelHelpers.SummaryModel>();

                                // Holds the header id of every receiving line touched. The same id
                                // repeats when several serials belong to one order, and the list
                                // is made distinct when it is queried.
                                List<long> ReceivingIds = new List<long>();

                                foreach (var serial in serialList)
                                {
                                    var selected_item_serial = serialGrouped.FirstOrDefault(x =>
                                        (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                        && !x.IsReceived && x.IsActive);
                                    if (selected_item_serial != null)
                                    {
                                        // The first open link is chosen: one not received, not
                                        // flagged as a discrepancy, and active. When no open link
                                        // exists, the serial itself is still marked received, but
                                        // no order id or transaction is recorded for it.
                                        var item = selected_item_serial.a_receiving_serial.FirstOrDefault(x =>
                                        !x.IsReceived && !x.IsDiscrepancy && x.IsActive);

                                        if (item != null)
                                        {
                                            #region Update Receiving Serial
                                            item.IsReceived = true;
                                            item.ReceivedBy = _userService.GetUserId();
                                            item.ReceivedDate = DateTime.Now;

                                            // The header id is taken from the receiving line so
                                            // the order can be reloaded and recalculated after the
                                            // bulk update.
                                            ReceivingIds.Add(item.a_receiving_detail.ReceivingId);

                                            log_listing.Add("Serial Received [Serial: " + selected_item_serial.Serial + "; Qty: " +
                                                selected_item_serial.Qty + "; SKU: " + selected_item_serial.a_item_master.Code + "; Receiving Order: " +
                                                item.a_receiving_detail.a_receiving.ReceivingRefNo + "]");
                                            #endregion
                                        }

                                        #region Update Item Serial
                                        // These flags are set whether or not an open receiving
                                        // link was found. All changes stay in memory until the
                                        // bulk update after the loop.
                                        selected_item_serial.IsReceived = true;
                                        selected_item_serial.ReceivedBy = _userService.GetUserId();
                                        selected_item_serial.ReceivedDate = DateTime.Now;
                                        selected_item_serial.UpdatedDate = DateTime.Now;
                                        #endregion
                                        #region Transaction datamodel
                                        // A transaction is recorded only when a receiving link was
                                        // found. Its TransactionId is the ReceivingSerialId, its
                                        // Qty comes from the receiving serial, and its origin bin,
                                        // zone and warehouse come from the joined bin and zone.
                                        if (item != null)
                                        {
                                        var tmodel = new Cyrivel.Core.V2.Models.TransactionModel
                                        {
                                            ItemSerialId = selected_item_serial.ItemSerialId,
                                            TransactionId = item.ReceivingSerialId,
                                            Qty = item.Qty,
                                            ItemMasterId = selected_item_serial.ItemMasterId,
                                            WarehouseId = wareHouse.WarehouseId,
                                            OriginBin = selected_item_serial.a_bin.BinId,
                                            OriginZone = selected_item_serial.a_bin.a_zone.ZoneId,
                                            OriginWarehouse = selected_item_serial.a_bin.a_zone.WarehouseId,
                                            TransactionType = TransactionType.Inbound
                                        };
                                        transactions.Add(tmodel);
                                        }
                                        #endregion

                                        // Each matched serial is queued once per request entry for
                                        // the bulk update.
                                        inventories.Add(selected_item_serial);
                                    }
                                    else
                                    {
                                        // One unmatched entry ends the request before any database
                                        // write, so the serials already processed in memory are
                                        // not saved.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                        }
                                        return new JsonResult(resp);
                                    }
                                }

                                #region Summary datamodel
                                // The summary is built from every serial row the query returned,
                                // not only those changed in the loop. Rows are grouped by bin and
                                // item master, and their Qty values are summed. For example,
                                // serials with Qty 5 and 3 in the same bin and of the same item
                                // give a TotalQty of 8.
                                var summary = serialGrouped.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new V2ModelHelpers.SummaryModel()
                                {
                                    Bin = s.FirstOrDefault().a_bin,
                                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                    TotalQty = s.Sum(a => a.Qty)
                                }).ToList();

                                summaries.AddRange(summary);
                                #endregion

                                // This writes the item serials, then their receiving serial lists,
                                // then each receiving serial's detail row. It must run before the
                                // order reload below so that the reload sees the new IsReceived
                                // flags.
                                connection.BulkUpdate(inventories).ThenBulkUpdate(s => s.a_receiving_serial).ThenBulkUpdate(s => s.a_receiving_detail);

                                List<Cyrivel.Data.Model.a_receiving> groupedRcv = new List<Cyrivel.Data.Model.a_receiving>();

                                // The touched orders are reloaded with all their lines and
                                // serials, not just the scanned ones. The left join keeps lines
                                // that have no serials, and for those rows rcv_serial is null.
                                var receivings = dataContext.Database.Connection.Query<Cyrivel.Data.Model.a_receiving, Cyrivel.Data.Model.a_receiving_detail, Cyrivel.Data.Model.a_receiving_serial, Cyrivel.Data.Model.a_receiving>(
                                            "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on b.receivingdetailid = c.receivingdetailid where a.ReceivingId in @ReceivingId",
                                            (rcv_header, rcv_detail, rcv_serial) =>
                                            {
                                                // As in the first query, each row creates new
                                                // objects, so every list here holds at most one
                                                // element until the grouping below merges them.
                                                rcv_header.a_receiving_detail = rcv_header.a_receiving_detail ?? new List<Cyrivel.Data.Model.a_receiving_detail>();
                                                rcv_header.a_receiving_detail.Add(rcv_detail);
                                                rcv_detail.a_receiving_serial = rcv_detail.a_receiving_serial ?? new List<Cyrivel.Data.Model.a_receiving_serial>();
                                                if (rcv_serial != null)
                                                {
                                                    rcv_detail.a_receiving_serial.Add(rcv_serial);
                                                }
                                                return rcv_header;
                                            }, new
                                            {
                                                ReceivingId = ReceivingIds.Distinct().Select(s => s)
                                            },
                                            splitOn: "ReceivingDetailId, ReceivingSerialId");

                                // Rows are merged at two levels. First they are grouped by order
                                // to gather the lines, then each order's lines are grouped by
                                // ReceivingDetailId to gather their serials.
                                groupedRcv = receivings.GroupBy(p => p.ReceivingId).Select(g =>
                                {
                                    var order = g.First();

                                    order.a_receiving_detail = g.Select(p => p.a_receiving_detail
                                                    .Single()).ToList();

                                    order.a_receiving_detail = order.a_receiving_detail.GroupBy(p => p.ReceivingDetailId).Select(v =>
                                    {
                                        var vgroup = v.First();

                                        // A line without serials comes back as a single row with
                                        // an empty list. The check keeps Single() from running on
                                        // that empty list. When the first row of a group has a
                                        // serial, every row of that group has one.
                                        if (vgroup.a_receiving_serial.Count > 0)
                                            vgroup.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();


                                        return vgroup;
                                    }).ToList();

                                    return order;
                                }).ToList();

                                var orderTranList = new List<V2ModelHelpers.OrderTransactionModel>();

                                // When the company's EnableReceivingv2 parameter is on, only the
                                // line quantities are recomputed. Order completion, the response
                                // OrderList and the order transactions are skipped, so
                                // orderTranList stays empty.
                                if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.EnableReceivingv2))
                                {
                                    foreach (Cyrivel.Data.Model.a_receiving ordergrouplist in groupedRcv)
                                    {
                                        foreach (Cyrivel.Data.Model.a_receiving_detail od in ordergrouplist.a_receiving_detail.ToList())
                                        {
                                            // ReceivedQty is the sum of Qty over the line's
                                            // active, received serials. For example, a received
                                            // serial with Qty 2 and an unreceived one with Qty 3
                                            // give 2.
                                            od.ReceivedQty = od.a_receiving_serial.Where(x => x.IsActive == true && x.IsReceived == true).Sum(s => s.Qty);
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (Cyrivel.Data.Model.a_receiving ordergrouplist in groupedRcv)
                                    {
                                        // Step1 gets the order before its quantities are
                                        // recomputed. Step2 gets Step1's result together with the
                                        // updated order. Swapping the order of these calls would
                                        // hand Step1 the new values.
                                        var orderTran = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep1Async(ordergrouplist);

                                        foreach (Cyrivel.Data.Model.a_receiving_detail od in ordergrouplist.a_receiving_detail.ToList())
                                        {
                                            od.ReceivedQty = od.a_receiving_serial.Where(x => x.IsActive == true && x.IsReceived == true).Sum(s => s.Qty);
                                            od.UpdatedBy = _userService.GetUserId();
                                            od.UpdatedDate = DateTime.Now;
                                        }

                                        // An order is complete when no line has anything left to
                                        // receive. For example, Qty 10 with ReceivedQty 10 leaves
                                        // 0, so the line is done, while a line at 10 and 7 keeps
                                        // the whole order open. A line that received more than
                                        // ordered also counts as done.
                                        ordergrouplist.IsReceived = ordergrouplist.a_receiving_detail.All(x => x.Qty - x.ReceivedQty <= 0);

                                        if (ordergrouplist.IsReceived)
                                        {
                                            ordergrouplist.ReceivedBy = _userService.GetUserId();
                                            ordergrouplist.ReceivedDate = DateTime.Now;
                                            ordergrouplist.UpdatedBy = _userService.GetUserId();
                                            ordergrouplist.UpdatedDate = DateTime.Now;
                                            log_listing.Add("Order Received [Order No: " + ordergrouplist.ReceivingRefNo + "]");
                                        }

                                        // One response entry is added per touched order, reporting
                                        // whether that order is now complete.
                                        resp.OrderList.Add(new JsonBatchResponseOrder()
                                        {
                                            OrderNo = ordergrouplist.ReceivingRefNo,
                                            IsComplete = ordergrouplist.IsReceived
                                        });

                                        orderTran = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, ordergrouplist);
                                        orderTranList.Add(orderTran);
                                    }
                                }

                                // Writes the order headers and their lines. On the
                                // EnableReceivingv2 path only the lines' ReceivedQty has changed.
                                connection.BulkUpdate(groupedRcv).AlsoBulkUpdate(x => x.a_receiving_detail);

                                // The identity name, IP and company are read here, while the
                                // request is still active, because the background task below may
                                // run after the response has been sent.
                                var identityName = User.Identity.Name;
                                var remoteIp = HttpContext.Connection.RemoteIpAddress.ToString();
                                var userCompanyId = _userService.GetUserCompanyId();

                                // This task is started and not awaited. The response returns
                                // without waiting for it, and its failures do not reach this
                                // request. Inside it, the steps run in order: order transactions,
                                // serial transactions, bin summaries, then integration.
                                _ = Task.Run(async () =>
                                {
                                    if (orderTranList.Count > 0)
                                    {
                                        await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(
                                            orderTranList,
                                            userId,
                                            identityName,
                                            remoteIp,
                                            userCompanyId,
                                            OperationType.Receiving
                                        );
                                    }

                                    if (transactions.Count > 0)
                                    {
                                        // Records the per-serial inbound transactions under the
                                        // shared transaction id built at the start.
                                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(
                                            transactionId, transactions, userId);
                                    }

                                    if (summaries.Count > 0)
                                    {
                                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, company.CompanyId);
                                    }

                                    // The integration flag belongs to the warehouse's company. API
                                    // integration takes precedence, and auto stock adjustment runs
                                    // only when the API integration parameter is off.
                                    if (company.EnableIntegration)
                                    {
                                        #region Ocean API Integration
                                        if (StandardHelper.GetSystemParameter<bool>(
                                                company.CompanyId,
                                                SystemParameter.EnableAPIIntegration))
                                        {
                                            // Request entries are grouped by OrderId, which is
                                            // looked up as a ReceivingId among the reloaded
                                            // orders. Within each order, entries are grouped by
                                            // item master with their Qty summed, and the warehouse
                                            // code is used as the location. For example, Qty 1 and
                                            // Qty 2 of one item in one order become a single line
                                            // with qty 3.
                                            var itemGroups = receivingList.ItemSerialList.GroupBy(x => x.OrderId).Select(x => new ItemReceiptModel
                                            {
                                                poid = groupedRcv.FirstOrDefault(o => o.ReceivingId == x.Key).ReceivingRefNo,
                                                items = x.GroupBy(a => a.ItemMasterId).Select(e => new ItemDetailsModel
                                                {
                                                    item_id = e.FirstOrDefault().ItemMasterCode,
                                                    location = wareHouse.Code,
                                                    qty = e.Sum(s => s.Qty)
                                                }).ToList()
                                            }).ToList();

                                            if (itemGroups.Count != 0)
                                            {
                                                foreach (var item in itemGroups)
                                                {
                                                    // Each receipt is posted separately. A failed post
                                                    // is only logged, and the remaining receipts are
                                                    // still sent.
                                                    var result = await Cyrivel.Core.Helpers.IntegrationHelper.PostDataAsync(
                                                        new IntegrationModel
                                                        {
                                                            CompId = company.CompanyId,
                                                            UserId = userId,
                                                            ItemReceiptModel = item,
                                                        });

                                                    if (result.Success)
                                                    {
                                                        LoggerV1.Log(company.CompanyId, "API Integration",
                                                            "Success: [" + result.Message + "], Receipt: [" + result.Receipt_Id + "]");
                                                    }
                                                    else
                                                    {
                                                        LoggerV1.Log(company.CompanyId, "API Integration",
                                                            "Error: [" + result.Message + "], Receipt: [" + result.Receipt_Id + "]");
                                                    }
                                                }
                                            }
                                        }
                                        #endregion

                                        #region Ocean Auto Stock Adjustment
                                        else if (StandardHelper.GetSystemParameter<bool>(
                                                company.CompanyId,
                                                SystemParameter.EnableAutoStockAdjustment))
                                        {
                                            // One stock adjustment is requested per touched order,
                                            // with its ReceivingId cast to int. The returned
                                            // result is not examined.
                                            foreach (var receiving in groupedRcv)
                                            {
                                                var result = await Cyrivel.Core.V1.Logics.Integration.OCEAN.SmartApi
                                                        .CreateStockAdjustmentRFIDSimple(
                                                        userId,
                                                        userName,
                                                        company.CompanyId,
                                                        true,
                                                        (int)receiving.ReceivingId,
                                                        LoggerV1);
                                            }
                                        }
                                        #endregion
                                    }
                                });
                            }
                            #endregion

                            // Success is reported as soon as the updates are written, while the
                            // background work may still be running.
                            resp.Success = true;
                            resp.Message = "Serials have done receiving";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                            }
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                }
            }
            // The collected receive and completion lines are written as one "Normal Receiving"
            // entry through the logger that carries the company id.
            Logger.Log("Normal Receiving", log_listing);
            return new JsonResult(resp);
        }
    }
}
