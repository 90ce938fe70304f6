using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Serilog.Context;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// The [controller] token resolves to "IssuanceIntegration", so every action below is reached
    /// at api/v1/integration/IssuanceIntegration/ followed by its own Route value. IgnoreApi keeps
    /// these endpoints out of the API explorer, so generated Swagger documents do not list them.
    /// </summary>
    [Route("api/v1/integration/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class IssuanceIntegrationController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's username, user id, company id and company settings. Each action
        /// calls it again at the point of use instead of caching the values, so every audit field
        /// and company check reads from this one service.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// One data context per controller instance. ASP.NET Core builds a new controller for each
        /// request, so tracked entities and pending changes are shared only among the steps of a
        /// single call. A change made early in an action stays pending until some later SaveChanges
        /// on this same context writes it.
        /// </summary>
        private CyrivelDataEntities db = new CyrivelDataEntities();

        /// <summary>
        /// The user service arrives through dependency injection. The data context is not injected;
        /// the field initializer above creates it.
        /// </summary>
        public IssuanceIntegrationController(IUserService userService)
        {
            _userService = userService;

        }

        /// <summary>
        /// Joins the prefix, the current local year and month as six digits ("yyyyMM"), and lastID
        /// unchanged, with no separators. For example, prefix "PK" and lastID "0042" give "PK",
        /// then the six period digits, then "0042". A null prefix is treated as empty by string
        /// concatenation, so the result then begins with the period digits. The serial part is
        /// whatever text the caller passes; this method does no padding or counting itself.
        /// </summary>
        public static string GetPickingOrderNumber(string prefixString, string lastID)
        {
            string prefix = prefixString;
            string period = System.DateTime.Now.ToString("yyyyMM");
            return prefix + period + lastID;
        }

        /// <summary>
        /// Batch create-or-update of delivery orders. Each order in the list is checked and written
        /// on its own. A failing order is skipped with continue, so orders that pass are still
        /// saved while the response reports the failure. When the order number already exists as an
        /// active order in the company, the order is updated instead of duplicated, and a picking
        /// header is reused or created for it.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
        Summary = "API to login and retrieve token")]
        [Route("CreateMultiDeliveryOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> CreateMultiDeliveryOrderDoc(JsonIntegrationDeliveryOrderList orderList)
        {
            // A single response object is shared by the whole batch. Every failing order
            // overwrites Success and Message, so the body the caller finally gets describes the
            // last failure, or the batch success message if nothing failed.
            JsonBatchResponse resp = new JsonBatchResponse();
            // The logger carries the request identity (controller tag, client IP, username,
            // action) so every Log call below only has to pass a company id, a module tag and the
            // message text.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateMultiDeliveryOrderDoc"
            };
            try
            {
                // The access check gets the username, company id, the Create action, the
                // DeliveryOrder controller type and the client IP. A false result skips the whole
                // batch and returns "Not authenticated!" with nothing written.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body gives "Order information not found". A non-null list whose
                    // Orders is null makes the foreach below throw, and the catch then returns the
                    // exception message.
                    if (orderList != null)
                    {
                        // seen counts every order tried and okCount counts those that reached the
                        // end without a continue. Trace for orders A (ok), B (fails), C (ok):
                        // after A, 1 == 1 so Success is true; B sets Success false; after C,
                        // okCount is 2 and seen is 3, so Success stays false with B's message.
                        // After any failure the two counters can never match again.
                        int seen = 0, okCount = 0;
                        foreach (JsonIntegrationDeliveryOrder order in orderList.Orders)
                        {
                            seen++;
                            // An empty or null OrderNo sends this order to the "Order number not
                            // found" branch at the bottom of the loop, and the loop moves on to
                            // the next order.
                            if (!String.IsNullOrEmpty(order.OrderNo))
                            {
                                // The warehouse code is resolved with no company filter, so the
                                // check on the next line is what keeps the caller within their own
                                // company. A warehouse that is missing and one owned by another
                                // company get the same "not found" message.
                                a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
                                if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                                {
                                    resp.Success = false;
                                    resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                    }
                                    continue;
                                }
                                // Past the check above, compId equals the caller's company id.
                                // Every later lookup and insert is scoped with it.
                                int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                                // Customer codes are matched only within this company. An unknown
                                // code skips the order before anything for it is written.
                                a_customer customer = await db.a_customer.Where(x => x.Code == order.Customer && x.CompanyId == compId).FirstOrDefaultAsync();
                                if (customer == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Customer: " + order.Customer + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                    }
                                    continue;
                                }
                                // Only the PO and DO members of DeliveryDocType are accepted.
                                // Their ToString() text is what gets stored in the DocType columns
                                // of the order and picking rows.
                                if (order.DocType != DeliveryDocType.PO && order.DocType != DeliveryDocType.DO)
                                {
                                    resp.Success = false;
                                    resp.Message = $"Document type: {order.DocType} not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                    }
                                    continue;
                                }
                                // A null OrderDetails list rejects the order through the else
                                // branch below. An empty list passes and creates or updates the
                                // headers with no lines.
                                if (order.OrderDetails != null)
                                {
                                    // Both tables are read into memory once per order. The line
                                    // loops below then match codes in memory against these lists,
                                    // filtering by code, active flag and company, with no further
                                    // database query for each line.
                                    List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();
                                    List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();

                                    // This lookup picks the path. No active order with this RefNo
                                    // in the company means the create path just below; a match
                                    // means the update path in the else branch further down.
                                    a_order dorder = await db.a_order.Where(x => x.RefNo == order.OrderNo && x.CompanyId == compId && x.IsActive == true).FirstOrDefaultAsync();
                                    if (dorder == null)
                                    {
                                        // A new header starts reserved, active, not a transfer,
                                        // and marked synced with SyncCount 1 and both sync dates
                                        // set to now. IsCancelled is copied from the request.
                                        dorder = new a_order()
                                        {
                                            CompanyId = compId,
                                            WarehouseId = wareHouse.WarehouseId,
                                            DocType = order.DocType.ToString(),
                                            RefNo = order.OrderNo,
                                            IsReserved = true,
                                            IsActive = true,
                                            IsTransfer = false,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = _userService.GetUserId(),
                                            Remark = order.Remark,
                                            CustomerId = customer.CustomerId,
                                            IsSynced = true,
                                            SyncCount = 1,
                                            SyncedDate = DateTime.Now,
                                            SyncUpdatedDate = DateTime.Now,
                                            IsCancelled = order.Cancelled,
                                        };
                                        // The cancel audit fields follow the flag: a cancelled
                                        // order is stamped with the current user and time, and an
                                        // active one has both fields cleared to null.
                                        if (dorder.IsCancelled)
                                        {
                                            dorder.CancelledBy = _userService.GetUserId();
                                            dorder.CancelledDate = DateTime.Now;
                                        }
                                        else
                                        {
                                            dorder.CancelledBy = null;
                                            dorder.CancelledDate = null;
                                        }
                                        db.a_order.Add(dorder);
                                        // Saving here gives dorder its database OrderId before the
                                        // picking header below copies it. Without this save,
                                        // OrderId would not yet hold the saved key when it is
                                        // read.
                                        await db.SaveChangesAsync();

                                        // Creating picking order
                                        // Get Prefix 
                                        string SOPrefixPicking = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.PickingPrefix);
                                        // Get Last Count
                                        int LastCountPicking = 0;
                                        string LastRefPicking = "";

                                        // The period text uses the same "yyyyMM" format as
                                        // GetPickingOrderNumber, so the count matches reference
                                        // numbers built in the current month.
                                        string pickingDateTime = System.DateTime.Now.ToString("yyyyMM");
                                        // The count covers every a_picking row whose RefNo
                                        // contains the six period digits. It has no company or
                                        // prefix filter, so all pickings numbered in this month
                                        // advance one shared sequence.
                                        LastCountPicking = db.a_picking.Where(x => x.RefNo.Contains(pickingDateTime)).Count();
                                        int LastSerial = 0;
                                        // Both branches give the count plus one: with no matches
                                        // the serial is 1, and with 41 matches it is 42.
                                        if (LastCountPicking == 0)
                                        {
                                            LastSerial = 1;
                                        }
                                        else
                                        {
                                            LastSerial = LastCountPicking + 1;
                                        }

                                        // D4 pads to at least four digits: 1 becomes "0001" and 42
                                        // becomes "0042". Serials past 9999 are not cut short, so
                                        // 12345 stays "12345".
                                        LastRefPicking = $"{LastSerial:D4}";
                                        // The picking prefix is read per company from the system
                                        // parameters, so two companies can number their pickings
                                        // with different prefixes while sharing the serial count
                                        // above.
                                        string PickingDoc = GetPickingOrderNumber(SOPrefixPicking, LastRefPicking);
                                        // The picking header copies the warehouse, document type,
                                        // remark and cancel flag from the request, and links to
                                        // the saved order through OrderId.
                                        a_picking pickingorder = new a_picking()
                                        {
                                            WarehouseId = wareHouse.WarehouseId,
                                            OrderId = dorder.OrderId,
                                            DocType = order.DocType.ToString(),
                                            RefNo = PickingDoc,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = _userService.GetUserId(),
                                            Remark = order.Remark,
                                            IsCancelled = order.Cancelled,
                                        };
                                        // The picking header gets the same cancel stamping as the
                                        // order header, so both carry matching cancel state for a
                                        // new order.
                                        if (pickingorder.IsCancelled)
                                        {
                                            pickingorder.CancelledBy = _userService.GetUserId();
                                            pickingorder.CancelledDate = DateTime.Now;
                                        }
                                        else
                                        {
                                            pickingorder.CancelledBy = null;
                                            pickingorder.CancelledDate = null;
                                        }
                                        db.a_picking.Add(pickingorder);
                                        // Saving gives pickingorder its PickingId, which every
                                        // picking line created in the loop below copies.
                                        await db.SaveChangesAsync();

                                        // Line numbers count down from the number of request
                                        // details. With three details, the first matched line gets
                                        // LineNo 3, the next 2 and the last 1.
                                        int sortingCount = order.OrderDetails.Count;
                                        foreach (JsonIntegationDeliveryOrderDetails orderDetail in order.OrderDetails)
                                        {
                                            // An item matches only if its code fits, it is active,
                                            // and at least one of its UOM rows belongs to this
                                            // company. That last test keeps items from other
                                            // companies out.
                                            a_item_master itemMaster = itemMasterList.Where(x => x.Code == orderDetail.ItemMasterCode && x.IsActive == true && x.a_item_uom.Any(u => u.CompanyId == compId)).FirstOrDefault();
                                            // The itemMaster != null test inside the filter means
                                            // an unknown item yields no UOM instead of a null
                                            // dereference. The UOM must belong to the matched item
                                            // and be active.
                                            a_item_uom uomMaster = uomMasterList.Where(x => x.Code == orderDetail.ItemUomCode && itemMaster != null && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true).FirstOrDefault();
                                            // Lines whose item or UOM cannot be resolved are
                                            // skipped without any failure message, and
                                            // sortingCount is not lowered for them. With details
                                            // X, unknown, Y, X gets 3 and Y gets 2.
                                            if (itemMaster != null && uomMaster != null)
                                            {
                                                // This filter uses the same item, code and active
                                                // conditions as the uomMaster lookup over the same
                                                // list, so it finds the same row, and uomId equals
                                                // uomMaster.ItemUomId.
                                                int uomId = uomMasterList.Where(x => x.ItemMasterId == itemMaster.ItemMasterId
                                                                                                && x.Code == orderDetail.ItemUomCode
                                                                                                && x.IsActive == true).FirstOrDefault().ItemUomId;
                                                // A line already on this order with the same item
                                                // and UOM ids is updated in place instead of a
                                                // second line being added.
                                                a_order_detail orderDetaildata = dorder.a_order_detail.Where(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId).FirstOrDefault();
                                                if (orderDetaildata == null)
                                                {
                                                    // A new line reserves its full ordered quantity: Qty
                                                    // and ReservedQty are both set to OrderQty.
                                                    orderDetaildata = new a_order_detail()
                                                    {
                                                        OrderId = dorder.OrderId,
                                                        LineNo = sortingCount,
                                                        ItemMasterId = itemMaster.ItemMasterId,
                                                        ItemUomId = uomId,
                                                        Qty = orderDetail.OrderQty,
                                                        ReservedQty = orderDetail.OrderQty,
                                                        IsActive = true,
                                                        CreatedDate = DateTime.Now,
                                                        CreatedBy = _userService.GetUserId(),
                                                        Remark = orderDetail.Remarks

                                                    };
                                                    db.a_order_detail.Add(orderDetaildata);

                                                    // This save gives the new line its OrderDetailId
                                                    // before the picking line below links to it.
                                                    db.SaveChanges();
                                                    // The log records the item code, UOM code, quantity,
                                                    // order number, picking number and document type for
                                                    // each added line under a fixed "Create Picking
                                                    // Order" module tag.
                                                    Logger.Log(compId, "Create Picking Order Process Item Master Details", "Item Master [Code :" + itemMaster.Code + ", Item UOM : " + orderDetail.ItemUomCode + ", Qty : " + orderDetail.OrderQty.ToString() + ", Reserved Qty : " + orderDetail.OrderQty.ToString() + "]  added to [Order No:" + order.OrderNo + ", Picking Order: " + PickingDoc + " Doc Type : " + order.DocType.ToString() + "]");



                                                    // Each new order line gets exactly one picking line
                                                    // for the same quantity, linked to both the picking
                                                    // header and the order line.
                                                    a_picking_detail pickingdetails = new a_picking_detail()
                                                    {
                                                        PickingId = pickingorder.PickingId,
                                                        OrderDetailId = orderDetaildata.OrderDetailId,

                                                        Qty = orderDetail.OrderQty,
                                                        IsActive = true,
                                                        CreatedDate = DateTime.Now,
                                                        CreatedBy = _userService.GetUserId(),
                                                        Remark = orderDetail.Remarks

                                                    };
                                                    db.a_picking_detail.Add(pickingdetails);
                                                    db.SaveChanges();



                                                }
                                                else
                                                {
                                                    // An existing line only gets its quantity and remark
                                                    // replaced. ReservedQty and the UOM id are left as
                                                    // they were, and no picking line is added for it.
                                                    orderDetaildata.Qty = orderDetail.OrderQty;
                                                    orderDetaildata.Remark = orderDetail.Remarks;
                                                    db.Entry(orderDetaildata).State = System.Data.Entity.EntityState.Modified;

                                                }
                                                // The counter only drops for resolved lines, so
                                                // skipped request lines leave no gap in the
                                                // numbering.
                                                sortingCount -= 1;
                                                // This save writes any in-place line update from the
                                                // else branch; for new lines the saves above have
                                                // already written everything.
                                                db.SaveChanges();
                                            }


                                        }
                                        // A last save after the loop, then a log entry for the
                                        // created order under the order's own RefNo.
                                        await db.SaveChangesAsync();
                                        Logger.Log(compId, "Picking", "Order Creared [Order No: " + dorder.RefNo + "]");
                                    }
                                    else
                                    {
                                        // Update path for an existing order. The header's cancel
                                        // state, remark and customer are changed on the tracked
                                        // entity. These changes are written by whichever
                                        // SaveChanges call on this context comes next, in either
                                        // picking branch below.
                                        dorder.IsCancelled = order.Cancelled;
                                        if (dorder.IsCancelled)
                                        {
                                            dorder.CancelledBy = _userService.GetUserId();
                                            dorder.CancelledDate = DateTime.Now;
                                        }
                                        else
                                        {
                                            dorder.CancelledBy = null;
                                            dorder.CancelledDate = null;
                                        }
                                        dorder.Remark = order.Remark;
                                        dorder.CustomerId = customer.CustomerId;

                                        // The picking header is found by order and warehouse among
                                        // active rows, so an order keeps one active picking per
                                        // warehouse and a rerun reuses it.
                                        a_picking pickingorder = await db.a_picking.Where(x => x.OrderId == dorder.OrderId && x.WarehouseId == wareHouse.WarehouseId && x.IsActive == true).FirstOrDefaultAsync();
                                        // With no active picking for this order and warehouse, a
                                        // new one is numbered and created the same way as on the
                                        // create path.
                                        if (pickingorder == null)
                                        {
                                            string SOPrefixPicking = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.PickingPrefix);
                                            int LastCountPicking = 0;
                                            string LastRefPicking = "";

                                            string pickingDateTime = System.DateTime.Now.ToString("yyyyMM");
                                            LastCountPicking = db.a_picking.Where(x => x.RefNo.Contains(pickingDateTime)).Count();
                                            int LastSerial = 0;
                                            if (LastCountPicking == 0)
                                            {
                                                LastSerial = 1;
                                            }
                                            else
                                            {
                                                LastSerial = LastCountPicking + 1;
                                            }

                                            LastRefPicking = $"{LastSerial:D4}";
                                            string PickingDoc = GetPickingOrderNumber(SOPrefixPicking, LastRefPicking);
                                            pickingorder = new a_picking()
                                            {
                                                WarehouseId = wareHouse.WarehouseId,
                                                OrderId = dorder.OrderId,
                                                DocType = order.DocType.ToString(),
                                                RefNo = PickingDoc,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = _userService.GetUserId(),
                                                Remark = order.Remark,
                                                IsCancelled = order.Cancelled,
                                            };
                                            if (pickingorder.IsCancelled)
                                            {
                                                pickingorder.CancelledBy = _userService.GetUserId();
                                                pickingorder.CancelledDate = DateTime.Now;
                                            }
                                            else
                                            {
                                                pickingorder.CancelledBy = null;
                                                pickingorder.CancelledDate = null;
                                            }
                                            db.a_picking.Add(pickingorder);
                                            // Saving gives the new picking its PickingId and also
                                            // writes the pending header changes from above.
                                            await db.SaveChangesAsync();
                                        }
                                        else
                                        {
                                            // An existing picking follows the request's cancel
                                            // flag, and its cancel audit fields are stamped or
                                            // cleared to match the order header.
                                            pickingorder.IsCancelled = order.Cancelled;
                                            if (pickingorder.IsCancelled)
                                            {
                                                pickingorder.CancelledBy = _userService.GetUserId();
                                                pickingorder.CancelledDate = DateTime.Now;
                                            }
                                            else
                                            {
                                                pickingorder.CancelledBy = null;
                                                pickingorder.CancelledDate = null;
                                            }
                                            db.Entry(pickingorder).State = System.Data.Entity.EntityState.Modified;
                                            // This save writes the picking change together with
                                            // the pending order header changes.
                                            db.SaveChanges();
                                        }

                                        int sortingCount = order.OrderDetails.Count;
                                        foreach (JsonIntegationDeliveryOrderDetails orderDetail in order.OrderDetails)
                                        {
                                            // The same company-scoped item and UOM matching as the
                                            // create path is used here, against the lists loaded
                                            // once for this order.
                                            a_item_master itemMaster = itemMasterList.Where(x => x.Code == orderDetail.ItemMasterCode && x.IsActive == true && x.a_item_uom.Any(u => u.CompanyId == compId)).FirstOrDefault();
                                            a_item_uom uomMaster = uomMasterList.Where(x => x.Code == orderDetail.ItemUomCode && itemMaster != null && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true).FirstOrDefault();
                                            if (itemMaster != null && uomMaster != null)
                                            {
                                                int uomId = uomMasterList.Where(x => x.ItemMasterId == itemMaster.ItemMasterId
                                                                                                && x.Code == orderDetail.ItemUomCode
                                                                                                && x.IsActive == true).FirstOrDefault().ItemUomId;
                                                // Matching by item and UOM decides between adding a
                                                // new line with its picking line and updating the
                                                // existing line in place.
                                                a_order_detail orderDetaildata = dorder.a_order_detail.Where(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId).FirstOrDefault();
                                                if (orderDetaildata == null)
                                                {
                                                    // New lines on an update get the same full
                                                    // reservation as on create, with ReservedQty equal
                                                    // to OrderQty.
                                                    orderDetaildata = new a_order_detail()
                                                    {
                                                        OrderId = dorder.OrderId,
                                                        LineNo = sortingCount,
                                                        ItemMasterId = itemMaster.ItemMasterId,
                                                        ItemUomId = uomId,
                                                        Qty = orderDetail.OrderQty,
                                                        ReservedQty = orderDetail.OrderQty,
                                                        IsActive = true,
                                                        CreatedDate = DateTime.Now,
                                                        CreatedBy = _userService.GetUserId(),
                                                        Remark = orderDetail.Remarks
                                                    };
                                                    db.a_order_detail.Add(orderDetaildata);

                                                    // This save gives the new line its key for the
                                                    // picking line created next.
                                                    db.SaveChanges();
                                                    Logger.Log(compId, "Updated Picking Order Process Item Master Details", "Item Master [Code :" + itemMaster.Code + ", Item UOM : " + orderDetail.ItemUomCode + ", Qty : " + orderDetail.OrderQty.ToString() + ", Reserved Qty : " + orderDetail.OrderQty.ToString() + "]  added to [Order No:" + order.OrderNo + ", Picking Order: " + dorder.RefNo + " Doc Type : " + order.DocType.ToString() + "]");

                                                    // The picking line links to the active picking found
                                                    // or created above, so lines added on a rerun attach
                                                    // to that same picking header.
                                                    a_picking_detail pickingdetails = new a_picking_detail()
                                                    {
                                                        PickingId = pickingorder.PickingId,
                                                        OrderDetailId = orderDetaildata.OrderDetailId,
                                                        Qty = orderDetail.OrderQty,
                                                        IsActive = true,
                                                        CreatedDate = DateTime.Now,
                                                        CreatedBy = _userService.GetUserId(),
                                                        Remark = orderDetail.Remarks
                                                    };
                                                    db.a_picking_detail.Add(pickingdetails);
                                                    db.SaveChanges();
                                                }
                                                else
                                                {
                                                    // Existing lines get their UOM id, remark and
                                                    // quantity overwritten. ReservedQty is unchanged and
                                                    // no picking line is added.
                                                    orderDetaildata.ItemUomId = uomId;
                                                    orderDetaildata.Remark = orderDetail.Remarks;
                                                    orderDetaildata.Qty = orderDetail.OrderQty;
                                                    db.Entry(orderDetaildata).State = System.Data.Entity.EntityState.Modified;
                                                }
                                                sortingCount -= 1;
                                                // Each resolved line is saved as the loop goes, so
                                                // lines processed before an exception stay written.
                                                db.SaveChanges();
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A null details list fails only this order; the batch
                                    // continues with the next one.
                                    resp.Success = false;
                                    resp.Message = "Order details not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                    }
                                    continue;
                                }
                            }
                            else
                            {
                                // An order with no order number is skipped with a failure message,
                                // and the loop moves to the next order.
                                resp.Success = false;
                                resp.Message = "Order number not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                continue;
                            }
                            // Reached only by orders that passed every check. Any continue above
                            // skips both the counter and the success log.
                            okCount++;
                            // Success is set to true only while no order has failed so far. It is
                            // never reset to true after a failure, as the seen/okCount trace
                            // shows.
                            if (okCount == seen)
                            {
                                resp.Success = true;
                                resp.Message = " Order created";
                            }
                            // The success log goes to the caller's company id, which the warehouse
                            // check has made equal to compId.
                            Logger.Log(_userService.GetUserCompanyId(), "Picking", "Picking Order Created: [" + order.OrderNo + "]");
                        }
                    }
                    else
                    {
                        // A null list returns this failure with nothing written.
                        resp.Success = false;
                        resp.Message = "Order information not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    // An access-check failure returns this message, and no order is read or
                    // written.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole batch. Rows already saved by earlier orders, or by
                // earlier steps of the current order, stay in the database, and the body carries
                // only the exception's message.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }

            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Single-order create. It returns at the first failed check instead of continuing, and it
        /// refuses an order number that already exists as an active order in the company. Header,
        /// picking and lines are added to the context and written by the saves inside and after the
        /// line loop, not by a save right after each header.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
        Summary = "API to login and retrieve token")]
        [Route("CreateDeliveryOrderDocIntg")]
        [HttpPost]
        public async Task<JsonResult> CreateDeliveryOrderDocIntg(JsonIntegrationDeliveryOrder order)
        {
            // The response is built here and returned either by an early return or at the end of
            // the method.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateReceivingOrderDoc"
            };
            try
            {
                // The same Create-on-DeliveryOrder access check as the batch endpoint.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (order != null)
                    {
                        if (!String.IsNullOrEmpty(order.OrderNo))
                        {
                            // The warehouse must exist and belong to the caller's company;
                            // otherwise the method returns "not found" with nothing written.
                            a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
                            if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                            // compId is used to scope the customer, duplicate and item lookups
                            // that follow.
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // An unknown customer code in this company returns at once without
                            // writing anything.
                            a_customer customer = await db.a_customer.Where(x => x.Code == order.Customer && x.CompanyId == compId).FirstOrDefaultAsync();
                            if (customer == null)
                            {
                                resp.Success = false;
                                resp.Message = "Customer: " + order.Customer + " not found";
                                return new JsonResult(resp);
                            }
                            // Only PO and DO document types are accepted; anything else returns
                            // before any row is added.
                            if (order.DocType != DeliveryDocType.PO && order.DocType != DeliveryDocType.DO)
                            {
                                resp.Success = false;
                                resp.Message = $"Document type: {order.DocType} not found";
                                return new JsonResult(resp);
                            }
                            // Details must be present. An empty list still creates the header and
                            // picking with no lines.
                            if (order.OrderDetails != null)
                            {
                                // Item and UOM tables are loaded once and matched in memory for
                                // each request line.
                                List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();
                                List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();

                                // Unlike the batch endpoint, an existing active order with this
                                // RefNo is rejected instead of updated.
                                a_order dorder = await db.a_order.Where(x => x.RefNo == order.OrderNo && x.CompanyId == compId && x.IsActive == true).FirstOrDefaultAsync();
                                if (dorder != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Sale order: " + order.OrderNo + " already created";
                                    return new JsonResult(resp);
                                }

                                // The header fields match the batch create path: reserved, active,
                                // not a transfer, with sync counters starting at 1.
                                dorder = new a_order()
                                {
                                    CompanyId = compId,
                                    WarehouseId = wareHouse.WarehouseId,
                                    DocType = order.DocType.ToString(),
                                    RefNo = order.OrderNo,
                                    IsReserved = true,
                                    IsActive = true,
                                    IsTransfer = false,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = _userService.GetUserId(),
                                    Remark = order.Remark,
                                    CustomerId = customer.CustomerId,
                                    IsSynced = true,
                                    SyncCount = 1,
                                    SyncedDate = DateTime.Now,
                                    SyncUpdatedDate = DateTime.Now,
                                    IsCancelled = order.Cancelled,
                                };
                                // Cancel audit fields are stamped for a cancelled order and
                                // cleared otherwise.
                                if (dorder.IsCancelled)
                                {
                                    dorder.CancelledBy = _userService.GetUserId();
                                    dorder.CancelledDate = DateTime.Now;
                                }
                                else
                                {
                                    dorder.CancelledBy = null;
                                    dorder.CancelledDate = null;
                                }
                                // The header is only added to the context here; it is written
                                // together with the picking and first line by the first save
                                // inside the loop, or by the final save.
                                db.a_order.Add(dorder);

                                // Creating picking order
                                string SOPrefixPicking = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.PickingPrefix);
                                int LastCountPicking = 0;
                                string LastRefPicking = "";

                                // The serial count uses the same month text and the same
                                // company-wide count of a_picking RefNo values as the batch path.
                                string pickingDateTime = System.DateTime.Now.ToString("yyyyMM");
                                LastCountPicking = db.a_picking.Where(x => x.RefNo.Contains(pickingDateTime)).Count();
                                int LastSerial = 0;
                                if (LastCountPicking == 0)
                                {
                                    LastSerial = 1;
                                }
                                else
                                {
                                    LastSerial = LastCountPicking + 1;
                                }

                                // Serial 1 becomes "0001", and counts past 9999 keep all their
                                // digits.
                                LastRefPicking = $"{LastSerial:D4}";
                                string PickingDoc = GetPickingOrderNumber(SOPrefixPicking, LastRefPicking);
                                // The picking header copies the order's warehouse, document type,
                                // remark and cancel flag.
                                a_picking pickingorder = new a_picking()
                                {
                                    WarehouseId = wareHouse.WarehouseId,
                                    OrderId = dorder.OrderId,
                                    DocType = order.DocType.ToString(),
                                    RefNo = PickingDoc,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = _userService.GetUserId(),
                                    Remark = order.Remark,
                                    IsCancelled = order.Cancelled,
                                };
                                if (pickingorder.IsCancelled)
                                {
                                    pickingorder.CancelledBy = _userService.GetUserId();
                                    pickingorder.CancelledDate = DateTime.Now;
                                }
                                else
                                {
                                    pickingorder.CancelledBy = null;
                                    pickingorder.CancelledDate = null;
                                }
                                // Also added without a save; it becomes persistent together with
                                // the header.
                                db.a_picking.Add(pickingorder);

                                // Line numbers count down from the detail count, and only resolved
                                // lines lower the counter.
                                int sortingCount = order.OrderDetails.Count;
                                foreach (JsonIntegationDeliveryOrderDetails orderDetail in order.OrderDetails)
                                {
                                    // Items are matched by code, active flag and having a UOM in
                                    // this company; unresolved lines are skipped silently.
                                    a_item_master itemMaster = itemMasterList.Where(x => x.Code == orderDetail.ItemMasterCode && x.IsActive == true && x.a_item_uom.Any(u => u.CompanyId == compId)).FirstOrDefault();
                                    a_item_uom uomMaster = uomMasterList.Where(x => x.Code == orderDetail.ItemUomCode && itemMaster != null && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true).FirstOrDefault();
                                    if (itemMaster != null && uomMaster != null)
                                    {
                                        int uomId = uomMasterList.Where(x => x.ItemMasterId == itemMaster.ItemMasterId
                                                                                        && x.Code == orderDetail.ItemUomCode
                                                                                        && x.IsActive == true).FirstOrDefault().ItemUomId;
                                        // An existing line with the same item and UOM on this
                                        // order is updated in place rather than duplicated.
                                        a_order_detail orderDetaildata = dorder.a_order_detail.Where(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId).FirstOrDefault();
                                        if (orderDetaildata == null)
                                        {
                                            // A new line reserves its full quantity, with Qty and
                                            // ReservedQty both set to OrderQty.
                                            orderDetaildata = new a_order_detail()
                                            {
                                                OrderId = dorder.OrderId,
                                                LineNo = sortingCount,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomId,
                                                Qty = orderDetail.OrderQty,
                                                ReservedQty = orderDetail.OrderQty,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = _userService.GetUserId(),
                                                Remark = orderDetail.Remarks
                                            };
                                            db.a_order_detail.Add(orderDetaildata);
                                        }
                                        else
                                        {
                                            // A matched line has its UOM id, remark and quantity
                                            // overwritten, and its ReservedQty kept.
                                            orderDetaildata.ItemUomId = uomId;
                                            orderDetaildata.Remark = orderDetail.Remarks;
                                            orderDetaildata.Qty = orderDetail.OrderQty;
                                            db.Entry(orderDetaildata).State = System.Data.Entity.EntityState.Modified;
                                        }
                                        sortingCount -= 1;
                                        // This save writes everything pending in the context. On
                                        // the first resolved line that includes the new header and
                                        // picking rows.
                                        db.SaveChanges();
                                        Logger.Log(compId, "Create Picking Order Process Item Master Details", "Item Master [Code :" + itemMaster.Code + ", Item UOM : " + orderDetail.ItemUomCode + ", Qty : " + orderDetail.OrderQty.ToString() + ", Reserved Qty : " + orderDetail.OrderQty.ToString() + "]  added to [Order No:" + order.OrderNo + ", Picking Order: " + PickingDoc + " Doc Type : " + order.DocType.ToString() + "]");

                                        // Unlike the batch path, a picking line is added for every
                                        // resolved request line, whether its order line was just
                                        // created or matched an existing one.
                                        a_picking_detail pickingdetails = new a_picking_detail()
                                        {
                                            PickingId = pickingorder.PickingId,
                                            OrderDetailId = orderDetaildata.OrderDetailId,
                                            Qty = orderDetail.OrderQty,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = _userService.GetUserId(),
                                            Remark = orderDetail.Remarks
                                        };
                                        db.a_picking_detail.Add(pickingdetails);
                                        db.SaveChanges();
                                    }
                                }
                                // The final save writes the header and picking rows even when no
                                // request line resolved and the loop saved nothing.
                                await db.SaveChangesAsync();
                                Logger.Log(compId, "Picking", "Order Creared [Order No: " + dorder.RefNo + "]");
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Success is reported once the order and its resolvable lines are written;
                        // skipped lines do not affect this result.
                        resp.Success = true;
                        resp.Message = " Order created";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                        }
                    }
                    else
                    {
                        // A null body returns this failure with nothing written.
                        resp.Success = false;
                        resp.Message = "Order information not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    // A failed access check returns here with nothing read or written.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception returns its message. Rows written by saves before the failure stay
                // in the database.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Edits an existing open order: it finds the order by number, document type and warehouse,
        /// then updates the header remark and sync counters and adds, updates or deactivates lines.
        /// The route is UpdateDeliveryOrderDocIntg, which differs from the method name; the route
        /// is what callers use.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
        Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderDocIntg")]
        [HttpPost]
        public async Task<JsonResult> UpdateDeliveryOrderDoc(JsonIntegrationDeliveryOrder order)
        {
            // The response and logger set up here serve every return path of the update.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderDoc"
            };
            try
            {
                // The update is guarded by the Create action on DeliveryOrder, the same permission
                // as the create endpoints.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    
                    {
                        // A null body skips straight to "Order information not found".
                        if (order != null)
                        {
                            // The warehouse must belong to the caller's company, since the order
                            // lookup below is scoped by this warehouse's id.
                            a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
                            if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                            // compId scopes the item lookups for the update's lines to this
                            // company.
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                            // Only PO and DO are accepted; the document type also has to match the
                            // stored order's DocType text.
                            if (order.DocType != DeliveryDocType.PO && order.DocType != DeliveryDocType.DO)
                            {
                                resp.Success = false;
                                resp.Message = $"Document type: {order.DocType} not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }


                            // Only orders that are active, not cancelled, not closed, in this
                            // warehouse and of the requested document type can be updated. Any
                            // other order reads as "not found".
                            a_order dOrder = await db.a_order.Where(x => x.RefNo == order.OrderNo && x.DocType == order.DocType.ToString() && x.IsCancelled == false && x.IsActive == true && x.WarehouseId == wareHouse.WarehouseId && x.IsClosed == false).FirstOrDefaultAsync();
                            if (dOrder == null)
                            {
                                resp.Success = false;
                                resp.Message = "Picking order: " + order.OrderNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }

                            // The order number is checked after the lookup, so an empty number
                            // normally fails the lookup first and returns "not found".
                            if (!String.IsNullOrEmpty(order.OrderNo))
                            {
                                // Only the OrderHeader update type changes anything. Any other
                                // UpdateType skips this block, writes nothing, and still reaches
                                // the success response below.
                                if (order.UpdateType == UpdateType.OrderHeader)
                                {

                                    // The header remark is replaced and the update audit fields
                                    // are stamped with the current user and time.
                                    dOrder.Remark = order.Remark;
                                    dOrder.UpdatedDate = DateTime.Now;
                                    dOrder.UpdatedBy = _userService.GetUserId();


                                    // Each header update adds one to SyncCount: a count of 1
                                    // becomes 2. IsSynced is set to true.
                                    dOrder.SyncCount = (dOrder.SyncCount + 1);
                                    dOrder.IsSynced = true;
                                    dOrder.SyncUpdatedDate = DateTime.Now;
                                    // SyncedDate keeps its first value once set and is only filled
                                    // when it is null; SyncUpdatedDate always moves to now.
                                    dOrder.SyncedDate = dOrder.SyncedDate == null ? DateTime.Now : dOrder.SyncedDate;
                                    db.Entry(dOrder).State = System.Data.Entity.EntityState.Modified;
                                    // Details are optional here. A null list makes this a
                                    // header-only update.
                                    if (order.OrderDetails != null)
                                    {
                                        // The item and UOM tables are loaded once for this request
                                        // and matched in memory.
                                        List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync();
                                        List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync();
                                        foreach (JsonIntegationDeliveryOrderDetails orderDetail in order.OrderDetails)
                                        {
                                            // The item must be active and have a UOM in this
                                            // company. An unknown SKU returns at once.
                                            a_item_master itemMaster = itemMasterList.Where(x => x.Code == orderDetail.ItemMasterCode && x.IsActive == true && x.a_item_uom.Any(u => u.CompanyId == compId)).FirstOrDefault();
                                            if (itemMaster == null)
                                            {

                                                resp.Success = false;
                                                resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                                // Returning here skips the final save, so the header
                                                // change and any line changes already made in this
                                                // request stay unsaved and are lost with the
                                                // context.
                                                return new JsonResult(resp);
                                            }
                                            // The UOM must belong to the resolved item and be
                                            // active; a miss returns without saving, like an
                                            // unknown item.
                                            a_item_uom uomMaster = uomMasterList.Where(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true).FirstOrDefault();
                                            if (uomMaster == null)
                                            {

                                                resp.Success = false;
                                                resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                                return new JsonResult(resp);
                                            }
                                            // The match on item and UOM does not look at IsActive,
                                            // so a line deactivated earlier can be matched and
                                            // updated.
                                            a_order_detail dOrderDetail = dOrder.a_order_detail.Where(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId).FirstOrDefault();
                                            if (dOrderDetail == null)
                                            {
                                                // A new line is numbered after the active lines:
                                                // with three active lines it gets LineNo 4.
                                                // ReservedQty is not set here, unlike on the create
                                                // paths.
                                                dOrderDetail = new a_order_detail()
                                                {
                                                    OrderId = dOrder.OrderId,
                                                    ItemMasterId = itemMaster.ItemMasterId,
                                                    ItemUomId = uomMaster.ItemUomId,
                                                    Qty = orderDetail.OrderQty,
                                                    LineNo = dOrder.a_order_detail.Where(x => x.IsActive == true).ToList().Count + 1,
                                                    IsActive = true,
                                                    CreatedDate = DateTime.Now,
                                                    CreatedBy = _userService.GetUserId(),
                                                    Remark = orderDetail.Remarks

                                                };
                                                // The new line is only added to the context; the
                                                // single save after the loop writes it.
                                                db.a_order_detail.Add(dOrderDetail);
                                            }
                                            else
                                            {
                                                // An existing line gets its UOM id, remark and
                                                // quantity replaced from the request.
                                                dOrderDetail.ItemUomId = uomMaster.ItemUomId;
                                                dOrderDetail.Remark = orderDetail.Remarks;

                                                dOrderDetail.Qty = orderDetail.OrderQty;
                                                // A cancelled request line deactivates the stored
                                                // line and stamps the deactivation audit fields. A
                                                // false flag leaves IsActive as it is, so it does
                                                // not turn an inactive line back on.
                                                if (orderDetail.IsCancelled)
                                                {
                                                    dOrderDetail.IsActive = false;
                                                    dOrderDetail.DeactivatedBy = _userService.GetUserId();
                                                    dOrderDetail.DeactivatedDate = DateTime.Now;
                                                }
                                                // The line is marked Modified and written by the
                                                // save after the loop.
                                                db.Entry(dOrderDetail).State = System.Data.Entity.EntityState.Modified;
                                            }


                                        }
                                    }
                                    // One save writes the header and every line change together,
                                    // and only when every line resolved.
                                    await db.SaveChangesAsync();
                                    Logger.Log(compId, "Picking", "Order Updated [Order No: " + dOrder.RefNo + "]");
                                }

                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order number not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                            // This success response is also returned when the update type was not
                            // OrderHeader and nothing changed.
                            resp.Success = true;
                            resp.Message = " Order created";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }

                        }
                        else
                        {
                            // A null body returns this failure with nothing read or written.
                            resp.Success = false;
                            resp.Message = "Order information not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    // A failed access check returns here before any lookup.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception returns its message; because the save happens only once at the end,
                // an exception before that save leaves nothing written.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }

            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Sets posting state on an issued delivery order. It finds the delivery order by its
        /// delivery reference within the warehouse and applies the request's IsPosted value, but
        /// only when the request's update type is Posting.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
        Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderPosting")]
        [HttpPost]
        public async Task<JsonResult> UpdateDeliveryOrderPosting(JsonIntegrationDeliveryOrder order)
        {
            // The response and logger here serve every return path of the posting call.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderDoc"
            };
            try
            {
                // Posting uses the same Create-on-DeliveryOrder permission as the other write
                // endpoints.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    
                    {
                        if (order != null)
                        {
                            // The warehouse must belong to the caller's company. This check scopes
                            // the delivery order lookup through the order's WarehouseId.
                            a_warehouse wareHouse = StandardHelper.GetWarehouse(order.WarehouseCode);
                            if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.WarehouseCode + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                            int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                            // The document type is checked for PO or DO, but the delivery order
                            // lookup below does not filter on it.
                            if (order.DocType != DeliveryDocType.PO && order.DocType != DeliveryDocType.DO)
                            {
                                resp.Success = false;
                                resp.Message = $"Document type: {order.DocType} not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }


                            // Only a delivery order that is active, not cancelled, not closed,
                            // already issued and not yet posted can be posted. It is matched by
                            // DeliveryRefNo, and its warehouse comes from its parent order.
                            a_delivery_order dOrder = await db.a_delivery_order.Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId && x.DeliveryRefNo == order.OrderNo && x.IsCancelled == false && x.IsActive == true && x.IsClosed == false && x.IsIssued == true && x.IsPosted == false).FirstOrDefaultAsync();
                            if (dOrder == null)
                            {
                                resp.Success = false;
                                resp.Message = "Picking order: " + order.OrderNo + " not found or unable to post";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }

                            // The order number is checked after the lookup, so an empty number
                            // normally fails the lookup first.
                            if (!String.IsNullOrEmpty(order.OrderNo))
                            {
                                // Any update type other than Posting returns "invalid posting
                                // request" and writes nothing.
                                if (order.UpdateType == UpdateType.Posting)
                                {

                                    // IsPosted is copied from the request. A request with IsPosted
                                    // false still stamps the posting fields and raises the count,
                                    // and the record stays open to a later posting call.
                                    dOrder.IsPosted = order.IsPosted;
                                    dOrder.PostedDate = DateTime.Now;
                                    dOrder.PostedBy = _userService.GetUserId();
                                    // PostedCount goes up by one on every accepted call: 0 becomes
                                    // 1.
                                    dOrder.PostedCount = (dOrder.PostedCount + 1);
                                    


                                    
                                    db.Entry(dOrder).State = System.Data.Entity.EntityState.Modified;
                                    // Saved at once, and a log entry is written for the delivery
                                    // reference.
                                    await db.SaveChangesAsync();
                                    Logger.Log(compId, "Picking", "Delivery Order Posteed [Order No: " + dOrder.DeliveryRefNo + "]");
                                    
                                }
                                else
                                {
                                    // The lookup has already found the record, but it is not
                                    // changed on this path.
                                    resp.Success = false;
                                    resp.Message = "Delivery order: " + order.OrderNo + " invalid posting request";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }

                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Delivery Order number not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                                return new JsonResult(resp);
                            }
                            // The success message is set after a Posting-type update has been
                            // saved.
                            resp.Success = true;
                            resp.Message = "Delivery Order created";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }

                        }
                        else
                        {
                            // A null body returns this failure with nothing read or written.
                            resp.Success = false;
                            resp.Message = "Delivery Order information not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    // A failed access check returns here before any lookup.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception returns its message; the single save above is the only write in
                // this method.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }

            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the delivery orders in one warehouse that are issued, not cancelled and not yet
        /// posted, with their lines. It reads only and saves nothing. Each order is turned into a
        /// JsonItemOrder and each line into a JsonItemOrderDetails, including a semicolon-separated
        /// list of its picked serials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
        Summary = "API to login and retrieve token")]
        [Route("GetAllDeliveryOrdersIntg")]
        [HttpGet]
        public async Task<JsonResult> GetAllDeliveryOrders(string warehouseCode)
        {
            // This endpoint returns JsonItemOrdersResponse, which carries an Orders list in
            // addition to Success and Message.
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDeliveryOrdersByLoc"
            };

            try
            {
                // A null warehouse code returns the "Not authenticated!" message of the else
                // branch below, not a missing-warehouse message.
                if (warehouseCode != null)
                {
                    // Read access is checked with the MobileView action on the StockMovement
                    // controller type, not with the DeliveryOrder permission the write endpoints
                    // use.
                    if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MobileView.ToString(), ControllerType.StockMovement.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                    {
                        // The warehouse must exist and belong to the caller's company; otherwise
                        // "not found" is returned without the debug log.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(warehouseCode);
                        if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + warehouseCode + " not found";
                            return new JsonResult(resp);
                        }
                        List<a_delivery_order> orderdetails = null;
                        // The filter uses the parent order's warehouse together with the
                        // cancelled, issued and posted flags. Unlike the posting lookup, it does
                        // not filter on IsActive or IsClosed.
                        var orderlist = await db.a_delivery_order
                                              .Where(x => x.a_order.WarehouseId == wareHouse.WarehouseId
                                                          && x.IsCancelled == false
                                                          && x.IsIssued == true
                                                          && x.IsPosted == false
                                                          )
                                              .ToListAsync();
                        orderdetails = orderlist;

                        // The list from the query is assigned to orderdetails, so this branch
                        // builds the response, and an empty result gives Success true with an
                        // empty Orders list.
                        if (orderdetails != null)
                        {
                            List<JsonItemOrder> jsonOrderDetails = new List<JsonItemOrder>();
                            foreach (a_delivery_order order in orderdetails)
                            {
                               

                                // DeliveryDate uses IssuedDate when set and the current time
                                // otherwise. SupplierCode takes the parent order's customer code,
                                // or "" when the order has no customer.
                                JsonItemOrder jsonOrder = new JsonItemOrder()
                                {
                                    
                                    DOrderNo = order.DeliveryRefNo,
                                    OrderNo = order.a_order.RefNo,
                                    CreatedDate = order.CreatedDate,
                                    DeliveryDate = order.IssuedDate.HasValue ? order.IssuedDate.Value : DateTime.Now,
                                    WarehouseCode = wareHouse.Code,
                                    SupplierCode = order.a_order.a_customer != null ? order.a_order.a_customer.Code : ""

                                };
                                List<JsonItemOrderDetails> jsonItemOrderDetails = new List<JsonItemOrderDetails>();


                                // Lines are read from the delivery order's own detail rows, not
                                // from the parent order's lines.
                                foreach (a_delivery_order_detail orderDetail in order.a_delivery_order_detail.ToList())
                                {
                                    string uomCode = "";
                                    // The UOM code shown is the first entry of the item master's
                                    // UOM collection, not a UOM stored on the delivery line.
                                    if (orderDetail.a_item_master.a_item_uom != null)
                                    {
                                        uomCode = orderDetail.a_item_master.a_item_uom.FirstOrDefault().Code;
                                    }

                                    // Only serial entries with a positive PickingSerialId are
                                    // included. Each adds its supplier serial followed by "; ", so
                                    // serials A and B give "A; B; " with the trailing separator
                                    // left on.
                                    string serials = "";
                                    foreach (a_delivery_order_serial orderSerial in orderDetail.a_delivery_order_serial)
                                    {
                                        if (orderSerial.PickingSerialId.HasValue && orderSerial.PickingSerialId > 0)
                                        {
                                            serials = serials + orderSerial.a_picking_serial.a_item_serial.SupplierSerial + "; ";
                                        }
                                    }

                                    // Quantities are copied into the JSON fields exactly as mapped
                                    // here, the serial list is placed in Remark, and LineNo is
                                    // always 0.
                                    JsonItemOrderDetails jsonItemOrderDetail = new JsonItemOrderDetails()
                                    {
                                        OrderNo = order.a_order.RefNo,
                                        OrderQty = orderDetail.Qty,
                                        GeneratedQty = orderDetail.ReturnQty,
                                        ReceivedQty = orderDetail.ReceivedQty,
                                        DiscrepancyQty = orderDetail.LoanQty,
                                        ItemMasterCode = orderDetail.a_item_master.Code,
                                        Description = orderDetail.a_item_master.Description,
                                        ItemUomCode = uomCode,
                                        Remark = serials,
                                        LineNo = 0
                                    };
                                    jsonItemOrderDetails.Add(jsonItemOrderDetail);

                                }

                                jsonOrder.OrderDetails = jsonItemOrderDetails;
                                jsonOrderDetails.Add(jsonOrder);

                            }
                            // Success is set with the full list of mapped orders; Message is left
                            // unset on this path.
                            resp.Success = true;
                            resp.Orders = jsonOrderDetails;
                        }
                        else
                        {
                            // Only reached if orderdetails is null, which the assignment above
                            // does not produce.
                            resp.Success = false;
                            resp.Message = "No orders found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                    else
                    {
                        // A failed access check returns here before the warehouse lookup.
                        resp.Success = false;
                        resp.Message = "Not authenticated!";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    // Reached when warehouseCode is null.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception while mapping any order or line discards the whole list and returns
                // only the exception message.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                }

            }

            return new JsonResult(resp);
        }
    }
}
