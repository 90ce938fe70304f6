/*
 * Serves the version 1 disposal endpoints. The read actions list or fetch disposal orders, the
 * serials on an order and the active disposal reasons. The two POST actions create an order from
 * scanned serials, or add images to serials already on an order and flag them. Every action builds
 * a LogHelper context and runs AclHelper.hasApiAccess with the caller's username, company, action
 * type, the Disposal controller type and client IP before it opens its own CyrivelDataEntities
 * context. Results are mapped to Json* transfer objects and returned in a JsonResult, with Success
 * and Message telling the caller the outcome.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Routes resolve under api/v1/Disposal plus each action's own Route segment. IgnoreApi keeps
    /// these actions out of the API explorer that Swagger reads.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class DisposalController : ControllerBase
    {
        /// <summary>
        /// Per-request user accessor; every action reads the caller's username, company id, company
        /// settings or user id from it.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service from dependency injection. The controller holds no other
        /// state, so each action works only with the database context it opens itself.
        /// </summary>
        public DisposalController(IUserService userService)
        {
            _userService = userService;
        }

        [Authorize]
        [Route("GetAllDisposalOrder")]
        [HttpGet]
        public async Task<JsonResult> GeAllDisposalOrder()
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GeAllDisposalOrder"
            };

            // Access check for an Enquiry on Disposal, keyed by user, company and client IP. When
            // it fails, the action skips the database entirely and answers Success false with "Not
            // authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Enquiry.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The context is opened and disposed inside each action, so no tracked entities
                // are carried from one request to the next.
                using (var db = new CyrivelDataEntities())
                {

                    // The filter runs in the database. ToListAsync returns a list, so no matching
                    // rows gives Success true with an empty Orders list.
                    var orders = await db.a_disposal.Where(x => x.IsActive
                                                                      && !x.IsCancelled
                                                                      && x.IsApproved
                                                                      && !x.IsRejected).ToListAsync();

                    if (orders != null)
                    {
                        List<JsonItemOrder> orderList = new List<JsonItemOrder>();
                        foreach (a_disposal order in orders)
                        {
                            JsonItemOrder jsonItemOrder = new JsonItemOrder
                            {
                                OrderNo = order.RefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark,
                            };
                            orderList.Add(jsonItemOrder);
                        }
                        resp.Orders = orderList;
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

        [Authorize]
        [Route("GetAllDisposalOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllDisposalOrdersByLoc(string warehouseCode)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            // LogHelper carries controller, action, client IP and username; each Log call below
            // adds company id, a category and the message text.
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllDisposalOrdersByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Enquiry.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {

                    // Resolves the warehouse from its code before any order query. An unknown code
                    // ends the call early with Success false and the code echoed in Message.
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(warehouseCode);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + warehouseCode + " not found";

                        // The miss is written to the log only when the caller's company has debug
                        // mode turned on.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]", null);
                        }
                        return new JsonResult(resp);
                    }

                    // WarehouseId comes from the resolved warehouse record, so orders are matched
                    // by key rather than by the code the caller sent.
                    var orders = await db.a_disposal.Where(x => x.WarehouseId == wareHouse.WarehouseId 
                                                                && x.IsActive
                                                                && !x.IsCancelled 
                                                                && !x.IsApproved
                                                                && !x.IsRejected).ToListAsync();

                    if (orders != null)
                    {
                        List<JsonItemOrder> orderList = new List<JsonItemOrder>();
                        foreach (a_disposal order in orders)
                        {
                            JsonItemOrder jsonItemOrder = new JsonItemOrder
                            {
                                OrderNo = order.RefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark,
                            };
                            orderList.Add(jsonItemOrder);
                        }
                        resp.Orders = orderList;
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

        [Authorize]
        [Route("GetDisposalOrder")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrder(string orderNo)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalOrder"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Enquiry.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {

                    // If several qualifying orders share a RefNo, only the first one the database
                    // returns is used.
                    var order = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == orderNo 
                                                                             && x.IsActive 
                                                                             && !x.IsCancelled
                                                                             && x.IsApproved
                                                                             && !x.IsRejected);

                    if (order != null)
                    {
                        JsonItemOrder jsonItemOrder = new JsonItemOrder
                        {
                            OrderNo = order.RefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                        };
                        resp.Order = jsonItemOrder;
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

        [Authorize]
        [Route("GetDisposalOrderByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrderByLoc(string orderNo, string warehouseCode)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalOrderByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Enquiry.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(warehouseCode);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + warehouseCode + " not found";
                        return new JsonResult(resp);
                    }

                    var order = await db.a_disposal.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId 
                                                                             && x.RefNo == orderNo 
                                                                             && x.IsActive 
                                                                             && !x.IsCancelled
                                                                             && x.IsApproved
                                                                             && !x.IsRejected);


                    if (order != null)
                    {
                        JsonItemOrder jsonItemOrder = new JsonItemOrder
                        {
                            OrderNo = order.RefNo,
                            CreatedDate = order.CreatedDate,
                            Remark = order.Remark,
                        };
                        resp.Order = jsonItemOrder;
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

        [Authorize]
        [Route("GetDisposalOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrderSerials(string orderNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalOrderSerials"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Enquiry.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {

                    var order = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == orderNo 
                                                                             && x.IsActive 
                                                                             && !x.IsCancelled
                                                                             && !x.IsApproved
                                                                             && !x.IsRejected);

                    if (order != null)
                    {
                        // Serial rows are read through the order's navigation property and
                        // filtered to active ones in memory. An order with none gives Success true
                        // and an empty SerialNos list.
                        var serials = order.a_disposal_serial.Where(x => x.IsActive).ToList();
                        if (serials != null)
                        {
                            List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                            foreach (a_disposal_serial serial in serials)
                            {
                                // Each disposal row points to an item serial, and the item master
                                // and UOM codes are read through further navigation from it. The
                                // quantity reported is the serial's Qty, not the DisposeQty stored
                                // on the disposal row.
                                JsonItemSerial jsonItemSerial = new JsonItemSerial
                                {
                                    SerialNo = serial.a_item_serial.Serial,
                                    EpcNo = serial.a_item_serial.EncodedEPC,
                                    Qty = serial.a_item_serial.Qty,
                                    ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                    ItemUomCode = serial.a_item_serial.a_item_uom.Code,
                                };
                                serialList.Add(jsonItemSerial);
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

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDisposalReasons")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalReasons()
        {
            JsonReasonListResp resp = new JsonReasonListResp();
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetDisposalReasons"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Enquiry.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // No company filter is applied; every active reason row is returned.
                    var reasons = await db.a_dispose_reason.Where(x => x.IsActive).ToListAsync();
                    if (reasons != null)
                    {
                        List<JsonReason> reasonList = new List<JsonReason>();
                        foreach (a_dispose_reason reason in reasons)
                        {
                            JsonReason jsonReason = new JsonReason
                            {
                                ReasonId = reason.DisposeReasonId,
                                Code = reason.Code,
                                Description = reason.Description,
                            };
                            reasonList.Add(jsonReason);
                        }
                        resp.Success = true;
                        resp.ReasonLists = reasonList;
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

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateDisposalOrder")]
        [HttpPost]
        public async Task<JsonResult> CreateDisposalOrder(JsonItemSerialList disposalList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateDisposalOrder"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Create.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // ItemSerialList may be null. That case is reported as "No items found", but
                    // only after the warehouse check has passed.
                    var serialList = disposalList.ItemSerialList;
                    // Loads the whole a_item_serial table. All serial matching below runs on this
                    // in-memory list, including the navigation through bin and zone to the
                    // warehouse.
                    var serials = await db.a_item_serial.ToListAsync();

                    // With debug mode on, the full incoming payload is logged as JSON before any
                    // validation.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId() , "Disposal", "Incoming Disposal: " + JsonConvert.SerializeObject(disposalList), null);
                    }

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(disposalList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        // The message reads the Code of the Warehouse object sent in the request.
                        resp.Message = "Warehouse: " + disposalList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // The company id comes from the warehouse's entity group, not from the caller.
                    // It keys the prefix lookup, the notification lookup and the log entries.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // A single timestamp string, down to the millisecond, is shared by every
                    // inventory transaction this request records.
                    var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    if (serialList != null)
                    {
                        // Reads Disposal_Doc_Prefix for the company. When it is null, the
                        // reference number falls back to the DISP prefix.
                        var prefix = StandardHelper.GetSystemParameter<string>(compId,
                                                                               SystemParameter.Disposal_Doc_Prefix, 
                                                                               null, 
                                                                               null, 
                                                                               null,
                                                                               null);
                        // Built in memory with an empty RefNo and all status flags clear. It is
                        // added and saved only when the first serial is processed, so a request
                        // that fails before then leaves no order row.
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

                        // The reason is matched by Code among active reasons, and that one reason
                        // id is applied to every serial in the request.
                        var reason = await db.a_dispose_reason.FirstOrDefaultAsync(x => x.Code == disposalList.Reason && x.IsActive);    

                        if (reason != null)
                        {
                            foreach (JsonItemSerial serial in serialList)
                            {
                                // First pass: every requested serial must match a serial in this
                                // warehouse, by Serial or by EncodedEPC when an EPC is sent. The
                                // match must be active and received, and not picked, disposed, in
                                // transfer or disposal transit, or missing. A single miss returns
                                // before any write.
                                if (!serials.Any(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsDisposed && !x.IsTransferTransit && !x.IsDisposalTransit && !x.IsMissing))
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }

                            foreach (JsonItemSerial serial in serialList)
                            {
                                // The second pass repeats the same conditions and takes the last
                                // match in list order. A serial sent twice passes the first pass,
                                // but its second occurrence finds nothing because the first was
                                // already flagged as in disposal transit. The call then returns
                                // not found after the earlier rows are saved.
                                var sn = serials.LastOrDefault(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                                                    && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                                    && x.IsActive
                                                                    && x.IsReceived
                                                                    && !x.IsPicked
                                                                    && !x.IsDisposed
                                                                    && !x.IsTransferTransit
                                                                    && !x.IsDisposalTransit
                                                                    && !x.IsMissing);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, 
                                                   "Disposal", 
                                                   "Serial Processing [Serial: " + sn.Serial + "]", 
                                                   null);
                                    }
                                    // The reference number is assigned only once, on the first
                                    // serial processed.
                                    if(String.IsNullOrEmpty(order.RefNo))
                                    {
                                        string datetime = DateTime.Now.ToString("yyyyMM");
                                        // Counts existing orders whose RefNo contains the current
                                        // yyyyMM text; both branches below yield that count plus
                                        // one. With three such orders and a null prefix, the RefNo
                                        // is DISP, then yyyyMM, then 0004.
                                        var seq = db.a_disposal.Where(x => x.RefNo.Contains(datetime)).Count();
                                        if (seq == 0)
                                        {
                                            seq = 1;
                                        }
                                        else
                                        {
                                            seq = seq + 1;
                                        }

                                        order.RefNo = prefix == null ? "DISP" + datetime + seq.ToString().PadLeft(4, '0') : prefix + datetime + seq.ToString().PadLeft(4, '0');
                                        db.a_disposal.Add(order);
                                        // Saving here gives the order its DisposalId, which the
                                        // disposal serial row below needs.
                                        await db.SaveChangesAsync();
                                    }

                                    // DisposeQty comes from the request, while the inventory
                                    // transaction below uses the serial's full Qty.
                                    a_disposal_serial disposalSerial = new a_disposal_serial
                                    {
                                        DisposalId = order.DisposalId,
                                        DisposeReasonId = reason.DisposeReasonId,
                                        DisposeQty = serial.DisposeQty,
                                        ItemSerialId = sn.ItemSerialId,
                                        Remark = disposalList.Remark,
                                        IsActive = true,
                                        IsCompleted = false,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now,
                                    };
                                    db.a_disposal_serial.Add(disposalSerial);
                                    // Saved at once so that DisposalSerialId exists for the image
                                    // rows and the inventory transaction.
                                    await db.SaveChangesAsync();

                                    // Each image arrives as a base64 string, is decoded to bytes
                                    // and saved as its own row. A string that is not valid base64
                                    // makes Convert.FromBase64String throw after the earlier rows
                                    // have already been saved.
                                    if (serial.Images != null &&  serial.Images.Count > 0)
                                    {
                                        foreach (var uom in serial.Images)
                                        {
                                            var imageModel = new a_disposal_serial_image()
                                            {
                                                DisposalSerialId = disposalSerial.DisposalSerialId,
                                                IsActive = true,
                                                CreatedBy = _userService.GetUserId(),
                                                CreatedDate = DateTime.Now,
                                                Image = Convert.FromBase64String(uom)
                                            };
                                            db.a_disposal_serial_image.Add(imageModel);
                                            await db.SaveChangesAsync();
                                        }
                                    }

                                    // Flags the serial as in disposal transit. This keeps it out
                                    // of later create requests and out of the matching in this
                                    // same loop.
                                    sn.IsDisposalTransit = true;
                                    db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // Records a Dispose Transit movement under the shared
                                    // transaction id. Pallets pass their Packages count, which
                                    // must then have a value; all other serials pass 0.
                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                                                            "Dispose Transit",
                                                                            sn.ItemSerialId,
                                                                            sn.IsPallet ? sn.Packages.Value : 0,
                                                                            sn.Qty,
                                                                            wareHouse.WarehouseId,
                                                                            _userService.GetUserId(),
                                                                            string.Empty,
                                                                            TransactionType.Dispose,
                                                                            disposalSerial.DisposalSerialId);
                                    // This entry is logged for every serial, whether or not debug
                                    // mode is on.
                                    Logger.Log(compId, 
                                               "Disposal", 
                                               "Serial Dispose [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Disposal Order: " + order.RefNo + "]", 
                                               null);
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }

                            // An email is sent only if the company has a notification named
                            // Disposal.
                            a_notification need_to_email = db.a_notification.FirstOrDefault(s => s.Name == "Disposal" && s.CompanyId == compId);
                            if (need_to_email != null)
                            {
                                ModelEmailTask email = new ModelEmailTask();
                                email.Subject = "Disposal Created [Doc No:" + order.RefNo+ "]";
                                email.Operation = "Disposal";
                
                                var user_list = db.a_user_notification.Where(s => s.NotificationId == need_to_email.NotificationId).ToList();
                                foreach (a_user_notification user in user_list)
                                {
                                    // Only subscribed users who have a mapping to this warehouse
                                    // are added as receivers; the rest are skipped.
                                    a_user_warehouse_map wh_map = user.a_user.a_user_warehouse_map1.FirstOrDefault(s => s.WarehouseId == wareHouse.WarehouseId);
                                    if (wh_map != null)
                                    {
                                        email.ReceiverList.Add(user.a_user.Email);
                                    }
                                }
                                email.Body = "Hi All,<br /><br />Disposal [Doc No: " + order.RefNo + " ] has been created.<br /><br />Regards,<br />Cyrivel IMS";
                                // The send is awaited before the success response is built. The
                                // order, its serials and their flags are already saved by this
                                // point.
                                await EmailHelper.SendEmail(email, wareHouse.a_entity.a_entity_group.CompanyId);
                            }

                            Logger.Log(compId, 
                                       "Disposal", 
                                       "Disposal Order Created [Order No: " + order.RefNo + "]", 
                                       null);
                            resp.Success = true;
                            resp.Message = "Disposal submitted successfully";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Reason: " + disposalList.Reason + " not found";
                            return new JsonResult(resp);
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

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDisposalOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdateDisposalOrder(JsonItemSerialList disposalList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Disposal",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDisposalOrder"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                                       _userService.GetUserCompanyId(),
                                       ActionType.Update.ToString(),
                                       ControllerType.Disposal.ToString(),
                                       HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = disposalList.ItemSerialList;
                    // Loads the whole serial table, as the create path does, and matches serials
                    // in memory.
                    var serials = await db.a_item_serial.ToListAsync();

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(disposalList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + disposalList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (serialList != null)
                    {
                        // When no order matches, the response goes back without Success or Message
                        // being set in this method.
                        var order = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == disposalList.OrderNo 
                                                                                 && x.IsActive
                                                                                 && !x.IsCancelled);

                        if (order != null)
                        {
                            foreach (JsonItemSerial serial in serialList)
                            {
                                // Unlike the create path, this takes the first match and does not
                                // exclude serials already in disposal transit. A serial flagged by
                                // CreateDisposalOrder can therefore be found again here.
                                var sn = serials.FirstOrDefault(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId 
                                                                     && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                                     && x.IsActive
                                                                     && x.IsReceived
                                                                     && !x.IsPicked
                                                                     && !x.IsDisposed
                                                                     && !x.IsTransferTransit
                                                                     && !x.IsMissing);
                                if (sn != null)
                                {
                                    // Only serials that already have an active row on this order
                                    // are changed. A valid serial that is not on the order is
                                    // skipped without any error.
                                    a_disposal_serial disposalSerial = order.a_disposal_serial.FirstOrDefault(x => x.ItemSerialId == sn.ItemSerialId && x.IsActive);

                                    if (disposalSerial != null)
                                    {
                                        if (serial.Images != null && serial.Images.Count > 0)
                                        {
                                            foreach (var uom in serial.Images)
                                            {
                                                var imageModel = new a_disposal_serial_image()
                                                {
                                                    DisposalSerialId = disposalSerial.DisposalSerialId,
                                                    IsActive = true,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now,
                                                    Image = Convert.FromBase64String(uom)
                                                };
                                                db.a_disposal_serial_image.Add(imageModel);
                                                await db.SaveChangesAsync();
                                            }
                                        }
                                        sn.IsDisposalTransit = true;
                                        db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                        Logger.Log(compId, 
                                                   "Disposal", 
                                                   "Serial Dispose Transit [Serial: " + sn.Serial + "]", 
                                                   null);
                                    }
                                }
                                else
                                {
                                    // An unknown serial stops the loop, but the changes for
                                    // serials earlier in the list are already saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }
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
