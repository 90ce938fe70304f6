/*
 * Returns every item serial of the caller's company in a single response. After an access check
 * for Synchronize on Data, one projected query runs against the database. The time taken and the
 * row count are then written to the log.
 */
#region

using System;
using System.Data.Entity;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

#endregion

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Routes resolve to api/v1/Sync/&lt;action&gt; and are kept out of generated API descriptions.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Guid("FB246AFB-3817-4C64-B940-E5EA1A947178")]
    public class SyncController : ControllerBase
    {
        private readonly IUserService _userService;

        public SyncController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// A GET that returns all serials of the user's company as JsonItemSerialModel rows in
        /// Serials, with no paging and no filter other than the company.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("SyncAllSerials")]
        [HttpGet]
        public async Task<JsonResult> SyncAllSerials()
        {
            // Created here but started only after access is granted, so the elapsed time covers
            // the query and the log calls around it.
            var stopwatch = new System.Diagnostics.Stopwatch();

            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Sync",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "SyncAllSerials"
            };

            // The using block is the whole body of this if, so the else further down belongs to
            // this access check.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.Synchronize.ToString(), ControllerType.Data.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                using (var db = new CyrivelDataEntities())
                {
                    stopwatch.Start();
                    
                    // Unlike the failure paths, the A and B markers and the elapsed line are
                    // logged whether or not EnableDebugMode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "A");

                    int compId = _userService.GetUserCompanyId();
                    // The company filter walks from bin to zone, warehouse, entity and entity
                    // group. Because the Select is translated into SQL, only the listed columns
                    // are read, and a serial whose bin chain does not reach this company is left
                    // out.
                    var serials = await db.a_item_serial.Where(serial => serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId == compId).Select(serial => new JsonItemSerialModel
                        {
                            ItemSerialId = serial.ItemSerialId,
                            ItemMasterId = serial.ItemMasterId,
                            ItemMasterCode = serial.a_item_master.Code,
                            BinId = serial.BinId,
                            BinCode = serial.a_bin.Code,
                            WarehouseCode = serial.a_bin.a_zone.a_warehouse.Code,
                            WarehouseId = serial.a_bin.a_zone.a_warehouse.WarehouseId,
                            Batch = serial.Batch,
                            Serial = serial.Serial,
                            EncodedEpc = serial.EncodedEPC,
                            RegradedSerial = serial.RegradedSerialNo,
                            RegradedItemMasterId = serial.RegradedItemMasterId,
                            ItemUomId = serial.ItemUomId,
                            Packages = serial.Packages,
                            Qty = serial.Qty,
                            Weight = serial.Weight,
                            Remark = serial.Remark,
                            IsPallet = serial.IsPallet,
                            HasChild = serial.HasChild,
                            OriginalSerialId = serial.OriginSerialId,
                            ParentSerialId = serial.ParentSerialId,
                            PrintedCount = serial.PrintedCount,
                            SplitCount = serial.SplitCount,
                            IsActive = serial.IsActive,
                            CreatedBy = serial.CreatedBy,
                            CreatedDate = serial.CreatedDate,
                            ReceivedBy = serial.ReceivedBy,
                            ReceivedDate = serial.ReceivedDate,
                            RegradedDate = serial.RegradedDate,
                            RegradedBy = serial.RegradedBy,
                            IsReceived = serial.IsReceived,
                            IsQC = serial.IsQC,
                            IsReserved = serial.IsReserved,
                            IsPicked = serial.IsPicked,
                            IsIssued = serial.IsIssued,
                            IsTransferTransit = serial.IsTransferTransit,
                            IsMissing = serial.IsMissing,
                            IsDisposalTransit = serial.IsDisposalTransit,
                            IsDisposed = serial.IsDisposed,
                            IsWriteOff = serial.IsWriteOff,
                            IsWriteOffTransit = serial.IsWriteOffTransit,
                            IsLoanTransit = serial.IsLoanTransit
                        })
                        .ToListAsync();

                    if (serials != null)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "B");
                        
                        resp.Serials = serials;
                        resp.Success = true;

                        stopwatch.Stop();
                        
                        // Elapsed is logged together with the row count, for example Elapsed:
                        // [00:00:02.5000000|1200] for a query of 2.5 seconds returning 1200
                        // serials.
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Elapsed: [" + stopwatch.Elapsed + "|" + resp.Serials.Count + "]");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data",
                                "Error: [" + resp.Message + "]");
                    }
                }
            else
            {
                // A refused request returns Not authenticated! and is logged only in debug mode.
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }


            return new JsonResult(resp);
        }
    }
}
