/*
 * Offers two return paths for PRILENOR: Post forwards serial ids to PetabytesApi.Return, while
 * PrilenorUpdateSalesReturnBySerials performs the sales return inside one database transaction.
 * That method checks write access, resolves the caller's warehouse and its staging bin, then for
 * each incoming serial finds the issued stock serial and its latest delivery order serial,
 * relabels the picking status and records the serial under one new a_misc document. Non-damaged
 * serials are put back into the bin as received stock and get a PUT serial transaction. After
 * commit, bin summaries refresh on a background task. UpdatePallet recursively sets picked, issued
 * and received flags on a pallet's child serials.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.PRILENOR;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Return
{
    [Route("api/v1/PRILENOR/Return/[controller]")]
    [ApiController]
    public class ReturnController : Controller
    {
        private readonly IUserService _userService;

        public ReturnController(IUserService userService)
        {
            this._userService = userService;
        }

        /// <summary>
        /// update return status by serial ids
        /// </summary>
        /// <param name="serialIds">List of serial id</param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] List<long> serialIds)
        {
            int userCompanyId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            string userName = _userService.GetUsername();
            string ip = HttpContext.Connection.RemoteIpAddress.ToString();
            bool EnableDebugMode = _userService.GetUserCompany().EnableDebugMode;
            // Created ahead of the try so the catch can mark it failed when Return throws;
            // otherwise it is replaced by the result of Return.
            JsonResponse<JsonPostReturnBody> resp = new JsonResponse<JsonPostReturnBody>();
            LogHelper Logger = new LogHelper()
            {
                Controller = "ReturnController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = userName,
                Action = "Post"
            };
            try
            {
                // The long ids, caller identity, debug flag and logger are passed straight
                // through; this action does no validation or database work of its own.
                resp = await new PetabytesApi().Return(serialIds, Logger, userCompanyId, userId, EnableDebugMode, userName);
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(userCompanyId, "UpdateError", LogHelper.GetExceptionMessage(ex), null);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// return sales items
        /// </summary>
        /// <param name="returnList">List of serials</param>
        /// <returns></returns>
        [Authorize]
        [Route("PrilenorUpdateSalesReturnBySerials")]
        [HttpPut]
        public async Task<JsonResult> PrilenorUpdateSalesReturnBySerials([FromBody] JsonItemSerialList returnList)
        {
            // One response object serves every outcome below; each failure path sets Success false
            // and a message before returning it.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "MarkSold",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSalesReturnBySerials"
            };

            // Access is checked for a Write action on the SalesOrder controller type for the
            // caller's username, company and client IP; a refusal skips all database work and
            // answers Not authenticated!.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.Write.ToString(), JsonDataClass.ControllerType.SalesOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int UserId = _userService.GetUserId();
                DateTimeOffset timestamp = new DateTimeOffset(DateTime.Now);
                // Every SaveChangesAsync below runs inside this transaction, so returning before
                // Commit disposes it uncommitted and Entity Framework rolls back the misc header,
                // details and serial changes already saved.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (var tx = db.Database.BeginTransaction())
                {
                    List<JsonItemSerial> serialList = returnList.ItemSerialList;
                    // The whole serial table is loaded into memory; the serial lookup inside the
                    // loop then runs as LINQ to Objects against this list.
                    var serials = await db.a_item_serial.ToListAsync();
                    var outbounds = await db.a_delivery_order.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        // With debug mode on, the raw incoming payload is logged before any
                        // validation.
                        Logger.Log(_userService.GetUserCompanyId(), "Sales Return", "Incoming Sales Return: " + Newtonsoft.Json.JsonConvert.SerializeObject(returnList), null);
                    }
                    // The warehouse is resolved from the request's warehouse object; a null result
                    // stops the request before anything is written.
                    var wareHouse = StandardHelper.GetWarehouse(returnList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + returnList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // The warehouse must belong, through its entity and entity group, to the
                    // caller's company; a mismatch gets the same not found message as a missing
                    // warehouse, so the response does not distinguish the two cases.
                    int Id = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (Id != _userService.GetUserCompanyId())
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + returnList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // Returned stock is placed in this bin; without one nothing is written and the
                    // response reports Receiving bin not found.
                    var receivingBin = StandardHelper.GetStagingBinLocation(wareHouse.WarehouseId, true);
                    if (receivingBin != null)
                    {
                        if (serialList != null)
                        {
                            // Local time down to milliseconds in the 17-character
                            // yyyyMMddHHmmssfff form, used as the batch for every serial
                            // transaction in this request.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            // One misc header per request groups all returned serials; its RefNo
                            // is R followed by the Unix seconds of timestamp.
                            var misc = new a_misc()
                            {
                                WarehouseId = wareHouse.WarehouseId, 
                                RefNo = string.Format("R{0}", timestamp.ToUnixTimeSeconds()),
                                IsActive = true,
                                CreatedBy = UserId,
                                CreatedDate = DateTime.Now,
                            };
                            db.a_misc.Add(misc);
                            // Saved at once so the generated MiscId exists before detail rows
                            // reference it.
                            await db.SaveChangesAsync();

                            // Line number counter; it rises only when a new detail row is created,
                            // so lines run 1, 2, and so on, one per distinct item and UOM pair.
                            var i = 0;
                            foreach (JsonItemSerial serial in serialList)
                            {
                                // A serial matches by serial number, or by encoded EPC when EpcNo
                                // is given, and must currently be received, active, issued and
                                // picked in a bin of this warehouse; the first match wins, and no
                                // match aborts the whole request.
                                var sn = serials.FirstOrDefault(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsIssued && x.IsPicked));
                                if (sn != null)
                                {
                                    // The same serial number may appear on several delivery
                                    // orders, so the one whose delivery order has the newest
                                    // CreatedDate is taken as the shipment being returned.
                                    var latestDeliveryOrderSerial = db.a_delivery_order_serial.Where(dos => dos.a_picking_serial.a_item_serial.Serial == sn.Serial).OrderByDescending(dos => dos.a_delivery_order_detail.a_delivery_order.CreatedDate).FirstOrDefault();
                                    if (latestDeliveryOrderSerial == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Unable to find DO serial";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]", null);
                                        }
                                        return new JsonResult(resp);
                                    }
                                    else
                                    {
                                        // Container holds the picking status; only Cancelled,
                                        // Rescheduled, Issued and Damaged are returnable, each
                                        // becoming Returned (status), e.g. Issued becomes Returned
                                        // (Issued), and any other value aborts with Invalid Status
                                        // of DO.
                                        if (latestDeliveryOrderSerial.a_picking_serial.Container == "Cancelled")
                                        {
                                            latestDeliveryOrderSerial.a_picking_serial.Container = "Returned (Cancelled)";
                                        }
                                        else if (latestDeliveryOrderSerial.a_picking_serial.Container == "Rescheduled")
                                        {
                                            latestDeliveryOrderSerial.a_picking_serial.Container = "Returned (Rescheduled)";
                                        }
                                        else if (latestDeliveryOrderSerial.a_picking_serial.Container == "Issued")
                                        {
                                            latestDeliveryOrderSerial.a_picking_serial.Container = "Returned (Issued)";
                                        }
                                        else if (latestDeliveryOrderSerial.a_picking_serial.Container == "Damaged")
                                        {
                                            latestDeliveryOrderSerial.a_picking_serial.Container = "Returned (Damaged)";
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = "Invalid Status of DO";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]", null);
                                            }
                                            return new JsonResult(resp);
                                        }
                                        // Both ids are read with .Value, which throws
                                        // InvalidOperationException if the serial has no item
                                        // master or UOM.
                                        var itemMasterId = sn.ItemMasterId.Value;
                                        var itemUomId = sn.ItemUomId.Value;

                                        var detail = db.a_misc_detail.FirstOrDefault(d => d.MiscId == misc.MiscId && d.ItemMasterId == itemMasterId && d.ItemUomId == itemUomId);
                                        a_misc_detail miscDetail;
                                        if (detail != null)
                                        {
                                            detail.Qty += sn.Qty;
                                            detail.UpdatedBy = UserId;
                                            detail.UpdatedDate = DateTime.Now;
                                            miscDetail = detail;
                                        }
                                        else
                                        {
                                            i += 1;
                                            miscDetail = new a_misc_detail()
                                            {
                                                MiscId = misc.MiscId,
                                                ItemMasterId = itemMasterId,
                                                ItemUomId = itemUomId,
                                                LineNo = i,
                                                Qty = sn.Qty,
                                                IsActive = true,
                                                CreatedBy = UserId,
                                                CreatedDate = DateTime.Now,
                                            };
                                            db.a_misc_detail.Add(miscDetail);
                                        }
                                        // Saved here so a new detail gets its MiscDetailId before
                                        // the misc serial row below points at it.
                                        await db.SaveChangesAsync();

                                        // Each returned serial gets its own misc serial row with
                                        // Qty 1, even though the serial's own Qty was added to the
                                        // detail.
                                        var ms = new a_misc_serial()
                                        {
                                            MiscDetailId = miscDetail.MiscDetailId,
                                            ItemSerialId = sn.ItemSerialId,
                                            Qty = 1,
                                            IsActive = true,
                                            CreatedBy = UserId,
                                            CreatedDate = DateTime.Now,
                                        };
                                        // Remark carries the IntegrationKey of the order behind
                                        // that delivery order, linking the misc serial back to the
                                        // originating order.
                                        ms.Remark = latestDeliveryOrderSerial.a_delivery_order_detail.a_delivery_order.a_order.IntegrationKey.ToString();
                                        db.a_misc_serial.Add(ms);
                                        await db.SaveChangesAsync();

                                        // LoanBy and LoanDate are stamped on every matched serial,
                                        // damaged or not, and saved before the damaged check.
                                        latestDeliveryOrderSerial.LoanBy = UserId;
                                        latestDeliveryOrderSerial.LoanDate = DateTime.Now;
                                        db.Entry(latestDeliveryOrderSerial).State = System.Data.Entity.EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        // Damaged serials stop here: they keep their picked and
                                        // issued flags and bin and get no return stamp or serial
                                        // transaction, only the misc records, relabelled Container
                                        // and loan stamp above.
                                        if (!serial.IsDamaged)
                                        {
                                            latestDeliveryOrderSerial.IsReturn = true;
                                            latestDeliveryOrderSerial.ReturnBy = UserId;
                                            latestDeliveryOrderSerial.ReturnDate = DateTime.Now;

                                            // Resets the serial to in-stock in the receiving bin;
                                            // being no longer issued or picked, it cannot match
                                            // the lookup above again.
                                            sn.IsPicked = false;
                                            sn.IsIssued = false;
                                            sn.IsReceived = true;
                                            sn.IsActive = true;
                                            sn.BinId = receivingBin.BinId;
                                            db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            // Arguments for the PUT serial transaction: batch is
                                            // the per-request transactionId, customFieldId and
                                            // grpFinderId are the serial id, envFinderId is the
                                            // warehouse and empFinderId is the user.
                                            string batch = transactionId;
                                            string configuration = "Return";
                                            Int64 customFieldId = sn.ItemSerialId;
                                            // days is the serial's Packages count for a pallet and
                                            // 0 otherwise; Packages.Value throws if a pallet has
                                            // no count.
                                            int days = sn.IsPallet ? sn.Packages.Value : 0;
                                            Decimal serialQuantity = sn.Qty;
                                            var envFinderId = wareHouse.WarehouseId;
                                            int empFinderId = _userService.GetUserId();
                                            string forItem = String.Empty;
                                            Int64? grpFinderId = sn.ItemSerialId;
                                            Int64? hexCode = null;
                                            Int64? iccTransactionTypeFinderId = null;
                                            DateTime? lastUpdatedDate = null;
                                            TransactionType transactionType = TransactionType.PUT;
                                            InventoryHelper.UpdateSerialTransaction(batch, configuration, customFieldId, days, serialQuantity, envFinderId, empFinderId, forItem, transactionType, grpFinderId, hexCode, iccTransactionTypeFinderId, lastUpdatedDate);

                                            // Logged under the warehouse's company id, which
                                            // equals the caller's after the check above,
                                            // regardless of debug mode.
                                            Logger.Log(Id, "Return", "Serial Return [Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]", null);
                                        }
                                    }
                                }
                                else
                                {
                                    // One unknown serial fails the whole batch, and serials
                                    // already processed in this request are rolled back because
                                    // the transaction is never committed.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Return", "Error: [" + resp.Message + "]", null);
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            // Reached only after every serial succeeded; the summary update below
                            // starts after commit, so it works against committed data.
                            tx.Commit();
                            #region update bin summary
                            // Groups the request's items by ItemMasterId and BinId and builds one
                            // summary per group, all pointing at the receiving bin; two items of
                            // the same master sent with different bins give two summaries with the
                            // same bin.
                            List<SummaryModel> summaries = serialList
                                .GroupBy(x => new
                                {
                                    x.ItemMasterId,
                                    x.BinId,
                                })
                                .Select(f => new SummaryModel
                                {
                                    Bin = receivingBin,
                                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                                }).ToList();

                            // The refresh runs on a background task that is not awaited, so the
                            // response is sent without waiting and its outcome does not affect
                            // Success.
                            Task.Run(() =>
                            {
                                Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, _userService.GetUserCompanyId());
                            });
                            #endregion

                            resp.Success = true;
                            resp.Message = "Serials successfully returned";
                        }
                        else
                        {
                            // Reached when the body has no ItemSerialList; the misc header is
                            // created only in the branch above, so nothing has been written.
                            resp.Success = false;
                            resp.Message = "No items found";
                            return new JsonResult(resp);
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Receiving bin not found";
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
        /// Walks the pallet tree below serialId depth first, setting each child to returned stock
        /// (not picked or issued, received) when IsReturn is true or to issued stock when false,
        /// and moving it to binId. Each child is saved on its own, a child that is itself a pallet
        /// recurses with its own id, and each call opens its own context.
        /// </summary>
        private void UpdatePallet(Int64 serialId, Boolean IsReturn, int binId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The full serial table is loaded and filtered in memory for direct children of
                // serialId.
                var serials = db.a_item_serial.ToList();
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsPicked = IsReturn ? false : true;
                    childSerial.IsIssued = IsReturn ? false : true;
                    childSerial.IsReceived = IsReturn ? true : false;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();
                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsReturn, binId);
                    }
                }
            }
        }
    }
}
