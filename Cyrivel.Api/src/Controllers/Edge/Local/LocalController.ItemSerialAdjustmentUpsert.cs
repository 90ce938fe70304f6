/*
 * Receives compressed batches of records from a client over HTTP POST and merges them into the
 * database, with one action per record kind. Each action decodes the request's CompressedBase64Str
 * from Base64 and passes the bytes to CompressionHelper.DecompressJson, which returns a typed
 * incoming wrapper. Most actions then pass that wrapper's collection to
 * SyncDatabase.BulkMergeTableData, whose JsonDefaultResponse becomes the reply. Each action builds
 * its own LogHelper before its try block so the catch can use it. A failure is logged only when
 * the user's company has debug mode on, and the reply is then the default response created at the
 * start.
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
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// The IgnoreApi constant decides whether ApiExplorer lists this action. When it is true,
        /// the action is left out of the generated Swagger document, but the route still answers
        /// POST requests.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertGrower")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertGrower(JsonTransmitModel data)
        {
            // Starts as a fresh default response so that a failure anywhere in the try block still
            // leaves something to return. Only a merge that completes replaces it.
            var resp = new JsonDefaultResponse();
            // Built before the try block so the catch can log with it. The remote address and
            // username are read here for every request, including requests that succeed and never
            // log.
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertGrower"
            };
            // Errors from decoding, decompression and the merge all land in the single catch
            // below. A malformed Base64 string raises FormatException and is handled the same way
            // as a database error.
            try
            {
                // The payload is JSON that was compressed and then Base64-encoded, so decoding
                // runs in reverse order: Base64 first, then decompression and deserialization.
                // Every 4 Base64 characters carry 3 bytes, so a 300-byte compressed body arrives
                // as 400 characters. A null data or CompressedBase64Str throws here and is caught
                // below.
                var receive = CompressionHelper.DecompressJson<JsonIncomingGrower>(Convert.FromBase64String(data.CompressedBase64Str));
                // Only the Growers collection is merged. The response the merge builds goes back
                // to the client unchanged.
                resp = SyncDatabase.BulkMergeTableData(receive.Growers);
            }
            catch (Exception e)
            {
                // Errors are recorded only for companies with debug mode on. Otherwise the
                // exception is dropped, and the client still receives the default response created
                // at the top.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs against the caller's company id under the category Data. The entry
                    // holds only the exception message, so the stack trace and any inner exception
                    // are not kept.
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            // JsonResult sets no status code, so success and failure both reply with HTTP 200. A
            // caller must read the response body to tell them apart.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Uses the same decode-and-merge flow as UpsertGrower, applied to area groups.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertAreaGroup")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertAreaGroup(JsonTransmitModel data)
        {
            // Stays the default response if decoding or the merge throws.
            var resp = new JsonDefaultResponse();
            // The Action value UpsertAreaGroup ties any logged error to this endpoint.
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertAreaGroup"
            };
            try
            {
                // The target type JsonIncomingAreaGroup must match the JSON the client compressed,
                // or deserialization throws into the catch.
                var receive = CompressionHelper.DecompressJson<JsonIncomingAreaGroup>(Convert.FromBase64String(data.CompressedBase64Str));
                // AreaGroups is the only collection taken from the decoded wrapper.
                resp = SyncDatabase.BulkMergeTableData(receive.AreaGroups);
                
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        
        
        /// <summary>
        /// Uses the decode-and-merge flow for areas.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertArea")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertArea(JsonTransmitModel data)
        {
            // Stays the default response if the try block fails.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertArea"
            };
            try
            {
                // Decodes Base64 first, then decompresses into JsonIncomingArea.
                var receive = CompressionHelper.DecompressJson<JsonIncomingArea>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges receive.Areas and keeps the response the merge builds.
                resp = SyncDatabase.BulkMergeTableData(receive.Areas);
                
            }
            catch (Exception e)
            {
                // Logging is skipped entirely unless the user's company has debug mode enabled.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        
        /// <summary>
        /// Uses the decode-and-merge flow for item master bin records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemMasterBin")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemMasterBin(JsonTransmitModel data)
        {
            // Stays the default response when an exception is caught.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemMasterBin"
            };
            try
            {
                // Decompresses into JsonIncomingItemMasterBin after Base64 decoding.
                var receive = CompressionHelper.DecompressJson<JsonIncomingItemMasterBin>(Convert.FromBase64String(data.CompressedBase64Str));
                // Only ItemMasterBins is passed to the bulk merge.
                resp = SyncDatabase.BulkMergeTableData(receive.ItemMasterBins);
                
            }
            catch (Exception e)
            {
                // Without debug mode, the exception is swallowed and nothing is logged.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Uses the decode-and-merge flow for item master history records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemMasterHistory")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemMasterHistory(JsonTransmitModel data)
        {
            // Stays the default response if any step below throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemMasterHistory"
            };
            try
            {
                // Decompresses into JsonIncomingItemMasterHistory.
                var receive = CompressionHelper.DecompressJson<JsonIncomingItemMasterHistory>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the ItemMasterHistories collection.
                resp = SyncDatabase.BulkMergeTableData(receive.ItemMasterHistories);
                
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    // Only e.Message is written, so any inner exception detail is lost.
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Uses the decode-and-merge flow for item units of measure.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemUom")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemUom(JsonTransmitModel data)
        {
            // Stays the default response when the try block fails.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemUom"
            };
            try
            {
                // The wrapper type here is JsonIncomingItemUom, and its collection is named Uoms.
                var receive = CompressionHelper.DecompressJson<JsonIncomingItemUom>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges receive.Uoms and returns the response the merge builds.
                resp = SyncDatabase.BulkMergeTableData(receive.Uoms);
                
            }
            catch (Exception e)
            {
                // Errors are logged only under a company with debug mode on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Uses the decode-and-merge flow for the UomExt records, which come from a different
        /// wrapper type than UpsertItemUom.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemUomExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemUomExt(JsonTransmitModel data)
        {
            // Stays the default response if decoding or the merge throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemUomExt"
            };
            try
            {
                // Decompresses into JsonIncomingItemUomExt.
                var receive = CompressionHelper.DecompressJson<JsonIncomingItemUomExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the UomExts collection.
                resp = SyncDatabase.BulkMergeTableData(receive.UomExts);
                
            }
            catch (Exception e)
            {
                // Debug mode on the user's company gates logging of the caught exception.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for unit cost records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertUnitCost")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertUnitCost(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUnitCost"
            };
            try
            {
                // Decompresses into JsonIncomingUnitCost.
                var receive = CompressionHelper.DecompressJson<JsonIncomingUnitCost>(Convert.FromBase64String(data.CompressedBase64Str));
                // Only UnitCosts is merged.
                resp = SyncDatabase.BulkMergeTableData(receive.UnitCosts);
                
            }
            catch (Exception e)
            {
                // Without debug mode, the failure leaves no log entry.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for unit price records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertUnitPrice")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertUnitPrice(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUnitPrice"
            };
            try
            {
                // Decompresses into JsonIncomingUnitPrice.
                var receive = CompressionHelper.DecompressJson<JsonIncomingUnitPrice>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges receive.UnitPrices.
                resp = SyncDatabase.BulkMergeTableData(receive.UnitPrices);
                
            }
            catch (Exception e)
            {
                // Logging runs only when the company's EnableDebugMode is true.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for item serial records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemSerial(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemSerial"
            };
            try
            {
                // The wrapper type is the plural JsonIncomingItemSerials.
                var receive = CompressionHelper.DecompressJson<JsonIncomingItemSerials>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the ItemSerials collection.
                resp = SyncDatabase.BulkMergeTableData(receive.ItemSerials);
                
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Decodes its payload with the same Base64 and decompression steps as the other actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemSerialMongo")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemSerialMongo(JsonTransmitModel data)
        {
            // This is the value returned at the end of the method.
            var resp = new JsonDefaultResponse();
            // The Action value UpsertItemSerialMongo tags any logged error with this endpoint's
            // name.
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemSerialMongo"
            };
            try
            {
                // Deserializes into JsonSyncItemSerialMongo, a Sync-prefixed type rather than one
                // of the JsonIncoming wrappers the other actions use.
                var receive = CompressionHelper.DecompressJson<JsonSyncItemSerialMongo>(Convert.FromBase64String(data.CompressedBase64Str));
            }
            catch (Exception e)
            {
                // The same debug-mode gate applies to logging here.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for misc records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertMisc")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertMisc(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertMisc"
            };
            try
            {
                // Decompresses into JsonIncomingMisc.
                var receive = CompressionHelper.DecompressJson<JsonIncomingMisc>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the Miscs collection.
                resp = SyncDatabase.BulkMergeTableData(receive.Miscs);
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for misc detail records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertMiscDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertMiscDetail(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertMiscDetail"
            };
            try
            {
                // Decompresses into JsonIncomingMiscDetail.
                var receive = CompressionHelper.DecompressJson<JsonIncomingMiscDetail>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges receive.MiscDetails.
                resp = SyncDatabase.BulkMergeTableData(receive.MiscDetails);
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for misc serial records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertMiscSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertMiscSerial(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertMiscSerial"
            };
            try
            {
                // Decompresses into JsonIncomingMiscSerial.
                var receive = CompressionHelper.DecompressJson<JsonIncomingMiscSerial>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the MiscSerials collection.
                resp = SyncDatabase.BulkMergeTableData(receive.MiscSerials);
                
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for item transaction records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemTran")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemTran(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemTran"
            };
            try
            {
                // Decompresses into JsonIncomingItemTran.
                var receive = CompressionHelper.DecompressJson<JsonIncomingItemTran>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges receive.ItemTrans.
                resp = SyncDatabase.BulkMergeTableData(receive.ItemTrans);
                
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }
        

        /// <summary>
        /// Uses the decode-and-merge flow for adjustment type records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertAdjustmentType")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertAdjustmentType(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertAdjustmentType"
            };
            try
            {
                // Decompresses into JsonIncomingAdjustmentType.
                var receive = CompressionHelper.DecompressJson<JsonIncomingAdjustmentType>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the AdjustmentTypes collection.
                resp = SyncDatabase.BulkMergeTableData(receive.AdjustmentTypes);
                
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        
        /// <summary>
        /// Uses the decode-and-merge flow for adjustment records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertAdjustment")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertAdjustment(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertAdjustment"
            };
            try
            {
                // Decompresses into JsonIncomingAdjustment.
                var receive = CompressionHelper.DecompressJson<JsonIncomingAdjustment>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges receive.Adjustments.
                resp = SyncDatabase.BulkMergeTableData(receive.Adjustments);
                
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Uses the decode-and-merge flow for adjustment serial records.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertAdjustmentSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertAdjustmentSerial(JsonTransmitModel data)
        {
            // Stays the default response on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertAdjustmentSerial"
            };
            try
            {
                // Decompresses into JsonIncomingAdjustmentSerial.
                var receive = CompressionHelper.DecompressJson<JsonIncomingAdjustmentSerial>(Convert.FromBase64String(data.CompressedBase64Str));
                // Merges the AdjustmentSerials collection.
                resp = SyncDatabase.BulkMergeTableData(receive.AdjustmentSerials);
                
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {   
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data",  $"Error: [{e.Message}]");
                }
            }

            // Replies with HTTP 200 whether the merge succeeded or not.
            return new JsonResult(resp);
        }
    }
}
