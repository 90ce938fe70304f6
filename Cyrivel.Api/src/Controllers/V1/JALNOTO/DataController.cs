/*
 * Exposes warehouse data endpoints under api/v1/jalnoto/Data in two groups. Admin routines
 * recompute order, picking, delivery and inventory state from serial rows. Read endpoints look up
 * serials, bins, item masters, units of measure and printing templates. Each endpoint first calls
 * AclHelper.hasApiAccess with the caller's username, company id and IP, then returns a JsonResult
 * whose Success and Message carry the outcome. The admin routines load joined rows with Dapper
 * multi-mapping, regroup them into header/detail/serial graphs, derive quantities and flags, and
 * write back with Z.Dapper.Plus bulk merges. The read endpoints use Entity Framework queries and
 * then read navigation properties such as a_item_master from the returned entities.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync.Helpers;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Z.Dapper.Plus;


namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    /// <summary>
    /// [controller] resolves to Data, so each action lives at api/v1/jalnoto/Data/ followed by its
    /// Route value. IgnoreApi keeps the whole controller out of the generated Swagger document,
    /// even though its actions carry SwaggerOperation summaries.
    /// </summary>
    [Route("api/v1/jalnoto/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DataController : ControllerBase
    {
        #region Private Members

        /// <summary>
        /// Supplies the caller's identity: username, user id, company id and company settings. It
        /// feeds every ACL check and the ReceivedBy, PickedBy, IssuedBy and similar audit columns
        /// that the admin routines stamp.
        /// </summary>
        private readonly IUserService _userService;

        public DataController(IUserService userService)
        {
            _userService = userService;
        }
        #endregion

        #region Admin

        /// <summary>
        /// Recomputes completion flags for open receiving, picking, reservation and delivery orders
        /// from their serial rows. It runs four stages, and each one loads, regroups, evaluates and
        /// bulk-merges. The order matters: the reservation stage sums PickedQty and IssuedQty from
        /// picking detail rows that the picking stage has just merged. Moving it earlier would make
        /// order totals use the previous picking quantities. A counter per kind of flag change
        /// feeds the summary message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("AdjustOrders")]
        [HttpPost]
        public async Task<JsonResult> AdjustOrders()
        {
            JsonBatchResponse response = new JsonBatchResponse();
            Cyrivel.Core.V2.Helpers.LogHelper Logger = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "sysoperator",
                Action = "AdjustOrders",
            };

            Cyrivel.Core.Helpers.LogHelper LoggerV1 = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "sysoperator",
                Action = "AdjustOrders",
            };

            // Admin routines need the DataApi action on the Data controller. On refusal the
            // response carries Success false and nothing is read or written.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                response.Success = false;
                response.Message = "Not authenticated!";
                return new JsonResult(response);
            }

            // Dapper queries and Z.Dapper.Plus merges both run on the DbConnection taken from a
            // new CyrivelDataEntities. The using block disposes that connection when all four
            // stages have finished.
            using (var dapperContext = new CyrivelDataEntities().Database.Connection)
            {
                #region Serial Locations

                int counter = 1;
                List<a_receiving> receivingList = new List<a_receiving>();
                List<a_picking> pickingList = new List<a_picking>();
                List<a_order> orderList = new List<a_order>();
                List<a_delivery_order> deliveryList = new List<a_delivery_order>();
                List<string> messageList = new List<string>();

                // These counters count only headers whose flag was switched on during this run.
                // Headers merged without a flag change add nothing to them.
                int totalReceiving = 0;
                int totalPutaway = 0;
                int totalPicked = 0;
                int totalIssuedPicking = 0;
                int totalPickedReservation = 0;
                int totalIssuedReservation = 0;
                int totalIssuedDelivery = 0;

                #region Manually Receiving IsReceived

                // The left join keeps receiving details that have no serial rows. Such a detail
                // still appears once, with a null serial, and its quantities below come to 0. Only
                // active headers that are not closed are loaded.
                var receivingSQL = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.IsActive and !a.IsClosed";
                // Dapper calls the map function once per joined row and builds new header and
                // detail objects for each row. So every returned header holds exactly one detail,
                // and that detail holds at most one serial. The splitOn names mark where the
                // a_receiving_detail and a_receiving_serial columns begin in the select * row.
                var receivingLookup = dapperContext.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(
                                     receivingSQL,
                                     (header, detail, serial) =>
                                     {
                                         header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                         header.a_receiving_detail.Add(detail);

                                         // A null serial comes from the left join when the detail
                                         // has no serials. Skipping it keeps the detail's serial
                                         // list empty instead of holding a null entry.
                                         if (serial != null)
                                         {
                                             detail.a_receiving_serial.Add(serial);
                                         }

                                         return header;
                                     }, splitOn: "ReceivingDetailId, ReceivingSerialId")
                                    .ToList();

                // Collapses the one-object-per-row results back into one graph per ReceivingId.
                // The first row's header is kept, and its details are rebuilt from every row's
                // single detail, grouped by ReceivingDetailId. Example: receiving R with detail D1
                // (serials S1, S2) and detail D2 (no serial) gives three rows. Grouping yields one
                // R whose D1 holds [S1, S2] and whose D2 holds an empty list.
                var receiveingList = receivingLookup.GroupBy(x => x.ReceivingId).Select(g =>
                {
                    var groupedClass = g.First();
                    groupedClass.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList().GroupBy(a => a.ReceivingDetailId).Select(v =>
                    {
                        var grp = v.First();
                        // The count is 0 only for the left-join row that had no serial, and Single
                        // would throw on that empty list. In that case the first row's empty list
                        // is kept as is.
                        if (grp.a_receiving_serial.Count > 0)
                        {
                            grp.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                        }
                        return grp;
                    }).ToList();
                    return groupedClass;
                }).ToList();

                if (receiveingList != null && receiveingList.Count > 0)
                {
                    // Only headers not yet flagged as received are evaluated. Each detail's
                    // ReceivedQty is rebuilt as the sum of Qty over its active, received serials,
                    // overwriting whatever was stored.
                    foreach (var receiving in receiveingList.Where(x => !x.IsReceived))
                    {
                        foreach (var detail in receiving.a_receiving_detail.ToList())
                        {
                            detail.ReceivedQty = detail.a_receiving_serial.Where(x => x.IsActive == true && x.IsReceived == true).Sum(d => d.Qty);
                        }

                        // A header counts as received only when every detail is active and its
                        // received quantity has reached its Qty. Example: details with Qty 10 and
                        // 5 and ReceivedQty 10 and 4 give 10-10=0 and 4-5=-1, so IsReceived stays
                        // false. A single inactive detail also keeps it false.
                        receiving.IsReceived = receiving.a_receiving_detail.All(x => x.ReceivedQty - x.Qty >= 0 && x.IsActive == true);
                        if (receiving.IsReceived == true)
                        {
                            // The audit stamp uses the calling user's id and the server's local
                            // clock. The message text uses the caller's username.
                            receiving.ReceivedBy = _userService.GetUserId();
                            receiving.ReceivedDate = DateTime.Now;
                            messageList.Add("Receiving order [" + receiving.ReceivingRefNo + "] manually received by " + _userService.GetUsername());

                            totalReceiving++;
                        }
                        // The header is added whether or not its flag changed, so recomputed
                        // detail quantities are written back for every evaluated header.
                        receivingList.Add(receiving);
                    }

                    // The putaway pass runs independently of the receiving pass, over headers not
                    // yet put away, and counts active serials flagged IsPutaway. A header that
                    // passes both filters is added to receivingList in both loops, so it reaches
                    // BulkMerge twice.
                    foreach (var receiving in receiveingList.Where(x => !x.IsPutaway))
                    {
                        foreach (var detail in receiving.a_receiving_detail.ToList())
                        {
                            detail.PutawayQty = detail.a_receiving_serial.Where(x => x.IsActive == true && x.IsPutaway == true).Sum(d => d.Qty);
                        }

                        // Same rule as for receiving: every detail must be active and must have
                        // PutawayQty of at least Qty. Example: Qty 8 with put-away serials 5 and 3
                        // gives 8-8=0, which passes.
                        receiving.IsPutaway = receiving.a_receiving_detail.All(x => x.PutawayQty - x.Qty >= 0 && x.IsActive == true);
                        if (receiving.IsPutaway == true)
                        {
                            receiving.PutawayBy = _userService.GetUserId();
                            receiving.PutawayDate = DateTime.Now;
                            messageList.Add("Receiving order [" + receiving.ReceivingRefNo + "] manually putaway by " + _userService.GetUsername());

                            totalPutaway++;
                        }
                        receivingList.Add(receiving);
                    }

                    // BulkMerge inserts or updates each header by key, and AlsoBulkMerge does the
                    // same for each header's a_receiving_detail collection. Serial rows are only
                    // read in this stage and are not written.
                    if (receivingList.Count > 0)
                    {
                        dapperContext.BulkMerge(receivingList)
                                .AlsoBulkMerge(x => x.a_receiving_detail);
                    }
                }
                #endregion

                #region Manually Picking IsPicked

                // Inner joins load a picking only if it has at least one detail with at least one
                // serial and a matching order detail. Only active pickings not yet marked picked
                // are included.
                var pckSQL = @"select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId inner join a_picking_serial c on b.PickingDetailId = c.PickingDetailId inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId where !a.IsPicked and a.IsActive";
                // Each row yields its own header, detail and serial objects. The joined order
                // detail is attached to the detail so its columns are consumed at the
                // OrderDetailId split.
                var pckLookup = dapperContext.Query<a_picking, a_picking_detail, a_picking_serial, a_order_detail, a_picking>(
                                     pckSQL,
                                     (header, detail, pckserial, orddtl) =>
                                     {
                                         header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                         header.a_picking_detail.Add(detail);

                                         detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                         detail.a_picking_serial.Add(pckserial);
                                         detail.a_order_detail = orddtl;
                                         return header;
                                     }, splitOn: "PickingDetailId, PickingSerialId, OrderDetailId")
                                    .ToList();

                // Regroups rows by PickingId and then by PickingDetailId, giving each detail the
                // serials from all of its rows. Because the serial join is inner, every row
                // carries exactly one serial, so Single needs no emptiness guard here.
                var pckList = pckLookup.GroupBy(x => x.PickingId).Select(g =>
                {
                    var groupedClass = g.First();
                    groupedClass.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v =>
                    {
                        var grp = v.First();
                        grp.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                        return grp;
                    }).ToList();
                    return groupedClass;
                }).ToList();

                if (pckList != null && pckList.Count > 0)
                {
                    foreach (var picking in pckList)
                    {
                        // Only active details are recomputed. Inactive details keep their stored
                        // quantities, but they still make both All checks below false. PickedQty
                        // and IssuedQty are sums of Qty over active serials flagged IsPicked and
                        // IsIssued respectively.
                        foreach (var detail in picking.a_picking_detail.Where(x => x.IsActive).ToList())
                        {
                            detail.PickedQty = detail.a_picking_serial.Where(x => x.IsPicked == true && x.IsActive).Sum(d => d.Qty);
                            detail.IssuedQty = detail.a_picking_serial.Where(x => x.IsIssued == true && x.IsActive).Sum(d => d.Qty);
                        }

                        // Example: a detail with Qty 6 and picked serials of 2 and 4 gets
                        // PickedQty 6, and 6-6>=0 holds. The header is marked picked only when
                        // every detail passes.
                        picking.IsPicked = picking.a_picking_detail.All(x => x.PickedQty - x.Qty >= 0 && x.IsActive == true);
                        if (picking.IsPicked == true)
                        {
                            messageList.Add("Picking order [" + picking.RefNo + "] manually picked by " + _userService.GetUsername());
                            picking.PickedBy = _userService.GetUserId();
                            picking.PickedDate = DateTime.Now;
                            // IsSynced is set to true whenever this stage raises one of the header
                            // flags.
                            picking.IsSynced = true;
                            totalPicked++;
                        }

                        // IsIssued is evaluated on its own, not gated on IsPicked, and it is
                        // assigned even when the result is false. So a stored true is written back
                        // as false when the recomputed IssuedQty of any detail falls short.
                        picking.IsIssued = picking.a_picking_detail.All(x => x.IssuedQty - x.Qty >= 0 && x.IsActive == true);
                        if (picking.IsIssued == true)
                        {
                            messageList.Add("Picking order [" + picking.RefNo + "] manually issued by " + _userService.GetUsername());
                            picking.IssuedBy = _userService.GetUserId();
                            picking.IssuedDate = DateTime.Now;
                            picking.IsSynced = true;
                            totalIssuedPicking++;
                        }

                        // Every loaded picking is merged together with its details, whether or not
                        // a flag changed.
                        pickingList.Add(picking);
                    }

                    if (pickingList.Count > 0)
                    {
                        dapperContext.BulkMerge(pickingList)
                                .AlsoBulkMerge(x => x.a_picking_detail);
                    }
                }
                #endregion

                #region Manually Reservation Picking IsPicked

                // Loads active reservation orders not yet picked, with each order detail joined to
                // every picking detail that references it. Orders whose details have no picking
                // detail are left out by the inner join.
                var ordSQL = @"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where !a.IsPicked and a.IsActive";
                var ordLookup = dapperContext.Query<a_order, a_order_detail, a_picking_detail, a_order>(
                                     ordSQL,
                                     (header, detail, pckdetail) =>
                                     {
                                         header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                         header.a_order_detail.Add(detail);
                                         detail.a_picking_detail = detail.a_picking_detail ?? new List<a_picking_detail>();
                                         detail.a_picking_detail.Add(pckdetail);
                                         return header;
                                     }, splitOn: "OrderDetailId, PickingDetailId")
                                    .ToList();

                // Regroups three levels: orders by OrderId, details by OrderDetailId, and each
                // detail's picking details by PickingDetailId, keeping the first copy of each.
                var ordList = ordLookup.GroupBy(x => x.OrderId).Select(g =>
                {
                    var groupedClass = g.First();
                    groupedClass.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList().GroupBy(a => a.OrderDetailId).Select(v =>
                    {
                        var grp = v.First();
                        grp.a_picking_detail = v.Select(d => d.a_picking_detail.Single()).ToList().GroupBy(c => c.PickingDetailId).Select(m =>
                        {
                            return m.First();
                        }).ToList();
                        return grp;
                    }).ToList();
                    return groupedClass;
                }).ToList();

                if (ordList != null && ordList.Count > 0)
                {
                    foreach (var order in ordList)
                    {
                        // An order detail's PickedQty and IssuedQty are sums, over its active
                        // picking details, of the quantities read from the database after the
                        // picking stage's merge. Example: two active picking details with
                        // PickedQty 3 and 2 give PickedQty 5. For an order detail with Qty 5 this
                        // satisfies the check below.
                        foreach (var detail in order.a_order_detail.Where(x => x.IsActive).ToList())
                        {
                            detail.PickedQty = detail.a_picking_detail.Where(x => x.IsActive).Sum(s => s.PickedQty);
                            detail.IssuedQty = detail.a_picking_detail.Where(x => x.IsActive).Sum(s => s.IssuedQty);
                        }

                        // Same all-details rule as the picking stage, applied to order details.
                        // One inactive order detail keeps the whole order unpicked.
                        order.IsPicked = order.a_order_detail.All(x => x.PickedQty - x.Qty >= 0 && x.IsActive == true);
                        if (order.IsPicked == true)
                        {
                            messageList.Add("Reservation order [" + order.RefNo + "] manually picked by " + _userService.GetUsername());
                            order.PickedBy = _userService.GetUserId();
                            order.PickedDate = DateTime.Now;
                            order.IsSynced = true;
                            totalPickedReservation++;
                        }

                        // As with pickings, this is assigned even when false, so an order's stored
                        // IsIssued follows the recomputed totals either way.
                        order.IsIssued = order.a_order_detail.All(x => x.IssuedQty - x.Qty >= 0 && x.IsActive == true);
                        if (order.IsIssued == true)
                        {
                            messageList.Add("Reservation order [" + order.RefNo + "] manually issued by " + _userService.GetUsername());
                            order.IssuedBy = _userService.GetUserId();
                            order.IssuedDate = DateTime.Now;
                            order.IsSynced = true;
                            totalIssuedReservation++;
                        }

                        // Every loaded order is queued for the merge with its details, whether or
                        // not a flag changed.
                        orderList.Add(order);
                    }

                    if (orderList.Count > 0)
                    {
                        dapperContext.BulkMerge(orderList)
                                .AlsoBulkMerge(x => x.a_order_detail);
                    }
                }
                #endregion

                #region Manually Delivery Issued

                // Each delivery serial is joined to the picking serial it was drawn from. Only
                // active delivery orders not yet issued are loaded, and a delivery with no serial
                // rows is excluded by the inner joins.
                var deliveryOrderSQL = @"select * from a_delivery_order a
                                        inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId
                                        inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId
                                        inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId
                                        where !a.IsIssued and a.IsActive";

                var deliveryOrderLookup = dapperContext.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>(
                                     deliveryOrderSQL,
                                     (header, dtl, serial, pckserial) =>
                                     {
                                         header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                         header.a_delivery_order_detail.Add(dtl);

                                         dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                                         dtl.a_delivery_order_serial.Add(serial);

                                         // The delivery serial keeps a reference to its source
                                         // picking serial so the issued check below can read that
                                         // serial's IsIssued and IsActive.
                                         serial.a_picking_serial = pckserial;

                                         return header;
                                     }, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId")
                                    .ToList();

                // Regroups rows by DeliveryOrderId and DeliveryOrderDetailId so each detail holds
                // all of its delivery serials.
                var deliveryOrderList = deliveryOrderLookup.GroupBy(x => x.DeliveryOrderId).Select(g =>
                {
                    var groupedClass = g.First();

                    groupedClass.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList().GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                    {
                        var grp = v.First();

                        // This guard keeps Single from running on an empty serial list. With the
                        // inner joins every row carries a serial, so the list is normally
                        // non-empty here.
                        if (grp.a_delivery_order_serial.Count > 0)
                        {
                            grp.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                        }
                        return grp;
                    }).ToList();
                    return groupedClass;
                }).ToList();

                if (deliveryOrderList != null && deliveryOrderList.Count > 0)
                {
                    foreach (var delivery in deliveryOrderList)
                    {
                        // A delivery is issued when every source picking serial, across all its
                        // details, is issued and active. All over an empty sequence would return
                        // true, but the inner joins give each loaded delivery at least one serial.
                        // Unlike the other stages, only deliveries whose flag turned on are queued
                        // for the merge.
                        delivery.IsIssued = delivery.a_delivery_order_detail.SelectMany(x => x.a_delivery_order_serial).All(d => d.a_picking_serial.IsIssued == true && d.a_picking_serial.IsActive == true);
                        if (delivery.IsIssued == true)
                        {
                            messageList.Add("Delivery order [" + delivery.DeliveryRefNo + "] manually issued by " + _userService.GetUsername());
                            delivery.IssuedBy = _userService.GetUserId();
                            delivery.IssuedDate = DateTime.Now;
                            delivery.IsSynced = true;
                            totalIssuedDelivery++;

                            deliveryList.Add(delivery);
                        }
                    }

                    //merge new records
                    if (deliveryList.Count > 0)
                    {
                        // Only the delivery header rows are merged. Detail and serial rows are not
                        // written.
                        dapperContext.BulkMerge(deliveryList);
                    }
                }
                #endregion

                response.Success = true;
                // The summary has one line per counter, separated by newlines. Example: a run that
                // only received two orders reports 2 on the first line and 0 on the other six.
                response.Message = "Total adjusted orders\n" +
                                   $"Manually received receiving orders: {totalReceiving}\n" +
                                   $"Manually putaway receiving orders: {totalPutaway}\n" +
                                   $"Manually picked picking orders: {totalPicked}\n" +
                                   $"Manually issued picking orders: {totalIssuedPicking}\n" +
                                   $"Manually picked reservation orders: {totalPickedReservation}\n" +
                                   $"Manually issued reservation orders: {totalIssuedReservation}\n" +
                                   $"Manually issued delivery orders: {totalIssuedDelivery}";
                #endregion
            }
            return new JsonResult(response);
        }

        /// <summary>
        /// Recomputes only IssuedQty on picking details and order details, for every active picking
        /// and order. It does not change header flags, audit columns or IsSynced. Unlike
        /// AdjustOrders, the loads are not limited to headers still open, so already picked or
        /// issued orders are refreshed too. The picking merge runs before the order stage reads
        /// picking details, so order totals use the new picking figures.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("AdjustOrders2")]
        [HttpPost]
        public async Task<JsonResult> AdjustOrders2()
        {
            JsonBatchResponse response = new JsonBatchResponse();
            Cyrivel.Core.V2.Helpers.LogHelper Logger = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "sysoperator",
                Action = "AdjustOrders2",
            };

            Cyrivel.Core.Helpers.LogHelper LoggerV1 = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "sysoperator",
                Action = "AdjustOrders2",
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                response.Success = false;
                response.Message = "Not authenticated!";
                return new JsonResult(response);
            }

            using (var dapperContext = new CyrivelDataEntities().Database.Connection)
            {
                #region Serial Locations

                int counter = 1;
                List<a_picking> pickingList = new List<a_picking>();
                List<a_order> orderList = new List<a_order>();
                List<string> messageList = new List<string>();

                int totalIssuedPicking = 0;
                int totalIssuedReservation = 0;

                #region Manually Issued Picking
                // Same shape as the picking query in AdjustOrders, but without the IsPicked
                // filter: every active picking with serials and an order detail is loaded.
                var pckSQL = @"select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId inner join a_picking_serial c on b.PickingDetailId = c.PickingDetailId inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId where a.IsActive";
                var pckLookup = dapperContext.Query<a_picking, a_picking_detail, a_picking_serial, a_order_detail, a_picking>(
                                     pckSQL,
                                     (header, detail, pckserial, orddtl) =>
                                     {
                                         header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                                         header.a_picking_detail.Add(detail);

                                         detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                         detail.a_picking_serial.Add(pckserial);
                                         detail.a_order_detail = orddtl;
                                         return header;
                                     }, splitOn: "PickingDetailId, PickingSerialId, OrderDetailId")
                                    .ToList();

                var pList = pckLookup.GroupBy(x => x.PickingId).Select(g =>
                {
                    var groupedClass = g.First();
                    groupedClass.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v =>
                    {
                        var grp = v.First();
                        grp.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).ToList();
                        return grp;
                    }).ToList();
                    return groupedClass;
                }).ToList();

                if (pList != null && pList.Count > 0)
                {
                    foreach (var picking in pList)
                    {
                        foreach (var detail in picking.a_picking_detail.Where(x => x.IsActive).ToList())
                        {
                            // IssuedQty is the sum of Qty over active, issued serials. PickedQty
                            // is left as stored, and inactive details keep both stored values.
                            detail.IssuedQty = detail.a_picking_serial.Where(x => x.IsIssued == true && x.IsActive).Sum(d => d.Qty);
                        }
                        // Every loaded picking is merged, even when none of its detail quantities
                        // changed.
                        pickingList.Add(picking);
                    }

                    if (pickingList.Count > 0)
                    {
                        dapperContext.BulkMerge(pickingList)
                                .AlsoBulkMerge(x => x.a_picking_detail);
                    }
                }
                #endregion

                #region Manually Reservation Issued

                // Loads every active order together with the picking details that reference its
                // details, regardless of picked or issued state.
                var ordSQL = @"select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId inner join a_picking_detail c on b.OrderDetailId = c.OrderDetailId where a.IsActive";
                var ordLookup = dapperContext.Query<a_order, a_order_detail, a_picking_detail, a_order>(
                                     ordSQL,
                                     (header, detail, pckdetail) =>
                                     {
                                         header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                         header.a_order_detail.Add(detail);
                                         detail.a_picking_detail = detail.a_picking_detail ?? new List<a_picking_detail>();
                                         detail.a_picking_detail.Add(pckdetail);
                                         return header;
                                     }, splitOn: "OrderDetailId, PickingDetailId")
                                    .ToList();

                var ordList = ordLookup.GroupBy(x => x.OrderId).Select(g =>
                {
                    var groupedClass = g.First();
                    groupedClass.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList().GroupBy(a => a.OrderDetailId).Select(v =>
                    {
                        var grp = v.First();
                        grp.a_picking_detail = v.Select(d => d.a_picking_detail.Single()).ToList().GroupBy(c => c.PickingDetailId).Select(m =>
                        {
                            return m.First();
                        }).ToList();
                        return grp;
                    }).ToList();
                    return groupedClass;
                }).ToList();

                if (ordList != null && ordList.Count > 0)
                {
                    foreach (var order in ordList)
                    {
                        foreach (var detail in order.a_order_detail.Where(x => x.IsActive).ToList())
                        {
                            // Order-level IssuedQty sums the IssuedQty values of active picking
                            // details, which the picking stage of this request has just written.
                            detail.IssuedQty = detail.a_picking_detail.Where(x => x.IsActive).Sum(s => s.IssuedQty);
                        }
                        orderList.Add(order);
                    }

                    if (orderList.Count > 0)
                    {
                        dapperContext.BulkMerge(orderList)
                                .AlsoBulkMerge(x => x.a_order_detail);
                    }
                }
                #endregion

                response.Success = true;
                // No counts are reported. Success means both stages ran to the end.
                response.Message = "Updated!";

                #endregion
            }
            return new JsonResult(response);
        }

        /// <summary>
        /// Rebuilds bin-level stock. First it deactivates every row in the summary and summary-log
        /// tables at item master, warehouse, zone and bin level. Then it groups on-hand serials by
        /// bin and item and passes the totals to InventoryHelper.UpdateBinSummary with the caller's
        /// company id. The computed totals are also returned, serialized, in Message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("RecalculateInventory")]
        [HttpPost]
        public async Task<JsonResult> RecalculateInventory()
        {
            JsonBatchResponse response = new JsonBatchResponse();
            Cyrivel.Core.V2.Helpers.LogHelper Logger = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "sysoperator",
                Action = "RecalculateInventory",
            };

            Cyrivel.Core.Helpers.LogHelper LoggerV1 = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "sysoperator",
                Action = "AdjustOrders",
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                response.Success = false;
                response.Message = "Not authenticated!";
                return new JsonResult(response);
            }

            using (var dapperContext = new CyrivelDataEntities().Database.Connection)
            {
                // Each update runs as its own statement with no enclosing transaction. A failure
                // partway leaves the earlier tables deactivated and the later ones untouched. The
                // filters on the id columns select every row whose id is above zero.
                dapperContext.Execute(@"update a_item_master_summary set IsActive = false where itemmastersummaryid > 0");
                dapperContext.Execute(@"update a_item_master_summary_log set IsActive = false where itemmastersummarylogid > 0");

                dapperContext.Execute(@"update a_warehouse_summary set IsActive = false where warehousesummaryid > 0");
                dapperContext.Execute(@"update a_warehouse_summary_log set IsActive = false where warehousesummarylogid > 0");

                dapperContext.Execute(@"update a_zone_summary set IsActive = false where zonesummaryid > 0");
                dapperContext.Execute(@"update a_zone_summary_log set IsActive = false where zonesummarylogid > 0");

                dapperContext.Execute(@"update a_bin_summary set IsActive = false where binsummaryid > 0");
                dapperContext.Execute(@"update a_bin_summary_log set IsActive = false where binsummarylogid > 0");
                #region Serial Locations

                // A serial counts as on hand when it is active and received, and either not issued
                // or issued while still in transfer transit. The inner joins drop serials whose
                // bin or zone row is missing.
                var serialSQL = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where a.IsActive and a.IsReceived and (!a.IsIssued or (a.IsIssued and a.IsTransferTransit))";

                // Attaches the bin to each serial and the zone to that bin, so each summary
                // entry's Bin carries its zone.
                var serialLookup = dapperContext.Query<a_item_serial, a_bin, a_zone, a_item_serial>(
                                    serialSQL,
                                     (header, bin, zone) =>
                                     {
                                         header.a_bin = bin;
                                         bin.a_zone = zone;
                                         return header;
                                     }, splitOn: "BinId, ZoneId")
                                    .ToList();

                var serials = serialLookup.ToList();

                // Produces one SummaryModel per (BinId, ItemMasterId) pair, taking Bin from the
                // group's first serial. Example: in bin 4, item 9 serials with Qty 2 and 3 and an
                // item 11 serial with Qty 1 give entries (4, 9, 5) and (4, 11, 1).
                var summaryList = serials.GroupBy(x => new { x.BinId, x.ItemMasterId })
                                      .Select(s => new SummaryModel()
                                      {
                                          Bin = s.FirstOrDefault().a_bin,
                                          ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                          TotalQty = s.Sum(a => a.Qty)
                                      }).ToList();

                // When no serial qualifies, UpdateBinSummary is not called, and all summary rows
                // stay inactive after the updates above.
                if (summaryList != null && summaryList.Count > 0)
                {
                    Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateBinSummary(summaryList, _userService.GetUserCompanyId());
                }

                response.Success = true;
                response.Message = JsonConvert.SerializeObject(summaryList);
            }

            #endregion

            return new JsonResult(response);
        }

        /// <summary>
        /// Moves item serials received after a fixed cutoff into the bin with the same code in
        /// their receiving order's warehouse. It then cascades the new bin to every serial derived
        /// from them, through CheckSerial. Serials that appear on any picking of a transfer order
        /// are left where they are. Each move is saved and logged as it happens, so moves already
        /// made stay if a later serial fails.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("RelocateSerials")]
        [HttpPost]
        public async Task<JsonResult> RelocateSerials()
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = "sysoperator",
                Action = "RelocateSerials",
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                int compId = 1;
                DateTime startTime = new DateTime(2022, 5, 31, 23, 59, 59);

                // Only active, received receiving serials after the cutoff are loaded. Their item
                // serial, bin, zone, warehouse and receiving navigations are not included here and
                // are read through the context inside the loop.
                var serialList = await db.a_receiving_serial.Where(x => x.IsActive && x.IsReceived && x.ReceivedDate > startTime).ToListAsync();

                if (serialList != null)
                {
                    foreach (a_receiving_serial serial in serialList)
                    {
                        // A serial is skipped when any of its picking serials belongs to an order
                        // flagged IsTransfer. A serial that has never been picked passes.
                        if (!serial.a_item_serial.a_picking_serial.Any(s => s.a_picking_detail.a_picking.a_order.IsTransfer == true))
                        {
                            // Looks for a bin with the current bin's code in the receiving order's
                            // warehouse. A null result, meaning that warehouse has no such code,
                            // leaves the serial untouched.
                            a_bin bin = Core.Helpers.StandardHelper.GetBinLocation(serial.a_item_serial.a_bin.Code, serial.a_receiving_detail.a_receiving.WarehouseId);

                            if (bin != null)
                            {
                                // Equal ids mean the serial already sits in the target bin, so
                                // nothing is saved or logged. Example: a serial in bin A-01 of
                                // warehouse W1 whose receiving belongs to W2 moves to A-01 of W2
                                // when W2 has that code.
                                if (serial.a_item_serial.BinId != bin.BinId)
                                {
                                    // The origin codes are read before BinId changes so the log
                                    // line can report both the old and the new location.
                                    string orginWarehouse = serial.a_item_serial.a_bin.a_zone.a_warehouse.Code;
                                    string orginEntity = serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.Code;

                                    serial.a_item_serial.BinId = bin.BinId;
                                    db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                                    // The move is committed before CheckSerial runs. CheckSerial
                                    // opens its own context and updates only descendant serials.
                                    await db.SaveChangesAsync();

                                    // Passes the moved serial's id so every active serial with
                                    // this serial as its origin, and their own descendants, is
                                    // moved to the same bin.
                                    CheckSerial(serial.ItemSerialId, bin.BinId);

                                    Logger.Log(compId, "RelocateSerials", "Serial: " + serial.a_item_serial.Serial + " Origin Warehouse: " + orginWarehouse + " Origin Entity: " + orginEntity + " New Warehouse: " + serial.a_item_serial.a_bin.a_zone.a_warehouse.Code + " New Entity: " + serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.Code);
                                }
                            }
                        }
                    }
                    resp.Success = true;
                    resp.Message = "Successfully updated";

                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Picked serials not found";
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Makes sure each ControllerType value has an a_module row whose Controller equals the
        /// enum name. A missing module is created together with one public a_action of the same
        /// name, both under the caller's company and user. Existing modules are found in a single
        /// list loaded before the loop, so modules created during this run are not in that list.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateModules")]
        [HttpPost]
        public async Task<JsonResult> GenerateModules()
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateModules",
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var moduleListing = await db.a_module.ToListAsync();

                foreach (ControllerType type in Enum.GetValues(typeof(ControllerType)))
                {
                    if (moduleListing.FirstOrDefault(x => x.Controller == type.ToString()) == null)
                    {
                        a_module module = new a_module()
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
                        // The module is saved first so that its ModuleId is filled in before the
                        // action references it. Each insert is its own SaveChanges, so a failure
                        // leaves earlier modules and actions in place.
                        await db.SaveChangesAsync();

                        a_action action = new a_action()
                        {
                            CompanyId = _userService.GetUserCompanyId(),
                            Name = type.ToString(),
                            ModuleId = module.ModuleId,
                            IsPublic = true,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                        };

                        db.a_action.Add(action);
                        await db.SaveChangesAsync();
                    }
                }

                resp.Success = true;
                resp.Message = "Successfully updated";
            }
            return new JsonResult(resp);
        }

        #endregion
        #region V1 Items

        #region Serial

        /// <summary>
        /// Returns every in-stock serial across all warehouses: received and active, and not
        /// disposed, issued, missing, or in disposal or write-off, whether complete or in transit.
        /// Serials in loan or transfer transit are not filtered out here. Each entry also carries
        /// the warehouse code reached through bin, zone and warehouse.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllSerials()
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerials",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var serialListing = await db.a_item_serial.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false).ToListAsync();

                    if (serialListing != null)
                    {
                        List<JsonItemSerial> serialList = new List<JsonItemSerial>();

                        foreach (a_item_serial serial in serialListing)
                        {
                            JsonItemSerial item = new JsonItemSerial()
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                                WarehouseCode = serial.a_bin.a_zone.a_warehouse.Code
                            };
                            serialList.Add(item);
                        }

                        resp.SerialNos = serialList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found";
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
        /// Applies the same stock filter as GetAllSerials, limited to bins whose zone lies in the
        /// requested warehouse. IsLoanTransit must equal the query's value exactly, so false
        /// returns only serials not on loan and true only those on loan. The result entries omit
        /// the warehouse code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByLoc(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerialsByLoc",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The warehouse is resolved from the query's Warehouse object. A null result
                    // ends the request, echoing the requested code in the message.
                    var warehouse = Core.Helpers.StandardHelper.GetWarehouse(query.Warehouse);

                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    var serialListing = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId && x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.IsLoanTransit == query.IsLoanTransit).ToListAsync();

                    if (serialListing != null)
                    {
                        List<JsonItemSerial> serialList = new List<JsonItemSerial>();

                        foreach (a_item_serial serial in serialListing)
                        {
                            JsonItemSerial item = new JsonItemSerial()
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null
                            };
                            serialList.Add(item);
                        }

                        resp.SerialNos = serialList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found for selected location";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Finds one in-stock serial by its number in any warehouse. Besides the usual exclusions,
        /// serials in loan transit are excluded.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerial")]
        [HttpGet]
        public async Task<JsonResult> GetSerial(string serialNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive == true && x.IsDisposed == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.IsLoanTransit == false && x.IsIssued == false && x.IsReceived == true);

                    if (serial != null)
                    {
                        // A serial in transfer transit, or a reserved one, returns Success true
                        // with SerialNo left unset. Callers must check for a populated SerialNo,
                        // not Success alone, to know the serial is available.
                        if (serial.IsTransferTransit == true)
                        {
                            resp.Success = true;
                            return new JsonResult(resp);
                        }
                        else if (serial.IsReserved == true)
                        {
                            resp.Success = true;
                            return new JsonResult(resp);
                        }

                        JsonItemSerial item = new JsonItemSerial()
                        {
                            SerialNo = serial.Serial,
                            Qty = serial.Qty,
                            ItemMasterCode = serial.a_item_master.Code,
                            Description = serial.a_item_master.Description,
                            ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null
                        };

                        resp.SerialNo = item;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serialNo + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up one serial by number inside a warehouse. Its received, issued and pallet states
        /// must equal the query's flags, and the rule for split requests differs as shown below.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByLoc",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var warehouse = Core.Helpers.StandardHelper.GetWarehouse(query.Warehouse);

                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }

                        return new JsonResult(resp);
                    }

                    a_item_serial serial = null;

                    // Without IsSplit, reserved serials are excluded and IsPicked must match the
                    // query. With IsSplit, reservation and picked state are ignored, but serials
                    // held inside a pallet are rejected after the lookup.
                    if (!query.IsSplit)
                    {
                        serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId && x.Serial == query.SerialNo && x.IsReceived == query.IsReceived && x.IsActive == true && x.IsDisposed == false && x.IsIssued == query.IsIssued && x.IsMissing == false && x.IsDisposalTransit == false && x.IsReserved == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.IsPallet == query.IsPallet && x.IsPicked == query.IsPicked);
                    }
                    else
                    {
                        serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId && x.Serial == query.SerialNo && x.IsReceived == query.IsReceived && x.IsActive == true && x.IsDisposed == false && x.IsIssued == query.IsIssued && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.IsPallet == query.IsPallet);
                    }

                    if (serial != null)
                    {
                        if (query.IsSplit == true)
                        {
                            // A ParentSerialId means the serial is held inside a pallet. A split
                            // request for such a serial is refused with a message naming it.
                            if (serial.ParentSerialId.HasValue)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + query.SerialNo + " is in pallet";

                                if (_userService.GetUserCompany().EnableDebugMode == true)
                                {
                                }
                                return new JsonResult(resp);
                            }
                        }


                        // RegradedSerialNo is returned as stored and may be null.
                        // GetSerialByEpcList is different: it falls back to the original serial
                        // number.
                        JsonItemSerial item = new JsonItemSerial()
                        {
                            SerialNo = serial.Serial,
                            RegradedSerialNo = serial.RegradedSerialNo,
                            Qty = serial.Qty,
                            ItemMasterCode = serial.a_item_master.Code,
                            Description = serial.a_item_master.Description,
                            ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                        };

                        resp.SerialNo = item;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + query.SerialNo + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up a serial for label printing by number and warehouse, requiring only IsActive.
        /// Issued, disposed, reserved or in-transit serials are still returned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialPrint")]
        [HttpPut]
        public async Task<JsonResult> GetSerialPrint(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByLoc",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var warehouse = Core.Helpers.StandardHelper.GetWarehouse(query.Warehouse);

                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }

                        return new JsonResult(resp);
                    }


                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId && x.Serial == query.SerialNo && x.IsActive == true);

                    if (serial != null)
                    {
                        JsonItemSerial item = new JsonItemSerial()
                        {
                            SerialNo = serial.Serial,
                            Qty = serial.Qty,
                            ItemMasterCode = serial.a_item_master.Code,
                            Description = serial.a_item_master.Description,
                            ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null
                        };

                        resp.SerialNo = item;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + query.SerialNo + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves a batch of scanned codes into serials in one warehouse whose lifecycle flags
        /// equal the query's. Each code is matched against either the serial number or the encoded
        /// EPC. Each hit is then checked against the operation the client is about to perform.
        /// Codes that match nothing go to InvalidSerialNos and matches go to SerialNos. The first
        /// hit that fails an operation check aborts the whole request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList(JsonItemSerialQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList",
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A null body is reported as 'Query is empty'. Every later step reads query
                    // fields directly.
                    if (query != null)
                    {
                        var warehouse = Core.Helpers.StandardHelper.GetWarehouse(query.Warehouse);

                        // Both branches below either assign warehouseId or return early when their
                        // warehouse is not found, so the per-code search never runs with 0.
                        int warehouseId = 0;

                        //if loan transit, the destination may be a different warehouse
                        if (query.IsLoanTransit)
                        {
                            var destination = Core.Helpers.StandardHelper.GetWarehouse(query.DestinationLocation);

                            if (destination == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.DestinationLocation.Code + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode == true)
                                {
                                }

                                return new JsonResult(resp);
                            }

                            warehouseId = destination.WarehouseId;

                        }
                        else
                        {
                            if (warehouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                                if (_userService.GetUserCompany().EnableDebugMode == true)
                                {
                                }

                                return new JsonResult(resp);
                            }

                            warehouseId = warehouse.WarehouseId;
                        }

                        // A null EpcList fails with 'No items found'. An empty list passes and
                        // returns Success with two empty lists.
                        if (query.EpcList != null)
                        {
                            List<JsonItemSerial> serials = new List<JsonItemSerial>();
                            List<JsonItemSerial> invalidserials = new List<JsonItemSerial>();

                            // Runs one database query per code, in list order. A repeated code is
                            // looked up again and appears once per occurrence in the result.
                            foreach (string epc in query.EpcList)
                            {
                                // Matching on Serial or EncodedEPC lets a scanner send either a
                                // printed serial or a raw tag value. The received, picked, issued,
                                // loan-transit and transfer-transit states must equal the query's
                                // flags. Any disposal, missing or write-off state excludes the
                                // serial, which then counts as invalid.
                                var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.IsActive == true && x.a_bin.a_zone.WarehouseId == warehouseId && (x.Serial == epc || x.EncodedEPC == epc) && x.IsReceived == query.IsReceived && x.IsPicked == query.IsPicked && x.IsIssued == query.IsIssued && x.IsLoanTransit == query.IsLoanTransit && x.IsTransferTransit == query.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit);

                                if (serial != null)
                                {
                                    // The operation checks form an else-if chain, tested in this
                                    // order. Palletize, picking or mark-sold reject serials
                                    // already inside a pallet. De-palletize is reached only when
                                    // none of those is set, and it requires a parent. Disposal or
                                    // loan transit come last and reject both pallets and
                                    // palletized serials. Only the first matching branch runs.
                                    if (query.IsPalletize == true || query.IsPicking == true || query.IsMarkSold == true)
                                    {
                                        if (serial.ParentSerialId != null)
                                        {
                                            // Any rejection returns at once, discarding the
                                            // matches and invalid codes collected for earlier
                                            // entries. The response then holds only this message.
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " already palletized";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else if (query.IsDePalletize == true)
                                    {
                                        if (serial.ParentSerialId == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " not palletized";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else if (query.IsDisposal == true || query.IsLoanTransit == true)
                                    {
                                        if (serial.IsPallet == true)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " is a pallet";
                                            return new JsonResult(resp);
                                        }
                                        else if (serial.ParentSerialId != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " already palletized";
                                            return new JsonResult(resp);
                                        }
                                    }

                                    // Reservation is checked after and apart from the chain above.
                                    // Reserved serials are refused for picking, disposal or
                                    // palletize, while mark-sold, de-palletize and loan transit
                                    // accept them.
                                    if (serial.IsReserved == true)
                                    {
                                        if (query.IsPicking == true || query.IsDisposal == true || query.IsPalletize == true)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " already reserved";
                                            return new JsonResult(resp);
                                        }
                                    }


                                    // RegradedSerialNo and RegradedItemMasterCode fall back to the
                                    // original serial and item code when no regrade is recorded.
                                    // The regraded item code is read through a_item_master1.
                                    JsonItemSerial item = new JsonItemSerial()
                                    {
                                        ItemSerialId = serial.ItemSerialId,
                                        SerialNo = serial.Serial,
                                        RegradedSerialNo = serial.RegradedSerialNo != null ? serial.RegradedSerialNo : serial.Serial,
                                        Qty = serial.Qty,
                                        ItemMasterCode = serial.a_item_master.Code,
                                        ItemMasterId = serial.a_item_master.ItemMasterId,
                                        RegradedItemMasterCode = serial.RegradedItemMasterId != null ? serial.a_item_master1.Code : serial.a_item_master.Code,
                                        Description = serial.a_item_master.Description,
                                        ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                                        ItemUomId = serial.ItemUomId,
                                    };
                                    serials.Add(item);
                                }
                                else
                                {
                                    // Unmatched codes are echoed back with Qty 0 and 'Invalid' in
                                    // the item and unit fields. Example: EpcList [A, B] where only
                                    // A matches returns SerialNos [A] and InvalidSerialNos [B]
                                    // with Success true.
                                    JsonItemSerial serial1 = new JsonItemSerial()
                                    {
                                        SerialNo = epc,
                                        Qty = 0,
                                        ItemMasterCode = "Invalid",
                                        ItemUomCode = "Invalid"
                                    };
                                    invalidserials.Add(serial1);
                                }
                            }

                            resp.Success = true;
                            resp.SerialNos = serials;
                            resp.InvalidSerialNos = invalidserials;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode == true)
                            {
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Query is empty";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region Bin Location APIs

        /// <summary>
        /// Lists every bin returned by StandardHelper.GetBinLocationList as code and description
        /// pairs. The bin, item master, unit and template reads are gated by the View action on the
        /// Serial controller, the same permission as the serial lookups.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocations")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocations()
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocations",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var binListing = Core.Helpers.StandardHelper.GetBinLocationList();

                    if (binListing != null)
                    {
                        List<JsonLocation> locations = new List<JsonLocation>();

                        foreach (a_bin bin in binListing)
                        {
                            JsonLocation loc = new JsonLocation()
                            {
                                Code = bin.Code,
                                Description = bin.Description
                            };
                            locations.Add(loc);
                        }

                        resp.Locations = locations;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin locations not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves the warehouse from the code of the given location, then lists that warehouse's
        /// bins through GetBinLocationListByWarehouse as code and description pairs.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocationsByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocationsByLoc(JsonLocation warehouse)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocationsByLoc",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var wrhs = Core.Helpers.StandardHelper.GetWarehouse(warehouse.Code);

                    if (wrhs == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }

                        return new JsonResult(resp);
                    }

                    var binListing = Core.Helpers.StandardHelper.GetBinLocationListByWarehouse(wrhs.WarehouseId);

                    if (binListing != null)
                    {
                        List<JsonLocation> locations = new List<JsonLocation>();

                        foreach (a_bin bin in binListing)
                        {
                            JsonLocation loc = new JsonLocation()
                            {
                                Code = bin.Code,
                                Description = bin.Description
                            };
                            locations.Add(loc);
                        }

                        resp.Locations = locations;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin locations not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }

            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Finds one bin by BinCode inside the warehouse resolved from the query. A bin with the
        /// same code in another warehouse is not considered.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocation")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocation(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocation",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var warehouse = Core.Helpers.StandardHelper.GetWarehouse(query.Warehouse);

                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }

                        return new JsonResult(resp);
                    }

                    var bin = Core.Helpers.StandardHelper.GetBinLocation(query.BinCode, warehouse.WarehouseId);

                    if (bin != null)
                    {
                        JsonLocation location = new JsonLocation()
                        {
                            Code = bin.Code,
                            Description = bin.Description
                        };

                        resp.Location = location;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin location not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Unlike GetBinLocation, this action does not resolve the warehouse first and opens no
        /// Entity Framework context. It passes query.Warehouse.WarehouseId straight to the
        /// Dapper-based helper. The client must therefore send the warehouse id itself, and
        /// query.Warehouse must be present when it is read.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocationByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocationByLoc(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocationByLoc",
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var bin = Core.Helpers.StandardHelper.GetBinLocationByWarehouse_Dapper(query.BinCode, query.Warehouse.WarehouseId);

                if (bin != null)
                {
                    resp.Location = new JsonLocation { Code = bin.Code, Description = bin.Description };
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Bin location not found";
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }

            }

            return new JsonResult(resp);
        }

        #endregion

        #region Item Master APIs

        /// <summary>
        /// Returns every active item master as a code and description pair.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMaster()
        {
            JsonItemMastersResponse resp = new JsonItemMastersResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var itemListing = await db.a_item_master.Where(x => x.IsActive == true).ToListAsync();

                    if (itemListing != null)
                    {
                        List<JsonItemMaster> itemList = new List<JsonItemMaster>();

                        foreach (a_item_master item in itemListing)
                        {
                            JsonItemMaster loc = new JsonItemMaster()
                            {
                                ItemMasterCode = item.Code,
                                Description = item.Description
                            };
                            itemList.Add(loc);
                        }

                        resp.Items = itemList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }

            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns every active unit of measure. Its code is sent in the ItemCode field of JsonUom.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemUom()
        {
            JsonItemUomResponse resp = new JsonItemUomResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemUom",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var itemListing = await db.a_item_uom.Where(x => x.IsActive == true).ToListAsync();

                    if (itemListing != null)
                    {
                        List<JsonUom> itemList = new List<JsonUom>();

                        foreach (a_item_uom item in itemListing)
                        {
                            JsonUom loc = new JsonUom()
                            {
                                ItemCode = item.Code,
                                Description = item.Description
                            };
                            itemList.Add(loc);
                        }

                        resp.Uoms = itemList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }

            }


            return new JsonResult(resp);
        }

        #endregion

        #region Hybrid Item Master & Uom

        /// <summary>
        /// Returns the item master and unit lists together in one response. Success is set only
        /// after both lists are filled. A failed lookup returns at once with whatever was already
        /// gathered and Success false.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemInfoDetails")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemInfoDetails()
        {
            JsonAllItemInfoResponse resp = new JsonAllItemInfoResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemInfoDetails",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {

                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    #region Get ItemMaster List
                    var itemListing = await db.a_item_master.Where(x => x.IsActive == true).ToListAsync();

                    if (itemListing != null)
                    {
                        List<JsonItemMaster> itemList = new List<JsonItemMaster>();

                        foreach (a_item_master item in itemListing)
                        {
                            JsonItemMaster loc = new JsonItemMaster()
                            {
                                ItemMasterCode = item.Code,
                                Description = item.Description
                            };
                            itemList.Add(loc);
                        }

                        resp.ItemMasters = itemList;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }

                        return new JsonResult(resp);
                    }

                    #endregion

                    #region Get ItemUOM List
                    var uomListing = await db.a_item_uom.Where(x => x.IsActive == true).ToListAsync();

                    if (uomListing != null)
                    {
                        List<JsonUom> uomList = new List<JsonUom>();

                        foreach (a_item_uom uom in uomListing)
                        {
                            JsonUom loc = new JsonUom()
                            {
                                ItemCode = uom.Code,
                                Description = uom.Description
                            };
                            uomList.Add(loc);
                        }

                        resp.ItemUoms = uomList;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }

                        return new JsonResult(resp);
                    }
                    #endregion

                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }

            }


            return new JsonResult(resp);
        }

        #endregion

        #region Printing Template APIs
        /// <summary>
        /// Returns the raw text of the active template with the given code. The PUT action on the
        /// same route renders that text for specific serials instead.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(string code)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == code && x.IsActive == true);

                    if (template != null)
                    {
                        resp.Template = template.Template;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Fills the template named by printingList.Code once for each requested serial and returns
        /// the rendered strings. Serials are matched by number among active serials in any
        /// warehouse. Numbers with no match are skipped without an entry. The first print of a
        /// regraded serial also records who regraded it and when.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpPut]
        public async Task<JsonResult> GetPrintingTemplate(JsonItemPrint printingList)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate",
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Serial.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == printingList.Code && x.IsActive == true);

                    if (template != null)
                    {
                        List<JsonItemPrint> printList = new List<JsonItemPrint>();

                        foreach (JsonItemSerial print in printingList.PrintList)
                        {
                            // Only the serial number from each print entry is used to find the
                            // serial. The values written into the template come from the stored
                            // serial, not from the request.
                            var sn = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == print.SerialNo && x.IsActive == true);

                            if (sn != null)
                            {
                                // A serial counts as regraded when it has a new serial number or a
                                // new item master. RegradedDate is stamped only while it is still
                                // null, so reprints keep the first timestamp and user.
                                if (sn.RegradedSerialNo != null || sn.RegradedItemMasterId != null)
                                {
                                    if (sn.RegradedDate == null)
                                    {
                                        sn.RegradedDate = DateTime.Now;
                                        sn.RegradedBy = _userService.GetUserId();
                                        db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                }

                                JsonItemPrint item = new JsonItemPrint();

                                string desc1 = "";
                                string desc2 = "";
                                string desc3 = "";

                                if (print.Description != null && print.Description.Length > 150)
                                {
                                    print.Description = print.Description.Substring(0, 150);
                                }

                                var result = UtilitiesHelper.SplitTheSentenceAtWord(print.Description, 50);
                                if (result != null)
                                {
                                    if (result.Count >= 3)
                                    {
                                        desc1 = result[0];
                                        desc2 = result[1];
                                        desc3 = result[2];
                                    }
                                    else if (result.Count == 2)
                                    {
                                        desc1 = result[0];
                                        desc2 = result[1];
                                    }
                                    else if (result.Count == 1)
                                    {
                                        desc1 = result[0];
                                    }

                                }

                                // Placeholders are filled by position: {0} item code (the regraded
                                // item master's code when set), {1} serial (the regraded number
                                // when set), {2} Qty, {3} Weight, {4} brand code of the original
                                // item master, {5} the same serial as {1}. Example: template
                                // 'I:{0} S:{1} Q:{2}' with unregraded serial X1 of item P7 and Qty
                                // 3 renders 'I:P7 S:X1 Q:3'.
                                item.PrintCode = string.Format(template.Template, sn.RegradedItemMasterId != null ? sn.a_item_master1.Code : sn.a_item_master.Code, sn.RegradedSerialNo != null ? sn.RegradedSerialNo : sn.Serial, sn.Qty, sn.Weight, sn.a_item_master.a_item_brand.Code, sn.RegradedSerialNo != null ? sn.RegradedSerialNo : sn.Serial);
                                printList.Add(item);
                            }

                            // These response fields are set inside the loop. An empty PrintList
                            // therefore leaves Success at its default and ItemPrintList unset,
                            // even though a template was found.
                            resp.ItemPrintList = printList;
                            resp.Success = true;

                        }


                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";

                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                }
            }

            return new JsonResult(resp);
        }
        #endregion
        #endregion
        #region Utilities

        /// <summary>
        /// Propagates a bin change down the derivation tree. Each active serial whose
        /// OriginSerialId is id gets binid and is saved at once, then passes the same bin to its
        /// own children, depth first. Each call opens its own context, so a chain n levels deep
        /// holds n+1 contexts open at its deepest point. An inactive serial is not moved, and
        /// neither are the serials derived from it.
        /// </summary>
        private void CheckSerial(long id, int binid)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var serialList = db.a_item_serial.Where(x => x.OriginSerialId == id && x.IsActive == true).ToList();

                if (serialList != null)
                {
                    foreach (a_item_serial serial in serialList)
                    {
                        serial.BinId = binid;
                        db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                        db.SaveChanges();

                        CheckSerial(serial.ItemSerialId, binid);
                    }
                }
            }
        }

        #endregion
        #region Admin

        /// <summary>
        /// Starts the outbound-quantity recalculation on a new thread and returns Success right
        /// away. The response only says the job was started; progress and failures go to the log.
        /// When everything is true the run also includes serials whose ReservedInt3 is zero or
        /// negative, which the default run skips.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Cron to calculate all serials outbound qty")]
        [Route("Calculate_All_OutboundQty")]
        [HttpPost]
        public async Task<JsonResult> Calculate_All_OutboundQty(bool everything = false)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse resp = new JsonDefaultResponse();

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            resp.Success = true;

            // The worker catches its own exceptions because an unhandled exception on a separate
            // thread ends the whole process. The catch logs only the message, with company 0. A
            // thread made with new Thread is a foreground thread by default, so the process keeps
            // running until it finishes.
            Thread thread = new Thread(() =>
            {
                try
                {
                    Calculate_All_OutboundQty_Thread(everything);
                }
                catch (Exception ex)
                {
                    new Cyrivel.Core.Helpers.LogHelper()
                    {
                        Controller = "DataController",
                        Action = "Calculate_All_OutboundQty",
                    }.Log(0, "Calculate_All_OutboundQty", "Calculation Failed: " + ex.Message);
                }
            });

            thread.Start();

            return new JsonResult(resp);
        }

        #endregion
        /// <summary>
        /// Processes each root serial: no OriginSerialId, received, and a serial number exactly 20
        /// characters long. For each root it gathers the root and all its descendants, then fills
        /// the root's reserved columns from that family. ReservedInt2 gets the issued outbound
        /// quantity, and ReservedInt and ReceivedDate come from the latest receiving serial.
        /// ReservedDatetime2 and ReservedString2 get the date and warehouse code of the latest
        /// receiving transaction. Nothing is written until one bulk update at the end.
        /// </summary>
        private void Calculate_All_OutboundQty_Thread(bool everything)
        {
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "DataController",
                Action = "Calculate_All_OutboundQty",
            };

            Logger.Log(0, "Calculate_All_OutboundQty", "Commencing Calculation...");

            using (var dapperContext = new CyrivelDataEntities().Database.Connection)
            {
                List<a_item_serial> updateSerialList = new List<a_item_serial>();

                var serialSQL = "";

                serialSQL += "select * from a_item_serial serial ";
                serialSQL += "inner join a_receiving_serial rcvserial on serial.ItemSerialId = rcvserial.ItemSerialId ";
                serialSQL += "where serial.OriginSerialId is null and serial.IsReceived and length(serial.Serial) = 20 ";

                if (everything == false)
                {
                    // Without everything, roots whose ReservedInt3 is null or positive are
                    // included, and roots with 0 or below are skipped.
                    serialSQL += "and (serial.ReservedInt3 > 0 or serial.ReservedInt3 is null)";
                }

                // The inner join to a_receiving_serial loads a serial only if it has at least one
                // receiving serial. Such a serial comes back once per receiving serial.
                var serialLookup = dapperContext.Query<a_item_serial, a_receiving_serial, a_item_serial>(
                                    serialSQL,
                                     (serial, rcvserial) =>
                                     {
                                         serial.a_receiving_serial = serial.a_receiving_serial ?? new List<a_receiving_serial>();
                                         serial.a_receiving_serial.Add(rcvserial);

                                         return serial;
                                     }, splitOn: "ReceivingSerialId")
                                    .ToList();

                // Regroups rows by ItemSerialId so each root carries all its receiving serials.
                // Example: a serial received twice gives two rows, which become one serial with a
                // list of two.
                var serials = serialLookup.GroupBy(x => x.ItemSerialId).Select(g =>
                {
                    var groupedSerial = g.First();
                    groupedSerial.a_receiving_serial = g.Select(s => s.a_receiving_serial.Single()).ToList();
                    return groupedSerial;
                }).ToList();

                foreach (a_item_serial serial in serials.ToList())
                {
                    // serialIdList collects the whole family, root included, for the transaction
                    // and outbound queries below. getSerialList holds only the current level of
                    // the tree being walked.
                    var serialIdList = new List<long>()
                    {
                        serial.ItemSerialId
                    };

                    var getSerialList = new List<long>()
                    {
                        serial.ItemSerialId
                    };

                    var isNoMoreSerials = true;
                    // Walks the derivation tree one level at a time. Each pass asks for active
                    // serials whose OriginSerialId is in the current level, appends them to
                    // serialIdList, and makes them the next level. It stops at the first empty
                    // level. Example: root 1 with children 2 and 3, and serial 4 derived from 3,
                    // gives levels [1], [2,3], [4], [] and serialIdList [1,2,3,4].
                    while (isNoMoreSerials == true)
                    {
                        serialSQL = "";
                        serialSQL += "select serial.ItemSerialId from a_item_serial serial ";
                        serialSQL += "where serial.IsActive and serial.OriginSerialId in @Serial";

                        // Dapper expands the list bound to @Serial into one parameter per id. The
                        // list is never empty at this point, because the loop stops as soon as a
                        // level comes back empty.
                        var childSerialIdList = dapperContext.Query<long>(serialSQL, new { Serial = getSerialList }).ToList();

                        getSerialList = childSerialIdList;
                        serialIdList.AddRange(childSerialIdList);

                        if (childSerialIdList.Count <= 0)
                        {
                            isNoMoreSerials = false;
                        }
                    }

                    serialSQL = "";
                    serialSQL += "select * from a_item_tran header ";
                    serialSQL += "inner join a_item_tran_detail detail on header.ItemTranId = detail.ItemTranId ";
                    serialSQL += "inner join a_warehouse warehouse on warehouse.WarehouseId = header.TransactionWarehouseId ";
                    // Picks the single latest Receiving or TransferReceiving transaction, by
                    // transactiondate, across every serial in the family, joined to its
                    // transaction warehouse. FirstOrDefault yields null when there is none, and
                    // the ?. assignments below then store null.
                    serialSQL += "where detail.ItemSerialId in @Serial and header.TranType in ('TransferReceiving', 'Receiving') order by transactiondate desc limit 1";

                    // The joined warehouse row is attached as a_warehouse2, and its Code is what
                    // ReservedString2 receives.
                    var tran = dapperContext.Query<a_item_tran, a_warehouse, a_item_tran>(
                                    serialSQL,
                                     (tran, warehouse) =>
                                     {
                                         tran.a_warehouse2 = new a_warehouse();
                                         tran.a_warehouse2 = warehouse;

                                         return tran;
                                     }, new { Serial = serialIdList }, splitOn: "WarehouseId")
                                         .FirstOrDefault();

                    serialSQL = "";
                    serialSQL += "select sum(pckserial.Qty) from a_picking_serial pckserial ";
                    serialSQL += "inner join a_picking_detail pckdetail on pckdetail.PickingDetailId = pckserial.PickingDetailId ";
                    serialSQL += "inner join a_picking pck on pck.PickingId = pckdetail.PickingId ";
                    serialSQL += "inner join a_order ord on pck.OrderId = ord.Orderid ";
                    // Outbound quantity is the Qty of active, issued picking serials of any family
                    // member. Only pickings that are active and not cancelled count, on orders
                    // that are active, not cancelled and not transfers. Transfer orders therefore
                    // add nothing.
                    serialSQL += "where pckserial.ItemSerialId in @Serial and pckserial.IsActive and pckserial.IsIssued and pck.IsActive and !pck.IsCancelled and ord.IsActive and !ord.IsCancelled and !ord.IsTransfer";

                    var outboundQty = dapperContext.ExecuteScalar<decimal>(serialSQL, new { Serial = serialIdList });

                    // The int cast drops the fraction, so 12.7 becomes 12. A sum that is not
                    // positive stores 0.
                    serial.ReservedInt2 = outboundQty > 0 ? (int)outboundQty : 0;
                    serial.ReservedInt2 = outboundQty > 0 ? (int)outboundQty : 0;
                    // ReceivedDate and ReservedInt both come from the receiving serial with the
                    // highest ReceivingSerialId, taken as the latest receipt. The inner join above
                    // gives every loaded root at least one.
                    serial.ReceivedDate = serial.a_receiving_serial.OrderByDescending(s => s.ReceivingSerialId).FirstOrDefault()?.ReceivedDate;
                    serial.ReservedDatetime2 = tran?.TransactionDate;
                    serial.ReservedString2 = tran?.a_warehouse2.Code;
                    // The receiving serial's Qty is truncated to int the same way as the outbound
                    // quantity.
                    serial.ReservedInt = serial.a_receiving_serial.Any() ? (int)serial.a_receiving_serial.OrderByDescending(s => s.ReceivingSerialId).FirstOrDefault().Qty : 0;
                    serial.ReservedInt = serial.a_receiving_serial.Any() ? (int)serial.a_receiving_serial.OrderByDescending(s => s.ReceivingSerialId).FirstOrDefault().Qty : 0;

                    updateSerialList.Add(serial);
                }

                // All roots are written in one BulkUpdate after the loop, so an exception earlier
                // in the loop leaves every serial as it was.
                dapperContext.BulkUpdate(updateSerialList);
            }

            // Logged only after the bulk update returns. On failure the thread's catch logs the
            // exception message instead.
            Logger.Log(0, "Calculate_All_OutboundQty", "Calculation Ended");
        }
    }
}
