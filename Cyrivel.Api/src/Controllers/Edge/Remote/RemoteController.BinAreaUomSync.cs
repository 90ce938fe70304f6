/*
 * Serves a set of read-only GET endpoints that let edge clients pull reference data for
 * synchronization: SKU-to-warehouse maps, bins and bin types, growers, areas, item master bins and
 * history, item units of measure, unit costs and unit prices. Every action takes the same path. It
 * builds a per-request log context, then passes lastSyncDate and fullSync unchanged to the
 * matching SyncDatabase method. It wraps the rows in a type-specific Json envelope carrying
 * Success and Message. Failures from the data call and empty results are reported inside that
 * envelope rather than as HTTP errors. The shared SyncDatabase.CompressedTransmission flag decides
 * for each response whether the envelope is passed through CompressionHelper.CompressJson before
 * being returned as a JsonResult.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Returns SKU-to-warehouse mapping rows for an edge client's sync pass. lastSyncDate and
        /// fullSync are bound from the request and forwarded without validation, so SyncDatabase
        /// alone decides how they filter rows. IgnoreApi is a member of this partial class; when it
        /// is true, this route and its siblings are left out of the API explorer and the generated
        /// Swagger document. Callers must read Success in the body, because empty and failed pulls
        /// still return a normal JsonResult.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSkuWarehouseMap"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetSkuWarehouseMap(DateTime lastSyncDate, bool fullSync)
        {
            // The envelope starts with default values and is completed by exactly one of the three
            // branches below (rows found, none found, or exception).
            JsonSyncSkuWarehouseMap resp = new JsonSyncSkuWarehouseMap();
            // The log context is built before the try block so the catch can use it. Nothing is
            // written to it unless an exception occurs and the company has debug mode on. The
            // client IP and username are read from the current request at this point.
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSkuWarehouseMap"
            };
            try
            {
                // This is the only awaited work. An exception thrown here, or while the result is
                // enumerated by ToList below, skips the remaining branch logic and lands in the
                // catch.
                var list = await SyncDatabase.GetSkuWarehouseMaps(lastSyncDate, fullSync);
                // Null and empty results are treated alike: both produce Success false with a
                // not-found message, never an empty list with Success true. ToList always builds a
                // new List, so the envelope holds its own list of the returned rows.
                if (list != null && list.ToList().Count != 0)
                {
                    resp.SkuWarehouseMaps = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No sku warehouse map found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // The raw exception message goes back to the client in the envelope whether or not
                // debug logging is enabled.
                resp.Message = e.Message;
                // Logging is gated per company. The user's company is looked up here, and only
                // when its EnableDebugMode is set is the error written under the company id with
                // the label Data. For example, a message of timeout is recorded as Error:
                // [timeout].
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            // Compression is checked after the try/catch, so success, not-found and error
            // envelopes are all compressed alike when the flag is on. A client of these routes has
            // to handle whichever form that flag produces.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            // Uncompressed path: the envelope object itself is handed to the JSON formatter.
            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls bin type rows. The envelope, error and compression handling match the SKU map
        /// endpoint; only the response type, the SyncDatabase call and the not-found text differ.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinType"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetBinType(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncBinType resp = new JsonSyncBinType();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinType"
            };
            try
            {
                // GetBinTypes receives the caller's sync window exactly as given.
                var list = await SyncDatabase.GetBinTypes(lastSyncDate, fullSync);
                // A result with 0 rows ends with Success false and Message "No bin type found". A
                // result with 3 rows ends with Success true, BinTypes holding those 3 rows, and
                // Message left at its default.
                if (list != null && list.ToList().Count != 0)
                {
                    resp.BinTypes = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No bin type found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                // If looking up the company here throws, that exception is not caught by this
                // method and escapes the action.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            // Read from SyncDatabase on each request, so a change to the flag affects the next
            // response from every endpoint here.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls bin rows into JsonSyncBin.Bins. The Action string GetBin is what the debug log
        /// records; it is a separate literal from the route, so the two only match while both are
        /// kept in step.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBin"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetBin(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncBin resp = new JsonSyncBin();
            // Each request builds a fresh LogHelper. Across requests, this code shares nothing but
            // _userService and the SyncDatabase members.
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBin"
            };
            try
            {
                var list = await SyncDatabase.GetBins(lastSyncDate, fullSync);
                // Success is set only after Bins is assigned, so a true flag always comes with a
                // non-empty list.
                if (list != null && list.ToList().Count != 0)
                {
                    resp.Bins = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No bin found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            // The compressed and plain forms are mutually exclusive: the early return here means
            // the plain serialization below runs only when the flag is off.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls bin extension rows into BinExts. JsonSyncBinExt is its own envelope type, so a
        /// client fetches bins and their extensions in separate requests, each with its own sync
        /// window.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinExt"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetBinExt(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncBinExt resp = new JsonSyncBinExt();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetBinExt"
            };
            try
            {
                // GetBinExts is awaited directly. Its result, if any, is materialized in the
                // branch below while still inside the try.
                var list = await SyncDatabase.GetBinExts(lastSyncDate, fullSync);
                if (list != null && list.ToList().Count != 0)
                {
                    resp.BinExts = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The not-found text is the only place this endpoint's empty case is
                    // identified, since Success alone reads the same for every endpoint.
                    resp.Message = "No bin extension found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls grower rows into the Growers list of JsonSyncGrower.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetGrower"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetGrower(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncGrower resp = new JsonSyncGrower();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetGrower"
            };
            try
            {
                // Any fault in GetGrowers becomes Success false with the exception's message; the
                // list stays unset in that case.
                var list = await SyncDatabase.GetGrowers(lastSyncDate, fullSync);
                if (list != null && list.ToList().Count != 0)
                {
                    resp.Growers = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No grower found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                // Debug mode is read from the user's company, not from any request parameter, so a
                // client cannot switch logging on itself.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls area group rows into AreaGroups.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAreaGroup"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetAreaGroup(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncAreaGroup resp = new JsonSyncAreaGroup();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAreaGroup"
            };
            try
            {
                var list = await SyncDatabase.GetAreaGroups(lastSyncDate, fullSync);
                // Both the null check and the zero-count check must pass before AreaGroups is
                // assigned. A result of 5 rows yields AreaGroups with 5 entries; a null result
                // yields "No area group found".
                if (list != null && list.ToList().Count != 0)
                {
                    resp.AreaGroups = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No area group found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls area rows into Areas, through the same flow as the area group endpoint.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetArea"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetArea(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncArea resp = new JsonSyncArea();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetArea"
            };
            try
            {
                // lastSyncDate arrives as a DateTime. If the query value is missing, model binding
                // leaves it at DateTime's default, and GetAreas receives that default unchanged.
                var list = await SyncDatabase.GetAreas(lastSyncDate, fullSync);
                if (list != null && list.ToList().Count != 0)
                {
                    resp.Areas = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No area found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            // The decision to compress is independent of the payload size; a one-row result is
            // compressed just like a large one when the flag is set.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls item master bin rows into ItemMasterBins. Its not-found text reads "No master bin
        /// found", without the word item.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemMasterBin"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemMasterBin(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncItemMasterBin resp = new JsonSyncItemMasterBin();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemMasterBin"
            };
            try
            {
                // GetItemMasterBins is called with the same two arguments every endpoint here
                // forwards.
                var list = await SyncDatabase.GetItemMasterBins(lastSyncDate, fullSync);
                if (list != null && list.ToList().Count != 0)
                {
                    resp.ItemMasterBins = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No master bin found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                // This debug check runs only on the exception path; successful and not-found
                // responses write no log entry.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls item master history rows into ItemMasterHistories. The SyncDatabase method uses
        /// the plural GetItemMasterHistories, while the route uses the singular.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemMasterHistory"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemMasterHistory(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncItemMasterHistory resp = new JsonSyncItemMasterHistory();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemMasterHistory"
            };
            try
            {
                // Whether fullSync ignores lastSyncDate is decided inside GetItemMasterHistories;
                // this action forwards both values regardless.
                var list = await SyncDatabase.GetItemMasterHistories(lastSyncDate, fullSync);
                if (list != null && list.ToList().Count != 0)
                {
                    resp.ItemMasterHistories = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No item master history found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls item unit-of-measure rows. The envelope property is named Uoms rather than
        /// ItemUoms, so clients deserializing JsonSyncItemUom read that name.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemUom"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemUom(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncItemUom resp = new JsonSyncItemUom();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemUom"
            };
            try
            {
                var list = await SyncDatabase.GetItemUoms(lastSyncDate, fullSync);
                // As elsewhere, an empty result is reported as a failure ("No item uom found")
                // rather than as a successful sync with nothing new.
                if (list != null && list.ToList().Count != 0)
                {
                    resp.Uoms = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No item uom found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls item unit-of-measure extension rows into UomExts on JsonSyncItemUomExt.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemUomExt"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemUomExt(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncItemUomExt resp = new JsonSyncItemUomExt();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemUomExt"
            };
            try
            {
                var list = await SyncDatabase.GetItemUomExts(lastSyncDate, fullSync);
                // Like the other endpoints, the returned rows are materialized into a List before
                // being placed in UomExts.
                if (list != null && list.ToList().Count != 0)
                {
                    resp.UomExts = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No item uom extension found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls unit cost rows into UnitCosts. The SyncDatabase method here is the singular
        /// GetUnitCost, unlike the plural names used by most of the other endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUnitCost"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetUnitCost(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncUnitCost resp = new JsonSyncUnitCost();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetUnitCost"
            };
            try
            {
                // The await sits inside the try, so a failed unit cost query yields Success false
                // with its message instead of an unhandled exception.
                var list = await SyncDatabase.GetUnitCost(lastSyncDate, fullSync);
                if (list != null && list.ToList().Count != 0)
                {
                    resp.UnitCosts = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No unit cost found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// Pulls unit price rows into UnitPrices. Its flow matches the unit cost endpoint: same
        /// arguments, same empty and error handling, and same compression switch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUnitPrice"), ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetUnitPrice(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncUnitPrice resp = new JsonSyncUnitPrice();
            LogHelper Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetUnitPrice"
            };
            try
            {
                // GetUnitPrice is the singular-named counterpart of GetUnitCost and receives the
                // same sync window.
                var list = await SyncDatabase.GetUnitPrice(lastSyncDate, fullSync);
                if (list != null && list.ToList().Count != 0)
                {
                    resp.UnitPrices = list.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No unit price found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data",
                        "Error: [" + e.Message + "]");
                }
            }
            // The last endpoint ends like the rest. With compression on, the compressed form of
            // the envelope is what gets wrapped; otherwise the envelope is serialized as is.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }
    }
}
