/*
 * Serves read-only lookups for bin locations, warehouses, item masters, units of measure and
 * printing templates. Every action follows the same path. It builds a LogHelper tagged with the
 * action name, caller IP and username, then asks AclHelper whether the user may View on the Data
 * controller, and reads data only if that check passes. Reads go through StandardHelper, an Entity
 * Framework context or a raw Dapper query, and the results are copied into small JSON objects
 * inside a response whose Success and Message fields report the outcome. Failures are logged only
 * when the user's company has EnableDebugMode set. The actions share nothing but the _userService
 * field, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V2.Dorvanix {
    public partial class DataController : ControllerBase {
        /// <summary>
        /// Returns every bin location from StandardHelper, with no warehouse filter, as Code and
        /// Description pairs. The body contains no await, so it runs synchronously and hands back
        /// an already completed task.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocations")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocations() {
            // Response starts empty; exactly one of the branches below fills in Success and
            // Message before it is serialized.
            var Response = new JsonItemLocationResponse { };
            // The logger is built up front so that both the not-found branch and the access-denied
            // branch can tag their entry with this action's name, the caller IP and the username.
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllBinLocations" };

            // Access needs View permission on the Data controller for this user, company and
            // client IP. A false result skips all data access and goes to the else branch.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    // Only a null list counts as failure here; an empty list still yields Success
                    // true with an empty Locations collection.
                    var binLocations = StandardHelper.GetBinLocationList();
                    if (binLocations != null) {
                        var jsonLocations = new List<JsonLocation> { };
                        // Each entity is reduced to a JsonLocation holding only Code and
                        // Description, so no bin identifier is returned by this action.
                        foreach (var binLocation in binLocations) {
                            var jsonLoc = new JsonLocation {
                                Code = binLocation.Code,
                                Description = binLocation.Description
                            };
                            
                            jsonLocations.Add(jsonLoc);
                        }

                        Response.Locations = jsonLocations;
                        Response.Success = true;
                    } else {
                        Response.Success = false;
                        Response.Message = "Bin locations not found";

                        // Not-found is written to the log only for companies in debug mode;
                        // otherwise the caller learns of it solely through the response.
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
                    }
                }
            } else {
                // hasApiAccess returns only a boolean, so every denial, whatever its cause,
                // produces this same fixed message.
                Response.Success = false;
                Response.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
            }

            // Every path ends here with a normal JSON result; success or failure is carried only
            // inside the body.
            return new JsonResult(Response);
        }
        
        /// <summary>
        /// Lists the bin locations of one warehouse, identified by query.Warehouse; no other field
        /// of the query is read by this action.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocationsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllBinLocationsByLoc(JsonOrderQuery query) {
            var Response = new JsonItemLocationResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllBinLocationsByLoc" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    // The warehouse is resolved first because the bin lookup below takes its
                    // WarehouseId, not the warehouse object the caller sent.
                    var warehouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (warehouse == null) {
                        Response.Success = false;
                        // The message echoes the requested code; a query for warehouse W01 that
                        // resolves to null gives "Warehouse: W01 not found".
                        Response.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");

                        // Returns early so that the bin lookup never runs without a resolved
                        // WarehouseId.
                        return new JsonResult(Response);
                    }

                    // As in GetAllBinLocations, only a null list is treated as failure; a
                    // warehouse with no bins returns Success true and an empty list.
                    var binLocations = StandardHelper.GetBinLocationListByWarehouse(warehouse.WarehouseId);
                    if (binLocations != null) {
                        var jsonLocations = new List<JsonLocation> { };
                        foreach (var binLocation in binLocations) {
                            var jsonLoc = new JsonLocation {
                                Code = binLocation.Code,
                                Description = binLocation.Description
                            };
                            
                            jsonLocations.Add(jsonLoc);
                        }

                        Response.Locations = jsonLocations;
                        Response.Success = true;
                    } else {
                        Response.Success = false;
                        Response.Message = "Bin locations not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
                    }
                }
            } else {
                Response.Success = false;
                Response.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
            }

            return new JsonResult(Response);
        }
        
        /// <summary>
        /// Looks up a single bin by query.BinCode within the warehouse named by query.Warehouse,
        /// using StandardHelper.GetBinLocation. The result carries Code and Description but no
        /// BinId.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocation")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocation(JsonOrderQuery query) {
            var Response = new JsonItemLocationResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetBinLocation" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    // Same two-step resolution as GetAllBinLocationsByLoc: the warehouse is
                    // resolved first, and its id then scopes the bin lookup.
                    var warehouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (warehouse == null) {
                        Response.Success = false;
                        Response.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");

                        return new JsonResult(Response);
                    }
                    
                    // Both the bin code and the resolved WarehouseId are passed, so the same code
                    // is looked up only within that warehouse.
                    var binLocation = StandardHelper.GetBinLocation(query.BinCode, warehouse.WarehouseId);
                    if (binLocation != null) {
                        var jsonLoc = new JsonLocation {
                            Code = binLocation.Code,
                            Description = binLocation.Description
                        };

                        // The single result goes into Location, not Locations, so clients of this
                        // action read a different field than the list actions.
                        Response.Location = jsonLoc;
                        Response.Success = true;
                    } else {
                        Response.Success = false;
                        Response.Message = "Bin location not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
                    }
                }
            } else {
                Response.Success = false;
                Response.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
            }

            return new JsonResult(Response);
        }
        
        /// <summary>
        /// Does the same lookup as GetBinLocation but calls
        /// StandardHelper.GetBinLocationByWarehouse and also returns the bin's BinId. No database
        /// context is opened here; every read goes through StandardHelper.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocationByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocationByLoc(JsonOrderQuery query) {
            var Response = new JsonItemLocationResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetBinLocationByLoc" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                // An unknown warehouse ends the request before the bin lookup, with the same
                // message format as the other by-location actions.
                var warehouse = StandardHelper.GetWarehouse(query.Warehouse);
                if (warehouse == null) {
                    Response.Success = false;
                    Response.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");

                    return new JsonResult(Response);
                }
                
                // The helper receives the code from the request and the id of the resolved
                // warehouse; a null result becomes "Bin location not found".
                var binLocation = StandardHelper.GetBinLocationByWarehouse(query.BinCode, warehouse.WarehouseId);
                if (binLocation != null) {
                    // BinId is copied here in addition to Code and Description; the other bin
                    // actions in this controller leave it unset.
                    var jsonLoc = new JsonLocation {
                        BinId = binLocation.BinId,
                        Code = binLocation.Code,
                        Description = binLocation.Description
                    };

                    Response.Location = jsonLoc;
                    Response.Success = true;
                } else {
                    Response.Success = false;
                    Response.Message = "Bin location not found";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
                }
            } else {
                Response.Success = false;
                Response.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
            }

            return new JsonResult(Response);
        }
        
        /// <summary>
        /// Lists other warehouses that share at least one active brand mapping with the caller's
        /// warehouse. request.IsWarehouse chooses which location types qualify. Unlike the other
        /// actions, it runs raw SQL through Dapper.
        /// </summary>
        [Middleware.Authorize]
        [Route("GetAllWarehouse")]
        [HttpPost]
        public async Task<JsonResult> GetAllWarehouse(JsonLocationRequest request) {
            var Response = new JsonItemLocationResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllWarehouse" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                // The Entity Framework context is used only for its underlying database
                // connection, which the using block disposes when the query is done. Dapper opens
                // a closed connection for the call and closes it again afterwards.
                using (var dbConnection = new Data.Model.CyrivelDataEntities().Database.Connection) {
                    var sql = String.Empty;
                    // The two queries differ only in the LocationTypeId condition. True restricts
                    // the result to a single type value, false to a set of seven type values.
                    if (request.IsWarehouse) {
                        // The join can produce one row per matching brand. GROUP BY WarehouseId
                        // folds them into one, so a warehouse mapped to brands 4 and 7, with both
                        // in @Brands, gives two joined rows but one result. The != @CurrentWh
                        // condition keeps the caller's own warehouse out of the list.
                        sql = @"
                                    SELECT 
                                        warehouse.Code,
                                        warehouse.WarehouseId,
                                        warehouse.Description
                                    FROM a_warehouse warehouse
                                    INNER JOIN a_warehouse_brand_map bmap
                                        ON bmap.WarehouseId = warehouse.WarehouseId
                                    WHERE 
                                        warehouse.WarehouseId != @CurrentWh
                                        AND LocationTypeId = '09'
                                        AND bmap.ItemBrandId IN @Brands
                                        AND bmap.IsActive
                                        GROUP BY WarehouseId
                        ";
                    } else {
                        // Same query shape as above, so the duplicate folding and the exclusion of
                        // the current warehouse work the same way for the non-warehouse case.
                        sql = @"
                                    SELECT 
                                        warehouse.Code,
                                        warehouse.WarehouseId,
                                        warehouse.Description
                                    FROM a_warehouse warehouse
                                    INNER JOIN a_warehouse_brand_map bmap
                                        ON bmap.WarehouseId = warehouse.WarehouseId
                                    WHERE 
                                        warehouse.WarehouseId != @CurrentWh
                                        AND LocationTypeId IN ('01', '02', '03', '06', '11', '12', '13')
                                        AND bmap.ItemBrandId IN @Brands
                                        AND bmap.IsActive
                                        GROUP BY WarehouseId
                        ";
                    }
                    
                    // Dapper expands the Brands collection into a parameter list for IN @Brands
                    // and maps the Code, WarehouseId and Description columns onto JsonLocation by
                    // name. request.Warehouse must not be null, because both parameters are read
                    // from it.
                    Response.Locations = dbConnection.Query<JsonLocation>(sql, new { CurrentWh = request.Warehouse.WarehouseId, Brands = request.Warehouse.BrandIds }).ToList();

                    // When no rows come back, only Message is set and nothing is logged. Success
                    // keeps the value the new response started with.
                    if (Response.Locations.Count > 0)
                        Response.Success = true;
                    else
                        Response.Message = "No outlets found for selection";
                }
            } else {
                Response.Success = false;
                Response.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + Response.Message + "]");
            }

            return new JsonResult(Response);
        }
        
        /// <summary>
        /// Returns every active item master as ItemMasterCode and Description, loaded
        /// asynchronously through Entity Framework.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMaster() {
            var resp = new JsonItemMastersResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllItemMaster" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    // ToListAsync materializes only rows with IsActive set. With no active masters
                    // the list is empty, and the action still succeeds with an empty Items
                    // collection.
                    var itemMasters = await db.a_item_master.Where(x => x.IsActive).ToListAsync();
                    if (itemMasters != null) {
                        var jsonItems = new List<JsonItemMaster> { };
                        // Only Code and Description are copied, so the client receives no master
                        // identifiers or other columns.
                        foreach (var itemMaster in itemMasters) {
                            var jsonItem = new JsonItemMaster {
                                ItemMasterCode = itemMaster.Code,
                                Description = itemMaster.Description,
                            };

                            jsonItems.Add(jsonItem);
                        }

                        resp.Items = jsonItems;
                        resp.Success = true;
                    } else {
                        resp.Success = false;
                        resp.Message = "Item master not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            } else {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Returns every active unit-of-measure row. Each row's Code is exposed through the
        /// ItemCode property of JsonUom.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemUom() {
            var resp = new JsonItemUomResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllItemUom" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    // Filtered on IsActive the same way as the item masters. An empty table yields
                    // Success true with an empty Uoms list.
                    var itemUoms = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                    if (itemUoms != null) {
                        var jsonItemUoms = new List<JsonUom> { };
                        foreach (var itemUom in itemUoms) {
                            var jsonItemUom = new JsonUom {
                                ItemCode = itemUom.Code,
                                Description = itemUom.Description
                            };

                            jsonItemUoms.Add(jsonItemUom);
                        }

                        resp.Uoms = jsonItemUoms;
                        resp.Success = true;
                    } else {
                        resp.Success = false;
                        resp.Message = "Item uom not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            } else {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Returns the active item masters and the active units of measure together in one
        /// response, built the same way as GetAllItemMaster and GetAllItemUom.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemInfoDetails")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemInfoDetails() {
            var resp = new JsonAllItemInfoResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllItemInfoDetails" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    // GET ALL ITEM MASTERS

                    var itemMasters = await db.a_item_master.Where(x => x.IsActive).ToListAsync();
                    // Success is not set after this first list. It becomes true only once both
                    // lists are filled, so a failure on the second query can never leave a
                    // response marked successful.
                    if (itemMasters != null) {
                        var jsonItems = new List<JsonItemMaster> { };
                        foreach (var itemMaster in itemMasters) {
                            var jsonItem = new JsonItemMaster {
                                ItemMasterCode = itemMaster.Code,
                                Description = itemMaster.Description,
                            };

                            jsonItems.Add(jsonItem);
                        }

                        resp.ItemMasters = jsonItems;
                    } else {
                        resp.Success = false;
                        resp.Message = "Item master not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");

                        // Returning here skips the unit-of-measure query entirely, so ItemUoms
                        // stays unset in a failed response.
                        return new JsonResult(resp);
                    }

                    // GET ALL UOMS.
                    var itemUoms = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                    if (itemUoms != null) {
                        var jsonItemUoms = new List<JsonUom> { };
                        foreach (var itemUom in itemUoms) {
                            var jsonItemUom = new JsonUom {
                                ItemCode = itemUom.Code,
                                Description = itemUom.Description
                            };

                            jsonItemUoms.Add(jsonItemUom);
                        }

                        // Filled only after ItemMasters, in a fixed order, because both lists are
                        // read from the same context in sequence.
                        resp.ItemUoms = jsonItemUoms;
                    } else {
                        resp.Success = false;
                        resp.Message = "Item uom not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");

                        return new JsonResult(resp);
                    }

                    // Reached only after both lists have been assigned.
                    resp.Success = true;
                }
            } else {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns one entry per active unit of measure, combining the uom code with its parent
        /// item master's code and description. A master with two active uoms therefore appears
        /// twice. The IsActive filter applies to the uom rows, not to their masters.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMasterWithUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMasterWithUom() {
            var resp = new JsonItemMastersResponse { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllItemMaster" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    var itemUoms = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                    if (itemUoms != null) {
                        var jsonItems = new List<JsonItemMaster> { };
                        foreach (var itemUom in itemUoms) {
                            // The master's fields come through each uom row's a_item_master
                            // navigation property and are read inside the using block, while the
                            // context is still open.
                            var jsonItem = new JsonItemMaster {
                                ItemMasterCode = itemUom.a_item_master.Code,
                                Description = itemUom.a_item_master.Description,
                                ItemUomCode = itemUom.Code
                            };

                            jsonItems.Add(jsonItem);
                        }

                        // Items here holds uom-level entries with ItemUomCode filled, whereas
                        // GetAllItemMaster returns master-level entries without it.
                        resp.Items = jsonItems;
                        resp.Success = true;
                    } else {
                        resp.Success = false;
                        resp.Message = "Item master not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            } else {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Fetches the body of an active printing template by code. The route has no placeholder,
        /// so code is bound from the query string.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(string code) {
            var resp = new JsonItemPrintListResp { };
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetPrintingTemplate" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString())) {
                using (var db = new Data.Model.CyrivelDataEntities()) {
                    // Matches on both Code and IsActive. If several active rows share a code,
                    // FirstOrDefaultAsync returns one of them with no defined ordering; if none
                    // match it returns null and the not-found branch runs.
                    var template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == code && x.IsActive);
                    if (template != null) {
                        // Only the template text is copied into the response; the entity's other
                        // columns are not returned.
                        resp.Template = template.Template;
                        resp.Success = true;
                    } else {
                        resp.Success = false;
                        resp.Message = "No template found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            } else {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            // As in the other actions, the outcome is reported in Success and Message within the
            // JSON body, not through the HTTP status.
            return new JsonResult(resp);
        }
    }
}
