/*
 * Serves read-only lookups of bins, warehouses, sub-warehouses, item masters and scanned serials
 * for the Data controller. Each action returns a JsonResult whose Success and Message fields carry
 * the outcome instead of an HTTP error code. Every action runs in the same order: build a
 * LogHelper for the request, check API view access through AclHelper, then query through
 * StandardHelper, Entity Framework or Dapper. Failures return early with Success false, and most
 * are logged only when the user's company has debug mode enabled. The actions share no state
 * beyond the injected _userService, and those that touch the database open and dispose their own
 * context or connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Data;
using Dapper;
using Cyrivel.Core;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Resolves each scanned EPC or serial in query.EpcList against the warehouse and bin named
        /// in the query, and returns one JsonSerial per entry in input order. A tag that is unknown
        /// or unavailable comes back flagged IsInvalid and does not fail the request. A known tag
        /// whose SKU differs from the stock already in the target bin aborts the whole request, and
        /// no partial list is returned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList2")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList2(JsonItemSerialQuery query)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            // The logger is built before the access check so that a denial can also be logged with
            // the client IP, the user and the action name.
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByEpcList"
            };

            // Access requires View rights on the Data controller for this user, company and client
            // IP. A denial returns Success false, not a 401 status.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                // Failure logging depends on the company's EnableDebugMode flag, so with debug
                // mode off this response leaves no log entry.
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                if (query != null)
                {
                    // Loads the whole a_item_serial table into memory once. The bin check and
                    // every per-tag lookup below then filter this list with LINQ to Objects
                    // instead of issuing further queries. Navigation properties such as a_bin,
                    // a_item_master and a_item_uom are read later inside this using block, while
                    // the context that loaded the rows is still open.
                    var binSerial = await db.a_item_serial.ToListAsync();

                    // Warehouse and bin are resolved before EpcList is inspected, so an unknown
                    // warehouse or bin fails the request even when EpcList is null or empty.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        // Errors from the warehouse, bin and SKU checks in this action are tagged
                        // with the Receiving module, while the access and empty-query errors use
                        // Data.
                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Receiving.ToString(), "Error: [" + resp.Message + "]");

                        return new JsonResult(resp);
                    }
                    // Looks the bin up by its code together with the resolved warehouse's id.
                    var bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + query.BinCode + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Receiving.ToString(), "Error: [" + resp.Message + "]");

                        return new JsonResult(resp);
                    }

                    if (query.EpcList != null)
                    {
                        var serialList = new List<JsonSerial>();

                        // validBin is any one serial that is currently available in the target
                        // bin: active, received, and in none of the picked, issued, transit,
                        // disposed, missing, write-off or reserved states. Only its ItemMasterId
                        // is used. A non-null value means the bin already holds a SKU that every
                        // scanned item must match. A null value means the bin holds no available
                        // stock, so any SKU is accepted.
                        var validBin = binSerial.FirstOrDefault(x => x.BinId == bin.BinId && x.IsActive
                                        && x.IsReceived
                                        && !x.IsPicked
                                        && !x.IsIssued
                                        && !x.IsLoanTransit
                                        && !x.IsTransferTransit
                                        && !x.IsDisposed
                                        && !x.IsDisposalTransit
                                        && !x.IsMissing
                                        && !x.IsWriteOff
                                        && !x.IsWriteOffTransit
                                        && !x.IsReserved);

                        // Each entry produces exactly one JsonSerial, except that a SKU mismatch
                        // stops the loop and discards everything collected so far.
                        foreach (var epc in query.EpcList)
                        {
                            // Applies the same availability filter to each tag, but scopes it to
                            // the whole warehouse through the serial's bin and zone, not to the
                            // target bin. A tag may match either the Serial or the EncodedEPC
                            // column. FirstOrDefault takes the first match, so a tag repeated in
                            // EpcList gives repeated entries. Serials with no ItemMasterId are
                            // excluded, so the a_item_master reads below always have a linked
                            // item.
                            var serial = binSerial.FirstOrDefault(x => x.IsActive
                                        && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                        && (x.Serial == epc || x.EncodedEPC == epc)
                                        && x.IsReceived
                                        && !x.IsPicked
                                        && !x.IsIssued
                                        && !x.IsLoanTransit
                                        && !x.IsTransferTransit
                                        && !x.IsDisposed
                                        && !x.IsDisposalTransit
                                        && !x.IsMissing
                                        && !x.IsWriteOff
                                        && !x.IsWriteOffTransit
                                        && !x.IsReserved
                                        && x.ItemMasterId != null);
                            if (serial != null)
                            {
                                // When the bin holds no available stock there is nothing to
                                // compare against, so the serial is accepted as it is.
                                if (validBin == null)
                                {
                                    // ItemUomCode is read through a_item_uom only when ItemUomId
                                    // is set, so a serial without a unit of measure returns a null
                                    // code.
                                    var item = new JsonSerial
                                    {
                                        SerialNo = serial.Serial,
                                        Qty = serial.Qty,
                                        ItemMasterCode = serial.a_item_master.Code,
                                        Description = serial.a_item_master.Description,
                                        ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null
                                    };

                                    serialList.Add(item);
                                }
                                else
                                {
                                    // One mismatch ends the request. For example, if validBin is
                                    // on SKU A and the tags are X on A and Y on B, X is accepted,
                                    // Y triggers this return, and the response carries only the
                                    // error message, without X.
                                    if (serial.ItemMasterId != validBin.ItemMasterId)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Bin SKU doesn't match " + serial.Serial + "'s SKU";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(_userService.GetUserCompanyId(), AppModules.Receiving.ToString(), "Error: [" + resp.Message + "]");

                                        return new JsonResult(resp);
                                    }

                                    var item = new JsonSerial
                                    {
                                        SerialNo = serial.Serial,
                                        Qty = serial.Qty,
                                        ItemMasterCode = serial.a_item_master.Code,
                                        Description = serial.a_item_master.Description,
                                        ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null
                                    };

                                    serialList.Add(item);
                                }
                            }
                            else
                            {
                                // A tag that matches no available serial in the warehouse is
                                // echoed back with Qty 0, the literal Invalid as both SKU and UOM,
                                // and IsInvalid true. The caller can pick these out without the
                                // request failing.
                                var item = new JsonSerial
                                {
                                    SerialNo = epc,
                                    Qty = 0,
                                    ItemMasterCode = "Invalid",
                                    ItemUomCode = "Invalid",
                                    IsInvalid = true
                                };

                                serialList.Add(item);
                            }
                        }

                        // Success is true whenever the loop finishes, even if every entry is
                        // flagged invalid. If EpcList was empty, SerialNos is an empty list.
                        resp.Success = true;
                        resp.SerialNos = serialList;
                    }
                    else
                    {
                        // A null EpcList is reported as no items found, while an empty non-null
                        // list takes the success path above.
                        resp.Success = false;
                        resp.Message = "No items found";

                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Query is empty";

                    if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");
                }
            }

            // The success path and the null-EpcList and null-query cases all end here, with the
            // result already in resp.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the code and description of every bin from StandardHelper.GetBinLocationList,
        /// without any warehouse filter. Only a null list from the helper counts as a failure, so
        /// an empty list returns Success true with no locations.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocations")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocations()
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocations"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var binList = StandardHelper.GetBinLocationList();
                if (binList != null)
                {
                    List<JsonLocation> locations = new List<JsonLocation>();
                    foreach (var item in binList)
                    {
                        JsonLocation i = new JsonLocation
                        {
                            Code = item.Code,
                            Description = item.Description
                        };

                        locations.Add(i);
                    }

                    resp.Locations = locations;
                    resp.Success = true;
                    return new JsonResult(resp);
                }

                resp.Success = false;
                resp.Message = "Bin locations not found";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Works like GetAllBinLocations but only returns bins of the warehouse resolved from
        /// query.Warehouse. An unknown warehouse fails before any bin lookup.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocationsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllBinLocationsByLoc(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllBinLocationsByLoc"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                if (wareHouse == null)
                {
                    resp.Success = false;
                    // The error message echoes query.Warehouse.Code from the request, because the
                    // lookup returned no warehouse to read a code from.
                    resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                    if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                    return new JsonResult(resp);
                }

                var binList = StandardHelper.GetBinLocationListByWarehouse(wareHouse.WarehouseId);
                if (binList != null)
                {
                    List<JsonLocation> locations = new List<JsonLocation>();
                    foreach (var item in binList)
                    {
                        JsonLocation i = new JsonLocation
                        {
                            Code = item.Code,
                            Description = item.Description
                        };

                        locations.Add(i);
                    }

                    resp.Locations = locations;
                    resp.Success = true;
                    return new JsonResult(resp);
                }

                resp.Success = false;
                resp.Message = "Bin locations not found";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resolves a single bin by code within the query's warehouse through
        /// StandardHelper.GetBinLocation, and returns its code and description without BinId.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocation")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocation(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocation"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                if (wareHouse == null)
                {
                    resp.Success = false;
                    resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                    if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                    return new JsonResult(resp);
                }

                var bin = StandardHelper.GetBinLocation(query.BinCode, wareHouse.WarehouseId);
                if (bin != null)
                {
                    JsonLocation location = new JsonLocation
                    {
                        Code = bin.Code,
                        Description = bin.Description
                    };

                    resp.Location = location;
                    resp.Success = true;
                    return new JsonResult(resp);
                }

                resp.Success = false;
                resp.Message = "Bin location not found";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Takes the same inputs as GetBinLocation but uses GetBinLocationByWarehouse, the lookup
        /// that GetSerialByEpcList2 also relies on, and also returns BinId. It calls the helpers
        /// without opening a context of its own.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocationByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocationByLoc(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinLocationByLoc"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
            if (wareHouse == null)
            {
                resp.Success = false;
                resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            var bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
            if (bin != null)
            {
                JsonLocation location = new JsonLocation
                {
                    BinId = bin.BinId,
                    Code = bin.Code,
                    Description = bin.Description
                };

                resp.Location = location;
                resp.Success = true;
            }
            else
            {
                resp.Success = false;
                resp.Message = "Bin location not found";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            // Only the success path reaches this line, because the not-found branch returns
            // directly.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Takes one warehouseId and returns, as JsonLocation entries, the warehouses owned by
        /// every entity mapped to that warehouse through active rows of a_warehouse_entity_map.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllWarehouse")]
        [HttpGet]
        public async Task<JsonResult> GetAllWarehouse(int warehouseId)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllWarehouse"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            // Only the connection is taken from the context for Dapper, and the using block
            // disposes that connection. Dapper opens a closed connection for the query and closes
            // it again when done.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // Three-way join: each row is split into a map record, its entity and one
                // warehouse of that entity. splitOn names the columns where Dapper starts the
                // a_entity and a_warehouse objects. The parameter filters only the map rows, so
                // the joined a_warehouse rows are every warehouse owned by the mapped entity, not
                // just the requested one.
                var locations = conn.Query<a_warehouse_entity_map, a_entity, a_warehouse, a_warehouse_entity_map>(
                    "select * from a_warehouse_entity_map a inner join a_entity b on b.EntityId = a.EntityId inner join a_warehouse c on c.EntityId = b.EntityId where a.WarehouseId = @Warehouse and a.IsActive",
                    (header, entity, warehouse) => {
                        header.a_entity = entity;
                        // Dapper builds fresh objects for each row, so the collection is created
                        // if absent and that row's warehouse is appended. An entity with three
                        // warehouses therefore appears under three headers, each carrying one of
                        // them.
                        entity.a_warehouse = entity.a_warehouse ?? new List<a_warehouse>();
                        entity.a_warehouse.Add(warehouse);
                        return header;
                    }, param: new { Warehouse = warehouseId }, splitOn: "EntityId, WarehouseId").ToList();

                if (locations != null && locations.Count > 0)
                {
                    // Entities are taken one per row, so the loop adds one JsonLocation per joined
                    // row. For an entity owning W1 and W2, the result holds W1 and W2 once each,
                    // with Entity set to the entity's code.
                    var entities = locations.Select(x => x.a_entity).ToList();
                    foreach (var location in entities)
                    {
                        // Description joins code and description with a hyphen, so code WH1 with
                        // description Main gives WH1-Main. IsVSFA comes from IsTrackInventory.
                        // AddRange appends to the Locations list already on the response.
                        resp.Locations.AddRange(location.a_warehouse.Select(sl => new JsonLocation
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
                    return new JsonResult(resp);
                }

                // This branch is reached when the join returns no rows, and unlike the access
                // check this failure is not logged.
                resp.Success = false;
                resp.Message = "No entity has been mapped under this warehouse";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the active sub-warehouses of the given warehouse. Each JsonLocation carries the
        /// sub-warehouse's own id in its WarehouseId field and leaves Description unset.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSubWarehouse")]
        [HttpGet]
        public async Task<JsonResult> GetAllSubWarehouse(int warehouseId)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllWarehouse"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + resp.Message + "]");

                return new JsonResult(resp);
            }

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // Runs a parameterised query through Dapper. An unknown warehouseId simply yields
                // no rows and leads to the not-found message.
                var locations = conn.Query<a_sub_warehouse>("select * from a_sub_warehouse where WarehouseId = @Warehouse and IsActive", new { Warehouse = warehouseId }).ToList();
                if (locations != null && locations.Count > 0)
                {
                    // Replaces the Locations list outright, whereas GetAllWarehouse appends to it.
                    resp.Locations = locations.Select(sl => new JsonLocation
                    {
                        Code = sl.Code,
                        WarehouseId = sl.SubWarehouseId,
                    }).ToList();

                    resp.Success = true;
                    return new JsonResult(resp);
                }

                resp.Success = false;
                resp.Message = "Sub warehouse not found";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the code and description of every active item master.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMaster()
        {
            JsonItemMastersResponse response = new JsonItemMastersResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllItemMaster"
            };

            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                response.Success = false;
                response.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + response.Message + "]");

                return new JsonResult(response);
            }

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The IsActive filter runs in the database query. When no item is active,
                // ToListAsync yields an empty list and the response is Success true with no items.
                var items = await db.a_item_master.Where(x => x.IsActive).ToListAsync();
                if (items != null)
                {
                    List<JsonItemMaster> itemMaster = new List<JsonItemMaster>();
                    foreach (var item in items)
                    {
                        JsonItemMaster i = new JsonItemMaster
                        {
                            ItemMasterCode = item.Code,
                            Description = item.Description,
                        };

                        itemMaster.Add(i);
                    }

                    response.Items = itemMaster;
                    response.Success = true;
                    return new JsonResult(response);
                }

                response.Success = false;
                response.Message = "Item master not found";

                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), AppModules.Data.ToString(), "Error: [" + response.Message + "]");
            }

            return new JsonResult(response);
        }
    }
}
