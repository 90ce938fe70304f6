using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
        /// <summary>
        /// Every path, including a caught exception, returns the same JsonBatchResponse wrapped in
        /// a JsonResult, so callers must read Success and Message rather than rely on the HTTP
        /// status.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateTransferPicking")]
        [HttpPost]
        public async Task<JsonResult> CreateTransferPicking(JsonItemSerialList loanList)
        {
            // Each failure branch sets Success to false and a Message, then returns or falls
            // through to the final return; success is set only after the whole serial loop
            // finishes.
            JsonBatchResponse resp = new JsonBatchResponse();
            // The logger carries the controller, action, client IP and username into every Log
            // call. Error entries are written only when the company's debug mode is on, but the
            // per-serial transfer entry further down is always written.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateTransferPicking"
            };

            try
            {
                // Requires Edit rights on Picking for this user, company and client IP; a denied
                // check lands in the "Not authenticated!" branch rather than throwing.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // One context serves the whole request, and each SaveChangesAsync commits on
                    // its own, so rows saved for earlier serials remain in place if a later step
                    // fails or returns.
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // A null list is answered with "No items found"; an empty list skips the
                        // loop and reports success without creating any records.
                        var serialList = loanList.ItemSerialList;
                        // Loads the entire serial table so that matching below runs in memory;
                        // serials modified later in the loop are the same tracked objects held in
                        // this list.
                        var serials = await db.a_item_serial.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(loanList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $@"Warehouse: {loanList.Warehouse.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + resp.Message + "]", null);
                            }

                            return new JsonResult(resp);
                        }

                        // The destination is resolved the same way as the source and is used only
                        // for DestinationWarehouseId on the order.
                        var destinationWarehouse = StandardHelper.GetWarehouse(loanList.DestinationLocation);
                        if (destinationWarehouse == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Destination warehouse: {loanList.DestinationLocation?.Code} not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + resp.Message + "]", null);
                            }

                            return new JsonResult(resp);
                        }

                        // The staging bin is looked up in the source warehouse with this flag
                        // combination, and each matched serial is moved into it while in transit;
                        // without it, the request stops before anything is written.
                        var issuanceBinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, false, false, true);

                        if (!issuanceBinId.HasValue)
                        {
                            resp.Success = false;
                            resp.Message = "Issuance bin not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + resp.Message + "]", null);
                            }

                            return new JsonResult(resp);
                        }

                        // The company id comes from the source warehouse's entity group, not from
                        // the user, and drives document codes, logging and the order's CompanyId.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // The order is built as already picked and issued, but it is only
                            // added to the context when the first serial matches, so a request
                            // with no matching serials inserts nothing.
                            var order = new a_order()
                            {
                                CompanyId = compId,
                                WarehouseId = wareHouse.WarehouseId,
                                IsTransfer = true,
                                IsLoan = false,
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

                            // The picking header is created with the same picked and issued state
                            // and is linked to the order and delivery order when first saved.
                            var pickingorder = new a_picking()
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
                                IssuedDate = DateTime.Now,
                            };

                            // The delivery order starts as issued and not yet received or put
                            // away, since the goods are only in transit.
                            var deliveryorder = new a_delivery_order()
                            {
                                IsTransfer = true,
                                IsActive = true,
                                IsIssued = true,
                                IsReceived = false,
                                IsPutaway = false,
                                IsLoan = false,
                                IsReturn = false,
                                IsClosed = false,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                IssuedBy = _userService.GetUserId(),
                                IssuedDate = DateTime.Now
                            };

                            // One 17-digit timestamp, running from year to millisecond, is shared
                            // by every serial transaction this request records.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            foreach (var serial in serialList)
                            {
                                // A serial matches by serial number or, when an EPC is supplied,
                                // by encoded EPC. It must be active, received, unreserved,
                                // unpicked, unissued and in a bin of the source warehouse, and the
                                // first match wins. Because a matched serial is marked picked
                                // further down, repeating it in the same request fails the second
                                // time.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && (x.IsActive && x.IsReceived == true && x.IsReserved == false && x.IsPicked == false && x.IsIssued == false) && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, LogHelper.LogType.Picking.ToString(), "Serial Processing [Serial: " + sn.Serial + "]", null);
                                    }

                                    // An empty order RefNo serves as the marker that the headers
                                    // are not yet saved, so this block runs at most once per
                                    // request.
                                    if (string.IsNullOrEmpty(order.RefNo))
                                    {
                                        var code = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.SI_DOC_CODE);
                                        var datetime = DateTime.Now.ToString("yyyyMM");
                                        // The sequence is the count of orders whose RefNo contains
                                        // the year-month text, plus one, across all companies. For
                                        // example, 12 matching rows give 13, producing the code,
                                        // the month and "0013".
                                        var rowno = db.a_order.Where(x => x.RefNo.Contains(datetime)).Count();
                                        if (rowno == 0) { rowno = 1; } else { rowno++; };
                                        // The SI_DOC_CODE parameter supplies the prefix, falling
                                        // back to "ORD" when it is null.
                                        order.RefNo = code == null ? "ORD" + datetime + rowno.ToString().PadLeft(4, '0') : code + datetime + rowno.ToString().PadLeft(4, '0');
                                        db.a_order.Add(order);

                                        // The delivery order number uses the same count-plus-one
                                        // scheme over delivery orders, with a DO_DOC_CODE prefix
                                        // or "DO".
                                        code = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DO_DOC_CODE);
                                        rowno = db.a_delivery_order.Where(x => x.DeliveryRefNo.Contains(datetime)).Count();
                                        if (rowno == 0) { rowno = 1; } else { rowno++; };
                                        deliveryorder.OrderId = order.OrderId;
                                        deliveryorder.DeliveryRefNo = code == null ? "DO" + datetime + rowno.ToString().PadLeft(4, '0') : code + datetime + rowno.ToString().PadLeft(4, '0');
                                        db.a_delivery_order.Add(deliveryorder);

                                        // The picking number takes its prefix from the
                                        // PUTAWAY_DOC_CODE parameter, falling back to "PCK", and
                                        // counts existing picking RefNos for the same month.
                                        code = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.PUTAWAY_DOC_CODE);
                                        rowno = db.a_picking.Where(x => x.RefNo.Contains(datetime)).Count();
                                        if (rowno == 0) { rowno = 1; } else { rowno++; };
                                        pickingorder.OrderId = order.OrderId;
                                        pickingorder.RefNo = code == null ? "PCK" + datetime + rowno.ToString().PadLeft(4, '0') : code + datetime + rowno.ToString().PadLeft(4, '0');
                                        pickingorder.DeliveryOrderId = deliveryorder.DeliveryOrderId;
                                        db.a_picking.Add(pickingorder);

                                        // A single save inserts all three headers so that their
                                        // generated ids are available to the detail rows created
                                        // below.
                                        await db.SaveChangesAsync();
                                    }

                                    // Order lines are merged per item master and UOM among active
                                    // lines, so several serials of the same SKU and unit share one
                                    // line.
                                    var orderdetail = order.a_order_detail.FirstOrDefault(x => (x.ItemMasterId == sn.ItemMasterId && x.ItemUomId == sn.ItemUomId) && x.IsActive == true);
                                    a_picking_detail pickingdetail = null;
                                    if (orderdetail != null)
                                    {
                                        // The first picking detail of the order line is taken;
                                        // within this request each order line gets exactly one,
                                        // created alongside it in the else branch.
                                        pickingdetail = orderdetail.a_picking_detail.FirstOrDefault();

                                        // All three quantities grow by the serial's quantity. For
                                        // example, a line at 5 plus a serial of 3 becomes 8 for
                                        // Qty, PickedQty and IssuedDOQty.
                                        orderdetail.Qty += sn.Qty;
                                        orderdetail.PickedQty += sn.Qty;
                                        orderdetail.IssuedDOQty += sn.Qty;
                                        db.Entry(orderdetail).State = EntityState.Modified;

                                        pickingdetail.Qty += sn.Qty;
                                        pickingdetail.PickedQty += sn.Qty;
                                        pickingdetail.IssuedDOQty += sn.Qty;
                                        db.Entry(pickingdetail).State = EntityState.Modified;

                                        await db.SaveChangesAsync();
                                    }
                                    else
                                    {
                                        // LineNo is the current number of lines plus one, so two
                                        // existing lines give 3. A serial without an item or UOM
                                        // id throws here, and the exception handler reports the
                                        // message.
                                        orderdetail = new a_order_detail()
                                        {
                                            OrderId = order.OrderId,
                                            ItemMasterId = sn.ItemMasterId.Value,
                                            ItemUomId = sn.ItemUomId.Value,
                                            LineNo = order.a_order_detail.Count() + 1,
                                            Qty = sn.Qty,
                                            PickedQty = sn.Qty,
                                            IssuedDOQty = sn.Qty,
                                            IsActive = true,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now
                                        };
                                        db.a_order_detail.Add(orderdetail);
                                        // Saved before the picking detail is built so that
                                        // OrderDetailId is generated.
                                        await db.SaveChangesAsync();

                                        pickingdetail = new a_picking_detail()
                                        {
                                            Qty = sn.Qty,
                                            PickedQty = sn.Qty,
                                            IssuedDOQty = sn.Qty,
                                            IsActive = true,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now,
                                            OrderDetailId = orderdetail.OrderDetailId,
                                            PickingId = pickingorder.PickingId
                                        };
                                        db.a_picking_detail.Add(pickingdetail);
                                        // Saved so that the picking serial below can reference
                                        // PickingDetailId.
                                        await db.SaveChangesAsync();
                                    }

                                    // One picking serial row is created per matched serial,
                                    // carrying its quantity and the picked and issued state.
                                    var pickingserial = new a_picking_serial()
                                    {
                                        ItemSerialId = sn.ItemSerialId,
                                        Qty = sn.Qty,
                                        IsActive = true,
                                        IsPicked = true,
                                        IsIssuedDO = true,
                                        IsIssued = true,
                                        PickedBy = _userService.GetUserId(),
                                        PickedDate = DateTime.Now,
                                        IssuedBy = _userService.GetUserId(),
                                        IssuedDate = DateTime.Now,
                                        PickingDetailId = pickingdetail.PickingDetailId,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now,
                                    };
                                    db.a_picking_serial.Add(pickingserial);
                                    await db.SaveChangesAsync();

                                    // Delivery lines are merged by item master only, unlike order
                                    // lines, so two UOMs of the same item accumulate into one
                                    // delivery line.
                                    var deliverydetail = deliveryorder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId);
                                    if (deliverydetail != null)
                                    {
                                        deliverydetail.Qty += sn.Qty;
                                        db.Entry(deliverydetail).State = EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                    else
                                    {
                                        deliverydetail = new a_delivery_order_detail()
                                        {
                                            DeliveryOrderId = deliveryorder.DeliveryOrderId,
                                            ItemMasterId = sn.ItemMasterId.Value,
                                            Qty = sn.Qty
                                        };
                                        db.a_delivery_order_detail.Add(deliverydetail);
                                        await db.SaveChangesAsync();
                                    }

                                    // Links the delivery line to the picking serial, which needs
                                    // the ids produced by the preceding saves.
                                    var deliverypickingserial = new a_delivery_order_serial()
                                    {
                                        DeliveryOrderDetailId = deliverydetail.DeliveryOrderDetailId,
                                        PickingSerialId = pickingserial.PickingSerialId
                                    };
                                    db.a_delivery_order_serial.Add(deliverypickingserial);
                                    await db.SaveChangesAsync();

                                    // These four decrements run before BinId is reassigned, so
                                    // they reduce the warehouse, bin, zone and company totals at
                                    // the serial's original location.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, (sn.Qty * -1));
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, (sn.Qty * -1));
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, (sn.Qty * -1));
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, (sn.Qty * -1));
                                    // The serial becomes picked, issued, no longer received and in
                                    // transfer transit, which also keeps it from matching again in
                                    // this request.
                                    sn.IsPicked = true;
                                    sn.IsIssued = true;
                                    sn.IsReceived = false;
                                    sn.IsTransferTransit = true;
                                    sn.BinId = issuanceBinId.Value;
                                    db.Entry(sn).State = EntityState.Modified;
                                    // Pallet children are moved to the same bin through a separate
                                    // context that saves immediately.
                                    if (sn.IsPallet == true) { UpdatePalletBin(sn.ItemSerialId, sn.BinId); }
                                    // The matching increments follow the move; the bin-level one
                                    // uses BinId, which now holds the issuance bin.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                    // Records the movement under the shared transaction id, with
                                    // the package count for pallets and 0 otherwise; a pallet
                                    // without Packages throws here.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Picking", sn.ItemSerialId, sn.IsPallet == true ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Loan, pickingserial.PickingSerialId, null, null);

                                    // This entry is written whether or not debug mode is on and
                                    // ties the serial to all three document numbers.
                                    Logger.Log(compId, LogHelper.LogType.Picking.ToString(), "Serial Transfer Picking [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryorder.DeliveryRefNo + "; Picking Order: " + pickingorder.RefNo + "; Shipment Order: " + order.RefNo + "]", null);
                                    // Persists the serial's flag and bin changes marked as
                                    // modified above.
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    // The first serial that does not match ends the request with a
                                    // failure, while everything saved for earlier serials stays
                                    // saved. The message shows SerialNo even when the lookup was
                                    // by EPC.
                                    resp.Success = false;
                                    resp.Message = $@"Serial: {serial.SerialNo} not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + resp.Message + "]", null);
                                    }

                                    return new JsonResult(resp);
                                }
                            }

                            // Reached only when every serial in the list matched and was
                            // processed.
                            resp.Success = true;
                            resp.Message = "Picking has been done successfully";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + resp.Message + "]", null);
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
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + resp.Message + "]", null);
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // Any exception, including one from a failed save, is reported with its message
                // and Success set to false.
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + resp.Message + "]", null);
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Walks the pallet hierarchy below a serial, marking each child as picked and placing it
        /// in the given bin. Nested pallets are handled by recursion with the same bin, and each
        /// level opens its own context and loads the whole serial table. Children's issued flags
        /// and stock summaries are not changed here.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsPicked = true;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = EntityState.Modified;
                    // Each child is saved individually before any descent into its own children.
                    db.SaveChanges();

                    if (childSerial.IsPallet == true) { UpdatePalletBin(childSerial.ItemSerialId, binId); }
                }
            }
        }
    }
}
