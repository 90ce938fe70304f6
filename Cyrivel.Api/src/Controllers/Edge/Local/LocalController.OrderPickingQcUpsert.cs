/*
 * Receives compressed batches of synced rows and writes them to the database, one POST action per
 * table. Each action builds a LogHelper describing the request, base64-decodes the request's
 * CompressedBase64Str, and decompresses that payload into a type-specific wrapper. It then hands
 * the wrapper's row collection to SyncDatabase.BulkMergeTableData, whose return value becomes the
 * JSON response. The actions share no state beyond the injected _userService. Any failure in
 * decoding, decompressing or merging is caught; the client then gets a freshly constructed
 * JsonDefaultResponse, and the error is logged only when the caller's company has EnableDebugMode
 * set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Sync.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Sync;
using Cyrivel.Sync.Helpers;
namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController
    {
        /// <summary>
        /// Accepts a batch of adjustment serial image rows. ApiExplorerSettings(IgnoreApi = true)
        /// hides this action from the generated API description, whatever its SwaggerOperation
        /// summary says. The route is relative to the controller's own route. The same shape
        /// repeats in every action below, so a change to the error or response handling has to be
        /// made in each of them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertAdjustmentSerialImage")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertAdjustmentSerialImage(JsonTransmitModel data)
        {
            // The default response is created before the try block so that a value is always
            // returned. If any step inside the try throws, this is the instance the client
            // receives.
            var resp = new JsonDefaultResponse();
            // The log context is built before the try so the catch block can use it.
            // RemoteIpAddress and the username are read here, outside the try.
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertAdjustmentSerialImage"
            };
            // The whole decode-and-merge sequence is guarded. For example, a CompressedBase64Str
            // that is not valid base64 makes Convert.FromBase64String throw FormatException, and a
            // null string makes it throw ArgumentNullException. In either case the merge never
            // runs and resp stays the default.
            try
            {
                // Base64 decoding must come first because DecompressJson takes raw bytes. The
                // bytes are then decompressed and deserialized into the adjustment-serial-image
                // wrapper.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingAdjustmentSerialImage>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // The merge result replaces the default response, so on success the client sees
                // whatever BulkMergeTableData reports for the AdjustmentSerialImages collection.
                resp = SyncDatabase.BulkMergeTableData(items.AdjustmentSerialImages);
                
            }
            catch (Exception ex)
            {
                // The company is looked up only after a failure. The error is written only when
                // debug mode is enabled; otherwise the exception is dropped without a trace and
                // the client still gets the default response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only ex.Message is recorded, under the "Data" category for the caller's
                    // company. Stack traces and inner exceptions are not included.
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            // JsonResult has no status code set here, so the request completes with the framework
            // default of 200 on both success and failure. Clients have to inspect the body to tell
            // the two apart.
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of API retry rows, following the same decode, merge and optional-log
        /// flow as the adjustment serial image action.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertApiRetry")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertApiRetry(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertApiRetry"
            };
            try
            {
                // Decodes the payload into JsonIncomingApiRetry. A payload compressed from a
                // different wrapper type fails or yields an empty collection, depending on how
                // DecompressJson deserializes.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingApiRetry>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Only the ApiRetries collection of the wrapper is merged.
                resp = SyncDatabase.BulkMergeTableData(items.ApiRetries);
                
            }
            catch (Exception ex)
            {
                // As in every action here, logging depends on the company's EnableDebugMode flag,
                // which is read at the time of the failure.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of order header rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertOrder")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertOrder(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertOrder"
            };
            try
            {
                // Decodes the payload into JsonIncomingOrder.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingOrder>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the Orders collection. The response reflects this single table only; the
                // related extension and detail tables arrive through their own actions.
                resp = SyncDatabase.BulkMergeTableData(items.Orders);
            }
            catch (Exception ex)
            {
                // Errors from the order merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of order extension rows. Like every action in this class, it merges a
        /// single table per request.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertOrderExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertOrderExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertOrderExt"
            };
            try
            {
                // Decodes the payload into JsonIncomingOrderExt.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingOrderExt>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the OrderExts collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.OrderExts);
            }
            catch (Exception ex)
            {
                // Errors from the order extension merge are logged only when debug mode is on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of order detail rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertOrderDetail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertOrderDetail(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertOrderDetail"
            };
            try
            {
                // Decodes the payload into JsonIncomingOrderDetail.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingOrderDetail>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the OrderDetails collection. This action does not touch the Orders
                // collection, so nothing here checks that a matching order header was merged
                // first.
                resp = SyncDatabase.BulkMergeTableData(items.OrderDetails);
            }
            catch (Exception ex)
            {
                // Logging is gated on EnableDebugMode, as in every other action here.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of order detail extension rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertOrderDetailExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertOrderDetailExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertOrderDetailExt"
            };
            try
            {
                // Decodes the payload into JsonIncomingOrderDetailExt.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingOrderDetailExt>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the OrderDetailExts collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.OrderDetailExts);
            }
            catch (Exception ex)
            {
                // Failures are recorded only in debug mode and always produce the default
                // response.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of picking header rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertPicking")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertPicking(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPicking"
            };
            try
            {
                // Decodes the payload into JsonIncomingPicking.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingPicking>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the Pickings collection.
                resp = SyncDatabase.BulkMergeTableData(items.Pickings);
            }
            catch (Exception ex)
            {
                // Errors from the picking merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of picking extension rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertPickingExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertPickingExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPickingExt"
            };
            try
            {
                // Decodes the payload into JsonIncomingPickingExt.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingPickingExt>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the PickingExts collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.PickingExts);
            }
            catch (Exception ex)
            {
                // Errors from this merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of picking detail rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertPickingDetail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertPickingDetail(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPickingDetail"
            };
            try
            {
                // Decodes the payload into JsonIncomingPickingDetail.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingPickingDetail>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the PickingDetails collection. Pickings are not merged here, so the
                // caller decides the order in which the picking tables are sent.
                resp = SyncDatabase.BulkMergeTableData(items.PickingDetails);
            }
            catch (Exception ex)
            {
                // Errors from the picking detail merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of picking detail extension rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertPickingDetailExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertPickingDetailExt(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPickingDetailExt"
            };
            try
            {
                // Decodes the payload into JsonIncomingPickingDetailExt.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingPickingDetailExt>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the PickingDetailExts collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.PickingDetailExts);
            }
            catch (Exception ex)
            {
                // Errors from this merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of picking serial rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertPickingSerial")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertPickingSerial(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPickingSerial"
            };
            try
            {
                // Decodes the payload into JsonIncomingPickingSerial.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingPickingSerial>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the PickingSerials collection.
                resp = SyncDatabase.BulkMergeTableData(items.PickingSerials);
            }
            catch (Exception ex)
            {
                // Errors from the picking serial merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of print queue rows. Its log Action string is spelled differently from
        /// the route name, so log searches must use that exact string.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertPrintingQueue")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertPrintingQueue(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertPritingQueue"
            };
            try
            {
                // The wrapper type here is JsonIncomingPrintQueue, whose name does not follow the
                // route name.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingPrintQueue>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the PrintQueues collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.PrintQueues);
            }
            catch (Exception ex)
            {
                // Errors from the print queue merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of QC reason rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertQcReason")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertQcReason(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertQcReason"
            };
            try
            {
                // Decodes the payload into JsonIncomingQcReason.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingQcReason>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the QcReasons collection.
                resp = SyncDatabase.BulkMergeTableData(items.QcReasons);
            }
            catch (Exception ex)
            {
                // Errors from the QC reason merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of QC order rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertQcOrder")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertQcOrder(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertQcOrder"
            };
            try
            {
                // Decodes the payload into JsonIncomingQcOrder.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingQcOrder>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the QcOrders collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.QcOrders);
            }
            catch (Exception ex)
            {
                // Errors from the QC order merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of QC order serial rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertQcOrderSerial")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertQcOrderSerial(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertQcOrderSerial"
            };
            try
            {
                // Decodes the payload into JsonIncomingQcOrderSerial.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingQcOrderSerial>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the QcOrderSerials collection. QC orders are sent separately through
                // UpsertQcOrder.
                resp = SyncDatabase.BulkMergeTableData(items.QcOrderSerials);
            }
            catch (Exception ex)
            {
                // Errors from this merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of BloomStatus rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertBloomStatus")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertBloomStatus(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertBloomStatus"
            };
            try
            {
                // Decodes the payload into JsonIncomingBloomStatus.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingBloomStatus>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the BloomStatuses collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.BloomStatuses);
            }
            catch (Exception ex)
            {
                // Errors from this merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of QC serial result rows.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertQcSerialResult")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertQcSerialResult(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertQcSerialResult"
            };
            try
            {
                // Decodes the payload into JsonIncomingQcSerialResult.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingQcSerialResult>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the QcSerialResults collection.
                resp = SyncDatabase.BulkMergeTableData(items.QcSerialResults);
            }
            catch (Exception ex)
            {
                // Errors from the QC serial result merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            return new JsonResult(resp);

        }


        /// <summary>
        /// Accepts a batch of receiving rows. It is the last of the per-table actions and follows
        /// the same flow as all the others.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpsertReceiving")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost]
        public async Task<JsonResult> UpsertReceiving(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var logHelper = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertReceiving"
            };
            try
            {
                // Decodes the payload into JsonIncomingReceiving.
                var items =
                    CompressionHelper
                        .DecompressJson<JsonIncomingReceiving>(
                            Convert.FromBase64String(data.CompressedBase64Str));

                // Merges the Receivings collection and returns its result.
                resp = SyncDatabase.BulkMergeTableData(items.Receivings);
            }
            catch (Exception ex)
            {
                // Errors from the receiving merge are logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    await logHelper.LogAsync(_userService.GetUserCompanyId(), "Data", $@"Error: [{ex.Message}]");
                }
            }
            // The default response is returned unchanged when the receiving merge failed.
            return new JsonResult(resp);

        }


    }
}
