/*
 * Sends receiving confirmations to the Pelvilix integration, either from an uploaded workbook or
 * from a request body, and also seeds test serials, fills in missing module and action rows, and
 * lists the serials still held in stock. The two file-based posts read a workbook named after the
 * order id. They look up the order's reference, vendor code and warehouse code with one Dapper
 * query, then build one detail row per spreadsheet row. Every post runs its integration call on a
 * background task and reports success as soon as that task is queued. The outcome of the remote
 * call is written only to the log.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using ActionType = JsonDataClass.ActionType;
using ControllerType = JsonDataClass.ControllerType;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    public partial class DataController : ControllerBase
    {
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("ManualDODNPostByFile")]
        [HttpPost]
        public async Task<JsonResult> ManualDODNPostByFile(int orderId, string sht)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualDODNPostByFile",
            };
            // The connection is taken from a new context and used only for the Dapper query below.
            // Dapper opens a closed connection for the query and closes it again afterwards.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var excel = new ExcelHelper();
                // For order 42 the path is <content root>/uploads/DODN_42.xlsx. The sheet to read
                // is named by sht.
                var xlist = excel.Parser(Path.Combine(HttpContext.RequestServices.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "uploads", $"DODN_{orderId}.xlsx"), null, sht, 1);
                // The joins return one row per receiving detail line, and QueryFirstOrDefault
                // keeps only the first of them. If orderId matches no order, ret is null and
                // reading its members below throws.
                dynamic ret = conn.QueryFirstOrDefault(@"select a.ReceivingRefNo as OrderNo, b.SupplierRefNo as Supplier, c.Code as Vendor, d.Code as WarehouseCode from a_receiving a
                        inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId
                        inner join a_vendor c on c.VendorId = a.VendorId
                        inner join a_warehouse d on d.WarehouseId = a.WarehouseId
                        where a.ReceivingId = @Order", new { Order = orderId });
                // The header takes the vendor code, the warehouse code and the order reference
                // from the query row. MSGN is sent as an empty string.
                var intgModel = new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationModel
                {
                    SUNO = ret.Vendor,
                    WHLO = ret.WarehouseCode,
                    RIDN = ret.OrderNo,
                    MSGN = "",
                };
                // Each parsed row is an ArrayList read by column position. Column 0 fills both
                // RIDI and DLIX, column 1 the line, column 2 the item and column 7 the quantity. A
                // row with fewer than eight cells, or a null cell in one of these positions,
                // throws.
                foreach (ArrayList item in xlist)
                {
                    // RPDT is the current local date in yyyyMMdd form, for example 20240315.
                    intgModel.TransferInConfirmationDetails.Add(new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationDetail
                    {
                        RIDI = item[0].ToString().Trim(),
                        DLIX = item[0].ToString().Trim(),
                        RIDL = item[1].ToString().Trim(),
                        ITNO = item[2].ToString().Trim(),
                        RVQA = item[7].ToString().Trim(),
                        RPDT = DateTime.Now.ToString("yyyyMMdd"),
                    });
                }
                // When integration is off for the user's company, nothing is posted and resp keeps
                // its default values.
                if (_userService.GetUserCompany().EnableIntegration)
                {
                    if (intgModel.TransferInConfirmationDetails.Count != 0)
                    {
                        int compId = _userService.GetUserCompanyId();
                        // The task is discarded, so the method returns without waiting for it. Any
                        // exception in the call is caught inside the task and only logged. compId
                        // is read here on the request thread and captured for the log call inside.
                        _ = Task.Run(async () =>
                        {
                            Logger.Log(compId, "ManualDODN", Newtonsoft.Json.JsonConvert.SerializeObject(intgModel));
                            try
                            {
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), "Non VSFA transfer receiving integration initiated");
                                // The call passes fixed ids 1 and 1, the user "integration.user",
                                // the flag true, the label "NonVSFAReceiving" and the requested
                                // order id.
                                await PelvilixAPI.TransferInConfirmation(1, 1, "integration.user", intgModel, true, "NonVSFAReceiving", orderId);
                                resp.Success = true;
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), $"DO/DN posted successfully!");
                            }
                            catch (Exception ex)
                            {
                                var message = LogHelper.GetExceptionMessage(ex);
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), $"Non VSFA transfer receiving exception occured: {message}");
                            }
                        });
                        // This success reflects only that the background task was started, not
                        // that the posting finished.
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        // An empty sheet produces no detail rows, so the reply is a failure with
                        // the message "GG".
                        resp.Message = "GG";
                    }
                }
            }
            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("ManualPOASNPostByFile")]
        [HttpPost]
        public async Task<JsonResult> ManualPOASNPostByFile(int orderId, string sht)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualPOASNPostByFile",
            };
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var excel = new ExcelHelper();
                // For order 42 this reads <content root>/uploads/POASN_42.xlsx, using the sheet
                // named by sht.
                var xlist = excel.Parser(Path.Combine(HttpContext.RequestServices.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "uploads", $"POASN_{orderId}.xlsx"), null, sht, 1);
                dynamic ret = conn.QueryFirstOrDefault(@"select a.ReceivingRefNo as OrderNo, b.SupplierRefNo as Supplier, c.Code as Vendor, d.Code as WarehouseCode from a_receiving a
                        inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId
                        inner join a_vendor c on c.VendorId = a.VendorId
                        inner join a_warehouse d on d.WarehouseId = a.WarehouseId
                        where a.ReceivingId = @Order", new { Order = orderId });
                // WHSL is always the fixed code "M1APRV", and BRE2 is sent empty. The other header
                // fields come from the order query.
                var intgModel = new Cyrivel.Core.Models.Pelvilix.GoodsReceivingModel
                {
                    WHLO = ret.WarehouseCode,
                    SUDO = ret.OrderNo,
                    WHSL = "M1APRV",
                    SUNO = ret.Vendor,
                    BRE2 = ""
                };
                // This sheet uses a different column mapping: 0 to RIDN, 1 to RIDL, 2 to ITNO, 3
                // to PACN and 7 to QTY. GEDT is today's date in yyyyMMdd form. Short rows or null
                // cells throw, as in the DODN post.
                foreach (ArrayList item in xlist)
                {
                    intgModel.GoodsReceivingDetails.Add(new Cyrivel.Core.Models.Pelvilix.GoodsReceivingDetails()
                    {
                        RIDL = item[1].ToString().Trim(),
                        ITNO = item[2].ToString().Trim(),
                        RIDN = item[0].ToString().Trim(),
                        QTY = item[7].ToString().Trim(),
                        PACN = item[3].ToString().Trim(),
                        GEDT = DateTime.Today.ToString("yyyyMMdd"),
                    });
                }
                if (_userService.GetUserCompany().EnableIntegration)
                {
                    if (intgModel.GoodsReceivingDetails.Count != 0)
                    {
                        int compId = _userService.GetUserCompanyId();
                        // The integration call runs in the background, the same way as the DODN
                        // post, with the label "POASNReceiving" and the requested order id.
                        _ = Task.Run(async () =>
                        {
                            Logger.Log(compId, "ManualPOASN", Newtonsoft.Json.JsonConvert.SerializeObject(intgModel));
                            try
                            {
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), "Normal receiving integration initiated");
                                await PelvilixAPI.GoodsReceiving(1, 1, "integration.user", intgModel, true, "POASNReceiving", orderId);
                                resp.Success = true;
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), $"PO/ASN posted successfully!");
                            }
                            catch (Exception ex)
                            {
                                var message = LogHelper.GetExceptionMessage(ex);
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), $"Normal receiving integration exception occured: {message}");
                            }
                        });
                        // The reply shows success as soon as the task is queued, whatever the
                        // remote call later returns.
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "GG";
                    }
                }
            }
            return new JsonResult(resp);
        }
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("ManualDODNPostByBody")]
        [HttpPost]
        public async Task<JsonResult> ManualDODNPostByBody(Cyrivel.Core.Models.Pelvilix.TransferInConfirmationModel intgModel)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualDODNPostByBody",
            };
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                if (_userService.GetUserCompany().EnableIntegration)
                {
                    // A null body, or a body whose detail list is null, throws here instead of
                    // taking the failure branch.
                    if (intgModel.TransferInConfirmationDetails.Count != 0)
                    {
                        int compId = _userService.GetUserCompanyId();
                        _ = Task.Run(async () =>
                        {
                            Logger.Log(compId, "ManualDODN", Newtonsoft.Json.JsonConvert.SerializeObject(intgModel));
                            try
                            {
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), "Non VSFA transfer receiving integration initiated");
                                // Unlike the file-based post, this one sends the label
                                // "VSFATransferReceiving" and the fixed order id 801, not an id
                                // from the request.
                                await PelvilixAPI.TransferInConfirmation(1, 1, "integration.user", intgModel, true, "VSFATransferReceiving", 801);
                                resp.Success = true;
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), $"DO/DN posted successfully!");
                            }
                            catch (Exception ex)
                            {
                                var message = LogHelper.GetExceptionMessage(ex);
                                Logger.Log(1, TransactionType.OutboundPutawayReceiving.ToString(), $"Non VSFA transfer receiving exception occured: {message}");
                            }
                        });
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "GG";
                    }
                }
            }
            return new JsonResult(resp);
        }
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateSerials")]
        [HttpPost]
        public async Task<JsonResult> GenerateSerials()
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateSerials",
            };
            // Access is checked against the GetData action of the Data controller.
            var hasApiAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GetData.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (!hasApiAccess)
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                var l = new List<a_item_serial>();
                // This builds one million serial rows in memory, numbered 0 to 999999. Each number
                // is padded to seven digits (42 becomes 0000042) and used as both Serial and
                // EncodedEPC. Every row points to bin 1, item master 1 and UOM 1, with quantity 1.
                for (int i = 0; i < 1000000; i++)
                {
                    var m = new a_item_serial
                    {
                        Serial = i.ToString().PadLeft(7, '0'),
                        EncodedEPC = i.ToString().PadLeft(7, '0'),
                        Qty = 1,
                        IsReceived = true,
                        ReceivedBy = 1,
                        ReceivedDate = DateTime.Now,
                        BinId = 1,
                        ItemMasterId = 1,
                        ItemUomId = 1,
                        CreatedBy = 1,
                        CreatedDate = DateTime.Now,
                        PrintedCount = 0,
                        IsActive = true
                    };
                    l.Add(m);
                }
                // BulkInsert writes the whole list through the connection in one call. Nothing
                // checks for serials that already exist, so a second run inserts the same numbers
                // again unless the database rejects them.
                conn.BulkInsert(l);
                resp.Message = "Success";
                resp.Success = true;
            }
            return new JsonResult(resp);
        }
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateModules")]
        [HttpPost]
        public async Task<JsonResult> GenerateModules()
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateModules",
            };
            // This endpoint checks the DataApi action, not GetData.
            var hasApiAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (!hasApiAccess)
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }
            using (var db = new CyrivelDataEntities())
            {
                // All modules are loaded once, for every company. A controller type counts as
                // present when any module has that Controller name, whatever its CompanyId.
                var moduleListing = await db.a_module.ToListAsync();
                foreach (ControllerType type in Enum.GetValues(typeof(ControllerType)))
                {
                    if (moduleListing.FirstOrDefault(x => x.Controller == type.ToString()) == null)
                    {
                        var m = new a_module
                        {
                            CompanyId = _userService.GetUserCompanyId(),
                            Name = type.GetStringSlow(),
                            Controller = type.ToString(),
                            IsHHT = true,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now
                        };
                        db.a_module.Add(m);
                        // The module is saved on its own first so that m.ModuleId holds the key
                        // the database assigned, which the action row below needs.
                        await db.SaveChangesAsync();

                        // Each new module gets one public action named after the controller type,
                        // saved right after the module.
                        var a = new a_action
                        {
                            CompanyId = _userService.GetUserCompanyId(),
                            Name = type.ToString(),
                            ModuleId = m.ModuleId,
                            IsPublic = true,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now
                        };
                        db.a_action.Add(a);
                        await db.SaveChangesAsync();
                    }
                }
                resp.Success = true;
                resp.Message = "Successfully updated";
            }
            return new JsonResult(resp);
        }
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllSerials()
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerials",
            };
            var hasApiAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GetData.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (hasApiAccess)
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Only serials that are received and active, and not disposed, issued,
                    // missing, in disposal transit, written off or in write-off transit are
                    // returned. All of them are loaded in one query.
                    var serials = await db.a_item_serial.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false)
                        .ToListAsync();

                    // An empty result still takes this branch and returns success with an empty
                    // list.
                    if (serials != null)
                    {
                        var l = new List<JsonItemSerial>();
                        foreach (var item in serials)
                        {
                            // Item, UOM, bin, zone and warehouse codes are read through navigation
                            // properties for each serial. ItemUomCode stays null when the serial
                            // has no UOM id.
                            var ser = new JsonItemSerial
                            {
                                SerialNo = item.Serial,
                                Qty = item.Qty,
                                ItemMasterCode = item.a_item_master.Code,
                                Description = item.a_item_master.Description,
                                ItemUomCode = item.ItemUomId != null ? item.a_item_uom.Code : null,
                                WarehouseCode = item.a_bin.a_zone.a_warehouse.Code
                            };
                            l.Add(ser);
                        }
                        resp.SerialNos = l;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found";
                        // The failure is logged only when debug mode is on for the user's company.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }
    }
}
