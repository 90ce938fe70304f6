using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Data.Common;
using Cyrivel.Data.Sync;

namespace Cyrivel.Api.Controllers.Edge.Local
{
    public partial class LocalController : ControllerBase
    {
        #region Currency

        /// <summary>
        /// Api to add or update currency
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertCurrency")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertCurrency(JsonTransmitModel data)
        {
            // This default response is created before the try block so the method always has a
            // value to return. If decoding, decompression or the merge throws, the caller receives
            // this object unchanged rather than an error status.
            var resp = new JsonDefaultResponse();

            // The log context is built before the try block so the catch can use it. Controller
            // and Action are fixed strings that identify the endpoint in the stored log. The
            // Action value matches the route name.
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCurrency"
            };
            try
            {
                // The payload is base64 text wrapping compressed JSON. Convert.FromBase64String
                // throws on text that is not valid base64 and on a null string. Either exception
                // lands in the catch below, and the request ends with the default response.
                var curr =
                    CompressionHelper.DecompressJson<JsonIncomingCurrency>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The merge runs only after the whole payload has been decoded and decompressed. A
                // malformed batch therefore never reaches the database through this method, and no
                // partial list is merged from it.
                resp = SyncDatabase.BulkMergeTableData(curr.Currencies);
            }
            catch (Exception ex)
            {
                // Errors are recorded only when the caller's company has debug mode enabled. With
                // it off, the exception is discarded and nothing about the failure is kept. The
                // company lookup runs inside the catch, so an exception thrown by it leaves this
                // method.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    // Only the exception message is stored, inside square brackets. The stack
                    // trace and any inner exception are not written.
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // The same JsonResult wrapper is returned on success and on a swallowed failure.
            // Callers must inspect the response body, not only the HTTP status, to tell them
            // apart.
            return new JsonResult(resp);
        }

        #endregion

        #region Condition

        /// <summary>
        /// Api to add or update condition
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertCondition")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]

        public async Task<JsonResult> UpsertCondition(JsonTransmitModel data)
        {
            // As in UpsertCurrency, the default response is what the caller receives if anything
            // in the try block throws.
            var resp = new JsonDefaultResponse();
            // The log context must exist before the try block because the catch uses it. Its
            // Action names this route.
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCondition"
            };

