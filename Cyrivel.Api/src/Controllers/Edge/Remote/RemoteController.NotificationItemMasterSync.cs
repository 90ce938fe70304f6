/*
 * Serves a set of authorized GET endpoints that give a remote client incremental or full copies of
 * sync tables: warehouse price type maps, notifications with their extensions, messages,
 * warehouses and recipients, user notifications, item masters with their extension and alternate
 * tables, user SKU maps and SKU barcode maps. Every action passes lastSyncDate and fullSync
 * unchanged to a matching SyncDatabase query, puts the rows in its own JsonSync response type, and
 * sets Success and Message. A null or empty result and a thrown exception both give Success false,
 * and only Message tells them apart. Exceptions are logged through LogHelper only when the user's
 * company has debug mode on. The SyncDatabase.CompressedTransmission flag, read after the query,
 * decides whether the response object is sent as is or through CompressionHelper.CompressJson.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Middleware;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Remote {
    public partial class RemoteController : ControllerBase {

        /// <summary>
        /// Returns warehouse price type map rows for a sync. The route is GetWarehousePriceTypeMap,
        /// and the API explorer visibility follows the shared IgnoreApi value. lastSyncDate and
        /// fullSync come from the request and are not checked here; what they select is left to
        /// SyncDatabase.GetWarehousePriceTypeMap.
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetWarehousePriceTypeMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetWarehousePriceTypeMap(DateTime lastSyncDate, bool fullSync) {

            // The response starts with default values, so its list stays unset on every path that
            // does not reach the success branch.
            JsonSyncWarehousePriceTypeMap resp = new();
            // The logger records client IP, user name and action name for later use. It is built
            // before the try block, so anything thrown while building it is not handled by the
            // catch below. It is only written to inside that catch.
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetWarehousePriceTypeMap"
            };
            try {
                // Both arguments go through unchanged; this action does not compare or adjust
                // dates.
                var l = await SyncDatabase.GetWarehousePriceTypeMap(lastSyncDate, fullSync);

                // A null result and a result with zero rows both go to the else branch. For
                // example, a query that returns 4 rows gives Success true with 4 entries, and one
                // that returns 0 rows gives Success false.
                if (l != null && l.ToList().Count != 0) {
                    resp.WarehousePriceTypeMaps = l.ToList();
                    resp.Success = true;
                } else {
                    // An empty result is reported as Success false with a fixed text, so a caller
                    // must read Message to tell "nothing to sync" apart from a failure.
                    resp.Success = false;
                    resp.Message = "No warehouse price type found";
                }
            } catch (Exception e) {
                resp.Success = false;
                // On failure the raw exception message goes back to the caller in Message, and no
                // row list is set.
                resp.Message = e.Message;
                // The error is written to the log only when the user's company has EnableDebugMode
                // set. It is logged under the company id with the category "Data" and the message
                // in square brackets.
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            // The flag is read after the try/catch. The same compression choice therefore applies
            // to success, empty and error responses.
            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns notification rows from SyncDatabase.GetNotifications, placed in
        /// JsonSyncNotification.Notifications. The flow is the same as the warehouse price type
        /// action: null or empty gives Success false with "No notification found", an exception
        /// gives Success false with its message, and logging depends on debug mode.
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetNotification")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetNotification(DateTime lastSyncDate, bool fullSync) {

            JsonSyncNotification resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetNotification"
            };
            try {
                var l = await SyncDatabase.GetNotifications(lastSyncDate, fullSync);

                // Only a result with at least one row counts as success; a null result is handled
                // here and never reaches ToList.
                if (l != null && l.ToList().Count != 0) {
                    resp.Notifications = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No notification found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns notification extension rows from SyncDatabase.GetNotificationExts, placed in
        /// NotificationExts. Success and failure follow the same shape as the other sync actions,
        /// with "No notification extension found" for an empty result.
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetNotificationExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetNotificationExt(DateTime lastSyncDate, bool fullSync) {

            JsonSyncNotificationExt resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetNotificationExt"
            };
            try {
                var l = await SyncDatabase.GetNotificationExts(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    resp.NotificationExts = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No notification extension found";
                }
            } catch (Exception e) {
                resp.Success = false;
                // The exception text is passed to the client as it is, in Message.
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns notification message rows from SyncDatabase.GetNotificationMessages, placed in
        /// NotificationMessages. An empty or null result gives "No notification message found" with
        /// Success false.
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetNotificationMessage")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetNotificationMessage(DateTime lastSyncDate, bool fullSync) {

            JsonSyncNotificationMessage resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetNotificationMessage"
            };
            try {
                var l = await SyncDatabase.GetNotificationMessages(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    resp.NotificationMessages = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No notification message found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            // Whether compression is used does not depend on the outcome of the query above.
            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns notification warehouse rows from SyncDatabase.GetNotificationWarehouses, placed
        /// in NotificationWarehouses. Both lastSyncDate and fullSync are forwarded as received, and
        /// an empty result gives "No notification warehouse found".
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetNotificationWarehouse")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetNotificationWarehouse(DateTime lastSyncDate, bool fullSync) {

            JsonSyncNotificationWarehouse resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetNotificationWarehouse"
            };
            try {
                var l = await SyncDatabase.GetNotificationWarehouses(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    resp.NotificationWarehouses = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No notification warehouse found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                // Logging depends on the company setting checked when the error occurs. With debug
                // mode off, the only trace of the failure is the Message sent back.
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns notification warehouse recipient rows from
        /// SyncDatabase.GetNotificationWarehouseRecipients, placed in
        /// NotificationWarehouseRecipients. For an empty result the message is the shorter "No
        /// notification recipient found".
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetNotificationWarehouseRecipient")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetNotificationWarehouseRecipient(DateTime lastSyncDate, bool fullSync) {

            JsonSyncNotificationWarehouseRecipient resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetNotificationWarehouseRecipient"
            };
            try {
                var l = await SyncDatabase.GetNotificationWarehouseRecipients(lastSyncDate, fullSync);

                // For example, 2 recipient rows give Success true with a two-entry
                // NotificationWarehouseRecipients list.
                if (l != null && l.ToList().Count != 0) {
                    resp.NotificationWarehouseRecipients = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No notification recipient found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns user notification rows from SyncDatabase.GetUserNotifications, placed in
        /// UserNotifications. An empty result gives Success false with "No user notification
        /// found", and an exception gives Success false with the exception text.
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetUserNotification")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetUserNotification(DateTime lastSyncDate, bool fullSync) {

            JsonSyncUserNotification resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetUserNotification"
            };
            try {
                var l = await SyncDatabase.GetUserNotifications(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    resp.UserNotifications = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No user notification found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            // The payload is either the plain JsonSyncUserNotification or what CompressJson
            // produces from it, and either one is wrapped in a JsonResult.
            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns item master rows from SyncDatabase.GetItemMasters, placed in
        /// JsonSyncItemMasters.ItemMasters. An empty result gives "No item master found", and
        /// errors are handled as in the other actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetItemMaster")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemMaster(DateTime lastSyncDate, bool fullSync) {

            JsonSyncItemMasters resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemMaster"
            };
            try {
                var l = await SyncDatabase.GetItemMasters(lastSyncDate, fullSync);

                // A null result and an empty list lead to the same response, so a client cannot
                // tell them apart.
                if (l != null && l.ToList().Count != 0) {
                    resp.ItemMasters = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No item master found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns item master extension rows from SyncDatabase.GetItemMasterExts, placed in
        /// ItemMasterExts. For a null or zero-row result the message is "No item master extension
        /// found".
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetItemMasterExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemMasterExt(DateTime lastSyncDate, bool fullSync) {

            JsonSyncItemMasterExt resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemMasterExt"
            };
            try {
                var l = await SyncDatabase.GetItemMasterExts(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    resp.ItemMasterExts = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No item master extension found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                // Logging happens only under debug mode, and the log entry carries the company id
                // taken from the user service.
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns item master alternate rows from SyncDatabase.GetItemMasterAlts, placed in
        /// ItemMasterAlts. An empty result gives "No item master alternate found", and an exception
        /// gives its message.
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetItemMasterAlt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemMasterAlt(DateTime lastSyncDate, bool fullSync) {

            JsonSyncItemMasterAlt resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemMasterAlt"
            };
            try {
                var l = await SyncDatabase.GetItemMasterAlts(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    resp.ItemMasterAlts = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No item master alternate found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            // If compressed transmission is on, this also holds for the empty and error replies.
            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns item master alternate extension rows from SyncDatabase.GetItemMasterAltExts,
        /// placed in ItemMasterAltExts. An empty result gives "No item master alternate extension
        /// found".
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetItemMasterAltExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemMasterAltExt(DateTime lastSyncDate, bool fullSync) {

            JsonSyncItemMasterAltExt resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemMasterAltExt"
            };
            try {
                var l = await SyncDatabase.GetItemMasterAltExts(lastSyncDate, fullSync);

                // One row is enough for Success true; no row count or paging limit is applied
                // here.
                if (l != null && l.ToList().Count != 0) {
                    resp.ItemMasterAltExts = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No item master alternate extension found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns user SKU map rows from SyncDatabase.GetUserSkuMap, placed in UserSkuMaps. An
        /// empty or null result gives Success false with "No user sku map found".
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetUserSkuMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetUserSkuMap(DateTime lastSyncDate, bool fullSync) {

            JsonSyncUserSkuMap resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetUserSkuMap"
            };
            try {
                var l = await SyncDatabase.GetUserSkuMap(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    resp.UserSkuMaps = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No user sku map found";
                }
            } catch (Exception e) {
                // Success is set to false before Message, so the failure response is complete even
                // if the debug check below throws.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

        /// <summary>
        /// Returns SKU barcode map rows from SyncDatabase.GetSkuBarcodeMaps, placed in the
        /// SkuBarcodeMap property of JsonSyncSkuBarcodeMap. An empty result gives "No sku barcode
        /// map found".
        /// </summary>
        [Authorize]
        [SwaggerOperation( Summary = "API to login and retrieve token")]
        [Route("GetSkuBarcodeMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetSkuBarcodeMap(DateTime lastSyncDate, bool fullSync) {

            JsonSyncSkuBarcodeMap resp = new();
            LogHelper Logger = new LogHelper() {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSkuBarcodeMap"
            };
            try {
                var l = await SyncDatabase.GetSkuBarcodeMaps(lastSyncDate, fullSync);

                if (l != null && l.ToList().Count != 0) {
                    // The rows go into SkuBarcodeMap. Clients read this list under that name,
                    // which differs from the plural property names used by the other responses.
                    resp.SkuBarcodeMap = l.ToList();
                    resp.Success = true;
                } else {
                    resp.Success = false;
                    resp.Message = "No sku barcode map found";
                }
            } catch (Exception e) {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }

            // This is the same compression branch as in every action in this class.
            if (SyncDatabase.CompressedTransmission) {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            } else
                return new JsonResult(resp);

        }

    }

}
