/*
 * Moves serial-tracked stock out on loan and back again through two authorized HTTP endpoints,
 * with a recursive helper that carries pallet children along. CreateLoan checks the source
 * warehouse, the destination warehouse and every scanned serial. At the first matched serial it
 * creates an order, a delivery order and a picking record with generated reference numbers. For
 * each serial it then adds or grows detail lines, records a picking serial and a delivery-order
 * serial, and reposts the stock summaries as the serial moves into the destination's loan-transit
 * staging bin. UpdateLoan takes serials in loan transit at the destination, marks their loan
 * record returned, moves them to the source warehouse's staging bin and closes the delivery order
 * once nothing is outstanding. Each request opens its own CyrivelDataEntities context and returns
 * a JsonBatchResponse describing the first failure or the final outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using JsonDataClass;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Middleware;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Services;
using System.Data.Entity;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// Routed under api/v2/LoanReturn and hidden from the API explorer. [ApiController] makes
    /// model-binding failures return an automatic 400 before either action body runs, and it binds
    /// the complex loanList parameter from the request body.
    /// </summary>
    [Route("api/v2/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class LoanReturnController : ControllerBase
    {
        /// <summary>
        /// Injected per request; supplies the username, company id, company settings and user id
        /// used for the ACL check, debug logging and every CreatedBy/PickedBy/IssuedBy audit column
        /// written below.
        /// </summary>
        private readonly IUserService _userService;

        public LoanReturnController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Validation happens before any writes, but the writes themselves are saved in many
        /// separate SaveChangesAsync calls with no enclosing transaction. A failure partway through
        /// therefore leaves already-processed serials loaned and committed while the response
        /// reports Success = false.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateLoan")]
        [HttpPost]
        public async Task<JsonResult> CreateLoan(JsonItemSerialList loanList)
        {
            // Starts empty; each failure branch fills Success and Message and returns early, and
            // only a full pass through the loop sets Success = true.
            JsonBatchResponse resp = new JsonBatchResponse();
            // Built before the try block, so a null RemoteIpAddress or user-service failure here
            // throws out of the action instead of reaching the catch below.
            LogHelper Logger = new LogHelper()
            {
                Controller = "LoanReturn",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateLoan"
            };
            try
            {
                // Asks the ACL for the Update action on the LoanReturn controller type, for this
                // user, company and client IP. A refusal skips all database work and answers "Not
                // authenticated!".
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The context is disposed on every exit from this block, including the early
                    // returns for missing warehouses or serials.
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = loanList.ItemSerialList;
                        // The whole a_item_serial table is loaded once. Every later match against
                        // scanned serials runs in memory over this list, so matched serials are
                        // entities tracked by db and edits to them are persisted by its saves.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();

                        // A null result is treated as "not found"; the message reads
                        // loanList.Warehouse.Code directly, unlike the destination message, which
                        // uses ?. on DestinationLocation.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(loanList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + loanList.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Loan", $"Error: [{resp.Message}]");
                            }
                            return new JsonResult(resp);
                        }

                        // The destination decides which loan-transit staging bin the serials are
                        // moved into further down.
                        a_warehouse destinationWarehouse = StandardHelper.GetWarehouse(loanList.DestinationLocation);
                        if (destinationWarehouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Destination warehouse: {loanList.DestinationLocation?.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Loan", $"Error: [{resp.Message}]");
                            }
                            return new JsonResult(resp);
                        }

                        // The company id comes from the source warehouse's entity group, not from
                        // the logged-in user. It drives the reference-number parameters, the
                        // order's CompanyId and the per-serial logs.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        // A null list answers "No items found". An empty list passes this and the
                        // pre-check, adds nothing to the context and still reports success.
                        if (serialList != null)
                        {
                            // The pre-check finds a serial by Serial, or by EncodedEPC when the
                            // request carries an EpcNo. That serial must be active, received, not
                            // reserved, not picked, not issued, and in a bin whose zone belongs to
                            // the source warehouse. The first request entry with no such serial
                            // aborts the call before anything is written. For example, a serial
                            // already loaned still matches on its number but fails the warehouse
                            // condition once it sits in the destination bin.
                            var missingSerial = serialList.FirstOrDefault(s => !serials.Any(x => (x.Serial == s.SerialNo || (s.EpcNo != null && x.EncodedEPC == s.EpcNo)) && x.IsActive && x.IsReceived && !x.IsReserved && !x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));
                            if (missingSerial != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Loan", $"Error: [{resp.Message}]"); }
                                return new JsonResult(resp);
                            }
                            // Built in memory only; it is added to the context when the first
                            // serial matches. The flags mark the order as already picked and
                            // issued, because the loan skips those workflow steps.
                            a_order order = new a_order()
                            {
                                CompanyId = compId,
                                WarehouseId = wareHouse.WarehouseId,
                                IsTransfer = false,
                                IsLoan = true,
                                IsApproved = false,
                                IsRejected = false,
                                DestinationWarehouseId = destinationWarehouse.WarehouseId,
                                DocType = "Auto",
                                IsActive = true,
                                IsReserved = false,
                                IsPicked = true,
                                IsIssuedDO = true,
                                IsIssued = true,
                                IsCancelled = false,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                PickedBy = _userService.GetUserId(),
                                PickedDate = DateTime.Now,
                                IssuedBy = _userService.GetUserId(),
                                IssuedDate = DateTime.Now,
                                Remark = loanList.Remark
                            };
                            // Same pattern as the order: an in-memory picking header, flagged
                            // picked and issued, that is only added together with the order.
                            a_picking pickingorder = new a_picking()
                            {
                                WarehouseId = wareHouse.WarehouseId,
                                DocType = "Auto",
                                IsActive = true,
                                IsPicked = true,
                                IsIssuedDO = true,
                                IsIssued = true,
                                IsClosed = false,
                                IsCancelled = false,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                PickedBy = _userService.GetUserId(),
                                PickedDate = DateTime.Now,
                                IssuedBy = _userService.GetUserId(),
                                IssuedDate = DateTime.Now
                            };

                            // Created already issued, received, put away and marked as a loan. Its
                            // loan lines are later closed by UpdateLoan through ReturnQty.
                            a_delivery_order deliveryorder = new a_delivery_order()
                            {
                                IsTransfer = false,
                                IsActive = true,
                                IsIssued = true,
                                IsReceived = true,
                                IsPutaway = true,
                                IsLoan = true,
                                IsReturn = false,
                                IsClosed = false,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                IssuedBy = _userService.GetUserId(),
                                IssuedDate = DateTime.Now,
                                ReceivedBy = _userService.GetUserId(),
                                ReceivedDate = DateTime.Now,
                                PutawayDate = DateTime.Now,
                                LoanDate = DateTime.Now
                            };

                            // A 17-digit year-to-millisecond stamp shared by every serial in this
                            // request, grouping all of their serial transactions under one id.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            foreach (JsonItemSerial serial in serialList)
                            {
                                // Same filter as the pre-check, run again to fetch the entity
                                // itself. The two conditions must stay identical, or a serial
                                // could pass the check and then fail here after earlier serials
                                // are already saved.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsReserved && !x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Loan", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }

                                    // RefNo is empty only before the first matched serial, so the
                                    // three headers and their reference numbers are created once
                                    // per request.
                                    if (string.IsNullOrEmpty(order.RefNo))
                                    {
                                        string gatePassPrefix = StandardHelper.GetSystemParameter<string>(compId, JsonDataClass.SystemParameter.GatePassNoFormat);
                                        string datetime = DateTime.Now.ToString("yyyyMM");

                                        // Counts orders whose RefNo contains the current yyyyMM
                                        // and takes the next number. Both branches yield count +
                                        // 1: 0 existing gives 1, padded to "0001"; 12 existing
                                        // gives 13, padded to "0013". With no GatePassNoFormat
                                        // parameter, the prefix falls back to "ORD".
                                        int existingOrders = db.a_order.Where(x => x.RefNo.Contains(datetime)).Count();
                                        if (existingOrders == 0)
                                        {
                                            existingOrders = 1;
                                        }
                                        else { existingOrders++; }

                                        order.RefNo = gatePassPrefix == null ? ("ORD" + datetime + existingOrders.ToString().PadLeft(4, '0')) : gatePassPrefix + datetime + existingOrders.ToString().PadLeft(4, '0');
                                        db.a_order.Add(order);

                                        //create deliveryorder

                                        string deliveryPrefix = StandardHelper.GetSystemParameter<string>(compId, JsonDataClass.SystemParameter.DeliveryOrderNoFormat);

                                        // Same numbering scheme applied to delivery orders through
                                        // DeliveryRefNo, with "DO" as the fallback prefix when
                                        // DeliveryOrderNoFormat is not set.
                                        existingOrders = db.a_delivery_order.Where(x => x.DeliveryRefNo.Contains(datetime)).Count();
                                        if (existingOrders == 0)
                                        {
                                            existingOrders = 1;
                                        }
                                        else { existingOrders++; }

                                        deliveryorder.OrderId = order.OrderId;
                                        deliveryorder.DeliveryRefNo = deliveryPrefix == null ? ("DO" + datetime + existingOrders.ToString().PadLeft(4, '0')) : deliveryPrefix + datetime + existingOrders.ToString().PadLeft(4, '0');
                                        db.a_delivery_order.Add(deliveryorder);

                                        //create pickingorder

                                        string pickingPrefix = StandardHelper.GetSystemParameter<string>(compId, JsonDataClass.SystemParameter.PickingOrderNoFormat);

                                        // Same numbering again for picking records, with "PCK" as
                                        // the fallback prefix when PickingOrderNoFormat is not
                                        // set.
                                        existingOrders = db.a_picking.Where(x => x.RefNo.Contains(datetime)).Count();
                                        if (existingOrders == 0)
                                        {
                                            existingOrders = 1;
                                        }
                                        else { existingOrders++; }

                                        pickingorder.OrderId = order.OrderId;
                                        pickingorder.RefNo = pickingPrefix == null ? ("PCK" + datetime + existingOrders.ToString().PadLeft(4, '0')) : pickingPrefix + datetime + existingOrders.ToString().PadLeft(4, '0');
                                        pickingorder.DeliveryOrderId = deliveryorder.DeliveryOrderId;
                                        db.a_picking.Add(pickingorder);

                                        // Writes the order, delivery order and picking header in
                                        // one save. The detail rows built afterwards read
                                        // order.OrderId, pickingorder.PickingId and
                                        // deliveryorder.DeliveryOrderId.
                                        await db.SaveChangesAsync();
                                    }

                                    // Order lines are grouped per item master and UOM pair. A
                                    // later serial with the same pair grows the existing active
                                    // line instead of adding a new one.
                                    var orderdetail = order.a_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && x.ItemUomId == sn.ItemUomId && x.IsActive);
                                    a_picking_detail pickingdetail;
                                    if (orderdetail != null)
                                    {
                                        // In this method each order line receives exactly one
                                        // picking detail when it is created, so the first one
                                        // found is the matching picking line.
                                        pickingdetail = orderdetail.a_picking_detail.FirstOrDefault();

                                        // All four quantities grow together because the loan is
                                        // picked and issued in one step. For example, serials of
                                        // Qty 5 and 3 with the same SKU and UOM leave Qty,
                                        // PickedQty, IssuedDOQty and IssuedQty at 8 on both the
                                        // order line and the picking line.
                                        orderdetail.Qty += sn.Qty;
                                        orderdetail.PickedQty += sn.Qty;
                                        orderdetail.IssuedDOQty += sn.Qty;
                                        orderdetail.IssuedQty += sn.Qty;
                                        db.Entry(orderdetail).State = EntityState.Modified;

                                        pickingdetail.Qty += sn.Qty;
                                        pickingdetail.PickedQty += sn.Qty;
                                        pickingdetail.IssuedDOQty += sn.Qty;
                                        pickingdetail.IssuedQty += sn.Qty;
                                        db.Entry(pickingdetail).State = EntityState.Modified;

                                        await db.SaveChangesAsync();
                                    }
                                    else
                                    {
                                        orderdetail = new a_order_detail()
                                        {
                                            OrderId = order.OrderId,
                                            ItemMasterId = sn.ItemMasterId.Value,
                                            ItemUomId = sn.ItemUomId.Value,
                                            LineNo = order.a_order_detail.Count + 1,
                                            Qty = sn.Qty,
                                            PickedQty = sn.Qty,
                                            IssuedDOQty = sn.Qty,
                                            IssuedQty = sn.Qty,
                                            IsActive = true,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now
                                        };
                                        db.a_order_detail.Add(orderdetail);
                                        // Saved immediately so that OrderDetailId exists for the
                                        // picking detail created next.
                                        await db.SaveChangesAsync();

                                        // The one picking line for this order line, linked through
                                        // OrderDetailId and to the header through PickingId.
                                        pickingdetail = new a_picking_detail()
                                        {
                                            Qty = sn.Qty,
                                            PickedQty = sn.Qty,
                                            IssuedDOQty = sn.Qty,
                                            IssuedQty = sn.Qty,
                                            IsActive = true,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now,
                                            OrderDetailId = orderdetail.OrderDetailId,
                                            PickingId = pickingorder.PickingId,
                                        };
                                        db.a_picking_detail.Add(pickingdetail);
                                        await db.SaveChangesAsync();
                                    }

                                    //add picking serial
                                    a_picking_serial pickingserial = new a_picking_serial()
                                    {
                                        ItemSerialId = sn.ItemSerialId,
                                        IsIssuedDO = true,
                                        IsIssued = true,
                                        Qty = sn.Qty,
                                        IsActive = true,
                                        IsPicked = true,
                                        PickedBy = _userService.GetUserId(),
                                        PickedDate = DateTime.Now,
                                        PickingDetailId = pickingdetail.PickingDetailId,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now
                                    };
                                    // One picking serial per scanned serial ties it to its picking
                                    // line. It is saved at once so that PickingSerialId can be
                                    // stored on the delivery-order serial.
                                    db.a_picking_serial.Add(pickingserial);
                                    await db.SaveChangesAsync();

                                    // Delivery lines group by ItemMasterId only, unlike order
                                    // lines. Serials of one item in two UOMs therefore add up on a
                                    // single delivery line while creating two order lines.
                                    var deliverydetail = deliveryorder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId);
                                    if (deliverydetail != null)
                                    {
                                        deliverydetail.Qty += sn.Qty;
                                        deliverydetail.ReceivedQty += sn.Qty;
                                        deliverydetail.PutawayQty += sn.Qty;
                                        deliverydetail.LoanQty += sn.Qty;
                                        db.Entry(deliverydetail).State = EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                    else
                                    {
                                        // The new delivery line starts with all four quantities
                                        // equal to the serial's Qty; its ReturnQty is only raised
                                        // later by UpdateLoan.
                                        deliverydetail = new a_delivery_order_detail()
                                        {
                                            DeliveryOrderId = deliveryorder.DeliveryOrderId,
                                            ItemMasterId = sn.ItemMasterId.Value,
                                            Qty = sn.Qty,
                                            ReceivedQty = sn.Qty,
                                            PutawayQty = sn.Qty,
                                            LoanQty = sn.Qty
                                        };
                                        db.a_delivery_order_detail.Add(deliverydetail);
                                        await db.SaveChangesAsync();
                                    }

                                    // The delivery-order serial is the loan record per serial.
                                    // UpdateLoan finds it through its picking serial, and its id
                                    // is attached to the stock transaction below.
                                    a_delivery_order_serial deliveryserial = new a_delivery_order_serial()
                                    {
                                        DeliveryOrderDetailId = deliverydetail.DeliveryOrderDetailId,
                                        PickingSerialId = pickingserial.PickingSerialId,
                                        IsReceived = true,
                                        ReceivedBy = _userService.GetUserId(),
                                        ReceivedDate = DateTime.Now,
                                        PutawayBy = _userService.GetUserId(),
                                        PutawayDate = DateTime.Now,
                                        IsLoan = true,
                                        LoanBy = _userService.GetUserId(),
                                        LoanDate = DateTime.Now
                                    };
                                    db.a_delivery_order_serial.Add(deliveryserial);
                                    await db.SaveChangesAsync();

                                    #region Stock Posting
                                    // Stock moves as a subtraction at the serial's current
                                    // location followed by an addition at its new one. The four
                                    // negative postings run before BinId changes, so they use the
                                    // original bin, zone, warehouse and company. For example, Qty
                                    // 5 posts -5 here and +5 after the move.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                    // UpdateLoan's filters require this flag, so only serials
                                    // loaned through this path can be returned there.
                                    sn.IsLoanTransit = true;
                                    // Moves the serial into the destination's loan-transit staging
                                    // bin. If the helper returns null, .Value throws, the catch
                                    // reports the error, and the rows saved so far for this serial
                                    // stay.
                                    sn.BinId = StandardHelper.GetStagingBinLocationId(destinationWarehouse.WarehouseId, isLoanTransit: true).Value;
                                    db.Entry(sn).State = EntityState.Modified;

                                    // Pallet children are moved in a separate context through
                                    // UpdatePallet. Only the pallet serial's own Qty is posted to
                                    // the summaries.
                                    if (sn.IsPallet) { UpdatePallet(sn.ItemSerialId, false, sn.BinId); }

                                    // The positive postings read the updated BinId and the
                                    // serial's bin navigation for zone, warehouse and company.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                    // Package count is recorded only for pallets, and zero
                                    // otherwise. The warehouse passed is the source, and the id
                                    // links the transaction to the delivery-order serial created
                                    // above.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Loan", sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", JsonDataClass.TransactionType.Loan,
                                        id: deliveryserial.DeliveryOrderSerialId
                                        );
                                    #endregion

                                    // Written whether or not debug mode is on, so every loaned
                                    // serial leaves an audit line naming all three reference
                                    // numbers.
                                    Logger.Log(compId, "Loan", "Serial Loan [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryorder.DeliveryRefNo + "; Picking Order: " + pickingorder.RefNo + "; Shipment Order: " + order.RefNo + "]");

                                    // Persists the serial's new bin and its IsLoanTransit flag,
                                    // which until now were only marked as modified.
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    // Reached only when a serial that passed the pre-check no
                                    // longer matches. Serials processed before it stay saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Loan", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Loan", $"Error: [{resp.Message}]");
                            }
                            return new JsonResult(resp);
                        }

                        // Success is set only after every serial has been processed without an
                        // early return.
                        resp.Success = true;
                        resp.Message = "Scanned items successfully loaned";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Loan", $"Error: [{resp.Message}]");
                    }
                    return new JsonResult(resp);
                }
            }
            catch (Exception error)
            {
                // Any exception becomes a failed response carrying its message. Work saved before
                // the exception is not undone.
                resp.Success = false;
                resp.Message = error.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Loan", $"Error: [{resp.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Reverses CreateLoan for the scanned serials, despite the PUT verb. Like CreateLoan, it
        /// saves in steps without a transaction, so a failure midway leaves earlier returns
        /// committed.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdateLoan")]
        [HttpPut]
        public async Task<JsonResult> UpdateLoan(JsonItemSerialList loanList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "LoanReturn",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateLoan"
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.LoanReturn.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = loanList.ItemSerialList;
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        // All delivery-order serials are loaded once to find, in memory, the open
                        // loan record for each scanned serial.
                        List<a_delivery_order_serial> deliveryserials = await db.a_delivery_order_serial.ToListAsync();

                        a_warehouse wareHouse = StandardHelper.GetWarehouse(loanList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + loanList.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Return Loan", $"Error: [{resp.Message}]");
                            }
                            return new JsonResult(resp);
                        }

                        a_warehouse destinationWarehouse = StandardHelper.GetWarehouse(loanList.DestinationLocation);
                        if (destinationWarehouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Destination warehouse: {loanList.DestinationLocation?.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Return Loan", $"Error: [{resp.Message}]");
                            }
                            return new JsonResult(resp);
                        }

                        // As in CreateLoan, the company comes from the source warehouse's entity
                        // group.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // A returnable serial must be in loan transit and located in the
                            // destination warehouse, as CreateLoan left it. There is no IsReserved
                            // condition here, unlike the loan pre-check.
                            var missingSerial = serialList.FirstOrDefault(s => !serials.Any(x => (x.Serial == s.SerialNo || (s.EpcNo != null && x.EncodedEPC == s.EpcNo)) && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsIssued && x.IsLoanTransit && x.a_bin.a_zone.WarehouseId == destinationWarehouse.WarehouseId));
                            if (missingSerial != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Return Loan", $"Error: [{resp.Message}]"); }
                                return new JsonResult(resp);
                            }
                            // Shared transaction id for all returns in this request, in the same
                            // format as CreateLoan's.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            foreach (JsonItemSerial serial in serialList)
                            {
                                // Same filter as the pre-check above, used to fetch the tracked
                                // entity.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsIssued && x.IsLoanTransit && x.a_bin.a_zone.WarehouseId == destinationWarehouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Loan", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }

                                    // The open loan record is the delivery-order serial still
                                    // flagged IsLoan and not yet IsReturn, reached through its
                                    // picking serial. When none exists the serial is skipped
                                    // silently: nothing is posted or logged, and the response
                                    // still reports success.
                                    var loanserial = deliveryserials.FirstOrDefault(x => x.IsLoan && !x.IsReturn && x.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                    if (loanserial != null)
                                    {
                                        loanserial.IsReturn = true;
                                        loanserial.ReturnDate = DateTime.Now;
                                        loanserial.ReturnBy = _userService.GetUserId();

                                        // ReturnQty is what the closing check below compares
                                        // against LoanQty on the delivery line.
                                        loanserial.a_delivery_order_detail.ReturnQty += sn.Qty;

                                        db.Entry(loanserial).State = EntityState.Modified;


                                        #region Stock Posting Return
                                        // As in CreateLoan: subtract at the current location (the
                                        // destination's loan-transit bin) before BinId changes,
                                        // then add at the new one.
                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                        InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty * -1);

                                        sn.IsLoanTransit = false;
                                        // Clears the transit flag and moves the serial to the
                                        // source warehouse's staging bin for loan transit. .Value
                                        // throws into the catch if the helper returns null.
                                        sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, isLoanTransit: true).Value;
                                        db.Entry(sn).State = EntityState.Modified;
                                        // Saves the serial's new bin before the add-side postings
                                        // read its location again.
                                        await db.SaveChangesAsync();

                                        InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                        InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                        InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                        InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                        // Recorded as a ReturnLoan transaction against the source
                                        // warehouse and linked to the loan record that was just
                                        // closed.
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Loan Return", sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", JsonDataClass.TransactionType.ReturnLoan,
                                            id: loanserial.DeliveryOrderSerialId
                                            );

                                        // Unlike CreateLoan, children are moved after the stock
                                        // posting; they take the same bin and have their transit
                                        // flag cleared.
                                        if (sn.IsPallet) { UpdatePallet(sn.ItemSerialId, true, sn.BinId); }
                                        #endregion

                                        a_delivery_order deliveryOrder = loanserial.a_delivery_order_detail.a_delivery_order;
                                        // The delivery order stays open while any of its lines has
                                        // LoanQty - ReturnQty > 0. For example, a line loaned 8
                                        // and returned 5 keeps it open; returning the remaining 3
                                        // brings that line to 0, and with no other outstanding
                                        // lines the order is marked returned.
                                        bool anyActiveLoanDetail = deliveryOrder.a_delivery_order_detail.Any(x => (x.LoanQty - x.ReturnQty) > 0);
                                        if (!anyActiveLoanDetail)
                                        {
                                            deliveryOrder.IsReturn = true;
                                            deliveryOrder.ReturnDate = DateTime.Now;
                                            db.Entry(deliveryOrder).State = EntityState.Modified;
                                            // This save also persists the loan-record and
                                            // ReturnQty changes marked above. When the order stays
                                            // open, those changes are saved by a later save in
                                            // this request or by the next serial's save at the bin
                                            // move.
                                            await db.SaveChangesAsync();

                                            Logger.Log(compId, "Receiving", "Delivery Order Received" + " [Order No: " + deliveryOrder.DeliveryRefNo + "]");
                                        }

                                        // The picking and shipment references are reached through
                                        // navigation from the loan record, not from any header
                                        // created in this request.
                                        Logger.Log(compId, "Loan Return", "Serial Return [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "; Picking Order: " + loanserial.a_picking_serial.a_picking_detail.a_picking.RefNo + "; Shipment Order: " + deliveryOrder.a_order.RefNo + "]");
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Return Loan", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Return Loan", $"Error: [{resp.Message}]");
                            }
                            return new JsonResult(resp);
                        }

                        // Set after the loop, including when some serials had no open loan record
                        // and were skipped.
                        resp.Success = true;
                        resp.Message = "Scanned items successfully returned";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Return Loan", $"Error: [{resp.Message}]");
                    }
                    return new JsonResult(resp);
                }
            }
            catch (Exception error)
            {
                // Exception text is returned as the message. Returns saved before the failure are
                // kept.
                resp.Success = false;
                resp.Message = error.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Return Loan", $"Error: [{resp.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Cascades a pallet's move to every serial whose ParentSerialId is serialId: it sets
        /// IsLoanTransit to true when lending and false when returning, and gives the child the
        /// parent's bin. It recurses into children that are pallets themselves, so a nested pallet
        /// moves its whole tree. Each call opens its own context and reloads the whole serial
        /// table, and each child is saved on its own. Children receive no summary postings or
        /// transactions.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsReturn, int binId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                List<a_item_serial> allSerials = db.a_item_serial.ToList();
                // The filter runs in memory over the full list loaded just above it.
                List<a_item_serial> childItemSerials = allSerials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (a_item_serial childSerial in childItemSerials)
                {
                    // Both branches assign the same bin; only the transit flag depends on the
                    // direction.
                    if (!IsReturn)
                    {
                        childSerial.IsLoanTransit = true;
                        childSerial.BinId = binId;
                    }
                    else
                    {
                        childSerial.IsLoanTransit = false;
                        childSerial.BinId = binId;
                    }
                    db.Entry(childSerial).State = EntityState.Modified;
                    // Saving inside the loop commits each child before any of its descendants are
                    // visited.
                    db.SaveChanges();

                    // Nested pallets recurse with the same direction and bin, so grandchildren end
                    // up in the same staging bin as the top pallet.
                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsReturn, binId);
                    }
                }
                return;
            }
        }
    }
}
