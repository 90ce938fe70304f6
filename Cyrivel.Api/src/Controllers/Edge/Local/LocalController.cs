/*
 * Receives synchronisation uploads and one user lookup for an edge node, all routed under
 * edge/sync/Local. Each upload endpoint takes a JsonTransmitModel, decodes its Base64 string,
 * decompresses it into a typed incoming wrapper and passes one list from that wrapper to
 * SyncDatabase.BulkMergeTableData, returning the merge's response. Failures in that path are
 * swallowed and written to the log only when the caller's company has debug mode on.
 * GetUserInfoById instead reads one user row, refuses to run on a master node and compresses its
 * reply when SyncDatabase.CompressedTransmission is set. Every action builds its LogHelper first
 * from the remote address and the injected IUserService, which is the only per-instance state the
 * endpoints share.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    [Route("edge/sync/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// Every endpoint reads the caller's username from this service for its log entry, and the
        /// catch blocks use it again to fetch the caller's company and company id.
        /// </summary>
        private readonly IUserService _userService;
        private const bool IgnoreApi = true;
        /// <summary>
        /// ASP.NET Core creates the controller per request and supplies IUserService from
        /// dependency injection, so _userService reflects the current caller.
        /// </summary>
        public LocalController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Reached as edge/sync/Local/GetUserInfoById, since [controller] in the class route
        /// becomes "Local" and the method route is appended; userId is bound from the query string,
        /// as in ?userId=5.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API for auto login")]
        [Route("GetUserInfoById")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserInfoById(int userId)
        {
            // Starts empty; every branch below sets Success and Message, and only the found-user
            // branch fills AuthHeader.
            var resp = new JsonAuthResponse();
            // Tagged "Authenticate" rather than "LocalApi" like the other actions, and this
            // method's catch never writes to it.
            var log = new LogHelper { 
                Controller = "Authenticate", 
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), 
                Username = _userService.GetUsername(), 
                Action = "GetUserInfoById" 
            };

            try
            {
                // The using declaration disposes the context when the try block ends, including
                // when an exception leaves it early.
                using var db = new CyrivelDataEntities();
                // The master check runs before the a_user query, so a master node answers with the
                // refusal message without reading any user row.
                if (!SyncDatabase.IsMaster)
                {
                    // Yields null instead of throwing when no row has this id, which sends control
                    // to the "Failed to login" branch.
                    var user = await db.a_user.FirstOrDefaultAsync(x => x.UserId == userId);
                    if (user != null)
                    {
                        // The row's Username and Password values are copied unchanged into the
                        // header returned to the caller.
                        resp.AuthHeader = new JsonAuth { Username = user.Username, Password = user.Password };
                        resp.Success = true;
                        // The message carries the calling user's id from _userService, not the
                        // userId looked up; a caller with id 3 asking for userId 5 gets "User id:
                        // 3".
                        resp.Message = string.Format("User id: {0}", _userService.GetUserId());
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Failed to login";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Function not allowed from Master!";
                }
                
            }
            catch (Exception ex)
            {
                // Any exception from creating the context, the query or the user service ends
                // here, and its text is returned to the caller rather than logged.
                resp.Success = false;
                resp.Message = ex.Message;
            }
            // The flag is checked after success and failure alike, so when it is set a client must
            // decompress every reply from this action, error replies included.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Posted to edge/sync/Local/UpsertCompany; with [ApiController] the complex
        /// JsonTransmitModel parameter is bound from the request body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertCompany")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertCompany(JsonTransmitModel data)
        {
            // Returned as-is when anything below throws, so the caller then gets whatever state a
            // fresh JsonDefaultResponse holds.
            var resp = new JsonDefaultResponse();
            // Log entries from this action are recorded under the action name "UpsertCompanies",
            // so searches must use that string rather than the route name.
            var log = new LogHelper { 
                Controller = "LocalApi", 
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), 
                Username = _userService.GetUsername(), 
                Action = "UpsertCompanies" 
            };
            try
            {
                // Every 4 Base64 characters give 3 bytes, so a 12-character unpadded string yields
                // 9 bytes; a null string or an invalid length or character throws, and the catch
                // handles it.
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                // Decompression and JSON deserialisation happen in one call; the type argument
                // fixes the wrapper shape, and only its Companies list is used afterwards.
                var incoming = CompressionHelper.DecompressJson<JsonIncomingCompany>(masterData);
                // The merge's own response replaces the default, so success or failure seen by the
                // caller comes from BulkMergeTableData whenever it returns normally.
                resp = SyncDatabase.BulkMergeTableData(incoming.Companies);

            }
            catch (Exception ex)
            {
                // Without debug mode the exception leaves no trace, and the caller cannot tell a
                // thrown error from an untouched default response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            // Upload replies ignore CompressedTransmission and are never compressed, unlike the
            // reply from GetUserInfoById.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same decode, decompress and merge sequence as UpsertCompany, merging the SystemLayouts
        /// list of a JsonIncomingSystemLayout.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertSystemLayout")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertSystemLayout(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertSystemLayout"
            };
            try
            {
                // Decoding and decompression sit in separate statements here, but a failure in
                // either still lands in the same catch and leaves resp at its default.
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingSystemLayout>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.SystemLayouts);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the SystemParams list of a JsonIncomingSystemParameter.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertSystemParameter")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertSystemParameter(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertSystemParameter"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingSystemParameter>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.SystemParams);
            }
            catch (Exception ex)
            {
                // The company lookup runs only after an exception, so a successful request never
                // reads the company's debug setting.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the Calendars list of a JsonIncomingCalendar.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertCalendar")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertCalendar(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCalendar"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingCalendar>(masterData);
                // Only the Calendars list reaches the merge; any other member the wrapper may
                // carry is ignored by this action.
                resp = SyncDatabase.BulkMergeTableData(incoming.Calendars);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the EntityGroup property of a JsonIncomingEntityGroup; this
        /// wrapper's property name is singular, unlike most others here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertEntityGroup")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertEntityGroup(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertEntityGroup"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingEntityGroup>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.EntityGroup);
            }
            catch (Exception ex)
            {
                // The log call is awaited, so the response is sent only after the log write
                // finishes when debug mode is on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow for JsonIncomingEntityGroupExt; the controller imposes no order between
        /// this call and UpsertEntityGroup, and each request is merged independently.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertEntityGroupExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertEntityGroupExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertEntityGroupExt"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingEntityGroupExt>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.EntityGroupExt);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the Entity property of a JsonIncomingEntity.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertEntity")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertEntity(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertEntity"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingEntity>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.Entity);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow for JsonIncomingEntityExt; as with the other Ext actions, the
        /// controller itself enforces no ordering against its base action, UpsertEntity.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertEntityExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertEntityExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertEntityExt"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingEntityExt>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.EntityExt);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the Countries list of a JsonIncomingCountry.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertCountry")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertCountry(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCountry"
            };
            try
            {
                // A null request body fails on the property access and a missing string fails in
                // FromBase64String; both end in the catch with the default response.
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingCountry>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.Countries);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the Regions list of a JsonIncomingRegion.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRegion")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRegion(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRegion"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingRegion>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.Regions);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the RegionExts list of a JsonIncomingRegionExt; it is
        /// independent of UpsertRegion at this layer.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertRegionExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertRegionExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertRegionExt"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingRegionExt>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.RegionExts);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the Brands list of a JsonIncomingItemBrand.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemBrand")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemBrand(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemBrand"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingItemBrand>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.Brands);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the BrandExts list of a JsonIncomingItemBrandExt.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemBrandExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemBrandExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemBrandExt"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingItemBrandExt>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.BrandExts);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the Colors list of a JsonIncomingItemColor.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemColor")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemColor(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemColor"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingItemColor>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.Colors);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the CustomFields list of a JsonIncomingCustomField.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertCustomField")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertCustomField(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCustomField"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingCustomField>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.CustomFields);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow, merging the CustomFieldDetails list of a
        /// JsonIncomingCustomFieldDetail; each call stands alone, with no link here to
        /// UpsertCustomField.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertCustomFieldDetail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertCustomFieldDetail(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCustomFieldDetail"
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingCustomFieldDetail>(masterData);
                resp = SyncDatabase.BulkMergeTableData(incoming.CustomFieldDetails);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only the exception message is logged, tagged "Data" and the company id; the
                    // stack trace and payload are not recorded.
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same upload flow as UpsertCompany, merging the CompanyExts list of a
        /// JsonIncomingCompanyExt; unlike UpsertCompany, it logs under an action name that matches
        /// its route.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertCompanyExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertCompanyExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper { 
                Controller = "LocalApi", 
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), 
                Username = _userService.GetUsername(), 
                Action = "UpsertCompanyExt" 
            };
            try
            {
                byte[] masterData = Convert.FromBase64String(data.CompressedBase64Str);
                var incoming = CompressionHelper.DecompressJson<JsonIncomingCompanyExt>(masterData);
                // As in every upload action, BulkMergeTableData runs synchronously inside this
                // async method; the only awaited call is the debug-mode log write.
                resp = SyncDatabase.BulkMergeTableData(incoming.CompanyExts);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);
        }
    }
}
