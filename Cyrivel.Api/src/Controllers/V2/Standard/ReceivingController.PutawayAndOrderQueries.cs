/*
 * Handles putaway of serials against discrepancy orders, and two read endpoints for receiving
 * orders and their serials. The putaway endpoint first checks the warehouse, the bin and every
 * posted order and serial. It then moves each serial into the target bin, marks the matching
 * discrepancy serial as put away, shifts the stock summaries from the old location to the new one,
 * and writes a bin transaction. Pallet serials hand off to UpdatePalletBin, which walks the
 * ParentSerialId tree with its own context. Each endpoint checks API access first, reports failure
 * through Success and Message in a JSON body, and logs its errors only when the company's debug
 * mode is on.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using InventoryHelper = Cyrivel.Core.Helpers.InventoryHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using ActionType = JsonDataClass.ActionType;
using ControllerType = JsonDataClass.ControllerType;
using JsonResult = Microsoft.AspNetCore.Mvc.JsonResult;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Moves each posted serial into putawayList.BinCode for its discrepancy order. There are
        /// two passes over the list. The first pass only validates, so a missing order or serial is
        /// reported before any putaway change is saved. The second pass performs the moves.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderSerialBin(JsonItemSerialList putawayList)
        {
            // A single response object is filled on every path, including the early returns, and
            // is sent back as JSON.
            var resp = new JsonBatchResponse();
            // Carries the client IP, user and action name into the log entries below. The error
            // logs use the user's company id, while the putaway entries use compId.
            var Logger = new LogHelper
            {
                Controller = nameof(Receiving),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdateDiscrepancyOrderSerialBin)
            };
            try
            {
                // Requires UPDATE access on INBOUND for this user, company and client IP. Without
                // it the reply is "Not authenticated!" with Success set to false, still as a
                // normal JSON result.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.UPDATE.ToString(), ControllerType.INBOUND.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // With automatic change detection off, edits to tracked entities are only
                        // seen when DetectChanges runs or an entry is set to Modified. The detail
                        // PutawayQty and the order putaway flags below depend on the DetectChanges
                        // call before the final save.
                        db.Configuration.AutoDetectChangesEnabled = false;

                        var serialList = putawayList.ItemSerialList;
                        // Whole tables are loaded here, and every lookup below filters these
                        // in-memory lists instead of querying the database.
                        var serials = await db.a_item_serial.ToListAsync();
                        var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                        var putawayOrders = await db.a_packing.ToListAsync();
                        var putawaySerials = await db.a_picking_serial.ToListAsync();

                        // The warehouse is resolved from the request. If none is found, the reply
                        // names the requested warehouse Code.
                        var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Warehouse: {putawayList.Warehouse.Code} not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), nameof(Receiving), $"Error: [{resp.Message}]");
                            return new JsonResult(resp);
                        }
                        // The company id is taken from the warehouse's entity group and is used
                        // for the per-serial log entries.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        // The bin is looked up only inside the resolved warehouse, so a bin code
                        // that exists in another warehouse does not match.
                        var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                        if (bin == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Bin: {putawayList.BinCode} not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), nameof(Receiving), $"Error: [{resp.Message}]");
                            return new JsonResult(resp);
                        }

                        // A null list answers "No items found". An empty list runs both loops
                        // without doing anything and still reports success.
                        if (serialList != null)
                        {
                            // One timestamp id, down to milliseconds, is shared by every serial
                            // moved in this request, so their bin transactions can be grouped
                            // together.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                // An order matches when DiscrepancyRefNo equals OrderNo and the
                                // order is active and not cancelled.
                                var orderFound = discrepancyOrders.Any(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                                // A serial matches by serial number, or by encoded EPC when EpcNo
                                // is given. It must also be received, active and currently in a
                                // bin of this warehouse. A missing order is reported before a
                                // missing serial.
                                if (!orderFound || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && (x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)))
                                {
                                    resp.Success = false;
                                    resp.Message = !orderFound ? $"Delivery order {serial.OrderNo} not found" : $"Serial: {serial.SerialNo} not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                                    return new JsonResult(resp);
                                }
                            }
                            foreach (var serial in serialList)
                            {
                                // This repeats the order lookup from the first pass, and now the
                                // found order is kept for writing.
                                var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                                if (discrepancyOrder != null)
                                {
                                    // serial check
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && (x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));
                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(compId, "Discrepancy Putaway", $"Serial Processing [Serial: {sn.Serial}]");

                                        // Picks the first active detail line for the serial's item
                                        // that still has quantity left to put away. For example,
                                        // received 5 and put away 3 leaves 2, so the line
                                        // qualifies; received 5 and put away 5 is skipped. If no
                                        // line qualifies, the serial is passed over without an
                                        // error.
                                        var detail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive && (x.ReceivedQty - x.PutawayQty > 0));
                                        if (detail != null)
                                        {
                                            // The delivery order serial is reached through its
                                            // picking serial for loose items, or through its
                                            // packing serial's picking serial when IsPackage is
                                            // set. Only a serial that is received but not yet put
                                            // away matches, so posting the same serial again
                                            // changes nothing.
                                            var discrepancySerial = !serial.IsPackage ? detail.a_discrepancy_serial.FirstOrDefault(x => (x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId) && x.IsReceived && !x.IsPutaway)
                                                : detail.a_discrepancy_serial.FirstOrDefault(x => (x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId) && x.IsReceived && !x.IsPutaway);
                                            if (discrepancySerial != null)
                                            {
                                                discrepancySerial.IsPutaway = true;
                                                discrepancySerial.PutawayDate = DateTime.Now;
                                                discrepancySerial.PutawayBy = _userService.GetUserId();

                                                // PutawayQty grows by the serial's own Qty, not by
                                                // one. A serial of Qty 10 adds 10.
                                                discrepancySerial.a_discrepancy_detail.PutawayQty += sn.Qty;

                                                // Only this entry is marked Modified. The detail
                                                // change above reaches the database after the
                                                // DetectChanges call at the end.
                                                db.Entry(discrepancySerial).State = EntityState.Modified;

                                                // Saving here commits each serial on its own.
                                                // Serials handled before a later exception stay
                                                // saved.
                                                await db.SaveChangesAsync();
                                                // update inventory
                                                var originalBinId = sn.BinId;
                                                // The original location is captured before BinId
                                                // changes, so the transaction can record where the
                                                // serial came from.
                                                var originalZoneId = sn.a_bin.ZoneId;

                                                // The quantity is removed from the old warehouse,
                                                // bin and zone summaries and then added to the new
                                                // ones. For example, Qty 10 moving from bin A in
                                                // zone Z1 to bin B in zone Z2 gives A and Z1 minus
                                                // 10, B and Z2 plus 10. The warehouse nets to zero,
                                                // because both bins are in the same warehouse.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);

                                                sn.BinId = bin.BinId;
                                                // Since auto-detect is off, DetectChanges makes the
                                                // context see the new BinId. Loading the reference
                                                // afterwards points a_bin at the new bin, so the
                                                // zone, warehouse and log below use the destination,
                                                // not the old bin.
                                                db.ChangeTracker.DetectChanges();
                                                db.Entry(sn).Reference(x => x.a_bin).Load();

                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                                                // Records a "Putaway" move from the original bin to
                                                // the new bin, tied to the discrepancy serial. The
                                                // package count is sent only for pallets and is 0
                                                // otherwise.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId,
                        sn.IsPallet ? (int)sn.Packages : 0, originalBinId, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId,
                        _userService.GetUserId(), string.Empty, TransactionType.DISCREPANCY_RECEIVING, discrepancySerial.DiscrepancySerialId);

                                                // This entry is written whether or not debug mode is
                                                // on, unlike the error logs.
                                                Logger.Log(compId, "Discrepancy Putaway", $"Serial Putaway [Serial: {sn.Serial}; Location: {sn.a_bin.Code}; Qty: {sn.Qty.ToString()}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Discrepancy Order: {discrepancyOrder.DiscrepancyRefNo}]");

                                                // process pallet serial status
                                                if (sn.IsPallet)
                                                {
                                                    // Child serials of a pallet are moved to the same
                                                    // bin, level by level, through their own database
                                                    // context.
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Mirrors the serial check from the first pass and answers
                                        // with the same message.
                                        resp.Success = false;
                                        resp.Message = $"Serial: {serial.SerialNo} not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                                        return new JsonResult(resp);
                                    }

                                    // update discrepancy order putaway status
                                    if (!discrepancyOrder.IsPutaway && (discrepancyOrder.IsReceived || discrepancyOrder.IsClosed))
                                    {
                                        // The order becomes put away only once it is received or
                                        // closed and no detail line still has ReceivedQty greater
                                        // than PutawayQty.
                                        var rcvReceivedQtyArr = discrepancyOrder.a_discrepancy_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0);
                                        if (!rcvReceivedQtyArr)
                                        {
                                            discrepancyOrder.IsPutaway = true;
                                            discrepancyOrder.PutawayDate = DateTime.Now;
                                        }
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = $"Delivery order {serial.OrderNo} not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                                    return new JsonResult(resp);
                                }
                            }

                            // Picks up the edits that were never marked Modified, such as the
                            // detail PutawayQty and the order putaway flag and date, before the
                            // final save.
                            db.ChangeTracker.DetectChanges();
                            await db.SaveChangesAsync();

                            resp.Success = true;
                            resp.Message = $"Serials have done receiving";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
                }
            }
            catch (Exception ex)
            {
                // The exception text goes back to the caller as the response message.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Putaway", $"Error: [{resp.Message}]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Marks every child of the given serial as received and clears its picked, issued and
        /// transfer-transit flags. It saves after each child and recurses into children that are
        /// pallets, so every nesting level is reached. It uses its own context, separate from any
        /// caller's, and reloads the full serial table at each level.
        /// </summary>
        private void UpdatePalletReceiving(long serialId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var serialList = db.a_item_serial.ToList();

                // Children are the serials whose ParentSerialId equals the given id. A serial with
                // no children ends the recursion.
                var childSerialList = serialList.Where(x => x.ParentSerialId == serialId).ToList();

                foreach (var childSerial in childSerialList)
                {
                    childSerial.IsReceived = true;
                    childSerial.ReceivedDate = DateTime.Now;
                    childSerial.ReceivedBy = _userService.GetUserId();
                    childSerial.IsPicked = false;
                    childSerial.IsIssued = false;
                    childSerial.IsTransferTransit = false;

                    childSerial.UpdatedDate = DateTime.Now;
                    db.Entry(childSerial).State = EntityState.Modified;

                    // Saving per child means children already handled stay received if a later
                    // child fails.
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        UpdatePalletReceiving(childSerial.ItemSerialId);
                    }
                }
            }
        }

        /// <summary>
        /// Moves every child of the given serial into binId, recursing through nested pallets. For
        /// each child that has a pending receiving serial, it marks that serial as put away and
        /// adds its Qty to the receiving detail. It may also close the receiving order's putaway
        /// status, and it writes a RECEIVE transaction.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var serialList = db.a_item_serial.ToList();

                var childSerialList = serialList.Where(x => x.ParentSerialId == serialId).ToList();

                // Each recursion level creates its own id, so nested levels can end up with
                // different transaction ids.
                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                foreach (var childSerial in childSerialList)
                {
                    // The origin bin is kept so the transaction can record the move from it to
                    // binId.
                    var originBin = childSerial.BinId;
                    childSerial.BinId = binId;

                    db.Entry(childSerial).State = EntityState.Modified;

                    db.SaveChanges();

                    // Only the first active receiving serial that is received but not yet put away
                    // is handled. A child without one is still moved, but no transaction is
                    // recorded for it.
                    var putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId(); ;
                        putawaySerial.PutawayDate = DateTime.Now;

                        // Reloading reads the stored PutawayQty before adding to it, so the sum
                        // builds on values saved by other contexts, such as those of the nested
                        // calls. For example, stored 4 plus a Qty of 2 gives 6.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;

                        db.Entry(putawaySerial).State = EntityState.Modified;

                        db.SaveChanges();

                        var order = putawaySerial.a_receiving_detail.a_receiving;

                        // update receiving order putaway status
                        if (!order.IsPutaway && (order.IsReceived || order.IsClosed))
                        {
                            // Only active detail lines are checked. Any line with ReceivedQty
                            // greater than PutawayQty keeps the order open for putaway.
                            var rcvReceivedQtyArr = order.a_receiving_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0 && x.IsActive);
                            if (!rcvReceivedQtyArr)
                            {
                                order.IsPutaway = true;
                                order.PutawayBy = _userService.GetUserId();
                                order.PutawayDate = DateTime.Now;
                                order.UpdatedBy = _userService.GetUserId();
                                order.UpdatedDate = DateTime.Now;
                                db.Entry(order).State = EntityState.Modified;

                                db.SaveChanges();
                            }
                        }

                        // This transaction references the receiving serial id with type RECEIVE,
                        // unlike the discrepancy type used in the endpoint above.
                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId,
                        childSerial.IsPallet ? (int)childSerial.Packages : 0, originBin, childSerial.BinId, childSerial.Qty, childSerial.a_bin.a_zone.WarehouseId,
                        _userService.GetUserId(), string.Empty, TransactionType.RECEIVE, putawaySerial.ReceivingSerialId);
                    }

                    // Nested pallets are moved to the same target bin through a fresh call and
                    // context.
                    if (childSerial.IsPallet)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }

        /// <summary>
        /// Lists receiving orders for a warehouse. IsReceiving, type, lastOrderId and orderPerLoad
        /// are passed straight to Receiving.GetReceivingOrders for filtering and paging. Access
        /// requires READ on INBOUND.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Some Test")]
        [Route("GetAllReceivingOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllReceivingOrdersByLoc(bool IsReceiving, int WarehouseId, string type, int lastOrderId = 0, int orderPerLoad = 0)
        {
            var resp = new JsonOrderResponse();
            var Logger = new LogHelper
            {
                Controller = nameof(Receiving),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllReceivingOrdersByLoc)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.READ.ToString(), ControllerType.INBOUND.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Cancelled and closed orders are removed after the helper returns, so a page
                    // can hold fewer than orderPerLoad rows.
                    var query = Receiving.GetReceivingOrders(WarehouseId, IsReceiving, type, lastOrderId, orderPerLoad, true).Where(x => !x.IsCancelled && !x.IsClosed).ToList();

                    if (query != null)
                    {
                        // IsCompleted is taken from IsGenerated, and ReservationNo is always null.
                        // IsClosed is false on every row, because closed orders were filtered out
                        // above.
                        resp.Orders = query.Select(x => new JsonOrder
                        {
                            OrderId = x.ReceivingId,
                            OrderNo = x.ReceivingRefNo,
                            ReservationNo = null,
                            CreatedDate = x.CreatedDate,
                            Remark = x.Remark,
                            IsClosed = x.IsClosed,
                            IsCompleted = x.IsGenerated,
                            IsPosted = x.IsPosted
                        }).ToList();
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
                        {
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), nameof(Receiving), $"Error: [{resp.Message}]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), nameof(Receiving), $"Error: [{resp.Message}]");
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned as the message, and it is logged only in debug
                // mode.
                resp.Success = false;
                resp.Message = ex.Message;
                {
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), nameof(Receiving), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serials for the orders described in the query, as given by
        /// Receiving.GetReceivingOrderSerials. It is mapped to PUT, but it only reads, and it
        /// checks READ access on INBOUND.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery query)
        {
            var resp = new JsonSerialResponse();
            var Logger = new LogHelper
            {
                Controller = nameof(Receiving),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetMultiReceivingOrderSerials)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.READ.ToString(), ControllerType.INBOUND.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    var findList = Receiving.GetReceivingOrderSerials(query, true);
                    resp.Success = true;
                    // DisplayQty divides Qty by the UOM multiplier when the company has UOM
                    // conversion enabled; otherwise it shows Qty unchanged. For example, Qty 24
                    // with a multiplier of 12 shows 2. OrderId comes from the receiving detail, so
                    // serials from several orders can be told apart.
                    resp.SerialNos = findList.Select(x => new JsonSerial
                    {
                        ItemSerialId = x.a_item_serial.ItemSerialId,
                        SerialNo = x.a_item_serial.Serial,
                        EpcNo = x.a_item_serial.EncodedEPC,
                        ReceivingSerialId = x.ReceivingSerialId,
                        BinId = x.a_item_serial.BinId,
                        ItemMasterId = x.a_item_serial.ItemMasterId,
                        Brand = x.a_item_serial.a_item_master.a_item_brand.Code,
                        ItemUomId = x.a_item_serial.ItemUomId,
                        Qty = x.Qty,
                        ItemMasterCode = x.a_item_serial.a_item_master.Code,
                        Description = x.a_item_serial.a_item_master.Description,
                        ItemUomCode = x.a_item_serial.a_item_uom.Code,
                        Weight = x.a_item_serial.Weight,
                        Remarks = x.a_item_serial.Remark,
                        DisplayQty = FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? x.Qty / x.a_item_serial.a_item_uom.Multiplier : x.Qty),
                        OrderId = x.a_receiving_detail.ReceivingId
                    }).ToList();
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), nameof(Receiving), $"Error: [{resp.Message}]");
                }
            }
            catch (Exception ex)
            {
                // Failures are reported in the body, with Success set to false and the exception
                // message.
                resp.Success = false;
                resp.Message = ex.Message;
                {
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), nameof(Receiving), $"Error: [{resp.Message}]");
                }
            }

            return new JsonResult(resp);
        } 
    }
}
