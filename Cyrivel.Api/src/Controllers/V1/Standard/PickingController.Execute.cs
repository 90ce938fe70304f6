/*
 * Picks serials against open picking orders for the V1 picking update. The two entry points differ
 * only in the date stamped as picked (now, or the company's transaction date), and both hand off
 * to PickSerialsAsync. That method works line by line in one data context: it checks the order,
 * the line and the serial, marks the serial picked and moves it to the given location. It saves
 * after each line and writes a bin transaction under one batch code shared by the whole call.
 * After the loop it marks fully picked picking orders and orders, then starts the stock summary
 * refresh for that batch in the background.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Jobs;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
        /// <summary>
        /// Picks the serials of a picking list now (UpdatePickingOrder when picking has no active
        /// transaction flow).
        /// </summary>
        private async Task<JsonResult> ExecutePickingAsync(IUserService userService, JsonItemSerialList pickingList, a_company company, decimal pickingQty,
            a_warehouse warehouse, a_bin location, a_entity_group group, int userId, LogHelper log)
        {
            // Debug mode logs the whole incoming body as JSON before any work is done; with it
            // off, nothing of the body is logged here.
            if (company.EnableDebugMode)
            {
                log.Log(company.CompanyId, "Picking", "Incoming Picking: " + JsonConvert.SerializeObject(pickingList));
            }
            // DateTime.Now becomes the PickedDate of picking serials, picking orders and orders;
            // UpdatedDate fields are still stamped with the clock inside PickSerialsAsync.
            return await PickSerialsAsync(pickingList, pickingQty, warehouse, location, group, userId, DateTime.Now, log);
        }

        /// <summary>
        /// Picks the serials of a picking list dated with the company's current transaction date
        /// (UpdatePickingOrder when picking has the Active transaction flow).
        /// </summary>
        private async Task<JsonResult> ExecutePickingTransactionAsync(JsonItemSerialList pickingList, decimal pickingQty,
            a_warehouse warehouse, a_bin location, a_entity_group group, int userId, DateTime currentTranDate, LogHelper log)
        {
            // Only the picked date differs from ExecutePickingAsync, and no debug log of the body
            // is written on this path.
            return await PickSerialsAsync(pickingList, pickingQty, warehouse, location, group, userId, currentTranDate, log);
        }

        /// <summary>
        /// Each detail line names a picking order of the group's company in the warehouse
        /// (TransactionNo), its line (item and line number) and the serial picked for it. The serial
        /// must be received, unpicked and in the warehouse, and hold the line's qty; it is marked
        /// picked on the line's picking serial (added when the line had none for it) and moved to the
        /// warehouse's picking location. The picked qty is added to the picking line and its order
        /// line, and a picking order or order with nothing left to pick is marked picked. The first
        /// refusal answers at once; lines picked before it stay picked.
        /// </summary>
        private async Task<JsonResult> PickSerialsAsync(JsonItemSerialList pickingList, decimal pickingQty,
            a_warehouse warehouse, a_bin location, a_entity_group group, int userId, DateTime pickedDate, LogHelper log)
        {
            var resp = new JsonResponse();
            // pickingQty is only checked to be positive; the qty actually added comes from each
            // serial. Missing or empty details, or a zero or negative pickingQty, answer "No items
            // found" without opening the database.
            if (pickingList.Details == null || pickingList.Details.Count == 0 || pickingQty <= 0)
            {
                resp.Success = false;
                resp.Message = "No items found";
                return new JsonResult(resp);
            }

            // Batch code from the clock down to milliseconds (a 17-digit yyyyMMddHHmmssfff stamp),
            // shared by every bin transaction of this call and later handed to the stock summary
            // job, which finds those transactions by it.
            string batchNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Distinct picking orders touched by the call, kept so each one's completion is
            // checked once after all lines are picked.
            var pickings = new List<a_picking>();
            using (var db = new CyrivelDataEntities())
            {
                foreach (var detail in pickingList.Details)
                {
                    // TransactionNo is matched to the picking order's RefNo, and the order must
                    // belong to the group's company and still be open. A picking order that is
                    // already complete is not found, so sending its lines again answers NoOrder.
                    var picking = await db.a_picking.FirstOrDefaultAsync(x =>
                        x.RefNo == detail.TransactionNo &&
                        x.WarehouseId == warehouse.WarehouseId &&
                        x.a_order.CompanyId == group.CompanyId &&
                        x.IsActive &&
                        !x.IsPicked &&
                        !x.IsClosed &&
                        !x.IsCancelled);
                    if (picking == null)
                    {
                        return new JsonResult(resp.NoOrder());
                    }

                    // Takes the first active line for the item and line number that still has qty
                    // left; a line of Qty 5 with PickedQty 5 is skipped, so a fully picked line
                    // answers NoDetail.
                    var pickingDetail = picking.a_picking_detail.FirstOrDefault(x =>
                        x.IsActive &&
                        x.a_order_detail.ItemMasterId == detail.ItemMasterId &&
                        x.a_order_detail.LineNo == detail.LineNo &&
                        x.Qty - x.PickedQty > 0);
                    if (pickingDetail == null)
                    {
                        return new JsonResult(resp.NoDetail(detail.LineNo, detail.ItemMasterCode));
                    }

                    // The EPC is compared only when the detail sends one. The serial must sit in a
                    // bin of a zone in this warehouse, be received and not yet picked, so the same
                    // serial cannot be picked twice.
                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x =>
                        x.Serial == detail.SerialNo &&
                        (string.IsNullOrEmpty(detail.EpcNo) || x.EncodedEPC == detail.EpcNo) &&
                        x.ItemMasterId == detail.ItemMasterId &&
                        x.a_bin.a_zone.WarehouseId == warehouse.WarehouseId &&
                        x.IsActive &&
                        x.IsReceived &&
                        !x.IsPicked);
                    if (serial == null)
                    {
                        return new JsonResult(resp.NoSerial(detail.SerialNo, detail.EpcNo));
                    }
                    // A serial is picked whole: its qty must equal the detail's qty exactly, so a
                    // serial holding 10 against a detail of 6 is refused.
                    if (serial.Qty != detail.Qty)
                    {
                        return new JsonResult(resp.SerialQtyMismatch(serial.Qty, detail.Qty, detail.SerialNo, detail.EpcNo));
                    }

                    // Reuses an active picking serial already planned for this serial on the line;
                    // otherwise a new one is added, and its id is set by the save below.
                    var pickingSerial = pickingDetail.a_picking_serial.FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId && x.IsActive);
                    if (pickingSerial == null)
                    {
                        pickingSerial = new a_picking_serial
                        {
                            PickingDetailId = pickingDetail.PickingDetailId,
                            ItemSerialId = serial.ItemSerialId,
                            Qty = serial.Qty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        db.a_picking_serial.Add(pickingSerial);
                    }
                    pickingSerial.IsPicked = true;
                    pickingSerial.PickedBy = userId;
                    pickingSerial.PickedDate = pickedDate;

                    // The serial's current bin is kept as the origin of the bin transaction before
                    // the serial is moved.
                    int fromBinId = serial.BinId;
                    serial.IsPicked = true;
                    // The reservation is cleared because the serial now sits at the picking
                    // location as picked stock.
                    serial.IsReserved = false;
                    serial.BinId = location.BinId;
                    serial.UpdatedDate = DateTime.Now;

                    // The serial's full qty is added to both the picking line and its order line:
                    // a line of 5 with 3 picked and a serial of 2 reaches 5 and no longer counts
                    // as open.
                    pickingDetail.PickedQty += serial.Qty;
                    pickingDetail.UpdatedBy = userId;
                    pickingDetail.UpdatedDate = DateTime.Now;
                    pickingDetail.a_order_detail.PickedQty += serial.Qty;
                    pickingDetail.a_order_detail.UpdatedBy = userId;
                    pickingDetail.a_order_detail.UpdatedDate = DateTime.Now;

                    // Saved per line so the new PickingSerialId exists for the bin transaction,
                    // and so a later refusal leaves this line picked.
                    await db.SaveChangesAsync();

                    // Pallet serials report their package count (0 when unset), other serials 0;
                    // the origin is the serial's old bin and the destination the picking location.
                    Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialBinTransaction(batchNo, "Picking", serial.ItemSerialId, serial.IsPallet ? serial.Packages ?? 0 : 0, fromBinId, location.BinId, serial.Qty,
                        warehouse.WarehouseId, userId, string.Empty, TransactionType.Picking, pickingSerial.PickingSerialId);
                    log.Log(group.CompanyId, "Picking", "Serial Picked [Serial: " + serial.Serial + "; Qty: " + serial.Qty + "; Picking Order: " + picking.RefNo + "]");

                    // Within one data context Entity Framework returns the same instance for the
                    // same row, so Contains by reference keeps each picking order once even when
                    // several lines share a RefNo.
                    if (!pickings.Contains(picking))
                    {
                        pickings.Add(picking);
                    }
                }

                foreach (var picking in pickings)
                {
                    // A picking order is complete when none of its active lines has qty left;
                    // inactive lines are ignored.
                    if (!picking.a_picking_detail.Any(x => x.IsActive && x.Qty - x.PickedQty > 0))
                    {
                        picking.IsPicked = true;
                        picking.PickedBy = userId;
                        picking.PickedDate = pickedDate;
                        picking.UpdatedBy = userId;
                        picking.UpdatedDate = DateTime.Now;
                    }
                    var order = picking.a_order;
                    // The order can have lines outside this picking order, so it is checked over
                    // all of its active order lines; an order already marked picked is left as it
                    // is.
                    if (!order.IsPicked && !order.a_order_detail.Any(x => x.IsActive && x.Qty - x.PickedQty > 0))
                    {
                        order.IsPicked = true;
                        order.PickedBy = userId;
                        order.PickedDate = pickedDate;
                        order.UpdatedBy = userId;
                        order.UpdatedDate = DateTime.Now;
                    }
                }
                // One save writes all the completion flags; the picks themselves were already
                // saved line by line.
                await db.SaveChangesAsync();
            }

            // Runs in the background without being awaited: the answer does not wait for the
            // refresh, and the job logs its own failures instead of returning them.
            _ = Task.Run(() => JobSchedulerHelper.StockCardJob.InitSummary(warehouse.WarehouseId, batchNo));

            resp.Success = true;
            resp.Message = "Picking has been done successfully";
            return new JsonResult(resp);
        }
    }
}
