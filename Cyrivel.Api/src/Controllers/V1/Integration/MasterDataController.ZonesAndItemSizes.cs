/*
 * Exposes integration endpoints that create, read, update and delete zones and item sizes, plus
 * two bulk-create endpoints for item masters and bins, and hands the real work to the MasterData
 * logic classes. Each action follows one shape. It builds a LogHelper tagged with the API name,
 * client IP, username and action, and logs the incoming request if the user's company has debug
 * mode on. It then checks API access through AclHelper, validates the input and calls the logic
 * layer. Denied access, empty input and exceptions are written into the response body instead of
 * being raised, and the user service supplies the username, user id and company id used for access
 * checks, logging and the logic calls.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Cyrivel.Core.Logics;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    public partial class MasterDataController : ControllerBase
    {
        #region Zones
        /// <summary>
        /// Creates each zone in the posted batch one at a time and returns one entry per zone,
        /// keyed by its Code, in a JsonDetailedResponse.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Create")]
        [Route("Zones")]
        [HttpPost]
        public async Task<JsonResult> CreateZones([FromBody] JsonZone data)
        {
            // resp collects one DetailedResponseFormat per outcome. Every branch below appends to
            // it, and the catch appends to the same object, so entries added before a failure are
            // kept.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            // The logger is built before the try block, so every Log call in this action carries
            // the same client IP and username. The Controller and Action labels tag those log
            // lines.
            LogHelper Logger = new LogHelper { Controller = "Zones API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };
            try
            {
                // Company settings are read on each request. EnableDebugMode only adds the extra
                // incoming-request log line and does not change what the action does.
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Zones.Count + "]"); }
                // Every endpoint in this file checks the same pair, the Create action on the
                // Warehouse controller type, so a caller granted that pair can reach all ten
                // endpoints.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty Zones list goes to the single "No data!" entry and the logic layer
                    // is not called.
                    if (data != null && data.Zones.Count > 0)
                    {
                        // Records are awaited in order, one at a time, and a thrown exception
                        // stops the loop. For a batch of three where the second throws, the
                        // response holds the first zone's entry and then the exception entry; the
                        // third zone is never attempted.
                        foreach (var record in data.Zones)
                        {
                            JsonDefaultResponse jdr = await MasterDataZone.Create(record, _userService.GetUserId());
                            // Identifier echoes the zone's Code so the caller can match each
                            // result to the record it sent. Success and Message are copied from
                            // the logic layer's reply.
                            res = new DetailedResponseFormat
                            {
                                Identifier = record.Code,
                                Success = jdr.Success,
                                Message = jdr.Message
                            };
                            resp.responseDetail.Add(res);
                            // Each record's outcome is logged on its own line, whether it
                            // succeeded or failed.
                            Logger.Log(_userService.GetUserCompanyId(), "Create", jdr.Message);
                        }
                    }
                    else
                    {
                        // This entry has no Identifier because it does not refer to any one
                        // record.
                        res = new DetailedResponseFormat
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
                    }
                }
                else
                {
                    // A denied check still returns a normal JsonResult. The failure shows only in
                    // this body entry.
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends up here. Its message, as formatted by
                // LogHelper.GetExceptionMessage, is returned to the caller and also logged.
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
            }
            // JsonResult is built without a status code, so ASP.NET Core answers 200 for every
            // outcome. Callers must read Success on each entry.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the zone listing that MasterDataZone.Read builds from the optional code, the
        /// active flag and the offset and limit paging values. All four are passed through
        /// unchanged.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Read")]
        [Route("Zones")]
        [HttpGet]
        public async Task<JsonResult> ReadZones(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // Starts as an empty listing so the denial and exception branches have an object on
            // which to set Success and Message.
            var resp = new JsonZoneListing();
            LogHelper Logger = new LogHelper { Controller = "Zones API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                // Null parameters print as empty text in this concatenation. For example, code
                // null, isactive null and default paging give "Incoming API [Code:  isactive:
                // offset: 0 limit: 0]".
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The whole listing object from the logic layer replaces resp, so its Success,
                    // Message and data go back exactly as returned.
                    resp = await MasterDataZone.Read(code, isactive, offset, limit);
                    // Only the listing's Message is logged, not the records it contains.
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // These fields are set on the empty listing created at the top, so a denied
                    // caller gets no records.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // If Read threw, resp is still the listing assigned earlier in this call. Only its
                // Success and Message are overwritten.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Mirrors CreateZones but sends each zone to MasterDataZone.Update. The same in-order
        /// processing, keying by Code and stopping on a thrown exception apply here.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update")]
        [Route("Zones")]
        [HttpPut]
        public async Task<JsonResult> UpdateZones([FromBody] JsonZone data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Zones API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.Zones.Count + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.Zones.Count > 0)
                    {
                        foreach (var record in data.Zones)
                        {
                            // A failure reported through jdr does not stop the loop. Only a thrown
                            // exception ends it early.
                            JsonDefaultResponse jdr = await MasterDataZone.Update(record, _userService.GetUserId());
                            res = new DetailedResponseFormat
                            {
                                Identifier = record.Code,
                                Success = jdr.Success,
                                Message = jdr.Message
                            };
                            resp.responseDetail.Add(res);
                            Logger.Log(_userService.GetUserCompanyId(), "Update", jdr.Message);
                        }
                    }
                    else
                    {
                        res = new DetailedResponseFormat
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
                    }
                }
                else
                {
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
                }
            }
            catch (Exception ex)
            {
                // Entries for zones already processed stay in resp, ahead of this exception entry.
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes one zone named by the code query value, passes warehouse and entity along to
        /// MasterDataZone.Delete, and returns a single entry keyed by that code.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Delete")]
        [Route("Zones")]
        [HttpDelete]
        public async Task<JsonResult> DeleteZones(string code, string warehouse, string entity)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Zones API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null or empty code is rejected before the logic layer is called. Warehouse
                    // and entity are not checked here and may arrive as null.
                    if (!string.IsNullOrEmpty(code))
                    {
                        // Delete receives the caller's user id after the three identifying values.
                        JsonDefaultResponse jdr = await MasterDataZone.Delete(code, warehouse, entity, _userService.GetUserId());
                        // Identifier is the requested code, so it is filled in even when the
                        // delete fails.
                        res = new DetailedResponseFormat
                        {
                            Identifier = code,
                            Success = jdr.Success,
                            Message = jdr.Message
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", jdr.Message);
                    }
                    else
                    {
                        res = new DetailedResponseFormat
                        {
                            Success = false,
                            Message = "Code cannot be empty!"
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", res.Message);
                    }
                }
                else
                {
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", res.Message);
                }
            }
            catch (Exception ex)
            {
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Delete", res.Message);
            }
            return new JsonResult(resp);
        }
        #endregion

        #region Item Size
        /// <summary>
        /// Creates item sizes as one batch. Unlike the zone endpoints, the whole JsonItemSize goes
        /// to MasterDataItemSize.Create in a single call, and the JsonDetailedResponse it returns
        /// becomes the reply.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Create")]
        [Route("ItemSize")]
        [HttpPost]
        public async Task<JsonResult> CreateItemSize([FromBody] JsonItemSize data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            // Item size actions log under "Item Size API", and zone actions use "Zones API".
            LogHelper Logger = new LogHelper { Controller = "Item Size API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.ItemSize.Count + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty ItemSize list yields the single "No data!" entry.
                    if (data != null && data.ItemSize.Count > 0)
                    {
                        // resp is replaced by the logic layer's object, so any per-record entries
                        // come from there. Nothing is logged on this path in this method.
                        resp = await MasterDataItemSize.Create(data, _userService.GetUserId());
                    }
                    else
                    {
                        res = new DetailedResponseFormat
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
                    }
                }
                else
                {
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
                }
            }
            catch (Exception ex)
            {
                // If Create threw, resp is still the empty object from the top, so this exception
                // entry is the only one returned.
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Follows the same flow as ReadZones but over item sizes, and returns the
        /// JsonItemSizeListing from MasterDataItemSize.Read.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Read")]
        [Route("ItemSize")]
        [HttpGet]
        public async Task<JsonResult> ReadItemSize(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // Starts empty so the denial and exception branches can set Success and Message on it.
            var resp = new JsonItemSizeListing();
            LogHelper Logger = new LogHelper { Controller = "Item Size API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Paging values go through unchanged, and MasterDataItemSize.Read decides what
                    // they mean, including what a limit of 0 does.
                    resp = await MasterDataItemSize.Read(code, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Batch update counterpart of CreateItemSize. The whole JsonItemSize goes to
        /// MasterDataItemSize.Update, and its response is returned as is.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Update")]
        [Route("ItemSize")]
        [HttpPut]
        public async Task<JsonResult> UpdateItemSize([FromBody] JsonItemSize data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Item Size API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.ItemSize.Count + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.ItemSize.Count > 0)
                    {
                        // As in create, one call handles all records and nothing is logged per
                        // record here.
                        resp = await MasterDataItemSize.Update(data, _userService.GetUserId());
                    }
                    else
                    {
                        res = new DetailedResponseFormat
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
                    }
                }
                else
                {
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
                }
            }
            catch (Exception ex)
            {
                // If Update threw, resp is still the empty object created at the top, so this is
                // the only entry returned.
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes one item size by code and returns a single entry keyed by that code.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Delete")]
        [Route("ItemSize")]
        [HttpDelete]
        public async Task<JsonResult> DeleteItemSize(string code, string warehouse, string entity)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Item Size API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null or empty code is rejected with "Code cannot be empty!" and the logic
                    // layer is not called.
                    if (!string.IsNullOrEmpty(code))
                    {
                        JsonDefaultResponse jdr = await MasterDataItemSize.Delete(code, _userService.GetUserId());
                        // Identifier is the requested code whether or not the delete succeeded.
                        res = new DetailedResponseFormat
                        {
                            Identifier = code,
                            Success = jdr.Success,
                            Message = jdr.Message
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", jdr.Message);
                    }
                    else
                    {
                        res = new DetailedResponseFormat
                        {
                            Success = false,
                            Message = "Code cannot be empty!"
                        };
                        resp.responseDetail.Add(res);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", res.Message);
                    }
                }
                else
                {
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", res.Message);
                }
            }
            catch (Exception ex)
            {
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Delete", res.Message);
            }
            return new JsonResult(resp);
        }
        #endregion

        #region CREATE WELVELIA
        /// <summary>
        /// Bulk-creates item masters with one call to MasterDataItemMaster.CreateWELVELIA, which
        /// also receives the company id, and returns one summary entry for the whole batch.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "CreateWELVELIA")]
        [Route("CreateWELVELIA")]
        [HttpPost]
        public async Task<JsonResult> CreateWELVELIA([FromBody] JsonItemMasters data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            // Log lines from this action carry the "Item Masters API" label, not the zone or item
            // size labels.
            LogHelper Logger = new LogHelper { Controller = "Item Masters API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.ItemMasters.Count + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Empty input here is reported with Success = true. The zone and item size
                    // endpoints report "No data!" as a failure.
                    if (data != null && data.ItemMasters.Count > 0)
                    {
                        // Only the ItemMasters list is passed, along with the user id and company
                        // id from the user service.
                        var jdr = await MasterDataItemMaster.CreateWELVELIA(data.ItemMasters, _userService.GetUserId(), _userService.GetUserCompanyId());

                        // The entry carries no Identifier, so the caller gets one Success and
                        // Message for the whole list.
                        res = new DetailedResponseFormat
                        {
                            Success = jdr.Success,
                            Message = jdr.Message
                        };
                        resp.responseDetail.Add(res);
                    }
                    else
                    {
                        // Neither this path nor the success path above writes a log line. Only
                        // access denial and exceptions are logged in this action.
                        res = new DetailedResponseFormat
                        {
                            Success = true,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(res);
                    }
                }
                else
                {
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
                }
            }
            catch (Exception ex)
            {
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Bulk-creates bins from a JsonDataClass.HHT.JsonBin body through
        /// MasterDataBin.CreateWELVELIA and returns one summary entry, the same way CreateWELVELIA
        /// does.
        /// </summary>
        [Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "Create")]
        [Route("CreateWELVELIABin")]
        [HttpPost]
        public async Task<JsonResult> CreateWELVELIABin([FromBody] JsonDataClass.HHT.JsonBin data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat res = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Bin API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };
            try
            {
                var userCompany = _userService.GetUserCompany();
                if(userCompany.EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Bin.Count + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // As in CreateWELVELIA, an empty Bin list is answered with Success = true and
                    // "No data!".
                    if (data != null && data.Bin.Count > 0)
                    {
                        // Unlike the item master call, this passes only the bin list and the user
                        // id, with no company id.
                        var jdr = await MasterDataBin.CreateWELVELIA(data.Bin, _userService.GetUserId());

                        // A single entry with no Identifier summarizes the whole bin list.
                        res = new DetailedResponseFormat
                        {
                            Success = jdr.Success,
                            Message = jdr.Message
                        };
                        resp.responseDetail.Add(res);
                    }
                    else
                    {
                        res = new DetailedResponseFormat
                        {
                            Success = true,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(res);
                    }
                }
                else
                {
                    res = new DetailedResponseFormat
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(res);
                    // Logs only here and in the catch below, as CreateWELVELIA does.
                    Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
                }
            }
            catch (Exception ex)
            {
                res = new DetailedResponseFormat
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(res);
                Logger.Log(_userService.GetUserCompanyId(), "Create", res.Message);
            }
            // Returns the same 200 JsonResult as every other action, so the entry's Success flag
            // is the only sign of failure.
            return new JsonResult(resp);
        }
        #endregion
    }
}
