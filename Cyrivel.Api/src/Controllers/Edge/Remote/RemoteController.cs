/*
 * Serves authorized GET endpoints under edge/sync/remote, each returning one kind of reference
 * record from SyncDatabase for an edge client to sync. Every action follows the same path. It
 * builds a typed response envelope and a LogHelper tagged with the caller's IP, username and
 * action name, then awaits one SyncDatabase query with the lastSyncDate and fullSync values
 * unchanged. A non-empty result fills the envelope with Success true; a null or empty result gives
 * Success false with a not-found message; an exception gives Success false with its message and is
 * logged only when the caller's company has debug mode on. The injected user service and
 * SyncDatabase's static CompressedTransmission flag are the only state the actions share, and that
 * flag decides whether each envelope is compressed before it is wrapped in a JsonResult.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    [Route("edge/sync/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Supplies the username for each action's log context, and the company and company id read
        /// inside the catch blocks.
        /// </summary>
        private readonly IUserService _userService;
        private const bool IgnoreApi = true;

        /// <summary>
        /// The user service comes from dependency injection; apart from it the controller keeps no
        /// per-instance state, so every action builds its own envelope and logger.
        /// </summary>
        public RemoteController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Returns companies for the sync window given by lastSyncDate and fullSync, which are
        /// passed straight to SyncDatabase.GetCompanies; before returning, the audit user fields of
        /// each company are replaced so the client only sees 1 or null. Failures are reported in
        /// the JSON body with Success false, not by rethrowing, so the action itself does not end
        /// in an unhandled exception from the query.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetCompany")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetCompany(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncCompany();

            // Built before the try block so the catch block can use it; its IP and username are
            // read on every request, but nothing is written unless the debug branch below runs.
            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetCompany"
            };

            try
            {
                // The awaited sequence is enumerated three times below: by the count check, by the
                // loop and by the final ToList. The loop's edits reach the response only when each
                // enumeration yields the same objects, as it does for an already materialised
                // list.
                IEnumerable<j_company> com = await SyncDatabase.GetCompanies(lastSyncDate, fullSync);

                // Null and empty results both take the not-found branch, so a client cannot tell
                // "nothing changed since lastSyncDate" from "query returned null".
                if (com != null && com.ToList().Count > 0)
                {
                    foreach (var c in com)
                    {
                        // CreatedBy becomes 1 for every company, whatever value it had.
                        c.CreatedBy = 1;
                        // Nullable audit fields keep their null but any set value collapses to 1;
                        // for example DeactivatedBy 42 becomes 1 and null stays null, so the
                        // client can still tell whether a record was ever deactivated.
                        c.DeactivatedBy = !c.DeactivatedBy.HasValue ? null : 1;
                        // Same rule as DeactivatedBy: a present UpdatedBy becomes 1, an absent one
                        // stays null.
                        c.UpdatedBy = !c.UpdatedBy.HasValue ? null : 1;
                    }

                    // The list handed to the envelope holds the objects edited in the loop above.
                    resp.Companies = com.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Success false here does not mean an error occurred; the message text is what
                    // separates this case from the exception branch.
                    resp.Success = false;
                    resp.Message = "No company found";
                }
            }
            catch (Exception e)
            {
                // The raw exception message is placed in the envelope and sent to the caller; the
                // exception is swallowed and the normal response path below still runs.
                resp.Success = false;
                resp.Message = e.Message;

                // This lookup runs inside the catch block, so an exception thrown by
                // GetUserCompany here is not handled by it and leaves the action.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logged under the caller's company id with category "Data"; a message such as
                    // "Timeout expired" is written as "Error: [Timeout expired]".
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // Checked after both success and failure, so error envelopes are compressed too; the
            // client must expect the same format for either outcome.
            if (SyncDatabase.CompressedTransmission)
            {
                // Whatever CompressJson returns becomes the JSON body in place of the envelope.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            // Uncompressed path: the envelope itself is serialized, carrying Success, Message and
            // the data list.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns system layouts for the sync window by way of SyncDatabase.GetSysLayout. Unlike
        /// the company action, records are passed through with their audit fields untouched.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSystemLayout")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetSystemLayout(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncSystemLayout();

            // Same logger setup as the other actions; only the Action name differs, which is what
            // separates their log entries.
            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSystemLayout"
            };

            try
            {
                // Both sync parameters go through unchanged; how fullSync widens the selection is
                // decided inside SyncDatabase.
                IEnumerable<j_system_layout> syslayouts = await SyncDatabase.GetSysLayout(lastSyncDate, fullSync);

                // ToList runs once for the count and again for the envelope, so a lazily evaluated
                // sequence is enumerated twice.
                if (syslayouts != null && syslayouts.ToList().Count > 0)
                {
                    resp.SystemLayouts = syslayouts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Not-found reply: Success false with "No layout found".
                    resp.Message = "No layout found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                // Debug logging depends on the caller's company setting, not on anything in the
                // request.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // Compression is decided per response from the static flag, not per request.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns system parameters for the sync window from SyncDatabase.GetSysParams, with
        /// records passed through unmodified.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSystemParameter")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetSystemParameter(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncSystemParameter();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSystemParameter"
            };

            try
            {
                // The query result is the only data source; nothing from the request besides the
                // two sync values affects which parameters come back.
                IEnumerable<j_system_parameter> sysparams = await SyncDatabase.GetSysParams(lastSyncDate, fullSync);

                // An empty parameter set is reported as a failure, not as a successful empty list.
                if (sysparams != null && sysparams.ToList().Count > 0)
                {
                    resp.SystemParams = sysparams.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No parameter found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // A query failure leaves SystemParams unset in the envelope, and only Success and
                // Message carry the outcome.
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns calendars for the sync window from SyncDatabase.GetCalendars, following the same
        /// envelope, logging and compression steps as the other actions without any field
        /// rewriting.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetCalendar")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetCalendar(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncCalendar();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetCalendar"
            };

            try
            {
                IEnumerable<j_calendar> calendars = await SyncDatabase.GetCalendars(lastSyncDate, fullSync);

                // Null and zero-length results both lead to "No calendar found".
                if (calendars != null && calendars.ToList().Count > 0)
                {
                    resp.Calendars = calendars.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No calendar found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // Applies equally to the not-found and error replies built above.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns entity groups for the sync window and, like the company action, rewrites their
        /// audit user fields before sending them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetEntityGroup")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetEntityGroup(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncEntityGroup();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetEntityGroup"
            };

            try
            {
                IEnumerable<j_entity_group> entitygroup = await SyncDatabase.GetEntityGroups(lastSyncDate, fullSync);

                if (entitygroup != null && entitygroup.ToList().Count > 0)
                {
                    // Edits the objects in place; the envelope below gets them through a new
                    // ToList, so the edits show only if the sequence yields the same instances
                    // again.
                    foreach (var c in entitygroup)
                    {
                        // Every group reports creator 1; DeactivatedBy and UpdatedBy keep null
                        // when absent and otherwise become 1.
                        c.CreatedBy = 1;
                        c.DeactivatedBy = !c.DeactivatedBy.HasValue ? null : 1;
                        c.UpdatedBy = !c.UpdatedBy.HasValue ? null : 1;
                    }

                    resp.EntityGroup = entitygroup.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Same not-found pattern as the other actions, with its own message text.
                    resp.Message = "No entity group found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns entity group extension records from SyncDatabase.GetEntityGroupExts; unlike the
        /// entity group action itself, these records are sent without changing any fields.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetEntityGroupExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetEntityGroupExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncEntityGroupExt();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetEntityGroupExt"
            };

            try
            {
                // The variable name matches the entity group action, but it holds extension
                // records.
                IEnumerable<j_entity_group_ext> entitygroup = await SyncDatabase.GetEntityGroupExts(lastSyncDate, fullSync);

                if (entitygroup != null && entitygroup.ToList().Count > 0)
                {
                    resp.EntityGroupExt = entitygroup.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The message names extensions so the client can tell this empty reply apart
                    // from the plain entity group one.
                    resp.Message = "No entity group extension found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns entities for the sync window and applies the same audit-field rewrite as the
        /// company and entity group actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetEntity")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetEntity(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncEntity();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetEntity"
            };

            try
            {
                IEnumerable<j_entity> entity = await SyncDatabase.GetEntities(lastSyncDate, fullSync);

                if (entity != null && entity.ToList().Count > 0)
                {
                    // For each entity CreatedBy becomes 1; a set DeactivatedBy or UpdatedBy, for
                    // example 7, also becomes 1, and null stays null.
                    foreach (var c in entity)
                    {
                        c.CreatedBy = 1;
                        c.DeactivatedBy = !c.DeactivatedBy.HasValue ? null : 1;
                        c.UpdatedBy = !c.UpdatedBy.HasValue ? null : 1;
                    }

                    resp.Entity = entity.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Reached when SyncDatabase.GetEntities returns null or no records.
                    resp.Message = "No entity found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns entity extension records from SyncDatabase.GetEntityExts as fetched, with no
        /// audit-field changes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetEntityExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetEntityExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncEntityExt();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetEntityExt"
            };

            try
            {
                IEnumerable<j_entity_ext> entityext = await SyncDatabase.GetEntityExts(lastSyncDate, fullSync);

                // Success is true only when at least one extension record came back.
                if (entityext != null && entityext.ToList().Count > 0)
                {
                    resp.EntityExt = entityext.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No entity extension found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                // As in every action, the exception text is exposed to the caller and the action
                // still returns normally.
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns countries for the sync window through SyncDatabase.GetCountry and normalises
        /// their audit user fields before sending them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetCountry")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetCountry(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncCountry();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetCountry"
            };

            try
            {
                IEnumerable<j_country> country = await SyncDatabase.GetCountry(lastSyncDate, fullSync);

                if (country != null && country.ToList().Count > 0)
                {
                    // CreatedBy is forced to 1; DeactivatedBy and UpdatedBy become 1 only when
                    // they already hold a value.
                    foreach (var c in country)
                    {
                        c.CreatedBy = 1;
                        c.DeactivatedBy = !c.DeactivatedBy.HasValue ? null : 1;
                        c.UpdatedBy = !c.UpdatedBy.HasValue ? null : 1;
                    }

                    resp.Countries = country.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // Not-found reply for countries, sent with Success false.
                    resp.Message = "No country found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns regions for the sync window and applies the same audit-field rewrite as the
        /// country action.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRegion")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetRegion(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncRegion();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetRegion"
            };

            try
            {
                IEnumerable<j_region> region = await SyncDatabase.GetRegions(lastSyncDate, fullSync);

                if (region != null && region.ToList().Count > 0)
                {
                    // A region with UpdatedBy 15 and DeactivatedBy null leaves here with UpdatedBy
                    // 1, DeactivatedBy null and CreatedBy 1.
                    foreach (var c in region)
                    {
                        c.CreatedBy = 1;
                        c.DeactivatedBy = !c.DeactivatedBy.HasValue ? null : 1;
                        c.UpdatedBy = !c.UpdatedBy.HasValue ? null : 1;
                    }

                    resp.Regions = region.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // This message is the same one the region extension action uses for its empty
                    // case.
                    resp.Message = "No region found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns region extension records from SyncDatabase.GetRegionExts unchanged. It shares
        /// the region action's not-found text, so a client can only tell the two apart by the
        /// endpoint it called.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetRegionExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetRegionExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncRegionExt();

            var Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetRegionExt"
            };

            try
            {
                IEnumerable<j_region_ext> regionext = await SyncDatabase.GetRegionExts(lastSyncDate, fullSync);

                // Null and empty results are treated alike, as in the other actions.
                if (regionext != null && regionext.ToList().Count > 0)
                {
                    resp.RegionExts = regionext.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // This text is the same as in the region action, so the message alone does not
                    // show which call found nothing.
                    resp.Message = "No region found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            
            // Same uncompressed envelope reply as the other actions when the static flag is off.
            return new JsonResult(resp);
        }

    }
}
