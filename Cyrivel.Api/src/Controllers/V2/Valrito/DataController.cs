/*
 * Serves lookup and maintenance endpoints under api/v2/valrito/Data. They cover serial lookups by
 * number, EPC list or location; bin, warehouse and sub-warehouse listings; item master and UOM
 * lists; barcode lookup; and label template formatting. Two further actions bulk-insert a million
 * generated serials and add missing module and action rows. Each action builds a LogHelper for the
 * request and asks AclHelper.hasApiAccess with the user, company, an action type, a controller
 * type and the client IP; it then queries through an Entity Framework context or a raw connection
 * with Dapper and fills a JSON response object. Handled failures return Success false with a
 * message, and error lines are logged only when the company has EnableDebugMode set. Every action
 * except GenerateModules checks the GetAll action on the Serials controller type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Valrito
{
    /// <summary>
    /// Action paths come from each method's Route attribute, so two methods can share a path when
    /// their HTTP verbs differ, as the GET and PUT forms of GetPrintingTemplate do.
    /// </summary>
    [Route("api/v2/valrito/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// Request-scoped user context. Actions read the username for logging and access checks,
        /// the company id for access checks and new rows, the user id for CreatedBy, and the
        /// company object for debug and feature flags.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service through dependency injection; the controller keeps no other
        /// state, so each request works only with its own context or connection.
        /// </summary>
        public DataController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Bulk-inserts one million a_item_serial rows in one call. All of them are marked received
        /// and active, with bin, item master, UOM, creator and receiver ids set to 1.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateSerials")]
        [HttpPost]
        public async Task<JsonResult> GenerateSerials()
        {
            // Only Success and Message of the batch response are filled by this action.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateSerials"
            };

            try
            {

                // Uses the same GetAll/Serials permission as the read-only lookups, so any caller
                // allowed to read serials passes this check and can trigger the insert.
                if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                    // Returns from inside the try; the denial response built above is what the
                    // caller receives, and no connection is opened.
                    return new JsonResult(resp);
                }

                // Only the underlying connection of a new context is taken. The bulk insert runs
                // on it, and the using block disposes it whether the insert finishes or throws.
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    // The entire list is built in memory before the single insert call, so memory
                    // use grows with the loop count: a million entities exist at once.
                    List<a_item_serial> items = new List<a_item_serial>();
                    
                    // Serial and EncodedEPC both get the counter left-padded with zeros to seven
                    // characters. For example, 42 becomes "0000042" and 999999 becomes "0999999".
                    // Running the action again produces the same values again.
                    for (int i = 0; i < 1000000; i++)
                    {
                        // CreatedDate and ReceivedDate are read from the clock separately for each
                        // row, so timestamps drift slightly across the batch instead of sharing
                        // one instant.
                        a_item_serial serial = new a_item_serial()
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
                        items.Add(serial);
                    }
                    // Z.Dapper.Plus extension that writes the whole list as a bulk operation
                    // through the connection rather than one tracked insert per entity through the
                    // context.
                    conn.BulkInsert(items);

                    // Success is reported once the bulk call returns without throwing; the
                    // response carries no row count.
                    resp.Message = "Success";
                    resp.Success = true;
                }

                    

            }
            catch (Exception e)
            {
                // Any exception, from building the list or from the insert, becomes the response
                // message; the response does not tell an insert failure apart from other errors.
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Makes sure every ControllerType enum value has an a_module row whose Controller equals
        /// the value's name. For each value without one, it creates a module and one public action.
        /// Existing modules are left untouched.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateModules")]
        [HttpPost]
        public async Task<JsonResult> GenerateModules()
        {
            // Same response shape as GenerateSerials: only Success and Message are set.
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateModules"
            };

            // Unlike the other actions, this access check sits outside the try block. An exception
            // from it or from the user service therefore propagates instead of becoming a failure
            // response, and a denial is never logged, even in debug mode.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.DataApi.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            try
            {

                // One context serves the whole loop, so every module and action added here stays
                // tracked by it until the using block ends.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {


                    // Loaded once and not refreshed as rows are inserted. The query has no company
                    // condition, so a module created for any company with the same Controller name
                    // counts as existing.
                    List<a_module> moduleListing = await db.a_module.ToListAsync();
                    // Walks every value of the enum; the match below uses the name returned by
                    // ToString, so renaming an enum member makes its old module no longer match
                    // and a new one is created.
                    foreach (ControllerType type in Enum.GetValues(typeof(ControllerType)))
                    {
                        //check if the controller exist, if not, insert and action base on the controller
                        if (moduleListing.FirstOrDefault(x => x.Controller == type.ToString()) == null)
                        {
                            // Name comes from the GetStringSlow extension, while Controller holds
                            // the enum name that later runs compare against; CompanyId and
                            // CreatedBy come from the calling user.
                            a_module Module = new a_module()
                            {
                                CompanyId = _userService.GetUserCompanyId(),
                                Name = type.GetStringSlow(),
                                Controller = type.ToString(),
                                IsHHT = true,
                                IsActive = true,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                            };

                            db.a_module.Add(Module);
                            // Saved at once so Entity Framework fills Module.ModuleId with the
                            // generated key, which the action row below needs as its foreign key.
                            await db.SaveChangesAsync();

                            // Each new module gets exactly one action, named after the enum value
                            // and marked public and active.
                            a_action action = new a_action()
                            {
                                CompanyId = _userService.GetUserCompanyId(),
                                Name = type.ToString(),
                                ModuleId = Module.ModuleId,
                                IsPublic = true,
                                IsActive = true,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                            };

                            db.a_action.Add(action);
                            // A second save per missing value, so each new module costs two
                            // database round trips. An exception stops the loop, and later enum
                            // values are not processed in this call.
                            await db.SaveChangesAsync();
                        }
                    }
                    // Reported as success even when nothing was inserted, for example when every
                    // enum value already had a module.
                    resp.Success = true;
                    resp.Message = "Successfully updated";

                }

            }
            catch (Exception e)
            {
                // The message of whichever save or query failed is returned; values inserted
                // before the failure stay in the database.
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists every serial that is received and active and is not disposed, issued, missing, in
        /// disposal transit, written off or in write-off transit. Each is mapped to serial number,
        /// quantity, item code, description, UOM code and warehouse code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllSerials()
        {
            // Logged under controller "Data" with the action name spelled out, as in the other
            // actions of this class.
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerials"
            };

            try
            {

                // Denied callers get "Not authenticated!"; debug logging of that denial happens in
                // the else branch below.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {


                        // The flag filter runs in the database. Reserved, picked, transfer-transit
                        // and loan-transit serials are still included, because none of those flags
                        // appear in the condition. The query has no warehouse or company
                        // condition.
                        List<a_item_serial> serialListing =
                            await db.a_item_serial.Where(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit).ToListAsync();
                        if (serialListing != null)
                        {
                            List<JsonItemSerial> serialNos = new List<JsonItemSerial>();

                            // Item master, UOM, bin, zone and warehouse are reached through
                            // navigation properties of the loaded entities. This happens inside
                            // the using block, while the context is still open.
                            foreach (a_item_serial serial in serialListing)
                            {
                                // The UOM code is read only when ItemUomId has a value, so a
                                // serial without a UOM yields a null code instead of touching the
                                // UOM navigation.
                                JsonItemSerial serialNo = new JsonItemSerial()
                                {
                                    SerialNo = serial.Serial,
                                    Qty = serial.Qty,
                                    ItemMasterCode = serial.a_item_master.Code,
                                    Description = serial.a_item_master.Description,
                                    ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                                    WarehouseCode = serial.a_bin.a_zone.a_warehouse.Code
                                };

                                serialNos.Add(serialNo);
                            }

                            // The list is assigned even when empty, so zero matching serials still
                            // produce Success true with an empty SerialNos.
                            resp.SerialNos = serialNos;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serials not found";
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
                    // Same denial text as every other action, so callers cannot tell a permission
                    // failure from a missing token by message alone.
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // The exception's own message is passed to the caller unchanged.
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same listing as GetAllSerials, narrowed to one warehouse and to serials whose
        /// loan-transit flag equals the request's IsLoanTransit. Entries carry no warehouse code,
        /// since all share the requested warehouse.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByLoc(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerialsByLoc"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The context is opened before the warehouse is resolved; StandardHelper does
                    // its own lookup, and this context serves only the serial query below.
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {

                        // StandardHelper resolves the warehouse from the request's warehouse
                        // object. A null result ends the call with a message that names
                        // query.Warehouse.Code.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        // A serial belongs to a warehouse when its bin's zone does. IsLoanTransit
                        // is compared for equality, so a request with false returns only serials
                        // not on loan, and one with true returns only serials on loan.
                        List<a_item_serial> serialListing =
                            await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsLoanTransit == query.IsLoanTransit).ToListAsync();
                        if (serialListing != null)
                        {
                            List<JsonItemSerial> serialNos = new List<JsonItemSerial>();

                            foreach (a_item_serial serial in serialListing)
                            {
                                // Same mapping as GetAllSerials minus the warehouse code; the UOM
                                // code is again null when the serial has no UOM.
                                JsonItemSerial serialNo = new JsonItemSerial()
                                {
                                    SerialNo = serial.Serial,
                                    Qty = serial.Qty,
                                    ItemMasterCode = serial.a_item_master.Code,
                                    Description = serial.a_item_master.Description,
                                    ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                                };

                                serialNos.Add(serialNo);
                            }

                            resp.SerialNos = serialNos;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            // The location-specific message distinguishes this response from the
                            // unfiltered listing's "Serials not found".
                            resp.Message = "Serials not found for selected location";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up one serial by its exact Serial value. It must be active and received, and not
        /// disposed, missing, in disposal or loan transit, written off, in write-off transit or
        /// issued.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerial")]
        [HttpGet]
        public async Task<JsonResult> GetSerial(string serialNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {

                        // FirstOrDefaultAsync applies no ordering, so if several rows share the
                        // serial number and pass the filter, which one is returned is not defined.
                        a_item_serial serial = await db.a_item_serial.FirstOrDefaultAsync(x =>
                            x.Serial == serialNo && x.IsActive && !x.IsDisposed && !x.IsMissing &&
                            !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsLoanTransit &&
                            !x.IsIssued && x.IsReceived);
                        if (serial != null)
                        {
                            // Transfer-transit or reserved serials answer Success true with no
                            // SerialNo filled. A caller must check SerialNo for null rather than
                            // rely on Success to know whether details came back.
                            if (serial.IsTransferTransit || serial.IsReserved)
                            {
                                resp.Success = true;
                                return new JsonResult(resp);
                            }

                            // The details carry serial, quantity, item code, description and UOM
                            // code; unlike GetAllSerials, no warehouse code is included.
                            JsonItemSerial serialNo2 = new JsonItemSerial()
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                            };

                            resp.SerialNo = serialNo2;
                            resp.Success = true;

                        }
                        else
                        {
                            // Used both for unknown numbers and for serials filtered out by their
                            // state, for example "Serial: 0000042 not found" for a disposed
                            // serial.
                            resp.Success = false;
                            resp.Message = "Serial: " + serialNo + " not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reports Success true when no active row has the given Serial value, and false with
        /// "Serial is still active" when one exists. Only serialNo takes part in the check.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CheckSerial")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial(string serialNo, decimal qty, int warehouseId, string locationType)
        {
            // The single-serial response is used only for Success and Message here; no serial
            // details are returned.
            JsonSingleSerialResponse resp = new JsonSingleSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CheckSerial"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {

                        // Inactive rows with the same serial number do not count; only rows with
                        // IsActive set decide the answer.
                        a_item_serial serial = await db.a_item_serial.FirstOrDefaultAsync(x =>
                            x.Serial == serialNo && x.IsActive);
                        if (serial != null)
                        {
                            resp.Success = false;
                            resp.Message = "Serial is still active";
                            // This early return skips the debug logging done in the other failure
                            // branches.
                            return new JsonResult(resp);
                        }

                        // Reached only when no active row matched, including when serialNo is null
                        // or empty and nothing matches it.
                        resp.Success = true;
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Finds one serial in a warehouse whose received, issued, pallet and picked flags equal
        /// the request's values. For companies with UOM conversion enabled, it also lists the
        /// item's active UOMs with their multipliers.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByLoc"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        // Every UOM row in the table is loaded, before the warehouse check, and
                        // filtered in memory later only when UOM conversion is on for the
                        // warehouse's company.
                        List<a_item_uom> uomListing = await db.a_item_uom.ToListAsync();

                        
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Several flags must equal request values rather than fixed ones. For
                        // example, IsReceived true, IsIssued false, IsPallet false and IsPicked
                        // false finds a received, loose, unpicked serial. Reserved, disposed,
                        // missing, disposal-transit and write-off serials are always excluded.
                        a_item_serial serial = await db.a_item_serial.FirstOrDefaultAsync(x =>
                            x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.Serial == query.SerialNo &&
                            x.IsReceived == query.IsReceived && x.IsActive && !x.IsDisposed
                            && x.IsIssued == query.IsIssued
                            && !x.IsMissing && !x.IsDisposalTransit && !x.IsReserved && !x.IsWriteOff &&
                            !x.IsWriteOffTransit && x.IsPallet == query.IsPallet
                            && x.IsPicked == query.IsPicked);
                            

                        if (serial != null)
                        {
                            // For merge or split operations, a serial that already sits in a
                            // pallet, meaning it has a ParentSerialId, is rejected with a message
                            // saying so.
                            if (query.IsMergeSplit)
                            {
                                if (serial.ParentSerialId != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + query.SerialNo + " is in pallet";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Data",
                                            "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }
                            }

                            List<JsonUomModel> uomList = null;

                            // The switch is read from the company reached through warehouse,
                            // entity and entity group. When it is off, ItemUomList stays null
                            // rather than becoming an empty list.
                            if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion)
                            {
                                // UOM rows are matched to the serial by item master Code, not by
                                // id, and only active ones are kept. Each becomes a code and
                                // multiplier pair, for example Code "BOX" with Multiplier 12.
                                uomList = uomListing.Where(x => x.a_item_master.Code == serial.a_item_master.Code && x.IsActive == true).ToList().Select(y => new JsonUomModel()
                                {
                                    Code = y.Code,
                                    Multiplier = y.Multiplier
                                }).ToList();
                            }

                            JsonItemSerial serialNo2 = new JsonItemSerial()
                            {
                                SerialNo = serial.Serial,
                                Qty = serial.Qty,
                                ItemMasterCode = serial.a_item_master.Code,
                                Description = serial.a_item_master.Description,
                                ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                                ItemUomList = uomList
                            };

                            // The single SerialNo field is filled here; the SerialNos list of this
                            // response type is left alone.
                            resp.SerialNo = serialNo2;
                            resp.Success = true;

                        }
                        else
                        {
                            resp.Success = false;
                            // The same message covers an unknown serial and one whose flags do not
                            // match the request.
                            resp.Message = "Serial: " + query.SerialNo + " not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Validates a batch of scanned EPCs for one transaction type and returns the matching
        /// serials with display quantities. The whole batch is rejected at the first serial that
        /// breaks the rule for the requested operation.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList")]
        [HttpPost]
        public async Task<JsonResult> GetSerialByEpcList(JsonItemSerialQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Only the connection of a new context is used; Dapper opens it for the query
                    // when it is closed, and the using block disposes it.
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        int warehouseNo = 0;
                        a_warehouse wareHouse = null;
                        // For loan transit the destination warehouse is used, and for every other
                        // operation query.Warehouse. The chosen id filters the SQL; the resolved
                        // warehouse object is read later only for the company's no-quantity
                        // disposal setting.
                        if (query.IsLoanTransit)
                        {
                            wareHouse = StandardHelper.GetWarehouse(query.DestinationLocation.WarehouseId);
                            warehouseNo = query.DestinationLocation.WarehouseId;
                        }
                        else
                        {
                            wareHouse = StandardHelper.GetWarehouse(query.Warehouse.WarehouseId);
                            warehouseNo = query.Warehouse.WarehouseId;
                        }

                        // Dapper expands this list into one parameter per EPC in the IN clause.
                        // EPCs with no qualifying row are simply absent from the result and are
                        // not reported back.
                        List<string> epc = query.EpcList;
                        List<a_item_serial> serial = new List<a_item_serial>();
                        // Raw SQL in MySQL style (note the ! negations) matches EPCs against
                        // EncodedEPC. Received, picked, issued, loan-transit and transfer-transit
                        // flags must equal the request's values. Disposed, disposal-transit,
                        // missing, write-off, write-off-transit and reserved serials are excluded.
                        // The inner joins also drop serials without a UOM, bin or zone row.
                        serial = conn.Query<a_item_serial, a_item_master, a_item_uom, a_bin, a_zone, a_item_serial>($@"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on d.BinId = a.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and e.WarehouseId = @Warehouse and a.IsReceived = @IsReceived and a.IsPicked = @IsPicked and a.IsIssued = @IsIssued and a.IsLoanTransit = @IsLoanTransit and a.IsTransferTransit= @IsTransferTransit and !a.IsDisposed and !a.IsDisposalTransit and !a.IsMissing and !a.IsWriteOff and !a.IsWriteOffTransit and !a.IsReserved",
                            (header, itemmaster, itemuom, bin, zone) =>
                            {
                                // The mapping lambda wires the split objects together, so
                                // ser.a_item_master, ser.a_item_uom and ser.a_bin.a_zone are
                                // filled below without any further query.
                                header.a_item_master = itemmaster;
                                header.a_item_uom = itemuom;
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                return header;
                            }, new { Serials = epc, Warehouse = warehouseNo, query.IsReceived, query.IsPicked, query.IsIssued, query.IsLoanTransit, query.IsTransferTransit }
                            , splitOn: "ItemMasterId, ItemUomId, BinId, ZoneId").ToList();
                        // When no row matches, Success is left unset and SerialNos is not
                        // assigned.
                        if (serial != null && serial.Count > 0)
                        {
                            List<JsonSerial> serialNos = new List<JsonSerial>();

                            foreach (a_item_serial ser in serial)
                            {
                                //To check the conditions for different transaction including disposal, picking routine, pallet & de pallet
                                if (query.IsPalletize || query.IsPicking || query.IsMarkSold)
                                {
                                    // Palletize, picking and mark-sold need loose serials, so any
                                    // serial with a ParentSerialId fails the request and discards
                                    // entries already collected. The else-if chain checks only the
                                    // first matching flag group: a request with both IsPicking and
                                    // IsDisposal is checked only by this rule.
                                    if (ser.ParentSerialId != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + ser.Serial + " already palletized";
                                        return new JsonResult(resp);
                                    }
                                }
                                
                                else if (query.IsDePalletize)
                                {
                                    // De-palletizing needs the opposite: every serial must already
                                    // have a parent pallet.
                                    if (ser.ParentSerialId == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + ser.Serial + " not palletized";
                                        return new JsonResult(resp);
                                    }
                                }

                                else if (query.IsDisposal || query.IsLoanTransit)
                                {
                                    // The zero-quantity rule applies only to disposal, not loan
                                    // transit, and only when the company enables
                                    // EnableNoQtyDisposal. For example, a serial with Qty 5 blocks
                                    // the disposal and one with Qty 0 passes.
                                    if (wareHouse.a_entity.a_entity_group.a_company.EnableNoQtyDisposal &&
                                        (ser.Qty != 0) && query.IsDisposal)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + ser.Serial + " quantity is more than 0";
                                        return new JsonResult(resp);
                                    }


                                    // Pallet serials themselves are refused for disposal and loan
                                    // transit, and so are serials inside a pallet, checked next.
                                    if (ser.IsPallet)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + ser.Serial + " is a pallet";
                                        return new JsonResult(resp);
                                    }

                                    if (ser.ParentSerialId != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + ser.Serial + " already palletized";
                                        return new JsonResult(resp);
                                    }
                                }

                                // LocationType only changes marking, never membership. Without
                                // one, every serial is returned unflagged; with one, the condition
                                // below decides whether the entry is flagged IsInvalid.
                                if (!string.IsNullOrEmpty(query.LocationType))
                                {
                                    // Reduces to: valid unless isFA is true and LocationType is
                                    // exactly "D". A null isFA counts as not true, so such items
                                    // are always valid.
                                    if ((ser.a_item_master.isFA == true && query.LocationType != "D") ||
                                        ser.a_item_master.isFA != true)
                                    {
                                        // DisplayQty turns the stored base quantity into the
                                        // serial's UOM by dividing by the UOM multiplier. For
                                        // example, Qty 24 with Multiplier 12 gives 2.
                                        JsonSerial serialNo = new JsonSerial()
                                        {
                                            BinId = ser.BinId,
                                            ItemSerialId = ser.ItemSerialId,
                                            ItemMasterId = ser.ItemMasterId,
                                            ItemUomId = ser.ItemUomId,
                                            SerialNo = ser.Serial,
                                            EpcNo = ser.EncodedEPC,
                                            Qty = ser.Qty,
                                            DisplayQty = ser.Qty / ser.a_item_uom.Multiplier,
                                            ItemMasterCode = ser.a_item_master.Code,
                                            Description = ser.a_item_master.Description,
                                            ItemUomCode = ser.ItemUomId != null ? ser.a_item_uom.Code : null,
                                        };

                                        serialNos.Add(serialNo);
                                    }
                                    else
                                    {
                                        // Same fields as the valid entry plus IsInvalid, so the
                                        // caller still sees the serial and can show why it cannot
                                        // be used at that location.
                                        JsonSerial serialNo = new JsonSerial()
                                        {
                                            BinId = ser.BinId,
                                            ItemSerialId = ser.ItemSerialId,
                                            ItemMasterId = ser.ItemMasterId,
                                            ItemUomId = ser.ItemUomId,
                                            SerialNo = ser.Serial,
                                            EpcNo = ser.EncodedEPC,
                                            Qty = ser.Qty,
                                            DisplayQty = ser.Qty / ser.a_item_uom.Multiplier,
                                            ItemMasterCode = ser.a_item_master.Code,
                                            Description = ser.a_item_master.Description,
                                            ItemUomCode = ser.ItemUomId != null ? ser.a_item_uom.Code : null,
                                            IsInvalid = true
                                        };

                                        serialNos.Add(serialNo);
                                    }
                                }
                                else
                                {
                                    JsonSerial serialNo = new JsonSerial()
                                    {
                                        BinId = ser.BinId,
                                        ItemSerialId = ser.ItemSerialId,
                                        ItemMasterId = ser.ItemMasterId,
                                        ItemUomId = ser.ItemUomId,
                                        SerialNo = ser.Serial,
                                        EpcNo = ser.EncodedEPC,
                                        Qty = ser.Qty,
                                        DisplayQty = ser.Qty / ser.a_item_uom.Multiplier,
                                        ItemMasterCode = ser.a_item_master.Code,
                                        Description = ser.a_item_master.Description,
                                        ItemUomCode = ser.ItemUomId != null ? ser.a_item_uom.Code : null,
                                    };

                                    serialNos.Add(serialNo);
                                }
                            }
                            // Reached only after every serial has passed its operation rule, so a
                            // successful response lists every found EPC in query order.
                            resp.Success = true;
                            resp.SerialNos = serialNos;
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Confirms which serials from a picking selection are in the given warehouse and still
        /// available to pick. For each match it echoes back the request's own EpcNo, item code and
        /// item id.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcListPicking")]
        [HttpPost]
        public async Task<JsonResult> GetSerialByEpcListPicking(JsonItemSerialQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            // Log lines from this action are tagged GetSerialByEpcList, the same name as the list
            // endpoint above.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // The request's selection drives the output; database rows are used only
                        // to confirm existence and state.
                        List<JsonItemSerial> serialSelection = query.SerialList;
                        List<JsonSerial> serialNos = new List<JsonSerial>();

                        // The request's EpcNo values are compared with the Serial column, not
                        // EncodedEPC. The state rule is fixed: received, and not picked, issued,
                        // in transfer transit, disposed, in disposal transit, missing, written
                        // off, in write-off transit or reserved.
                        List<a_item_serial> serialresult = conn.Query<a_item_serial, a_item_master, a_item_uom, a_bin, a_zone, a_item_serial>($@"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on d.BinId = a.BinId inner join a_zone e on e.ZoneId = d.ZoneId where e.WarehouseId = @Warehouse and a.IsReceived and !a.IsPicked and !a.IsIssued and !a.IsTransferTransit and !a.IsDisposed and !a.IsDisposalTransit and !a.IsMissing and !a.IsWriteOff and !a.IsWriteOffTransit and !a.IsReserved and a.Serial in @Serials",
                        (header, itemmaster, itemuom, bin, zone) =>
                        {
                            // The row is split into serial, item master, UOM, bin and zone objects
                            // and wired together, although only Serial is read afterwards.
                            header.a_item_master = itemmaster;
                            header.a_item_uom = itemuom;
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            return header;
                        }, new { Warehouse = query.Warehouse.WarehouseId, Serials = serialSelection.Select(x => x.EpcNo).ToList()}
                        , splitOn: "ItemMasterId, ItemUomId, BinId, ZoneId").ToList();


                        if (serialresult != null && serialresult.Count > 0)
                        {
                            // Iterates the request rather than the result, so output keeps request
                            // order and a serial listed twice in the request appears twice;
                            // entries without a qualifying row are dropped.
                            foreach (JsonItemSerial serial in serialSelection)
                            { 
                                // Each lookup scans the whole result list, so the cost grows with
                                // request size times result size.
                                a_item_serial checkSerial = serialresult.FirstOrDefault(x => x.Serial == serial.EpcNo);
                                if (checkSerial != null)
                                {
                                    JsonSerial sn = new JsonSerial()
                                    {
                                        EpcNo = serial.EpcNo,
                                        SerialNo = serial.EpcNo,
                                        ItemMasterCode = serial.ItemMasterCode,
                                        ItemMasterId = serial.ItemMasterId
                                    };
                                    serialNos.Add(sn);
                                }
                            }
                            // When the query finds nothing, this block is skipped and Success is
                            // left unset.
                            resp.Success = true;
                            resp.SerialNos = serialNos;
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the scanned entries that could not be found, not the ones that were. It queries
        /// serials for the request's EPCs under one of three rules chosen by IsTransfer and
        /// IsReturn, removes each request entry whose EPC matched, and returns the rest with Qty 1.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcListPelvilix")]
        [HttpPost]
        public async Task<JsonResult> GetSerialByEpcListPelvilix(JsonItemSerialQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcListPelvilix"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // EPCs come from SerialList, and the same list is trimmed in place later,
                        // so this call modifies query.SerialList.
                        List<string> epcSelection = query.SerialList.Select(x => x.EpcNo).ToList();
                        List<a_item_serial> serialresult = new List<a_item_serial>();
                        // Transfer without return: only active serials whose bin's zone lies in
                        // query.Warehouse count. Only serial, item master and UOM columns are
                        // selected, so two split points are enough.
                        if (query.IsTransfer && !query.IsReturn) {
                            serialresult = conn.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>($@"select a.*, b.*, c.* from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on a.BinId = d.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and e.WarehouseId = @Warehouse and a.IsActive",
                            (header, itemmaster, itemuom) =>
                            {
                                header.a_item_master = itemmaster;
                                header.a_item_uom = itemuom;
                                return header;
                            }, new { Warehouse = query.Warehouse.WarehouseId, Serials = epcSelection }
                            , splitOn: "ItemMasterId, ItemUomId").ToList();
                        }
                        else if(!query.IsTransfer && !query.IsReturn) {
                            // Neither transfer nor return: any serial with a matching EncodedEPC
                            // counts, regardless of warehouse or active state.
                            serialresult = conn.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>($@"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId where EncodedEPC in @Serials",
                            (header, itemmaster, itemuom) =>
                            {
                                header.a_item_master = itemmaster;
                                header.a_item_uom = itemuom;
                                return header;
                            }, new { Serials = epcSelection }
                            , splitOn: "ItemMasterId, ItemUomId").ToList();
                        }else if (query.IsReturn)
                        { 
                            // Return, whatever IsTransfer is: active serials count wherever they
                            // are, as long as they have a bin inside some zone.
                            serialresult = conn.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>($@"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on a.BinId = d.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and a.IsActive",
                            (header, itemmaster, itemuom) =>
                            {
                                header.a_item_master = itemmaster;
                                header.a_item_uom = itemuom;
                                return header;
                            }, new { Warehouse = query.Warehouse.WarehouseId, Serials = epcSelection }
                            , splitOn: "ItemMasterId, ItemUomId").ToList();
                        }

                        // Set before matching, so an empty result still succeeds and simply
                        // returns every requested entry.
                        resp.Success = true;
                        if (serialresult != null && serialresult.Count > 0)
                        {
                            foreach (a_item_serial serial in serialresult)
                            {
                                // Removes at most one request entry per matching serial. For
                                // example, request [E1, E2, E3] with E1 and E3 found returns only
                                // E2; an EPC requested twice but found once leaves one copy in the
                                // response.
                                JsonItemSerial epcCheck = query.SerialList.FirstOrDefault(x => x.EpcNo == serial.EncodedEPC);
                                if (epcCheck != null)
                                {
                                    query.SerialList.Remove(epcCheck);
                                }
                            }
                        }
                        // Leftover entries keep the caller's serial number, item code and EPC; Qty
                        // is fixed at 1 regardless of the request.
                        resp.SerialNos = query.SerialList.Select(sn => new JsonSerial
                        {
                            SerialNo = sn.SerialNo,
                            ItemMasterCode = sn.ItemMasterCode,
                            Qty = 1,
                            EpcNo = sn.EpcNo
                        }).ToList();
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Checks scanned serial numbers or EPCs against a target bin. Each must be an available
        /// serial in the request's warehouse. If the bin already holds an available serial, every
        /// scanned serial must have that serial's item master. Unknown codes come back as invalid
        /// entries instead of failing the request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList2")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList2(JsonItemSerialQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        if (query != null)
                        {
                            // The whole a_item_serial table is loaded, and all matching below runs
                            // in memory. The warehouse test reads x.a_bin.a_zone through
                            // navigation properties for each candidate.
                            List<a_item_serial> activeSerials = await db.a_item_serial.ToListAsync();
                            // Failure logs in this method use "Receiving" as the category instead
                            // of "Data" until the list checks near the end.
                            a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }

                            // The bin is looked up by code within the resolved warehouse, so the
                            // same bin code in another warehouse is not found.
                            a_bin bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
                            if (bin == null)
                            {
                                resp.Success = false;
                                resp.Message = "Bin: " + query.BinCode + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }

                            if (query.EpcList != null)
                            {
                                List<JsonSerial> serialNos = new List<JsonSerial>();
                                // binSku is the first available serial already in the target bin
                                // and sets the item every scan must match. When the bin holds
                                // none, any item is accepted.
                                a_item_serial binSku = activeSerials.FirstOrDefault(x => x.BinId == bin.BinId && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved);
                                foreach (string epc in query.EpcList)
                                {
                                    // A scan matches either the Serial or the EncodedEPC column,
                                    // so callers can send either form. Rows without an
                                    // ItemMasterId never match.
                                    a_item_serial serial = activeSerials.FirstOrDefault(x =>
                                        x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId &&
                                        (x.Serial == epc || x.EncodedEPC == epc) && x.IsReceived && !x.IsPicked && !x.IsIssued &&
                                        !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit &&
                                        !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved && x.ItemMasterId != null);

                                    if (serial != null)
                                    {
                                        if (binSku == null)
                                        {
                                            JsonSerial serialNo = new JsonSerial()
                                            {
                                                SerialNo = serial.Serial,
                                                Qty = serial.Qty,
                                                ItemMasterCode = serial.a_item_master.Code,
                                                Description = serial.a_item_master.Description,
                                                ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null
                                            };

                                            serialNos.Add(serialNo);
                                        }
                                        else
                                        {
                                            // One mismatch aborts the whole request with a message
                                            // naming the serial and discards entries already
                                            // built. For example, a bin holding item 7 and a scan
                                            // of item 9 fails.
                                            if (serial.ItemMasterId != binSku.ItemMasterId)
                                            {
                                                resp.Success = false;
                                                resp.Message = "Bin SKU doesn't match " + serial.Serial + "'s SKU";
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving",
                                                        "Error: [" + resp.Message + "]");
                                                }

                                                return new JsonResult(resp);
                                            }
                                            JsonSerial serialNo = new JsonSerial()
                                            {
                                                SerialNo = serial.Serial,
                                                Qty = serial.Qty,
                                                ItemMasterCode = serial.a_item_master.Code,
                                                Description = serial.a_item_master.Description,
                                                ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null
                                            };

                                            serialNos.Add(serialNo);
                                        }
                                    }
                                    else
                                    {
                                        // Unrecognized codes are kept with Qty 0, "Invalid" as
                                        // item and UOM code, and IsInvalid set, so the caller can
                                        // show them next to the valid scans.
                                        JsonSerial serialNo = new JsonSerial()
                                        {
                                            SerialNo = epc,
                                            Qty = 0,
                                            ItemMasterCode = "Invalid",
                                            ItemUomCode = "Invalid",
                                            IsInvalid = true
                                        };

                                        serialNos.Add(serialNo);
                                    }

                                }

                                resp.Success = true;
                                resp.SerialNos = serialNos;
                            }
                            else
                            {
                                // A null EpcList yields "No items found", while an empty list
                                // yields Success true with no entries.
                                resp.Success = false;
                                resp.Message = "No items found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                                }
                            }
                        }
                        else
                        {
                            // Covers a null request body, before any warehouse or bin lookup.
                            resp.Success = false;
                            resp.Message = "Query is empty";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns code and description of every bin that StandardHelper.GetBinLocationList yields;
        /// this action applies no warehouse filter of its own.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocations")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocations()
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocations"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        // Bins come from StandardHelper, not from the context opened above.
                        List<a_bin> locations = StandardHelper.GetBinLocationList();
                        if (locations != null)
                        {
                            List<JsonLocation> locationNos = new List<JsonLocation>();

                            foreach (a_bin location in locations)
                            {
                                JsonLocation locationNo = new JsonLocation()
                                {
                                    Code = location.Code,
                                    Description = location.Description,
                                };

                                locationNos.Add(locationNo);
                            }

                            // An empty list from the helper still gives Success true with no
                            // locations.
                            resp.Locations = locationNos;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin locations not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves the request's warehouse, then lists code and description of the bins
        /// StandardHelper returns for that warehouse id.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocationsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllBinLocationsByLoc(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocationsByLoc"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {

                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }
                        // Filtered by warehouse id only; BinCode in the request plays no part in
                        // this listing.
                        List<a_bin> locations = StandardHelper.GetBinLocationListByWarehouse(wareHouse.WarehouseId);
                        if (locations != null)
                        {
                            List<JsonLocation> locationNos = new List<JsonLocation>();

                            foreach (a_bin location in locations)
                            {
                                JsonLocation locationNo = new JsonLocation()
                                {
                                    Code = location.Code,
                                    Description = location.Description,
                                };

                                locationNos.Add(locationNo);
                            }

                            resp.Locations = locationNos;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin locations not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves the warehouse, then asks StandardHelper.GetBinLocation for query.BinCode in it.
        /// Unlike GetBinLocationByLoc, the result omits BinId.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocation")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocation(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocation"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }
                            return new JsonResult(resp);
                        }

                        // A null result, unknown code or wrong warehouse, gives "Bin location not
                        // found".
                        a_bin location = StandardHelper.GetBinLocation(query.BinCode, wareHouse.WarehouseId);
                        if (location != null)
                        {

                            JsonLocation locationNo = new JsonLocation()
                            {
                                Code = location.Code,
                                Description = location.Description,
                            };


                            resp.Location = locationNo;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin location not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same lookup through GetBinLocationByWarehouse. It also returns BinId and opens no Entity
        /// Framework context of its own.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocationByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocationByLoc(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocationByLoc"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {

                    // The warehouse check runs directly after access is granted, so a missing
                    // warehouse is reported before any bin lookup.
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }
                    a_bin location = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
                    if (location != null)
                    {

                        JsonLocation locationNo = new JsonLocation()
                        {
                            BinId = location.BinId,
                            Code = location.Code,
                            Description = location.Description,
                        };


                        resp.Location = locationNo;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin location not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Given a warehouse id, finds the active entity mappings for it and lists every warehouse
        /// that belongs to each mapped entity, each labeled with its entity code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllWarehouse")]
        [HttpGet]
        public async Task<JsonResult> GetAllWarehouse(int warehouseId)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllWarehouse"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // Joins map, entity and every warehouse of that entity, giving one row per
                        // mapped entity and warehouse pair; splitOn cuts each row into map, entity
                        // and warehouse objects.
                        List<a_warehouse_entity_map> entity = conn.Query<a_warehouse_entity_map, a_entity, a_warehouse, a_warehouse_entity_map>($@"select * from a_warehouse_entity_map a inner join a_entity b on b.EntityId = a.EntityId inner join a_warehouse c on c.EntityId = b.EntityId where a.WarehouseId = @Warehouse and a.IsActive",
                        (header, entity, warehouse) =>
                        {
                            header.a_entity = entity;
                            // The collection may arrive null on a newly mapped entity, so it is
                            // created before the row's warehouse is added; each row thus
                            // contributes its own warehouse.
                            entity.a_warehouse = entity.a_warehouse ?? new List<a_warehouse>();
                            entity.a_warehouse.Add(warehouse);
                            return header;
                        }, new { Warehouse = warehouseId }
                        , splitOn: "EntityId, WarehouseId").ToList();

                        if (entity != null && entity.Count >0)
                        {
                            // Entities are taken row by row, so an entity appearing in several
                            // rows produces one location per row.
                            foreach (a_entity location in entity.Select(x => x.a_entity).ToList())
                            {
                                // Description joins code and description with a hyphen, for
                                // example "W01-Main" for code W01 and description Main. IsVSFA
                                // carries the warehouse's IsTrackInventory flag.
                                resp.Locations.AddRange(location.a_warehouse
                                    .Select(sl => new JsonLocation()
                                    {
                                        Code = sl.Code,
                                        WarehouseId = sl.WarehouseId,
                                        Entity = location.Code,
                                        IsVSFA = sl.IsTrackInventory,
                                        LocationTypeId = sl.LocationTypeId,
                                        Description = sl.Code + "-" + sl.Description
                                    }).ToList());
                            }

                            resp.Success = true;
                        }
                        else
                        {
                            // No debug log is written here; the message alone reports that no
                            // active mapping exists.
                            resp.Success = false;
                            resp.Message = "No entity has been mapped under this warehouse";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the active sub-warehouses of one warehouse as code and id pairs.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSubWarehouse")]
        [HttpGet]
        public async Task<JsonResult> GetAllSubWarehouse(int warehouseId)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            // Log lines from this action are tagged GetAllWarehouse.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllWarehouse"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // Maps columns straight onto a_sub_warehouse by name; the IsActive test is
                        // written as a bare column, which MySQL treats as true when non-zero.
                        List<a_sub_warehouse> subWare = conn.Query<a_sub_warehouse>($@"select * from a_sub_warehouse where WarehouseId = @Warehouse and IsActive", new { Warehouse = warehouseId }).ToList();

                        if (subWare != null && subWare.Count > 0)
                        {
                            // The WarehouseId of each entry holds the SubWarehouseId, not the
                            // parent warehouse id.
                            resp.Locations = subWare
                                    .Select(sl => new JsonLocation()
                                    {
                                        Code = sl.Code,
                                        WarehouseId = sl.SubWarehouseId
                                    }).ToList();

                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Sub warehouse not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns active item masters as code and description pairs, with no warehouse or company
        /// condition in the query.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMaster()
        {
            JsonItemMastersResponse resp = new JsonItemMastersResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {


                        // Filtered in the database; only IsActive decides which item masters are
                        // listed.
                        List<a_item_master> itemMaster =
                            await db.a_item_master.Where(x => x.IsActive).ToListAsync();
                        if (itemMaster != null)
                        {
                            List<JsonItemMaster> items = new List<JsonItemMaster>();

                            foreach (a_item_master item in itemMaster)
                            {
                                JsonItemMaster jsonItemMaster = new JsonItemMaster()
                                {
                                    ItemMasterCode = item.Code,
                                    Description = item.Description
                                };

                                items.Add(jsonItemMaster);
                            }

                            resp.Items = items;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item master not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Returns active UOMs as code and description pairs.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemUom()
        {
            JsonItemUomResponse resp = new JsonItemUomResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemUom"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {


                        List<a_item_uom> itemUom =
                            await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                        if (itemUom != null)
                        {
                            List<JsonUom> items = new List<JsonUom>();

                            foreach (a_item_uom uom in itemUom)
                            {
                                // The UOM's own code is placed in the field named ItemCode.
                                JsonUom jsonUom = new JsonUom()
                                {
                                    ItemCode = uom.Code,
                                    Description = uom.Description
                                };

                                items.Add(jsonUom);
                            }

                            resp.Uoms = items;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item uom not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }


            return new JsonResult(resp);
        }



        /// <summary>
        /// Maps a scanned barcode to its item master through a_sku_barcode_map and returns the
        /// item's code, id, RFID flag, description and isFA value.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetUpcDetail")]
        [HttpGet]
        public async Task<JsonResult> GetUpcDetail(string code)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetUpcDetail"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // The lambda builds the JsonSku straight from the map row and the item
                        // master, and a null isFA is reported as false. When a barcode matches
                        // several rows, only the first is used.
                        JsonSku sku = conn.Query<a_sku_barcode_map, a_item_master, JsonSku>($@"select * from a_sku_barcode_map a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where Barcode = @Code and IsActive",
                        (header, itemmaster) =>
                        {
                            JsonSku json = new JsonSku()
                            {
                                ItemMasterCode = itemmaster.Code,
                                ItemMasterId = header.ItemMasterId,
                                IsRfid = itemmaster.TrackByRFID,
                                Description = itemmaster.Description,
                                IsFA = itemmaster.isFA ?? false
                            };
                            return json;
                        }, new
                        {
                            Code = code
                        }
                        , splitOn: "ItemMasterId").ToList().FirstOrDefault();

                        if (sku != null)
                        {
                            resp.Sku = sku;
                            resp.Success = true;
                        }
                        else
                        {
                            // Not-found is returned without any debug log.
                            resp.Success = false;
                            resp.Message = "Item master not found for the scanned UPC";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// Combines the active item master list and the active UOM list in one response. Success is
        /// set only after both lists are filled.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemInfoDetails")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemInfoDetails()
        {
            JsonAllItemInfoResponse resp = new JsonAllItemInfoResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemInfoDetails"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {


                        List<a_item_master> itemMaster =
                            await db.a_item_master.Where(x => x.IsActive).ToListAsync();
                        if (itemMaster != null)
                        {
                            List<JsonItemMaster> items = new List<JsonItemMaster>();

                            foreach (a_item_master item in itemMaster)
                            {
                                JsonItemMaster jsonItemMaster = new JsonItemMaster()
                                {
                                    ItemMasterCode = item.Code,
                                    Description = item.Description
                                };

                                items.Add(jsonItemMaster);
                            }

                            // Success is not set yet; a failure while loading UOMs below still
                            // returns the item list with Success false.
                            resp.ItemMasters = items;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item master not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }

                            // Returns early so the UOM list is not loaded after a failed item
                            // master load.
                            return new JsonResult(resp);
                        }


                        List<a_item_uom> itemUom =
                            await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                        if (itemUom != null)
                        {
                            List<JsonUom> uoms = new List<JsonUom>();

                            foreach (a_item_uom uom in itemUom)
                            {
                                JsonUom uomNo = new JsonUom()
                                {
                                    ItemCode = uom.Code,
                                    Description = uom.Description
                                };

                                uoms.Add(uomNo);
                            }

                            // The UOM code goes into ItemCode, matching GetAllItemUom.
                            resp.ItemUoms = uoms;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item uom not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        resp.Success = true;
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Builds one entry per active UOM, carrying its item's code and description. An item with
        /// three active UOMs appears three times, and an item without one does not appear at all.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMasterWithUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMasterWithUom()
        {
            JsonItemMastersResponse resp = new JsonItemMastersResponse();
            // Log lines from this action are tagged GetAllItemMaster.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<a_item_uom> itemUom =
                            await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                        if (itemUom != null)
                        {
                            List<JsonItemMaster> items = new List<JsonItemMaster>();

                            foreach (a_item_uom item in itemUom)
                            {
                                // Item code and description are read through each UOM's item
                                // master navigation inside the open context.
                                JsonItemMaster jsonItemMaster = new JsonItemMaster()
                                {
                                    ItemMasterCode = item.a_item_master.Code,
                                    Description = item.a_item_master.Description,
                                    ItemUomCode = item.Code
                                };

                                items.Add(jsonItemMaster);
                            }

                            resp.Items = items;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Item master not found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the raw text of the active template with the given code, unformatted.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(string code)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {

                        a_printing_template template =
                            await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == code && x.IsActive);
                        if (template != null)
                        {
                            resp.Template = template.Template;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No template found";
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Formats the template with the requested code once per PrintList item and returns one
        /// print string per item, in request order.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpPut]
        public async Task<JsonResult> GetPrintingTemplate(JsonItemPrint printingList)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            try
            {

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.GetAll.ToString(), ControllerType.Serials.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {

                        a_printing_template template =
                            await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == printingList.Code && x.IsActive);
                        if (template != null)
                        {
                            List<JsonItemPrint> printList = new List<JsonItemPrint>();
                            List<a_item_serial> activeSerials = await db.a_item_serial.ToListAsync();

                            foreach (JsonItemSerial item in printingList.PrintList)
                            {
                                JsonItemPrint print = new JsonItemPrint();

                                string desc1 = "";
                                string desc2 = "";
                                string desc3 = "";

                                // Descriptions longer than 150 characters are cut to their first
                                // 150 before splitting; this changes the Description on the
                                // request object itself.
                                if (item.Description != null && item.Description.Length > 150)
                                {
                                    item.Description = item.Description.Substring(0, 150);
                                }

                                // The helper splits at word boundaries with 50 as its argument. Up
                                // to three pieces fill desc1 to desc3, and any further pieces are
                                // dropped.
                                List<string> split = UtilitiesHelper.SplitTheSentenceAtWord(item.Description, 50);

                                // A null split leaves all three description lines as empty
                                // strings, as does an item with no description, so the template
                                // still formats.
                                if (split != null)
                                {
                                    if (split.Count >= 3)
                                    {
                                        desc1 = split[0];
                                        desc2 = split[1];
                                        desc3 = split[2];
                                    }
                                    else if (split.Count == 2)
                                    {
                                        desc1 = split[0];
                                        desc2 = split[1];
                                    }
                                    else if (split.Count == 1)
                                    {
                                        desc1 = split[0];
                                    }
                                }

                                // Placeholders map as {0} item code, {1} to {3} description lines,
                                // {4} UOM code, {5} quantity, {6} serial, {7} EPC. A template that
                                // uses an index above 7 or has an unmatched brace makes
                                // string.Format throw, and the catch below reports it.
                                print.PrintCode = string.Format(template.Template, item.ItemMasterCode, desc1, desc2, desc3, item.ItemUomCode, item.Qty, item.SerialNo, item.EpcNo);

                                printList.Add(print);
                            }
                            resp.ItemPrintList = printList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No template found";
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
            }
            catch (Exception e)
            {
                // This catch only records the message and writes no debug log.
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns detailed serial rows for every requested EPC or serial number found, in any
        /// state. Each row carries the status flags, warehouse and entity, so the caller can judge
        /// each serial itself.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetDecomSerialByEpcList")]
        [HttpPost]
        public async Task<JsonResult> GetDecomSerialByEpcList(JsonItemSerialQuery request)
        {
            //Response Declaration
            JsonDataClass.HHT.JsonSerialResponse resp = new JsonDataClass.HHT.JsonSerialResponse();
            //Logger Declaraion
            LogHelper Logger = new LogHelper()
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            try
            {
                // Log lines from this action are tagged GetSerialByEpcList.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GetAll.ToString(), ControllerType.Serials.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                    {
                        // The EPC column shortens serials longer than five characters to "..."
                        // plus their last five, so "000012345" becomes "...12345", and shorter
                        // ones are shown whole. The bin code is returned as Remark, and the color
                        // and size left joins do not exclude any rows.
                        string query = @"
                                        SELECT
                                            sku.Code AS ItemMasterCode,
                                            uom.Code AS ItemUomCode,
                                            sku.ItemBrandId AS ItemBrandId,
                                            serial.ItemMasterId AS ItemMasterId, 
                                            serial.ItemUomId AS ItemUomId, 
                                            serial.ItemSerialId AS ItemSerialId, 
                                            serial.IsReceived AS IsReceived,
                                            serial.IsPicked AS IsPicked,
                                            serial.IsIssued AS IsIssued,
                                            serial.IsTransferTransit AS IsTransferTransit,
                                            serial.IsSold AS IsSold,
                                            serial.IsMissing AS IsMissing,
                                            CASE
												WHEN CHAR_LENGTH(serial.Serial) > 5 THEN CONCAT('...', RIGHT(serial.Serial, 5))
                                                ELSE serial.Serial
                                            END AS EPC,
                                            serial.Serial AS Serial,
                                            serial.Qty AS BaseQty,
                                            zone.WarehouseId AS WarehouseId,
                                            warehouse.Code AS WarehouseCode,
                                            warehouse.EntityId AS EntityId,
                                            bin.Code AS Remark
                                        FROM a_item_serial serial
                                        INNER JOIN a_item_master sku
											ON sku.ItemMasterId = serial.ItemMasterId
                                        INNER JOIN a_item_uom uom
                                            ON uom.ItemUomId = serial.ItemUomId
                                        LEFT JOIN a_item_color color
                                            ON sku.ItemColorId = color.ItemColorId
                                        LEFT JOIN a_item_size size
                                            ON sku.ItemSizeId = size.ItemSizeId
                                        INNER JOIN a_bin bin
                                            ON bin.BinId = serial.BinId
                                        INNER JOIN a_zone zone
                                            ON zone.ZoneId = bin.ZoneId
                                        INNER JOIN a_warehouse warehouse
                                            ON warehouse.WarehouseId = zone.WarehouseId
                                        WHERE
											(serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                        ";

                        // Dapper maps columns to JsonOrderSerial properties by the SELECT aliases.
                        // The Epc sequence is expanded into both IN lists, so a code matches
                        // through either column.
                        IEnumerable<JsonDataClass.HHT.JsonOrderSerial> serialNoList = conn.Query<JsonDataClass.HHT.JsonOrderSerial>(query, new
                        {
                            Epc = request.SerialList.Select(x => x.EpcNo),
                        });

                        // With no match, Success and Serials are left as the response object had
                        // them.
                        if (serialNoList != null && serialNoList.Count() > 0)
                        {
                            resp.Serials = serialNoList.ToList();
                            resp.Success = true;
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
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
    }
}
