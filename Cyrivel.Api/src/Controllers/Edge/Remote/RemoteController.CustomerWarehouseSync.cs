/*
 * Serves GET endpoints that a remote sync client calls to pull reference data: item sizes, item
 * sub groups, customer groups, customers, customer extensions, special requests, warehouses,
 * warehouse extensions and warehouse entity maps. Each action follows the same path. It builds a
 * log context from the caller's connection and the class's _userService, then asks SyncDatabase
 * for rows, passing lastSyncDate and fullSync through unchanged. On most entity types it rewrites
 * the audit user fields, and it places the rows in a typed response with Success and Message. An
 * empty or null result and a thrown exception both end with Success false, differing only in
 * Message. After the try block, the shared SyncDatabase.CompressedTransmission flag decides
 * whether the response goes through CompressionHelper.CompressJson or out as plain JSON.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Returns item sizes selected by SyncDatabase.GetItemSizes from lastSyncDate and fullSync.
        /// The action is hidden from the API explorer when IgnoreApi is true. The actions below
        /// share this shape and differ in the fetch call, the response type, the empty message and
        /// which audit fields they rewrite.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetItemSize")]
        public async Task<JsonResult> GetItemSize(DateTime lastSyncDate, bool fullSync)
        {
            // Declared outside the try so the catch block and the final compression step fill and
            // return the same object.
            JsonSyncItemSize resp = new JsonSyncItemSize();
            // The log context is built on every request but written only from the catch block. Its
            // values are read here, before the try, so an exception while reading them escapes the
            // action instead of becoming a Success false response.
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemSize"
            };
            try
            {
                // SyncDatabase does the date filtering and decides what fullSync means. A missing
                // lastSyncDate query value binds as default(DateTime), so it arrives here as
                // DateTime.MinValue.
                var items = await SyncDatabase.GetItemSizes(lastSyncDate, fullSync);
                // Null and empty are both treated as nothing to send. The Count test builds a list
                // only for this check; the loop and the assignment below enumerate the sequence
                // again.
                if (items != null && items.ToList().Count > 0)
                {
                    // Rewrites audit fields before serialisation, so the stored user ids never
                    // reach the client.
                    foreach (var item in items)
                    {
                        // Every record's creator id is replaced with 1 whatever its stored value,
                        // so CreatedBy 57 goes out as 1.
                        item.CreatedBy = 1;
                        // The nullable audit fields keep only whether they were set. DeactivatedBy
                        // 12 becomes 1 and null stays null, so the client can still tell a
                        // deactivated or updated row from an untouched one.
                        item.DeactivatedBy = item.DeactivatedBy != null ? 1 : null;
                        item.UpdatedBy = item.UpdatedBy != null ? 1 : null;
                    }
                    // The response gets a fresh list built from the sequence after the rewrite
                    // loop.
                    resp.ItemSizes = items.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Finding no rows is reported like an error, with Success false, so a caller
                    // can tell the two apart only by Message.
                    resp.Success = false;
                    resp.Message = "No item size found";
                }
            }
            catch (Exception ex)
            {
                // Only the exception message, not its stack or type, is returned to the caller in
                // the response body.
                resp.Success = false;
                resp.Message = ex.Message;

                // Logging depends on the current company's EnableDebugMode. With it off, the error
                // is recorded nowhere but the client response.
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            // This check runs after the try/catch, so the flag applies to success, empty and error
            // responses alike.
            if (SyncDatabase.CompressedTransmission)
            {
                // JsonResult serialises whatever CompressJson returns, so the client has to
                // reverse that compression before it can read the typed response.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            // In the uncompressed path the typed response object is serialised directly.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same flow as GetItemSize, but for item sub groups fetched through
        /// SyncDatabase.GetItemSubGroups and returned in ItemSubGrps.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetItemSubGroup")]
        public async Task<JsonResult> GetItemSubGroup(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncItemSubGroup resp = new JsonSyncItemSubGroup();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemSubGroup"
            };
            try
            {
                // lastSyncDate and fullSync are passed through untouched. Any incremental
                // selection happens inside SyncDatabase.
                var items = await SyncDatabase.GetItemSubGroups(lastSyncDate, fullSync);
                // The null-or-empty test sends the action to the "No item sub group found" branch
                // instead of returning an empty list.
                if (items != null && items.ToList().Count > 0)
                {
                    foreach (var item in items)
                    {
                        // Uses the same audit rewrite as item sizes: CreatedBy is forced to 1, and
                        // DeactivatedBy and UpdatedBy each become 1 when set and stay null
                        // otherwise.
                        item.CreatedBy = 1;
                        item.DeactivatedBy = item.DeactivatedBy != null ? 1 : null;
                        item.UpdatedBy = item.UpdatedBy != null ? 1 : null;
                    }
                    resp.ItemSubGrps = items.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No item sub group found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                // The exception text goes back in Message, and the response is still returned
                // through the compression check below.
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            // Uses the same shared compression switch as the other actions, so a client must
            // handle both payload shapes on every endpoint.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Mirrors GetItemSubGroup, but uses GetItemSubGroups2 and its own response type, which
        /// exposes the list under the same property name, ItemSubGrps.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetItemSubGroup2")]
        public async Task<JsonResult> GetItemSubGroup2(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncItemSubGroup2 resp = new JsonSyncItemSubGroup2();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemSubGroup2"
            };
            try
            {
                var items = await SyncDatabase.GetItemSubGroups2(lastSyncDate, fullSync);
                if (items != null && items.ToList().Count > 0)
                {
                    foreach (var item in items)
                    {
                        // Same audit rewrite: creator forced to 1, and the deactivator and updater
                        // reduced to 1 or null.
                        item.CreatedBy = 1;
                        item.DeactivatedBy = item.DeactivatedBy != null ? 1 : null;
                        item.UpdatedBy = item.UpdatedBy != null ? 1 : null;
                    }
                    resp.ItemSubGrps = items.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The message names sub group 2, so a client reading Message can tell which of
                    // the two sub group pulls came back empty.
                    resp.Message = "No item sub group 2 found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Pulls customer groups, which get the same audit normalisation before they are listed in
        /// CustomerGrps.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetCustomerGroup")]
        public async Task<JsonResult> GetCustomerGroup(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncCustomerGroup resp = new JsonSyncCustomerGroup();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetCustomerGroup"
            };
            try
            {
                // Both sync parameters are forwarded as received, and SyncDatabase decides which
                // groups count as changed.
                var customer_groups = await SyncDatabase.GetCustomerGroups(lastSyncDate, fullSync);
                if (customer_groups != null && customer_groups.ToList().Count > 0)
                {
                    foreach (var group in customer_groups)
                    {

                        // Each group's creator becomes 1. The following lines turn any set
                        // deactivator or updater into 1 and leave null values as null.
                        group.CreatedBy = 1;
                        group.DeactivatedBy = group.DeactivatedBy != null ? 1 : null;
                        group.UpdatedBy = group.UpdatedBy != null ? 1 : null;
                    }
                    resp.CustomerGrps = customer_groups.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No customer group found";
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the fetch or the rewrite lands here, and any rows already
                // rewritten are not sent.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Pulls customers through SyncDatabase.GetCustomers and returns them in Customers,
        /// following the same success, empty and error paths as the other actions.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetCustomer")]
        public async Task<JsonResult> GetCustomer(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncCustomer resp = new JsonSyncCustomer();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetCustomer"
            };
            try
            {
                var customers = await SyncDatabase.GetCustomers(lastSyncDate, fullSync);
                if (customers != null && customers.ToList().Count > 0)
                {
                    foreach (var customer in customers)
                    {
                        // Customer records get the same audit rewrite, so CreatedBy 9 and
                        // UpdatedBy 4 go out as 1 and 1, and a null DeactivatedBy stays null.
                        customer.CreatedBy = 1;
                        customer.DeactivatedBy = customer.DeactivatedBy != null ? 1 : null;
                        customer.UpdatedBy = customer.UpdatedBy != null ? 1 : null;
                    }
                    resp.Customers = customers.ToList();
                    resp.Success = true;
                }
                else
                {
                    // An empty customer result is reported as Success false, the same as an
                    // exception.
                    resp.Success = false;
                    resp.Message = "No customer found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Pulls customer extension rows. Unlike the customer action, it does no audit field
        /// rewriting, so rows go out exactly as SyncDatabase returns them.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetCustomerExt")]
        public async Task<JsonResult> GetCustomerExt(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncCustomerExt resp = new JsonSyncCustomerExt();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetCustomerExt"
            };
            try
            {
                var customer_exts = await SyncDatabase.GetCustomerExts(lastSyncDate, fullSync);
                // Null and empty both lead to the "No customer extension found" reply.
                if (customer_exts != null && customer_exts.ToList().Count > 0)
                {
                    // The list is built directly from the fetched sequence, with no per-row pass
                    // beforehand.
                    resp.CustomerExts = customer_exts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No customer extension found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Pulls customer special requests through SyncDatabase.GetCustomerSpecialRequests and
        /// returns them in CustomerSpecialReqs.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetCustomerSpecialRequest")]
        public async Task<JsonResult> GetCustomerSpecialRequest(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncCustomerSpecialReq resp = new JsonSyncCustomerSpecialReq();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetCustomerSpecialRequest"
            };
            try
            {
                var customer_special_requests = await SyncDatabase.GetCustomerSpecialRequests(lastSyncDate, fullSync);
                if (customer_special_requests != null && customer_special_requests.ToList().Count > 0)
                {
                    // The loop variable is named customer, but it holds special request rows. Each
                    // one gets the standard audit rewrite.
                    foreach (var customer in customer_special_requests)
                    {
                        // The creator is set to 1, and deactivator and updater keep only whether
                        // they were set, so a value such as 30 becomes 1 and null stays null.
                        customer.CreatedBy = 1;
                        customer.DeactivatedBy = customer.DeactivatedBy != null ? 1 : null;
                        customer.UpdatedBy = customer.UpdatedBy != null ? 1 : null;
                    }
                    resp.CustomerSpecialReqs = customer_special_requests.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The empty case is again Success false, with a message specific to special
                    // requests.
                    resp.Message = "No customer special requests found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Pulls warehouses through SyncDatabase.GetWarehouses and returns them in Warehouses after
        /// the audit rewrite.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetWarehouse")]
        public async Task<JsonResult> GetWarehouse(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncWarehouse resp = new JsonSyncWarehouse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetWarehouse"
            };
            try
            {
                var warehouses = await SyncDatabase.GetWarehouses(lastSyncDate, fullSync);
                if (warehouses != null && warehouses.ToList().Count > 0)
                {
                    foreach (var wh in warehouses)
                    {
                        // Warehouse rows get the same treatment: CreatedBy becomes 1, and a
                        // non-null DeactivatedBy or UpdatedBy becomes 1.
                        wh.CreatedBy = 1;
                        wh.DeactivatedBy = wh.DeactivatedBy != null ? 1 : null;
                        wh.UpdatedBy = wh.UpdatedBy != null ? 1 : null;
                    }
                    resp.Warehouses = warehouses.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // No warehouses is reported with Success false, so the client sees the same
                    // flag it would see for an exception.
                    resp.Message = "No warehouse found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Pulls warehouse extension rows. Like the customer extension action, it sends them
        /// without any audit field rewrite.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetWarehouseExt")]
        public async Task<JsonResult> GetWarehouseExt(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncWarehouseExt resp = new JsonSyncWarehouseExt();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetWarehouseExt"
            };
            try
            {
                var warehouse_exts = await SyncDatabase.GetWarehouseExts(lastSyncDate, fullSync);
                // The Count test builds a list just for the check, and another list is built for
                // the response on the next line.
                if (warehouse_exts != null && warehouse_exts.ToList().Count > 0)
                {
                    // The rows are assigned as fetched, with no per-row changes.
                    resp.WarehouseExts = warehouse_exts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No warehouse extension found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Pulls warehouse entity maps. The rewrite here touches only CreatedBy and DeactivatedBy;
        /// UpdatedBy is left as SyncDatabase returns it.
        /// </summary>
        [Authorize]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]
        [Route("GetWarehouseEntityMap")]
        public async Task<JsonResult> GetWarehouseEntityMap(DateTime lastSyncDate, bool fullSync)
        {
            JsonSyncWarehouseEntityMap resp = new JsonSyncWarehouseEntityMap();
            LogHelper Logger = new LogHelper()
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetWarehouseEntityMap"
            };
            try
            {
                var warehouse_entity_maps = await SyncDatabase.GetWarehouseEntityMap(lastSyncDate, fullSync);
                if (warehouse_entity_maps != null && warehouse_entity_maps.ToList().Count > 0)
                {
                    foreach (var map in warehouse_entity_maps)
                    {
                        // Each map's creator becomes 1. DeactivatedBy becomes 1 when set, so 15
                        // becomes 1 and null stays null.
                        map.CreatedBy = 1;
                        map.DeactivatedBy = map.DeactivatedBy != null ? 1 : null;
                    }
                    // The maps are listed after the rewrite loop, in the same way as the other
                    // actions.
                    resp.WarehouseEntityMaps = warehouse_entity_maps.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No warehouse entity map found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                // As elsewhere, the error is logged only when the current company has debug mode
                // enabled.
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
            }

            // The warehouse entity map response uses the same compression decision as every other
            // action in this class part.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            return new JsonResult(resp);
        }
    }
}
