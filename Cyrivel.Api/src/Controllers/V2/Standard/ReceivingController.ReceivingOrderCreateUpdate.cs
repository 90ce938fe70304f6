/*
 * Receiving-order endpoints that read and write receiving data for the caller's company. Each
 * action builds a response object and checks API access through AclHelper.hasApiAccess using the
 * user's name, company and client IP. Failures are reported through the response's Success and
 * Message fields, not through HTTP status codes. GetMultiReceivingOrderSerialsGroupByVendor and
 * CreateReceivingOrderDoc query and change a CyrivelDataEntities context directly, while the other
 * actions pass the request to Logics.Receiving and return what it reports. When the user's company
 * has EnableDebugMode set, messages or request and response payloads are also written through one
 * of two LogHelper types.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LogHelper = Cyrivel.Core.V2.Helpers.LogHelper;
using Logics = Cyrivel.Core.V2.Logics;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    public partial class ReceivingController : ControllerBase
    {


        /// <summary>
        /// Collects printed, not-yet-received serials for a set of receiving orders and item/UOM
        /// pairs, keyed by each order's vendor code. All orders in the query must be found and
        /// still open for receiving, otherwise the whole call fails.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsGroupByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsGroupByVendor(JsonOrderQuery orderQuery)
        {
            // Filled with either the grouped serials or a failure message, and returned as JSON on
            // every path.
            var resp = new JsonItemSerialByVendorResponse();

            var Logger = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            try
            {

                // The access check asks for View rights on the Receiving controller; a false
                // result skips all data access.
                var isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (isAuthenticated)
                {
                    // The context is disposed when the method returns, including on the early
                    // returns inside the loop.
                    using var db = new CyrivelDataEntities();

                    var companyId = _userService.GetUserCompanyId();
                    // Loads every receiving order of the user's company into memory once, so each
                    // requested order number is then matched in memory rather than with a separate
                    // query.
                    var orders = await db.a_receiving.Where(x => x.CompanyId == companyId).ToListAsync();

                    Dictionary<string, List<JsonItemSerial>> enabledSerialList = new Dictionary<string, List<JsonItemSerial>>();

                    // Processing stops at the first failing order number, and serials already
                    // collected are discarded. For example, with OrderList ["A","B"] where A is
                    // open and B does not exist, the reply is "Order not found" with no serials.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // A closed, cancelled or inactive order is treated the same as a missing
                        // one and yields "Order not found".
                        var order = orders.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && !x.IsClosed && !x.IsCancelled);

                        if(order != null)
                        {
                            // Orders without a vendor still contribute serials, grouped under an
                            // empty vendor code.
                            var vendorCode = order.a_vendor != null ? order.a_vendor.Code : "";

                            // An order already marked received ends the whole request with a
                            // failure, even if other orders in the list are still open.
                            if (!order.IsReceived)
                            {
                                // Every detail filter in the query is applied to every order, so
                                // one item/UOM pair can draw serials from several orders.
                                foreach (var detail in orderQuery.DetailList)
                                {
                                    // Only lines with quantity still outstanding qualify. For
                                    // example, a line with Qty 10 and ReceivedQty 10 gives 0 and
                                    // is skipped, while Qty 10 and ReceivedQty 4 leaves 6 and is
                                    // kept.
                                    var orderDetailList = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();

                                    if (orderDetailList != null)
                                    {
                                        foreach (var orderDetail in orderDetailList)
                                        {
                                            // A serial is offered only if it is active and
                                            // printed, and is not flagged as a discrepancy, put
                                            // away or already received.
                                            var serialList = orderDetail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();

                                            if (serialList != null)
                                            {
                                                foreach (var serial in serialList)
                                                {
                                                    // Serial number, EPC and item and UOM details come
                                                    // from the linked item serial record. Qty comes from
                                                    // the receiving serial row.
                                                    var itemSerial = new JsonItemSerial
                                                    {
                                                        SerialNo = serial.a_item_serial.Serial,
                                                        EpcNo = serial.a_item_serial.EncodedEPC,
                                                        Qty = serial.Qty,
                                                        ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                        Description = serial.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                                    };

                                                    // Orders that share a vendor merge into one list.
                                                    // For example, two orders from vendor V yield a
                                                    // single "V" entry holding the serials of both.
                                                    if (enabledSerialList.ContainsKey(vendorCode))
                                                    {
                                                        enabledSerialList[vendorCode].Add(itemSerial);
                                                    }
                                                    else
                                                    {
                                                        var serials = new List<JsonItemSerial>();
                                                        serials.Add(itemSerial);

                                                        enabledSerialList.Add(vendorCode, serials);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                } 

                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            } 

                            return new JsonResult(resp);
                        }
                    }

                     

                    // Reached only when every requested order was found and still open for
                    // receiving.
                    resp.Success = true;
                    resp.SerialNos = enabledSerialList;
                }
                else
                {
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
        /// Creates a new receiving order and its lines from an integration payload, identified by
        /// warehouse, order number and item/UOM codes. Validation failures return early before
        /// anything is saved.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            // Shared by every exit path below, including the early returns for unknown warehouse,
            // document type, SKU or UOM.
            var resp = new JsonBatchResponse();
            var Logger = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateReceivingOrderDoc"
            };

            try
            {

                var isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (isAuthenticated)
                {
                    using var db = new CyrivelDataEntities();

                    if (order != null)
                    {
                        // A null or empty order number is rejected with "Order number not found"
                        // before any lookups are made.
                        if (!String.IsNullOrEmpty(order.OrderNo))
                        {
                            // The warehouse is resolved from the request's warehouse object; a
                            // null result ends the request.
                            var warehouse = StandardHelper.GetWarehouse(order.Warehouse);

                            if (warehouse == null)
                            {
                                resp.Success = false;
                                // Reads order.Warehouse.Code, so a request with a null Warehouse
                                // object ends in the catch block rather than this message.
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                                
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                } 

                                return new JsonResult(resp);
                            }

                            // The company is taken from the warehouse's entity group, not from the
                            // logged-in user. It is used for the creation log below, while debug
                            // logs use the user's company.
                            var compId = warehouse.a_entity.a_entity_group.CompanyId;

                            // Only the Generate and Return document types pass; any other value is
                            // echoed back in the failure message.
                            if (order.DocType != ReceivingDocType.Generate && order.DocType != ReceivingDocType.Return)
                            {
                                resp.Success = false;
                                resp.Message = string.Format("Document type: {0} not found", order.DocType);

                                return new JsonResult(resp);
                            }

                            // A null detail list fails, but an empty list passes and saves an
                            // order with no lines.
                            if (order.OrderDetails != null)
                            {
                                // Item masters and UOMs are loaded in full once, so each detail
                                // line is then resolved in memory.
                                var itemMasterList = await db.a_item_master.ToListAsync();
                                var uomMasterList = await db.a_item_uom.ToListAsync();

                                // The duplicate check matches on reference number among active,
                                // uncancelled orders, with no company filter.
                                var receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && !x.IsCancelled && x.IsActive);

                                if (receivingOrder != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving order: " + order.OrderNo + " already created";

                                    return new JsonResult(resp);
                                }                               
 
                                // IsAutoGenerated marks the order as created through this
                                // endpoint, and the creating user comes from the current session.
                                receivingOrder = new a_receiving
                                {
                                    ReceivingRefNo = order.OrderNo,
                                    CompanyId = warehouse.a_entity.a_entity_group.CompanyId,
                                    WarehouseId = warehouse.WarehouseId,
                                    DocType = "Generate",
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = _userService.GetUserId(),
                                    Remark = order.Remark,
                                    IsAutoGenerated = true
                                };

                                // Adding the order only stages it in the context. If a later SKU
                                // or UOM check returns early, the context is disposed unsaved and
                                // nothing is written.
                                db.a_receiving.Add(receivingOrder);

                                foreach (var orderDetail in order.OrderDetails)
                                {
                                    // Item masters are matched by code among active records only.
                                    var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive);

                                    if(itemMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";

                                        return new JsonResult(resp);
                                    }

                                    // The UOM must belong to the matched item master. For example,
                                    // the same UOM code defined for a different SKU does not
                                    // match.
                                    var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive);

                                    if (uomMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";

                                        return new JsonResult(resp);
                                    }

                                    // Repeated item/UOM pairs in the payload are merged into one
                                    // line. For example, two details for SKU X in EA with 5 and 3
                                    // produce a single line with Qty 8.
                                    var orderDetailIfExit = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);

                                    if (orderDetailIfExit == null)
                                    {
                                        // The line is tied to its order by being added to
                                        // receivingOrder.a_receiving_detail.
                                        var subOrderDetail = new a_receiving_detail
                                        {
                                            ReceivingId = receivingOrder.ReceivingId,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            Qty = orderDetail.OrderQty,
                                            LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive).ToList().Count + 1,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = _userService.GetUserId()
                                        };

                                        receivingOrder.a_receiving_detail.Add(subOrderDetail);
                                    }
                                    else
                                    {
                                        orderDetailIfExit.Qty += orderDetail.OrderQty;
                                    }

                                }

                                // The order and all its lines are written in one SaveChangesAsync
                                // call, after every detail has passed validation.
                                await db.SaveChangesAsync();

                                // The creation log is recorded on every successful save, whatever
                                // the debug setting.
                                Logger.Log(compId, "Receiving", "Order Creared [Order No: "+ receivingOrder.ReceivingRefNo + "]");

                                resp.Success = true;
                                resp.Message = " Order created";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                } 
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                } 
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            } 
                        }
                    }
                    else
                    {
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
        /// Applies a batch of scanned serials in one of three modes chosen by request flags:
        /// receiving, pairing, or otherwise un-pairing.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
		[Route("UpdateReceivingOrderOld")]
        [HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderOld(JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();

            var Logger = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };

            try
            {
                // Unlike the other endpoints, no debug logging of the request payload happens
                // here.
                var isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (isAuthenticated)
                {
                    // IsReceiving is checked first, so a request with both IsReceiving and
                    // IsPairing set is handled as receiving.
                    if (receivingList.IsReceiving)
                    {
                        // Only the ItemSerialId of each scanned serial is passed on. This branch
                        // always reports success unless the call throws.
                        Logics.Receiving.UpdateReceivingSerials(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList.ItemSerialList.Select(x => x.ItemSerialId).ToList());
                        resp.Success = true;
                        resp.Message = "Scanned serials received successfully";
                    }
                    else if (receivingList.IsPairing)
                    {
                        // A false result from the pairing logic is reported as some scanned
                        // serials being active.
                        var result = Logics.Receiving.UpdatePairingSerials(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);

                        resp.Success = result;
                        resp.Message = result ? "Scanned serials paired successfully" : "Some of the scanned serials are active";
                    }
                    else
                    {
                        // When neither flag is set, the serials are un-paired. A false result is
                        // reported as the serials not matching the selected detail.
                        var result = Logics.Receiving.UnPairSerials(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);

                        resp.Success = result;
                        resp.Message = result ? "Scanned serials un-paired successfully" : "Scanned serials doesn't match selected detail";
                    }
                }
                else
                {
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
        /// Passes a scanned GS1 pairing or receiving batch to
        /// Logics.Receiving.UpdateGS1PairingReceiving and returns its response. In debug mode the
        /// incoming and outgoing payloads are logged with the V2 LogHelper.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateGS1PairingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdateGS1PairingOrder(JsonItemSerialList receivingList)
        {
            // Replaced by the logic's own response when access is granted.
            var resp = new JsonBatchResponse();           

            // Carries the user's company id, so the V2 logging calls below need no company
            // argument.
            var LoggerV2 = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateGS1PairingOrder",
                CompId = _userService.GetUserCompanyId()
            };
           

            var Logger = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateGS1PairingOrder"
            };

            // The incoming payload is logged before the access check, so in debug mode
            // unauthenticated requests are recorded too.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                // The log write runs on a separate task that is not awaited, so the request does
                // not wait for it and its failures never reach the caller.
                Task.Run(async () =>
                {
                    // The IsPairing flag chooses only the text prefix of the log entry; the full
                    // request is serialized in either case.
                    await LoggerV2.LogWithConnAsync(TransactionType.IncomingReceiving.ToString(), receivingList.IsPairing ? new List<string> { "HHT Incoming GS1 Receiving " + JsonConvert.SerializeObject(receivingList) } : new List<string> { "Pelvilix HHT Incoming DO/DN Receiving " + JsonConvert.SerializeObject(receivingList) });
                });
            }

            // No try/catch surrounds this method, so an exception from the access check or the
            // logic call leaves the action instead of becoming a failure message.
            var isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

            if (isAuthenticated)
            {
                resp = await Logics.Receiving.UpdateGS1PairingReceiving(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";               
            }

            // The outgoing response is logged the same way, also without being awaited.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.IncomingReceiving.ToString(), receivingList.IsPairing ? new List<string> { "HHT Outgoing PO/ASN Receiving " + JsonConvert.SerializeObject(resp) } : new List<string> { "Pelvilix HHT Outgoing DO/DN Receiving " + JsonConvert.SerializeObject(resp) });
                });
            }
            
            return new JsonResult(resp);
        }

        /// <summary>
        /// Builds a receiving order from a list of scanned serials by handing it to
        /// Logics.Receiving.CreateReceivingOrder, along with the user's id, name, client IP and
        /// company.
        /// </summary>
        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrder")]
        [RequestResponseLogging]
        [HttpPost]
        public async Task<JsonResult> CreateReceivingOrder(JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();

            // Logged under the "Pairing" controller name, unlike the other endpoints here, which
            // log under "Receiving".
            var LoggerV1 = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Pairing",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateReceivingOrder"
            };
            
            var isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

            // Access failure returns at once, with no debug log of the request.
            if (!isAuthenticated)
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                return new JsonResult(resp);
            }

            JsonBatchResponse processResult = await Logics.Receiving.CreateReceivingOrder(receivingList, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUserCompanyId());

            // The logic's response is returned unchanged, so its Success and Message are what the
            // caller sees.
            resp = processResult;

            // In debug mode the request is logged only after processing has finished, so a request
            // that throws in the logic call is not logged here.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                LoggerV1.Log(_userService.GetUserCompanyId(), "Pairing", "Incoming Pairing: " + JsonConvert.SerializeObject(receivingList));
            }


            return new JsonResult(resp);
        }
    }
}
