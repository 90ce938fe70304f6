/*
 * Serves delivery-order endpoints. Four actions hand their work to PetabytesApi, and two of them
 * log the incoming body first; each turns any exception into a failed JSON response. The fifth
 * action issues picked serials. It loads the requested delivery-order serials with their picking,
 * order, item serial, bin and zone rows, detaches each item from its pallet chain, and bulk-writes
 * the issued flags. It then reloads the affected delivery orders and orders to recompute issued
 * quantities and completion. Last, it records order transactions, serial transactions and bin
 * summaries, and notifies whichever external system the company has configured.
 */
using JsonDataClass.PRILENOR;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Dapper;
using System.Data.Common;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Models;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using IntegrationHelper = Cyrivel.Core.Helpers.IntegrationHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using Z.Dapper.Plus;
using JsonDataClass;
using Cyrivel.Core.V1.Logics.Integration.Lannedor;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Outbound
{
    /// <summary>
    /// Routes every action under api/v1/PRILENOR/Outbound/DeliveryOrder. The four Petabytes actions
    /// are told apart only by HTTP verb, while the issuance action adds its own sub-route.
    /// </summary>
    [Route("api/v1/PRILENOR/Outbound/[controller]")]
    [ApiController]
    public class DeliveryOrderController : Controller
    {
        /// <summary>
        /// Supplies the signed-in user's id, name, company and company settings. Every action reads
        /// these before doing any other work.
        /// </summary>
        private readonly IUserService _userService;

        public DeliveryOrderController(IUserService userService)
        {
            _userService = userService;
        }

        #region Petabyte App API

        /// <summary>
        /// Two different guards are used in this controller: ApiKeyAuthorize on this action, Delete
        /// and Get, and Authorize on Put and on the issuance action.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post(JsonPostDeliveryOrderBody items)
        {
            // These reads happen before the try block. An exception from the user service, or from
            // ToString on a missing remote address, is therefore not turned into a failed JSON
            // response by the catch below.
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientIp = HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonResponse<JsonPostDeliveryOrderBody> resp = new JsonResponse<JsonPostDeliveryOrderBody>();

            LogHelper Logger = new LogHelper()
            {
                Controller = "PickingController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Post"
            };

            #region Incoming Log

            // The whole request body is serialized once and written to Serilog as an Information
            // event with a RequestType property of "Incoming". This happens before any processing,
            // so the payload is in the log even when creation later fails.
            string payload = JsonConvert.SerializeObject(items);

            string RequestType = "Incoming";
            string IntegrationType = "Petabytes";

            Serilog.Log.ForContext("RequestType", RequestType)
                        .ForContext("Response", payload, destructureObjects: true)
                        .Information("[Incoming] POST Delivery Orders From Petabytes");

            #endregion

            try
            {
                // Creation is left entirely to the static PetabytesApi.CreateDeliveryOrder. Its
                // response replaces the empty one built above and is returned unchanged.
                resp = await PetabytesApi.CreateDeliveryOrder(items, userId, username, compId, isDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // When the call throws, resp is still the empty response created before the try.
                // The client gets Success false with a fixed message, and the exception details go
                // only to the company log under the CreateError category.
                resp.Success = false;
                resp.Message = "Create error!";
                Logger.Log(compId, "CreateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [HttpPut]
        public async Task<IActionResult> Put(List<string> orderNos)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientIp = HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonResponse<JsonPutDeliveryOrderBody> resp = new JsonResponse<JsonPutDeliveryOrderBody>();

            LogHelper Logger = new LogHelper()
            {
                Controller = "DeliveryOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Put"
            };

            try
            {
                // Unlike the other three Petabytes actions, this one takes a plain list of order
                // numbers and calls an instance method on a new PetabytesApi. It logs nothing
                // about the incoming body.
                resp = await new PetabytesApi().PostDispatchDeliveryOrders(orderNos, Logger, compId, userId, isDebugMode, username);
            }
            catch (Exception ex)
            {
                // Same fallback as Post: a fixed message goes to the client, and the real
                // exception text goes only to the company log.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [HttpDelete]
        public async Task<IActionResult> Delete(JsonDeleteDeliveryOrderBody items)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientIp = HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonResponse<JsonDeleteDeliveryOrderBody> resp = new JsonResponse<JsonDeleteDeliveryOrderBody>();

            LogHelper Logger = new LogHelper()
            {
                Controller = "DeliveryOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Delete"
            };

            #region Incoming Log

            // The body is logged the same way as in Post, with its own message text, before the
            // cancellation is attempted.
            string payload = JsonConvert.SerializeObject(items);

            string RequestType = "Incoming";
            string IntegrationType = "Petabytes";

            Serilog.Log.ForContext("RequestType", RequestType)
                        .ForContext("Response", payload, destructureObjects: true)
                        .Information("[Incoming] POST Cancel Delivery Orders From Petabytes");

            #endregion

            try
            {
                // Cancellation is left to PetabytesApi.CancelDeliveryOrder, and its response is
                // returned unchanged.
                resp = await PetabytesApi.CancelDeliveryOrder(items, userId, username, compId, isDebugMode, Logger);
            }
            catch (Exception ex)
            {
                // Put, Delete and Get all return the same "Update error!" text on failure. The
                // logged exception message is the only record of what actually went wrong.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }

            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [HttpGet]
        public async Task<IActionResult> Get(JsonGetDeliveryOrderBody order)
        {
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            string clientIp = HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;

            JsonResponse<JsonPostDeliveryOrderBody> resp = new JsonResponse<JsonPostDeliveryOrderBody>();

            LogHelper Logger = new LogHelper()
            {
                Controller = "DeliveryOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Get"
            };

            try
            {
                // The lookup is left to PetabytesApi.GetPetabytesDeliverySerial. Its result is
                // wrapped in a JsonResult unchanged, or replaced by a failed response if the call
                // throws.
                resp = await PetabytesApi.GetPetabytesDeliverySerial(order, userId, username, compId, isDebugMode, Logger);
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

        #region Picking Serial Experiment

        /// <summary>
        /// Issues the delivery-order serials listed in issueList, where each entry's
        /// DeliveryOrderSerialId selects one row. issueList.Warehouse supplies the warehouse used
        /// for staging bins, de-palletization records and integration locations. The response lists
        /// each touched delivery order and whether it is now fully issued.
        /// </summary>
        [Authorize]
        [Route("PrilenorUpdateDeliveryOrderBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials_Dapper(JsonItemSerialList issueList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            // Entries from this logger are written only for debug-mode companies, except the
            // integration results, which are always logged.
            var Logger = new LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderBySerials"
            };

            // Access is checked for this user, company and client address, for the API action on
            // the DeliveryOrder controller. When the check fails, nothing is read or written and
            // the response says the caller is not authenticated.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.API.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // One connection serves every query, UPDATE and bulk operation in this action,
                // including those inside the Task.Run below.
                using (DbConnection connection = new Data.Model.CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // A timestamp to the millisecond, shared by all Dispatch serial
                        // transactions recorded near the end of this request.
                        var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // These collectors are filled as the serials are processed and written out
                        // together near the end: Dispatch serial transactions, bin summaries and
                        // completion messages.
                        List<string> logDescription = new List<string>();
                        List<TransactionModel> transactions = new List<TransactionModel>();
                        List<SummaryModel> summaries = new List<SummaryModel>();

                        a_container ctnr = null;
                        a_vehicle vehicle = null;

                        // Maps a_container with ContainerId as its identity column and leaves out
                        // its detail collection. After an insert or merge, the generated
                        // ContainerId is copied into every detail row, so a following
                        // ThenBulkInsert of the details carries the new key.
                        context.Entity<a_container>().Identity(x => x.ContainerId).Ignore(x => x.a_container_detail).AfterAction((x, y) =>
                        {
                            if (x == DapperPlusActionKind.Insert || x == DapperPlusActionKind.Merge)
                                y.a_container_detail.ToList().ForEach(s =>
                                {
                                    s.ContainerId = y.ContainerId;
                                });
                        });

                        // Vehicles follow the same pattern: once a vehicle row is inserted or
                        // merged, its new VehicleId is written into each attached delivery order.
                        context.Entity<a_vehicle>().Identity(x => x.VehicleId).Ignore(x => x.a_delivery_order).AfterAction((x, y) =>
                        {
                            if (x == DapperPlusActionKind.Insert || x == DapperPlusActionKind.Merge)
                                y.a_delivery_order.ToList().ForEach(s =>
                                {
                                    s.VehicleId = y.VehicleId;
                                });
                        });

                        // Loads each requested delivery-order serial in one query, together with
                        // its delivery detail, picking serial, picking detail, order detail,
                        // order, item serial, bin and zone. Dapper expands @Serials into an IN
                        // list. The splitOn names mark where each table's columns begin in the
                        // SELECT * row, so the join order must match the type array. Because all
                        // joins are inner, a serial missing any of these rows is not returned.
                        var deliveryserials = connection.Query<a_delivery_order_serial>(
                                      "select * from a_delivery_order_serial a inner join a_delivery_order_detail b on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial c on c.PickingSerialId = a.PickingSerialId inner join a_picking_detail d on d.PickingDetailId = c.PickingDetailId inner join a_order_detail e on e.OrderDetailId = d.OrderDetailId inner join a_order f on f.OrderId = e.OrderId inner join a_item_serial g on g.ItemSerialId = c.ItemSerialId inner join a_bin h on h.BinId = g.BinId inner join a_zone i on i.ZoneId = h.ZoneId where a.DeliveryOrderSerialId in @Serials",
                                      new[] { typeof(a_delivery_order_serial), typeof(a_delivery_order_detail), typeof(a_picking_serial), typeof(a_picking_detail), typeof(a_order_detail), typeof(a_order), typeof(a_item_serial), typeof(a_bin), typeof(a_zone) },
                                      objects =>
                                      {
                                          var a = (a_delivery_order_serial)objects[0];
                                          var b = (a_delivery_order_detail)objects[1];
                                          var c = (a_picking_serial)objects[2];
                                          var d = (a_picking_detail)objects[3];
                                          var e = (a_order_detail)objects[4];
                                          var f = (a_order)objects[5];
                                          var g = (a_item_serial)objects[6];
                                          var bin = (a_bin)objects[7];
                                          var zone = (a_zone)objects[8];

                                          // Wires up the navigation properties so later code can
                                          // walk from a delivery serial to its order, item serial,
                                          // bin and zone. The bulk update after the loop follows
                                          // the same paths to write the related rows.
                                          a.a_delivery_order_detail = b;
                                          a.a_picking_serial = c;
                                          c.a_picking_detail = d;
                                          c.a_item_serial = g;
                                          g.a_bin = bin;
                                          bin.a_zone = zone;
                                          d.a_order_detail = e;
                                          e.a_order = f;
                                          return a;
                                      }, new { Serials = issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList() }, splitOn: "DeliveryOrderDetailId, PickingSerialId, PickingDetailId, OrderDetailId, OrderId, ItemSerialId, BinId, ZoneId");

                        // If no warehouse row has the given id, warehouse is null, and the first
                        // read of warehouse.WarehouseId below throws outside any catch in this
                        // action.
                        var warehouse = connection.QueryFirstOrDefault<a_warehouse>("SELECT * FROM a_warehouse WHERE WarehouseId = @WarehouseId", new { WarehouseId = issueList.Warehouse.WarehouseId });
                        var company = _userService.GetUserCompany();
                        var userId = _userService.GetUserId();
                        var userName = _userService.GetUsername();

                        // For debug-mode companies, the full incoming list is logged before any
                        // change is made.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Incoming Issuance: {JsonConvert.SerializeObject(issueList)}");
                        }

                        #region Serial Issuance

                        // For each serial, the loop marks it issued, moves transfer stock into
                        // transit, and detaches the item from every pallet above it. These changes
                        // stay in memory until the bulk update after the loop.
                        foreach (var serial in deliveryserials)
                        {
                            var itemSerial = serial.a_picking_serial.a_item_serial;

                            serial.a_picking_serial.IsIssued = true;
                            serial.a_picking_serial.IssuedBy = userId;
                            serial.a_picking_serial.IssuedDate = System.DateTime.Now;
                            itemSerial.IsIssued = true;
                            // The picking serial's Container text is overwritten with "Issued".
                            serial.a_picking_serial.Container = "Issued";

                            // For an order flagged as a transfer, the item is set to not received
                            // and in transfer transit rather than simply issued.
                            if (serial.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer)
                            {
                                itemSerial.IsReceived = false;
                                itemSerial.IsTransferTransit = true;
                                itemSerial.UpdatedDate = System.DateTime.Now;
                            }

                            // Walks up the parent chain from the item, and each ancestor loses the
                            // item's quantity. depalletizeId is taken once per serial and tags the
                            // single de-palletization record written after the walk.
                            bool hasParent = itemSerial.ParentSerialId.HasValue;
                            long? parentId = itemSerial.ParentSerialId;
                            string depalletizeId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            while (hasParent)
                            {
                                // Each pass of the loop reads one ancestor by id. The walk ends
                                // when a row has no ParentSerialId or when the id matches no row.
                                var parentSerial = connection.QueryFirstOrDefault<a_item_serial>("SELECT * FROM a_item_serial WHERE ItemSerialId = @ParentId", new { ParentId = parentId });

                                // Finds a receiving staging bin in the request's warehouse. If
                                // several exist, the first row returned is used; 0 means none was
                                // found. The bin is used only when an ancestor is left empty.
                                int stagingBinId = connection.QueryFirstOrDefault<int>(@"SELECT b.BinId 
                                      FROM a_bin b
                                      INNER JOIN a_zone z ON b.ZoneId = z.ZoneId
                                      WHERE b.IsReceivingStaging = @IsReceivingStaging 
                                      AND z.WarehouseId = @WarehouseId", new { IsReceivingStaging = true, WarehouseId = warehouse.WarehouseId });

                                if (parentSerial == null) break;

                                // Only the direct parent also loses one package; higher ancestors
                                // lose quantity only. For example, an item of Qty 5 under a parent
                                // with Qty 20 and 4 packages, itself under a grandparent with Qty
                                // 40, leaves the parent at Qty 15 with 3 packages. The grandparent
                                // drops to Qty 35 and keeps its packages.
                                parentSerial.Qty -= itemSerial.Qty;
                                if (parentId == itemSerial.ParentSerialId) parentSerial.Packages--;

                                // An ancestor left with no quantity and no packages moves to the
                                // staging bin. A null Packages never equals 0, so such a row stays
                                // in its current bin.
                                if (parentSerial.Qty == decimal.Zero)
                                {
                                    if (parentSerial.Packages == 0)
                                    {
                                        if (stagingBinId > 0)
                                        {
                                            parentSerial.BinId = stagingBinId;
                                        }
                                        else
                                        {
                                            // Returning here stops the request partway. UPDATEs
                                            // for ancestors handled earlier have already run, but
                                            // the in-memory issued flags of this serial and of
                                            // earlier ones are never bulk-written.
                                            resp.Success = false;
                                            resp.Message = "Cant find receiving bin";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }
                                    }
                                }

                                // Each ancestor is written straight away rather than in the bulk
                                // update. The next pass of the loop, and any later serial under
                                // the same ancestor, therefore read the reduced Qty and Packages
                                // back from the database.
                                connection.Execute("UPDATE a_item_serial SET Qty = @Qty, Packages = @Packages, BinId = @BinId, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ItemSerialId",
                                                   new { Qty = parentSerial.Qty, Packages = parentSerial.Packages, BinId = parentSerial.BinId, UpdatedDate = System.DateTime.Now, ItemSerialId = parentSerial.ItemSerialId });

                                hasParent = parentSerial.ParentSerialId.HasValue;
                                parentId = parentSerial.ParentSerialId;
                            }

                            // The de-palletization record is written before ParentSerialId is
                            // cleared, so it still carries the old parent id. It is written for
                            // every serial, whether or not it had a parent. Pallet items pass
                            // their package count and other items pass 0.
                            Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(depalletizeId, "De-Palletization", itemSerial.ItemSerialId, itemSerial.IsPallet ? itemSerial.Packages.Value : 0, itemSerial.Qty, warehouse.WarehouseId, userId, string.Empty, TransactionType.DePalletization, itemSerial.ParentSerialId, null, null, null);

                            // Clearing the parent link makes the item stand alone. The bulk update
                            // below stores this together with the issued flags.
                            itemSerial.ParentSerialId = null;
                            itemSerial.UpdatedDate = System.DateTime.Now;
                        }

                        // Bulk-writes every delivery serial together with its picking serial, item
                        // serial, picking detail and order detail, following the navigation
                        // properties set by the first query. This must run before the reloads
                        // below, which read the issued flags back from the database.
                        connection.BulkUpdate(deliveryserials).AlsoBulkUpdate(x => x.a_picking_serial)
                                                               .AlsoBulkUpdate(x => x.a_picking_serial.a_item_serial)
                                                               .AlsoBulkUpdate(x => x.a_picking_serial.a_picking_detail)
                                                               .AlsoBulkUpdate(x => x.a_picking_serial.a_picking_detail.a_order_detail);

                        // When a container is present, its header is merged and its details are
                        // inserted, relying on the AfterAction mapping above to pass the new
                        // ContainerId.
                        if (ctnr != null)
                        {
                            connection.BulkMerge(ctnr).ThenBulkInsert(x => x.a_container_detail);
                        }

                        #endregion

                        // Reloads every delivery order touched by the request, with its details,
                        // their serials and picking serials, and the source order with its
                        // details. Dapper builds a fresh header for each row, holding one detail,
                        // one serial and one order detail. The grouping below rebuilds the tree
                        // from these rows.
                        var deliveryOrders = connection.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_order, a_order_detail, a_delivery_order>(
                                      "select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId INNER JOIN a_order e ON a.OrderId = e.OrderId INNER JOIN a_order_detail f ON e.OrderId = f.OrderId where a.DeliveryOrderId in @OrderId",
                                      (header, dtl, serial, pckserial, order, orddtl) =>
                                      {
                                          header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                          header.a_delivery_order_detail.Add(dtl);
                                          header.a_order = order;
                                          dtl.a_delivery_order = header;

                                          dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                                          dtl.a_delivery_order_serial.Add(serial);

                                          serial.a_picking_serial = pckserial;

                                          order.a_order_detail = order.a_order_detail ?? new List<a_order_detail>();
                                          order.a_order_detail.Add(orddtl);
                                          
                                          return header;
                                      }, new { OrderId = deliveryserials.Select(x => x.a_delivery_order_detail.DeliveryOrderId).ToList() }, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId, OrderId, OrderDetailId").ToList();

                        // Folds the rows back into one header per delivery order and one detail
                        // per DeliveryOrderDetailId, collecting each row's serial. Because the
                        // order-detail join repeats rows, a serial appears once per order detail.
                        // For example, a delivery with 2 serials on an order with 3 details gives
                        // 6 rows and 6 list entries. The completion check below uses All, so these
                        // repeats do not change its result.
                        List<Data.Model.a_delivery_order> deliveryOrders_g = deliveryOrders.GroupBy(x => x.DeliveryOrderId)
                                      .Select(g =>
                                      {
                                          var header = g.First();
                                          header.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single())
                                                      .GroupBy(a => a.DeliveryOrderDetailId)
                                                      .Select(v =>
                                                      {
                                                          var dtl = v.First();
                                                          if (dtl.a_delivery_order_serial.Count != 0)
                                                          {
                                                              dtl.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                                                          }
                                                          return dtl;
                                                      }).ToList();

                                          // Order details are reduced to the first one per
                                          // ItemMasterId, so two order lines for the same item
                                          // keep only one of them.
                                          header.a_order.a_order_detail = g.SelectMany(p => p.a_order.a_order_detail).GroupBy(d => d.ItemMasterId)
                                                                                          .Select(v =>
                                                                                          {
                                                                                              return v.First();
                                                                                          }).ToList();
                                          return header;
                                      }).ToList();

                        // Reloads the orders behind the picked serials with their details,
                        // pickings, picking details and picking serials. The pickings are selected
                        // by id: the parameter named OrderId holds PickingId values. The left join
                        // keeps picking details that have no serial; for those rows Dapper passes
                        // null for pckserial, which is skipped so the detail's list stays empty.
                        var orders = connection.Query<a_order, a_order_detail, a_picking, a_picking_detail, a_picking_serial, a_order>(
                                      "select * from a_order a inner join a_order_detail b on a.orderid = b.orderid inner join a_picking c on a.orderid = c.orderid inner join a_picking_detail d on b.orderdetailid = d.orderdetailid left join a_picking_serial e on d.pickingdetailid = e.pickingdetailid where c.pickingid in @OrderId",
                                      (order, orddtl, pckorder, pckdtl, pckserial) =>
                                      {
                                          order.a_order_detail = order.a_order_detail ?? new List<a_order_detail>();
                                          order.a_order_detail.Add(orddtl);

                                          order.a_picking = order.a_picking ?? new List<a_picking>();
                                          order.a_picking.Add(pckorder);
                                          pckorder.a_order = order;

                                          pckorder.a_picking_detail = pckorder.a_picking_detail ?? new List<a_picking_detail>();
                                          pckorder.a_picking_detail.Add(pckdtl);
                                          pckdtl.a_order_detail = orddtl;

                                          pckdtl.a_picking_serial = pckdtl.a_picking_serial ?? new List<a_picking_serial>();

                                          if (pckserial != null)
                                          {
                                              pckdtl.a_picking_serial.Add(pckserial);
                                          }

                                          return order;
                                      }, new { OrderId = deliveryserials.Select(x => x.a_picking_serial.a_picking_detail.PickingId).ToList() }, splitOn: "OrderDetailId, PickingId, PickingDetailId, PickingSerialId").ToList();

                        // Rebuilds one order per OrderId with unique details and one picking per
                        // PickingId. Inside each picking there is one detail per PickingDetailId
                        // holding all its serials. A detail whose list came back empty keeps the
                        // empty list.
                        List<Data.Model.a_order> orders_g = orders.GroupBy(x => x.OrderId)
                                      .Select(g =>
                                      {
                                          var header = g.First();
                                          header.a_order_detail = g.Select(f => f.a_order_detail.Single())
                                                                   .GroupBy(l => l.OrderDetailId)
                                                                   .Select(c =>
                                                                   {
                                                                       return c.First();
                                                                   }).ToList();
                                          header.a_picking = g.Select(p => p.a_picking.Single())
                                                      .GroupBy(a => a.PickingId)
                                                      .Select(v =>
                                                      {
                                                          var dtl = v.First();
                                                          dtl.a_picking_detail = v.Select(d => d.a_picking_detail.Single())
                                                                      .GroupBy(e => e.PickingDetailId)
                                                                      .Select(k =>
                                                                      {
                                                                          var dtl = k.First();
                                                                          if (dtl.a_picking_serial.Count != 0)
                                                                          {
                                                                              dtl.a_picking_serial = k.Select(z => z.a_picking_serial.Single()).ToList();
                                                                          }
                                                                          return dtl;
                                                                      }).ToList();
                                                          return dtl;
                                                      }).ToList();

                                          return header;
                                      }).ToList();

                        #region New Logic

                        List<OrderTransactionModel> orderTransactionList = new List<OrderTransactionModel>();

                        // When the Lannedor integration parameter is on, only issued quantities
                        // are recomputed. No picking or order is marked issued here, and no order
                        // transactions are queued.
                        if (StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.LannedorIntegration) == true)
                        {
                            foreach (var order in orders_g)
                            {
                                foreach (var pckorder in order.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                                {
                                    foreach (var detail in pckorder.a_picking_detail.Where(x => x.IsActive).ToList())
                                    {
                                        // The issued quantity is summed over active, picked and
                                        // issued serials, from the reloaded rows rather than added
                                        // to the old value. For example, issued serials of 4 and 6
                                        // on a detail with Qty 10 give IssuedQty 10.
                                        var IssuedQty = detail.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);

                                        detail.IssuedQty = IssuedQty;
                                        // The same total is copied to the matching order detail.
                                        // If several picking details point to one order detail,
                                        // the last one processed sets the value.
                                        order.a_order_detail.FirstOrDefault(x => x.OrderDetailId == detail.OrderDetailId).IssuedQty = IssuedQty;
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (var order in orders_g)
                            {
                                // Step1 runs on the order before its quantities and flags change,
                                // and Step2 runs after, with the Step1 result passed back in. The
                                // combined model is queued for the inventory update, and pickings
                                // follow the same pattern below.
                                OrderTransactionModel orderTranOrder = await InventoryHelper.UpdateOrderTransactionStep1Async(null, order, null, null);

                                foreach (var pckorder in order.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                                {
                                    OrderTransactionModel pckTranOrder = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pckorder, null);

                                    foreach (var detail in pckorder.a_picking_detail.Where(x => x.IsActive).ToList())
                                    {
                                        var IssuedQty = detail.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);

                                        detail.IssuedQty = IssuedQty;
                                        order.a_order_detail.FirstOrDefault(x => x.OrderDetailId == detail.OrderDetailId).IssuedQty = IssuedQty;
                                    }

                                    // A picking becomes issued once every active detail has
                                    // nothing left to issue. With the example above, 10 − 10 = 0
                                    // passes the check, while a detail at 10 − 6 = 4 keeps the
                                    // picking open.
                                    if (pckorder.a_picking_detail.Where(x => x.IsActive).All(x => (x.Qty - x.IssuedQty) <= decimal.Zero))
                                    {
                                        pckorder.IsIssued = true;
                                        pckorder.IssuedBy = userId;
                                        pckorder.IssuedDate = System.DateTime.Now;
                                    }

                                    pckTranOrder = await InventoryHelper.UpdateOrderTransactionStep2Async(pckTranOrder, null, null, pckorder, null);

                                    orderTransactionList.Add(pckTranOrder);
                                }

                                // The order is complete only when every active detail loaded with
                                // it has no quantity left to issue.
                                if (order.a_order_detail.Where(x => x.IsActive).All(x => (x.Qty - x.IssuedQty) <= decimal.Zero))
                                {
                                    order.IsIssued = true;
                                    order.IssuedBy = userId;
                                    order.IssuedDate = System.DateTime.Now;
                                }

                                orderTranOrder = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTranOrder, null, order, null, null);

                                orderTransactionList.Add(orderTranOrder);
                            }
                        }

                        ///Delivery Order Transaction
                        foreach (a_delivery_order deliveryOrder in deliveryOrders_g)
                        {
                            // Delivery orders get the same before-and-after transaction pair on
                            // both paths, including the Lannedor one.
                            OrderTransactionModel delTranOrder = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, null, deliveryOrder);

                            // A delivery order counts as issued only when every serial's picking
                            // serial is both issued and active, so an inactive picking serial
                            // keeps it open. The reload above reads the flags written by the first
                            // bulk update.
                            deliveryOrder.IsIssued = deliveryOrder.a_delivery_order_detail.All(detail => detail.a_delivery_order_serial.All(x => x.a_picking_serial.IsIssued && x.a_picking_serial.IsActive));

                            if (deliveryOrder.IsIssued)
                            {
                                deliveryOrder.IssuedBy = userId;
                                deliveryOrder.IssuedDate = System.DateTime.Now;
                                logDescription.Add($"Delivery order [{deliveryOrder.DeliveryRefNo}] issuance completed by {userName}!");
                            }

                            // Every reloaded delivery order is reported by its reference number,
                            // whether complete or not.
                            resp.OrderList.Add(new JsonBatchResponseOrder { OrderNo = deliveryOrder.DeliveryRefNo, IsComplete = deliveryOrder.IsIssued });

                            delTranOrder = await InventoryHelper.UpdateOrderTransactionStep2Async(delTranOrder, null, null, null, deliveryOrder);

                            orderTransactionList.Add(delTranOrder);
                        }

                        #endregion

                        #region Creating Log and Transaction

                        // Creates one Dispatch transaction per delivery serial, using the picking
                        // serial's quantity and the bin, zone and warehouse loaded by the first
                        // query. The delivery serial id serves as the transaction id.
                        transactions.AddRange(deliveryserials.Select(y => new TransactionModel
                        {
                            ItemSerialId = y.a_picking_serial.a_item_serial.ItemSerialId,
                            ItemMasterId = y.a_picking_serial.a_item_serial.ItemMasterId,
                            Qty = y.a_picking_serial.Qty,
                            WarehouseId = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                            OriginBin = y.a_picking_serial.a_item_serial.a_bin.BinId,
                            OriginZone = y.a_picking_serial.a_item_serial.a_bin.a_zone.ZoneId,
                            OriginWarehouse = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                            TransactionType = TransactionType.Dispatch,
                            TransactionId = y.DeliveryOrderSerialId
                        }).ToList());

                        // Bin summaries subtract issued stock per bin and item. For example, two
                        // serials of one item in bin 7 with Qty 3 and 2 give one entry with
                        // TotalQty −5. Unlike the transactions above, this uses the item serial's
                        // Qty.
                        summaries.AddRange(deliveryserials.Select(x => x.a_picking_serial.a_item_serial).GroupBy(x => new { x.BinId, x.ItemMasterId })
                                                          .Select(s => new SummaryModel
                                                          {
                                                              Bin = s.FirstOrDefault().a_bin,
                                                              ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                                              TotalQty = -s.Sum(a => a.Qty)
                                                          }).ToList());

                        #endregion

                        #region Data Update (Order, Picking)

                        // Writes the recomputed orders, their details, pickings and picking
                        // details in one bulk call. Picking serials are not rewritten here; the
                        // first bulk update already stored them.
                        connection.BulkUpdate(orders_g).AlsoBulkUpdate(x => x.a_order_detail.ToList(),
                                                                       x => x.a_picking.ToList(),
                                                                       x => x.a_picking.SelectMany(y => y.a_picking_detail).ToList());

                        // Only the delivery-order headers are written here, carrying IsIssued,
                        // IssuedBy and IssuedDate.
                        connection.BulkUpdate(deliveryOrders_g);

                        #endregion

                        #region Inventory Update

                        // The inventory and integration work is awaited, so the response waits for
                        // it to finish and any exception it raises propagates out of the action.
                        await Task.Run(async () =>
                        {
                            // Each list is sent only when it has entries. The order transactions
                            // are posted as a CreateDispatch operation.
                            if (orderTransactionList.Count > 0) await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTransactionList, userId, User.Identity.Name, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId(), OperationType.CreateDispatch);

                            if (transactions.Count > 0) InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);

                            if (summaries.Count > 0) InventoryHelper.UpdateSummary2(summaries, company.CompanyId);

                            #region Integration

                            // At most one integration runs per request: the first of Ocean,
                            // SmartHub and Lannedor whose system parameter is true.
                            if (company.EnableIntegration)
                            {
                                if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.OceanIntegration))
                                {
                                    // Builds the Ocean payload by grouping the client's entries by
                                    // OrderId, which is matched against DeliveryOrderId to find
                                    // the reference number. Quantities are summed per item master
                                    // code, with the warehouse code as the location. If no
                                    // delivery order matches, FirstOrDefault returns null and
                                    // reading DeliveryRefNo throws.
                                    var itemDetails = issueList.ItemSerialList.GroupBy(x => x.OrderId).Select(x => new ItemFullfillmentModel()
                                    {
                                        soid = deliveryOrders_g.FirstOrDefault(o => o.DeliveryOrderId == x.Key).DeliveryRefNo,
                                        status = "shipped",
                                        items = x.GroupBy(x => x.ItemMasterId)
                                                .Select(x => new ItemDetailsModel
                                                {
                                                    item_id = x.FirstOrDefault().ItemMasterCode,
                                                    location = warehouse.Code,
                                                    qty = x.Sum(s => s.Qty)
                                                }).ToList()
                                    }).ToList();

                                    if (itemDetails.Count > 0)
                                    {
                                        foreach (ItemFullfillmentModel model in itemDetails)
                                        {
                                            // Each payload is posted separately, as a Transfer
                                            // when its delivery order is a transfer and as a
                                            // Dispatch otherwise. The outcome is only logged and
                                            // never changes the response.
                                            ResponseModel response = await IntegrationHelper.PostDataAsync(new IntegrationModel { CompId = company.CompanyId, UserId = userId, TransactionType = deliveryOrders_g.FirstOrDefault(x => x.DeliveryRefNo == model.soid).IsTransfer ? TransactionType.Transfer : TransactionType.Dispatch, ItemFullfillmentModel = model });

                                            if (response.Success)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "API Integration", $"Success: [{response.Message}], Receipt: [{response.Receipt_Id}]");
                                            }
                                            else
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "API Integration", $"Error: [{response.Message}], Receipt: [{response.Receipt_Id}]");
                                            }
                                        }
                                    }
                                }
                                else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.SmartHubIntegration))
                                {
                                    // Produces one entry per distinct combination of transfer
                                    // type, transfer flag and delivery order, so each delivery
                                    // order normally triggers one set of calls.
                                    var softwareTransactions = deliveryserials.Select(s => new
                                    {
                                        s.a_picking_serial.a_picking_detail.a_order_detail.a_order.TransferType,
                                        s.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer,
                                        s.a_delivery_order_detail.DeliveryOrderId
                                    }).Distinct().ToList();

                                    foreach (var tran in softwareTransactions)
                                    {
                                        // The transfer flag is checked first, so a transfer order
                                        // takes this branch whatever its TransferType. A
                                        // TransferType other than the two named below triggers no
                                        // call.
                                        if (tran.IsTransfer)
                                        {
                                            // Each branch creates its business document first and
                                            // the stock adjustment second. IsDelivery is passed
                                            // only in the two customer branches.
                                            await SmartApi.CreateStockTransitSimple(userId, userName, company.CompanyId, true, (int)tran.DeliveryOrderId, Logger);
                                            await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)tran.DeliveryOrderId, Logger);
                                        }
                                        else if (tran.TransferType == "DistOrder")
                                        {
                                            await SmartApi.CreateCustomerDeliveryOrders(userId, userName, company.CompanyId, true, (int)tran.DeliveryOrderId, Logger);
                                            await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)tran.DeliveryOrderId, Logger, IsDelivery: true);
                                        }
                                        else if (tran.TransferType == "ECommOrder")
                                        {
                                            await SmartApi.CreateCustomerInvoiceSimple(userId, userName, company.CompanyId, true, (int)tran.DeliveryOrderId, Logger);
                                            await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)tran.DeliveryOrderId, Logger, IsDelivery: true);
                                        }
                                    }
                                }
                                else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.LannedorIntegration))
                                {
                                    // A single Lannedor client is reused to report each delivery
                                    // order in turn.
                                    var LannedorApi = new LannedorMonitorErpApi(company.CompanyId, userId, Logger);

                                    foreach (var delivery in deliveryOrders_g)
                                    {
                                        await LannedorApi.PostReportDeliveries(delivery.DeliveryOrderId);
                                    }
                                }

                            }

                            #endregion
                        });

                        #endregion

                        // Success is set only after issuance, transactions and integrations have
                        // all run. Integration failures are logged but still end here.
                        resp.Success = true;
                        resp.Message = "Order successfully issued";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                // A failed access check is logged only for debug-mode companies.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion
    }
}
