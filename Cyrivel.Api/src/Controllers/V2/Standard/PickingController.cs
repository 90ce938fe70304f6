/*
 * Serves HTTP endpoints under api/v2/Picking that list and look up picking orders, their detail
 * lines and serials, record picking and unpicking, create shipment orders and create transfer
 * pickings. Most actions share one shape. Each builds a LogHelper from the caller's IP and
 * username and checks AclHelper.hasApiAccess for Read on the Picking controller. It then queries
 * through a short-lived CyrivelDataEntities context or delegates to
 * Cyrivel.Core.V2.Logics.Picking, and copies the entities into Json response objects. Outcomes
 * travel in the response's Success flag and Message, including exception text, rather than in HTTP
 * status codes. The company's EnableDebugMode decides whether failures are logged, while
 * EnableLannedor and EnableUOMConversion decide how quantities are divided by the unit-of-measure
 * Multiplier.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using FormatHelper = Cyrivel.Core.V2.Helpers.FormatHelper;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// The [controller] token resolves to Picking, so each action is reached at api/v2/Picking/
    /// followed by its own Route value. IgnoreApi keeps these endpoints out of the API explorer,
    /// and with it out of the Swagger document Swashbuckle generates.
    /// </summary>
    [Route("api/v2/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class PickingController : ControllerBase
    {
        /// <summary>
        /// Per-request source of the caller's username, user id, company id and company record; the
        /// company's EnableDebugMode and EnableUOMConversion flags are read from it throughout.
        /// </summary>
        private readonly IUserService _userService;

        public PickingController(IUserService userService)
        {
            _userService = userService;
        }

        // Get all picking orders
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders regardless location")]
        [Route("GetAllPickingOrders")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrders(bool IsPicked)
        {
            // The same response type serves list and single lookups; this action fills Orders,
            // while the single-order lookups fill Order.
            var resp = new JsonItemOrdersResponse();
            // Carries the request context (controller, client IP, username, action) so that each
            // Log call below only supplies the company id, a category and the message text.
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // Everything from the access check onward is inside the try, so a database or mapping
            // failure becomes a JSON error response instead of an unhandled exception.
            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // One context per request, disposed when the block ends; every value the
                    // response needs is copied into plain Json objects before that.
                    using (var db = new CyrivelDataEntities())
                    {
                        //Fetch all picking orders
                        var pickingOrders = await db.a_picking.Where(x => x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled).ToListAsync();

                        //Return picking order to client if found
                        if (pickingOrders != null)
                        {
                            // The query above spans all warehouses and keeps rows that are active,
                            // not closed, not cancelled and whose IsPicked equals the query flag.
                            // Only RefNo, CreatedDate and Remark are copied out. When nothing
                            // matches, the list is empty and Success is still true.
                            List<JsonItemOrder> orders = new List<JsonItemOrder>();
                            foreach (var pickingOrder in pickingOrders)
                            {
                                JsonItemOrder order = new JsonItemOrder
                                {
                                    OrderNo = pickingOrder.RefNo,
                                    CreatedDate = pickingOrder.CreatedDate,
                                    Remark = pickingOrder.Remark
                                };
                                orders.Add(order);
                            }
                            // Orders keep the order in which the database returned the rows, since
                            // the query applies no ordering.
                            resp.Orders = orders;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No orders found";

                            //Log if debug mode is enabled
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                // Written under the "Picking" category with the message in
                                // brackets, e.g. "Error: [No orders found]".
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    // Reached when hasApiAccess returns false for this username, company, Read
                    // action, Picking controller and client IP.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed database query, becomes Success false with the
                // exception's own Message text sent to the client.
                resp.Success = false;
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            // No status code is set on the JsonResult, so the HTTP status is 200 in every branch
            // and clients must read Success to tell the outcome.
            return new JsonResult(resp);
        }

        // Get single picking order based on input
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input")]
        [Route("GetPickingOrder")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrder(string orderNo)
        {
            // Only Order is filled here; Orders stays unset.
            var resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // FirstOrDefaultAsync returns one active, unclosed, uncancelled order whose
                    // RefNo equals orderNo. The query has no ordering, so if several rows share a
                    // RefNo, which one comes back is not fixed.
                    using (var db = new CyrivelDataEntities())
                    {
                        //Check picking order
                        var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                        //Return picking order to client if found
                        if (pickingOrder != null)
                        {
                            // The same three fields as in the list action are exposed, so the
                            // client gets no numeric picking id from this endpoint.
                            JsonItemOrder order = new JsonItemOrder
                            {
                                OrderNo = pickingOrder.RefNo,
                                CreatedDate = pickingOrder.CreatedDate,
                                Remark = pickingOrder.Remark
                            };

                            resp.Order = order;
                            resp.Success = true;
                        }
                        else
                        {
                            //Return success as false if no picking order is found
                            resp.Success = false;
                            // Sent when no order matches, whether it does not exist or is
                            // inactive, closed or cancelled; the client cannot tell which.
                            resp.Message = "No order found";

                            //Log if debug mode is enabled
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // The request is refused without touching the database when hasApiAccess
                    // returns false.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // The exception text is sent back as is.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get single picking order based on input
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input")]
        [Route("GetPickingOrder_V2")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrder_V2(string orderNo)
        {
            // Same response shape as GetPickingOrder, with Order set on success.
            var resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPickingOrder_V2"
            };

            try
            {
                // Unlike GetPickingOrder, no hasApiAccess check runs. The lookup also matches on
                // RefNo alone, so inactive, closed and cancelled orders are returned as well.
                using (var db = new CyrivelDataEntities())
                {
                    //Check picking order
                    var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNo);

                    //Return picking order to client if found
                    if (pickingOrder != null)
                    {
                        JsonItemOrder order = new JsonItemOrder
                        {
                            OrderNo = pickingOrder.RefNo,
                            CreatedDate = pickingOrder.CreatedDate,
                            Remark = pickingOrder.Remark
                        };

                        resp.Order = order;
                        resp.Success = true;
                    }
                    else
                    {
                        //Return success as false if no picking order is found
                        resp.Success = false;
                        // Only a missing RefNo reaches this branch, because no status filter is
                        // applied.
                        resp.Message = "No order found";

                        //Log if debug mode is enabled
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // A database failure becomes Success false with its message text.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get single picking order based on input and selected warehouse
        [Authorize]
        [SwaggerOperation(Summary = "Returns picking order based on input and selected working location")]
        [Route("GetPickingOrderByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderByLoc(string orderNum, int warehouseId, bool IsPicked = false)
        {
            // JsonSingleOrderResponse carries a JsonOrder, which, unlike JsonItemOrder, also holds
            // the PickingId as OrderId, so the client gets the numeric id alongside the reference.
            var resp = new JsonSingleOrderResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An order matches only if it belongs to warehouseId and its IsPicked equals
                    // the flag. The flag defaults to false, so a call without it finds only orders
                    // that are not yet picked.
                    using (var db = new CyrivelDataEntities())
                    {
                        //Check picking order
                        var pickingOrder = await db.a_picking.FirstOrDefaultAsync(x => x.RefNo == orderNum && x.IsActive && x.IsPicked == IsPicked && !x.IsClosed && !x.IsCancelled && x.WarehouseId == warehouseId);

                        //Return picking order to client if found
                        if (pickingOrder != null)
                        {
                            // OrderId is the PickingId of the matched row.
                            JsonOrder order = new JsonOrder
                            {
                                OrderNo = pickingOrder.RefNo,
                                CreatedDate = pickingOrder.CreatedDate,
                                OrderId = pickingOrder.PickingId,
                                Remark = pickingOrder.Remark
                            };

                            resp.Order = order;
                            resp.Success = true;
                        }
                        else
                        {
                            //Return success as false if no picking order is found
                            resp.Success = false;
                            // The message names the order, e.g. an already picked PK001 requested
                            // with IsPicked false gives "PK001 not found / completed picking". No
                            // debug log entry is written for this branch.
                            resp.Message = orderNum + " not found / completed picking";
                        }
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // Access failure is logged in debug mode, unlike the not-found case above.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // Exceptions end in the same Success false response as the other actions.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        //Fetch serials from multiple picking orders
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiPickingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiPickingOrderSerials(JsonOrderQuery orderQuery)
        {
            // The result is a flat list of serials across all requested orders, with no field
            // saying which order each serial came from.
            var resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Every row of a_picking is loaded once below, and each requested order number
                    // is then matched in memory.
                    using (var db = new CyrivelDataEntities())
                    {
                        // Collects serials across every requested order; it reaches the client
                        // only if all orders qualify.
                        List<JsonItemSerial> pickedSerials = new List<JsonItemSerial>();
                        //Check picking order
                        var pickingOrders = await db.a_picking.ToListAsync();
                        // An order qualifies only when it is active, picked, not yet issued, not
                        // closed and not cancelled. An empty OrderList yields Success true with an
                        // empty list, and a repeated order number adds its serials twice. A null
                        // OrderList throws inside the try and is reported through the catch.
                        foreach (var orderNo in orderQuery.OrderList)
                        {
                            var pickingOrder = pickingOrders.FirstOrDefault(x => x.RefNo == orderNo && x.IsActive && x.IsPicked == true && x.IsIssued == false  && !x.IsClosed && !x.IsCancelled);
                            //Return picking order to client if found
                            if (pickingOrder != null)
                            {
                                // Detail rows, their a_picking_serial rows and the related item
                                // serial, item master and UOM are read through navigation
                                // properties while the context is still open, which is why the
                                // loops stay inside the using block. Only active detail lines are
                                // considered.
                                var pickingDetail = pickingOrder.a_picking_detail.Where(x => x.IsActive).ToList();
                                if (pickingDetail != null)
                                {
                                    foreach (var d in pickingDetail)
                                    {
                                        // A serial row is kept only when both its IsPicked and its
                                        // IsPacked equal the flags in the query; e.g. IsPicked
                                        // true with IsPacked false lists serials picked but not
                                        // yet packed.
                                        foreach (var serial in d.a_picking_serial.Where(x => x.IsPicked == orderQuery.IsPicked && x.IsPacked == orderQuery.IsPacked).ToList())
                                        {
                                            // Quantity, code and description come from the
                                            // underlying a_item_serial and its item master, not
                                            // from the picking serial row.
                                            JsonItemSerial s = new JsonItemSerial
                                            {
                                                SerialNo = serial.a_item_serial.Serial,
                                                EpcNo = serial.a_item_serial.EncodedEPC,
                                                Qty = serial.a_item_serial.Qty,
                                                ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                Description = serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                            };
                                            pickedSerials.Add(s);
                                        }
                                    }
                                }
                                
                            }
                            else
                            {
                                //Return success as false if no picking order is found
                                resp.Success = false;
                                // A single missing or ineligible order number fails the whole
                                // request.
                                resp.Message = "No order found";

                                //Log if debug mode is enabled
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }

                                // Returns at once, and serials already gathered for earlier orders
                                // in the list are dropped.
                                return new JsonResult(resp);
                            }
                        }
                        // Reached only after every order in the list was found.
                        resp.Success = true;
                        resp.SerialNos = pickedSerials;
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Update picking order
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdatePickingOrder(JsonItemSerialList pickingList)
        {
            // Read before the try block, so a failure reading this parameter is not turned into a
            // JSON error response. It selects the Lannedor variants of the core picking methods
            // below.
            bool IsLannedor = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.EnableLannedor);
            // On success Message is filled as well as Success, unlike most read actions.
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };

            // The access check here asks for Read, the same action type as the lookup endpoints.
            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Non-serial lists go to a pairing method chosen first by EnableCarton and
                    // then by EnableLannedor; serial lists go to a serial method chosen by
                    // EnableLannedor alone. E.g. IsSerial false with EnableCarton true calls
                    // UpdatePickingOrderPairingWithDO, whatever EnableLannedor says.
                    if (!pickingList.IsSerial)
                    {
                        // The local named IsPairing holds the EnableCarton system parameter; false
                        // selects the two pairing paths just below.
                        bool IsPairing = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.EnableCarton);
                        if(!IsPairing)
                        {
                            // Every core call is given pickingList.Warehouse.WarehouseId, so a
                            // request without Warehouse throws a NullReferenceException, which the
                            // catch returns as the error message.
                            if (IsLannedor)
                            {
                                //Perform picking via Lannedor module
                                Cyrivel.Core.V2.Logics.Picking.UpdatePickingOrderPairing_Lannedor(_userService.GetUserId(), _userService.GetUserCompanyId(),
                                     pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                            }
                            else
                            {
                                //Perform picking 
                                Cyrivel.Core.V2.Logics.Picking.UpdatePickingOrderPairing(_userService.GetUserId(), _userService.GetUserCompanyId(),
                                    pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                            }
                        }
                        else
                        {
                            // EnableCarton path: a single method with no EnableLannedor variant.
                            Cyrivel.Core.V2.Logics.Picking.UpdatePickingOrderPairingWithDO(_userService.GetUserId(), _userService.GetUserCompanyId(),
                                    pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                        }
                    }
                    else
                    {
                        // Serial items: only EnableLannedor decides between the two serial
                        // methods.
                        if (IsLannedor)
                        {
                            //Perform picking for serial items via Lannedor logic
                            Cyrivel.Core.V2.Logics.Picking.UpdatePickingOrderSerials_Lannedor(_userService.GetUserId(), _userService.GetUserCompanyId(),
                                pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                        }
                        else
                        {
                            //Perform picking for serial items
                            Cyrivel.Core.V2.Logics.Picking.UpdatePickingOrderSerials(_userService.GetUserId(), _userService.GetUserCompanyId(),
                                pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);
                        }
                    }

                    // The core calls return nothing here, so success means only that none of them
                    // threw; anything they throw lands in the catch, and its message goes back to
                    // the client.
                    resp.Success = true;
                    resp.Message = "Picking successfully done";
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // Nothing is picked when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // The core method's exception message is what the client sees.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT counterpart that reverses picking: the scanned serials in pickingList are handed to
        /// UnpickPickingOrderSerials together with the caller's ids, the client IP and the
        /// warehouse id.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePickingSerial")]
        [HttpPut]
        public async Task<JsonResult> UpdatePickingSerial(JsonItemSerialList pickingList)
        {
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };

            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The work itself is done by the core method, which receives ids and the
                    // serial list rather than this context.
                    using (var db = new CyrivelDataEntities())
                    {
                        //Unpick scanned serials
                        Cyrivel.Core.V2.Logics.Picking.UnpickPickingOrderSerials(_userService.GetUserId(), _userService.GetUserCompanyId(),
                                pickingList.Warehouse.WarehouseId, HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), pickingList);

                        // Reported as success whenever the unpick call returns without throwing.
                        resp.Success = true;
                        resp.Message = "Scanned serials has been unpicked successfully";
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // No serial is unpicked when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // A missing Warehouse on the request also ends here, as a NullReferenceException
                // message.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        //Create Shipment order
        [Authorize]
        [SwaggerOperation(Summary = "Post picking order to CYRIVEL")]
        [Route("CreateShipmentOrder")]
        [HttpPost]
        public async Task<JsonResult> CreateShipmentOrder(JsonIntegrationOrder order)
        {
            // Success carries no Message on the normal path; failures set Message.
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The transaction wraps the header insert and every detail save, and is
                    // committed only after all lines pass. The unknown SKU and UOM returns leave
                    // it uncommitted, and disposing an uncommitted Entity Framework transaction
                    // rolls back the saved a_order row and any lines. Both master tables are
                    // loaded whole first, so each line is validated in memory.
                    using (var db = new CyrivelDataEntities())
                    using (var transaction = db.Database.BeginTransaction())
                    {
                        //fetch all sku master list
                        var itemMasterList = await db.a_item_master.ToListAsync();

                        //fetch all uom master list
                        var uomMasterList = await db.a_item_uom.ToListAsync();


                        //if json data is not null
                        if (order != null)
                        {
                            //check if order no is not null
                            if (!string.IsNullOrEmpty(order.OrderNo))
                            {
                                //check warehouse
                                var warehouse = StandardHelper.GetWarehouse(order.Warehouse);
                                // StandardHelper.GetWarehouse resolves the warehouse from the
                                // request's Warehouse object. A miss returns before anything is
                                // written, and the message reads order.Warehouse.Code.
                                if (warehouse == null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                                    return new JsonResult(resp);
                                }

                                //check order details
                                if (order.OrderDetails != null)
                                {
                                    //insert into a_order
                                    var shipmentOrder = new a_order
                                    {
                                        RefNo = order.OrderNo,
                                        CompanyId = warehouse.a_entity.a_entity_group.CompanyId,
                                        WarehouseId = warehouse.WarehouseId,
                                        IsActive = true,
                                        CreatedDate = DateTime.Now,
                                        CreatedBy = _userService.GetUserId(),
                                        DocType = "Generate"
                                    };

                                    // The header is added and saved before any line so each detail
                                    // can copy shipmentOrder.OrderId. This save is inside the
                                    // transaction and is undone if a later line fails validation.
                                    db.a_order.Add(shipmentOrder);

                                    await db.SaveChangesAsync();

                                    //Loop each order details
                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        //Check if sku master is valid
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);
                                        // The SKU code must match an active item master exactly;
                                        // the first unknown code aborts the whole order and rolls
                                        // back the header.
                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        //Check if uom master is valid
                                        var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);
                                        // The UOM must be active and belong to the SKU found
                                        // above, so a UOM code that is valid only for another SKU
                                        // is rejected.
                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                            return new JsonResult(resp);
                                        }
                                        //insert into a_order_detail
                                        var shipmentOrderDetail = shipmentOrder.a_order_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
                                        // A second line with the same SKU and UOM is merged
                                        // instead of added: when the lookup in
                                        // shipmentOrder.a_order_detail finds a line, its Qty grows
                                        // by OrderQty, e.g. lines of 5 and 3 become one line of 8.
                                        if (shipmentOrderDetail == null)
                                        {
                                            // LineNo is one more than the count of active lines
                                            // already in the order's detail collection, so
                                            // distinct SKU and UOM pairs are numbered 1, 2, 3 in
                                            // request order. CreatedBy here comes from
                                            // AclHelper.GetUserId on the signed-in identity name.
                                            shipmentOrderDetail = new a_order_detail
                                            {
                                                OrderId = shipmentOrder.OrderId,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomMaster.ItemUomId,
                                                Qty = orderDetail.OrderQty,
                                                LineNo = shipmentOrder.a_order_detail.Where(x => x.IsActive).ToList().Count + 1,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = AclHelper.GetUserId(this.User.Identity.Name)
                                            };
                                            db.a_order_detail.Add(shipmentOrderDetail);
                                            await db.SaveChangesAsync();
                                        }
                                        else
                                        {
                                            shipmentOrderDetail.Qty += orderDetail.OrderQty;
                                            // Setting the state to Modified makes SaveChangesAsync
                                            // write every column of the line, not only Qty.
                                            db.Entry(shipmentOrderDetail).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                    // Reached only when every line passed; commits the header and
                                    // its lines together.
                                    transaction.Commit();
                                    resp.Success = true;
                                }
                                else
                                {
                                    //Return success as false if no order details found
                                    resp.Success = false;
                                    // Null OrderDetails fails here, but the transaction holds
                                    // nothing yet because the header is inserted only inside the
                                    // branch above.
                                    resp.Message = "Order details not found";

                                    //Log if debug mode is enabled
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                    }
                                }
                            }
                            else
                            {
                                //Return success as false if no order number is found
                                resp.Success = false;
                                // A null or empty OrderNo is refused before any insert.
                                resp.Message = "Order number not found";

                                //Log if debug mode is enabled
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            //Return success as false if no order information found
                            resp.Success = false;
                            // A null body is checked only after both master tables have been
                            // loaded.
                            resp.Message = "Order information not found";

                            //Log if debug mode is enabled
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                            }
                        }
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // No order is created when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // An exception before Commit leaves the transaction uncommitted, so disposal rolls
                // back whatever was saved.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Create transfer picking
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateTransferPicking")]
        [HttpPost]
        public async Task<JsonResult> CreateTransferPicking(JsonItemSerialList loanList)
        {
            // Replaced wholesale by the core method's response when the call returns.
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateTransferPicking"
            };

            try
            {
                // No hasApiAccess check runs in this action. Validation and saving are left to
                // Cyrivel.Core.V2.Logics.Picking.CreateTransferPicking, whose JsonBatchResponse
                // becomes the reply.
                resp = await Cyrivel.Core.V2.Logics.Picking.CreateTransferPicking(_userService.GetUserId(), _userService.GetUserCompanyId(),
                         HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), loanList);
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // If the core call throws, resp is still the object created above, so the client
                // gets Success false with the exception message.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Create transfer picking
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreateLorveDexTransferPicking")]
        [RequestResponseLogging]
        [HttpPost]
        public async Task<JsonResult> CreateLorveDexTransferPicking(JsonItemSerialList loanList)
        {
            // Same flow as CreateTransferPicking, through the core CreateLorveDexTransferPicking
            // and with the RequestResponseLogging attribute applied.
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateTransferPicking"
            };

            try
            {
                // Like the plain transfer action, this one makes no hasApiAccess check.
                resp = await Cyrivel.Core.V2.Logics.Picking.CreateLorveDexTransferPicking(_userService.GetUserId(), _userService.GetUserCompanyId(),
                         HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), loanList);
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // Any exception from the core method is returned as Success false with its
                // message.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            //Log incoming transfer
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                // Runs after the try and catch whatever the outcome, so in debug mode every
                // incoming loanList is stored as JSON under the "Lorvedex Transfer" category, in
                // addition to any error entry above.
                Logger.Log(_userService.GetUserCompanyId(), "Lorvedex Transfer", "Incoming Transfer: " + Newtonsoft.Json.JsonConvert.SerializeObject(loanList));
            }

            return new JsonResult(resp);
        }

        //Update pallet bin recursively
        void UpdatePalletBin(long serialId, int binId)
        {
            // Sets IsPicked and the target bin on every serial nested under serialId. Each call,
            // including each recursive one, opens its own context and loads the entire
            // a_item_serial table before filtering on ParentSerialId in memory.
            using (var db = new CyrivelDataEntities())
            {
                //Check child serial
                var serials = db.a_item_serial.ToList();
                // Only descendants change; the serial identified by serialId is not updated here.
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsPicked = true;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Each child is saved on its own, so a failure partway through leaves the
                    // earlier children already updated.
                    db.SaveChanges();

                    //Recursion if pallet
                    if (childSerial.IsPallet)
                    {
                        // Recursion descends only into children flagged IsPallet. E.g. pallet P
                        // holds carton C, flagged as a pallet, which holds items I1 and I2: the
                        // call for P updates C, then the call for C updates I1 and I2. Children of
                        // a serial not flagged as a pallet are not visited, and the recursion ends
                        // only if the ParentSerialId chain has no cycle.
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }

        // Get all picking orders by location
        [Authorize]
        [SwaggerOperation(Summary = "Returns all picking orders based on selected working warehouse")]
        [Route("GetAllPickingOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllPickingOrdersByLoc(int warehouseId, bool IsPack, bool IsUnPick, bool IsTransfer)
        {
            // JsonOrderResponse carries JsonOrder entries with the reservation and destination
            // fields filled below.
            var resp = new JsonOrderResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // No hasApiAccess check runs here. GetPickingOrders applies the warehouse and the
            // IsPack, IsUnPick and IsTransfer filters, and this action then keeps only orders
            // linked to an a_order that is neither cancelled nor closed.
            try
            {
                //Fetch all picking orders
                var pickingOrders = Cyrivel.Core.V2.Logics.Picking.GetPickingOrders(warehouseId, IsPack, IsUnPick, IsTransfer).Where(x => x.a_order != null && !x.a_order.IsCancelled && !x.a_order.IsClosed).ToList();

                //Return picking order to client if found
                if (pickingOrders != null && pickingOrders.Count > 0)
                {
                    resp.Success = true;
                    // ReservationNo is the linked a_order's RefNo, and ToLocation is the code of
                    // its destination warehouse, looked up once per order through
                    // AclHelper.GetWarehouseCode.
                    resp.Orders = pickingOrders.Select(x => new JsonOrder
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
                    // An empty result is reported as failure, unlike GetAllPickingOrders, which
                    // returns an empty list.
                    resp.Success = false;
                    resp.Message = "Orders not found";
                }
            }
            catch (Exception)
            {
                // The exception text is not copied, so the client gets Success false with no
                // Message, and the debug log entry reads "Error: []".
                resp.Success = false;
                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get picking order details based on input
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetails")]
        [HttpGet]
        public async Task<JsonResult> GetPickingOrderDetails(long orderNo)
        {
            // Details carry both raw quantities and display strings shaped by the company's unit
            // settings.
            var resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // orderNo is a numeric id handed straight to the core detail queries, not a
                    // RefNo string.
                    List<a_picking_detail> details = new List<a_picking_detail>();

                    // EnableLannedor selects which core query supplies the detail rows and also
                    // forces division by the Multiplier in DisplayQty below.
                    bool IsLannedor = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.EnableLannedor);
                    if (IsLannedor)
                    {
                        //Fetch picking order details -- LANNEDOR
                        details = Cyrivel.Core.V2.Logics.Picking.GetPickingDetails_Lannedor(orderNo);
                    }
                    else
                    {
                        //Fetch picking order details
                        details = Cyrivel.Core.V2.Logics.Picking.GetPickingDetails(orderNo);
                    }
                    //Return picking order to client if found
                    if (details != null && details.Count > 0)
                    {
                        resp.Success = true;
                        // DisplayQty divides Qty by the UOM Multiplier when EnableLannedor is on,
                        // and otherwise only when the company has EnableUOMConversion; e.g. Qty 24
                        // with Multiplier 12 shows 2 when divided and 24 when not. OrderQty and
                        // PickedQty stay raw, and DisplayPickedQty divides only under
                        // EnableUOMConversion.
                        resp.Details = details.Select(x => new JsonDetail
                        {
                            OrderId = x.PickingId,
                            DetailId = x.PickingDetailId,
                            OrderQty = x.Qty,
                            Multiplier = x.a_order_detail.a_item_uom.Multiplier,
                            DisplayQty = IsLannedor ? FormatHelper.FormatDecimal(x.Qty / x.a_order_detail.a_item_uom.Multiplier) : FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? x.Qty / x.a_order_detail.a_item_uom.Multiplier : x.Qty),
                            PickedQty = x.PickedQty,
                            DisplayPickedQty = FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? x.PickedQty / x.a_order_detail.a_item_uom.Multiplier : x.PickedQty),
                            ItemMasterCode = x.a_order_detail.a_item_master.Code,
                            Description = x.a_order_detail.a_item_master.Description,
                            ItemUomCode = x.a_order_detail.a_item_uom != null ? x.a_order_detail.a_item_uom.Code : string.Empty,
                            Remark = x.Remark,
                            LineNo = x.a_order_detail.LineNo
                        }).ToList();
                    }
                    else
                    {
                        //Return success as false if no picking order is found
                        resp.Success = false;
                        // An empty detail list is read as an unknown order or one already fully
                        // picked.
                        resp.Message = "No details found / Order has been picked";
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // No details are read when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // A failure in either core query, or in the navigation to the detail's order line
                // and UOM, ends up here.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get picking order details based on selected detail ids
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderDetailsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderDetailsBySku(JsonOrderQuery query)
        {
            // Read outside the try block; decides whether PickedQty is subtracted after dividing
            // Qty by the Multiplier or before.
            bool IsLannedor = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.EnableLannedor);
            var resp = new JsonDetailResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // query.Details is a comma-separated list of picking detail ids, e.g. "3,7,12" becomes
            // [3, 7, 12]. int.Parse accepts spaces around a number, but an empty or non-numeric
            // entry, or a null Details, throws, and the catch returns that as the error message.
            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    //Fetch picking order details
                    var pickingDetails = Cyrivel.Core.V2.Logics.Picking.GetPickingDetailsByCode(query.Details.Split(",").Select(int.Parse).ToList());
                    if (pickingDetails != null & pickingDetails.Count > 0)
                    {
                        // DisplayPickedQty is fixed at 0 in this response. IsRfid comes from the
                        // item master's TrackByRFID flag, and Batch from the picking detail row.
                        resp.Success = true;
                        // With EnableLannedor, OrderQty is Qty / Multiplier and RemainingQty
                        // subtracts PickedQty after dividing; otherwise OrderQty is raw and
                        // RemainingQty divides Qty - PickedQty. For Qty 24 and Multiplier 12,
                        // Lannedor with PickedQty 1 gives OrderQty 2 and RemainingQty 1, while the
                        // other path with PickedQty 12 gives OrderQty 24 and RemainingQty 1. Both
                        // paths clamp a negative result to 0, and DisplayQty follows the same
                        // arithmetic as a formatted value.
                        resp.Details = pickingDetails.Select(x => new JsonDetail
                        {
                            OrderId = x.PickingId,
                            DetailId = x.PickingDetailId,
                            OrderQty = IsLannedor ? (x.Qty / x.a_order_detail.a_item_uom.Multiplier) : x.Qty,
                            PickedQty = x.PickedQty,
                            RemainingQty = IsLannedor ? (((x.Qty / x.a_order_detail.a_item_uom.Multiplier) - x.PickedQty) < 0) ? 0 : (x.Qty / x.a_order_detail.a_item_uom.Multiplier) - x.PickedQty : ((x.Qty - x.PickedQty) /x.a_order_detail.a_item_uom.Multiplier < 0 ? 0: (x.Qty - x.PickedQty) / x.a_order_detail.a_item_uom.Multiplier),
                            ItemMasterId = x.a_order_detail.a_item_master.ItemMasterId,
                            ItemMasterCode = x.a_order_detail.a_item_master.Code,
                            DisplayQty = IsLannedor ? (FormatHelper.FormatDecimal(x.Qty / x.a_order_detail.a_item_uom.Multiplier - x.PickedQty) < 0 ? 0 : FormatHelper.FormatDecimal(x.Qty / x.a_order_detail.a_item_uom.Multiplier - x.PickedQty)) : FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? (x.Qty - x.PickedQty) / x.a_order_detail.a_item_uom.Multiplier : x.Qty - x.PickedQty),
                            DisplayPickedQty = 0,
                            Multiplier = x.a_order_detail.a_item_uom.Multiplier,
                            Description = x.a_order_detail.a_item_master.Description,
                            ItemUomId = x.a_order_detail.a_item_uom.ItemUomId,
                            ItemUomCode = x.a_order_detail.a_item_uom != null ? x.a_order_detail.a_item_uom.Code : string.Empty,
                            Remark = x.Remark,
                            LineNo = x.a_order_detail.LineNo,
                            IsRfid = x.a_order_detail.a_item_master.TrackByRFID,
                            Batch = x.Batch
                        }).ToList();
                    }
                    else
                    {
                        //Return success as false if no picking order is found
                        resp.Success = false;
                        // An empty result is read as already picked or having no details for the
                        // selected order.
                        resp.Message = "Order successfully picked/No details found for selected order";
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // No details are read when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // A parse failure in query.Details surfaces here with int.Parse's message.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get suggested serials for item and warehouse
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetSuggestionSerials")]
        [HttpGet]
        public async Task<JsonResult> GetSuggestionSerials(int itemMasterId, int itemUomId, int warehouseId)
        {
            // Suggests stock that could be picked for one SKU and UOM in one warehouse, without
            // regard to any picking order.
            var resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Dapper runs raw SQL on the context's connection, with named parameters
                        // bound from the anonymous object. Joining bin and zone limits results to
                        // bins inside the warehouse, and only active, received, unpicked serials
                        // of the given SKU and UOM qualify. Serials with no bin drop out through
                        // the inner join.
                        var serials = db.Database.Connection.Query<a_item_serial>(@"
                                    SELECT *
                                    FROM a_item_serial serial
                                    INNER JOIN a_bin bin
                                        ON bin.BinId = serial.BinId
                                    INNER JOIN a_zone zone
                                        ON zone.ZoneId = bin.ZoneId
                                    WHERE serial.ItemMasterId = @Sku
                                        AND serial.ItemUomId = @Uom
                                        AND zone.WarehouseId = @Warehouse
                                        AND serial.IsActive
                                        AND serial.IsReceived
                                        AND !serial.IsPicked
                                ", new { Sku = itemMasterId, Uom = itemUomId, Warehouse = warehouseId });

                        // Dapper buffers results by default, so Count() and the Select below walk
                        // the same in-memory list without querying again.
                        if (serials.Count() > 0)
                        {
                            resp.Success = true;
                            // The SQL has no ORDER BY, so suggestions come in whatever order the
                            // database returns them.
                            resp.SerialNos = serials.Select(serial => new JsonSerial
                            {
                                SerialNo = serial.Serial,
                                ItemSerialId = serial.ItemSerialId,
                                BinId = serial.BinId,
                                ItemMasterId = serial.ItemMasterId,
                                ItemUomId = serial.ItemUomId,
                                EpcNo = serial.EncodedEPC,
                                Qty = FormatHelper.FormatDecimal(serial.Qty),
                            }).ToList();
                        }
                        else
                        {
                            // No stock found gives Success false with no Message.
                            resp.Success = false;
                        }
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // The query is not run when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // SQL and connection errors are returned through the same message path.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        // Get picking serials based on selected detail ids
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetPickingOrderSerialsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderSerialsBySku(JsonOrderQuery query)
        {
            // Read before the try; when on, DisplayQty below is the serial quantity without any
            // UOM division.
            bool IsLannedor = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.EnableLannedor);
            var resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // query.Details carries picking detail ids in the same comma-separated form as in
            // GetPickingOrderDetailsBySku, and the same parse failures apply.
            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    //Fetch picking serials
                    var pickingSerials = Cyrivel.Core.V2.Logics.Picking.GetPickingSerialsByCode(query.Details.Split(",").Select(int.Parse).ToList());
                    if (pickingSerials != null && pickingSerials.Count > 0)
                    {
                        resp.Success = true;
                        // Qty is the picking serial's own quantity. DisplayQty shows it unchanged
                        // under EnableLannedor, and otherwise divides it by the serial's UOM
                        // Multiplier only under EnableUOMConversion; e.g. Qty 36 with Multiplier
                        // 12 displays 3. ItemUomCode is null for serials without a UOM, and
                        // OrderId and DetailId tie each serial back to its picking line.
                        resp.SerialNos = pickingSerials.Select(x => new JsonSerial
                        {
                            OrderId = x.a_picking_detail.PickingId,
                            BinId = x.a_item_serial.BinId,
                            DetailId = x.a_picking_detail.PickingDetailId,
                            ItemSerialId = x.a_item_serial.ItemSerialId,
                            SerialNo = x.a_item_serial.Serial,
                            EpcNo = x.a_item_serial.EncodedEPC,
                            Qty = x.Qty,
                            DisplayQty = IsLannedor ? FormatHelper.FormatDecimal(x.Qty) : FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? x.Qty / x.a_item_serial.a_item_uom.Multiplier : x.Qty),
                            ItemMasterId = x.a_item_serial.ItemMasterId,
                            ItemUomId = x.a_item_serial.ItemUomId,
                            ItemMasterCode = x.a_item_serial.a_item_master.Code,
                            Description = x.a_item_serial.a_item_master.Description,
                            ItemUomCode = x.a_item_serial.ItemUomId.HasValue ? x.a_item_serial.a_item_uom.Code : null,
                            Batch = x.a_item_serial.Batch,
                            LineNo = x.a_picking_detail.a_order_detail.LineNo
                        }).ToList();
                    }
                    else
                    {
                        // No serials for the given details gives Success false with no Message.
                        resp.Success = false;
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // No serials are read when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // Parse and query failures both end here.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        // Get serials of selected picking orders
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetPickingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetPickingOrderSerials(JsonOrderQuery query)
        {
            // Returns serials of whole picking orders, selected by picking id rather than by
            // detail id.
            var resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllPickingOrders"
            };

            // query.Orders is a comma-separated list of picking order ids, e.g. "5,9", parsed the
            // same way as Details in the BySku actions.
            try
            {
                //Check for authorization
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    //Fetch picking serials
                    var pickingSerials = Cyrivel.Core.V2.Logics.Picking.GetPickingOrderSerials(query.Orders.Split(",").Select(int.Parse).ToList());
                    if (pickingSerials != null && pickingSerials.Count > 0)
                    {
                        resp.Success = true;
                        // Qty comes from the item serial record, while DisplayQty is computed from
                        // the picking serial's own Qty and divided by the UOM Multiplier only when
                        // EnableUOMConversion is on; this action has no EnableLannedor branch.
                        // OrderId lets the client group serials by picking order.
                        resp.SerialNos = pickingSerials.Select(serial => new JsonSerial
                        {
                            SerialNo = serial.a_item_serial.Serial,
                            ItemSerialId = serial.a_item_serial.ItemSerialId,
                            BinId = serial.a_item_serial.BinId,
                            ItemMasterId = serial.a_item_serial.ItemMasterId,
                            ItemUomId = serial.a_item_serial.ItemUomId,
                            EpcNo = serial.a_item_serial.EncodedEPC,
                            Qty = serial.a_item_serial.Qty,
                            DisplayQty = FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? serial.Qty / serial.a_item_serial.a_item_uom.Multiplier : serial.Qty),
                            ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                            Description = serial.a_item_serial.a_item_master.Description,
                            ItemUomCode = serial.a_item_serial.ItemUomId.HasValue ? serial.a_item_serial.a_item_uom.Code : null,
                            Batch = serial.a_item_serial.Batch,
                            OrderId = serial.a_picking_detail.PickingId
                        }).ToList();
                    }
                    else
                    {
                        // No serials for the given orders gives Success false with no Message.
                        resp.Success = false;
                    }
                }
                else
                {
                    //Return success to false if not authenticated
                    resp.Success = false;
                    // The core query is not called when access is refused.
                    resp.Message = "Not authenticated!";

                    //Log if debug mode is enabled
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                //Return everything as false and pass error message back to clients
                resp.Success = false;
                // An unparseable Orders value is reported through this message.
                resp.Message = e.Message;

                //Log if debug mode is enabled
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");
                }
            }

            // HTTP 200 in every branch, with Success telling the outcome.
            return new JsonResult(resp);
        }
    }
}
