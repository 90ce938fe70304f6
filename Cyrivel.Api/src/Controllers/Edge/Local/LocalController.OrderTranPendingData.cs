/*
 * Receives batches of sync records from a local client and sends stored pending records back to
 * it. Each Upsert action Base64-decodes the posted string, decompresses it into a typed payload
 * and passes its record list to SyncDatabase.BulkMergeTableData, returning that call's response as
 * JSON. The two Get actions read pending records through SyncDatabase and return them compressed
 * when SyncDatabase.CompressedTransmission is set, and as plain JSON otherwise.
 * UpdateLocalPendingData passes its model straight to SyncDatabase. Every action catches all
 * exceptions and writes a log entry only when the user's company has EnableDebugMode on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Sync.Model;
using Cyrivel.Core.Helpers;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// IgnoreApi on ApiExplorerSettings keeps this action, like the others in this class, out
        /// of generated API descriptions such as the Swagger document.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemInfo2")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemInfo2(JsonTransmitModel data)
        {
            // The catch block never assigns this, so if decoding or merging throws, the caller
            // receives this freshly built default response rather than any error detail.
            var resp = new JsonDataClass.JsonDefaultResponse();
            // Built once per request with controller, action, client IP and username, so a log
            // entry written from the catch block carries that context.
            var Logger = new LogHelper
            {
                Controller = "LocalApi"
                ,ClientIP = HttpContext.Connection.RemoteIpAddress.ToString()
                ,Username = _userService.GetUsername()
                ,Action = "UpsertItemInfo2"
            };

            try
            {
                // The payload is Base64 text of compressed JSON, so it is decoded to bytes first
                // and then decompressed and deserialized into JsonIncomingItemInfo2; a malformed
                // Base64 string throws FormatException and lands in the catch below.
                var jsonQryData = CompressionHelper.DecompressJson<JsonIncomingItemInfo2>(Convert.FromBase64String(data.CompressedBase64Str));

                // Only the ItemInfos list is merged, and the returned response replaces the
                // default one as the result the client sees.
                resp = SyncDatabase.BulkMergeTableData(jsonQryData.ItemInfos);

            }
            catch (Exception ex)
            {
                // Errors are recorded only for companies with debug mode on; otherwise the
                // exception is swallowed and leaves no record.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await Logger.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }

            return new JsonResult(resp);

        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertOrderTran")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertOrderTran(JsonTransmitModel data)
        {
            var resp = new JsonDataClass.JsonDefaultResponse();
            var Logger = new LogHelper
            {
                Controller = "LocalApi"
                ,ClientIP = HttpContext.Connection.RemoteIpAddress.ToString()
                ,Username = _userService.GetUsername()
                ,Action = "UpsertOrderTran"
            };

            try
            {
                // Same decode-then-decompress pipeline as UpsertItemInfo2, here typed as
                // JsonIncomingOrderTran, whose OrderTrans list is the merge input.
                var jsonQryData = CompressionHelper.DecompressJson<JsonIncomingOrderTran>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(jsonQryData.OrderTrans);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await Logger.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }

            return new JsonResult(resp);

        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertOrderTranDetail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertOrderTranDetail(JsonTransmitModel data)
        {
            var resp = new JsonDataClass.JsonDefaultResponse();
            var Logger = new LogHelper
            {
                Controller = "LocalApi"
                ,ClientIP = HttpContext.Connection.RemoteIpAddress.ToString()
                ,Username = _userService.GetUsername()
                ,Action = "UpsertOrderTranDetail"
            };

            try
            {
                // Same pipeline, deserializing into JsonIncomingOrderTranDetail and merging its
                // OrderTranDtls list.
                var jsonQryData = CompressionHelper.DecompressJson<JsonIncomingOrderTranDetail>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(jsonQryData.OrderTranDtls);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await Logger.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }

            return new JsonResult(resp);

        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertLocalPendingData")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertLocalPendingData(JsonTransmitModel data)
        {
            var resp = new JsonDataClass.JsonDefaultResponse();
            var Logger = new LogHelper
            {
                Controller = "LocalApi"
                ,ClientIP = HttpContext.Connection.RemoteIpAddress.ToString()
                ,Username = _userService.GetUsername()
                ,Action = "UpsertLocalPendingData"
            };

            try
            {
                // Same pipeline for JsonIncomingLocalPendingData, merging its PendingData list.
                var jsonQryData = CompressionHelper.DecompressJson<JsonIncomingLocalPendingData>(Convert.FromBase64String(data.CompressedBase64Str));

                resp = SyncDatabase.BulkMergeTableData(jsonQryData.PendingData);

            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await Logger.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }

            return new JsonResult(resp);

        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetLocalPendingData")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetLocalPendingData(DateTime lastSyncDate, bool fullSync)
        {
            // Unlike the Upsert actions, this response type carries the record list together with
            // Success and Message.
            var resp = new JsonSyncLocalPendingData();

            var Logger = new LogHelper
            {
                Controller = "LocalApi"
                ,ClientIP = HttpContext.Connection.RemoteIpAddress.ToString()
                ,Username = _userService.GetUsername()
                ,Action = "GetLocalPendingData"
            };

            try
            {
                // lastSyncDate and fullSync are passed on unchanged, and how they narrow the
                // result is decided inside SyncDatabase.GetLocalDatas.
                var qryData = await SyncDatabase.GetLocalDatas(lastSyncDate, fullSync);
                // A null result and an empty one are handled alike: both take the else branch and
                // report Success false with the same message.
                if (qryData != null && qryData.ToList().Count != 0)
                {
                    resp.PendingData = qryData.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No local pending data found";
                }
            }
            catch (Exception ex)
            {
                // Unlike the Upsert actions, the exception message goes back to the client in
                // Message whether or not debug mode is on.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }

            // The flag sets the format of every response from this action, so empty and error
            // responses are compressed as well when it is on.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUnpostedLocalPendingData")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUnpostedLocalPendingData()
        {
            var resp = new JsonSyncLocalPendingData();

            var Logger = new LogHelper
            {
                Controller = "LocalApi"
                ,ClientIP = HttpContext.Connection.RemoteIpAddress.ToString()
                ,Username = _userService.GetUsername()
                ,Action = "GetUnpostedLocalPendingData"
            };

            try
            {
                // Takes no filter arguments, unlike GetLocalPendingData; result checks, error
                // reporting and the compression choice follow the same pattern.
                var qryData = await SyncDatabase.GetPendingLocalDatas();
                if (qryData != null && qryData.ToList().Count != 0)
                {
                    resp.PendingData = qryData.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No local pending data found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateLocalPendingData")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpdateLocalPendingData(JsonDataUpdateModel data)
        {
            var resp = new JsonDataClass.JsonDefaultResponse();
            var Logger = new LogHelper
            {
                Controller = "LocalApi"
                ,ClientIP = HttpContext.Connection.RemoteIpAddress.ToString()
                ,Username = _userService.GetUsername()
                ,Action = "UpdateLocalPendingData"
            };

            try
            {
                // The posted model is neither decoded nor decompressed here, unlike the Upsert
                // payloads, and goes to SyncDatabase exactly as received.
                resp = SyncDatabase.UpdateLocalPendingData(data);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await Logger.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{ex.Message}]");
                }
            }

            // After a failure this is still the default response created at the top of the method.
            return new JsonResult(resp);

        }

    }
}
