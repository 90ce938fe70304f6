/*
 * Serves lookups of serials, bins, warehouses, item masters, units of measure and print templates
 * under api/v1/Data. It also has one action that seeds module and action rows. Nearly every action
 * follows the same path: it builds a LogHelper from controller, client IP and user name, checks
 * AclHelper.hasApiAccess for the caller's company and IP, opens its own CyrivelDataEntities
 * context, queries, and maps entities onto Json* objects inside a response. Outcomes travel in the
 * body as Success and Message, not as HTTP status codes, so callers must test Success.
 * Warehouse-scoped actions first resolve the query's warehouse through StandardHelper and stop
 * with a "not found" message when it is missing. GetSerialMovement differs: it relies on
 * ApiKeyAuthorize alone, skips the ACL check, and wraps its work in a try/catch that logs both
 * request and response.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// The [controller] token makes the base route api/v1/Data. IgnoreApi = true keeps every action
    /// here out of the ASP.NET Core API explorer, so Swagger-generated documentation does not list
    /// these endpoints despite their SwaggerOperation summaries. [ApiController] makes complex
    /// parameters such as JsonOrderQuery bind from the request body, which is why those lookups are
    /// sent as PUT with a JSON body.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// Per-request user context: actions read the caller's user name, company id, user id and
        /// company settings (EnableUOMConversion, EnableDebugMode) from here rather than from the
        /// request.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// The controller keeps no state besides this service; each action opens and disposes its
        /// own data context, so no entity or query result is shared between calls.
        /// </summary>
        public DataController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Registers one a_module row and one matching a_action row for each ControllerType value
        /// that has no module yet. It is gated by the DataApi action type rather than Read, unlike
        /// every lookup below. Running it a second time after a complete first run adds nothing,
        /// because every enum value then already has a module.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GenerateModules")]
        [HttpPost]
        public async Task<JsonResult> GenerateModules()
        {
            var resp = new JsonBatchResponse();
            // The logger holds controller, client IP and user name so that any Log call made
            // through it carries them; the same setup opens every action in the controller.
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GenerateModules"
            };

            // Requires DataApi permission on the Data controller for the caller's company and
            // client IP; on refusal the method returns at once, before any data context is opened
            // or row written.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.DataApi.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }

            using (var db = new CyrivelDataEntities())
            {
                // Loads every module row once, with no company filter, so a module for a
                // controller that any company created counts as present. Rows added inside the
                // loop are not appended to this list.
                var moduleListing = await db.a_module.ToListAsync();
                
                foreach (ControllerType type in Enum.GetValues(typeof(ControllerType)))
                {
                    // The match compares the Controller column with the exact enum name in memory,
                    // ordinal and case-sensitive: the value Data only matches a row whose
                    // Controller is "Data".
                    if (moduleListing.FirstOrDefault(x => x.Controller == type.ToString()) == null)
                    {
                        // The new module belongs to the caller's company and is active and flagged
                        // IsHHT. Its display Name comes from GetStringSlow, while Controller keeps
                        // the raw enum name that the match above compares against.
                        var module = new a_module
                        {
                            CompanyId = _userService.GetUserCompanyId(),
                            Name = type.GetStringSlow(),
                            Controller = type.ToString(),
                            IsHHT = true,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now
                        };

                        db.a_module.Add(module);
                        // Saving before the action is built puts any store-generated key into
                        // module.ModuleId. The action below copies that scalar key, not the
                        // navigation, so it needs the module saved first.
                        await db.SaveChangesAsync();

                        // Each module gets exactly one public, active action named after the same
                        // enum value, linked only through the ModuleId copied from the saved
                        // module.
                        var Action = new a_action
                        {
                            CompanyId = _userService.GetUserCompanyId(),
                            Name = type.ToString(),
                            ModuleId = module.ModuleId,
                            IsPublic = true,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate= DateTime.Now
                        };

                        db.a_action.Add(Action);
                        // Each module and its action are saved in separate calls. If this second
                        // save fails, the module stays saved without its action, and a later run
                        // skips that controller because the module then exists.
                        await db.SaveChangesAsync();
                    }
                }

                // Success is reported even when every controller already had a module and nothing
                // was written.
                resp.Success = true;
                resp.Message = "Successfully updated";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns serials in every warehouse that are received and active and carry none of the
        /// disposed, issued, missing, disposal-transit, write-off or write-off-transit flags, each
        /// with the code of the warehouse holding its bin. Loan-transit, transfer-transit, reserved
        /// and picked serials are not excluded, and no company filter is applied.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllSerials()
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerials"
            };

            // Read permission on the Data controller guards this and every later action except
            // GetSerialMovement. A refusal answers Success false with "Not authenticated!" and
            // touches no data.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The whole filter is translated to SQL and runs in the database, so only
                    // qualifying rows are loaded into memory.
                    var serialListing = await db.a_item_serial.Where(x => x.IsReceived && 
                                                                                x.IsActive && 
                                                                                !x.IsDisposed && 
                                                                                !x.IsIssued &&
                                                                                !x.IsMissing && 
                                                                                !x.IsDisposalTransit && 
                                                                                !x.IsWriteOff && 
                                                                                !x.IsWriteOffTransit).ToListAsync();

                    // An empty match still produces Success true with an empty SerialNos list.
                    if (serialListing != null)
                    {
                        var serials = new List<JsonItemSerial>();

                        foreach (var sl in serialListing)
                        {
                            // WarehouseCode is reached through bin, zone and warehouse, and code
                            // and description through the item master. These navigation reads
                            // happen while the context is still in scope. ItemUomCode is null when
                            // the serial has no UOM id, and a_item_uom is only read when the id is
                            // present.
                            var serialModel = new JsonItemSerial
                            {
                                SerialNo = sl.Serial,
                                Qty = sl.Qty,
                                ItemMasterCode = sl.a_item_master.Code,
                                Description = sl.a_item_master.Description,
                                ItemUomCode = sl.ItemUomId.HasValue ? sl.a_item_uom.Code : null,
                                WarehouseCode = sl.a_bin.a_zone.a_warehouse.Code
                            };

                            serials.Add(serialModel);
                        }

                        resp.SerialNos = serials;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found";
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
        /// Uses the same status filter as GetAllSerials, limited to one warehouse, with
        /// IsLoanTransit matched exactly against the query. A caller therefore asks either for
        /// loan-transit serials or for the rest, never both in one call.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerialsByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse is resolved by StandardHelper from the query's Warehouse
                    // object. A miss returns early and quotes that object's Code in the message.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if(wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // A serial's warehouse is taken from the bin it currently sits in, through
                    // bin, zone and WarehouseId, not from any warehouse column on the serial
                    // itself.
                    var serialListing = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && 
                                                                                x.IsReceived && 
                                                                                x.IsActive && 
                                                                                !x.IsDisposed && 
                                                                                !x.IsIssued && 
                                                                                !x.IsMissing && 
                                                                                !x.IsDisposalTransit && 
                                                                                !x.IsWriteOff && 
                                                                                !x.IsWriteOffTransit &&
                                                                                x.IsLoanTransit == query.IsLoanTransit).ToListAsync();

                    if (serialListing != null)
                    {
                        var serials = new List<JsonItemSerial>();

                        foreach (var sl in serialListing)
                        {
                            // No WarehouseCode is returned here, since every row already belongs
                            // to the requested warehouse.
                            var serialModel = new JsonItemSerial
                            {
                                SerialNo = sl.Serial,
                                Qty = sl.Qty,
                                ItemMasterCode = sl.a_item_master.Code,
                                Description = sl.a_item_master.Description,
                                ItemUomCode = sl.ItemUomId.HasValue ? sl.a_item_uom.Code : null
                            };

                            serials.Add(serialModel);
                        }

                        resp.SerialNos = serials;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found for selected location";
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
        /// Looks up one serial in any warehouse by exact serial number taken from the query string.
        /// It is accepted only when received and active, and in no disposed, missing,
        /// disposal-transit, write-off, write-off-transit, loan-transit or issued state.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerial")]
        [HttpGet]
        public async Task<JsonResult> GetSerial(string serialNo)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // FirstOrDefaultAsync takes the first matching row, so if several rows share a
                    // serial number only one is reported.
                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && 
                                                x.IsActive && 
                                                !x.IsDisposed && 
                                                !x.IsMissing && 
                                                !x.IsDisposalTransit &&
                                                !x.IsWriteOff &&
                                                !x.IsWriteOffTransit && 
                                                !x.IsLoanTransit && 
                                                !x.IsIssued &&
                                                x.IsReceived);

                    if (serial != null)
                    {
                        // A reserved or transfer-transit serial passes the filter above, but it is
                        // answered with Success true and SerialNo left unset. Callers must check
                        // SerialNo as well as Success to tell it apart from a usable serial.
                        if(serial.IsTransferTransit || serial.IsReserved)
                        {
                            resp.Success = true;
                            return new JsonResult(resp);
                        }
                        // DisplayQty divides Qty by the UOM multiplier only when the caller's
                        // company enables UOM conversion and the serial has a UOM. For example,
                        // Qty 24 with a multiplier of 12 gives 2; with conversion off, DisplayQty
                        // equals Qty.
                        var itemSerial = new JsonItemSerial
                        {
                            BinId = serial.BinId,
                            ItemSerialId = serial.ItemSerialId,
                            ItemMasterId = serial.ItemMasterId,
                            ItemUomId = serial.ItemUomId,
                            SerialNo = serial.Serial,
                            EpcNo = serial.EncodedEPC,
                            Qty = serial.Qty,
                            DisplayQty = _userService.GetUserCompany().EnableUOMConversion && serial.a_item_uom != null ? (serial.Qty / serial.a_item_uom.Multiplier) : serial.Qty,
                            ItemMasterCode = serial.a_item_master.Code,
                            Description = serial.a_item_master.Description,
                            ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                            Batch = serial.Batch
                        };

                        resp.SerialNo = itemSerial;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serialNo + " not found";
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
        /// Requires only that the serial exists and is active. Unlike GetSerial, it also reports
        /// serials that are issued, disposed, missing, reserved or in any transit. It returns
        /// neither DisplayQty nor Batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CheckSerial")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial(string serialNo)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CheckSerial"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive);

                    if (serial != null)
                    {
                        var itemSerial = new JsonItemSerial
                        {
                            BinId = serial.BinId,
                            EpcNo = serial.EncodedEPC,
                            ItemSerialId = serial.ItemSerialId,
                            ItemMasterId = serial.ItemMasterId,
                            ItemUomId = serial.ItemUomId,
                            SerialNo = serial.Serial,
                            Qty = serial.Qty,
                            ItemMasterCode = serial.a_item_master.Code,
                            Description = serial.a_item_master.Description,
                            ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null
                        };

                        resp.SerialNo = itemSerial;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serialNo + " not found";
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
        /// Finds one serial in the query's warehouse whose received, issued, pallet and picked
        /// flags all equal the values the caller sends. It must also be active and not disposed,
        /// missing, in disposal transit, reserved or written off. For example, IsReceived true with
        /// the other three false matches only a received, unpicked, unissued serial that is not a
        /// pallet.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The context opened here is also the one that later reads the serial's bin, item
                // master and UOM navigation properties.
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    // Every UOM row is read here, before the warehouse check. The list is filtered
                    // in memory later, and only when UOM conversion applies.
                    var uomListing = await db.a_item_uom.ToListAsync();

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        // With the caller's company in debug mode, the failure message is written
                        // to the log under the "Data" category; otherwise nothing is logged.
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        }
                        return new JsonResult(resp);
                    }

                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId &&
                                                x.Serial == query.SerialNo && 
                                                x.IsReceived == query.IsReceived &&
                                                x.IsActive && 
                                                !x.IsDisposed && 
                                                x.IsIssued == query.IsIssued && 
                                                !x.IsMissing && 
                                                !x.IsDisposalTransit &&
                                                !x.IsReserved &&
                                                !x.IsWriteOff &&
                                                !x.IsWriteOffTransit &&
                                                x.IsPallet == query.IsPallet &&
                                                x.IsPicked == query.IsPicked);

                    // A miss is reported the same way whether the serial does not exist or exists
                    // with flags that differ from the query.
                    if (serial != null)
                    {
                        // In merge/split mode, a serial that has a parent serial is refused
                        // because it sits inside a pallet. Outside that mode, child serials are
                        // returned normally.
                        if(query.IsMergeSplit)
                        {
                            if(serial.ParentSerialId != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + query.SerialNo + " is in pallet";
                                return new JsonResult(resp);
                            }
                        }

                        List<JsonUomModel> uomList = null;

                        // The UOM list depends on the warehouse's own company, reached through
                        // entity and entity group. This differs from the caller's company that
                        // drives DisplayQty elsewhere. When conversion is off, ItemUomList stays
                        // null.
                        if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion)
                        {
                            // Keeps the active UOMs whose item master code equals the serial's. An
                            // item with two active UOMs yields two entries, each carrying its Code
                            // and Multiplier.
                            uomList = uomListing.Where(x => x.a_item_master.Code == serial.a_item_master.Code && x.IsActive).ToList()
                            .Select(y => new JsonUomModel
                            {
                                Code = y.Code,
                                Multiplier = y.Multiplier
                            }).ToList();
                        }
                        

                        var itemSerial = new JsonItemSerial
                        {
                            BinId = serial.BinId,
                            ItemSerialId = serial.ItemSerialId,
                            ItemMasterId = serial.ItemMasterId,
                            ItemUomId = serial.ItemUomId,
                            SerialNo = serial.Serial,
                            Qty = serial.Qty,
                            Batch = serial.Batch,
                            ItemMasterCode = serial.a_item_master.Code,
                            Description = serial.a_item_master.Description,
                            ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                            ItemUomList = uomList
                        };

                        resp.SerialNo = itemSerial;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + query.SerialNo + " not found";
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
        /// Checks a batch of scanned tags or serial numbers for one operation and splits them into
        /// found and invalid lists. Each entry of EpcList is matched, in memory, against Serial or
        /// EncodedEPC, using the received, picked, issued, loan-transit and transfer-transit flags
        /// the caller sends, inside the warehouse chosen below. The mode flags add further checks.
        /// The first serial that fails one of them aborts the whole request and discards everything
        /// collected so far.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList(JsonItemSerialQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // A null body is answered with "Query is empty" before any table is read.
                    if (query != null)
                    {
                        // The full a_item_serial table is read once, so the per-tag lookups below
                        // run against memory rather than issuing one query per tag.
                        var serialListing = await db.a_item_serial.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        var warehouseId = 0;

                        // For loan transit, tags are looked up in the destination warehouse;
                        // otherwise in the source warehouse. Only the chosen warehouse has to
                        // resolve, and its id becomes warehouseId.
                        if(query.IsLoanTransit)
                        {
                            var wareHouseDest = StandardHelper.GetWarehouse(query.DestinationLocation);
                            if (wareHouseDest == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.DestinationLocation.Code + " not found";
                                return new JsonResult(resp);
                            }
                            warehouseId = wareHouseDest.WarehouseId;
                        }
                        else
                        {
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                                return new JsonResult(resp);
                            }
                            warehouseId = wareHouse.WarehouseId;
                        }

                        if (query.EpcList != null)
                        {
                            var result = new List<JsonItemSerial>();
                            var invalidResult = new List<JsonItemSerial>();

                            // Entries are handled one by one, so a tag listed twice appears twice
                            // in the output. Both result lists keep the order of EpcList.
                            foreach (var epc in query.EpcList)
                            {
                                // An entry matches a row by either its serial number or its
                                // encoded EPC, so a scanned EPC and a typed serial number resolve
                                // to the same row. The row must also be active and not disposed,
                                // missing, written off, in disposal or write-off transit, or
                                // reserved.
                                var serial = serialListing.FirstOrDefault(x => x.IsActive && x.a_bin.a_zone.WarehouseId == warehouseId &&
                                                        (x.Serial == epc || 
                                                        x.EncodedEPC == epc) && 
                                                        x.IsReceived == query.IsReceived && 
                                                        x.IsPicked == query.IsPicked && 
                                                        x.IsIssued == query.IsIssued && 
                                                        x.IsLoanTransit == query.IsLoanTransit && 
                                                        x.IsTransferTransit == query.IsTransferTransit &&
                                                        !x.IsDisposed && 
                                                        !x.IsDisposalTransit &&
                                                        !x.IsMissing &&
                                                        !x.IsWriteOff &&
                                                        !x.IsWriteOffTransit &&
                                                        !x.IsReserved);
                                                     
                                if (serial != null)
                                {
                                    // The mode checks form an else-if chain, so only the first
                                    // flag that is set applies. Palletize, picking or mark-sold
                                    // refuse serials already inside a pallet. Depalletize requires
                                    // one. Disposal or loan transit refuse both pallets and pallet
                                    // members.
                                    if(query.IsPalletize || query.IsPicking || query.IsMarkSold)
                                    {
                                        if (serial.ParentSerialId != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " already palletized";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else if(query.IsDePalletize)
                                    {
                                        if (serial.ParentSerialId == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " not palletized";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else if (query.IsDisposal || query.IsLoanTransit)
                                    {
                                        // With EnableNoQtyDisposal set on the source warehouse's
                                        // company, disposal accepts only serials whose Qty is
                                        // exactly 0; a serial with Qty 5 ends the request.
                                        if(query.IsDisposal && wareHouse.a_entity.a_entity_group.a_company.EnableNoQtyDisposal)
                                        {
                                            if (serial.Qty != 0 && query.IsDisposal)
                                            {
                                                resp.Success = false;
                                                resp.Message = "Serial: " + serial.Serial + " quantity is more than 0";
                                                return new JsonResult(resp);
                                            }
                                        }
                                        
                                        // A pallet row itself is refused for disposal or loan
                                        // transit, and so is any member of a pallet.
                                        if(serial.IsPallet)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " is a pallet";
                                            return new JsonResult(resp);
                                        }
                                        if (serial.ParentSerialId != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.Serial + " already palletized";
                                            return new JsonResult(resp);
                                        }
                                    }

                                    // Accepted serials carry DisplayQty, computed from the
                                    // caller's company setting as in GetSerial, together with
                                    // Batch and the encoded EPC.
                                    var itemSerial = new JsonItemSerial
                                    {
                                        BinId = serial.BinId,
                                        ItemSerialId = serial.ItemSerialId,
                                        ItemMasterId = serial.ItemMasterId,
                                        ItemUomId = serial.ItemUomId,
                                        SerialNo = serial.Serial,
                                        EpcNo = serial.EncodedEPC,
                                        Qty = serial.Qty,
                                        DisplayQty = _userService.GetUserCompany().EnableUOMConversion && serial.a_item_uom != null ? (serial.Qty / serial.a_item_uom.Multiplier) : serial.Qty,
                                        ItemMasterCode = serial.a_item_master.Code,
                                        Description = serial.a_item_master.Description,
                                        ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                                        Batch = serial.Batch
                                    };

                                    result.Add(itemSerial);
                                }
                                else
                                {
                                    // An unmatched entry is echoed back with Qty 0 and "Invalid"
                                    // in place of the item and UOM codes. The client can flag it
                                    // without the batch failing.
                                    var itemSerial = new JsonItemSerial
                                    {
                                        SerialNo = epc,
                                        Qty = 0,
                                        ItemMasterCode = "Invalid",
                                        ItemUomCode = "Invalid"
                                    };

                                    invalidResult.Add(itemSerial);
                                }
                            }

                            // Success is true once the loop completes, even if every entry landed
                            // in InvalidSerialNos. For example, EpcList [A, B] with only A
                            // matching gives SerialNos [A] and InvalidSerialNos [B].
                            resp.Success = true;
                            resp.SerialNos = result;
                            resp.InvalidSerialNos = invalidResult;
                        }
                        else
                        {
                            // A missing EpcList is reported as "No items found", while an empty
                            // list reaches the success branch with two empty lists.
                            resp.Success = false;
                            resp.Message = "No items found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Query is empty";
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
        /// Checks scanned tags against one target bin. Each tag must be received, active and free
        /// stock in the query's warehouse, with an item master. When the bin already holds free
        /// stock, every tag must share that stock's item master. The availability flags are fixed
        /// in code here rather than taken from the query.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList2")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList2(JsonItemSerialQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    if (query != null)
                    {
                        // The whole serial table is loaded once and serves both the bin reference
                        // lookup and every per-tag lookup below.
                        var serialListing = await db.a_item_serial.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            return new JsonResult(resp);
                        }

                        // The bin is resolved from BinCode together with the resolved warehouse
                        // id; a miss ends the request before any tag is examined.
                        var bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);

                        if (bin == null)
                        {
                            resp.Success = false;
                            resp.Message = "Bin: " + query.BinCode + " not found";
                            return new JsonResult(resp);
                        }

                        if (query.EpcList != null)
                        {
                            var result = new List<JsonItemSerial>();
                            var invalidResult = new List<JsonItemSerial>();
                            // binSerial is the first free serial already in the bin and acts as
                            // the bin's reference item. It is computed once, before the loop, so
                            // serials accepted in this request never become the reference.
                            var binSerial = serialListing.FirstOrDefault(x => x.BinId == bin.BinId && x.IsActive && x.IsReceived &&
                                                                        !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit &&
                                                                        !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff &&
                                                                        !x.IsWriteOffTransit && !x.IsReserved);

                            foreach (var epc in query.EpcList)
                            {
                                // ItemMasterId.HasValue keeps out serials without an item master,
                                // which the item comparison and the a_item_master reads below
                                // depend on.
                                var serial = serialListing.FirstOrDefault(x => x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId &&
                                                        (x.Serial == epc ||
                                                        x.EncodedEPC == epc) &&
                                                        x.IsReceived && 
                                                        !x.IsPicked &&
                                                        !x.IsIssued &&
                                                        !x.IsLoanTransit && 
                                                        !x.IsTransferTransit &&
                                                        !x.IsDisposed &&
                                                        !x.IsDisposalTransit &&
                                                        !x.IsMissing &&
                                                        !x.IsWriteOff &&
                                                        !x.IsWriteOffTransit &&
                                                        !x.IsReserved &&
                                                        x.ItemMasterId.HasValue);

                                if (serial != null)
                                {
                                    // An empty bin accepts any qualifying tag, and tags are not
                                    // compared with one another. One request can therefore bring
                                    // several items into an empty bin; tags of items 5 and 7 both
                                    // pass.
                                    if (binSerial == null)
                                    {
                                        var itemSerial = new JsonItemSerial
                                        {
                                            BinId = serial.BinId,
                                            ItemSerialId = serial.ItemSerialId,
                                            ItemMasterId = serial.ItemMasterId,
                                            ItemUomId = serial.ItemUomId,
                                            SerialNo = serial.Serial,
                                            Qty = serial.Qty,
                                            ItemMasterCode = serial.a_item_master.Code,
                                            Description = serial.a_item_master.Description,
                                            ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                                        };

                                        result.Add(itemSerial);
                                    }
                                    else
                                    {
                                        // A bin holding item 5 refuses a tag of item 7. The whole
                                        // request fails with this message, and any serials already
                                        // collected are discarded.
                                        if(binSerial.ItemMasterId != serial.ItemMasterId)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Bin SKU doesn't match " + serial.Serial + "'s SKU";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                // In debug mode the mismatch is logged under the
                                                // "Receiving" category rather than "Data".
                                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                                            }
                                            return new JsonResult(resp);
                                        }
                                        else
                                        {
                                            var itemSerial = new JsonItemSerial
                                            {
                                                BinId = serial.BinId,
                                                ItemSerialId = serial.ItemSerialId,
                                                ItemMasterId = serial.ItemMasterId,
                                                ItemUomId = serial.ItemUomId,
                                                SerialNo = serial.Serial,
                                                Qty = serial.Qty,
                                                ItemMasterCode = serial.a_item_master.Code,
                                                Description = serial.a_item_master.Description,
                                                ItemUomCode = serial.ItemUomId.HasValue ? serial.a_item_uom.Code : null,
                                            };

                                            result.Add(itemSerial);
                                        }
                                    }
                                    
                                }
                                else
                                {
                                    var itemSerial = new JsonItemSerial
                                    {
                                        SerialNo = epc,
                                        Qty = 0,
                                        ItemMasterCode = "Invalid",
                                        ItemUomCode = "Invalid"
                                    };

                                    invalidResult.Add(itemSerial);
                                }
                            }

                            resp.Success = true;
                            resp.SerialNos = result;
                            resp.InvalidSerialNos = invalidResult;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Query is empty";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                // Refused access is logged here, in debug mode only. GetAllBinLocations is the
                // only other action that logs it.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Lists the code and description of every bin returned by
        /// StandardHelper.GetBinLocationList, with no warehouse scope.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocations")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocations()
        {
            var resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocations"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var locationListing = StandardHelper.GetBinLocationList();

                    // A null list from the helper produces "Bin locations not found", which is
                    // also logged in debug mode. An empty list produces Success true with no
                    // locations.
                    if (locationListing != null)
                    {
                        var locations = new List<JsonLocation>();

                        foreach (var loc in locationListing)
                        {
                            var locModel = new JsonLocation
                            {
                                Code = loc.Code,
                                Description = loc.Description
                            };

                            locations.Add(locModel);
                        }

                        resp.Locations = locations;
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

            return new JsonResult(resp);
        }

        /// <summary>
        /// Applies the same mapping as GetAllBinLocations, but takes its bins from StandardHelper
        /// for the resolved warehouse only.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocationsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllBinLocationsByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocationsByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // Bins are fetched by the resolved warehouse's id, so a bad warehouse code
                    // never reaches this call.
                    var locationListing = StandardHelper.GetBinLocationListByWarehouse(wareHouse.WarehouseId);

                    if (locationListing != null)
                    {
                        var locations = new List<JsonLocation>();

                        foreach (var loc in locationListing)
                        {
                            var locModel = new JsonLocation
                            {
                                Code = loc.Code,
                                Description = loc.Description
                            };

                            locations.Add(locModel);
                        }

                        resp.Locations = locations;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin locations not found";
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
        /// Resolves one bin by BinCode inside the query's warehouse through
        /// StandardHelper.GetBinLocation and returns its code and description.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocation")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocation(JsonOrderQuery query)
        {
            var resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocation"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if(wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // A null result is reported as "Bin location not found" without distinguishing
                    // an unknown code from a bin in another warehouse.
                    var location = StandardHelper.GetBinLocation(query.BinCode, wareHouse.WarehouseId);

                    if (location != null)
                    {
                        var locationModel = new JsonLocation
                        {
                            Code = location.Code,
                            Description = location.Description
                        };

                        resp.Location = locationModel;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin location not found";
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
        /// Returns one bin's code and description, found through GetBinLocationByWarehouse, the
        /// helper GetSerialByEpcList2 also uses. It opens no data context of its own.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocationByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocationByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocationByLoc"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(),
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                if(wareHouse == null)
                {
                    resp.Success = false;
                    resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                    return new JsonResult(resp);
                }

                var location = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);

                if (location != null)
                {
                    var locationModel = new JsonLocation
                    {
                        Code = location.Code,
                        Description = location.Description
                    };

                    resp.Location = locationModel;
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Bin location not found";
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
        /// Lists the active warehouses under the same entity as the query's warehouse, including
        /// that warehouse when it is active. An entity with three active warehouses yields three
        /// locations, each with code, id and entity code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllWarehouse")]
        [HttpPut]
        public async Task<JsonResult> GetAllWarehouse(JsonOrderQuery query)
        {
            var resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllWarehouse"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // Filtering is by EntityId alone, so warehouses of other entities are left
                    // out.
                    var warehouses = await db.a_warehouse.Where(x => x.IsActive && x.EntityId == wareHouse.EntityId).ToListAsync();

                    if (warehouses != null)
                    {
                        // Entity is read through each warehouse's own entity navigation, inside
                        // the open context; by the filter above it always equals the queried
                        // warehouse's entity.
                        resp.Locations = warehouses.Select(sl => new JsonLocation
                        {
                            Code = sl.Code,
                            WarehouseId = sl.WarehouseId,
                            Entity = sl.a_entity.Code
                        }).ToList();
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse list not found";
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
        /// Returns the code and description of every active item master, with no company filter.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMaster()
        {
            var resp = new JsonItemMastersResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Only IsActive is filtered; the listing carries no UOM data, for which
                    // GetAllItemMasterWithUom exists.
                    var itemMasterListing = await db.a_item_master.Where(x => x.IsActive).ToListAsync();

                    if (itemMasterListing != null)
                    {
                        var itemMasters = new List<JsonItemMaster>();

                        foreach (var im in itemMasterListing)
                        {
                            var itemMasterModal = new JsonItemMaster
                            {
                                ItemMasterCode = im.Code,
                                Description = im.Description
                            };

                            itemMasters.Add(itemMasterModal);
                        }

                        resp.Items = itemMasters;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";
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
        /// Returns every active UOM. ItemCode is filled from the UOM's own Code, not from its item
        /// master's code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemUom()
        {
            var resp = new JsonItemUomResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemUom"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(),
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var itemUomListing = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();

                    if (itemUomListing != null)
                    {
                        var itemUoms = new List<JsonUom>();

                        foreach (var im in itemUomListing)
                        {
                            var itemUomModal = new JsonUom
                            {
                                ItemCode = im.Code,
                                Description = im.Description
                            };

                            itemUoms.Add(itemUomModal);
                        }

                        resp.Uoms = itemUoms;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";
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
        /// Combines the item master list of GetAllItemMaster and the UOM list of GetAllItemUom in
        /// one response. Both queries use the same context, and Success is set true only after both
        /// lists are assigned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemInfoDetails")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemInfoDetails()
        {
            var resp = new JsonAllItemInfoResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemInfoDetails"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var itemMasterListing = await db.a_item_master.Where(x => x.IsActive).ToListAsync();

                    if (itemMasterListing != null)
                    {
                        var itemMasters = new List<JsonItemMaster>();

                        foreach (var im in itemMasterListing)
                        {
                            var itemMasterModal = new JsonItemMaster
                            {
                                ItemMasterCode = im.Code,
                                Description = im.Description
                            };

                            itemMasters.Add(itemMasterModal);
                        }

                        resp.ItemMasters = itemMasters;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";
                        return new JsonResult(resp);
                    }


                    var itemUomListing = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();

                    if (itemUomListing != null)
                    {
                        var itemUoms = new List<JsonUom>();

                        foreach (var im in itemUomListing)
                        {
                            var itemUomModal = new JsonUom
                            {
                                ItemCode = im.Code,
                                Description = im.Description
                            };

                            itemUoms.Add(itemUomModal);
                        }

                        resp.ItemUoms = itemUoms;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";
                        return new JsonResult(resp);
                    }

                    resp.Success = true;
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
        /// Walks active UOM rows rather than item masters and emits one entry per UOM, with its
        /// parent item's code and description. An item with three active UOMs appears three times,
        /// and one with none does not appear. The parent item's IsActive is not checked.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMasterWithUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMasterWithUom()
        {
            var resp = new JsonItemMastersResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var itemMasterListing = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();

                    if (itemMasterListing != null)
                    {
                        var itemMasters = new List<JsonItemMaster>();

                        foreach (var im in itemMasterListing)
                        {
                            // Each UOM's parent item is read through its a_item_master navigation
                            // inside the open context.
                            var itemMasterModal = new JsonItemMaster
                            {
                                ItemMasterCode = im.a_item_master.Code,
                                Description = im.a_item_master.Description,
                                ItemUomCode = im.Code
                            };

                            itemMasters.Add(itemMasterModal);
                        }

                        resp.Items = itemMasters;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";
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
        /// Returns the raw text of the active printing template with the given code. The PUT
        /// overload on the same route renders that template instead; the two are told apart only by
        /// HTTP verb.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(string code)
        {
            var resp = new JsonItemPrintListResp();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Code matching is exact, and only active templates count; an unknown or
                    // inactive code gives "No template found".
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == code && x.IsActive);

                    if(template != null)
                    {
                        resp.Template = template.Template;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";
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
        /// Renders the named template once per entry of PrintList and returns the rendered strings
        /// in request order. Each output JsonItemPrint holds only PrintCode.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpPut]
        public async Task<JsonResult> GetPrintingTemplate(JsonItemPrint printingList)
        {
            var resp = new JsonItemPrintListResp();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPrintingTemplate"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), 
                                        _userService.GetUserCompanyId(), 
                                        ActionType.Read.ToString(), 
                                        ControllerType.Data.ToString(), 
                                        HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == printingList.Code && x.IsActive);

                    if (template != null)
                    {
                        var printList = new List<JsonItemPrint>();
                        var serialListing = await db.a_item_serial.ToListAsync();

                        foreach (var sl in printingList.PrintList)
                        {
                            var serial = new JsonItemPrint();
                            var desc1 = "";
                            var desc2 = "";
                            var desc3 = "";

                            // Descriptions longer than 150 characters are cut to 150 before
                            // splitting. This assignment changes the Description on the incoming
                            // request entry itself.
                            if(sl.Description != null && sl.Description.Length > 150)
                            {
                                sl.Description = sl.Description.Substring(0, 150);
                            }
                            // The description is split with 50 passed as the width. The first
                            // three pieces fill desc1 to desc3, any further pieces are dropped,
                            // and missing ones stay empty strings.
                            var descList = UtilitiesHelper.SplitTheSentenceAtWord(sl.Description, 50);

                            // A null split result leaves all three description lines empty.
                            if (descList != null)
                            {
                                if(descList.Count >= 3)
                                {
                                    desc1 = descList[0];
                                    desc2 = descList[1];
                                    desc3 = descList[2];
                                }
                                else if(descList.Count == 2)
                                {
                                    desc1 = descList[0];
                                    desc2 = descList[1];
                                }
                                else if (descList.Count == 1)
                                {
                                    desc1 = descList[0];
                                }
                            }

                            // Template placeholders are positional: {0} item code, {1} to {3}
                            // description lines, {4} UOM code, {5} Qty, {6} serial number, {7}
                            // EPC. Because string.Format parses the template, literal braces must
                            // be doubled, and an index above 7 throws a FormatException, which is
                            // not caught here. For example, "SKU:{0} QTY:{5}" with code A1 and Qty
                            // 4 renders "SKU:A1 QTY:4".
                            serial.PrintCode = string.Format(template.Template,
                                sl.ItemMasterCode, desc1, desc2, desc3, sl.ItemUomCode, sl.Qty, sl.SerialNo, sl.EpcNo);
                            printList.Add(serial);
                        }

                        resp.ItemPrintList = printList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";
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
        /// Returns the transaction history of one serial. Access rests on ApiKeyAuthorize only,
        /// without the AclHelper check the other actions make. All work runs inside a try/catch, so
        /// any exception becomes a fixed message in the response while its details go to the log.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Retrieve serial's historical movement")]
        [Route("GetSerialMovement")]
        [HttpGet]
        public async Task<JsonResult> GetSerialMovement(string serial)
        {
            var resp = new JsonSerialHistoryResponse();
            var Logger = new LogHelper
            {
                Controller = ControllerType.Data.ToString(),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialMovement"
            };

            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Request and response are logged on every call, not only in debug mode.
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Incoming response for Retrieve Serial's Histories: " + serial);

                    // The serial is found by number alone, with no active or status filter, so
                    // history is also returned for disposed or inactive serials.
                    var itemSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serial);

                    if (itemSerial != null)
                    {
                        // One history line is built per transaction detail linked to the serial,
                        // in the order the navigation collection yields them; no sort is applied.
                        var serialItemTranDetList = itemSerial.a_item_tran_detail.ToList();

                        foreach (var ser in serialItemTranDetList)
                        {
                            var refNo = "";

                            // RefNo comes from the first source link that is set, checked in the
                            // order receiving, picking, delivery order. A detail with none of the
                            // three keeps an empty RefNo.
                            if (ser.ReceivingSerialId != null)
                            {
                                refNo = ser.a_receiving_serial.a_receiving_detail.a_receiving.ReceivingRefNo;
                            }
                            else if (ser.PickingSerialId != null)
                            {
                                refNo = ser.a_picking_serial.a_picking_detail.a_picking.RefNo;
                            }
                            else if (ser.DeliveryOrderSerialId != null)
                            {
                                refNo = ser.a_delivery_order_serial.a_delivery_order_detail.a_delivery_order.DeliveryRefNo;
                            }

                            // TimeStamp is written day first with a 24-hour clock. TransactedLoc
                            // is the a_warehouse2 code. Origin reads a_bin1 when OriginBinId is
                            // set and Destination reads a_bin when DestinationBinId is set; each
                            // is empty otherwise.
                            var historyModel = new SerialHistories
                            {
                                TranType = ser.a_item_tran.TranType,
                                TimeStamp = ser.a_item_tran.TransactionDate.ToString("dd/MM/yyyy HH:mm:ss"),
                                SKU = ser.a_item_serial.a_item_master.Code,
                                Description = ser.a_item_serial.a_item_master.Description,
                                Qty = ser.Qty,
                                TransactedLoc = ser.a_item_tran.a_warehouse2.Code,
                                Origin = ser.a_item_tran.OriginBinId != null ? ser.a_item_tran.a_bin1.Code : string.Empty,
                                Destination = ser.a_item_tran.DestinationBinId != null ? ser.a_item_tran.a_bin.Code : string.Empty,
                                RefNo = refNo
                            };

                            resp.Details.Add(historyModel);
                        }

                        // A serial with no transaction details counts as a failure. A serial with
                        // four details gives "Successfully retrieved 4 histories for" followed by
                        // the serial.
                        if (resp.Details.Count > 0)
                        {
                            resp.Success = true;
                            resp.Message = $"Successfully retrieved {resp.Details.Count} histories for {serial}";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No historical record found for " + serial;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serial + " not found";
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = "Unexpected error occured, please contact the administrator!";
                // The full exception text is logged under "Serial", while the caller sees only the
                // fixed message.
                Logger.Log(_userService.GetUserCompanyId(), "Serial", "Error: [" + LogHelper.GetExceptionMessage(e) + "]");
            }

            // This call sits outside the try, so the serialized response is logged for the
            // success, not-found and exception outcomes alike.
            Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Outgoing response for Retrieve Serial's Histories " + JsonConvert.SerializeObject(resp));
            return new JsonResult(resp);
        }
    }
}
