/*
 * Serves the mobile issuance flow for delivery orders: listing orders and their serials, issuing
 * them and recording delivery. Each endpoint builds a LogHelper tagged with the caller, checks API
 * access for the caller's username, company and IP before any work, and answers with a JsonResult
 * whose Success and Message carry the outcome. All but the bulk issue endpoint catch exceptions
 * into Message, and failures are logged only when the company has debug mode on. Issuing either
 * walks one whole order through Entity Framework, saving serial by serial, or bulk-updates the
 * requested serials with Dapper and then recomputes picking, order and delivery order states from
 * a fresh read. Completion expects an order that is already issued and not yet delivered.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using JsonDataClass;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using Cyrivel.Data;
using Cyrivel.Api.Middleware;
using Cyrivel.Data.Model;
using System.Data;
using Newtonsoft.Json;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using IntegrationHelper = Cyrivel.Core.Helpers.IntegrationHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V1.Logics.Integration.Lannedor;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using System.Data.Entity;
using Cyrivel.Core.Services;
using Cyrivel.Data.Models;
using Dapper;
using Z.Dapper.Plus;
using System.Threading.Channels;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http.Features;
using MiniProfiler.Integrations;
using InventoryHelper = Cyrivel.Core.Helpers.InventoryHelper;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// Routed under api/v2/Issuance and hidden from the API explorer; its only field is the user
    /// service, so each action opens its own database context or connection.
    /// </summary>
    [Route("api/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class IssuanceController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's identity, company, user id and warehouse id for every check,
        /// record and log call.
        /// </summary>
        private readonly IUserService _userService;
        public IssuanceController(IUserService userService)
        {
            _userService = userService;
        }
        /// <summary>
        /// Lists the serials of one open delivery order for the scanner. Either the MOBILE/ISSUANCE
        /// grant or the V2_MOBILE/V2_ISSUANCE grant is enough.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetDeliveryOrderSerials(JsonOrderQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper()
            {
                Controller = nameof(IssuanceController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetDeliveryOrderSerials)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MOBILE.ToString(), ControllerType.ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                    AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.V2_MOBILE.ToString(), ControllerType.V2_ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // An unknown warehouse ends the request at once. The order lookup below
                        // matches by reference number and state only, so the warehouse acts just
                        // as this gate.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Only an active order that is neither cancelled nor issued is found; any
                        // other order gets the not found message.
                        var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == query.OrderNo && x.IsActive && !x.IsCancelled && !x.IsIssued);
                        if (order != null)
                        {
                            var ItemSerialList = new List<JsonItemSerial>();

                            // Details and their serials are copied with ToList before iterating,
                            // and each serial of each detail becomes one entry in the response.
                            foreach (a_delivery_order_detail detail in order.a_delivery_order_detail.ToList())
                            {
                                foreach (a_delivery_order_serial serial in detail.a_delivery_order_serial.ToList())
                                {
                                    // A delivery serial points either at a picked item serial or
                                    // at a packing. With PickingSerialId set, the item serial
                                    // supplies serial, EPC, quantity, item code, description and
                                    // unit. Otherwise the packing serial fills both SerialNo and
                                    // EpcNo, Qty is the packing's TotalPackages, and item code,
                                    // description and unit all read Package.
                                    var json = new JsonItemSerial()
                                    {
                                        OrderNo = order.DeliveryRefNo,
                                        SerialNo = serial.PickingSerialId != null ? serial.a_picking_serial.a_item_serial.Serial : serial.a_packing_serial.a_packing.PackingSerial,
                                        EpcNo = serial.PickingSerialId != null ? serial.a_picking_serial.a_item_serial.EncodedEPC : serial.a_packing_serial.a_packing.PackingSerial,
                                        Qty = serial.PickingSerialId != null ? serial.a_picking_serial.a_item_serial.Qty : serial.a_packing_serial.a_packing.TotalPackages,
                                        ItemMasterCode = serial.PickingSerialId != null ? serial.a_picking_serial.a_item_serial.a_item_master.Code : "Package",
                                        Description = serial.PickingSerialId != null ? serial.a_picking_serial.a_item_serial.a_item_master.Description : "Package",
                                        ItemUomCode = serial.PickingSerialId != null ? serial.a_picking_serial.a_item_serial.a_item_uom.Code : "Package",
                                        IsPackage = serial.PackingSerialId != null ? true : false,
                                    };
                                    ItemSerialList.Add(json);
                                }
                            }

                            // Success is set even when the order has no serials, which gives an
                            // empty list.
                            resp.Success = true;
                            resp.SerialNos = ItemSerialList;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order: " + query.OrderNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends as a failed response whose Message is the exception text.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Issues a whole delivery order through Entity Framework. Each delivery serial's picking
        /// serial and item serial are marked issued, issued quantities rise on picking and order
        /// details, picking and order headers close once nothing remains outstanding, stock
        /// summaries drop and a transaction row is written; then the delivery order itself is
        /// marked issued. Saves happen per serial with no enclosing transaction, so an exception
        /// midway leaves earlier serials saved and the order still open.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderByDoc")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = nameof(IssuanceController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdateDeliveryOrderByDoc)
            };
            try
            {
                // Only the MOBILE/ISSUANCE grant is accepted here, while the read endpoints also
                // accept the V2 grant.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MOBILE.ToString(), ControllerType.ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + issueList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // The order must belong to the requested warehouse through its sales
                        // order, and it must be active, not issued and not cancelled.
                        var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo &&
                            x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsIssued && !x.IsCancelled);
                        if (order != null)
                        {
                            // A 17-digit local timestamp to the millisecond, shared by every
                            // transaction row of this issue.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (a_delivery_order_detail detail in order.a_delivery_order_detail.ToList())
                            {
                                foreach (a_delivery_order_serial serial in detail.a_delivery_order_serial.ToList())
                                {
                                    // Hard-picked serial: the item serial's full quantity is added
                                    // to both the picking detail and the order detail. For
                                    // example, a detail with Qty 10 and IssuedQty 4 that issues a
                                    // serial of 6 reaches 10 and has nothing outstanding.
                                    if (serial.PickingSerialId != null)// Hard Pick
                                    {
                                        serial.a_picking_serial.IsIssued = true;
                                        serial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                        serial.a_picking_serial.IssuedDate = DateTime.Now;
                                        serial.a_picking_serial.a_picking_detail.IssuedQty += serial.a_picking_serial.a_item_serial.Qty;
                                        serial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += serial.a_picking_serial.a_item_serial.Qty;

                                        a_picking header = serial.a_picking_serial.a_picking_detail.a_picking;
                                        // The picking header closes only when none of its details
                                        // has Qty - IssuedQty above zero. The check already sees
                                        // the quantity just added, so the last serial of a picking
                                        // closes it.
                                        if (!header.IsIssued)
                                        {
                                            var hasUnissuedPickingDetail = header.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                            if (!hasUnissuedPickingDetail)
                                            {
                                                header.IsIssued = true;
                                                header.IssuedBy = _userService.GetUserId();
                                                header.IssuedDate = DateTime.Now;
                                            }
                                            db.Entry(header).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        // The same rule closes the sales order reached through the
                                        // picking, this time over its order details. Each header
                                        // is checked only while it is still open.
                                        if (!header.a_order.IsIssued)
                                        {
                                            var hasUnissuedOrderDetail = header.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                            if (!hasUnissuedOrderDetail)
                                            {
                                                header.a_order.IsIssued = true;
                                                header.a_order.IssuedBy = _userService.GetUserId();
                                                header.a_order.IssuedDate = DateTime.Now;
                                            }
                                            db.Entry(header).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        // Stock leaves the warehouse, bin, zone and item-master
                                        // summaries by the item serial's quantity. The transaction
                                        // row links the bin, the quantity and this delivery
                                        // serial's id, and counts packages only for pallets.
                                        InventoryHelper.UpdateWarehouseSummary(serial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, (int)serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateBinSummary(serial.a_picking_serial.a_item_serial.BinId, (int)serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateZoneSummary(serial.a_picking_serial.a_item_serial.a_bin.ZoneId, (int)serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateItemMasterSummary(serial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, nameof(IssuanceController).Replace("Controller", string.Empty), serial.a_picking_serial.a_item_serial.ItemSerialId, serial.a_picking_serial.a_item_serial.IsPallet ? (int)serial.a_picking_serial.a_item_serial.Packages : 0, serial.a_picking_serial.a_item_serial.BinId, null, serial.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.ISSUANCE, serial.DeliveryOrderSerialId, null, null);

                                        // For a transfer order the serial also stops counting as
                                        // received and is flagged as in transfer transit.
                                        serial.a_picking_serial.a_item_serial.IsIssued = true;

                                        if (order.a_order.IsTransfer)
                                        {
                                            serial.a_picking_serial.a_item_serial.IsReceived = false;
                                            serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                            serial.a_picking_serial.a_item_serial.UpdatedDate = DateTime.Now;
                                        }

                                        // A pallet's children, and their children in turn, get the
                                        // same flags through UpdatePallet, which saves them on its
                                        // own context before this serial is saved.
                                        if (serial.a_picking_serial.a_item_serial.IsPallet)
                                        {
                                            UpdatePallet(serial.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                        }

                                        db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                                        // Saving once per serial makes each serial durable before
                                        // the next one is processed.
                                        await db.SaveChangesAsync();
                                    }
                                    else if (serial.PackingSerialId != null)// Package
                                    {
                                        serial.a_packing_serial.a_picking_serial.IsIssued = true;
                                        serial.a_packing_serial.a_picking_serial.IssuedBy = _userService.GetUserId();
                                        serial.a_packing_serial.a_picking_serial.IssuedDate = DateTime.Now;
                                        serial.a_packing_serial.a_picking_serial.a_picking_detail.IssuedQty += serial.a_packing_serial.a_picking_serial.a_item_serial.Qty;
                                        serial.a_packing_serial.a_picking_serial.a_picking_detail.a_order_detail.IssuedQty += serial.a_packing_serial.a_picking_serial.a_item_serial.Qty;

                                        a_picking header = serial.a_packing_serial.a_picking_serial.a_picking_detail.a_picking;
                                        if (!header.IsIssued)
                                        {
                                            var hasUnissuedPickingDetail = header.a_picking_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                            if (!hasUnissuedPickingDetail)
                                            {
                                                header.IsIssued = true;
                                                header.IssuedBy = _userService.GetUserId();
                                                header.IssuedDate = DateTime.Now;
                                            }
                                            db.Entry(header).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        if (!header.a_order.IsIssued)
                                        {
                                            var hasUnissuedOrderDetail = header.a_order.a_order_detail.Any(x => x.Qty - x.IssuedQty > 0);
                                            if (!hasUnissuedOrderDetail)
                                            {
                                                header.a_order.IsIssued = true;
                                                header.a_order.IssuedBy = _userService.GetUserId();
                                                header.a_order.IssuedDate = DateTime.Now;
                                            }
                                            db.Entry(header).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        InventoryHelper.UpdateWarehouseSummary(serial.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateBinSummary(serial.a_packing_serial.a_picking_serial.a_item_serial.BinId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateZoneSummary(serial.a_packing_serial.a_picking_serial.a_item_serial.a_bin.ZoneId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateItemMasterSummary(serial.a_packing_serial.a_picking_serial.a_item_serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId, (int)serial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId, -serial.a_packing_serial.a_picking_serial.a_item_serial.Qty);
                                        InventoryHelper.UpdateSerialBinTransaction(transactionId, nameof(IssuanceController).Replace("Controller", string.Empty), serial.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, serial.a_packing_serial.a_picking_serial.a_item_serial.IsPallet ? (int)serial.a_packing_serial.a_picking_serial.a_item_serial.Packages : 0, serial.a_packing_serial.a_picking_serial.a_item_serial.BinId, null, serial.a_packing_serial.a_picking_serial.a_item_serial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.ISSUANCE, serial.DeliveryOrderSerialId, null, null);

                                        serial.a_packing_serial.a_picking_serial.a_item_serial.IsIssued = true;

                                        if (order.a_order.IsTransfer)
                                        {
                                            serial.a_packing_serial.a_picking_serial.a_item_serial.IsReceived = false;
                                            serial.a_packing_serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                                            serial.a_packing_serial.a_picking_serial.a_item_serial.UpdatedDate = DateTime.Now;
                                        }

                                        if (serial.a_packing_serial.a_picking_serial.a_item_serial.IsPallet)
                                        {
                                            UpdatePallet(serial.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId, order.a_order.IsTransfer);
                                        }

                                        db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                }
                            }

                            // After the loop the order is marked issued whatever the header checks
                            // found. Its IssuedDate is copied from the picking serial behind the
                            // last serial of the last detail, reached through the packing when
                            // that serial has no PickingSerialId. With no details, LastOrDefault
                            // yields null, this line throws, and the catch reports the exception
                            // message.
                            order.IsIssued = true;
                            order.IssuedBy = _userService.GetUserId();
                            order.IssuedDate = (order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().PickingSerialId != null)
                                 ? order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_picking_serial.IssuedDate
                                 : order.a_delivery_order_detail.LastOrDefault().a_delivery_order_serial.LastOrDefault().a_packing_serial.a_picking_serial.IssuedDate;

                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                            await db.SaveChangesAsync();

                            resp.Success = true;
                            resp.Message = "Order: " + issueList.OrderNo + " successfully issued";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order: " + issueList.OrderNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Issues a list of delivery serials by handing them to the Issuance logic, which uses
        /// UpdateDeliveryOrderBySerials_Lannedor when the LANNEDOR_API_INTEGRATION system parameter
        /// is on for the company. It is reached by POST at the route ending in Old, and success is
        /// reported once the call returns without throwing.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderBySerialsOld")]
        [HttpPost]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = nameof(IssuanceController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdateDeliveryOrderBySerials)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MOBILE.ToString(), ControllerType.ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.LANNEDOR_API_INTEGRATION))
                    {
                        // Only each entry's DeliveryOrderSerialId is passed on; the other request
                        // fields play no part here.
                        Issuance.UpdateDeliveryOrderBySerials_Lannedor(_userService.GetUserId(), _userService.GetUsername(), _userService.GetUserCompanyId(), HttpContext.Connection.RemoteIpAddress.ToString(), issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList());
                    }
                    else
                    {
                        Issuance.UpdateDeliveryOrderBySerials(_userService.GetUserId(), _userService.GetUsername(), _userService.GetUserCompanyId(), HttpContext.Connection.RemoteIpAddress.ToString(), issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList());
                    }

                    resp.Success = true;
                    resp.Message = "Issuance done successfully";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Issues the requested delivery serials in bulk. Rows are read with Dapper multi-mapping,
        /// and their picking serials and item serials are flagged and bulk-updated. Delivery orders
        /// and sales orders are then read again so issued quantities and header flags can be
        /// recomputed from what the database now holds. Transaction rows, stock summaries and
        /// integration posts run on a background task that is not awaited. There is no try/catch
        /// here, so an exception propagates out of the action instead of becoming a Message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials_Dapper(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = nameof(IssuanceController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdateDeliveryOrderBySerials)
            };

            // Either the MOBILE/ISSUANCE grant or the V2_MOBILE/V2_ISSUANCE grant lets the request
            // through; otherwise it returns at once.
            if (!(AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MOBILE.ToString(), ControllerType.ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.V2_MOBILE.ToString(), ControllerType.V2_ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                }
                return new JsonResult(resp);
            }

            // Dapper queries and Z.Dapper.Plus bulk operations run over the database connection
            // taken from a new Entity Framework context.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            using (var plusDb = new DapperPlusContext(conn))
            {
                // Batch id for the transaction rows written by the background task, as a 17-digit
                // local timestamp.
                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var logsList = new List<string>() { };

                // Filled after the bulk updates and consumed only inside the background task.
                var transactions = new List<TransactionModel>();
                var summaries = new List<SummaryModel>();
                a_container container = null;
                a_vehicle vehicle = null;
                // After an insert or merge of a container, its generated ContainerId is copied
                // onto each of its details, so details inserted next carry the new key. The
                // vehicle mapping below does the same for its delivery orders.
                plusDb.Entity<a_container>().Identity(x => x.ContainerId).Ignore(x => x.a_container_detail).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_container_detail.ToList().ForEach(s =>
                        {
                            s.ContainerId = x.ContainerId;
                        });
                    }
                });
                plusDb.Entity<a_vehicle>().Identity(x => x.VehicleId).Ignore(x => x.a_delivery_order).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_delivery_order.ToList().ForEach(s =>
                        {
                            s.VehicleId = x.VehicleId;
                        });
                    }
                });

                // The warehouse comes from the user's own warehouse id, not from the request, and
                // only supplies the location code for the WMS payload.
                var warehouse = StandardHelper.GetWarehouse(_userService.GetUserWarehouseId());
                var company = _userService.GetUserCompany();
                var userId = _userService.GetUserId();
                var userName = _userService.GetUsername();
                // With debug mode on, the whole incoming request is logged as JSON before any
                // change is made.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Incoming Issuance: " + JsonConvert.SerializeObject(issueList));
                }

                // Inner joins keep only delivery serials that have a picking serial, so packed
                // serials without one are left out of the whole update. Dapper expands the id list
                // into the IN clause. On each row it splits the columns at the key names in
                // splitOn, which must stay in the same order as the types array. The map lambda
                // then links the nine objects into one graph per delivery serial.
                var deliveryserials = conn.Query<a_delivery_order_serial>
                    (@"select * from a_delivery_order_serial a inner join a_delivery_order_detail b on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial c on c.PickingSerialId = a.PickingSerialId inner join a_picking_detail d on d.PickingDetailId = c.PickingDetailId inner join a_order_detail e on e.OrderDetailId = d.OrderDetailId inner join a_order f on f.OrderId = e.OrderId inner join a_item_serial g on g.ItemSerialId = c.ItemSerialId inner join a_bin h on h.BinId = g.BinId inner join a_zone i on i.ZoneId = h.ZoneId where a.DeliveryOrderSerialId in @Serials",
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
                        var h = (a_bin)objects[7];
                        var i = (a_zone)objects[8];
                        a.a_delivery_order_detail = b;
                        a.a_picking_serial = c;
                        c.a_picking_detail = d;
                        c.a_item_serial = g;
                        g.a_bin = h;
                        h.a_zone = i;
                        d.a_order_detail = e;
                        e.a_order = f;
                        return a;
                    },
                    new { Serials = issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList() },
                    splitOn: "DeliveryOrderDetailId, PickingSerialId, PickingDetailId, OrderDetailId, OrderId, ItemSerialId, BinId, ZoneId");

                // Dapper buffers the result by default, so these edits land on the same objects
                // that are bulk-updated and projected later. Each picking serial and item serial
                // is flagged issued, and for a transfer order the item serial also leaves the
                // received state and enters transfer transit.
                foreach (var item in deliveryserials)
                {
                    item.a_picking_serial.IsIssued = true;
                    item.a_picking_serial.IssuedBy = _userService.GetUserId();
                    item.a_picking_serial.IssuedDate = DateTime.Now;

                    item.a_picking_serial.a_item_serial.IsIssued = true;

                    if (item.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer)
                    {
                        item.a_picking_serial.a_item_serial.IsReceived = false;
                        item.a_picking_serial.a_item_serial.IsTransferTransit = true;
                        item.a_picking_serial.a_item_serial.UpdatedDate = DateTime.Now;
                    }
                }

                // This write must come before the reads below, which recompute issued quantities
                // from the picking serials' IsIssued as stored. Besides the delivery serials, it
                // writes back the picking serials, item serials, picking details and order details
                // attached to them.
                conn.BulkUpdate(deliveryserials).AlsoBulkUpdate(x => x.a_picking_serial, x => x.a_picking_serial.a_item_serial, x => x.a_picking_serial.a_picking_detail, x => x.a_picking_serial.a_picking_detail.a_order_detail);
                if (container != null)
                {
                    conn.BulkMerge(container).ThenBulkInsert(x => x.a_container_detail);
                }


                // Reloads every delivery order touched, with its details, serials and picking
                // serials. Each row yields fresh objects, one header holding one detail holding
                // one serial, which the grouping below merges. The inner join on picking serial
                // again leaves packed serials out.
                var deliveryOrders = conn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>
                    (@"select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId where a.DeliveryOrderId in @OrderId",
                    (header, dtl, serial, pckserial) =>
                    {
                        header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                        header.a_delivery_order_detail.Add(dtl);
                        dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                        dtl.a_delivery_order_serial.Add(serial);
                        serial.a_picking_serial = pckserial;
                        return header;
                    },
                    new { OrderId = deliveryserials.Select(x => x.a_delivery_order_detail.DeliveryOrderId).ToList() },
                    splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId").ToList();
                // Merges the per-row objects into one header per DeliveryOrderId and one detail
                // per DeliveryOrderDetailId, each detail holding the serials of all its rows. Rows
                // (order 1, detail 1, serial 1), (1, 1, 2) and (1, 2, 3) become order 1, with
                // detail 1 holding serials 1 and 2 and detail 2 holding serial 3.
                var newDeliveryOrders = deliveryOrders.GroupBy(x => x.DeliveryOrderId).Select(g =>
                {
                    var order = g.First();
                    order.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                    {
                        var dtl = v.First();
                        if (dtl.a_delivery_order_serial.Count > 0)
                        {
                            dtl.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList().ToList();
                        }
                        return dtl;
                    }).ToList();
                    return order;
                }).ToList();

                // Reads the sales orders behind the pickings touched, filtered by picking id, with
                // their order details, pickings, picking details and picking serials. The left
                // join keeps picking details that have no serials, and the map adds a serial only
                // when one came back.
                var orders = conn.Query<a_order, a_order_detail, a_picking, a_picking_detail, a_picking_serial, a_order>
                    (@"select * from a_order a inner join a_order_detail b on a.orderid = b.orderid inner join a_picking c on a.orderid = c.orderid inner join a_picking_detail d on b.orderdetailid = d.orderdetailid left join a_picking_serial e on d.pickingdetailid = e.pickingdetailid where c.pickingid in @OrderId",
                    (order, orddtl, pckorder, pckdtl, pckserial) =>
                    {
                        order.a_order_detail = order.a_order_detail ?? new List<a_order_detail>();
                        order.a_order_detail.Add(orddtl);
                        order.a_picking = order.a_picking ?? new List<a_picking>();
                        order.a_picking.Add(pckorder);
                        pckorder.a_picking_detail = pckorder.a_picking_detail ?? new List<a_picking_detail>();
                        pckorder.a_picking_detail.Add(pckdtl);
                        pckdtl.a_picking_serial = pckdtl.a_picking_serial ?? new List<a_picking_serial>();
                        if (pckserial != null) pckdtl.a_picking_serial.Add(pckserial);
                        return order;
                    },
                    new { OrderId = deliveryserials.Select(x => x.a_picking_serial.a_picking_detail.PickingId).ToList() },
                    splitOn: "OrderDetailId, PickingId, PickingDetailId, PickingSerialId").ToList();
                // Regroups the rows into one order per OrderId with distinct order details. Each
                // order gets one picking per PickingId, and each picking holds distinct picking
                // details, each with the serials of all its rows.
                var neworders = orders.GroupBy(x => x.OrderId).Select(g =>
                {
                    var order = g.First();
                    order.a_order_detail = g.Select(p => p.a_order_detail.Single()).GroupBy(l => l.OrderDetailId).Select(c =>
                    {
                        var dtl = c.First();
                        return dtl;
                    }).ToList();
                    order.a_picking = g.Select(p => p.a_picking.Single()).GroupBy(a => a.PickingId).Select(v =>
                    {
                        var dtl = v.First();
                        dtl.a_picking_detail = v.Select(p => p.a_picking_detail.Single()).GroupBy(e => e.PickingDetailId).Select(k =>
                        {
                            var dtl = k.First();
                            if (dtl.a_picking_serial.Count > 0)
                            {
                                dtl.a_picking_serial = k.Select(z => z.a_picking_serial.Single()).ToList().ToList();
                            }
                            return dtl;
                        }).ToList();
                        return dtl;
                    }).ToList();
                    return order;
                }).ToList();
                // With LANNEDOR_API_INTEGRATION on, only issued quantities are recomputed; no
                // picking or order header is closed here.
                if (StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.LANNEDOR_API_INTEGRATION))
                {
                    foreach (var order in neworders)
                    {
                        // Only active pickings not yet issued, and their active details, are
                        // recomputed.
                        foreach (var picking in order.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                        {
                            foreach (var detail in picking.a_picking_detail.Where(x => x.IsActive).ToList())
                            {
                                // IssuedQty is rebuilt as the sum of active, picked and issued
                                // serial quantities rather than incremented, so processing the
                                // same serials again gives the same total. The matching order
                                // detail receives the same value.
                                var TotalSerialPicked = detail.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);
                                detail.IssuedQty = TotalSerialPicked;
                                order.a_order_detail.FirstOrDefault(x => x.OrderDetailId == detail.OrderDetailId).IssuedQty = TotalSerialPicked;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var order in neworders)
                    {
                        foreach (var picking in order.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                        {
                            foreach (var detail in picking.a_picking_detail.Where(x => x.IsActive).ToList())
                            {
                                var TotalSerialPicked = detail.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);
                                detail.IssuedQty = TotalSerialPicked;
                                order.a_order_detail.FirstOrDefault(x => x.OrderDetailId == detail.OrderDetailId).IssuedQty = TotalSerialPicked;
                            }
                            // A picking closes when every active detail has nothing outstanding.
                            // For example, Qty 5 with issued serials summing to 5 leaves 0 and
                            // counts as done. All is true on an empty set, so a picking with no
                            // active details also closes.
                            var isAllDetailIssued = picking.a_picking_detail.Where(x => x.IsActive).All(x => x.Qty - x.IssuedQty <= 0);
                            if (isAllDetailIssued)
                            {
                                picking.IsIssued = true;
                                picking.IssuedBy = _userService.GetUserId();
                                picking.IssuedDate = DateTime.Now;
                            }
                        }
                        // The sales order closes under the same rule over its active order
                        // details, covering all its pickings together.
                        if (order.a_order_detail.Where(x => x.IsActive).All(x => x.Qty - x.IssuedQty <= 0))
                        {
                            order.IsIssued = true;
                            order.IssuedBy = _userService.GetUserId();
                            order.IssuedDate = DateTime.Now;
                        }
                    }
                }

                // A delivery order counts as issued only when every reloaded serial of every
                // detail has an active, issued picking serial. IsIssued starts true and each
                // detail can only clear it.
                foreach (var header in newDeliveryOrders)
                {
                    header.IsIssued = true;
                    foreach (var detail in header.a_delivery_order_detail.ToList())
                    {
                        header.IsIssued &= detail.a_delivery_order_serial.All(x => x.a_picking_serial.IsIssued && x.a_picking_serial.IsActive);
                    }
                    if (header.IsIssued)
                    {
                        header.IssuedBy = _userService.GetUserId();
                        header.IssuedDate = DateTime.Now;
                        logsList.Add("Delivery order [" + header.DeliveryRefNo + "] issuance completed by " + _userService.GetUsername() + "!");
                    }
                }

                // One transaction row per delivery serial, using the picking serial's quantity and
                // the item serial's bin, zone and warehouse as origin. The delivery serial id goes
                // into TransactionId, and the batch id is passed separately when the rows are
                // written.
                transactions.AddRange(deliveryserials.Select(y => new TransactionModel()
                {
                    ItemSerialId = y.a_picking_serial.a_item_serial.ItemSerialId,
                    ItemMasterId = y.a_picking_serial.a_item_serial.ItemMasterId,
                    Qty = y.a_picking_serial.Qty,
                    WarehouseId = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                    OriginBin = y.a_picking_serial.a_item_serial.a_bin.BinId,
                    OriginZone = y.a_picking_serial.a_item_serial.a_bin.a_zone.ZoneId,
                    OriginWarehouse = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                    TransactionType = TransactionType.ISSUANCE,
                    TransactionId = y.DeliveryOrderSerialId,
                }).ToList());
                // Stock summaries are grouped by bin and item master with the negated sum of the
                // item serials' quantities. Two serials of 3 and 4 of one item in one bin give a
                // single entry of -7.
                summaries.AddRange(deliveryserials.Select(x => x.a_picking_serial.a_item_serial).GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                {
                    Bin = s.FirstOrDefault().a_bin,
                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                    TotalQty = -s.Sum(a => a.Qty),
                }).ToList());

                // Writes back the recomputed orders with their order details, pickings and picking
                // details, then the delivery order headers.
                conn.BulkUpdate(neworders).AlsoBulkUpdate(x => x.a_order_detail.ToList(), x => x.a_picking.ToList(), x => x.a_picking.SelectMany(y => y.a_picking_detail).ToList());
                conn.BulkUpdate(newDeliveryOrders);

                // Not awaited: the response is returned without waiting for this work, and an
                // exception inside it never reaches the caller. The task works from values read
                // earlier, such as company, userId, userName and warehouse.
                Task.Run(async () =>
                {
                    if (transactions.Count > 0)
                    {
                        // Transaction rows are written under the shared batch id before the
                        // summary change is applied.
                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                    }
                    if (summaries.Count > 0)
                    {
                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, company.CompanyId);
                    }

                    // Integration runs only when the company enables it. The WMS, OCEAN and
                    // LANNEDOR parameters are tried in that order, so the first one that is set
                    // wins.
                    if (company.EnableIntegration)
                    {
                        if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.WMS_API_INTEGRATION))
                        {
                            // Builds one fulfilment per OrderId in the request, named by that
                            // delivery order's reference number and marked shipped. It has one
                            // item line per ItemMasterId, whose qty sums the request's Qty values,
                            // at the user's warehouse code.
                            var models = issueList.ItemSerialList.GroupBy(x => x.OrderId).Select(x => new ItemFullfillmentModel()
                            {
                                soid = newDeliveryOrders.FirstOrDefault(o => o.DeliveryOrderId == x.Key).DeliveryRefNo,
                                status = "shipped",
                                items = x.GroupBy(s => s.ItemMasterId).Select(i => new ItemDetailsModel()
                                {
                                    item_id = i.FirstOrDefault().ItemMasterCode,
                                    location = warehouse.Code,
                                    qty = i.Sum(s => s.Qty),
                                }).ToList(),
                            }).ToList();

                            if (models.Count > 0)
                            {
                                foreach (var model in models)
                                {
                                    // Each fulfilment is posted as a transfer when its delivery
                                    // order is a transfer and as an issuance otherwise; the
                                    // outcome and receipt id are logged either way.
                                    var Response = await IntegrationHelper.PostDataAsync(new IntegrationModel
                                    {
                                        CompId = company.CompanyId,
                                        UserId = userId,
                                        TransactionType = newDeliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == model.soid).IsTransfer ? TransactionType.TRANSFER : TransactionType.ISSUANCE,
                                        ItemFullfillmentModel = model
                                    });
                                    if (Response.Success)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "API Integration", "Success: [" + Response.Message + "], Receipt: [" + Response.Receipt_Id + "]");
                                    }
                                    else
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "API Integration", "Error: [" + Response.Message + "], Receipt: [" + Response.Receipt_Id + "]");
                                    }
                                }
                            }
                        }
                        else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.OCEAN_API_INTEGRATION))
                        {
                            // Deliveries are grouped by transfer type, transfer flag and delivery
                            // order. A transfer goes to the stock transit call, DistOrder to
                            // customer delivery orders and ECommOrder to customer invoices, each
                            // followed by a stock adjustment call. Any other group gets no call.
                            foreach (var Delivery in deliveryserials.GroupBy(x => new { x.a_picking_serial.a_picking_detail.a_order_detail.a_order.TransferType, x.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer, x.a_delivery_order_detail.DeliveryOrderId }).ToList())
                            {
                                if (Delivery.Key.IsTransfer)
                                {
                                    await SmartApi.CreateStockTransitSimple(userId, userName, company.CompanyId, true, (int)Delivery.Key.DeliveryOrderId, Logger);
                                    await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)Delivery.Key.DeliveryOrderId, Logger, false, false, false, false, false, false, true, false);
                                }
                                else if (Delivery.Key.TransferType == "DistOrder")
                                {
                                    await SmartApi.CreateCustomerDeliveryOrders(userId, userName, company.CompanyId, true, (int)Delivery.Key.DeliveryOrderId, Logger);
                                    await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)Delivery.Key.DeliveryOrderId, Logger, false, false, false, false, true, false, false, false);
                                }
                                else if (Delivery.Key.TransferType == "ECommOrder")
                                {
                                    await SmartApi.CreateCustomerInvoiceSimple(userId, userName, company.CompanyId, true, (int)Delivery.Key.DeliveryOrderId, Logger);
                                    await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)Delivery.Key.DeliveryOrderId, Logger, false, false, false, false, true, false, false, false);
                                }
                            }
                        }
                        else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.LANNEDOR_API_INTEGRATION))
                        {
                            // Every reloaded delivery order is reported, whether or not it was
                            // found fully issued above.
                            var api = new LannedorMonitorErpApi(company.CompanyId, userId, Logger);
                            foreach (var order in newDeliveryOrders)
                            {
                                await api.PostReportDeliveries(order.DeliveryOrderId);
                            }
                        }
                    }
                });
                // Success is reported once the bulk writes return, whatever the background task
                // later does.
                resp.Success = true;
                resp.Message = "Order successfully issued";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Records delivery of an order that is already issued. The signature and an optional proof
        /// image arrive as base64 and are stored on the order with the delivered flag, user and
        /// time. An invalid or null signature string makes FromBase64String throw, and the catch
        /// turns that into the response message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CompleteDeliveryOrderByDoc")]
        [HttpPut]
        public async Task<JsonResult> CompleteDeliveryOrderByDoc(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = nameof(IssuanceController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(CompleteDeliveryOrderByDoc)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MOBILE.ToString(), ControllerType.ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var wareHouse = StandardHelper.GetWarehouse(issueList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + issueList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // Only an active, issued, undelivered and uncancelled order in the
                        // requested warehouse qualifies, so a second completion of the same order
                        // reports not found.
                        var order = await db.a_delivery_order.FirstOrDefaultAsync(x => x.DeliveryRefNo == issueList.OrderNo && x.a_order.WarehouseId == wareHouse.WarehouseId && x.IsActive && x.IsIssued && !x.IsDelivered && !x.IsCancelled);
                        if (order != null)
                        {
                            var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            order.Signature = System.Convert.FromBase64String(issueList.Signature);
                            if (!string.IsNullOrEmpty(issueList.Image))
                            {
                                order.Proof = System.Convert.FromBase64String(issueList.Image);
                            }

                            order.IsDelivered = true;
                            order.DeliveredBy = _userService.GetUserId();
                            order.DeliveredDate = DateTime.Now;

                            // Unlike the error logs, this entry is written whatever the debug
                            // setting.
                            Logger.Log(compId, nameof(IssuanceController).Replace("Controller", string.Empty), "Delivery Order Completed [Order No: " + order.DeliveryRefNo + "]");

                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                            await db.SaveChangesAsync();

                            resp.Success = true;
                            resp.Message = "Order: " + issueList.OrderNo + " successfully delivered";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order: " + issueList.OrderNo + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Applies the issue flags to every item serial whose ParentSerialId is serialId and
        /// descends into children that are pallets themselves. Each call opens its own context,
        /// loads the whole item serial table and saves each child at once, so these writes do not
        /// wait on the caller's SaveChanges. With IsTransfer the children also leave the received
        /// state and enter transfer transit, as their parent does.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsTransfer)
        {
            using (var db = new CyrivelDataEntities())
            {
                var itemSerials = db.a_item_serial.ToList();
                var childSerials = itemSerials.Where(x => x.ParentSerialId == serialId).ToList();

                foreach (a_item_serial childSerial in childSerials)
                {
                    if (!IsTransfer)
                    {
                        childSerial.IsIssued = true;
                    }
                    else
                    {
                        childSerial.IsIssued = true;
                        childSerial.IsReceived = false;
                        childSerial.IsTransferTransit = true;
                        childSerial.UpdatedDate = DateTime.Now;
                    }

                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        // Recursion depth follows the pallet nesting, and each level reloads the
                        // table in a new context.
                        UpdatePallet(childSerial.ItemSerialId, IsTransfer);
                    }
                }
            }
        }

        /// <summary>
        /// Lists delivery orders for a warehouse, passing the request flags through to
        /// Issuance.GetDeliveryOrders. Each order is returned with its id, reference number,
        /// reservation number, creation date and source warehouse code. The destination code is
        /// null when the sales order has no destination warehouse, and a null or empty result
        /// reports Orders not found.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDeliveryOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllDeliveryOrdersByLoc(int warehouseId, bool IsIssuance, bool IsReceiving, bool IsDelivery, bool IsTransfer, bool IsPutaway)
        {
            var resp = new JsonDataClass.V2.JsonOrderResponse();
            var Logger = new LogHelper()
            {
                Controller = nameof(IssuanceController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetAllDeliveryOrdersByLoc)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MOBILE.ToString(), ControllerType.ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                    AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.V2_MOBILE.ToString(), ControllerType.V2_ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    var orders = Issuance.GetDeliveryOrders(warehouseId, IsIssuance, IsReceiving, IsDelivery, IsTransfer, false, IsPutaway);
                    if (orders != null && orders.Count > 0)
                    {
                        resp.Success = true;
                        // Each order costs up to two GetWarehouse calls, one for the source code
                        // and one for the destination code.
                        resp.Orders = orders.Select(x => new JsonDataClass.V2.JsonOrder()
                        {
                            OrderId = x.DeliveryOrderId,
                            OrderNo = x.DeliveryRefNo,
                            ReservationNo = x.a_order.RefNo,
                            CreatedDate = x.CreatedDate,
                            FromLocation = StandardHelper.GetWarehouse(x.a_order.WarehouseId).Code,
                            ToLocation = x.a_order.DestinationWarehouseId != null ? StandardHelper.GetWarehouse((int)x.a_order.DestinationWarehouseId).Code : null,
                        }).ToList();
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Orders not found";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serials of several delivery orders at once. query.Orders holds
        /// comma-separated ids, so 12,15 becomes [12, 15]; a non-numeric or empty entry makes
        /// int.Parse throw, and the catch reports the message. IsPutaway and IsReceiving are passed
        /// through to Issuance.GetDeliveryOrderSerials unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order serials")]
        [Route("GetMultiDeliveryOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiDeliveryOrderSerials(JsonOrderQuery query)
        {
            var resp = new JsonDataClass.V2.JsonSerialResponse();
            var Logger = new LogHelper()
            {
                Controller = nameof(IssuanceController).Replace("Controller", string.Empty),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetMultiDeliveryOrderSerials)
            };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.MOBILE.ToString(), ControllerType.ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) ||
                    AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.V2_MOBILE.ToString(), ControllerType.V2_ISSUANCE.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    var orders = Issuance.GetDeliveryOrderSerials(query.IsPutaway, query.IsReceiving, query.Orders.Split(",").Select(int.Parse).ToList());
                    if (orders != null && orders.Count > 0)
                    {
                        // Fields come from the picking serial and its item serial, item master and
                        // brand. OriginalQty and Qty both start at the picked quantity, and IsRfid
                        // is false when TrackByRFID is null. With UOM conversion on, DisplayQty
                        // divides by the unit's Multiplier, so 24 picked with a multiplier of 12
                        // shows 2 before formatting.
                        resp.SerialNos = orders.Select(x => new JsonDataClass.V2.JsonSerial()
                        {
                            DetailId = x.a_delivery_order_detail.DeliveryOrderDetailId,
                            SerialNo = x.a_picking_serial.a_item_serial.Serial,
                            EpcNo = x.a_picking_serial.a_item_serial.EncodedEPC,
                            Batch = x.a_picking_serial.a_item_serial.Batch,
                            ItemMasterCode = x.a_picking_serial.a_item_serial.a_item_master.Code,
                            Brand = x.a_picking_serial.a_item_serial.a_item_master.a_item_brand.Code,
                            Description = x.a_picking_serial.a_item_serial.a_item_master.Description,
                            BinId = x.a_picking_serial.a_item_serial.BinId,
                            ItemSerialId = x.a_picking_serial.a_item_serial.ItemSerialId,
                            ItemMasterId = x.a_picking_serial.a_item_serial.ItemMasterId,
                            ItemUomId = x.a_picking_serial.a_item_serial.ItemUomId,
                            IsRfid = x.a_picking_serial.a_item_serial.a_item_master.TrackByRFID ?? false,
                            OriginalQty = x.a_picking_serial.Qty,
                            Qty = x.a_picking_serial.Qty,
                            DisplayQty = FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? x.a_picking_serial.Qty / x.a_picking_serial.a_item_serial.a_item_uom.Multiplier : x.a_picking_serial.Qty),
                            DeliveryOrderSerialId = x.DeliveryOrderSerialId,
                            OrderNo = x.a_delivery_order_detail.a_delivery_order.DeliveryRefNo,
                            OrderId = x.a_delivery_order_detail.DeliveryOrderId,
                            PickingId = x.a_picking_serial.a_picking_detail.PickingId,
                        }).ToList();
                        resp.Success = true;
                    }
                    else
                    {
                        // An empty result is reported as the orders having already been issued.
                        resp.Success = false;
                        resp.Message = "Order / Orders has been issued";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), nameof(IssuanceController).Replace("Controller", string.Empty), "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }
    }
}
