/*
 * Serves HTTP endpoints under api/v2/Data that read and adjust warehouse records: serials, item
 * masters, units of measure, bins, warehouses, printing templates and pending receiving counts. It
 * also runs maintenance routines that recompute picking and order status, post receiving totals to
 * an integration, rebuild inventory summaries, create default zones and bins, and register
 * modules. Each request builds its own database access, either an Entity Framework context or the
 * raw connection of a fresh context used through Dapper, inside a using block. Most endpoints
 * first ask AclHelper.hasApiAccess whether the caller's username, company and IP may act, then
 * report the outcome in the Success and Message fields of a response object, so caught errors come
 * back inside a normal JSON body. Where failures are logged, LogHelper writes them only when the
 * caller's company has EnableDebugMode set.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using IntegrationHelper = Cyrivel.Core.Helpers.IntegrationHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using UtilitiesHelper = Cyrivel.Core.Helpers.UtilitiesHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using System.Data.Entity;
using JsonDataClass;
using Cyrivel.Api.Middleware;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// Routes resolve to api/v2/Data/&lt;action&gt;, because [controller] takes the class name
    /// without its Controller suffix. ApiExplorerSettings with IgnoreApi keeps every action out of
    /// the API explorer, so these routes stay out of the generated Swagger description even though
    /// most actions carry SwaggerOperation summaries. The Route and Http attributes on each action
    /// decide both the path and the verb, and two actions share one route that is told apart only
    /// by GET versus PUT.
    /// </summary>
    [Route("api/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id, company and company id. Actions call it again
        /// each time they need a value instead of caching the result, so one request may ask the
        /// service for the company several times.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service through dependency injection. The controller holds no other
        /// per-instance state, so each request works only with the rows it loads itself.
        /// </summary>
        public DataController(IUserService userService)
        {
            _userService = userService;
        }

        // Update Picking
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CheckPickingOrders")]
        [HttpPost]
        public async Task<JsonResult> CheckPickingOrders()
        {
            // Initialize JSON message and check access
            var resp = new JsonBatchResponse() { };
            // Recomputes IsPicked, IsIssued and IsIssuedDO for every active picking order created
            // inside a fixed date window written into the SQL. It writes those headers back in one
            // bulk update, then repeats the same recomputation for the orders those pickings
            // belong to and bulk-updates them as well. The logger built here is only used in the
            // catch block, and only when the company has debug mode enabled.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CheckPickingOrders"
            };

            // Any exception from the queries or either bulk update lands in the catch below and
            // becomes Success false with the exception text. No transaction is opened here, so if
            // the order update fails, the picking update already written stays applied.
            try
            {
                // The connection is taken from a new entity context and handed to Dapper. Dapper
                // opens a closed connection for the length of each call, and the using block
                // disposes the connection when control leaves it.
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {

                    using (var db = new CyrivelDataEntities())
                    {
                        // These variables are shared by both loops below. Each is assigned before
                        // it is read in every iteration, so a serial found for one picking or
                        // order never carries over to the next.
                        a_picking_serial lastPickedSerial = null;
                        a_picking_serial lastIssuedSerial = null;
                        // Produces one row per picking, detail and serial combination. The inner
                        // join drops pickings with no detail, the left join keeps details that
                        // have no serial, and only active pickings created inside the fixed window
                        // are read.
                        var sql = "select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId left join a_picking_serial d on d.PickingDetailId = b.PickingDetailId where a.CreatedDate >= '2024-04-29' and a.CreatedDate < '2024-05-21' and a.IsActive";
                        // Dapper's multi-map builds fresh header, detail and serial objects for
                        // every row. Each returned header therefore holds exactly one detail, and
                        // that detail at most one serial. The grouping below stitches these
                        // per-row objects back into full pickings.
                        var results = conn.Query<a_picking, a_picking_detail, a_picking_serial, a_picking>(sql, (header, detail, pckserial) =>
                        {
                            // An object built by Dapper may carry a null collection, so the list
                            // is created before this row's single detail is added.
                            header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                            header.a_picking_detail.Add(detail);
                            // The serial list is created even when the row has no serial, so later
                            // code can call Count and SelectMany on every detail without null
                            // checks.
                            detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                            // A left-joined row with no serial gives a null serial here. Skipping
                            // it keeps the detail's list empty instead of holding a null entry.
                            if (pckserial is not null)
                            {
                                detail.a_picking_serial.Add(pckserial);
                            }
                            return header;
                        }, splitOn: "PickingDetailId, PickingSerialId").ToList();
                        // Folds the row objects into one picking per PickingId. Example: a picking
                        // with detail D1 (serials S1 and S2) and detail D2 (no serial) arrives as
                        // three rows. Grouping by PickingId gives one group of three headers, and
                        // the first header is kept and given the merged details.
                        var pickingOrders = results
                            .GroupBy(p => p.PickingId)
                            .Select(g =>
                            {
                                var order = g.First();
                                // Takes the single detail from each row's header, then groups
                                // those details by PickingDetailId. In the example, D1 appears
                                // twice and D2 once, giving two details.
                                order.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList()
                                    .GroupBy(x => x.PickingDetailId)
                                    .Select(v =>
                                    {
                                        var detail = v.First();
                                        // A detail with no serial comes from exactly one
                                        // left-joined row, so its list stays empty. Otherwise
                                        // every row in the group contributes its one serial, which
                                        // gives D1 the list S1, S2 in the example.
                                        if (detail.a_picking_serial.Count != 0)
                                        {
                                            detail.a_picking_serial = v.Select(x => x.a_picking_serial.Single()).ToList();
                                        }
                                        return detail;
                                    }).ToList();
                                return order;
                            }).ToList();

                        // The per-picking recomputation, the bulk updates and the order query all
                        // run only when the window yields at least one picking. This also means
                        // the order query never receives an empty OrderIds list.
                        if (pickingOrders.Count > 0)
                        {
                            foreach (var picking in pickingOrders)
                            {
                                // A picking counts as picked when every active detail has
                                // PickedQty at or above Qty. Example: details at Qty 5 / PickedQty
                                // 5 and Qty 3 / PickedQty 2 leave 0 and 1 outstanding, so IsPicked
                                // is false. A picking whose details are all inactive gets true,
                                // because All on an empty sequence returns true. The flag is
                                // recomputed each run, so it can also turn from true back to
                                // false.
                                picking.IsPicked = picking.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);

                                if (picking.IsPicked)
                                {
                                    // The picker and pick time come from the serial with the
                                    // latest PickedDate across all details, inactive details
                                    // included. If the picking has no serials at all, the PickedBy
                                    // and PickedDate loaded from the database stay as they are.
                                    lastPickedSerial = picking.a_picking_detail.SelectMany(x => x.a_picking_serial).OrderByDescending(x => x.PickedDate).FirstOrDefault();
                                    if (lastPickedSerial != null)
                                    {
                                        picking.PickedBy = lastPickedSerial.PickedBy;
                                        picking.PickedDate = lastPickedSerial.PickedDate;
                                    }
                                }

                                // Same rule with IssuedQty: every active detail must have
                                // IssuedQty at least equal to Qty.
                                picking.IsIssued = picking.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.IssuedQty <= 0);

                                if (picking.IsIssued)
                                {
                                    // The issuer and issue time come from the serial with the
                                    // latest IssuedDate. That serial is chosen separately from the
                                    // picked one, so the two sets of fields may come from
                                    // different serials.
                                    lastIssuedSerial = picking.a_picking_detail.SelectMany(x => x.a_picking_serial).OrderByDescending(x => x.IssuedDate).FirstOrDefault();
                                    if (lastIssuedSerial != null)
                                    {
                                        picking.IssuedBy = lastIssuedSerial.IssuedBy;
                                        picking.IssuedDate = lastIssuedSerial.IssuedDate;
                                    }
                                }

                                // Same test with IssuedDOQty. Unlike the two checks above, no
                                // serial is consulted here, and the fields below receive the fixed
                                // value 1 and the current time.
                                picking.IsIssuedDO = picking.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.IssuedDOQty <= 0);

                                if (picking.IsIssuedDO)
                                {
                                    picking.IssuedDOBy = 1;
                                    // DateTime.Now is the server's local time. It is stamped again
                                    // on every run while the condition holds, so a picking already
                                    // marked gets a new IssuedDODate each time the endpoint runs.
                                    picking.IssuedDODate = DateTime.Now;
                                }
                            }

                            // Writes all loaded picking headers back in one Dapper Plus bulk
                            // update, including headers whose flags did not change. This must
                            // happen before the order step only in the sense that an exception
                            // here skips the order update entirely.
                            conn.BulkUpdate(pickingOrders);

                            // Update the orders of the picking orders
                            var order_results = conn.Query<a_order, a_order_detail, a_order>("select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId where b.OrderId in @OrderIds", (header, detail) =>
                            {
                                // Same one-detail-per-row pattern as the picking query. The inner
                                // join means orders without any detail are not returned and so are
                                // not updated.
                                header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                header.a_order_detail.Add(detail);
                                return header;
                            }, new { OrderIds = pickingOrders.Select(x => x.OrderId) }, splitOn: "OrderDetailId").ToList();
                            // Dapper expands the OrderIds sequence into an IN list. An order
                            // referenced by several pickings is listed more than once, which the
                            // IN match ignores. Grouping by OrderId then rebuilds one order object
                            // with all of its details.
                            var orders = order_results
                                .GroupBy(x => x.OrderId)
                                .Select(g =>
                                {
                                    var order = g.First();
                                    // Each row's header carries exactly one detail, so Single
                                    // collects one detail per row. Order details have no serial
                                    // level to merge.
                                    order.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList();
                                    return order;
                                })
                                .ToList();

                            foreach (var order in orders)
                            {
                                // Collects the serials of every picking in the window that belongs
                                // to this order. An order split across two pickings therefore
                                // takes the latest serial from either of them.
                                var orderSerials = pickingOrders.Where(p => p.OrderId == order.OrderId).SelectMany(p => p.a_picking_detail).SelectMany(x => x.a_picking_serial).ToList();
                                lastPickedSerial = orderSerials.OrderByDescending(x => x.PickedDate).FirstOrDefault();
                                lastIssuedSerial = orderSerials.OrderByDescending(x => x.IssuedDate).FirstOrDefault();

                                // Computed from the order's own detail quantities, not from the
                                // picking flags. An order is picked only when every active order
                                // detail has PickedQty at least equal to Qty, even if all of its
                                // pickings are already marked picked.
                                order.IsPicked = order.a_order_detail.Where(s => s.IsActive).All(x => x.Qty - x.PickedQty <= 0);

                                // The picker is copied only when the order is picked and some
                                // picking serial exists. Otherwise the loaded PickedBy and
                                // PickedDate stay unchanged.
                                if (order.IsPicked && lastPickedSerial != null)
                                {
                                    order.PickedBy = lastPickedSerial.PickedBy;
                                    order.PickedDate = lastPickedSerial.PickedDate;
                                }

                                // Issued status follows the same quantity rule with IssuedQty. The
                                // issuer comes from the serial with the latest IssuedDate among
                                // this order's picking serials.
                                order.IsIssued = order.a_order_detail.Where(s => s.IsActive).All(x => x.Qty - x.IssuedQty <= 0);

                                if (order.IsIssued && lastIssuedSerial != null)
                                {
                                    order.IssuedBy = lastIssuedSerial.IssuedBy;
                                    order.IssuedDate = lastIssuedSerial.IssuedDate;
                                }

                                // As with the picking headers, the IssuedDO fields take the fixed
                                // value 1 and the current time, restamped on every run while all
                                // active details are covered.
                                order.IsIssuedDO = order.a_order_detail.Where(s => s.IsActive).All(x => x.Qty - x.IssuedDOQty <= 0);

                                if (order.IsIssuedDO)
                                {
                                    order.IssuedDOBy = 1;
                                    order.IssuedDODate = DateTime.Now;
                                }
                            }

                            // Sent after the picking update. If this call throws, the picking
                            // changes already written remain and the catch reports the failure.
                            conn.BulkUpdate(orders);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                // Only the top-level exception message is returned; inner exception details are
                // not included.
                resp.Message = ex.Message;

                // The error is written to the log only when the caller's company has
                // EnableDebugMode turned on. Otherwise it appears only in the response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            // JsonResult is sent with HTTP 200 whether or not the work succeeded, so callers must
            // read Success.
            return new JsonResult(resp);
        }

        // Update Garvonia Receiving Integration
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("ManualGarvoniaRcvIntg")]
        [HttpPost]
        public async Task<JsonResult> ManualGarvoniaRcvIntg()
        {
            // Initialize JSON message and check access
            var resp = new JsonBatchResponse() { };
            // Posts receiving results to the integration. Every receiving created on or after a
            // fixed date in the SQL that has some positive received quantity is sent as one
            // request, listing item codes with summed quantities at the receiving's warehouse.
            // Nothing here records which receivings were already sent, so running it twice posts
            // them twice.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualGarvoniaRcvIntg"
            };

            // An exception in any step, including a failed post, stops the loop. Receivings posted
            // before the failure stay posted, and the remaining ones are skipped.
            try
            {
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Reads header and detail columns as one row per detail. No IsActive
                        // filter is applied to either table, so inactive receivings and details
                        // are included. The result is not materialized here and is enumerated once
                        // by the grouping below.
                        var results = conn.Query<a_receiving, a_receiving_detail, a_receiving>("select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.CreatedDate >= '2024-05-01'", (rcv_header, rcv_detail) =>
                        {
                            rcv_header.a_receiving_detail = rcv_header.a_receiving_detail ?? new List<a_receiving_detail>();
                            rcv_header.a_receiving_detail.Add(rcv_detail);
                            return rcv_header;
                        }, splitOn: "ReceivingDetailId");

                        // Rebuilds one receiving per ReceivingId from the per-row headers, each of
                        // which holds the single detail of its row.
                        var receivings = results
                            .GroupBy(p => p.ReceivingId)
                            .Select(g =>
                            {
                                var groupedPost = g.First();
                                groupedPost.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList();
                                return groupedPost;
                            }).ToList();

                        if (receivings.Count > 0)
                        {
                            foreach (var rcv in receivings)
                            {
                                // A receiving where no detail has a positive ReceivedQty is
                                // skipped, and nothing is posted for it.
                                if (rcv.a_receiving_detail.Any(x => x.ReceivedQty > 0))
                                {
                                    // Items are grouped by ItemMasterId and their received
                                    // quantities summed. Example: details for item 7 with 2 and 3
                                    // and for item 9 with 0 become one entry for item 7 with qty
                                    // 5, because item 9 is dropped by the filter before grouping.
                                    // Each entry makes two helper lookups, one for the item code
                                    // and one for the warehouse code. All entries share the same
                                    // location.
                                    var model = new ItemReceiptModel
                                    {
                                        poid = rcv.ReceivingRefNo,
                                        items = rcv.a_receiving_detail.Where(x => x.ReceivedQty > 0)
                                            .GroupBy(x => x.ItemMasterId)
                                            .Select(x => new ItemDetailsModel()
                                            {
                                                item_id = StandardHelper.GetItemMaster(x.FirstOrDefault().ItemMasterId).Code,
                                                location = StandardHelper.GetWarehouse(rcv.WarehouseId).Code,
                                                qty = x.Sum(s => s.ReceivedQty)
                                            }).ToList()
                                    };

                                    // The company and user ids are fixed, so the post is made
                                    // under those ids whatever the caller's own identity is.
                                    var integrationModel = new IntegrationModel()
                                    {
                                        CompId = 1, //company 1 HQ
                                        UserId = 1, // admin
                                        ItemReceiptModel = model
                                    };

                                    // Posts are awaited one at a time. Receivings are therefore
                                    // sent in grouping order, and a slow call delays the next one.
                                    var integrationResponse = await IntegrationHelper.PostDataAsync(integrationModel);
                                    bool response_garvonia = integrationResponse.Success;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops processing at the current receiving and reports that exception's
                // message.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Update Inventory Summary
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("InventoryCalculate")]
        [HttpPost]
        public async Task<JsonResult> InventoryCalculate()
        {
            // Initialize JSON message and check access
            var resp = new JsonBatchResponse() { };
            // Rebuilds inventory summaries for every item-and-bin pair that currently has serials.
            // It collects the distinct pairs from all item serials and passes them, with the
            // caller's company id, to InventoryHelper.UpdateSummary2, which does the actual
            // recalculation. The action name given to the logger is InventoryCalculateTest.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "InventoryCalculateTest"
            };

            // Failures in the query or in the helper become Success false with the exception
            // message.
            try
            {
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Loads every item serial joined to its bin and zone, with no status
                        // filter. Disposed, issued or inactive serials therefore also contribute
                        // pairs. Serials whose bin or zone row is missing drop out through the
                        // inner joins.
                        var results = conn.Query<a_item_serial, a_bin, a_zone, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId", (header, bin, zone) =>
                        {
                            // Each row's bin gets its zone attached, so the summary helper can
                            // reach bin.a_zone without another query.
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            return header;
                        }, splitOn: "BinId, ZoneId");

                        // Produces one SummaryModel per distinct ItemMasterId and BinId. Example:
                        // five serials of item 3 in bin 10 and one in bin 11 give two models, (3,
                        // bin 10) and (3, bin 11). Quantities are not summed here.
                        var summaryList = results.GroupBy(x => new { x.ItemMasterId, x.BinId })
                            .Select(f => new SummaryModel
                            {
                                Bin = f.FirstOrDefault().a_bin,
                                ItemMasterId = f.FirstOrDefault().ItemMasterId,
                            })
                            .ToList();

                        // Serials without an item master would form groups with a null
                        // ItemMasterId, and those groups are removed. The filter is lazy and runs
                        // only when the helper enumerates it.
                        var summaryList_update = summaryList.Where(x => x.ItemMasterId != null);
                        InventoryHelper.UpdateSummary2(summaryList_update, _userService.GetUserCompanyId());

                        // Reported as updated as soon as the helper returns without throwing.
                        resp.Success = true;
                        resp.Message = "Updated";
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Manual Bulk Update Warehouse Bin
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateWarehouseBin")]
        [HttpPost]
        public async Task<JsonResult> UpdateWarehouseBin()
        {
            // Initialize JSON message and check access
            var resp = new JsonBatchResponse() { };
            // Gives each active warehouse that has no zone a default zone holding three staging
            // bins, one each for receiving, picking and issuance. A warehouse that already has at
            // least one zone is left alone, so repeated calls add nothing for it.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateWarehouseBin"
            };

            // All new zones are tracked by this one context and saved together at the end.
            using (var db = new CyrivelDataEntities())
            {
                // Only active warehouses are considered; an inactive warehouse never gets a
                // default zone.
                var warehouseListing = db.a_warehouse.Where(x => x.IsActive).ToList();

                foreach (var warehouse in warehouseListing)
                {
                    // A warehouse needs setup when its zone collection is null or empty. One
                    // existing zone, active or not, is enough to skip it.
                    if (warehouse.a_zone == null || warehouse.a_zone.Count == 0)
                    {
                        // The zone code and description are the warehouse code plus " zone", and
                        // the bin codes follow the same pattern. Example: warehouse WH1 gets zone
                        // "WH1 zone" and bins "WH1 Receiving Bin", "WH1 Picking Bin" and "WH1
                        // Issuance Bin".
                        var zone = new a_zone
                        {
                            WarehouseId = warehouse.WarehouseId,
                            Code = warehouse.Code + " zone",
                            Description = warehouse.Code + " zone",
                            IsActive = true,
                            CreatedBy = 1, // admin
                            CreatedDate = DateTime.Now,
                            a_bin = new List<a_bin>
                            {
                                new a_bin
                                {
                                    // Each bin uses BinTypeId 1 and capacity method SERIAL, and
                                    // exactly one staging flag is set per bin. The bins get their
                                    // ZoneId from the zone they are nested in when the graph is
                                    // saved.
                                    BinTypeId = 1,
                                    Code = warehouse.Code + " Receiving Bin",
                                    Description = warehouse.Code + " Receiving Bin",
                                    CapacityMethod = "SERIAL",
                                    IsActive = true,
                                    CreatedBy = 1, // admin
                                    CreatedDate = DateTime.Now,
                                    IsReceivingStaging = true
                                },
                                new a_bin
                                {
                                    BinTypeId = 1,
                                    Code = warehouse.Code + " Picking Bin",
                                    Description = warehouse.Code + " Picking Bin",
                                    CapacityMethod = "SERIAL",
                                    IsActive = true,
                                    CreatedBy = 1, // admin
                                    CreatedDate = DateTime.Now,
                                    IsPickingStaging = true
                                },
                                new a_bin
                                {
                                    BinTypeId = 1,
                                    Code = warehouse.Code + " Issuance Bin",
                                    Description = warehouse.Code + " Issuance Bin",
                                    CapacityMethod = "SERIAL",
                                    IsActive = true,
                                    CreatedBy = 1, // admin
                                    CreatedDate = DateTime.Now,
                                    IsIssuanceStaging = true
                                }
                            }
                        };

                        // Adding the zone also adds the three bins in its a_bin collection,
                        // because Entity Framework inserts the whole new object graph.
                        db.a_zone.Add(zone);
                    }
                }

                // One save writes every new zone and bin from this call. Entity Framework runs it
                // as a single transaction, so if it fails, none of this call's rows are stored.
                await db.SaveChangesAsync();
            }

            return new JsonResult(resp);
        }

        // Add Required Modules
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateModules")]
        [HttpPost]
        public async Task<JsonResult> GenerateModules()
        {
            // Initialize JSON message and check access
            var resp = new JsonBatchResponse() { };
            // Makes sure every ControllerType value has a module and a matching public action. For
            // each enum value with no module whose Controller equals the value's name, it inserts
            // a module for the caller's company, then an action linked to that module.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateModules"
            };

            // This action checks the DataApi action type on the Data controller, which is a
            // different permission from the EditData / Item check used by the lookup endpoints
            // below. Denied callers get "Not authenticated!" before any database work.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // All modules are loaded once, across every company. The existence check below
                    // therefore skips an enum value if any module row has that Controller name,
                    // regardless of its CompanyId.
                    var moduleListing = await db.a_module.ToListAsync();

                    // Enum values are visited in their numeric order, and each value is checked
                    // and created independently of the others.
                    foreach (ControllerType type in Enum.GetValues(typeof(ControllerType)))
                    {
                        if (moduleListing.FirstOrDefault(x => x.Controller == type.ToString()) == null)
                        {
                            // Name comes from GetStringSlow on the enum value, while Controller
                            // holds its plain ToString. The lookup above therefore keys on the
                            // enum name, not on Name.
                            var module = new a_module
                            {
                                CompanyId = _userService.GetUserCompanyId(),
                                Name = type.GetStringSlow(),
                                Controller = type.ToString(),
                                IsHHT = true,
                                IsActive = true,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                            };

                            db.a_module.Add(module);
                            // This save must come before the action is built. The database assigns
                            // ModuleId on insert and Entity Framework copies it back into module,
                            // which lets the action below reference it. Without this save,
                            // ModuleId would still hold its default.
                            await db.SaveChangesAsync();

                            var action = new a_action
                            {
                                CompanyId = _userService.GetUserCompanyId(),
                                Name = type.ToString(),
                                ModuleId = module.ModuleId,
                                IsPublic = true,
                                IsActive = true,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                            };

                            // The action takes the enum name and is marked public and active,
                            // linked through the ModuleId obtained above.
                            db.a_action.Add(action);
                            // Each new enum value costs two saves. A failure on a later value
                            // leaves the modules and actions already created for earlier values in
                            // place.
                            await db.SaveChangesAsync();
                        }
                    }

                    resp.Success = true;
                    resp.Message = "Successfully updated";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get itemMaster by code
        [Authorize]
        [Route("GetItemMasterByCode")]
        [HttpGet]
        public async Task<JsonResult> GetItemMasterByCode(string Code)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemMasterResponse() { };

            // Finds an item master by code and returns its code, id and first unit of measure. The
            // lookup first tries an active item master whose Code equals the input. If that fails,
            // it looks for a barcode map row whose Barcode equals the input and then the item
            // master that row points to.
            try
            {
                // Requires EditData permission on the Item controller, the same check the other
                // lookup endpoints below use.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Only an active item master matches by code. An inactive one with the
                        // same code falls through to the barcode search.
                        var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == Code && x.IsActive);
                        if (itemMaster == null)
                        {
                            // The barcode map is searched with no active filter. A missing row and
                            // an ItemMasterId of 0 both count as not found.
                            var skuBarcode = await db.a_sku_barcode_map.FirstOrDefaultAsync(x => x.Barcode == Code);
                            // Example: a barcode row pointing to item master 42 gives itemmasterid
                            // 42 and a second lookup. No row gives 0 and the early "SKU not found"
                            // response.
                            var itemmasterid = skuBarcode?.ItemMasterId ?? 0;
                            if (itemmasterid > 0)
                            {
                                // This lookup has no IsActive filter, so a barcode can resolve to
                                // an inactive item master.
                                itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.ItemMasterId == itemmasterid);
                            }
                            else
                            {
                                // The request fails only when neither the code nor any barcode
                                // matches.
                                resp.Success = false;
                                resp.Message = "SKU: " + Code + " not found";
                                return new JsonResult(resp);
                            }
                        }

                        // itemMaster can still be null when a barcode row points to an id that has
                        // no item master. That case is answered with Success true and Item null,
                        // not as an error.
                        if (itemMaster != null)
                        {
                            // IsActive is reported as true here even for an inactive item master
                            // reached through a barcode. ItemUomId is the first unit in the item's
                            // collection, or 0 when it has none.
                            resp.Item = new JsonItemMaster
                            {
                                IsActive = true,
                                ItemMasterCode = itemMaster.Code,
                                ItemMasterId = itemMaster.ItemMasterId,
                                ItemUomId = itemMaster.a_item_uom?.FirstOrDefault()?.ItemUomId ?? 0,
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
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                // Errors from this action are returned without debug logging.
                resp.Message = ex.Message;
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the encoded EPCs of one SKU's serials that are in stock in one warehouse. A serial
        /// must be active and received, and must not be issued, disposed, written off, or in
        /// transit to disposal or write-off. Both ids arrive as strings and are passed to the query
        /// unchanged as parameters.
        /// </summary>
        [Authorize]
        [Route("GetEpcBySkuId")]
        [HttpGet]
        public async Task<JsonResult> GetEpcBySkuId(string WarehouseId, string SkuId)
        {
            // Initialize JSON message and check access
            var resp = new JsonEpcListResponse() { };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Raw SQL runs through Dapper on a connection from a new context, and the
                    // using block closes it.
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {

                        // The SQL is assembled from fixed fragments only. Both input values reach
                        // the database as the @Id and @Warehouse parameters.
                        StringBuilder sql = new StringBuilder();

                        sql.Append("SELECT a.EncodedEPC FROM a_item_serial a ");
                        sql.Append("INNER JOIN a_item_master b ON a.ItemMasterId = b.ItemMasterId ");
                        sql.Append("INNER JOIN a_bin c ON a.BinId = c.BinId ");
                        sql.Append("INNER JOIN a_zone d ON c.ZoneId = d.ZoneId ");
                        // Unlike several other lookups here, missing, reserved, picked, and loan-
                        // or transfer-transit serials are not excluded by this filter.
                        sql.Append("WHERE a.IsActive AND a.IsReceived AND NOT a.IsIssued AND NOT a.IsDisposed AND NOT a.IsDisposalTransit AND NOT a.IsWriteOff AND NOT a.IsWriteOffTransit ");
                        sql.Append("AND b.IsActive AND b.ItemMasterId = @Id ");
                        // The warehouse is matched through the serial's bin and zone, so a serial
                        // whose bin has no zone row is never returned.
                        sql.Append("AND d.WarehouseId = @Warehouse");

                        var item_epc = await conn.QueryAsync<string>(sql.ToString(), new { Id = SkuId, Warehouse = WarehouseId });

                        // With no match, EpcList keeps its initial value while Success is still
                        // true, so an empty result is not an error.
                        if (item_epc.Any())
                        {
                            resp.EpcList = item_epc.AsList();
                        }

                        resp.Success = true;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
            }

            return new JsonResult(resp);
        }

        // Get Validated Serial Numbers (Get all serials that are not disposed, missing or issued)
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllSerials()
        {
            // Initialize JSON message and check access
            var resp = new JsonItemSerialResponse() { };
            // Returns every serial that is in stock anywhere: active, received, and not disposed,
            // issued, missing, in disposal transit, written off or in write-off transit. The whole
            // result is loaded, and each serial's item master, unit and warehouse are read through
            // navigation properties while the context is still open.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The filters run in the database. There is no warehouse or company
                        // filter, so every matching serial in the table is returned.
                        var serialListing = await db.a_item_serial.Where(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit).ToListAsync();

                        // ToListAsync returns an empty list rather than null when nothing matches.
                        // An empty table therefore yields Success true with an empty SerialNos.
                        if (serialListing != null)
                        {
                            var serialList = new List<JsonItemSerial>();
                            foreach (var sn in serialListing)
                            {
                                // Each serial reads a_item_master, a_item_uom and
                                // a_bin.a_zone.a_warehouse. The unit code is null when the serial
                                // has no unit id, so the unit navigation is not touched in that
                                // case.
                                var result = new JsonItemSerial
                                {
                                    // Serial no
                                    SerialNo = sn.Serial,
                                    Qty = sn.Qty,
                                    // Item Master
                                    ItemMasterCode = sn.a_item_master.Code,
                                    Description = sn.a_item_master.Description,
                                    // Uom
                                    ItemUomCode = sn.ItemUomId == null ? null : sn.a_item_uom.Code,
                                    // Location
                                    WarehouseCode = sn.a_bin.a_zone.a_warehouse.Code
                                };
                                serialList.Add(result);
                            }
                            resp.SerialNos = serialList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serials not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get Validated Serial Numbers by location (Get all serials that are not disposed, missing or issued by location)
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByLoc(JsonOrderQuery query)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemSerialResponse() { };
            // Same in-stock list as GetAllSerials, limited to one warehouse and to serials whose
            // IsLoanTransit equals the flag in the request. A caller therefore gets either
            // loan-transit stock or the rest, never both at once. The action is bound to PUT so
            // that the query object travels in the request body.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerialsByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // When the warehouse cannot be resolved, the request fails early and names
                        // query.Warehouse.Code in the message.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Warehouse membership is tested through the serial's bin and zone, and
                        // loan-transit status must equal query.IsLoanTransit exactly.
                        var serialListing = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsLoanTransit == query.IsLoanTransit).ToListAsync();

                        if (serialListing != null)
                        {
                            var serialList = new List<JsonItemSerial>();
                            foreach (var sn in serialListing)
                            {
                                // No WarehouseCode is filled here, since every result belongs to
                                // the requested warehouse.
                                var result = new JsonItemSerial
                                {
                                    // Serial no
                                    SerialNo = sn.Serial,
                                    Qty = sn.Qty,
                                    // Item Master
                                    ItemMasterCode = sn.a_item_master.Code,
                                    Description = sn.a_item_master.Description,
                                    // Uom
                                    ItemUomCode = sn.ItemUomId == null ? null : sn.a_item_uom.Code,
                                };
                                serialList.Add(result);
                            }
                            resp.SerialNos = serialList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serials not found for selected location";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get Serial Number information
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerial")]
        [HttpGet]
        public async Task<JsonResult> GetSerial(string serialNo)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemSerialResponse() { };
            // Looks up one in-stock serial by serial number or encoded EPC. The serial must be
            // active and received, and must carry none of the disposed, missing, disposal-transit,
            // write-off, write-off-transit, loan-transit or issued flags.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The input is compared with both Serial and EncodedEPC. If several rows
                        // match, FirstOrDefaultAsync returns one of them, since no ordering is
                        // applied.
                        var serial = await db.a_item_serial.FirstOrDefaultAsync(x => (x.Serial == serialNo || x.EncodedEPC == serialNo) && x.IsActive && !x.IsDisposed && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsLoanTransit && !x.IsIssued && x.IsReceived);
                        if (serial != null)
                        {
                            // A serial in transfer transit or reserved is answered with Success
                            // true but no SerialNo. Callers must therefore check SerialNo as well
                            // as Success to tell such a serial from a usable one.
                            if (serial.IsTransferTransit || serial.IsReserved)
                            {
                                resp.Success = true;
                                return new JsonResult(resp);
                            }

                            // The unit code is null when the serial has no unit id, so a serial
                            // without a unit still returns its item details.
                            var item = new JsonItemSerial
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.ItemUomId == null ? null : serial.a_item_uom.Code,
                            };
                            resp.SerialNo = item;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + serialNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get Serial Number properties
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CheckSerial")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial(string serialNo)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemSerialResponse() { };
            // Returns a serial's item details whatever its stock state. It matches only Serial,
            // not the EPC, and requires only IsActive. Unlike GetSerial, it does not reject
            // issued, disposed or in-transit serials.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CheckSerial"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive);
                        if (serial != null)
                        {
                            var item = new JsonItemSerial
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.a_item_uom.Code,
                            };
                            resp.SerialNo = item;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + serialNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get Serial Number information by location
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemSerialResponse() { };
            // Looks up one serial in a given warehouse using stock flags chosen by the caller:
            // IsReceived, IsIssued, IsPallet and IsPicked must equal the request's values. Active
            // is always required, and disposed, missing, disposal-transit, reserved, write-off and
            // write-off-transit serials are always excluded. The action can also refuse a serial
            // that sits inside a pallet and can attach the item's unit conversions when the
            // company enables them.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        // All units of measure are loaded before the warehouse check and filtered
                        // in memory later for the conversion list.
                        var uomListing = await db.a_item_uom.ToListAsync();

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Example: a request with IsReceived true and IsPicked, IsIssued and
                        // IsPallet false finds a received, unpicked single serial. The same serial
                        // is not found when the request sets IsPicked true. The match uses Serial
                        // only, not EncodedEPC.
                        var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.Serial == query.SerialNo && x.IsReceived == query.IsReceived && x.IsActive && !x.IsDisposed && x.IsIssued == query.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsReserved && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsPallet == query.IsPallet && x.IsPicked == query.IsPicked);
                        if (serial != null)
                        {
                            // For merge or split requests, a serial with a ParentSerialId value is
                            // refused with an "is in pallet" message. Without IsMergeSplit, the
                            // parent is not checked.
                            if (query.IsMergeSplit)
                            {
                                if (serial.ParentSerialId.HasValue)
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + query.SerialNo + " is in pallet";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }

                            List<JsonUomModel> uomList = null;
                            // The conversion list is built only when the warehouse's company has
                            // EnableUOMConversion. The company is reached through the path
                            // warehouse, entity, entity group, company.
                            if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion)
                            {
                                // Keeps the active units whose item master code equals the
                                // serial's item master code, each with its Multiplier. Example: an
                                // item with units PCS (1) and BOX (12) gives two entries. When
                                // conversion is off, ItemUomList stays null.
                                uomList = uomListing.Where(x => x.a_item_master.Code == serial.a_item_master.Code && x.IsActive).ToList()
                                                                      .Select(y => new JsonUomModel
                                                                      {
                                                                          Code = y.Code,
                                                                          Multiplier = y.Multiplier
                                                                      }).ToList();
                            }

                            var item = new JsonItemSerial
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.ItemUomId == null ? null : serial.a_item_uom.Code,
                                ItemUomList = uomList
                            };

                            resp.SerialNo = item;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + query.SerialNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get Serial Number information by Epc List
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList")]
        [HttpGet]
        public async Task<JsonResult> GetSerialByEpcList(string serials, int warehouseId, int destinationWarehouseId, bool isReceived, bool isPicked, bool isIssued, bool isMerge,
                                                        bool isPalletize, bool isDePalletize, bool isPicking, bool isDisposal, bool isLoanTransit, bool isTransferTransit, bool isMarkSold)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemSerialResponse() { };
            // Validates a comma-separated list of encoded EPCs for one stock operation. The flags
            // choose the SQL filters (received, picked, issued, loan transit and transfer transit
            // must equal the given values) and also the per-serial checks for palletize,
            // depalletize, picking, mark-sold, disposal or loan moves. The first serial that fails
            // a check ends the request with its message and no list.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        var warehouseQueryId = 0;
                        a_warehouse wareHouse = null;

                        // Loan-transit moves look for the serials in the destination warehouse,
                        // and every other operation uses warehouseId. The company settings read
                        // later come from this same chosen warehouse.
                        if (isLoanTransit)
                        {
                            wareHouse = StandardHelper.GetWarehouse(destinationWarehouseId);
                            warehouseQueryId = destinationWarehouseId;
                        }
                        else
                        {
                            wareHouse = StandardHelper.GetWarehouse(warehouseId);
                            warehouseQueryId = warehouseId;
                        }
                        // Splits on commas only, without trimming. "E1, E2" yields "E1" and " E2",
                        // and the second does not match an EPC stored without a leading space.
                        // Empty entries such as those from ",," are kept too.
                        List<string> serialList = serials.Split(",").ToList();

                        // Only EncodedEPC is matched, not Serial. The inner joins require an item
                        // master, unit, bin and zone for each serial. Disposed, disposal-transit,
                        // missing, write-off, write-off-transit and reserved serials are always
                        // excluded. EPCs that match nothing are simply absent from the result; no
                        // invalid list is produced.
                        var itemSerials = conn.Query<a_item_serial, a_item_master, a_item_uom, a_bin, a_zone, a_item_serial>("select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on d.BinId = a.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and e.WarehouseId = @Warehouse and a.IsReceived = @IsReceived and a.IsPicked = @IsPicked and a.IsIssued = @IsIssued and a.IsLoanTransit = @IsLoanTransit and a.IsTransferTransit= @IsTransferTransit and !a.IsDisposed and !a.IsDisposalTransit and !a.IsMissing and !a.IsWriteOff and !a.IsWriteOffTransit and !a.IsReserved ", (header, itemmaster, itemuom, bin, zone) =>
                        {
                            header.a_item_master = itemmaster;
                            header.a_item_uom = itemuom;
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            return header;
                        }, new { Serials = serialList, Warehouse = warehouseQueryId, IsReceived = isReceived, IsPicked = isPicked, IsIssued = isIssued, IsLoanTransit = isLoanTransit, IsTransferTransit = isTransferTransit }, splitOn: "ItemMasterId, ItemUomId, BinId, ZoneId").ToList();

                        // When nothing matches, the response is returned without Success or
                        // Message being set on this path.
                        if (itemSerials != null && itemSerials.Count != 0)
                        {
                            var serialListResult = new List<JsonItemSerial>();
                            foreach (var sn in itemSerials)
                            {
                                // The branches are exclusive and checked in order, so the first
                                // group wins when flags from several groups are set. Palletize,
                                // picking and mark-sold refuse any serial that already has a
                                // parent. The | operator on bool values gives the same result as
                                // || here, only without short-circuiting.
                                if (isPalletize | isPicking | isMarkSold)
                                {
                                    if (sn.ParentSerialId.HasValue)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + sn.Serial + " already palletized";
                                        return new JsonResult(resp);
                                    }
                                }
                                else if (isDePalletize)
                                {
                                    // Depalletize needs the opposite condition: a serial without a
                                    // parent is refused.
                                    if (!sn.ParentSerialId.HasValue)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + sn.Serial + " not palletized";
                                        return new JsonResult(resp);
                                    }
                                }
                                else if (isDisposal | isLoanTransit)
                                {
                                    // Disposal under the company's EnableNoQtyDisposal setting
                                    // requires Qty 0. Example: a serial with Qty 3 fails with
                                    // "quantity is more than 0", while one with Qty 0 passes. Loan
                                    // moves skip this test but share the pallet checks below.
                                    if (wareHouse.a_entity.a_entity_group.a_company.EnableNoQtyDisposal && isDisposal && sn.Qty != 0)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + sn.Serial + " quantity is more than 0";
                                        return new JsonResult(resp);
                                    }

                                    // Disposal and loan moves refuse both a pallet serial itself
                                    // and a serial that sits inside a pallet.
                                    if (sn.IsPallet)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + sn.Serial + " is a pallet";
                                        return new JsonResult(resp);
                                    }

                                    if (sn.ParentSerialId.HasValue)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + sn.Serial + " already palletized";
                                        return new JsonResult(resp);
                                    }
                                }

                                // DisplayQty expresses the stored base quantity in the serial's
                                // own unit: Qty 24 with a Multiplier of 12 gives 2.
                                var item = new JsonItemSerial
                                {
                                    BinId = sn.BinId,
                                    ItemSerialId = sn.ItemSerialId,
                                    ItemMasterId = sn.ItemMasterId,
                                    ItemUomId = sn.ItemUomId,
                                    SerialNo = sn.Serial,
                                    EpcNo = sn.EncodedEPC,
                                    Qty = sn.Qty,
                                    DisplayQty = sn.Qty / sn.a_item_uom.Multiplier,
                                    ItemMasterCode = sn.a_item_master.Code,
                                    Description = sn.a_item_master.Description,
                                    ItemUomCode = sn.ItemUomId == null ? null : sn.a_item_uom.Code,
                                };
                                serialListResult.Add(item);
                            }

                            // Reached only when every matched serial passed its checks, so Success
                            // true here means the whole list is usable.
                            resp.Success = true;
                            resp.SerialNos = serialListResult;
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Checks scanned codes against a target bin. Each code is matched by Serial or EncodedEPC
        /// against in-stock serials of the requested warehouse. Valid codes go to SerialNos and
        /// unknown or ineligible codes to InvalidSerialNos. If the target bin already holds stock,
        /// every valid scan must have that bin's SKU. The whole item serial table is loaded and
        /// filtered in memory.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList2")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList2(JsonItemSerialQuery query)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemSerialResponse() { };
            // Logs under the action name GetSerialByEpcList. Some failures below use the Receiving
            // category instead of Data.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // A null body is answered with "Query is empty" instead of an exception
                        // from reading its properties.
                        if (query != null)
                        {
                            // Every item serial is read into memory. The filters below, including
                            // the warehouse path through a_bin.a_zone, run in C# over this list.
                            var serialNos = await db.a_item_serial.ToListAsync();
                            var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                            var warehouseQueryId = 0;
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }

                            // The bin code is resolved within the resolved warehouse, so a bin
                            // code from another warehouse fails with "not found".
                            var bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
                            if (bin == null)
                            {
                                resp.Success = false;
                                resp.Message = "Bin: " + query.BinCode + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }

                            // A missing EpcList is reported as "No items found". An empty list
                            // passes this check and returns empty results with Success true.
                            if (query.EpcList != null)
                            {
                                var serialListResult = new List<JsonItemSerial>();
                                var invalidSerialResult = new List<JsonItemSerial>();

                                // Picks one available serial already in the target bin to stand
                                // for the bin's SKU. Any such serial will do, since only its
                                // ItemMasterId is compared. When the bin holds no available stock,
                                // this is null and no SKU restriction applies.
                                var binSerial = serialNos.FirstOrDefault(x => x.BinId == bin.BinId && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved);

                                foreach (var epc in query.EpcList)
                                {
                                    // A scan is valid only if it names an active, received serial
                                    // in this warehouse that has an item master and is not picked,
                                    // issued, in any transit, disposed, missing, written off or
                                    // reserved.
                                    var serial = serialNos.FirstOrDefault(x => x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (x.Serial == epc || x.EncodedEPC == epc) && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved && x.ItemMasterId != null);
                                    if (serial != null)
                                    {
                                        // Example: the bin holds stock of item 5. A scan of item 5
                                        // is added, while a scan of item 8 ends the whole request
                                        // with "Bin SKU doesn't match", discarding the results
                                        // gathered so far. With an empty bin, both scans would be
                                        // added, even though they differ from each other.
                                        if (binSerial == null)
                                        {
                                            var item = new JsonItemSerial
                                            {
                                                SerialNo = serial.Serial,
                                                Qty = serial.Qty,
                                                ItemMasterCode = serial.a_item_master.Code,
                                                Description = serial.a_item_master.Description,
                                                ItemUomCode = serial.ItemUomId == null ? null : serial.a_item_uom.Code,
                                            };

                                            serialListResult.Add(item);
                                        }
                                        else
                                        {
                                            if (binSerial.ItemMasterId != serial.ItemMasterId)
                                            {
                                                resp.Success = false;
                                                resp.Message = "Bin SKU doesn't match " + serial.Serial + "'s SKU";
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                                }

                                                return new JsonResult(resp);
                                            }

                                            var item = new JsonItemSerial
                                            {
                                                SerialNo = serial.Serial,
                                                Qty = serial.Qty,
                                                ItemMasterCode = serial.a_item_master.Code,
                                                Description = serial.a_item_master.Description,
                                                ItemUomCode = serial.ItemUomId == null ? null : serial.a_item_uom.Code,
                                            };

                                            serialListResult.Add(item);
                                        }
                                    }
                                    else
                                    {
                                        // Unmatched codes are echoed back with Qty 0 and "Invalid"
                                        // in the code fields. This lets the caller show which
                                        // scans were rejected without failing the request.
                                        var item = new JsonItemSerial
                                        {
                                            SerialNo = epc,
                                            Qty = 0,
                                            ItemMasterCode = "Invalid",
                                            ItemUomCode = "Invalid",
                                        };

                                        invalidSerialResult.Add(item);
                                    }
                                }

                                // Success is true even when every scan is invalid, so callers read
                                // InvalidSerialNos to see the rejected codes.
                                resp.Success = true;
                                resp.SerialNos = serialListResult;
                                resp.InvalidSerialNos = invalidSerialResult;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "No items found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Query is empty";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves a list of encoded EPCs to their serial, item master and unit ids, including
        /// serials that are written off rather than active. The quantity reported is 1 for every
        /// serial, whatever its stored Qty.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPairingSerialByEpcList")]
        [HttpPost]
        public async Task<JsonResult> GetPairingSerialByEpcList(JsonItemSerialQuery query)
        {
            // Initialize JSON message
            var resp = new JsonDataClass.V2.JsonSerialResponse() { };
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPairingSerialByEpcList"
            };

            // Check access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    var itemSerials = new List<a_item_serial>();
                    // A serial matches when its EncodedEPC is in the list and it is either active
                    // or written off; Serial numbers are not matched. The inner joins drop serials
                    // without an item master or unit.
                    var sql = "select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId where EncodedEPC in @Serials and (a.IsActive OR a.IsWriteOff)";

                    // Dapper expands query.EpcList into the IN list, and each row's item master
                    // and unit are attached to its serial.
                    itemSerials = conn.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(sql, (header, itemmaster, itemuom) =>
                    {
                        header.a_item_master = itemmaster;
                        header.a_item_uom = itemuom;
                        return header;
                    }, new { Serials = query.EpcList }, splitOn: "ItemMasterId, ItemUomId")
                    .ToList();

                    // With no match, SerialNos keeps its initial value, but Success is still set
                    // true below.
                    if (itemSerials != null && itemSerials.Count > 0)
                    {
                        resp.SerialNos = itemSerials.Select(sn => new JsonDataClass.V2.JsonSerial
                        {
                            SerialNo = sn.Serial,
                            ItemMasterId = sn.ItemMasterId,
                            ItemUomId = sn.ItemUomId,
                            Qty = 1,
                            EpcNo = sn.EncodedEPC
                        }).ToList();
                    }

                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get all bin locations
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocations")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocations()
        {
            // Initialize JSON message and check access
            var resp = new JsonItemLocationResponse() { };
            // Returns the code and description of every bin location that
            // StandardHelper.GetBinLocationList produces. No warehouse filter is applied in this
            // action.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocations"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The list comes from the helper, not from the context opened above.
                        var binListing = StandardHelper.GetBinLocationList();
                        if (binListing != null)
                        {
                            var locationList = new List<JsonLocation>();
                            foreach (var location in binListing)
                            {
                                var result = new JsonLocation
                                {
                                    // Location
                                    Code = location.Code,
                                    Description = location.Description
                                };
                                // Each bin contributes only Code and Description; bin ids are not
                                // included in this list.
                                locationList.Add(result);
                            }
                            resp.Locations = locationList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin locations not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get all bin locations by warehouse
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocationsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllBinLocationsByLoc(JsonOrderQuery query)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemLocationResponse() { };
            // Same as GetAllBinLocations, limited to the bins that
            // StandardHelper.GetBinLocationListByWarehouse returns for the warehouse resolved from
            // the request.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocationsByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // If the warehouse cannot be resolved, the call returns early with the
                        // requested warehouse code in the message.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        var binListing = StandardHelper.GetBinLocationListByWarehouse(wareHouse.WarehouseId);
                        if (binListing != null)
                        {
                            var locationList = new List<JsonLocation>();
                            foreach (var location in binListing)
                            {
                                var result = new JsonLocation
                                {
                                    // Location
                                    Code = location.Code,
                                    Description = location.Description
                                };
                                locationList.Add(result);
                            }
                            resp.Locations = locationList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin locations not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get Bin location information
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocation")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocation(JsonOrderQuery query)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemLocationResponse() { };
            // Resolves one bin by code within the request's warehouse and returns its code and
            // description. It calls StandardHelper.GetBinLocation, while GetBinLocationByLoc calls
            // GetBinLocationByWarehouse and also returns BinId.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocation"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // A null result from the helper is reported as "Bin location not found".
                        var binLocation = StandardHelper.GetBinLocation(query.BinCode, wareHouse.WarehouseId);
                        if (binLocation != null)
                        {
                            var location = new JsonLocation
                            {
                                // Location
                                Code = binLocation.Code,
                                Description = binLocation.Description
                            };
                            resp.Location = location;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin location not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get Bin location information by sbu
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocationByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocationByLoc(JsonOrderQuery query)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemLocationResponse() { };
            // Resolves one bin by code within the request's warehouse through
            // GetBinLocationByWarehouse, the same helper that GetSerialByEpcList2 uses. The
            // response includes BinId so callers can refer to the bin by id.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocationByLoc"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        var binLocation = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
                        if (binLocation != null)
                        {
                            var location = new JsonLocation
                            {
                                BinId = binLocation.BinId,
                                Code = binLocation.Code,
                                Description = binLocation.Description
                            };
                            resp.Location = location;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin location not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get all warehouses
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllWarehouse")]
        [HttpPut]
        public async Task<JsonResult> GetAllWarehouse(JsonOrderQuery query)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemLocationResponse() { };
            // Returns every active warehouse that shares an entity with the warehouse named in the
            // request, including that warehouse itself when it is active. The request's warehouse
            // serves only to find the entity.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllWarehouse"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Filters by the EntityId of the resolved warehouse. Example: if WH1 and
                        // WH2 belong to entity E and WH3 to entity F, a request for WH1 returns
                        // WH1 and WH2.
                        var warehouseListing = await db.a_warehouse.Where(x => x.IsActive && x.EntityId == wareHouse.EntityId).ToListAsync();
                        if (warehouseListing != null)
                        {
                            // Each warehouse's entity code is read through its a_entity
                            // navigation.
                            resp.Locations = warehouseListing.Select(sl => new JsonLocation
                            {
                                // Location
                                Code = sl.Code,
                                WarehouseId = sl.WarehouseId,
                                Entity = sl.a_entity.Code
                            }).ToList();
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse list not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get all item masters
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMaster()
        {
            // Initialize JSON message and check access
            var resp = new JsonItemMastersResponse() { };
            // Lists the code and description of every active item master in the table, with no
            // company filter.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Only IsActive filters this list; no paging is applied, so the whole
                        // active set is returned in one response.
                        var itemMasterListing = await db.a_item_master.Where(x => x.IsActive).ToListAsync();

                        if (itemMasterListing != null)
                        {
                            var itemList = new List<JsonItemMaster>();
                            foreach (var item in itemMasterListing)
                            {
                                var result = new JsonItemMaster
                                {
                                    // ItemMaster
                                    ItemMasterCode = item.Code,
                                    Description = item.Description
                                };
                                itemList.Add(result);
                            }
                            resp.Items = itemList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item master not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get all item uoms
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemUom()
        {
            // Initialize JSON message and check access
            var resp = new JsonItemUomResponse() { };
            // Lists every active unit of measure. JsonUom.ItemCode receives the unit's own Code,
            // not the code of its item master.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemUom"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Only IsActive filters the units, so units of inactive item masters are
                        // still listed.
                        var itemUomListing = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();

                        if (itemUomListing != null)
                        {
                            var itemList = new List<JsonUom>();
                            foreach (var item in itemUomListing)
                            {
                                var result = new JsonUom
                                {
                                    // Uom
                                    ItemCode = item.Code,
                                    Description = item.Description
                                };
                                itemList.Add(result);
                            }
                            resp.Uoms = itemList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item uom not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get all item master, warehouses and uoms
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemInfoDetails")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemInfoDetails()
        {
            // Initialize JSON message and check access
            var resp = new JsonAllItemInfoResponse() { };
            // Returns active item masters and active units of measure together in one response,
            // built the same way as GetAllItemMaster and GetAllItemUom. Success is set only after
            // both lists are filled, and a failed load of either list ends the call early.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemInfoDetails"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var itemMasterListing = await db.a_item_master.Where(x => x.IsActive).ToListAsync();

                        if (itemMasterListing != null)
                        {
                            var itemMasterList = new List<JsonItemMaster>();
                            foreach (var item in itemMasterListing)
                            {
                                var result = new JsonItemMaster
                                {
                                    // ItemMaster
                                    ItemMasterCode = item.Code,
                                    Description = item.Description
                                };
                                itemMasterList.Add(result);
                            }
                            // ItemMasters is filled before the units are loaded. An exception
                            // while loading the units leaves it populated in the failed response.
                            resp.ItemMasters = itemMasterList;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item master not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        // Units are read with the same context after the item masters, so both
                        // lists come from two separate queries.
                        var itemUomListing = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();

                        if (itemUomListing != null)
                        {
                            var itemUomList = new List<JsonUom>();
                            foreach (var item in itemUomListing)
                            {
                                var result = new JsonUom
                                {
                                    // Uom
                                    ItemCode = item.Code,
                                    Description = item.Description
                                };
                                itemUomList.Add(result);
                            }
                            resp.ItemUoms = itemUomList;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item uom not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        resp.Success = true;
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get all item master with item uoms
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMasterWithUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMasterWithUom()
        {
            // Initialize JSON message and check access
            var resp = new JsonItemMastersResponse() { };
            // Builds one entry per active unit of measure, carrying its item master's code and
            // description and the unit code. Example: an item master with active units PCS and BOX
            // appears twice, and one without an active unit does not appear. The item master's own
            // IsActive is not checked. The logged action name is GetAllItemMaster.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var itemUomListing = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();

                        if (itemUomListing != null)
                        {
                            var itemList = new List<JsonItemMaster>();
                            foreach (var item in itemUomListing)
                            {
                                // Each unit reaches its item master through the a_item_master
                                // navigation.
                                var result = new JsonItemMaster
                                {
                                    // ItemMaster
                                    ItemMasterCode = item.a_item_master.Code,
                                    Description = item.a_item_master.Description,
                                    // ItemUom
                                    ItemUomCode = item.Code
                                };
                                itemList.Add(result);
                            }
                            resp.Items = itemList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item master not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the raw text of the active printing template with the given code, without
        /// filling any placeholders.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(string code)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemPrintListResp() { };
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            try
            {
                // Check access
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        //get templates
                        var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == code && x.IsActive);

                        // An unknown or inactive code is answered with "No template found".
                        if (template != null)
                        {
                            resp.Template = template.Template;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No template found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Renders print codes. For each entry in PrintList, the active template named by
        /// printingList.Code is filled through string.Format with these placeholders: {0} item
        /// code, {1} to {3} description lines, {4} unit code, {5} quantity, {6} serial number and
        /// {7} EPC. This action shares the GetPrintingTemplate route with the GET action and is
        /// told apart by HTTP method.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpPut]
        public async Task<JsonResult> GetPrintingTemplate(JsonItemPrint printingList)
        {
            // Initialize JSON message and check access
            var resp = new JsonItemPrintListResp() { };
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        //get templates
                        var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == printingList.Code && x.IsActive);

                        // Without a matching active template, nothing is rendered and the call
                        // fails with "No template found".
                        if (template != null)
                        {
                            var printList = new List<JsonItemPrint>();
                            var serialNos = await db.a_item_serial.ToListAsync();
                            // PrintList must be non-null. Each entry yields one JsonItemPrint that
                            // holds only PrintCode, in request order.
                            foreach (var item in printingList.PrintList)
                            {
                                var result = new JsonItemPrint();
                                //checking string length
                                var desc1 = "";
                                var desc2 = "";
                                var desc3 = "";
                                // A description longer than 150 characters is cut to 150 in the
                                // request object itself before it is split.
                                if (item.Description != null && item.Description.Length > 150)
                                {
                                    item.Description = item.Description.Substring(0, 150);
                                }
                                //split description

                                var sentences = UtilitiesHelper.SplitTheSentenceAtWord(item.Description, 50);
                                // The helper is called with 50 as the split length. Only its first
                                // three pieces are used, and any further pieces are dropped.
                                // Example: a description split into four pieces prints the first
                                // three as desc1 to desc3, while a single piece fills desc1 and
                                // leaves desc2 and desc3 empty.
                                if (sentences != null)
                                {
                                    if (sentences.Count >= 3)
                                    {
                                        desc1 = sentences[0];
                                        desc2 = sentences[1];
                                        desc3 = sentences[2];
                                    }
                                    else if (sentences.Count == 2)
                                    {
                                        desc1 = sentences[0];
                                        desc2 = sentences[1];
                                    }
                                    else if (sentences.Count == 1)
                                    {
                                        desc1 = sentences[0];
                                    }
                                }
                                // string.Format throws FormatException when the template uses an
                                // index above 7 or contains an undoubled brace, and the catch then
                                // fails the whole batch. Example: template "A{0}B{6}" with item
                                // code X1 and serial S9 gives "AX1BS9".
                                result.PrintCode = string.Format(template.Template, item.ItemMasterCode, desc1, desc2, desc3, item.ItemUomCode, item.Qty, item.SerialNo, item.EpcNo);
                                printList.Add(result);
                            }

                            resp.ItemPrintList = printList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No template found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                // Errors from this action are returned without debug logging.
                resp.Message = ex.Message;
            }
            return new JsonResult(resp);
        }

        // Get all pending Order count
        [Authorize]
        [SwaggerOperation(Summary = "API to get all pending order count")]
        [Route("GetPendingOrderCount")]
        [HttpGet]
        public async Task<JsonOrderPendingCountResponse> GetPendingOrderCount(int WarehouseId)
        {
            // Initialize JSON message and check access
            var resp = new JsonOrderPendingCountResponse() { };

            // Counts three kinds of open receiving documents in one warehouse: "Generate" and
            // "Pairing" receivings still waiting to be received, and received ones still waiting
            // for putaway. The action returns the response object itself rather than a JsonResult.
            // On denied access or an error, only Success false is set, with no message.
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        var sql = "";
                        // COUNT(DISTINCT ReceivingId) counts a receiving once, however many of its
                        // details qualify. Example: a receiving with details at Generated 10 /
                        // Received 4 and Generated 5 / Received 5 counts as one, because the first
                        // detail still has quantity to receive.
                        sql += "SELECT COUNT(DISTINCT(a.ReceivingId)) as orderCount ";
                        sql += "FROM a_receiving a ";
                        sql += "INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ";
                        sql += "WHERE a.WarehouseId = @Warehouse ";
                        // A receiving is pending only while it is active and not yet received, put
                        // away, closed or cancelled. At least one of its active details must have
                        // Qty above 0 and GeneratedQty above ReceivedQty.
                        sql += "AND a.IsActive AND NOT a.IsReceived AND NOT a.IsPutaway AND NOT a.IsClosed AND NOT a.IsCancelled ";
                        sql += "AND b.IsActive AND b.Qty > 0 AND b.GeneratedQty > b.ReceivedQty and a.DocType = 'Generate'";

                        // ExecuteScalarAsync returns the single count column. The same connection
                        // serves all three queries, one after another.
                        resp.PendingReceivingCount = await conn.ExecuteScalarAsync<int>(sql, new { Warehouse = WarehouseId });

                        sql = "";
                        sql += "SELECT COUNT(DISTINCT(a.ReceivingId)) as orderCount ";
                        sql += "FROM a_receiving a ";
                        sql += "INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ";
                        sql += "WHERE a.WarehouseId = @Warehouse ";
                        sql += "AND a.IsActive AND NOT a.IsReceived AND NOT a.IsPutaway AND NOT a.IsClosed AND NOT a.IsCancelled ";
                        // Identical to the first count except that DocType must be "Pairing".
                        sql += "AND b.IsActive AND b.Qty > 0 AND b.GeneratedQty > b.ReceivedQty and a.DocType = 'Pairing'";

                        resp.PendingPairingCount = await conn.ExecuteScalarAsync<int>(sql, new { Warehouse = WarehouseId });

                        sql = "";
                        sql += "SELECT COUNT(DISTINCT(a.ReceivingId)) as orderCount ";
                        sql += "FROM a_receiving a ";
                        sql += "INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ";
                        sql += "WHERE a.WarehouseId = @Warehouse ";
                        // Putaway counts receivings already flagged received but not put away,
                        // with at least one active detail whose ReceivedQty exceeds PutawayQty.
                        // DocType is not filtered here.
                        sql += "AND a.IsActive AND a.IsReceived AND NOT a.IsPutaway AND NOT a.IsClosed AND NOT a.IsCancelled ";
                        sql += "AND b.IsActive AND b.Qty > 0 AND b.ReceivedQty > b.PutawayQty ";


                        resp.PendingPutawayCount = await conn.ExecuteScalarAsync<int>(sql, new { Warehouse = WarehouseId });

                        resp.Success = true;
                    }
                }
                else
                {
                    resp.Success = false;
                }
            }
            catch (Exception)
            {
                resp.Success = false;
            }

            return resp;
        }

        // Get Serial Number details
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialDetails")]
        [HttpGet]
        public async Task<JsonResult> GetSerialDetails(string serialNo)
        {
            // Initialize JSON message and check access
            var resp = new JsonDataClass.V2.JsonSingleSerialResponse() { };
            // Returns a detailed view of one active serial found by serial number or encoded EPC.
            // The view includes the item image as base64, the warehouse, the receiving the serial
            // arrived on, its origin serial and a single status word. The logged action name is
            // GetSerial.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Only IsActive is required, so issued or picked serials are still
                        // returned as long as they are active.
                        var serial = await db.a_item_serial.FirstOrDefaultAsync(x => (x.Serial == serialNo || x.EncodedEPC == serialNo) && x.IsActive);
                        if (serial != null)
                        {
                            // Takes one active receiving-serial link for this serial, and without
                            // one the order number and received date come back null. ReceivedDate
                            // falls back to the link's CreatedDate when its own ReceivedDate is
                            // empty.
                            var receiving = await db.a_receiving_serial.FirstOrDefaultAsync(x => x.ItemSerialId == serial.ItemSerialId && x.IsActive);

                            // Status is chosen by priority: Issued, then Picked, then Received,
                            // else Active. Example: a serial that is received and picked but not
                            // issued reports Picked. ParentSerial is filled from the serial whose
                            // id equals OriginSerialId, which costs one more query.
                            var item = new JsonDataClass.V2.JsonSerial
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterId = serial.a_item_master.ItemMasterId,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.a_item_uom.Code,
                                Image = serial.a_item_master.Image == null ? null : Convert.ToBase64String(serial.a_item_master.Image),
                                Location = serial.a_bin.a_zone.a_warehouse.Code,
                                OrderNo = receiving?.a_receiving_detail.a_receiving.ReceivingRefNo,
                                ReceivedDate = receiving?.ReceivedDate == null ? receiving?.CreatedDate : receiving?.ReceivedDate,
                                ParentSerial = serial.OriginSerialId.HasValue ? db.a_item_serial.Where(x => x.ItemSerialId == serial.OriginSerialId).FirstOrDefault().Serial : null,
                                Status = serial.IsIssued ? "Issued" : serial.IsPicked ? "Picked" : serial.IsReceived ? "Received" : "Active",
                            };
                            resp.SerialNo = item;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + serialNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        // Get all Query Serials
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("QuerySerials")]
        [HttpGet]
        public async Task<JsonResult> QuerySerials(DateTime dateTime)
        {
            // Initialize JSON message and check access
            var resp = new JsonSerialResponse() { };
            // Returns the EPC, serial, SKU and unit codes and ids, and base quantity of every
            // serial created at or after the given time, in any state. The column aliases in the
            // SQL must match JsonOrderSerial property names, because Dapper maps the columns by
            // name.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "QuerySerials"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // The dateTime query value is bound to @Date. The inner joins drop serials
                        // that lack an item master or unit.
                        var serials = conn.Query<JsonOrderSerial>(@"
                                SELECT 
                                    serial.EncodedEPC AS EPC,
                                    serial.Serial AS Serial,
                                    sku.Code AS ItemMasterCode,
                                    uom.Code AS ItemUomCode,
                                    serial.ItemMasterId AS ItemMasterId,
                                    serial.ItemUomId AS ItemUomId,
                                    serial.Qty AS BaseQty
                                FROM a_item_serial serial
                                INNER JOIN a_item_master sku
                                    ON  sku.ItemMasterId = serial.ItemMasterId
                                INNER JOIN a_item_uom uom
                                    ON uom.ItemUomId = serial.ItemUomId
                                WHERE serial.CreatedDate >= @Date
                            ", new { Date = dateTime }).ToList();

                        // Success is set only when at least one serial is found. An empty result
                        // leaves Success and Serials unset on this path.
                        if (serials.Count > 0)
                        {
                            resp.Serials = serials;
                            resp.Success = true;
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSkuImage")]
        [HttpPut]
        public async Task<JsonResult> UpdateSkuImage(JsonItemMaster master)
        {
            // Initialize JSON message and check access
            var resp = new JsonBatchResponse() { };
            // Replaces the stored image of one item master with the bytes decoded from the base64
            // text in master.Image.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSkuImage"
            };

            try
            {
                // Access is checked up front, and a denied caller gets "Not authenticated!" before
                // any decoding or database work.
                if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                    return new JsonResult(resp);
                }

                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    //Execute Sql
                    conn.Execute("update a_item_master set Image = @Image where ItemMasterId = @ItemMaster", new { Image = System.Convert.FromBase64String(master.Image), ItemMaster = master.ItemMasterId });
                    // Invalid base64 throws FormatException before the update runs, and the catch
                    // reports it. The count of changed rows is not examined, so an ItemMasterId
                    // that matches no row still reports success.
                    resp.Success = true;
                    resp.Message = "SKU image has been updated!";
                    return new JsonResult(resp);
                }
            }
            catch (Exception ex)
            {
                // Return error
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }


        // Get Serial Number information by Epc List
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CheckSerialByEpcList")]
        [RequestResponseLogging]
        [HttpPut]
        public async Task<JsonSerialResponse> CheckSerialByEpcList(JsonSerialRequest request)
        {
            // Initialize JSON message
            var resp = new JsonSerialResponse() { };

            // Reports a status for each scanned code. Codes are matched against active serials by
            // EncodedEPC or Serial, each match gets a status from its warehouse and its flag
            // combination, and codes that match nothing are appended as "Not Registered".
            // RequestResponseLogging wraps the exchange, and the method returns the response
            // object directly.
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                // CONCAT_WS skips NULL arguments, so a SKU with no color gives "Desc - M" while
                // one with both color and size gives "Desc - RED - M". Color and size are left
                // joins, so a SKU missing either still returns its serial. Remark carries the SKU
                // code again.
                var sql = @"
                                SELECT
                                    sku.Code AS ItemMasterCode,
                                    uom.Code AS ItemUomCode,
                                    sku.ItemBrandId AS ItemBrandId,
                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                    serial.ItemMasterId AS ItemMasterId, 
                                    serial.ItemUomId AS ItemUomId, 
                                    serial.ItemSerialId AS ItemSerialId, 
                                    serial.IsReceived AS IsReceived,
                                    serial.IsPicked AS IsPicked,
                                    serial.IsIssued AS IsIssued,
                                    serial.IsActive AS IsActive,
                                    serial.IsTransferTransit AS IsTransferTransit,
                                    serial.IsSold AS IsSold,
                                    serial.IsMissing AS IsMissing,
                                    serial.EncodedEPC AS EPC,
                                    serial.Serial AS Serial,
                                    serial.Qty AS BaseQty,
                                    sku.Code AS Remark,
                                    zone.WarehouseId AS WarehouseId,
                                    warehouse.Code AS WarehouseCode,
                                    warehouse.EntityId AS EntityId
                                FROM a_item_serial serial
                                INNER JOIN a_item_master sku 
                                    ON sku.ItemMasterId = serial.ItemMasterId
                                INNER JOIN a_item_uom uom
                                    ON uom.ItemUomId = serial.ItemUomId
                                LEFT JOIN a_item_color color
	                                ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
	                                ON sku.ItemSizeId = size.ItemSizeId
                                INNER JOIN a_bin bin
                                    ON bin.BinId = serial.BinId
                                INNER JOIN a_zone zone
                                    ON zone.ZoneId = bin.ZoneId
                                INNER JOIN a_warehouse warehouse
                                    ON warehouse.WarehouseId = zone.WarehouseId
                                WHERE 
                                    (serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                                    AND serial.IsActive
                    ";

                // Dapper expands request.EpcList into both IN lists. A code that equals one
                // serial's Serial and another serial's EPC returns both rows.
                resp.Serials = (await conn.QueryAsync<JsonOrderSerial>(sql, new { Epc = request.EpcList })).ToList();

                // With no match at all, the status loop and the "Not Registered" step are skipped.
                // The response then has an empty Serials list, and Success is not set true.
                if (resp.Serials.Count > 0)
                {
                    foreach (var s in resp.Serials)
                    {
                        // Location is checked first: a serial in another warehouse gets "Invalid
                        // Location (code)" whatever its flags. Example: a serial in WH2 scanned
                        // for WH1 reports "Invalid Location (WH2)".
                        if (s.WarehouseId != request.WarehouseId)
                        {
                            s.Status = $"Invalid Location ({s.WarehouseCode})";
                        }
                        else if (s.IsActive == false)
                        {
                            s.Status = SerialStatus.Inactive.GetEnumDescription();
                        }
                        else if (s.IsReceived == false && s.IsPicked == false && s.IsIssued == false && s.IsTransferTransit == false && s.IsMissing == false && s.IsSold == false)
                        {
                            // Each remaining branch needs an exact match of all six flags.
                            // Example: received true and picked true with the rest false gives
                            // Picked, and received plus missing alone gives Stagnant. A
                            // combination not listed, such as received, picked and sold without
                            // issued, leaves Status unset.
                            s.Status = SerialStatus.Inbound.GetEnumDescription();
                        }
                        else if (s.IsReceived == true && s.IsPicked == false && s.IsIssued == false && s.IsTransferTransit == false && s.IsMissing == false && s.IsSold == false)
                        {
                            s.Status = SerialStatus.Received.GetEnumDescription();
                        }
                        else if (s.IsReceived == true && s.IsPicked == true && s.IsIssued == false && s.IsTransferTransit == false && s.IsMissing == false && s.IsSold == false)
                        {
                            s.Status = SerialStatus.Picked.GetEnumDescription();
                        }
                        else if (s.IsReceived == false && s.IsPicked == true && s.IsIssued == true && s.IsTransferTransit == true && s.IsMissing == false && s.IsSold == false)
                        {
                            // The transfer states expect received false with picked, issued and
                            // transfer transit true. The missing flag then separates plain
                            // transfer-in from the discrepant case.
                            s.Status = SerialStatus.TransferIn.GetEnumDescription();
                        }
                        else if (s.IsReceived == false && s.IsPicked == true && s.IsIssued == true && s.IsTransferTransit == true && s.IsMissing == true && s.IsSold == false)
                        {
                            s.Status = SerialStatus.TransferInDiscrepant.GetEnumDescription();
                        }
                        else if (s.IsReceived == true && s.IsPicked == true && s.IsIssued == true && s.IsTransferTransit == false && s.IsMissing == false && s.IsSold == false)
                        {
                            s.Status = SerialStatus.Issued.GetEnumDescription();
                        }
                        else if (s.IsReceived == true && s.IsPicked == true && s.IsIssued == true && s.IsTransferTransit == false && s.IsMissing == false && s.IsSold == true)
                        {
                            // Sold requires received, picked and issued all true as well as sold.
                            s.Status = SerialStatus.Sold.GetEnumDescription();
                        }
                        else if (s.IsReceived == true && s.IsPicked == false && s.IsIssued == false && s.IsTransferTransit == false && s.IsMissing == true && s.IsSold == false)
                        {
                            s.Status = SerialStatus.Stagnant.GetEnumDescription();
                        }
                    }

                    // A requested code counts as registered when it equals a returned row's Serial
                    // or EPC, even if that row was flagged with an invalid location. Other codes
                    // are added with the code in both fields, once for each occurrence in the
                    // request.
                    var notRegisteredItems = request.EpcList.Where(x => !resp.Serials.Any(s => s.Serial == x || s.EPC == x)).ToList();
                    if (notRegisteredItems.Any())
                    {
                        foreach (var item in notRegisteredItems)
                        {
                            resp.Serials.Add(new JsonOrderSerial { Serial = item, EPC = item, Status = "Not Registered" });
                        }
                    }
                    resp.Success = true;
                }
            }
            return resp;
        }


        // Get Serial Number information by Epc List
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList_V2")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList_V2(JsonItemSerialQuery queryReq)
        {
            // Initialize JSON message and check access
            var resp = new JsonDataClass.V2.JsonSerialResponse() { };
            // Looks up scanned codes by Serial or EncodedEPC among active serials that have a bin,
            // zone, item master and unit. It returns ids, codes and the picked, received, issued
            // and active flags, with quantity reported as 1 per serial. The SQL applies no
            // warehouse filter, and Success is true even when nothing matches.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList_V2"
            };

            // Check access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    // Serial and EncodedEPC appear unqualified, and the IN lists take the expanded
                    // request.EpcList. A serial whose bin or zone row is missing is dropped by the
                    // inner joins, even though those columns are not mapped.
                    var sql = @"
                                        SELECT 
                                            *
                                        FROM
                                            a_item_serial serial
                                                INNER JOIN
                                            a_bin bin ON bin.BinId = serial.BinId
                                                INNER JOIN
                                            a_zone zone ON zone.ZoneId = bin.ZoneId
                                                INNER JOIN
                                            a_item_master sku ON sku.ItemMasterId = serial.ItemMasterId
                                                INNER JOIN
                                            a_item_uom uom ON uom.ItemUomId = serial.ItemUomId
                                        WHERE
                                            (Serial IN @Serials OR EncodedEPC IN @Serials)
                                        AND serial.IsActive = true
                                    ";
                    // Only the serial, item master and unit parts of each row are mapped into
                    // objects.
                    var itemSerials = conn.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(sql, (header, itemmaster, itemuom) =>
                    {
                        header.a_item_master = itemmaster;
                        header.a_item_uom = itemuom;
                        return header;
                    }, new { Serials = queryReq.EpcList, WarehouseId = queryReq.Warehouse.WarehouseId }, splitOn: "ItemMasterId, ItemUomId")
                    .ToList();

                    resp.SerialNos = itemSerials.Select(x => new JsonDataClass.V2.JsonSerial
                    {
                        EpcNo = x.EncodedEPC,
                        SerialNo = x.Serial,
                        ItemSerialId = x.ItemSerialId,
                        Qty = 1,
                        ItemMasterId = x.ItemMasterId,
                        ItemUomId = x.ItemUomId,
                        ItemMasterCode = x.a_item_master.Code,
                        ItemUomCode = x.a_item_uom.Code,
                        IsPicked = x.IsPicked,
                        IsReceived = x.IsReceived,
                        IsIssued = x.IsIssued,
                        IsActive = x.IsActive,
                    }).ToList();

                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        // Get Serial Number information by Epc List V3
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList_V3")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList_V3(JsonItemSerialQuery queryReq)
        {
            // Initialize JSON message and check access
            var resp = new JsonDataClass.V2.JsonSerialResponse() { };
            // Same lookup and output as GetSerialByEpcList_V2 but without the active filter.
            // Inactive serials are returned too, and their IsActive value shows which ones they
            // are.
            var Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList_V3"
            };

            // Check access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.EditData.ToString(), ControllerType.Item.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    // As in V2, each row still needs bin, zone, item master and unit rows to pass
                    // the inner joins.
                    var sql = @"
                                        SELECT 
                                            *
                                        FROM
                                            a_item_serial serial
                                                INNER JOIN
                                            a_bin bin ON bin.BinId = serial.BinId
                                                INNER JOIN
                                            a_zone zone ON zone.ZoneId = bin.ZoneId
                                                INNER JOIN
                                            a_item_master sku ON sku.ItemMasterId = serial.ItemMasterId
                                                INNER JOIN
                                            a_item_uom uom ON uom.ItemUomId = serial.ItemUomId
                                        WHERE
                                            (Serial IN @Serials OR EncodedEPC IN @Serials)
                                    ";
                    var itemSerials = conn.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(sql, (header, itemmaster, itemuom) =>
                    {
                        header.a_item_master = itemmaster;
                        header.a_item_uom = itemuom;
                        return header;
                    }, new { Serials = queryReq.EpcList, WarehouseId = queryReq.Warehouse.WarehouseId }, splitOn: "ItemMasterId, ItemUomId")
                    .ToList();

                    resp.SerialNos = itemSerials.Select(x => new JsonDataClass.V2.JsonSerial
                    {
                        EpcNo = x.EncodedEPC,
                        SerialNo = x.Serial,
                        ItemSerialId = x.ItemSerialId,
                        Qty = 1,
                        ItemMasterId = x.ItemMasterId,
                        ItemUomId = x.ItemUomId,
                        ItemMasterCode = x.a_item_master.Code,
                        ItemUomCode = x.a_item_uom.Code,
                        IsPicked = x.IsPicked,
                        IsReceived = x.IsReceived,
                        IsIssued = x.IsIssued,
                        IsActive = x.IsActive,
                    }).ToList();

                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
    }
}
