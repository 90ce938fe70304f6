/*
 * Charges a submitted quantity out of one received, unissued serial in a named warehouse, then
 * records the movement. After an access check, the request's warehouse code and serial (or encoded
 * EPC) select a single serial row, whose quantity is reduced and saved before a transaction
 * history entry and a log line are written. The warehouse summary for that bin and item is then
 * recalculated on a background task that the response does not wait for. One data context serves
 * the request and is disposed in the finally block, so the background task relies on the bin being
 * loaded beforehand.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    [Route("api/v1/bridenix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CsrPcrController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, company id, user id and company settings used for the
        /// access check, logging and transaction history.
        /// </summary>
        private readonly IUserService _userService;
        public CsrPcrController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Recive serial
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateCsrPcrIaBySerial")]
        [HttpPut]
        public async Task<JsonResult> UpdateCsrPcrIaBySerial(JsonItemSerialList serial)
        {
            //Response 
            var response = new JsonBatchResponse();

            //Logging
            var log = new LogHelper
            {
                Controller = "CsrPcr",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateCsrPcrIaBySerial"
            };

            // Only callers allowed the Create action on the ReceivingBRIDENIX controller, for
            // their company and client IP, get past this check; everyone else gets "Not
            // authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.ReceivingBRIDENIX.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Created per request; the finally block disposes it on every path through the
                // try, including the early returns.
                var db = new CyrivelDataEntities();

                try
                {
                    if (serial is null)
                    {
                        response.Success = false;
                        response.Message = "No valid data submitted!";
                        return new JsonResult(response);
                    }

                    var sns = await db.a_item_serial.ToListAsync();

                    // The warehouse decides both which bins a serial may sit in and, through its
                    // entity group, the company id used for logging and the summary update.
                    var wareHouse = StandardHelper.GetWarehouse(serial.Warehouse.Code);
                    if (wareHouse == null)
                    {
                        response.Success = false;
                        response.Message = $"Warehouse: {serial.Warehouse.Code} not found";
                        return new JsonResult(response);
                    }
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // A serial matches when the submitted value equals either its Serial or its
                    // EncodedEPC and it is received, active, in a bin of this warehouse, and
                    // neither issued nor picked; if several match, the first is used.
                    var sn = db.a_item_serial
                        .FirstOrDefault(x =>
                            (x.Serial == serial.Serial || x.EncodedEPC == serial.Serial)
                            && x.IsReceived == true
                            && x.IsActive == true
                            && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                            && x.IsIssued == false
                            && x.IsPicked == false
                        );
                    if (sn != null)
                    {
                        //===== Update Serial Inventory =====
                        var now = DateTime.Now;
                        // A 17-digit timestamp string down to milliseconds, used as the
                        // transaction id for the history entry.
                        var transactionId = now.ToString("yyyyMMddHHmmssfff");

                        //Update Serial
                        sn.Qty -= serial.Qty;
                        sn.ReservedDatetime2 = DateTime.Now;
                        sn.ReservedDatetime2Column = serial.Reason;
                        sn.Remark = serial.Remark;

                        db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                        // Saving comes before the history entry, so the transaction is only
                        // recorded once the quantity change is stored.
                        await db.SaveChangesAsync();


                        //Update Serial Inventory history
                        var receiving = sn.a_receiving_serial.OrderByDescending(x => x.ReceivedDate).FirstOrDefault();
                        // Package count is passed only for pallet serials and is 0 otherwise.
                        Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(
                            transactionId,
                            serial.Reason,
                            sn.ItemSerialId,
                            sn.IsPallet ? sn.Packages.Value : 0,
                            serial.Qty,
                            wareHouse.WarehouseId,
                            _userService.GetUserId(),
                            string.Empty,
                            TransactionType.ItemSerialCsr,
                            receiving?.a_receiving_detail.ReceivingId
                        );

                        //Log
                        log.Log(compId, serial.Reason, $"{serial.Reason} [Serial: {sn.Serial}; CHarged Out Qty: {serial.Qty.ToString()}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}]");

                        //===== Update Summary Inventory =====
                        var bin = sn.a_bin;
                        // Reads the zone while the context is still open, since the background
                        // task runs after the finally block has disposed the context.
                        _ = bin.a_zone;
                        // Runs without being awaited, and its exceptions are caught inside, so a
                        // summary failure never changes the response.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var items = new List<SummaryModel>
                                {
                                    new SummaryModel{
                                        Bin = bin,
                                        ItemMasterId = sn.ItemMasterId,
                                    }
                                };

                                InventoryHelper.UpdateSummary2(items, compId);
                            }
                            catch (Exception) { };
                        });

                        // The success message echoes the submitted reason text.
                        response.Success = true;
                        response.Message = $"{serial.Reason} successfully";
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = $"Serial: {serial.Serial} not found";

                        _ = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
                finally
                {
                    db?.Dispose();
                }
            }
            else
            {
                response.Success = false;
                response.Message = $"Not authenticated!";
                _ = _userService.GetUserCompany().EnableDebugMode;
            }

            // Both the found and not-found serial outcomes, and the access denial, reach this
            // return.
            return new JsonResult(response);
        }
    }
}
