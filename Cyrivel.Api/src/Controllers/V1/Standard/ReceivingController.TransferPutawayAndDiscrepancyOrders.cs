/*
 * Puts received delivery-order serials into a bin and lists discrepancy orders for a warehouse.
 * UpdateDeliveryOrderSerialBin first checks the warehouse and bin and takes a JSON snapshot of the
 * affected order lines. It then matches each scanned serial to an order line that still has
 * quantity outstanding, marks the serial put away, moves it to the bin and closes orders that are
 * fully put away. Last, it starts SetDatabaseUpdatedDate in the background to stamp list update
 * dates. GetAllDiscrepancyOrdersByLoc filters discrepancy orders by receiving or putaway state.
 * Both endpoints check API access first and report the outcome through Success and Message.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V2.Models;
using System.Data.Entity.Core.Objects;
using Cyrivel.Core.Services;
using Cyrivel.Data.Model;
using JsonDataClass;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Services;
using Serilog;
using Dapper;
using MySql.Data.MySqlClient;
using System.Transactions;
using Microsoft.AspNetCore.Http.Features;
using Z.Dapper.Plus;
using System.Data;
using Cyrivel.Core.V2;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Puts scanned serials from received delivery orders into one bin. It returns at the first
        /// unknown warehouse, bin or serial with Success false. Serials that match no outstanding
        /// order line are passed over without error. If a later serial fails, the putaway flags
        /// already saved for earlier serials stay saved.
        /// </summary>
        [Authorize]
        [SwaggerOperation(null, null,
            Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();

            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDeliveryOrderSerialBin" };
            // Access is checked against the caller's name, company and IP before any database
            // work, and a refusal gives "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UPDATE.ToString(), ControllerType.Product.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // With automatic change detection off, an edit is written only when its entity
                    // is marked Modified or when DetectChanges runs before a save.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    #region Serial Putaway

                    List<JsonItemSerial> serialList = putawayList.ItemSerialList;
                    // Serials and delivery orders are loaded in full, and the matching below runs
                    // over these in-memory lists and their navigation collections.
                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    List<a_delivery_order> deliveryOrders = await db.a_delivery_order.ToListAsync();
                    List<a_packing> packings = await db.a_packing.ToListAsync();
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    List<OrderTransactionModel> orderTran = new List<OrderTransactionModel>();
                    int userId = _userService.GetUserId();
                    string userName = _userService.GetUsername();
                    int compId = _userService.GetUserCompanyId();
                    string ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                    // In debug mode the whole incoming request is logged before any check.
                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Incoming Putaway: " + JsonConvert.SerializeObject(putawayList), null); }
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode) { }
                        return new JsonResult(resp);
                    }

                    // The bin is looked up within the resolved warehouse, so a bin code that
                    // exists only in another warehouse is reported as not found.
                    a_bin bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode) { }
                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        #region For Discrepancy
                        // Takes a JSON snapshot of every detail line of the orders named in the
                        // request before anything changes. Any error here is only logged, and the
                        // putaway goes on.
                        try
                        {
                            using (var con = new CyrivelDataEntities().Database.Connection)
                            {
                                string sql = @"select * from a_delivery_order a "
                                 + "inner join a_delivery_order_detail b on a.deliveryorderid = b.deliveryorderid "
                                 + "where a.deliveryorderid in @Orders";

                                // Dapper multi-mapping fills the detail from DeliveryOrderDetailId
                                // onward, so each joined row gives a new header carrying one
                                // detail. Dapper expands the enumerable Orders parameter into the
                                // IN list.
                                var result = con.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order>(sql, (header, detail) =>
                                {
                                    header.a_delivery_order_detail ??= new List<a_delivery_order_detail>();
                                    header.a_delivery_order_detail.Add(detail);
                                    return header;
                                }, new { Orders = putawayList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "DeliveryOrderDetailId")
                                .ToList();

                                if (result != null)
                                {
                                    // Rows are folded back per order. For example, order 5 with
                                    // details 11 and 12 arrives as two headers, each holding one
                                    // detail, and leaves as one header holding [11, 12]. A
                                    // repeated detail id is kept once.
                                    var finalResult = result
                                        .GroupBy(x => x.DeliveryOrderId)
                                        .Select(g =>
                                        {
                                            var order = g.First();
                                            order.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).GroupBy(a => a.DeliveryOrderDetailId).Select(v => v.First()).ToList();
                                            return order;
                                        }).ToList();

                                    if (finalResult.Count > 0)
                                    {
                                        // Builds one transaction model per order, and each detail
                                        // carries its serialized state from before the putaway as
                                        // JsonOldValue.
                                        orderTran = finalResult.Select(x => new OrderTransactionModel
                                        {
                                            TransactionId = x.DeliveryOrderId,
                                            OrderType = OrderType.DeliveryOrder,
                                            TransactionDetail = x.a_delivery_order_detail.Select(d => new OrderTransactionDetailModel
                                            {
                                                DetailId = d.DeliveryOrderDetailId,
                                                JsonOldValue = JsonConvert.SerializeObject(d)
                                            }).ToList()
                                        }).ToList();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
                        }
                        #endregion
                        string code = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // This is a check pass before any change. A serial still awaited by some
                        // order line but with no a_item_serial row of that serial number stops the
                        // whole request.
                        foreach (JsonItemSerial serial in serialList)
                        {
                            // An order line awaits a serial when Qty is still above PutawayQty, it
                            // has no pallet, and it links to the serial's ItemSerialId. The link
                            // goes through the picking serial or, for packages, through the
                            // packing serial's picking serial.
                            if (deliveryOrders.Any(x => x.a_delivery_order_detail.Any(y => y.Qty - y.PutawayQty > 0 && y.PalletId == null && ((!serial.IsPackage && y.a_delivery_order_serial.Any(s => s.PickingSerialId != null && s.a_picking_serial.ItemSerialId == serial.ItemSerialId)) || (serial.IsPackage && y.a_delivery_order_serial.Any(s => s.PackingSerialId != null && s.a_packing_serial.a_picking_serial.ItemSerialId == serial.ItemSerialId))))) && !serials.Any(y => y.Serial == serial.SerialNo))
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        foreach (JsonItemSerial serial in serialList)
                        {
                            // Uses the same test as the check pass, and the first order it finds
                            // is the one this serial is put away against.
                            a_delivery_order deliveryOrder = deliveryOrders.FirstOrDefault(x => x.a_delivery_order_detail.Any(y => y.Qty - y.PutawayQty > 0 && y.PalletId == null && ((!serial.IsPackage && y.a_delivery_order_serial.Any(s => s.PickingSerialId != null && s.a_picking_serial.ItemSerialId == serial.ItemSerialId)) || (serial.IsPackage && y.a_delivery_order_serial.Any(s => s.PackingSerialId != null && s.a_packing_serial.a_picking_serial.ItemSerialId == serial.ItemSerialId)))));
                            if (deliveryOrder != null)
                            {
                                // The serial number must resolve to an a_item_serial row.
                                // Otherwise the request stops with "not found", while changes
                                // already saved for earlier serials remain.
                                a_item_serial sn = serials.FirstOrDefault(y => y.Serial == serial.SerialNo);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(compId, "Transfer Putaway", "Serial Processing [Serial: " + sn.Serial + "]", null); }

                                    // The line is chosen by the serial's item master among lines
                                    // that still have quantity outstanding.
                                    a_delivery_order_detail dod = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && x.Qty - x.PutawayQty > 0);
                                    if (dod != null)
                                    {
                                        a_delivery_order_serial serialCheck = null;
                                        // Only a serial that is received and not yet put away
                                        // qualifies, and packages are matched through their
                                        // packing serial.
                                        if (!serial.IsPackage)
                                        {
                                            serialCheck = dod.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                        }
                                        else
                                        {
                                            serialCheck = dod.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                        }
                                        if (serialCheck != null)
                                        {
                                            // The quantity is added to the line that owns the
                                            // delivery-order serial. For example, Qty 10 and
                                            // PutawayQty 4 with a serial of Qty 3 give PutawayQty
                                            // 7, leaving 3 outstanding.
                                            serialCheck.a_delivery_order_detail.PutawayQty += sn.Qty;
                                            serialCheck.IsPutaway = true;
                                            serialCheck.PutawayDate = DateTime.Now;
                                            serialCheck.PutawayBy = _userService.GetUserId();
                                            // Marking the entry Modified is what makes this save
                                            // write the serial row, since change detection is off.
                                            // The line's PutawayQty and the serial's bin are only
                                            // found by the DetectChanges before the final save.
                                            var dbSerialEntity = db.Entry<a_delivery_order_serial>(serialCheck);
                                            dbSerialEntity.State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            // The serial moves to the requested bin only after its
                                            // delivery-order serial has been saved.
                                            sn.BinId = bin.BinId;

                                            Logger.Log(compId, "Transfer Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; Location: " + bin.Code + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]", null);

                                            // Pallet serials pass their item serial id and new bin
                                            // on to UpdatePalletBin.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }

                                // An order is marked put away only once it is received or closed
                                // and no line has ReceivedQty above PutawayQty. For example, 10
                                // received and 10 put away on every line sets IsPutaway, while 10
                                // and 7 on any line leaves it open.
                                if (!deliveryOrder.IsPutaway)
                                {
                                    if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                    {
                                        bool checkingPutaway = deliveryOrder.a_delivery_order_detail.Any(x => x.ReceivedQty - x.PutawayQty > 0);
                                        if (!checkingPutaway)
                                        {
                                            deliveryOrder.IsPutaway = true;
                                            deliveryOrder.PutawayDate = DateTime.Now;
                                            var dbDOEntity = db.Entry<a_delivery_order>(deliveryOrder);
                                            dbDOEntity.State = EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                }
                            }
                        }
                        //Final Catch net
                        db.ChangeTracker.DetectChanges();
                        // The DetectChanges call just above collects edits that were never marked
                        // Modified, such as serial bins and line quantities, so this save writes
                        // them.
                        await db.SaveChangesAsync();

                        // Update Execute
                        string companyCode = _userService.GetUserCompany().Code;
                        // The task is not awaited, so the response returns without waiting for the
                        // date stamps, which use their own context. The company code is read into
                        // a local first, so the task needs only that string.
                        Task.Run(async () =>
                        {
                            await SetDatabaseUpdatedDate(companyCode, "UpdateRequireActionList", "UpdateItemStockMovementList","UpdateDOItemPendingList");
                        });
                        resp.Success = true;
                        resp.Message = "Serials have done putaway";

                        #endregion
                    }
                    else
                    {
                        // This branch runs only when the request carries no serial list.
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode) { }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode) { }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists a warehouse's discrepancy orders, chosen by query.IsReceiving: either those still
        /// to be received or those with serials waiting for putaway.
        /// </summary>
        [Authorize]
        [SwaggerOperation(null, null,
            Summary = "API to login and retrieve token")]
        [Route("GetAllDiscrepancyOrdersByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllDiscrepancyOrdersByLoc(JsonOrderQuery query)
        {
            JsonItemOrdersResponse resp = new JsonItemOrdersResponse();
            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllDiscrepancyOrdersByLoc" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.VIEW.ToString(), ControllerType.Discrepancy.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    List<a_discrepancy> discrepancies = null;
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode) { }
                        return new JsonResult(resp);
                    }

                    // Receiving mode keeps active orders that are not yet received, put away,
                    // closed or cancelled. Putaway mode also keeps received or closed orders, as
                    // long as they are active, not put away and not cancelled.
                    if (query.IsReceiving)
                    {
                        discrepancies = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsReceived && !x.IsPutaway && !x.IsClosed && !x.IsCancelled).ToListAsync();
                    }
                    else
                    {
                        discrepancies = await db.a_discrepancy.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsPutaway && !x.IsCancelled).ToListAsync();
                    }

                    if (discrepancies != null)
                    {
                        List<JsonItemOrder> orders = new List<JsonItemOrder>();
                        // In receiving mode every matching order is returned with its id,
                        // reference number, date and remark.
                        if (query.IsReceiving)
                        {
                            foreach (var discrepancy in discrepancies)
                            {
                                JsonItemOrder json = new JsonItemOrder
                                {
                                    OrderId = discrepancy.DiscrepancyId,
                                    OrderNo = discrepancy.DiscrepancyRefNo,
                                    CreatedDate = discrepancy.CreatedDate,
                                    Remark = discrepancy.Remark
                                };
                                orders.Add(json);
                            }
                        }
                        else
                        {
                            foreach (var discrepancy in discrepancies)
                            {
                                // Putaway mode returns an order only if some detail has a serial
                                // that is received but not put away. The break stops at the first
                                // such detail, so each order appears once.
                                foreach (a_discrepancy_detail dDetail in discrepancy.a_discrepancy_detail.ToList())
                                {
                                    if (dDetail.a_discrepancy_serial.Any(x => x.IsReceived && !x.IsPutaway))
                                    {
                                        JsonItemOrder json = new JsonItemOrder
                                        {
                                            OrderId = discrepancy.DiscrepancyId,
                                            OrderNo = discrepancy.DiscrepancyRefNo,
                                            CreatedDate = discrepancy.CreatedDate,
                                            Remark = discrepancy.Remark
                                        };
                                        orders.Add(json);
                                        break;
                                    }
                                }
                            }
                        }
                        // An empty match still reaches this point as an empty list, so the
                        // response succeeds with no orders.
                        resp.Orders = orders;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No orders found";
                        if (_userService.GetUserCompany().EnableDebugMode) { }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode) { }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Stamps, for the company with the given code, the date each named list was last changed
        /// (one a_system_parameter row of date type per list name), so that screens showing those
        /// lists can tell they must be loaded again.
        /// </summary>
        private static async Task SetDatabaseUpdatedDate(string companyCode, params string[] listNames)
        {
            // Opens its own context, so it does not depend on the context of the request that
            // started it.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_company company = await db.a_company.FirstOrDefaultAsync(x => x.Code == companyCode);
                // An unknown company code writes nothing.
                if (company == null)
                {
                    return;
                }

                // Each name is looked up for the company: a missing row is added with the current
                // time, and an existing row gets the current time. For example, with names A and B
                // where only A exists, A is updated and a row for B is added.
                foreach (string listName in listNames)
                {
                    a_system_parameter parameter = await db.a_system_parameter.FirstOrDefaultAsync(x => x.CompanyId == company.CompanyId && x.Name == listName);
                    if (parameter == null)
                    {
                        db.a_system_parameter.Add(new a_system_parameter
                        {
                            CompanyId = company.CompanyId,
                            Name = listName,
                            Type = (int)SystemParameterType.DateTimeType,
                            DateTimeValue = DateTime.Now
                        });
                    }
                    else
                    {
                        parameter.DateTimeValue = DateTime.Now;
                        db.Entry(parameter).State = EntityState.Modified;
                    }
                }
                // All names are written in a single save.
                await db.SaveChangesAsync();
            }
        }
    }
}
