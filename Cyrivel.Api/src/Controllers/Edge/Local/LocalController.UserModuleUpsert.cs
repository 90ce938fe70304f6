/*
 * Receives batches of records from an edge client and hands each batch to the sync layer. Each
 * POST action takes a JsonTransmitModel whose CompressedBase64Str is Base64-decoded to bytes,
 * decompressed and deserialized by CompressionHelper.DecompressJson into a per-entity wrapper
 * type. The list inside that wrapper is then passed to SyncDatabase.BulkMergeTableData, and its
 * result is returned as a JsonResult. All eighteen actions follow the same shape: a default
 * JsonDefaultResponse is created first, and a LogHelper is filled from the connection and
 * _userService before the try. Any exception inside the try leaves the default response in place,
 * and the error is logged only when the caller's company has EnableDebugMode set. No state is kept
 * between calls, because each request builds its own response and log objects.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// Vehicle batch endpoint. The payload is read as JsonIncomingVehicle and only its Vehicles
        /// collection is forwarded. Access checking is left to the [Authorize] attribute. Whether
        /// the action appears in the API explorer follows the class-level IgnoreApi value rather
        /// than anything set here.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertVehicle")]
        [HttpPost]
        public async Task<JsonResult> UpsertVehicle(JsonTransmitModel data)
        {
            // Created before the try, so if decoding, decompression or the merge throws, this
            // untouched default instance is what the client receives. The action still returns a
            // JsonResult built from it instead of letting the exception escape.
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            // Built ahead of the try so the catch block can use it. Its property values are
            // evaluated here, outside the try, so an exception while reading the remote address or
            // the username leaves the action without reaching the catch.
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertVehicle"
            };

            try
            {
                // The order of steps matters: the string is turned from Base64 into bytes first,
                // then decompressed and deserialized as JsonIncomingVehicle. Invalid Base64 throws
                // FormatException and a null string throws ArgumentNullException, and both fall to
                // the catch below.
                var vehicleList = CompressionHelper.DecompressJson<JsonIncomingVehicle>(Convert.FromBase64String(data.CompressedBase64Str));

                // Whatever BulkMergeTableData returns replaces the default response. If
                // DecompressJson returned null, reading Vehicles throws a NullReferenceException,
                // which also ends in the catch and leaves resp at its default.
                resp = SyncDatabase.BulkMergeTableData(vehicleList.Vehicles);
            }
            catch (Exception e)
            {
                // Failures are logged only when the caller's company has EnableDebugMode on.
                // Otherwise this action records nothing, and the client sees only the default
                // response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only e.Message is logged, wrapped in brackets. For example, an exception
                    // whose Message is "Bad data" is written as "Error: [Bad data]" together with
                    // the company id and the "Data" argument. The stack trace and inner exceptions
                    // are not included.
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            // At this point resp holds either the merge result or the default instance. The action
            // itself sets no different status code for the two outcomes.
            return new JsonResult(resp);
        }
        /// <summary>
        /// Extension-record counterpart of UpsertVehicle. It deserializes JsonIncomingVehicleExt
        /// and forwards its VehicleExts list. The body is otherwise identical, so a change to the
        /// shared pattern has to be repeated here as well.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertVehicleExt")]
        [HttpPost]
        public async Task<JsonResult> UpsertVehicleExt(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertVehicleExt"
            };

            try
            {
                // The decoded wrapper is held in a local named Information. Only its VehicleExts
                // property reaches the merge.
                var Information = CompressionHelper.DecompressJson<JsonIncomingVehicleExt>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Information.VehicleExts);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The log entry carries Action "UpsertVehicleExt", set above. That label is
                    // what separates these entries from the vehicle endpoint's entries.
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the same wrapper type, JsonIncomingModule, and the same Modules property as
        /// UpsertModule. The two actions therefore run identical code and differ only in their
        /// route and in the Action label written to the log.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertParentModule")]
        [HttpPost]
        public async Task<JsonResult> UpsertParentModule(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertParentModule"
            };

            try
            {
                // Decoded into JsonIncomingModule. A payload built for UpsertModule is accepted
                // here unchanged, because both actions deserialize the same type.
                var Data = CompressionHelper.DecompressJson<JsonIncomingModule>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.Modules);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Module batch endpoint. The payload is read as JsonIncomingModule and Modules is merged,
        /// exactly as UpsertParentModule does under a different route.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertModule")]
        [HttpPost]
        public async Task<JsonResult> UpsertModule(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertModule"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingModule>(Convert.FromBase64String(data.CompressedBase64Str));

                // The result of merging Modules becomes the response. If the merge throws, the
                // default response from the top of the method is returned instead.
                resp = SyncDatabase.BulkMergeTableData(Data.Modules);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Action batch endpoint. The payload is deserialized as JsonIncomingAction, and its
        /// Actions collection is the only part sent to BulkMergeTableData.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertAction")]
        [HttpPost]
        public async Task<JsonResult> UpsertAction(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertAction"
            };

            try
            {
                // Any failure here, whether from Base64 decoding, decompression or
                // deserialization, skips the merge entirely, so none of the records in this
                // request reach it.
                var Data = CompressionHelper.DecompressJson<JsonIncomingAction>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.Actions);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Printer batch endpoint. It reads JsonIncomingPrinter and merges the Printers collection,
        /// with the same default-response and debug-only logging behaviour as the other actions.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertPrinter")]
        [HttpPost]
        public async Task<JsonResult> UpsertPrinter(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPrinter"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingPrinter>(Convert.FromBase64String(data.CompressedBase64Str));

                // The response content comes entirely from BulkMergeTableData. This action adds no
                // fields of its own.
                resp = SyncDatabase.BulkMergeTableData(Data.Printers);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Printing-template batch endpoint. Note that the wrapper type is
        /// JsonIncomingPrintingTemplate, while the collection property it forwards is named
        /// PrintTemplates.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertPrintingTemplate")]
        [HttpPost]
        public async Task<JsonResult> UpsertPrintingTemplate(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPrintingTemplate"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingPrintingTemplate>(Convert.FromBase64String(data.CompressedBase64Str));

                // PrintTemplates is the list forwarded to the merge. Other members of the wrapper,
                // if any, are ignored here.
                resp = SyncDatabase.BulkMergeTableData(Data.PrintTemplates);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Price-type batch endpoint. It deserializes JsonIncomingPriceType and merges its
        /// PriceTypes list.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertPriceType")]
        [HttpPost]
        public async Task<JsonResult> UpsertPriceType(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPriceType"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingPriceType>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.PriceTypes);
            }
            catch (Exception e)
            {
                // GetUserCompany is called again inside the catch, after the failure. A second
                // exception thrown here is not caught by this action.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User-group batch endpoint. The payload is read as JsonIncomingUserGroup and UserGroups
        /// is merged.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUserGroup")]
        [HttpPost]
        public async Task<JsonResult> UpsertUserGroup(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserGroup"
            };

            try
            {
                // The whole request body arrives as one compressed Base64 string, so the group
                // list is only available after this single decode-and-deserialize step succeeds.
                var Data = CompressionHelper.DecompressJson<JsonIncomingUserGroup>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.UserGroups);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User batch endpoint. It deserializes JsonIncomingUser and passes the Users collection on
        /// to BulkMergeTableData.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUser")]
        [HttpPost]
        public async Task<JsonResult> UpsertUser(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            // Username comes from _userService for the current request, so the log names the
            // caller that sent the batch, not any user contained in the payload.
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUser"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingUser>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.Users);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User-action batch endpoint. It reads JsonIncomingUserAction and merges UserActions,
        /// following the same sequence as UpsertAction but with its own wrapper type.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUserAction")]
        [HttpPost]
        public async Task<JsonResult> UpsertUserAction(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserAction"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingUserAction>(Convert.FromBase64String(data.CompressedBase64Str));

                // Only UserActions is merged. The response reflects this one call and nothing
                // else.
                resp = SyncDatabase.BulkMergeTableData(Data.UserActions);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User-extension batch endpoint. The payload is deserialized as JsonIncomingUserExt and
        /// its UserExts list is forwarded.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUserExt")]
        [HttpPost]
        public async Task<JsonResult> UpsertUserExt(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserExt"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingUserExt>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.UserExts);
            }
            catch (Exception e)
            {
                // Whether an error is recorded depends on the caller's company setting at the
                // moment of failure, not on the content of the payload.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
        /// <summary>
        /// User-group assignment endpoint. It deserializes JsonIncomingUserGroupAssign and merges
        /// the UserGrpAssigns collection.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUserGroupAssign")]
        [HttpPost]
        public async Task<JsonResult> UpsertUserGroupAssign(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserGroupAssign"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingUserGroupAssign>(Convert.FromBase64String(data.CompressedBase64Str));

                // UserGrpAssigns is the property name the wrapper exposes. A client payload whose
                // JSON does not populate it leaves nothing meaningful to merge.
                resp = SyncDatabase.BulkMergeTableData(Data.UserGrpAssigns);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User-session batch endpoint. It reads JsonIncomingUserSession and forwards UserSessions
        /// to BulkMergeTableData.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUserSession")]
        [HttpPost]
        public async Task<JsonResult> UpsertUserSession(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserSession"
            };

            try
            {
                // The compressed string is decoded in full before any session is handled, so a
                // failure here returns the default response and merges none of the sessions.
                var Data = CompressionHelper.DecompressJson<JsonIncomingUserSession>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.UserSessions);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User-token batch endpoint. It deserializes JsonIncomingUserToken and merges its
        /// UserTokens list.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUserToken")]
        [HttpPost]
        public async Task<JsonResult> UpsertUserToken(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserToken"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingUserToken>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.UserTokens);
            }
            catch (Exception e)
            {
                // Debug logging uses GetUserCompanyId for the log call and GetUserCompany for the
                // flag check. Both are read from _userService at this point.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User-to-warehouse mapping endpoint. The payload type is JsonIncomingUserWarehouseMap,
        /// and the forwarded collection is UserWhMaps.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertUserWarehouseMap")]
        [HttpPost]
        public async Task<JsonResult> UpsertUserWarehouseMap(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserWarehouseMap"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingUserWarehouseMap>(Convert.FromBase64String(data.CompressedBase64Str));

                // The merge receives UserWhMaps directly, and its return value becomes the
                // response sent to the client.
                resp = SyncDatabase.BulkMergeTableData(Data.UserWhMaps);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// System-admin batch endpoint. It deserializes JsonIncomingSystemAdmin and merges
        /// SystemAdmins, with the same access attribute as every other action in this class.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertSystemAdmin")]
        [HttpPost]
        public async Task<JsonResult> UpsertSystemAdmin(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertSystemAdmin"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingSystemAdmin>(Convert.FromBase64String(data.CompressedBase64Str));

                // SystemAdmins is passed on without any filtering or checks in this action. Any
                // validation of the records happens outside this method.
                resp = SyncDatabase.BulkMergeTableData(Data.SystemAdmins);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Vendor batch endpoint. It reads JsonIncomingVendor and merges the Vendors collection,
        /// following the same decode, merge and log pattern as the other seventeen actions.
        /// </summary>
        [Authorize] //使用 Middleware 验证 JWT Token, 如果使用内置验证方式时请 remark 此行
        [SwaggerOperation(
            Summary = "API to login and retrieve token"
        )]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("UpsertVendor")]
        [HttpPost]
        public async Task<JsonResult> UpsertVendor(JsonTransmitModel data)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertVendor"
            };

            try
            {
                var Data = CompressionHelper.DecompressJson<JsonIncomingVendor>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(Data.Vendors);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            // The client gets the merge result, or the default response when any step in the try
            // failed.
            return new JsonResult(resp);
        }
    }
}
