/*
 * Receives compressed batches of records from an edge client and writes each batch into one table
 * through the sync layer, with one POST endpoint per record type. Every action follows the same
 * path: the body's CompressedBase64Str is Base64-decoded, decompressed and deserialized into a
 * type-specific incoming wrapper, and that wrapper's collection is handed to
 * SyncDatabase.BulkMergeTableData. The actions share only the partial class's user service, which
 * supplies the log context and the debug switch. Any exception during decoding or merging is
 * caught and, if debug mode is on, logged, and the caller still gets a JSON reply built from the
 * response object.
 */
using System;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Cyrivel.Core.V2.Logics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        /// <summary>
        /// Every endpoint in this file uses the class-level IgnoreApi setting to decide whether the
        /// API explorer, and so Swagger, lists it, so changing that constant changes all of them
        /// together.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertVendorExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertVendorExt([FromBody] JsonTransmitModel data)
        {
            // Created before the try so that if decoding or merging throws, the action still
            // returns this untouched default object. The JsonResult sets no status code, so the
            // reply goes out as 200 on both the success and the failure path, and only its body
            // tells them apart.
            var resp = new JsonDefaultResponse();
            // This log context is filled for every request but used only on the error path. These
            // reads run outside the try, so an exception from the remote address or the user
            // service here is not handled by the catch below.
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertVendorExt"
            };
            try
            {
                // Three steps in one expression. Convert.FromBase64String turns the transmitted
                // text into bytes, throwing FormatException on malformed Base64 and
                // ArgumentNullException on a null string. CompressionHelper then restores the JSON
                // and deserializes it as JsonIncomingVendorExt.
                var dec = CompressionHelper.DecompressJson<JsonIncomingVendorExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // Only the VendorExts collection of the wrapper is forwarded. The merge result
                // replaces the default response, so on success the client receives whatever
                // BulkMergeTableData reported.
                resp = SyncDatabase.BulkMergeTableData(dec.VendorExts);
            }
            catch (Exception e)
            {
                // The debug flag is read from the caller's company at the moment of failure. With
                // the flag off, the error is swallowed without a trace and the client sees only
                // the default response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only the exception message is recorded, under the "Data" category and the
                    // caller's company id. This call sits outside any try, so if logging itself
                    // fails, that exception leaves the action.
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Same contract as UpsertVendorExt: it takes a JsonTransmitModel and answers with a
        /// JsonResult. It differs only in the wrapper type it decodes and the collection it
        /// forwards.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertWarehousePriceTypeMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertWarehousePriceTypeMap([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertWarehousePriceTypeMap"
            };
            try
            {
                // The decoded bytes must decompress to JSON shaped as
                // JsonIncomingWarehousePriceTypeMap. Any failure in that chain lands in the catch,
                // and resp keeps its default value.
                var dec = CompressionHelper.DecompressJson<JsonIncomingWarehousePriceTypeMap>(Convert.FromBase64String(data.CompressedBase64Str));
                // An empty or missing WarehousePriceTypeMaps collection is not checked here and is
                // passed to BulkMergeTableData as is.
                resp = SyncDatabase.BulkMergeTableData(dec.WarehousePriceTypeMaps);
            }
            catch (Exception e)
            {
                // For example, a body whose text is not valid Base64 raises FormatException at the
                // decoding step. With EnableDebugMode true, the log receives "Error: [" followed
                // by that message and "]"; with it false, nothing is written.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// First of six notification-related endpoints here: Notification, NotificationExt,
        /// NotificationMessage, NotificationWarehouse, NotificationWarehouseRecipient and
        /// UserNotification. Each one syncs its table independently, and nothing in this controller
        /// orders them, so any ordering between these tables is left to the caller.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertNotification")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertNotification([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertNotification"
            };
            try
            {
                // The payload must be a JsonIncomingNotification. Sending another endpoint's
                // wrapper here is not detected by the controller; the outcome depends on how the
                // deserializer maps the JSON.
                var dec = CompressionHelper.DecompressJson<JsonIncomingNotification>(Convert.FromBase64String(data.CompressedBase64Str));
                // Notifications is the only member of the wrapper used; any other data in the
                // decoded payload is ignored by this action.
                resp = SyncDatabase.BulkMergeTableData(dec.Notifications);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Handles the extension rows of notifications as a separate upload from
        /// UpsertNotification, so the two tables can be synced in separate calls.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertNotificationExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertNotificationExt([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertNotificationExt"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingNotificationExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // NotificationExts goes to the bulk merge as one batch. A failure partway through
                // surfaces here as a caught exception, and the reply is then the default response
                // rather than a partial result.
                resp = SyncDatabase.BulkMergeTableData(dec.NotificationExts);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Message rows travel in their own compressed payload, so a client that changes only
        /// messages can send just this batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertNotificationMessage")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertNotificationMessage([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertNotificationMessage"
            };
            try
            {
                // The decoding chain is identical to the other actions; only the generic argument
                // JsonIncomingNotificationMessage changes. Adding a new endpoint means pairing a
                // new wrapper type with its collection property.
                var dec = CompressionHelper.DecompressJson<JsonIncomingNotificationMessage>(Convert.FromBase64String(data.CompressedBase64Str));
                resp = SyncDatabase.BulkMergeTableData(dec.NotificationMessages);
            }
            catch (Exception e)
            {
                // The company lookup happens again inside the catch. If that lookup throws, the
                // exception escapes this handler.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Links notifications to warehouses, uploaded as its own table batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertNotificationWarehouse")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertNotificationWarehouse([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertNotificationWarehouse"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingNotificationWarehouse>(Convert.FromBase64String(data.CompressedBase64Str));
                // The NotificationWarehouses list is passed whole, and this action performs no
                // per-record validation before the merge.
                resp = SyncDatabase.BulkMergeTableData(dec.NotificationWarehouses);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Recipient rows for a notification and warehouse pair, sent as their own batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertNotificationWarehouseRecipient")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertNotificationWarehouseRecipient([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertNotificationWarehouseRecipient"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingNotificationWarehouseRecipient>(Convert.FromBase64String(data.CompressedBase64Str));
                // Whatever BulkMergeTableData returns for NotificationWarehouseRecipients becomes
                // the response body unchanged.
                resp = SyncDatabase.BulkMergeTableData(dec.NotificationWarehouseRecipients);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Per-user notification rows use the same decode, merge and reply flow as the other
        /// notification endpoints.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertUserNotification")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertUserNotification([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserNotification"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingUserNotification>(Convert.FromBase64String(data.CompressedBase64Str));
                // UserNotifications is forwarded without filtering by the calling user, so any
                // rows in the payload reach the merge.
                resp = SyncDatabase.BulkMergeTableData(dec.UserNotifications);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// ItemMaster, ItemMasterExt, ItemMasterAlt and ItemMasterAltExt each have their own
        /// endpoint and wrapper. This one uses the plural wrapper name JsonIncomingItemMasters.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemMaster")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemMaster([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemMaster"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingItemMasters>(Convert.FromBase64String(data.CompressedBase64Str));
                // ItemMasters is the collection merged; the wrapper type name and the property
                // name must stay in step with the shape of the client's JSON.
                resp = SyncDatabase.BulkMergeTableData(dec.ItemMasters);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Extension data for items comes in a separate payload from the item rows themselves.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemMasterExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemMasterExt([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemMasterExt"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingItemMasterExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // On success, resp carries the merge outcome for ItemMasterExts; on any exception,
                // it stays at the value set at the top of the method.
                resp = SyncDatabase.BulkMergeTableData(dec.ItemMasterExts);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Alternate item records, uploaded through their own wrapper type.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemMasterAlt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemMasterAlt([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemMasterAlt"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingItemMasterAlt>(Convert.FromBase64String(data.CompressedBase64Str));
                // ItemMasterAlts is handed over in a single call; batching across several
                // requests, if any, is decided by the client.
                resp = SyncDatabase.BulkMergeTableData(dec.ItemMasterAlts);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Extension rows for alternate items use their own wrapper and route.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertItemMasterAltExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertItemMasterAltExt([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemMasterAltExt"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingItemMasterAltExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // Same merge call as the others, with ItemMasterAltExts as its input.
                resp = SyncDatabase.BulkMergeTableData(dec.ItemMasterAltExts);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// User-to-SKU mappings share the decode and merge path of every other endpoint here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertUserSkuMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertUserSkuMap([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertUserSkuMap"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingUserSkuMap>(Convert.FromBase64String(data.CompressedBase64Str));
                // UserSkuMaps is taken from the wrapper and merged as is.
                resp = SyncDatabase.BulkMergeTableData(dec.UserSkuMaps);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// SKU-to-barcode mappings are uploaded as one table batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertSkuBarcodeMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertSkuBarcodeMap([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertSkuBarcodeMap"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingSkuBarcodeMap>(Convert.FromBase64String(data.CompressedBase64Str));
                // The wrapper property is the singular SkuBarcodeMap, unlike the plural names used
                // elsewhere. Renaming either the property or this access means changing both
                // together.
                resp = SyncDatabase.BulkMergeTableData(dec.SkuBarcodeMap);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// SKU-to-warehouse mappings are uploaded as one table batch.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertSkuWarehouseMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertSkuWarehouseMap([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertSkuWarehouseMap"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingSkuWarehouseMap>(Convert.FromBase64String(data.CompressedBase64Str));
                // SkuWarehouseMap is also a singular property name on its wrapper, and it holds
                // the collection passed to the merge.
                resp = SyncDatabase.BulkMergeTableData(dec.SkuWarehouseMap);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// The bin endpoints (BinType, Bin and BinExt) are three separate uploads, each to its own
        /// table.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertBinType")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertBinType([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertBinType"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingBinType>(Convert.FromBase64String(data.CompressedBase64Str));
                // BinTypes is merged independently of the Bin rows; this controller enforces no
                // ordering between the two.
                resp = SyncDatabase.BulkMergeTableData(dec.BinTypes);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Bin rows use the same request shape and the same failure handling as every other action
        /// here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertBin")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertBin([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertBin"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingBin>(Convert.FromBase64String(data.CompressedBase64Str));
                // The Bins collection is forwarded directly; a decode failure before this line
                // means the merge is never attempted.
                resp = SyncDatabase.BulkMergeTableData(dec.Bins);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Extension data for bins, sent separately from the bin rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertBinExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpPost]
        public async Task<JsonResult> UpsertBinExt([FromBody] JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertBinExt"
            };
            try
            {
                var dec = CompressionHelper.DecompressJson<JsonIncomingBinExt>(Convert.FromBase64String(data.CompressedBase64Str));
                // BinExts goes through the same merge helper, and its returned response becomes
                // the reply.
                resp = SyncDatabase.BulkMergeTableData(dec.BinExts);
            }
            catch (Exception e)
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $"Error: [{e.Message}]");
                }
            }

            // As in every action here, this return runs whether or not the try block succeeded.
            return new JsonResult(resp);
        }
    }
}
