/*
 * Receives serials returned against discrepancy orders into a warehouse's receiving staging bin
 * through an authorised PUT. It loads the item serial, discrepancy, packing and picking-serial
 * tables into memory, and snapshots the affected discrepancy details with Dapper before anything
 * changes. It then checks every serial before changing any of them. Each accepted serial is marked
 * received on its discrepancy serial and detail, moved to the staging bin with a bin transaction,
 * and closes its order once nothing is outstanding. Change detection is off on the context, so
 * edits are pushed with explicit DetectChanges calls. After the final save, the snapshot is
 * serialized on a background task.
 */
namespace Cyrivel.Api.Controllers.V1.Standard {
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data.Entity;
    using Cyrivel.Api.Models;
    using Microsoft.AspNetCore.Mvc;
    using Cyrivel.Api.Services;
    using Swashbuckle.AspNetCore.Annotations;
    using Cyrivel.Data.Model;
    using Cyrivel.Core.Helpers;
    using Cyrivel.Api.Middleware;
    using Newtonsoft.Json;
    using JsonDataClass;
    using Cyrivel.Core.V2.Models;
    using Dapper;
    using System.Data.Common;
    using Z.Dapper.Plus;
    using System.Transactions;
    public partial class ReceivingController : ControllerBase {

        [Authorize()]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderReceiving")]
        [HttpPut()]
        public async Task<JsonResult> UpdateDiscrepancyOrderReceiving(JsonItemSerialList receivingList) {
            // The same response object is filled by whichever branch ends the request, and is
            // returned either at an early exit or at the end.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdateDiscrepancyOrderReceiving)
            };
            // Only callers with mobile access on discrepancy receiving get past here; anyone else
            // gets "Not authenticated!" and nothing is read or written.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access_Mobile.ToString(), ControllerType.WMS_DiscrepancyReceiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new CyrivelDataEntities()) {
                    // With automatic change detection off, property edits on tracked entities are
                    // only seen after an explicit DetectChanges or a state set by hand, which is
                    // why both appear further down.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = receivingList.ItemSerialList;
                    // Whole tables are read once, so every later lookup in the loops is in-memory
                    // LINQ over these lists rather than a query per serial.
                    var serials = await db.a_item_serial.ToListAsync();
                    var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    var packingOrders = await db.a_packing.ToListAsync();
                    var pickingSerials = await db.a_picking_serial.ToListAsync();
                    var warehouse = StandardHelper.GetWarehouse(receivingList.Warehouse);
                    var orderTran = new List<OrderTransactionModel>();
                    var userId = _userService.GetUserId();
                    var userName = _userService.GetUsername();
                    var compId = _userService.GetUserCompanyId();
                    var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                    if (_userService.GetUserCompany().EnableDebugMode) {
                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Incoming Discrepancy: " + JsonConvert.SerializeObject(receivingList), null);
                    }
                    // A failed warehouse lookup ends the request before the serial list is even
                    // looked at.
                    if (warehouse == null) {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode) {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]", null);
                        }
                        return new JsonResult(resp);
                    }
                    // Only a null list gives "No items found"; an empty list passes through both
                    // loops untouched and still reports success.
                    if (serialList != null) {
                        try {
                            // The snapshot query runs on a separate connection, so it reads the
                            // details as stored, before this request changes them.
                            using (DbConnection cn = new CyrivelDataEntities().Database.Connection) {
                                // Each joined row is split at the DiscrepancyDetailId column into
                                // a header and one detail, and the header's detail list is created
                                // on first use.
                                var discrepancies = cn.Query<a_discrepancy, a_discrepancy_detail, a_discrepancy>(
                                $@"select * from a_discrepancy a inner join a_discrepancy_detail b on a.discrepancyid = b.discrepancyid where a.discrepancyid in @Orders",
                                (header, detail) => {
                                    header.a_discrepancy_detail = header.a_discrepancy_detail ?? new List<a_discrepancy_detail>();
                                    header.a_discrepancy_detail.Add(detail);
                                    return header;
                                },
                                new { Orders = receivingList.ItemSerialList.Select(x => x.OrderId) },
                                splitOn: "DiscrepancyDetailId"
                                )
                                .ToList();
                                if (discrepancies != null) {
                                    // Dapper yields one header object per joined row, each holding
                                    // a single detail, so grouping folds them back together.
                                    // Example: order 5 with details 10 and 11 comes back as two
                                    // headers, and the grouping leaves one header holding [10,
                                    // 11].
                                    var groupedDiscrepancies = discrepancies.GroupBy(x => x.DiscrepancyId).Select(g => {
                                        var discrepancy = g.First();
                                        discrepancy.a_discrepancy_detail = g.Select(p => p.a_discrepancy_detail.Single()).GroupBy(a => a.DiscrepancyDetailId).Select(v => {
                                            return v.First();
                                        }).ToList();
                                        return discrepancy;
                                    }).ToList();
                                    if (groupedDiscrepancies.Count > 0) {
                                        // JsonOldValue stores each detail as it was before
                                        // receiving, which gives the background serialization its
                                        // before-state.
                                        orderTran = groupedDiscrepancies.Select(x => new OrderTransactionModel {
                                            TransactionId = x.DiscrepancyId,
                                            OrderType = OrderType.Discrepancy,
                                            TransactionDetail = x.a_discrepancy_detail.Select(d => new OrderTransactionDetailModel {
                                                DetailId = d.DiscrepancyDetailId,
                                                JsonOldValue = JsonConvert.SerializeObject(d)
                                            }).ToList()
                                        }).ToList();
                                    }
                                }
                            }
                        } catch (Exception ex) {
                            // A failed snapshot is only logged: orderTran stays empty and
                            // receiving carries on.
                            Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex), null);
                        }

                        // If there is no staging bin, the request stops before any serial is
                        // touched.
                        var receivingBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, true, false, false);
                        if (receivingBin != null) {
                            // A single timestamp string, from year down to milliseconds, is shared
                            // by every bin transaction written in this request.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList) {
                                // This first pass only validates, so one bad serial anywhere in
                                // the list ends the request before any save. A serial matches on
                                // serial number or, when given, encoded EPC; it must be unreceived
                                // and active, and its bin's warehouse must equal the order's
                                // warehouse.
                                var checkOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive == true && x.IsCancelled == false);
                                // A serial listed twice is refused here: once its first pass has received it, its second pass would not find it.
                                if (checkOrder == null || serialList.Count(x => x.SerialNo == serial.SerialNo && x.EpcNo == serial.EpcNo) > 1 || !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == checkOrder.a_delivery_order.a_order.WarehouseId)) {
                                    resp.Success = false;
                                    resp.Message = checkOrder == null ? "Delivery order " + serial.OrderNo + " not found" : "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode) {
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]", null);
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            // Second pass: the same lookups as the check above are repeated, and
                            // now the changes are applied.
                            foreach (var serial in serialList) {
                                if (_userService.GetUserCompany().EnableDebugMode) {
                                    Logger.Log(compId, "Discrepancy Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]", null);
                                }
                                var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive == true && x.IsCancelled == false);
                                if (discrepancyOrder != null) {
                                    var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive == true && x.a_bin.a_zone.WarehouseId == discrepancyOrder.a_delivery_order.a_order.WarehouseId);
                                    if (sn != null) {
                                        // Picks the first active detail for the serial's item that
                                        // still has quantity outstanding. Example: DiscrepancyQty
                                        // 5 and ReceivedQty 3 leave 2, so it qualifies; at 5 and 5
                                        // it is passed over. If no detail qualifies, the serial is
                                        // skipped without an error.
                                        var discrepancyDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive == true && (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                        if (discrepancyDetail != null) {
                                            a_discrepancy_serial discrepancySerial;
                                            // A loose serial is matched through its delivery order
                                            // serial's picking serial, a package through the
                                            // packing serial's picking serial. Rows without that
                                            // link fall out through the null-conditional, and if
                                            // nothing matches the serial is skipped.
                                            if (serial.IsPackage == false) {
                                                discrepancySerial = discrepancyDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            } else {
                                                discrepancySerial = discrepancyDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }
                                            if (discrepancySerial != null) {
                                                discrepancySerial.IsReceived = true;
                                                discrepancySerial.ReceivedDate = DateTime.Now;
                                                discrepancySerial.ReceivedBy = _userService.GetUserId();
                                                // The whole serial quantity is added to the detail.
                                                // Example: ReceivedQty 3 plus a serial Qty of 2
                                                // gives 5.
                                                discrepancySerial.a_discrepancy_detail.ReceivedQty += sn.Qty;
                                                db.Entry(discrepancySerial).State = System.Data.Entity.EntityState.Modified;
                                                // The serial's received flag and the detail's
                                                // received quantity are saved at once, before the
                                                // item serial is moved.
                                                await db.SaveChangesAsync();

                                                // Resets the picked, issued and in-transit flags so
                                                // the serial counts as received stock again.
                                                sn.IsReceived = true;
                                                sn.IsPicked = false;
                                                sn.IsIssued = false;
                                                sn.IsTransferTransit = false;
                                                // The source bin, zone and warehouse are read before
                                                // BinId is overwritten, because the bin transaction
                                                // needs the old bin as its origin.
                                                var fromBin = sn.BinId;
                                                var fromZone = sn.a_bin.ZoneId;
                                                var fromWarehouse = sn.a_bin.a_zone.WarehouseId;
                                                sn.BinId = receivingBin.BinId;
                                                // Syncs the new BinId into the tracker, so the
                                                // reload on the next line brings in the staging bin
                                                // rather than the old one.
                                                db.ChangeTracker.DetectChanges();
                                                // After this load, sn.a_bin and its zone point to
                                                // the staging bin, so the warehouse passed below is
                                                // the destination warehouse.
                                                db.Entry(sn).Reference(x => x.a_bin).Load();
                                                // A pallet passes its package count; any other
                                                // serial passes 0. The discrepancy serial id links
                                                // the movement back to the discrepancy line.
                                                InventoryHelper.UpdateSerialBinTransaction(
                                                    transactionId,
                                                    "Receiving",
                                                    sn.ItemSerialId,
                                                    sn.IsPallet == true ? sn.Packages.Value : 0,
                                                    fromBin,
                                                    sn.BinId,
                                                    sn.Qty,
                                                    sn.a_bin.a_zone.WarehouseId,
                                                    _userService.GetUserId(),
                                                    string.Empty,
                                                    TransactionType.DiscrepancyReceiving,
                                                    discrepancySerial.DiscrepancySerialId);
                                                // Written whether or not debug mode is on, unlike
                                                // the error logs.
                                                Logger.Log(compId, "Discrepancy Receiving", "Serial Received [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]", null);
                                                // For a pallet, two more calls take its item serial
                                                // id, and the second also takes the new bin.
                                                if (sn.IsPallet == true) {
                                                    UpdatePalletReceiving(sn.ItemSerialId);
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                        }
                                    } else {
                                        // A serial that passed the first check but is no longer
                                        // found here ends the request. Saves already made for
                                        // earlier serials are not undone by this return.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode) {
                                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]", null);
                                        }
                                        return new JsonResult(resp);
                                    }
                                    // Checked after every serial, including skipped ones. Example:
                                    // details at 5 of 5 and 2 of 2 leave nothing outstanding, so
                                    // the order is marked received. This header change is only
                                    // written by the final save.
                                    var anyOutstanding = discrepancyOrder.a_discrepancy_detail.Any(x => (x.DiscrepancyQty - x.ReceivedQty) > 0);
                                    if (anyOutstanding == false) {
                                        discrepancyOrder.IsReceived = true;
                                        discrepancyOrder.ReceivedBy = _userService.GetUserId();
                                        discrepancyOrder.ReceivedDate = DateTime.Now;
                                        Logger.Log(compId, "Discrepancy Receiving", "Discrepancy Order Received [Order No: " + discrepancyOrder.DiscrepancyRefNo + "]", null);
                                    }
                                } else {
                                    // Ends the request with the same message as the first pass
                                    // when the order lookup fails.
                                    resp.Success = false;
                                    resp.Message = "Delivery order " + serial.OrderNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode) {
                                        Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]", null);
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                        } else {
                            // The error reported when there is no staging bin.
                            resp.Success = false;
                            resp.Message = "Receiving bin not found";
                            if (_userService.GetUserCompany().EnableDebugMode) {
                                Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]", null);
                            }
                            return new JsonResult(resp);
                        }

                        // Change detection is off for this context, so the item serial edits made
                        // in the loop are only picked up here before the final save.
                        db.ChangeTracker.DetectChanges();
                        // This save writes the item serial moves and any order headers marked
                        // received in the loop.
                        await db.SaveChangesAsync();

                        // Fire-and-forget: the response does not wait for this task. Failures are
                        // only logged, with a transaction scope around the serialization of the
                        // snapshot.
                        _ = Task.Run(async () => {
                            try {
                                using TransactionScope scope = UtilsHelper.GetTransactionScope(true);

                                BackgroundSerializeHelper.SerializeOrderTransaction(orderTran);

                                scope.Complete();

                            } catch (Exception ex) {
                                Logger.Log(compId, Logger.Controller, LogHelper.GetExceptionMessage(ex), null);
                            }
                        });

                        // Success is reported even when some serials were skipped because no open
                        // detail or no matching discrepancy serial was found.
                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    } else {
                        // The branch taken only when the list itself is null.
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode) {
                            Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]", null);
                        }
                    }
                }
            } else {
                // The reply for a caller who fails the access check.
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode) {
                    Logger.Log(_userService.GetUserCompanyId(), "Discrepancy Receiving", "Error: [" + resp.Message + "]", null);
                }
            }
            // Shared exit for the success, null-list and access-denied branches; every other
            // branch returns earlier.
            return new JsonResult(resp);
        }
    }
}
