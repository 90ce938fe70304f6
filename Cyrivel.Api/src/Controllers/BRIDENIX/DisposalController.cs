/*
 * Serves disposal orders for the BRIDENIX route group. Four read actions list or fetch orders by
 * reference number, either across all warehouses or for one warehouse. One read action returns an
 * order's serials and another lists the active disposal reasons. Two write actions create an order
 * from serials or add images to serials already on an order. Every action first asks
 * AclHelper.hasApiAccess about the caller's name, company, action type, controller and client IP,
 * and opens its own CyrivelDataEntities context. Creation checks every requested serial before
 * writing, then saves step by step and may send a notification email.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Core.Helpers;
using System.Data.Entity;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.BRIDENIX
{
    /// <summary>
    /// The [controller] token resolves to Disposal, so every action sits under
    /// api/v1/bridenix/disposal. IgnoreApi keeps the controller out of generated API documentation.
    /// </summary>
    [Route("api/v1/bridenix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DisposalController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's user name, user id and company id. It also supplies the company
        /// record whose EnableDebugMode gates extra logging.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// The user service comes from dependency injection and is the only state the controller
        /// holds across its actions.
        /// </summary>
        public DisposalController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Lists every active, approved, uncancelled and unrejected order, whatever its warehouse.
        /// Each order is reduced to its reference number, creation date and remark.
        /// </summary>
        [Authorize]
        [Route("GetAllDisposalOrder")]
        [HttpGet]
        public async Task<JsonResult> GeAllDisposalOrder()
        {
            // The response object is filled in place by whichever branch runs, and it is returned
            // once at the end.
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GeAllDisposalOrder)
            };
            // Access is checked at Get level for the disposal controller. A refusal skips the
            // database entirely and answers with Success false and Not authenticated!.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The status filter is applied in the query. Rows from all warehouses are read
                    // in one call.
                    List<a_disposal> disposals = await db.a_disposal.Where(x => x.IsActive && !x.IsCancelled && x.IsApproved && !x.IsRejected).ToListAsync();
                    // When no rows match, the query yields an empty list, and the response reports
                    // success with an empty Orders list.
                    if (disposals != null)
                    {
                        List<JsonItemOrder> disposal_list = new List<JsonItemOrder>();
                        foreach(var disposal in disposals)
                        {
                            // Only these three fields are exposed. Warehouse and status flags are
                            // not sent.
                            JsonItemOrder item = new JsonItemOrder
                            {
                                OrderNo = disposal.RefNo,
                                CreatedDate = disposal.CreatedDate,
                                Remark = disposal.Remark
                            };
                            disposal_list.Add(item);
                        }
                        resp.Orders = disposal_list;
                        resp.Success = true;
                    }
                    else 
                    {
                        resp.Success = false;
                        resp.Message = "No disposal order found";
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
        /// Lists the orders for one warehouse code. Unlike GetAllDisposalOrder, this filter
        /// requires IsApproved to be false, so it returns orders still awaiting approval.
        /// </summary>
        [Authorize]
        [Route("GetAllDisposalOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllDisposalOrdersByLoc(string warehouseCode)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllDisposalOrdersByLoc)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The code is resolved to a warehouse before any order query. An unknown code
                    // returns early with the code echoed in the message.
                    var wareHouse = StandardHelper.GetWarehouse(warehouseCode);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + warehouseCode + " not found";
                        return new JsonResult(resp);
                    }
                    // The warehouse id replaces the cross-warehouse scope, and the same active,
                    // uncancelled and unrejected flags apply.
                    List<a_disposal> disposals = await db.a_disposal.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsCancelled && !x.IsApproved && !x.IsRejected).ToListAsync();
                    // No matching rows gives Success true with an empty Orders list.
                    if (disposals != null)
                    {
                        List<JsonItemOrder> disposal_list = new List<JsonItemOrder>();
                        foreach (var disposal in disposals)
                        {
                            JsonItemOrder item = new JsonItemOrder
                            {
                                OrderNo = disposal.RefNo,
                                CreatedDate = disposal.CreatedDate,
                                Remark = disposal.Remark
                            };
                            disposal_list.Add(item);
                        }
                        resp.Orders = disposal_list;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No disposal order found";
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
        /// Fetches one approved, active, uncancelled and unrejected order by reference number. If
        /// several rows share that number, the first row the query yields is used.
        /// </summary>
        [Authorize]
        [Route("GetDisposalOrder")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrder(string orderNo)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetDisposalOrder)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var disposal = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsCancelled && x.IsApproved && !x.IsRejected);
                    if (disposal != null)
                    {
                        JsonItemOrder item = new JsonItemOrder
                        {
                            OrderNo = disposal.RefNo,
                            CreatedDate = disposal.CreatedDate,
                            Remark = disposal.Remark
                        };
                        // A single match goes into Order, not Orders.
                        resp.Order = item;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No disposal order found";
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
        /// Same as GetDisposalOrder, but the order must also belong to the warehouse named by
        /// warehouseCode.
        /// </summary>
        [Authorize]
        [Route("GetDisposalOrderByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrderByLoc(string orderNo, string warehouseCode)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetDisposalOrderByLoc)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(warehouseCode);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + warehouseCode + " not found";
                        return new JsonResult(resp);
                    }

                    // Both the warehouse and the reference number must match. An order that exists
                    // under another warehouse therefore reports No disposal order found.
                    var disposal = await db.a_disposal.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId && x.RefNo == orderNo && x.IsActive && !x.IsCancelled && x.IsApproved && !x.IsRejected);
                    if (disposal != null)
                    {
                        JsonItemOrder item = new JsonItemOrder
                        {
                            OrderNo = disposal.RefNo,
                            CreatedDate = disposal.CreatedDate,
                            Remark = disposal.Remark
                        };
                        resp.Order = item;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No disposal order found";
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
        /// Returns the serials linked to one order that is still unapproved. New orders are left in
        /// that state by CreateDisposalOrder.
        /// </summary>
        [Authorize]
        [Route("GetDisposalOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrderSerials(string orderNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetDisposalOrderSerials)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Unlike GetDisposalOrder, this lookup requires IsApproved to be false. An
                    // approved order is therefore reported as not found here.
                    var disposal = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsCancelled && !x.IsApproved && !x.IsRejected);
                    if (disposal != null)
                    {
                        // Inactive serial links are dropped. An order with no active links yields
                        // Success true and an empty SerialNos list.
                        List< a_disposal_serial > disposalList = disposal.a_disposal_serial.Where(x => x.IsActive).ToList();
                        if (disposalList != null)
                        {
                            List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                            foreach(var list in disposalList)
                            {
                                // Each link is followed to its item serial, and from there to the
                                // item master and unit-of-measure codes.
                                JsonItemSerial jsonSerial = new JsonItemSerial
                                {
                                    SerialNo = list.a_item_serial.Serial,
                                    EpcNo = list.a_item_serial.EncodedEPC,
                                    Qty = list.a_item_serial.Qty,
                                    ItemMasterCode = list.a_item_serial.a_item_master.Code,
                                    ItemUomCode = list.a_item_serial.a_item_uom.Code
                                };
                                serialList.Add(jsonSerial);
                            }
                            resp.SerialNos = serialList;
                            resp.Success = true;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No disposal order found";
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
        /// Lists all active disposal reasons with their id, code and description. The Code value is
        /// what CreateDisposalOrder matches against the request's Reason field.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposalReasons")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalReasons()
        {
            JsonReasonListResp resp = new JsonReasonListResp();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetDisposalReasons)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Get.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // An empty reason table gives Success true with an empty list.
                    var disposalReasons = await db.a_dispose_reason.Where(x => x.IsActive).ToListAsync();
                    if (disposalReasons != null)
                    {
                        List<JsonReason> reasons = new List<JsonReason>();
                        foreach(var reason in disposalReasons)
                        {
                            JsonReason jsonReason = new JsonReason
                            {
                                ReasonId = reason.DisposeReasonId,
                                Code = reason.Code,
                                Description = reason.Description
                            };
                            reasons.Add(jsonReason);
                        }
                        resp.Success = true;
                        resp.ReasonLists = reasons;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Disposal reasons not found";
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
        /// Creates one unapproved order for a warehouse from a list of serial numbers or EPCs, all
        /// under one reason code, and needs Create-level access. A failure response returns at the
        /// first problem, but steps already saved stay saved.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateDisposalOrder")]
        [HttpPost]
        public async Task<JsonResult> CreateDisposalOrder(JsonItemSerialList disposalList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(CreateDisposalOrder)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = disposalList.ItemSerialList;
                    // All item serial rows are loaded into memory once. Both matching passes below
                    // search this list rather than the database.
                    var serials = await db.a_item_serial.ToListAsync();
                    // The warehouse is looked up from the object in the request. Its Code appears
                    // in the not-found message.
                    var wareHouse = StandardHelper.GetWarehouse(disposalList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + disposalList.Warehouse.Code + " not found";

                        // The failure is written to the log only when the caller's company has
                        // debug mode on.
                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]", null);
                        }
                        return new JsonResult(resp);
                    }

                    // The company id used for parameters, logs and email comes from the
                    // warehouse's entity group, not from the caller's company.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // This timestamp id, down to milliseconds, is shared by every inventory
                    // transaction this request records.
                    var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // A null list reports No items found. An empty list passes this check: the
                    // loops do nothing, no order is saved, and the response still reports success.
                    if (serialList != null)
                    {
                        // An optional company-level reference prefix. When it is null, the literal
                        // DISP is used below.
                        var prefix = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DocumentRefNoDisposalPrefix);
                        // The order is built in memory but not added to the context until the
                        // first serial passes, and RefNo stays empty until then. It starts
                        // unapproved, which is the state the ByLoc list and the serials lookup
                        // filter for.
                        var order = new a_disposal
                        {
                            WarehouseId = wareHouse.WarehouseId,
                            RefNo = "",
                            Remark = disposalList.Remark,
                            IsActive = true,
                            IsCancelled = false,
                            IsApproved = false,
                            IsRejected = false,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                            UpdatedBy = _userService.GetUserId(),
                            UpdatedDate = DateTime.Now,
                        };

                        // The reason is matched by active code. An unknown code ends the request
                        // before anything is saved.
                        var reason = await db.a_dispose_reason.FirstOrDefaultAsync(x => x.Code == disposalList.Reason && x.IsActive);
                        if (reason != null)
                        {
                            // First pass: every requested serial must match before anything is
                            // written, so one unknown serial rejects the whole batch. A match must
                            // sit in a bin of a zone in this warehouse and match by serial number,
                            // or by encoded EPC when one is given. It must also be active and
                            // received, and not disposed, missing, or in transfer or disposal
                            // transit.
                            foreach (var serial in serialList)
                            {
                                if (!serials.Any(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsDisposed && !x.IsTransferTransit && !x.IsDisposalTransit && !x.IsMissing))
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }

                            foreach (var serial in serialList)
                            {
                                // The second pass uses the same conditions. When several rows
                                // match, LastOrDefault takes the last one in loaded order.
                                var sn = serials.LastOrDefault(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsDisposed && !x.IsTransferTransit && !x.IsDisposalTransit && !x.IsMissing);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode == true)
                                    {
                                        Logger.Log(compId, "Disposal", "Serial Processing [Serial: " + sn.Serial + "]", null);
                                    }
                                    // The reference number is made only once, on the first serial.
                                    // The order is then saved so that its generated DisposalId
                                    // exists for the serial links.
                                    if (String.IsNullOrEmpty(order.RefNo))
                                    {
                                        var datetime = DateTime.Now.ToString("yyyyMM");
                                        // Counts the existing orders whose RefNo contains the
                                        // current yyyyMM text, across all prefixes and warehouses.
                                        var count = db.a_disposal.Where(x => x.RefNo.Contains(datetime)).Count();
                                        if (count == 0)
                                        {
                                            count = 1;
                                        }
                                        else
                                        {
                                            count += 1;
                                        }
                                        // Zero matches give 1 and three matches give 4. PadLeft
                                        // turns 4 into 0004, so a null prefix yields DISP, then
                                        // the six-digit year and month, then 0004.
                                        order.RefNo = prefix != null ? prefix + datetime + count.ToString().PadLeft(4, '0') : "DISP" + datetime + count.ToString().PadLeft(4, '0');
                                        db.a_disposal.Add(order);
                                        await db.SaveChangesAsync();
                                    }

                                    // Each serial gets its own link row carrying the request's
                                    // reason and remark. The row is saved at once so that its id
                                    // can key the images.
                                    var disposalSerial = new a_disposal_serial
                                    {
                                        DisposalId = order.DisposalId,
                                        DisposeReasonId = reason.DisposeReasonId,
                                        ItemSerialId = sn.ItemSerialId,
                                        Remark = disposalList.Remark,
                                        IsActive = true,
                                        IsCompleted = false,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now
                                    };
                                    db.a_disposal_serial.Add(disposalSerial);
                                    await db.SaveChangesAsync();

                                    // Each base64 image string is decoded and saved as its own
                                    // row. Convert.FromBase64String throws on malformed text, and
                                    // nothing here catches it, so rows saved earlier in this
                                    // request remain.
                                    if (serial.Images != null && serial.Images.Count > 0)
                                    {
                                        foreach (var img in serial.Images)
                                        {
                                            var image = new a_disposal_serial_image
                                            {
                                                DisposalSerialId = disposalSerial.DisposalSerialId,
                                                IsActive = true,
                                                CreatedBy = _userService.GetUserId(),
                                                CreatedDate = DateTime.Now,
                                                Image = Convert.FromBase64String(img),
                                            };
                                            db.a_disposal_serial_image.Add(image);
                                            await db.SaveChangesAsync();
                                        }
                                    }

                                    //Edit Serial Transit Status
                                    sn.IsDisposalTransit = true;
                                    // Setting disposal transit takes the serial out of both pass
                                    // filters. It cannot join another disposal order while the
                                    // flag stays set.
                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // Records the movement under the shared transaction id. A
                                    // pallet passes its package count and any other serial passes
                                    // 0, so a pallet serial must have Packages set.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Dispose Transit", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType._Dispose, disposalSerial.DisposalSerialId);

                                    Logger.Log(compId, "Disposal", "Serial Dispose [Serial: " + sn.Serial + "; Disposal Order: " + order.RefNo + "]", null);
                                }
                                else
                                {
                                    // A serial listed twice in one request passes the first pass
                                    // both times. After its first occurrence sets
                                    // IsDisposalTransit on the in-memory row, the second
                                    // occurrence fails here, with the earlier rows already saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }

                            //Notification & Email
                            var need_to_email = db.a_notification.FirstOrDefault(s => s.Name == "Disposal" && s.CompanyId == compId);
                            // Email goes out only if the company has a notification named
                            // Disposal.
                            if (need_to_email != null)
                            {
                                var obj = new ModelEmailTask();
                                obj.Subject = "Disposal Created [Doc No:" + order.RefNo + "]";
                                obj.Operation = LifeCycleName.Disposal.ToString();

                                var list = db.a_user_notification.Where(s => s.NotificationId == need_to_email.NotificationId).ToList();

                                foreach (var item in list)
                                {
                                    // Only users subscribed to that notification who are also
                                    // mapped to this warehouse are added as recipients. Others are
                                    // skipped.
                                    var checker = item.a_user.a_user_warehouse_map1.FirstOrDefault(s => s.WarehouseId == wareHouse.WarehouseId);
                                    if (checker != null)
                                    {
                                        obj.ReceiverList.Add(item.a_user.Email);
                                    }
                                }

                                // The body is HTML and includes the generated reference number.
                                obj.Body = "Hi All,<br /><br />" +
                                           "Disposal [Doc No: " + order.RefNo + " ] has been created.<br /><br />" +
                                           "Regards,<br />" +
                                           "Cyrivel IMS";

                                // The order, links, images and transit flags are already saved
                                // when this runs.
                                await EmailHelper.SendEmail(obj, wareHouse.a_entity.a_entity_group.CompanyId);
                            }

                            Logger.Log(compId, "Disposal", "Disposal Order Created [Order No: " + order.RefNo + "]", null);

                            // Success is reported only after every serial has been processed and
                            // the email step has finished.
                            resp.Success = true;
                            resp.Message = "Disposal submitted successfully";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Reason: " + disposalList.Reason + " not found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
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
        /// Adds images to serials already linked to an existing order in the warehouse, and sets
        /// their disposal transit flag. Needs Update-level access. The order must be active and not
        /// cancelled, but its approval state is not checked.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDisposalOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdateDisposalOrder(JsonItemSerialList disposalList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            LogHelper Logger = new LogHelper
            {
                Controller = ControllerType.Disposal.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdateDisposalOrder)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Disposal.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = disposalList.ItemSerialList;
                    var serials = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(disposalList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + disposalList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // If no such order exists, this method returns the response without
                        // setting Success or Message.
                        var order = await db.a_disposal.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId && x.RefNo == disposalList.OrderNo && x.IsActive && !x.IsCancelled);
                        if (order != null)
                        {
                            foreach (var serial in serialList)
                            {
                                // Matching here differs from creation. It also excludes picked
                                // serials, it does not exclude serials already in disposal
                                // transit, and it takes the first match.
                                var sn = serials.FirstOrDefault(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsDisposed && !x.IsTransferTransit && !x.IsMissing);
                                if (sn != null)
                                {
                                    // A serial without an active link on this order is skipped
                                    // silently. Nothing new is linked to the order.
                                    var disposalSerial = order.a_disposal_serial.FirstOrDefault(x => x.ItemSerialId == sn.ItemSerialId && x.IsActive);
                                    if (disposalSerial != null)
                                    {
                                        if (serial.Images != null && serial.Images.Count > 0)
                                        {
                                            foreach (var img in serial.Images)
                                            {
                                                var image = new a_disposal_serial_image
                                                {
                                                    DisposalSerialId = disposalSerial.DisposalSerialId,
                                                    IsActive = true,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now,
                                                    Image = Convert.FromBase64String(img),
                                                };
                                                db.a_disposal_serial_image.Add(image);
                                                await db.SaveChangesAsync();
                                            }
                                        }

                                        //Edit Serial Transit Status
                                        sn.IsDisposalTransit = true;
                                        // The flag is saved per serial, so serials handled before
                                        // a later not-found serial keep their change.
                                        db.Entry(sn).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        // Unlike creation, no inventory transaction is recorded
                                        // here.
                                        Logger.Log(compId, "Disposal", "Serial Dispose Transit [Serial: " + sn.Serial + "]", null);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }

                            // Success is reported once every serial in the list has been found,
                            // whether or not any of them was linked to the order.
                            resp.Success = true;
                            resp.Message = "Disposal submitted successfully";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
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
    }
}
