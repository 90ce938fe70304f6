/*
 * Exposes picking-order endpoints over HTTP and always answers with a JSON body whose Success and
 * Message fields report the outcome, rather than with HTTP error codes. The four open-API actions
 * log the request, pass the caller's company, user and debug flag to a static or instance helper,
 * and turn any exception into a failed response. The scanner-facing actions first check an ACL for
 * the caller's name, company and IP. They then read picking serials with Dapper multi-mapping, or
 * run a pick or an unpick inside a five-minute TransactionScope. A pick moves the scanned serials
 * to the warehouse staging bin and flags them picked. It then recomputes PickedQty from picking
 * serials up to picking details and then order details, bulk-writes the rows and leaves
 * transaction and summary records to a background task. An unpick first detaches serials from
 * their pallets, then clears the same flags and recomputes the same totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Dapper;
using JsonDataClass;
using JsonDataClass.PRILENOR;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using Z.Dapper.Plus;
using static System.String;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Outbound
{
    /// <summary>
    /// Keeps no per-request state of its own; every action asks the injected user service again for
    /// the caller's company, user id, user name and company settings.
    /// </summary>
    [Route("api/v1/PRILENOR/Outbound/[controller]")]
    [ApiController]
    public class PickingController : Controller
    {
        /// <summary>
        /// Identity and company settings come only from this service; actions read EnableDebugMode
        /// and EnableUOMConversion from it, sometimes once per mapped row.
        /// </summary>
        private readonly IUserService _userService;
        public PickingController(IUserService userService)
        {
            _userService = userService;
        }

        #region Open API
        /// <summary>
        /// Creates picking orders. Before any processing, the whole body is serialized and written
        /// to Serilog at Information level with structured RequestType and Response properties, so
        /// the payload is recorded even when creation fails.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post(JsonPostPickingOrderBody items)
        {
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var userName = _userService.GetUsername();
            var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();
            // Passed through unchanged so the helper receives the company's debug setting.
            var enableDebugMode = _userService.GetUserCompany()
                .EnableDebugMode;
            // Created up front so the catch block always has an object to mark as failed; if the
            // helper throws, this empty instance is what gets returned.
            var resp = new JsonResponse<JsonPostPickingOrderBody>();
            var Logger = new LogHelper
            {
                Controller = "PickingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString() ,
                Username = userName, Action = "Post"
            };
            // The third ForContext argument (true) asks Serilog to destructure the value, so the
            // body is logged as structured data rather than as a quoted string.
            var RawMsg = JsonConvert.SerializeObject(items);
            var RequestType = "Incoming";
            var RequestFrom = "Petabytes";
            Log.ForContext("RequestType", RequestType).ForContext("Response", RawMsg, true)
                .Information($"[{RequestType}] POST Picking Orders From {RequestFrom}");

            try
            {
                // The helper's response replaces resp entirely, so whatever Success and Message it
                // sets are passed straight to the caller.
                resp = await PetabytesApi.CreatePickingOrder(items, userId, userName, compId, enableDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the caller gets a fixed message, and the
                // exception text goes only to the company log under CreateError.
                resp.Success = false;
                resp.Message = "Create error!";

                Logger.Log(compId, "CreateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Unlike its siblings this action uses [Authorize] rather than the API-key filter, takes a
        /// bare list of order ids and calls an instance method on a new helper, with the logger as
        /// the second argument. It writes no request log before the call.
        /// </summary>
        [Authorize]
        [HttpPut]
        public async Task<IActionResult> Put(List<int> orderIds)
        {
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var userName = _userService.GetUsername();
            var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();
            var enableDebugMode = _userService.GetUserCompany()
                .EnableDebugMode;
            var resp = new JsonResponse<JsonPutPickingOrderBody>();
            var Logger = new LogHelper
            {
                Controller = "PickingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString() ,
                Username = userName, Action = "Put"
            };
            try
            {
                // The order of arguments differs from the static helpers (ids, logger, company,
                // user, debug flag, name); keep it when changing the signature.
                resp = await new PetabytesApi().UpdatePickingOrder(
                    orderIds, Logger, compId, userId, enableDebugMode, userName);
            }
            catch (Exception ex)
            {
                // Mirrors the Post fallback; the caller sees only "Update error!" and the full
                // exception goes to the log under UpdateError.
                resp.Success = false;
                resp.Message = "Update error!";

                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }


            return new JsonResult(resp);
        }

        /// <summary>
        /// Cancels picking orders described in the body. The Serilog entry uses the same structured
        /// properties as Post, so cancel and create requests can be found by the RequestType
        /// property.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpDelete]
        public async Task<IActionResult> Delete(JsonDeletePickingOrderBody items)
        {
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var userName = _userService.GetUsername();
            var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();
            var enableDebugMode = _userService.GetUserCompany().EnableDebugMode;
            var resp = new JsonResponse<JsonDeletePickingOrderBody>();
            var Logger = new LogHelper
            {
                Controller = "PickingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString() ,
                Username = userName, Action = "Delete"
            };

            var RawMsg = JsonConvert.SerializeObject(items);
            var RequestType = "Incoming";
            var RequestFrom = "Petabytes";
            Log.ForContext("RequestType", RequestType).ForContext("Response", RawMsg, true)
                .Information($"[{RequestType}] POST Cancel Picking Orders From {RequestFrom}");

            try
            {
                // Static helper; its response replaces resp just as in Post.
                resp = await PetabytesApi.CancelPickingOrder(items, userId, userName, compId, enableDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // Uses the same message and log category as Put, so a failed cancel and a failed
                // update look alike in the response.
                resp.Success = false;
                resp.Message = "Update error!";

                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }


            return new JsonResult(resp);
        }

        /// <summary>
        /// Because of [ApiController], this complex parameter is bound from the request body even
        /// though the verb is GET.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<IActionResult> Get(JsonGetPickingOrderBody order)
        {
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var userName = _userService.GetUsername();
            var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();
            var enableDebugMode = _userService.GetUserCompany()
                .EnableDebugMode;
            // The response type is the one used for posted orders, so the helper's result must be
            // of that shape.
            var resp = new JsonResponse<JsonPostPickingOrderBody>();
            var Logger = new LogHelper
            {
                Controller = "PickingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString() ,
                Username = userName, Action = "Get"
            };
            try
            {
                // Fetches serials for the described order through the helper; no request log is
                // written first.
                resp = await PetabytesApi.GetPetabytesPickingSerial(order, userId, userName, compId, enableDebugMode, Logger);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";

                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }


            return new JsonResult(resp);
        }
        #endregion

        #region GET Picking Order
        /// <summary>
        /// Reads open picking serials for a comma-separated list of picking detail ids. It is
        /// routed as PUT so the query object can come in the body. Access is checked as a View on
        /// InventoryPicking for the caller's name, company and IP.
        /// </summary>
        [Authorize]
        [Route("PrilenorGetPickingOrderSerialsBySku")]
        [HttpPut]
        public async Task<JsonResult> PrilenorGetPickingOrderSerialsBySku(JsonOrderQuery query)
        {
            var resp = new JsonSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "PrilenorGetPickingOrderSerialsBySku"
            };
            try
            {
                // When the ACL denies access, nothing is queried and the else branch returns a
                // failure.
                if (AclHelper.hasApiAccess(
                        _userService.GetUsername(),
                        _userService.GetUserCompanyId(),
                        ActionType.View.ToString(),
                        ControllerType.InventoryPicking.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Details must hold integers only, for example "101,102" becomes [101, 102]. A
                    // blank or non-numeric piece, such as a trailing comma, makes int.Parse throw,
                    // and the catch returns that exception's message.
                    var serials = GetPickingSerialsByCode(query.Details.Split(",").Select(int.Parse).ToList());
                    // The property pattern is false for null as well as for an empty list, so both
                    // end in the failure branch below.
                    if (serials is {Count: > 0})
                    {
                        resp.Success = true;
                        // DisplayQty divides by the UOM multiplier only when the company enables
                        // UOM conversion and the serial has a UOM; for example, Qty 24 with
                        // multiplier 12 shows 2, and otherwise shows 24. Location is null when
                        // ReceivingContainer equals the fixed string, and otherwise it is the bin
                        // code.
                        resp.SerialNos = serials.Select(x => new JsonSerial
                        {
                            OrderId = x.a_picking_detail.PickingId,
                            BinId = x.a_item_serial.BinId,
                            DetailId = x.a_picking_detail.PickingDetailId,
                            ItemSerialId = x.a_item_serial.ItemSerialId,
                            SerialNo = x.a_item_serial.Serial,
                            EpcNo = x.a_item_serial.EncodedEPC,
                            Qty = x.Qty,
                            DisplayQty = Cyrivel.Core.V2.Helpers.FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion && x.a_item_serial.a_item_uom != null
                                ? x.Qty / x.a_item_serial.a_item_uom.Multiplier
                                : x.Qty),
                            ItemMasterId = x.a_item_serial.ItemMasterId,
                            ItemUomId = x.a_item_serial.ItemUomId,
                            ItemMasterCode = x.a_item_serial.a_item_master.Code,
                            Description = x.a_item_serial.a_item_master.Description,
                            ItemUomCode = x.a_item_serial.ItemUomId != null ? x.a_item_serial.a_item_uom.Code : null,
                            Batch = x.a_item_serial.Batch,
                            LineNo = x.a_picking_detail.a_order_detail.LineNo,
                            Location = x.ReceivingContainer == "PRILENOR" ? null : x.a_item_serial.a_bin.Code
                        }).ToList();
                    }
                    else
                    {
                        // No matches gives Success false with no message, which the client can
                        // tell apart from the "Not authenticated!" and exception cases.
                        resp.Success = false;
                    }
                }
                else
                {
                    // A denied check still returns HTTP 200 with a JSON failure; it is logged only
                    // when the company has debug mode on.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany()
                        .EnableDebugMode)
                        Logger.Log(
                            _userService.GetUserCompanyId(),
                            "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // The raw exception message is returned to the client; it is logged only in debug
                // mode.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany()
                    .EnableDebugMode)
                    Logger.Log(
                        _userService.GetUserCompanyId(),
                        "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Returns active, not yet picked picking serials for the given detail ids, but only where
        /// the parent picking is also not picked. Inner joins drop any serial that lacks an item
        /// master, UOM, order detail or bin. Each result carries its item serial (with master, UOM
        /// and bin) and its picking detail (with order detail), which the caller above reads.
        /// </summary>
        private static List<a_picking_serial> GetPickingSerialsByCode(List<int> pickingdetailid)
        {
            // Disposed at the end of the method; Dapper opens a closed connection for the query
            // and closes it again afterwards.
            using var connection = new CyrivelDataEntities().Database.Connection;
            // The selected column groups must stay in the same order as the generic types and the
            // splitOn names below. Table c is joined only to filter on the header's IsPicked flag
            // and is not selected. Dapper expands the list parameter into an IN list.
            var query = @"select a.*, b.*, d.*, e.*, f.*, g.*, h.* from a_picking_serial a
                        inner join a_picking_detail b on b.pickingdetailid = a.pickingdetailid
                        inner join a_picking c on c.pickingid = b.pickingid
                        inner join a_item_serial d on d.itemserialid = a.itemserialid
                        inner join a_item_master e on e.itemmasterid = d.itemmasterid
                        inner join a_item_uom f on f.itemuomid = d.itemuomid
                        inner join a_order_detail g on g.OrderDetailId = b.OrderDetailId
                        inner join a_bin h on h.BinId = d.BinId
                        where b.pickingdetailid in @PickingDetailId and !c.IsPicked and a.IsActive and !a.IsPicked";
            // Dapper splits each row at the listed column names, in order, to build the seven
            // objects; the map function links them and returns the serial as the row result.
            var result = connection.Query<a_picking_serial, a_picking_detail, a_item_serial, a_item_master, a_item_uom,
                    a_order_detail,
                    a_bin,
                    a_picking_serial>(query, map: (header, pckdetail, serial, itemmaster, itemuom, orderdetail, bin) =>
                    {
                        header.a_item_serial = serial;
                        header.a_picking_detail = pckdetail;
                        serial.a_item_master = itemmaster;
                        serial.a_item_uom = itemuom;
                        pckdetail.a_order_detail = orderdetail;
                        serial.a_bin = bin;
                        return header;
                    }, param: new {PickingDetailId = pickingdetailid}, splitOn: "PickingDetailId, ItemSerialId, ItemMasterId, ItemUomId, OrderDetailId, BinId")
                .ToList();

            return result;
        }
        #endregion

        #region Update Picking Order
        /// <summary>
        /// Picks the scanned serials for one picking, all or nothing, via
        /// UpdatePickingOrderSerials. DoneOrder in the response is true only when the whole
        /// reservation order became fully picked.
        /// </summary>
        [Authorize]
        [Route("PrilenorUpdatePickingOrder")]
        [HttpPost]
        public async Task<JsonResult> PrilenorUpdatePickingOrder(JsonItemSerialList pickingList)
        {
            var enableProductBarcodeParsing = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.EnableProductBarcodeParsing);
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            try
            {
                if (AclHelper.hasApiAccess(
                        _userService.GetUsername(),
                        _userService.GetUserCompanyId(),
                        ActionType.View.ToString(),
                        ControllerType.InventoryPicking.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Any exception inside, including a rollback caused by an error before
                    // scope.Complete, reaches the catch below and is returned as the message.
                    var result = await UpdatePickingOrderSerials(
                        _userService.GetUserId(),
                        _userService.GetUserCompanyId(),
                        pickingList.Warehouse.WarehouseId,
                        HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                    
                    var isDoneOrder = result;

                    // Success is set only after the transactional work returned without throwing.
                    resp.Success = true;
                    resp.Message = "Picking successfully done";
                    resp.DoneOrder = isDoneOrder;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany()
                        .EnableDebugMode)
                        Logger.Log(
                            _userService.GetUserCompanyId(),
                            "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // Pick failures return the exception text; logging depends on debug mode, as in
                // the other actions.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany()
                    .EnableDebugMode)
                    Logger.Log(
                        _userService.GetUserCompanyId(),
                        "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Runs the pick in a fixed order inside one transaction. First it loads the scanned
        /// non-pallet serials and moves pallets and serials to staging. Then it flags the serials
        /// picked and reloads the picking to recompute detail quantities and completion. It then
        /// reloads the order to recompute order-detail quantities and completion, and bulk-writes
        /// everything. Finally it starts a background task for transaction, summary and log
        /// records. It returns whether the reservation order became fully picked.
        /// </summary>
        private async Task<bool> UpdatePickingOrderSerials(int userId, int compId, int warehouseId, string ipAddress,
            string userName, JsonItemSerialList pickingList)
        {
            // If the work runs longer than five minutes the transaction aborts, and disposing the
            // scope then throws.
            var txnOptions = new TransactionOptions {Timeout = TimeSpan.FromMinutes(5)};
            var Logger = new Cyrivel.Core.V2.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePickingOrderSerials",
                CompId = compId
            };

            // Stays false unless an order loaded below passes the all-lines-picked check.
            var DoneOrder = false;

            // Required joins an ambient transaction if there is one, or else starts one. Nothing
            // commits unless scope.Complete at the end is reached, so an exception at any step
            // undoes every Execute and BulkUpdate made on connections enlisted in it.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, txnOptions))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // A 17-digit timestamp down to milliseconds, shared by every serial
                    // transaction of this call; two calls in the same millisecond get the same id.
                    var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    var logDescription = new List<string>();
                    var summaries = new List<SummaryModel>();
                    var dapper_order = new List<a_order>();
                    #region Check Items
                    // Every picked serial and scanned pallet is moved to this bin, and it is also
                    // the destination in the summaries and transactions.
                    var stagingBin = StandardHelper.GetStagingBinLocation(warehouseId);
                    // Loads the serials before they are moved, so each result still carries its
                    // origin bin and zone. Ids that do not exist in the table simply drop out and
                    // are ignored by every later step.
                    var serialquery =
                        @"select * from a_item_serial a 
                                  inner join a_bin b on a.BinId = b.BinId 
                                  inner join a_zone c on b.ZoneId = c.ZoneId
                                  inner join a_warehouse d on c.warehouseid = d.warehouseid
                                  inner join a_entity e on d.entityid = e.entityid
                                  inner join a_entity_group f on e.entitygroupid = f.entitygroupid
                                  where itemserialid in @Serial";
                    // Builds the bin, zone, warehouse, entity and entity-group chain for each
                    // serial; only the bin and zone are read later.
                    var result = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(
                        serialquery, map: (header, bin, zone, warehouse, entity, entitygroup) =>
                        {
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            warehouse.a_entity = entity;
                            entity.a_entity_group = entitygroup;
                            return header;
                        },
                        param: new {Serial = pickingList.ItemSerialList.Where(s => !s.IsPallet).Select(x => x.ItemSerialId)}, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();
                    
                    // These ids, taken from the query and not from the request, drive the updates
                    // below, so pallets and unknown ids are excluded.
                    var serials = result.Select(s => s.ItemSerialId).ToList();
                    
                    // get pallets
                    var itemMasters = result.Select(s => s.ItemMasterId.Value).Distinct().ToList();
                    // Pallet ids are taken straight from the request without a lookup.
                    var palletids = pickingList.ItemSerialList.Where(s => s.IsPallet).Select(x => x.ItemSerialId).ToList();
                    
                    // move scanned pallets to the staging bin
                    if (palletids.Any())
                    {
                        // Pallets only change bin here; their pick flags are not touched, and they
                        // do not appear in the summaries or the transaction records.
                        connection.Execute(
                            "UPDATE a_item_serial SET BinId = @BinId, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @Serial",
                            new
                            {
                                Serial = palletids,
                                UpdatedDate = DateTime.Now,
                                BinId = stagingBin.BinId
                            });
                    }
                    #endregion

                    #region Update item serial
                    // Marks the serials picked, releases their reservation and moves them to
                    // staging in one statement.
                    connection.Execute(
                        "update a_item_serial set IsPicked = true, IsReserved = false, BinId = @BinId, UpdatedDate = @UpdatedDate where ItemSerialId in @Serial",
                        new
                        {
                            Serial = serials,
                            UpdatedDate = DateTime.Now,
                            BinId = stagingBin.BinId
                        });
                    #endregion

                    #region Update picking serial
                    // The filter is on item serial only, so the matching active, unpicked row is
                    // flagged in whichever picking references it. Rows already picked are left
                    // alone, so scanning a serial again does not change PickedBy or PickedDate.
                    connection.Execute(
                        "update a_picking_serial set IsPicked = true, PickedBy = @UserId, PickedDate = now() where ItemSerialId in @Serial and IsActive and !IsPicked",
                        new
                        {
                            Serial = serials,
                            UserId = userId
                        });
                    #endregion

                    #region Bin summaries
                    // The origin side has one negative entry per origin bin and item. For example,
                    // two serials of item 7 in bin 3 with Qty 5 and 4 give bin 3, item 7, −9.
                    summaries.AddRange(result.GroupBy(x => new {x.BinId, x.ItemMasterId}).Select(s => new SummaryModel
                    {
                        Bin = s.FirstOrDefault().a_bin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = -s.Sum(a => a.Qty)
                    }).ToList());

                    // The staging side has one positive entry per item, because the bin part of
                    // the key is constant. The same example gives staging, item 7, +9, so the two
                    // sides cancel out across bins.
                    summaries.AddRange(result.GroupBy(x => new {stagingBin.BinId, x.ItemMasterId}).Select(s => new SummaryModel
                    {
                        Bin = stagingBin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = s.Sum(a => a.Qty)
                    }).ToList());
                    #endregion

                    #region Update picking
                    // Runs after the updates above inside the same transaction, so picking-serial
                    // IsPicked already reflects this scan. The left joins keep picking details
                    // that have no serial rows.
                    var pickquery = @"select * from a_picking a 
                                      INNER JOIN a_order o ON a.OrderId = o.OrderId
                                      inner join a_picking_detail b on a.PickingId = b.PickingId
                                      left join a_picking_serial c on b.PickingDetailId = c.PickingDetailId
                                      inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId
                                      left join a_item_serial e on c.ItemSerialId = e.ItemSerialId where a.PickingId = @OrderId";
                    // Dapper gives one picking object per row, each holding a single detail; the
                    // rows are regrouped below.
                    var pickresult = connection.Query<a_picking, a_order, a_picking_detail, a_picking_serial,
                        a_order_detail, a_item_serial, a_picking>(
                        pickquery,
                        (header, order, detail, pckserial, orddtl, serial) =>
                        {
                            header.a_order = order;
                            // Each row has its own header instance, so this list ends up holding
                            // only the detail from that row.
                            header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                            header.a_picking_detail.Add(detail);
                            // A detail with no serial rows comes through with a null pckserial;
                            // its serial collection is then not touched.
                            if (pckserial != null)
                            {
                                detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                detail.a_picking_serial.Add(pckserial);
                                pckserial.a_item_serial = serial;
                            }
                            detail.a_order_detail = orddtl;
                            return header;
                        }, new {OrderId = pickingList.OrderId }, splitOn: "OrderId, PickingDetailId, PickingSerialId, OrderDetailId, ItemSerialId").ToList();
                    #endregion

                    #region Set picking detail / picking order picked when all details are picked
                    // Folds the per-row objects into one picking. Details are grouped by id, and
                    // each detail's serials are gathered one per row: detail 10 with serials A and
                    // B arrives as two rows and ends up as one detail holding [A, B]. If OrderId
                    // matches no picking, pckorder is null and the loop below throws, rolling back
                    // the scope.
                    var pckorder = pickresult.GroupBy(x => x.PickingId).Select(g =>
                    {
                        var a_picking = g.First();
                        a_picking.a_picking_detail = g
                            .ToList()
                            .Select(p => p.a_picking_detail.Single()).ToList()
                            .GroupBy(a => a.PickingDetailId)
                            .Select(v =>
                            {
                                var a_picking_detail = v.First();
                                // Single would throw on a detail whose row had no serial, so such
                                // details keep their collection as loaded.
                                if (a_picking_detail.a_picking_serial.Count != 0)
                                {
                                    a_picking_detail.a_picking_serial = v.Select(b => b.a_picking_serial.Single())
                                        .ToList();
                                }
                                return a_picking_detail;
                            }).ToList();
                        return a_picking;
                    }).FirstOrDefault();

                    // Step1 is called before PickedQty and IsPicked are recomputed, and its result
                    // is passed to Step2 afterwards, so the two calls bracket the change.
                    var orderTranPick = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pckorder);

                    foreach (var pd in pckorder.a_picking_detail.ToList())
                    {
                        // Recomputed from scratch rather than incremented, so repeating a scan
                        // gives the same total. For example, serials of 5 and 3 that are picked
                        // plus 2 that is not gives 8.
                        pd.PickedQty = pd.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);
                        // Every serial on the detail is logged, including ones picked earlier and
                        // ones not yet picked.
                        pd.a_picking_serial.ToList().ForEach(y => logDescription.Add("Serial [" + y.a_item_serial.Serial + "] picked by " + userName));
                        pd.UpdatedBy = userId;
                        pd.UpdatedDate = DateTime.Now;
                    }

                    // A picking is complete when each active detail has Qty − PickedQty ≤ 0;
                    // over-picking counts as done. All returns true on an empty set, so a picking
                    // with no active details is marked picked.
                    pckorder.IsPicked = pckorder.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);

                    // PickedBy and PickedDate are stamped only on completion; a picking that is
                    // not complete keeps whatever values it had.
                    if (pckorder.IsPicked)
                    {
                        pckorder.PickedBy = userId;
                        pckorder.PickedDate = DateTime.Now;
                        pckorder.UpdatedBy = userId;
                        pckorder.UpdatedDate = DateTime.Now;
                        logDescription.Add("Picking order [" + pckorder.RefNo + "] picking completed by " + userName + "!");
                    }

                    orderTranPick = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep2Async(orderTranPick, null, null, pckorder);

                    // Z.Dapper.Plus writes the picking, every loaded detail and each detail's
                    // order detail. The order details are written as they were loaded, before the
                    // order-level totals below are recomputed.
                    connection.BulkUpdate(pckorder).AlsoBulkUpdate(x => x.a_picking_detail).AlsoBulkUpdate(x =>
                        x.a_picking_detail.Select(y => y.a_order_detail));
                    #endregion

                    #region Order picking

                    // Reloads the order after the bulk write. Each order detail brings every
                    // picking detail linked to it, including those from other pickings, so the
                    // sums below cover the whole order.
                    var orderquery =
                        "select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where b.OrderId = @OrderId";
                    // Dapper again gives one order per row; the grouping that follows rebuilds
                    // each order with its details and their picking details.
                    var orderresult = connection.Query<a_order, a_order_detail, a_picking_detail, a_order>(orderquery,
                            (header, detail, pckdetail) =>
                            {
                                header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                detail.a_picking_detail.Add(pckdetail);
                                header.a_order_detail.Add(detail);
                                return header;
                            }, new {OrderId = pckorder.OrderId }, splitOn: "OrderDetailId, PickingDetailId").ToList()
                        .GroupBy(x => x.OrderId).Select(g =>
                        {
                            var a_order = g.First();
                            a_order.a_order_detail = g
                                .ToList()
                                .Select(p => p.a_order_detail.Single()).ToList()
                                .GroupBy(a => a.OrderDetailId)
                                .Select(v =>
                                {
                                    var a_order_detail = v.First();
                                    a_order_detail.a_picking_detail = v
                                        .Select(i => i.a_picking_detail.Single()).ToList();
                                    return a_order_detail;
                                }).ToList();
                            return a_order;
                        }).ToList();

                    // After the loop this holds the Step2 result of the last order; with a single
                    // OrderId filter there is at most one.
                    var orderTranOrder = new OrderTransactionModel();

                    foreach (var o in orderresult)
                    {
                        // Per-order snapshot taken before the detail totals change, then passed to
                        // Step2 at the end of the iteration.
                        var orderTranOrder2 = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep1Async(null, o);

                        foreach (var od in o.a_order_detail.Where(x => x.IsActive))
                        {
                            // Sums PickedQty over active picking details. For example, an order
                            // detail for 10 split across picking details with 6 and 4 picked gets
                            // 10.
                            od.PickedQty = od.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);
                            od.UpdatedBy = userId;
                            od.UpdatedDate = DateTime.Now;
                        }

                        // Uses the same rule as for the picking: every active line must have Qty −
                        // PickedQty ≤ 0, and an order with no active lines counts as complete.
                        o.IsPicked = o.a_order_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);
                        
                        if (o.IsPicked)
                        {
                            o.PickedBy = userId;
                            o.PickedDate = DateTime.Now;
                            o.UpdatedBy = userId;
                            o.UpdatedDate = DateTime.Now;
                            logDescription.Add("Reservation order [" + o.RefNo + "] picking completed by " + userName + "!");
                            // This is the only place DoneOrder becomes true, so the response flag
                            // tracks the reservation order rather than the picking.
                            DoneOrder = true;
                        }

                        dapper_order.Add(o);
                        orderTranOrder = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep2Async(orderTranOrder2, null, o);
                    }
                    #endregion

                    #region Update Summary

                    // One record per non-pallet serial, from its origin bin and zone to staging.
                    // TransactionId takes the PickingSerialId found for that serial in this
                    // picking; a scanned serial not in the picking makes FirstOrDefault return
                    // null, the property access throw, and the scope roll back.
                    var transactions = result.Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = pckorder.WarehouseId,
                        TransactionId = pckorder.a_picking_detail
                            .SelectMany(x => x.a_picking_serial)
                            .FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                        OriginBin = y.a_bin.BinId,
                        DestinationBin = stagingBin.BinId,
                        OriginZone = y.a_bin.ZoneId,
                        DestinationZone = stagingBin.ZoneId,
                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                        TransactionType = TransactionType.Picking
                    }).ToList();
                    #endregion

                    // Writes the recomputed order flags and order-detail totals.
                    connection.BulkUpdate(dapper_order).AlsoBulkUpdate(x => x.a_order_detail);
                    #region Log/Trans

                    // This task is not awaited. Transaction history, serial transactions, bin
                    // summaries and the log run after the method returns, and their outcome does
                    // not affect DoneOrder or the response.
                    Task.Run(async () =>
                    {
                        await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(
                            new List<OrderTransactionModel>
                            {
                                orderTranPick,
                                orderTranOrder

                            }, userId, User.Identity.Name, HttpContext.Connection.RemoteIpAddress.ToString(), compId,
                            OperationType.Picking);

                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);

                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, compId);

                        Logger.Log(TransactionType.Picking.ToString(), logDescription);
                    });
                    #endregion
                }

                // Commits on dispose; it is reached only if every step above finished without
                // throwing.
                scope.Complete();
            }

            return DoneOrder;
        }
        #endregion

        #region GET Picking Orders
        /// <summary>
        /// Lists picking orders for a warehouse, read from the query string. The flags choose the
        /// query in GetPickingOrders; results whose order is cancelled or closed are then removed.
        /// </summary>
        [Authorize]
        [Route("PrilenorGetAllPickingOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> PrilenorGetAllPickingOrdersByLoc(int warehouseId, bool IsPack, bool IsUnPick,
            bool IsTransfer)
        {
            var resp = new JsonOrderResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };
            try
            {
                // IsPack takes precedence over IsUnPick, which takes precedence over the default
                // query; IsTransfer matters only in the default branch.
                var orders = GetPickingOrders(warehouseId, IsPack, IsUnPick, IsTransfer)
                    .Where(x => x.a_order != null && x.a_order.IsCancelled == false && x.a_order.IsClosed == false)
                    .ToList();
                if (orders is {Count: > 0})
                {
                    resp.Success = true;
                    // OrderId and OrderNo in the response are the picking's id and RefNo, while
                    // ReservationNo is the order's RefNo. The destination code is looked up once
                    // per order.
                    resp.Orders = orders.Select(x => new JsonOrder
                    {
                        OrderId = x.PickingId,
                        OrderNo = x.RefNo,
                        CreatedDate = x.CreatedDate,
                        ReservationNo = x.a_order.RefNo,
                        ToLocation = AclHelper.GetWarehouseCode(x.a_order.DestinationWarehouseId),
                        Remark = x.Remark
                    }).ToList();
                }
                else
                {
                    // An empty list is reported as a failure with a message, unlike the serial
                    // lookups, which leave Message empty.
                    resp.Success = false;
                    resp.Message = "Orders not found";
                }
            }
            catch (Exception)
            {
                // The exception is discarded; the response carries only Success false.
                resp.Success = false;
                if (_userService.GetUserCompany()
                    .EnableDebugMode)
                {
                    Logger.Log(
                        _userService.GetUserCompanyId(),
                        "Picking",
                        "Error: [" + resp.Message + "]");
                }
            }


            return new JsonResult(resp);
        }

        /// <summary>
        /// Builds one of three filters. Pack selects picked pickings that are still open. UnPick
        /// selects pickings that are not picked and not issued, with at least one detail whose
        /// PickedQty exceeds IssuedQty: picked 5 and issued 2 is included, picked 5 and issued 5 is
        /// not. The default selects active, unpicked pickings whose order matches IsTransfer.
        /// </summary>
        public static List<a_picking> GetPickingOrders(int warehouseid, bool IsPack, bool UnPick, bool IsTransfer)
        {
            using var connection = new CyrivelDataEntities().Database.Connection;
            string query = null;
            if (IsPack)
            {
                query = @"select * from a_picking a
                        inner join a_order b on a.orderid = b.orderid
                        where a.isactive and a.ispicked and !a.isclosed and !a.isissued and !a.iscancelled and a.warehouseid = @warehouseid";
            }
            else if (UnPick)
            {
                query = @"select * from a_picking a
                        inner join a_order b on a.orderid = b.orderid
                        where !a.isissueddo and !a.isclosed and !a.isissued and !a.ispicked and !a.iscancelled and a.warehouseid = @warehouseid
                        and exists (select 1 from a_picking_detail c where c.pickingid = a.pickingid and c.pickedqty - c.IssuedQty > 0)";
            }
            else
            {
                query = @"select * from a_picking a
                        inner join a_order b on a.orderid = b.orderid
                        where a.isactive and !a.ispicked and !a.isclosed and !a.isissued and !a.iscancelled and a.warehouseid = @warehouseid and b.istransfer = @IsTransfer";
            }

            // Each row becomes a picking with its order attached; both parameters are supplied
            // every time, whichever query was chosen.
            var result = connection.Query<a_picking, a_order, a_picking>(query,
                    (header, order) =>
                    {
                        header.a_order = order;
                        return header;
                    },
                    param: new {warehouseid, IsTransfer}, splitOn: "OrderId").ToList();
            return result;
        }
        #endregion

        #region GET Picking Order SKUs
        /// <summary>
        /// Returns the picked, active, not yet issued serials for a comma-separated list of picking
        /// ids. Parsing and the ACL check behave as in the SKU lookup above.
        /// </summary>
        [Authorize]
        [Route("PrilenorGetPickingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> PrilenorGetPickingOrderSerials(JsonOrderQuery query)
        {
            var resp = new JsonSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "PrilenorGetPickingOrderSerials"
            };
            try
            {
                if (AclHelper.hasApiAccess(
                        _userService.GetUsername(),
                        _userService.GetUserCompanyId(),
                        ActionType.View.ToString(),
                        ControllerType.InventoryPicking.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // For example, "7,9" becomes [7, 9]; an empty or non-numeric piece throws and
                    // the exception message is returned.
                    var serials = GetPickingOrderSerials(query.Orders.Split(",").Select(int.Parse).ToList());
                    if (serials is {Count: > 0})
                    {
                        resp.Success = true;
                        // Qty is the item serial's quantity, while DisplayQty is derived from the
                        // picking serial's quantity, divided by the UOM multiplier when UOM
                        // conversion is on. Location is always the bin code here.
                        resp.SerialNos = serials.Select(serial => new JsonSerial
                        {
                            SerialNo = serial.a_item_serial.Serial,
                            ItemSerialId = serial.a_item_serial.ItemSerialId,
                            BinId = serial.a_item_serial.BinId,
                            ItemMasterId = serial.a_item_serial.ItemMasterId,
                            ItemUomId = serial.a_item_serial.ItemUomId,
                            EpcNo = serial.a_item_serial.EncodedEPC,
                            Qty = serial.a_item_serial.Qty,
                            DisplayQty = Cyrivel.Core.V2.Helpers.FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion && serial.a_item_serial.a_item_uom != null
                                ? serial.Qty / serial.a_item_serial.a_item_uom.Multiplier
                                : serial.Qty),
                            ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                            Description = serial.a_item_serial.a_item_master.Description,
                            ItemUomCode = serial.a_item_serial.ItemUomId != null
                                ? serial.a_item_serial.a_item_uom.Code
                                : null,
                            Batch = serial.a_item_serial.Batch,
                            OrderId = serial.a_picking_detail.PickingId,
                            Location = serial.a_item_serial.a_bin.Code
                        }).ToList();
                    }
                    else
                    {
                        // No serials gives Success false without a message.
                        resp.Success = false;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany()
                        .EnableDebugMode)
                        Logger.Log(
                            _userService.GetUserCompanyId(),
                            "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany()
                    .EnableDebugMode)
                    Logger.Log(
                        _userService.GetUserCompanyId(),
                        "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Selects picking serials that are picked, active and not issued for the given pickings.
        /// Table a is used only to match picking ids. Inner joins drop serials that lack a master,
        /// UOM or bin.
        /// </summary>
        private static List<a_picking_serial> GetPickingOrderSerials(List<int> pickingId)
        {
            using var connection = new CyrivelDataEntities().Database.Connection;
            var query = @"select c.*, b.*, d.*, e.*, f.*, g.* from a_picking a
                        inner join a_picking_detail b on a.PickingId = b.PickingId
                        inner join a_picking_serial c on c.PickingDetailId = b.PickingDetailId
                        inner join a_item_serial d on d.itemserialid = c.itemserialid
                        inner join a_item_master e on e.itemmasterid = d.itemmasterid
                        inner join a_item_uom f on f.itemuomid = d.itemuomid
                        inner join a_bin g on g.binid = d.binid
                        where c.IsPicked and c.IsActive and !c.IsIssued and a.PickingId in @Orders";
            // Links each picking serial to its detail and item serial, and the item serial to its
            // master, UOM and bin.
            var result = connection.Query<a_picking_serial, a_picking_detail, a_item_serial, a_item_master, a_item_uom,
                    a_bin,
                    a_picking_serial>(query, map: (header, pckdetail, itemserial, itemmaster, itemuom, bin) =>
                    {
                        header.a_item_serial = itemserial;
                        header.a_picking_detail = pckdetail;
                        itemserial.a_item_master = itemmaster;
                        itemserial.a_item_uom = itemuom;
                        itemserial.a_bin = bin;
                        return header;
                    }, param: new {Orders = pickingId}, splitOn: "PickingSerialId, PickingDetailId, ItemSerialId, ItemMasterId, ItemUomId, BinId")
                .ToList();

            return result;
        }
        #endregion
        
        #region Update Picking Serial
        /// <summary>
        /// Reverses picking for the scanned serials through UnpickPickingOrderSerials; any
        /// exception from it becomes the returned message.
        /// </summary>
        [Authorize]
        [Route("PrilenorUpdatePickingSerial")]
        [HttpPut]
        public async Task<JsonResult> PrilenorUpdatePickingSerial(JsonItemSerialList pickingList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            try
            {
                if (AclHelper.hasApiAccess(
                        _userService.GetUsername(),
                        _userService.GetUserCompanyId(),
                        ActionType.View.ToString(),
                        ControllerType.InventoryPicking.ToString(),
                        HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using var context = new CyrivelDataEntities();
                    await UnpickPickingOrderSerials(
                        _userService.GetUserId(),
                        _userService.GetUserCompanyId(),
                        pickingList.Warehouse.WarehouseId,
                        HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                    // Reached only if the unpick returned without throwing, that is after its
                    // scope completed.
                    resp.Success = true;
                    resp.Message = "Scanned serials has been unpicked successfully";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany()
                        .EnableDebugMode)
                        Logger.Log(
                            _userService.GetUserCompanyId(),
                            "Picking",
                            "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany()
                    .EnableDebugMode)
                    Logger.Log(
                        _userService.GetUserCompanyId(),
                        "Picking",
                        "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Undoes a pick in one transaction. It first detaches each scanned serial from its pallet
        /// chain, then clears the pick flags and moves the serials to staging. It recomputes the
        /// picking and order totals, marks both not picked, and hands the transaction records and
        /// log to a background task.
        /// </summary>
        private async Task UnpickPickingOrderSerials(int userId, int compId, int warehouseId, string ipAddress,
            string userName, JsonItemSerialList pickingList)
        {
            var txnOptions = new TransactionOptions {Timeout = TimeSpan.FromMinutes(5)};
            var Logger = new Cyrivel.Core.V2.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePickingOrderSerials",
                CompId = compId
            };

            // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below onto
            // other threads.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, txnOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    #region Check Items

                    // Shared by the background serial transactions of this call; each
                    // de-palletized serial gets its own id below.
                    var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    var logDescription = new List<string>();
                    var summaries = new List<SummaryModel>();
                    var dapper_order = new List<a_order>();
                    
                    var stagingBin = StandardHelper.GetStagingBinLocation(warehouseId);
                    // Unlike the pick, pallets are not filtered out, and item master and UOM are
                    // joined so the de-palletization log can show SKU and UOM codes.
                    var serialquery =
                        @"select * from a_item_serial a 
                                  inner join a_bin b on a.BinId = b.BinId 
                                  inner join a_zone c on b.ZoneId = c.ZoneId
                                  inner join a_warehouse d on c.warehouseid = d.warehouseid
                                  INNER JOIN a_item_master im ON a.ItemMasterId = im.ItemMasterId
                                  INNER JOIN a_item_uom iu ON a.ItemUomId = iu.ItemUomId
                                  where itemserialid in @Serial";
                    var result = connection.Query<a_item_serial, a_bin, a_zone,
                        a_warehouse,
                        a_item_master,
                        a_item_uom,
                        a_item_serial>(
                        serialquery, map: (header, bin, zone, warehouse, itemMaster, itemUom) =>
                        {
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            header.a_item_master = itemMaster;
                            header.a_item_uom = itemUom;
                            
                            return header;
                        },
                        param: new {Serial = pickingList.ItemSerialList.Select(x => x.ItemSerialId)}, splitOn: "BinId, ZoneId, WarehouseId, ItemMasterId, ItemUomId").ToList();
                    
                    // These ids drive the flag and bin updates; unknown ids have already dropped
                    // out in the query.
                    var serials = result.Select(s => s.ItemSerialId).ToList();
                    var itemMasters = result.Select(s => s.ItemMasterId.Value).Distinct().ToList();
                    
                    // unpallet 
                    foreach (var t in result.Where(s => s.ParentSerialId.HasValue))
                    {
                        var IsParent = t.ParentSerialId.HasValue;
                        var parentSerialId = t.ParentSerialId;

                        // Both transaction records for this child share this id.
                        var TransactionId2 = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        
                        while (IsParent)
                        {
                            var parentSerial = connection.QueryFirstOrDefault<a_item_serial>("SELECT * FROM a_item_serial WHERE ItemSerialId = @ParentId",
                                new {ParentId = parentSerialId});

                            // A missing ancestor ends the climb.
                            if (parentSerial is null)
                                break;

                            parentSerial.Qty -= t.Qty;
                            // True only on the first pass, when parentSerialId still equals the
                            // child's direct parent.
                            if (parentSerialId == t.ParentSerialId)
                            {
                                parentSerial.Packages = parentSerial.Packages - 1;
                            }

                            connection.Execute(
                                    "UPDATE a_item_serial SET Qty = @Qty, Packages = @Packages, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ItemSerialId",
                                    new
                                    {
                                        Qty = parentSerial.Qty,
                                        Packages = parentSerial.Packages,
                                        UpdatedDate = DateTime.Now,
                                        ItemSerialId = parentSerial.ItemSerialId
                                    });

                            IsParent = parentSerial.ParentSerialId.HasValue;

                            if (IsParent)
                            {
                                // An inactive ancestor has its parent link cleared in memory only.
                                // The next lookup then uses a null id, finds nothing and stops, so
                                // the climb never goes past an inactive serial.
                                if (parentSerial.IsActive == false)
                                {
                                    parentSerial.ParentSerialId = null;
                                }

                                parentSerialId = parentSerial.ParentSerialId;
                            }
                        } 
                        
                        // parentSerialId still holds the last ancestor reached, so this reloads
                        // the top of the chain, with its reduced Qty, for the log.
                        var palletSerial = connection.QueryFirstOrDefault<a_item_serial>(
                                "SELECT * FROM a_item_serial WHERE ItemSerialId = @ParentId",
                                new { ParentId = parentSerialId });
                        
                        // Packages is passed only for pallets, and the cast throws if it is null;
                        // the two calls differ only in their trailing serial id arguments.
                        InventoryHelper.UpdateSerialTransaction(TransactionId2, "De-Palletization",
                        t.ItemSerialId, t.IsPallet == true ? (int)t.Packages! : 0, t.Qty, warehouseId,
                        userId, String.Empty, TransactionType.AdjustmentOut, t.ItemSerialId, null, t.ParentSerialId);
                        
                        Logger.Log("De-Pallatization", "Serial De-Palletization [Pallet Serial: " + palletSerial!.Serial + "; Pallet Qty: " + palletSerial.Qty.ToString() + " Child Serial: " + t.Serial + "; Child Qty: " + t.Qty.ToString() + "; SKU: " + t.a_item_master.Code + "; UOM: " + t.a_item_uom.Code + "]");

                        InventoryHelper.UpdateSerialTransaction(TransactionId2, "De-Palletization",
                        t.ItemSerialId, t.IsPallet == true ? (int)t.Packages! : 0, t.Qty, warehouseId,
                        userId, String.Empty, TransactionType.AdjustmentOut, t.ParentSerialId, t.ItemSerialId, null);

                        // The child's link is removed only after the ancestors' totals were
                        // reduced, so the climb above could still follow it.
                        connection.Execute(
                                    "UPDATE a_item_serial SET ParentSerialId = NULL, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ItemSerialId",
                                    new
                                    {
                                        UpdatedDate = DateTime.Now,
                                        ItemSerialId = t.ItemSerialId
                                    });
                    }
                    #endregion

                    #region Update item serial
                    // Clears the pick flag and moves the serials to the same staging bin the pick
                    // used; IsReserved is left as it is.
                    connection.Execute(
                        "update a_item_serial set IsPicked = false, BinId = @BinId, UpdatedDate = @UpdatedDate where ItemSerialId in @Serial",
                        new
                        {
                            Serial = serials,
                            UpdatedDate = DateTime.Now,
                            BinId = stagingBin.BinId
                        });
                    #endregion

                    #region Update picking serial
                    // Only active rows that are currently picked are reset, so unpicking a serial
                    // that is not picked changes nothing here.
                    connection.Execute(
                        "update a_picking_serial set IsPicked = false, PickedBy = NULL, PickedDate = NULL where ItemSerialId in @Serial and IsActive and IsPicked",
                        new
                        {
                            Serial = serials,
                            UserId = userId
                        });
                    #endregion

                    #region Update picking
                    // Inner joins here, unlike the pick, leave out details without serials, so
                    // those details are not reloaded or bulk-written.
                    var pickquery = @"select * from a_picking a
                                      INNER JOIN a_order o ON a.OrderId = o.OrderId
                                      inner join a_picking_detail b on a.PickingId = b.PickingId
                                      inner join a_picking_serial c on b.PickingDetailId = c.PickingDetailId
                                      inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId
                                      inner join a_item_serial e on c.ItemSerialId = e.ItemSerialId where a.PickingId = @OrderId";
                    // Gives one picking per row, as in the pick; every row carries a serial, so no
                    // null check is needed.
                    var pickresult = connection.Query<a_picking, a_order, a_picking_detail, a_picking_serial,
                        a_order_detail, a_item_serial, a_picking>(
                        pickquery,
                        (header, order, detail, pckserial, orddtl, serial) =>
                        {
                            header.a_order = order;
                            header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                            header.a_picking_detail.Add(detail);
                            detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                            detail.a_picking_serial.Add(pckserial);
                            detail.a_order_detail = orddtl;
                            pckserial.a_item_serial = serial;
                            return header;
                        }, new {OrderId = pickingList.OrderId}, splitOn: "OrderId, PickingDetailId, PickingSerialId, OrderDetailId, ItemSerialId").ToList();
                    #endregion

                    #region Set a picking serial / picking detail / picking order picked to False if not picked picking detail
                    // Regroups rows into one picking with its details and their serials. If
                    // OrderId matches no picking, pckorder is null and the next statements throw,
                    // rolling back the scope.
                    var pckorder = pickresult.GroupBy(x => x.PickingId).Select(g =>
                    {
                        var a_picking = g.First();
                        a_picking.a_picking_detail = g
                            .ToList()
                            .Select(p => p.a_picking_detail.Single()).ToList()
                            .GroupBy(a => a.PickingDetailId)
                            .Select(v =>
                            {
                                var a_picking_detail = v.First();
                                a_picking_detail.a_picking_serial = v.Select(b => b.a_picking_serial.Single())
                                    .ToList();
                                return a_picking_detail;
                            }).ToList();
                        return a_picking;
                    }).FirstOrDefault();

                    var orderTranPick = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pckorder);

                    foreach (var pd in pckorder.a_picking_detail.ToList())
                    {
                        // Recomputed from the flags just reset; for example, picked serials of 5
                        // and 3 with the 3 unpicked leave 5.
                        pd.PickedQty = pd.a_picking_serial.Where(x => x.IsPicked && x.IsActive).Sum(s => s.Qty);
                        pd.a_picking_serial.ToList().ForEach(y =>
                            logDescription.Add("Serial [" + y.a_item_serial.Serial + "] unpicked by " + userName));
                        pd.UpdatedBy = userId;
                        pd.UpdatedDate = DateTime.Now;
                    }

                    // Any unpick leaves the picking not picked, whatever PickedQty remains.
                    pckorder.IsPicked = false;

                    if (pckorder.IsPicked)
                    {
                        pckorder.PickedBy = null;
                        pckorder.PickedDate = null;
                        pckorder.UpdatedBy = userId;
                        pckorder.UpdatedDate = DateTime.Now;
                    }

                    connection.BulkUpdate(pckorder).AlsoBulkUpdate(x => x.a_picking_detail).AlsoBulkUpdate(x =>
                        x.a_picking_detail.Select(y => y.a_order_detail));
                    #endregion

                    // Step2 gets the picking after its details were recomputed and written, paired
                    // with the Step1 snapshot taken before.
                    orderTranPick = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep2Async(orderTranPick, null, null, pckorder);
                    #region Order picking

                    var orderquery =
                        "select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where b.OrderId = @OrderId";
                    // Reloads the order with all its details and their picking details, so the
                    // totals below include other pickings of the same order.
                    var orderresult = connection.Query<a_order, a_order_detail, a_picking_detail, a_order>(orderquery,
                            (header, detail, pckdetail) =>
                            {
                                header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                detail.a_picking_detail.Add(pckdetail);
                                header.a_order_detail.Add(detail);
                                return header;
                            }, new {OrderId = pckorder.OrderId}, splitOn: "OrderDetailId, PickingDetailId").ToList()
                        .GroupBy(x => x.OrderId).Select(g =>
                        {
                            var a_order = g.First();
                            a_order.a_order_detail = g
                                .ToList()
                                .Select(p => p.a_order_detail.Single()).ToList()
                                .GroupBy(a => a.OrderDetailId)
                                .Select(v =>
                                {
                                    var a_order_detail = v.First();
                                    a_order_detail.a_picking_detail = v
                                        .Select(i => i.a_picking_detail.Single()).ToList();
                                    return a_order_detail;
                                }).ToList();
                            return a_order;
                        }).ToList();

                    var orderTranOrder = new OrderTransactionModel();

                    // No per-order Step1 snapshot is taken here; Step2 receives the running
                    // orderTranOrder.
                    foreach (var o in orderresult)
                    {
                        foreach (var od in o.a_order_detail.Where(x => x.IsActive))
                        {
                            // Uses the same sum as the pick, now over the reduced picking-detail
                            // totals.
                            od.PickedQty = od.a_picking_detail.Where(x => x.IsActive).Sum(x => x.PickedQty);
                            od.UpdatedBy = userId;
                            od.UpdatedDate = DateTime.Now;
                        }

                        // The order is always marked not picked, and its picker and pick date are
                        // cleared.
                        o.IsPicked = false;
                        o.PickedBy = null;
                        o.PickedDate = null;
                        o.UpdatedBy = userId;
                        o.UpdatedDate = DateTime.Now;
                        dapper_order.Add(o);
                        orderTranOrder = await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionStep2Async(orderTranOrder, null, o);
                    }
                    #endregion

                    #region Update Summary
                    // One record per scanned serial, pallet children included, with the origin bin
                    // loaded before the move and the type PickingUnpick. A serial not in this
                    // picking makes FirstOrDefault return null and the access throw.
                    var transactions = result.Select(y => new TransactionModel
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = pckorder.WarehouseId,
                        TransactionId = pckorder.a_picking_detail
                            .SelectMany(x => x.a_picking_serial)
                            .FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).PickingSerialId,
                        OriginBin = y.a_bin.BinId,
                        DestinationBin = stagingBin.BinId,
                        OriginZone = y.a_bin.ZoneId,
                        DestinationZone = stagingBin.ZoneId,
                        OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                        TransactionType = TransactionType.PickingUnpick
                    }).ToList();
                    #endregion

                    connection.BulkUpdate(dapper_order).AlsoBulkUpdate(x => x.a_order_detail);
                    #region Log/Trans

                    // Not awaited; this runs after the method returns and records the reversal as
                    // PickingReverse.
                    Task.Run(async () =>
                    {
                        await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(
                            new List<OrderTransactionModel>
                            {
                                orderTranPick,
                                orderTranOrder

                            }, userId, User.Identity.Name, HttpContext.Connection.RemoteIpAddress.ToString(), compId,
                            OperationType.PickingReverse);

                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);

                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, compId);

                        Logger.Log(TransactionType.Picking.ToString(), logDescription);
                    });

                    #endregion
                }

                // Commits all unpick writes, including the pallet quantity changes, only when
                // every step above succeeded.
                scope.Complete();
            }
        }
        #endregion
    }
}
