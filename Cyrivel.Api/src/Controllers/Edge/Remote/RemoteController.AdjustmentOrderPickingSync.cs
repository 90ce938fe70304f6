/*
 * Gives an authenticated client one HTTP GET sync action per record kind, each reading
 * lastSyncDate and fullSync from the query string and returning the matching rows from
 * SyncDatabase. Every action runs the same steps in the same order: build a typed response and a
 * LogHelper, await one SyncDatabase query, mark Success true only when rows came back, turn any
 * exception into Success false with its message, then return the body compressed when
 * SyncDatabase.CompressedTransmission is set. The actions share only the injected _userService and
 * SyncDatabase and keep no state of their own between requests, so a client may call them in any
 * order. None of them calls a common helper, so a change to the pattern has to be made in every
 * action.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Returns misc detail rows for a client sync. The two query values are passed to
        /// SyncDatabase unchanged, so how they limit the rows is decided there and not in this
        /// controller. ApiExplorerSettings takes its flag from the class's IgnoreApi member, so
        /// whether these routes show in generated API docs is set in one place for all actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMiscDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetMiscDetail(DateTime lastSyncDate, bool fullSync)
        {
            // Created before the try so that the catch block and the compression step both have a
            // response object to fill and return, whatever happens in between.
            var resp = new JsonSyncMiscDetail();
            // Used only in the catch, yet built up front. Because this runs outside the try, an
            // exception while reading the client address or the username is not turned into a
            // Success false reply and leaves the action instead.
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMiscDetail"
            };
            try
            {
                // Awaited inside the try, so an exception from the query surfaces in the catch
                // below and reaches the client through Message.
                var j_misc_detail = await SyncDatabase.GetMiscDetails(lastSyncDate, fullSync);
                // A null result and an empty one are handled alike. ToList runs here for the count
                // and again on the next line, so the returned sequence is enumerated twice.
                if (j_misc_detail != null && j_misc_detail.ToList().Count != 0)
                {
                    resp.MiscDetails = j_misc_detail.ToList();
                    resp.Success = true;
                }
                else
                {
                    // An empty result and a caught exception both leave Success false. A client
                    // can tell them apart only by Message, which here is fixed text rather than an
                    // exception message.
                    resp.Success = false;
                    resp.Message = "No misc detail found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                // Logging depends on the company's EnableDebugMode, so with the flag off the
                // failure shows only in the response. Only e.Message is written, wrapped as Error:
                // [text], with no stack trace. These user-service calls run inside the catch, so
                // an exception from them is not caught here.
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // Checked after the try/catch, so empty and failed responses are compressed the same
            // way as full ones. Whatever CompressJson returns is serialized in place of the plain
            // response object, so the body's shape depends on this setting.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            // Every path ends in a JsonResult with no status code set, so the HTTP status is 200
            // even when Success is false. Callers have to read Success to detect a failure.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same steps as GetMiscDetail, but for misc serial rows placed in MiscSerials. Only the
        /// query method, the response type and the empty-result message differ.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMiscSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetMiscSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncMiscSerial();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMiscSerial"
            };
            try
            {
                var j_misc_serial = await SyncDatabase.GetMiscSerials(lastSyncDate, fullSync);
                if (j_misc_serial != null && j_misc_serial.ToList().Count != 0)
                {
                    // The list stored in the response comes from its own ToList call, not from the
                    // list built for the count check above.
                    resp.MiscSerials = j_misc_serial.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No misc serial found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                // Reached only when the query or the list building throws. The empty-result branch
                // above is not logged, even with debug mode on.
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns item transaction rows in ItemTrans. Its checks, error handling and compression
        /// are the same as in the misc actions above.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemTran")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetItemTran(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncItemTran();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemTran"
            };
            try
            {
                // The controller takes the same path whether fullSync is true or false. Only the
                // data layer reacts to the flag.
                var j_item_tran = await SyncDatabase.GetItemTransactions(lastSyncDate, fullSync);
                if (j_item_tran != null && j_item_tran.ToList().Count != 0)
                {
                    resp.ItemTrans = j_item_tran.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No item transaction found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }
            
        /// <summary>
        /// Returns adjustment type rows in a JsonSyncAdjustmentType response, with the rows in
        /// AdjustmentTypes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAdjustmentType")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetAdjustmentType(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncAdjustmentType();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAdjustmentType"
            };
            try
            {
                var j_adjustment_type = await SyncDatabase.GetAdjustmentType(lastSyncDate, fullSync);
                if (j_adjustment_type != null && j_adjustment_type.ToList().Count != 0)
                {
                    resp.AdjustmentTypes = j_adjustment_type.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Example: if the query yields zero rows, the client gets Success false,
                    // Message "No adjustment type found", and AdjustmentTypes left at whatever the
                    // response class sets it to on construction.
                    resp.Success = false;
                    resp.Message = "No adjustment type found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns adjustment rows in Adjustments. Its serials and their images are served by the
        /// two actions that follow, each as a separate request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAdjustment")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetAdjustment(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncAdjustment();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAdjustment"
            };
            try
            {
                var j_adjustment = await SyncDatabase.GetAdjustments(lastSyncDate, fullSync);
                if (j_adjustment != null && j_adjustment.ToList().Count != 0)
                {
                    resp.Adjustments = j_adjustment.ToList();
                    // Success is set only after the list is assigned. If ToList throws partway,
                    // the catch reports a failure and the response carries no rows from this call.
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No adjustment found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns adjustment serial rows in AdjustmentSerials, using the same lastSyncDate and
        /// fullSync handling as the adjustment action above.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAdjustmentSerial")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetAdjustmentSerial(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncAdjustmentSerial();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAdjustmentSerial"
            };
            try
            {
                var j_adjustment_serial = await SyncDatabase.GetAdjustmentSerials(lastSyncDate, fullSync);
                if (j_adjustment_serial != null && j_adjustment_serial.ToList().Count != 0)
                {
                    resp.AdjustmentSerials = j_adjustment_serial.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No adjustment serial found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns adjustment serial image rows in AdjustmentSerialImages. The optional compression
        /// below is the only control this action applies to the size of the body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAdjustmentSerialImage")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetAdjustmentSerialImage(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncAdjustmentSerialImage();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAdjustmentSerialImage"
            };
            try
            {
                var j_adjustment_serial_image = await SyncDatabase.GetAdjustmentSerialImages(lastSyncDate, fullSync);
                if (j_adjustment_serial_image != null && j_adjustment_serial_image.ToList().Count != 0)
                {
                    resp.AdjustmentSerialImages = j_adjustment_serial_image.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No adjustment serial image found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns API retry rows in ApiRetries, following the same success, empty and error rules
        /// as every other action here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetApiRetry")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetApiRetry(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncApiRetry();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetApiRetry"
            };
            try
            {
                var j_api_retry = await SyncDatabase.GetApiRetry(lastSyncDate, fullSync);
                if (j_api_retry != null && j_api_retry.ToList().Count != 0)
                {
                    resp.ApiRetries = j_api_retry.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No api retry found";
                }

            }
            catch (Exception e)
            {
                // The exception text goes into the response unchanged, so the client sees the same
                // message that debug logging would record.
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns order rows in Orders. Order extensions, details and detail extensions each come
        /// from their own action below, so a client needs several requests to assemble full orders.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetOrder")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetOrder(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncOrder();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrder"
            };
            try
            {
                var j_order = await SyncDatabase.GetOrders(lastSyncDate, fullSync);
                // Example: a result of 5 orders gives Success true and Orders with 5 entries. This
                // action sets no Message on that path.
                if (j_order != null && j_order.ToList().Count != 0)
                {
                    resp.Orders = j_order.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No order found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns order extension rows in OrderExts. Its empty-result message is the same text
        /// GetOrder uses, so Message alone does not show which of the two came back empty.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetOrderExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetOrderExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncOrderExt();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrderExt"
            };
            try
            {
                var j_order_ext = await SyncDatabase.GetOrderExts(lastSyncDate, fullSync);
                if (j_order_ext != null && j_order_ext.ToList().Count != 0)
                {
                    resp.OrderExts = j_order_ext.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No order found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns order detail rows in OrderDetails, with the same request handling and
        /// compression as the order action above.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetOrderDetail")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetOrderDetail(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncOrderDetail();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrderDetail"
            };
            try
            {
                var j_order_detail = await SyncDatabase.GetOrderDetails(lastSyncDate, fullSync);
                // As elsewhere, a query that yields nothing gives a failed response rather than a
                // successful one with an empty list.
                if (j_order_detail != null && j_order_detail.ToList().Count != 0)
                {
                    resp.OrderDetails = j_order_detail.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No order detail found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns order detail extension rows in OrderDetailExts, following the same steps as the
        /// other order actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetOrderDetailExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetOrderDetailExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncOrderDetailExt();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrderDetailExt"
            };
            try
            {
                var j_order_detail_ext = await SyncDatabase.GetOrderDetailExts(lastSyncDate, fullSync);
                if (j_order_detail_ext != null && j_order_detail_ext.ToList().Count != 0)
                {
                    resp.OrderDetailExts = j_order_detail_ext.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No order detail extension found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns picking rows in Pickings and is the last action in this part of the controller.
        /// Its steps match the rest, so changes to the shared pattern belong here too.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPicking")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [HttpGet]
        public async Task<JsonResult> GetPicking(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncPicking();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetPicking"
            };
            try
            {
                // Like the other actions, this one passes lastSyncDate and fullSync through
                // unchanged, so any range check on them happens in SyncDatabase.
                var j_picking = await SyncDatabase.GetPicking(lastSyncDate, fullSync);
                if (j_picking != null && j_picking.ToList().Count != 0)
                {
                    resp.Pickings = j_picking.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No picking found";
                }

            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The compression check runs even after an exception, so a client with compression on
            // receives failure replies in compressed form as well.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }
    }
}
