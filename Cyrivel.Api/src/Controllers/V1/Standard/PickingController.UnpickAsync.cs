/*
 * Reverses the picking of scanned serials on an open picking document and rolls the picked
 * quantities back on the picking and order records. After the access and warehouse checks, it
 * takes a Dapper snapshot of the picking and order rows with their details and serializes each
 * detail as a JSON old value. It then loads the picking through Entity Framework and deactivates
 * each matching serial, saving once per serial. Finally it hands the snapshot to a background
 * transaction call without awaiting it. One missing serial makes the whole response fail, but
 * serials already saved stay unpicked.
 */
using Cyrivel.Api.Controllers.V2;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
        [HttpPost("Unpick")]
        public async Task<JsonResult> UnpickAsync(JsonItemSerialList pickingList)
        {
            var response = new JsonBatchResponse();
            var orderTran = new List<OrderTransactionModel>();

            // The logger is built before the access check, so the context it carries is available
            // to every later log call in the request.
            var Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };

            // Checks Update rights on the Picking controller for the current user, company and
            // client IP. On refusal the method returns before it opens any database context or
            // connection.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.Update.ToString(), JsonDataClass.ControllerType.Picking.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                response.Success = false;
                response.Message = "Not authenticated!";
                return new JsonResult(response);
            }

            using var _entities = new CyrivelDataEntities();
            var userId = _userService.GetUserId();
            var userName = _userService.GetUsername();
            var compId = _userService.GetUserCompanyId();
            var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

            // In company debug mode the whole incoming payload is logged as JSON before any
            // validation of its contents.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                Logger.Log(compId, "Picking", "Incoming Picking: " + JsonConvert.SerializeObject(pickingList));
            }

            var wareHouse = StandardHelper.GetWarehouse(pickingList.Warehouse);

            if (wareHouse == null)
            {
                response.Success = false;
                response.Message = "Warehouse: " + pickingList.Warehouse.Code + " not found";
                return new JsonResult(response);
            }

            // A null serial list ends with "No items found". An empty list still passes this
            // check: the picking is looked up, the loop does nothing, and the response succeeds.
            if (pickingList.ItemSerialList != null)
            {
                try
                {
                    // The snapshot uses its own connection from a separate context, so it reads
                    // the rows before any change below is made.
                    using (System.Data.Common.DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // Dapper expands the @Orders sequence into an IN list. The OrderId values
                        // of the incoming serials are matched against the picking id column.
                        const string sql = @"select * from a_picking a inner join a_picking_detail b on a.pickingid = b.pickingid where a.pickingid in @Orders";
                        // Dapper's multi-mapping yields one header object per joined row, and each
                        // of those objects holds a single detail.
                        var pickingRows = conn.Query<a_picking, a_picking_detail, a_picking>(sql, (header, detail) =>
                        {
                            header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                            header.a_picking_detail.Add(detail);
                            return header;
                        }, new { Orders = pickingList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "PickingDetailId").ToList();

                        if (pickingRows != null)
                        {
                            // Collapses the per-row headers into one header per PickingId and
                            // keeps the first detail for each PickingDetailId. For example,
                            // picking 7 with details 10 and 11 comes back as two rows, which
                            // become one header holding [10, 11].
                            var pickings = pickingRows.GroupBy(x => x.PickingId).Select(g =>
                            {
                                var p = g.First();
                                p.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v =>
                                {
                                    return v.First();
                                }).ToList();
                                return p;
                            }).ToList();

                            if (pickings.Count > 0)
                            {
                                // Each picking becomes a transaction whose details carry the
                                // serialized pre-unpick detail row as JsonOldValue.
                                orderTran = pickings.Select(x => new OrderTransactionModel
                                {
                                    TransactionId = x.PickingId,
                                    OrderType = OrderType.Picking,
                                    TransactionDetail = x.a_picking_detail.Select(d => new OrderTransactionDetailModel
                                    {
                                        DetailId = d.PickingDetailId,
                                        JsonOldValue = JsonConvert.SerializeObject(d)
                                    }).ToList()
                                }).ToList();
                            }

                            // Order rows are fetched by the OrderId of the grouped pickings. They
                            // are reduced the same way by OrderId and OrderDetailId and appended
                            // to the same transaction list.
                            const string sql2 = @"select * from a_order a inner join a_order_detail b on a.orderid = b.orderid where a.orderid in @Orders";
                            var orderRows = conn.Query<a_order, a_order_detail, a_order>(sql2, (header, detail) =>
                            {
                                header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                                header.a_order_detail.Add(detail);
                                return header;
                            }, new { Orders = pickings.Select(x => x.OrderId) }, splitOn: "OrderDetailId").ToList();

                            if (orderRows != null)
                            {
                                var orders = orderRows.GroupBy(x => x.OrderId).Select(g =>
                                {
                                    var p = g.First();
                                    p.a_order_detail = g.Select(p => p.a_order_detail.Single()).ToList().GroupBy(a => a.OrderDetailId).Select(v =>
                                    {
                                        return v.First();
                                    }).ToList();
                                    return p;
                                }).ToList();

                                if (orders.Count > 0)
                                {
                                    orderTran.AddRange(orders.Select(x => new OrderTransactionModel
                                    {
                                        TransactionId = x.OrderId,
                                        OrderType = OrderType.Order,
                                        TransactionDetail = x.a_order_detail.Select(d => new OrderTransactionDetailModel
                                        {
                                            DetailId = d.OrderDetailId,
                                            JsonOldValue = JsonConvert.SerializeObject(d)
                                        }).ToList()
                                    }).ToList());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure anywhere in the snapshot is only logged. Processing continues with
                    // whatever transactions were collected before the exception.
                    Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                }

                // The picking is matched by the request's OrderNo against RefNo within the
                // resolved warehouse. Only active, uncancelled and unclosed pickings qualify, and
                // the first match is used.
                var order = await _entities.a_picking.FirstOrDefaultAsync(x => x.RefNo == pickingList.OrderNo &&
                                                                               x.WarehouseId == wareHouse.WarehouseId &&
                                                                               x.IsActive == true &&
                                                                               x.IsCancelled == false &&
                                                                               x.IsClosed == false);

                if (order != null)
                {
                    response.Success = true;
                    // Success starts true and each serial is handled independently, so a later
                    // miss does not undo earlier unpicks.
                    foreach (var serial in pickingList.ItemSerialList)
                    {
                        // A serial matches on its serial number, or on its encoded EPC when EpcNo
                        // is supplied. It must still be picked but not packed, issued or
                        // DO-issued, and it must belong to a picking with the same RefNo.
                        var pickingSerial = await _entities.a_picking_serial.FirstOrDefaultAsync(x => (x.a_item_serial.Serial == serial.SerialNo || (serial.EpcNo != null && x.a_item_serial.EncodedEPC == serial.EpcNo)) &&
                                                                                                      x.IsActive == true &&
                                                                                                      x.IsPicked == true &&
                                                                                                      x.IsPacked == false &&
                                                                                                      x.IsIssued == false &&
                                                                                                      x.IsIssuedDO == false &&
                                                                                                      x.a_picking_detail.a_picking.RefNo == order.RefNo);

                        if (pickingSerial != null)
                        {
                            // The picking serial is deactivated rather than deleted. This keeps
                            // who removed it and when.
                            pickingSerial.IsActive = false;
                            pickingSerial.IsPicked = false;
                            pickingSerial.DeactivatedBy = userId;
                            pickingSerial.DeactivatedDate = DateTime.Now;

                            pickingSerial.a_item_serial.IsPicked = false;
                            // The serial's Qty comes off both the picking detail and the linked
                            // order detail. For example, a detail with PickedQty 5 and a serial
                            // Qty of 2 ends at 3.
                            pickingSerial.a_picking_detail.PickedQty -= pickingSerial.a_item_serial.Qty;
                            pickingSerial.a_picking_detail.a_order_detail.PickedQty -= pickingSerial.a_item_serial.Qty;
                            // Both headers are marked not picked as soon as any one serial is
                            // unpicked, whatever the remaining quantities are.
                            pickingSerial.a_picking_detail.a_picking.IsPicked = false;
                            pickingSerial.a_picking_detail.a_order_detail.a_order.IsPicked = false;

                            // Changes to the related serial, detail and header entities reached
                            // through navigation are picked up by change tracking; only the
                            // picking serial is flagged explicitly.
                            _entities.Entry(pickingSerial).State = System.Data.Entity.EntityState.Modified;

                            // Saving inside the loop commits each serial on its own, so an
                            // unmatched serial later in the list leaves earlier ones committed.
                            await _entities.SaveChangesAsync();
                        }
                        else
                        {
                            // The loop goes on after a miss, so the message names the last serial
                            // that was not found.
                            response.Success = false;
                            response.Message = "Picking serial: " + serial.SerialNo + " not found";
                        }
                    }

                    // The transaction call runs on a background task that is discarded. The
                    // response does not wait for it or see its errors. It uses the warehouse Id
                    // and Code from the request, not the resolved warehouse.
                    _ = Task.Run(() =>
                    {
                        return StandardHelper.CUSTransaction(new CUSTransactionModel
                        {
                            WarehouseId = pickingList.Warehouse.Id,
                            WarehouseCode = pickingList.Warehouse.Code,
                            CompanyId = compId,
                            TransactionType = WSType.Delete,
                            TransactionOrderType = OrderType.Picking,
                            TransactionList = orderTran,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        }) ?? null;
                    });

                    // The success message replaces any earlier text only when every serial in the
                    // list was found.
                    if (response.Success)
                    {
                        response.Message = "Scanned serials has been unpicked successfully";
                    }
                }
                else
                {
                    // Reached when no open picking matches OrderNo in this warehouse. No serial is
                    // touched, but the snapshot above has already run.
                    response.Success = false;
                    response.Message = "Picking order: " + pickingList.OrderNo + " not found";
                }
            }
            else
            {
                response.Success = false;
                response.Message = "No items found";
            }

            return new JsonResult(response);
        }
    }
}