            try
            {
                // The decode order is fixed: base64 to bytes, then decompression and
                // deserialization into JsonIncomingCondition. Invalid input stops here, before any
                // database work.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingCondition>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the Conditions list of the decoded batch is merged. Other data in the
                // payload is ignored.
                resp = SyncDatabase.BulkMergeTableData(incoming.Conditions);
            }
            catch (Exception ex)
            {
                // Failures are recorded only under company debug mode. Otherwise they leave no
                // trace.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region transferType

        /// <summary>
        /// Api to add or update TransferType
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertTransferType")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertTransferType(JsonTransmitModel data)
        {
            // The default response is returned unchanged if decoding or merging fails.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertTransferType"
            };
            try
            {
                // The batch is deserialized as JsonIncomingTransferType. Invalid base64 or
                // compressed data throws here, before the merge.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingTransferType>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The merge reads the singular TransferType property of the decoded batch.
                resp = SyncDatabase.BulkMergeTableData(incoming.TransferType);
            }
            catch (Exception ex)
            {
                // Failures are logged only when debug mode is on for the caller's company.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }


        #endregion

        #region ItemGroup

        /// <summary>
        /// Api to add or update ItemGroup
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertItemGroup")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertItemGroup(JsonTransmitModel data)
        {
            // This default response is what the caller gets when an exception is swallowed below.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemGroup"
            };
            try
            {
                // The batch is decoded as JsonIncomingItemGroup. Any decoding error skips the
                // merge.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingItemGroup>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the ItemGroups list is passed to the bulk merge.
                resp = SyncDatabase.BulkMergeTableData(incoming.ItemGroups);
            }
            catch (Exception ex)
            {
                // Failures are logged only under company debug mode. Just the message text is
                // kept.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region ItemGroupExt

        /// <summary>
        /// Api to add or update ItemGroupExt
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertItemGroupExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertItemGroupExt(JsonTransmitModel data)
        {
            // The default response is returned when the try block throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemGroupExt"
            };
            try
            {
                // The batch is decoded as JsonIncomingItemGroupExt. Invalid input stops before the
                // database step.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingItemGroupExt>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The ItemGroupExts list is merged as one batch.
                resp = SyncDatabase.BulkMergeTableData(incoming.ItemGroupExts);
            }
            catch (Exception ex)
            {
                // Failures are recorded only when the company has debug mode enabled.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region ItemSize

        /// <summary>
        /// Api to add or update ItemSize
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertItemSize")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertItemSize(JsonTransmitModel data)
        {
            // The default response is returned unchanged on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemSize"
            };
            try
            {
                // The batch is decoded as JsonIncomingItemSize. A decoding error means the merge
                // is never called.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingItemSize>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the ItemSizes list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.ItemSizes);
            }
            catch (Exception ex)
            {
                // Failures are logged only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region ItemSubGrp

        /// <summary>
        /// Api to add or update ItemSubGroup
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertItemSubGroup")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertItemSubGroup(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemSubGroup"
            };
            try
            {
                // The batch is decoded as JsonIncomingItemSubGroup. Decoding must succeed before
                // the merge runs.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingItemSubGroup>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // This list is merged as a whole. The outcome is whatever BulkMergeTableData
                // returns for the batch.
                resp = SyncDatabase.BulkMergeTableData(incoming.ItemSubGrps);
            }
            catch (Exception ex)
            {
                // Failures are logged only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Api to add or update ItemSubGroup
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertItemSubGroup2")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertItemSubGroup2(JsonTransmitModel data)
        {
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertItemSubGroup2"
            };
            try
            {
                // A payload built for UpsertItemSubGroup may not deserialize the same way here,
                // because the target type differs from the one on the other sub-group route.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingItemSubGroup2>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // UpsertItemSubGroup2 decodes into JsonIncomingItemSubGroup2 but reads a property
                // with the same name, ItemSubGrps, as UpsertItemSubGroup. The payload shape is
                // chosen by the incoming type, so the two routes are not interchangeable for the
                // same batch.
                resp = SyncDatabase.BulkMergeTableData(incoming.ItemSubGrps);
            }
            catch (Exception ex)
            {
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region CustomerGroup

        /// <summary>
        /// Api to add or update CustomerGroup
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertCustomerGroup")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertCustomerGroup(JsonTransmitModel data)
        {
            // The default response is returned if decoding or merging throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCustomerGroup"
            };
            try
            {
                // The batch is decoded as JsonIncomingCustomerGroup.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingCustomerGroup>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The merge reads the CustomerGrps property.
                resp = SyncDatabase.BulkMergeTableData(incoming.CustomerGrps);
            }
            catch (Exception ex)
            {
                // Failures are logged only when debug mode is enabled for the caller's company.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region Customer

        /// <summary>
        /// Api to add or update Customer
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertCustomer")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertCustomer(JsonTransmitModel data)
        {
            // The default response is returned unchanged on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCustomer"
            };
            try
            {
                // The batch is decoded as JsonIncomingCustomer. Invalid input stops here, before
                // the merge.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingCustomer>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the Customers list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.Customers);
            }
            catch (Exception ex)
            {
                // Failures are recorded only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region CustomerExt

        /// <summary>
        /// Api to add or update CustomerExt
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertCustomerExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertCustomerExt(JsonTransmitModel data)
        {
            // The default response is returned if anything below throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCustomerExt"
            };
            try
            {
                // The batch is decoded as JsonIncomingCustomerExt.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingCustomerExt>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The CustomerExts list is merged as one batch.
                resp = SyncDatabase.BulkMergeTableData(incoming.CustomerExts);
            }
            catch (Exception ex)
            {
                // Failures are logged only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region CustomerSpecialReqs

        /// <summary>
        /// Api to add or update CustomerSpecialReqs
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertCustomerSpecialRequest")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertCustomerSpecialRequest(JsonTransmitModel data)
        {
            // The default response is returned when decoding or merging fails.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertCustomerSpecialRequest"
            };
            try
            {
                // The batch is decoded as JsonIncomingCustomerSpecialReq. The route name says
                // Request, but the type and property use the shorter form.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingCustomerSpecialReq>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the CustomerSpecialReqs list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.CustomerSpecialReqs);
            }
            catch (Exception ex)
            {
                // Failures are logged only when debug mode is enabled.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region Warehouse

        /// <summary>
        /// Api to add or update Warehouse
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertWarehouse")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertWarehouse(JsonTransmitModel data)
        {
            // The default response is returned unchanged on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertWarehouse"
            };
            try
            {
                // The batch is decoded as JsonIncomingWarehouse. A decoding error skips the merge.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingWarehouse>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the Warehouses list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.Warehouses);
            }
            catch (Exception ex)
            {
                // Failures are recorded only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region WarehouseExt

        /// <summary>
        /// Api to add or update WarehouseExt
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertWarehouseExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertWarehouseExt(JsonTransmitModel data)
        {
            // The default response is returned if the try block throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertWarehouseExt"
            };
            try
            {
                // The batch is decoded as JsonIncomingWarehouseExt.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingWarehouseExt>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The WarehouseExts list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.WarehouseExts);
            }
            catch (Exception ex)
            {
                // Failures are logged only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region WarehouseEntityMap

        /// <summary>
        /// Api to add or update WarehouseEntityMap
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertWarehouseEntityMap")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertWarehouseEntityMap(JsonTransmitModel data)
        {
            // The default response is returned on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertWarehouseEntityMap"
            };
            try
            {
                // The batch is decoded as JsonIncomingWarehouseEntityMap. Invalid input stops
                // before the database step.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingWarehouseEntityMap>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the WarehouseEntityMaps list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.WarehouseEntityMaps);
            }
            catch (Exception ex)
            {
                // Failures are logged only when debug mode is enabled.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
        #endregion

        #region SubWarehouse

        /// <summary>
        /// Api to add or update SubWarehouse
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertSubWarehouse")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertSubWarehouse(JsonTransmitModel data)
        {
            // The default response is returned if decoding or merging throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertSubWarehouse"
            };
            try
            {
                // The batch is decoded as JsonIncomingSubWarehouse.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingSubWarehouse>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The SubWarehouses list is merged as one batch.
                resp = SyncDatabase.BulkMergeTableData(incoming.SubWarehouses);
            }
            catch (Exception ex)
            {
                // Failures are recorded only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region Zone

        /// <summary>
        /// Api to add or update Zone
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertZone")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertZone(JsonTransmitModel data)
        {
            // The default response is returned unchanged on failure.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertZone"
            };
            try
            {
                // The batch is decoded as JsonIncomingZone. A decoding error means the merge is
                // never reached.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingZone>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // Only the Zones list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.Zones);
            }
            catch (Exception ex)
            {
                // Failures are logged only under company debug mode.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion

        #region ZoneExt

        /// <summary>
        /// Api to add or update ZoneExt
        /// </summary>
        /// <param name="data"></param>
        /// <returns>JsonResult</returns>
        /// <remarks>
        /// NOTE: This will base on timestamp if you set an older date then the records will not be updated
        /// </remarks>
        /// <response code="200">Success</response>
        /// <response code="400">Error or Warning</response>
        [Authorize]
        [Route("UpsertZoneExt")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        public async Task<JsonResult> UpsertZoneExt(JsonTransmitModel data)
        {
            // The default response is returned when the try block throws.
            var resp = new JsonDefaultResponse();
            var log = new LogHelper
            {
                Controller = "LocalApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpsertZoneExt"
            };
            try
            {
                // The batch is decoded as JsonIncomingZoneExt.
                var incoming =
                    CompressionHelper.DecompressJson<JsonIncomingZoneExt>(Convert.FromBase64String(data
                        .CompressedBase64Str));

                // The ZoneExts list is merged.
                resp = SyncDatabase.BulkMergeTableData(incoming.ZoneExts);
            }
            catch (Exception ex)
            {
                // Failures are logged only when the caller's company has debug mode enabled. Only
                // the message text is stored.
                if (_userService.GetUserCompany().EnableDebugMode) {
                    await log.LogAsync(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #endregion
    }
}
