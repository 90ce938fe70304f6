/*
 * Serves read-only warehouse inventory data under api/v1/bridenix/data as JSON: stock serials, bin
 * locations, item masters, units of measure and rendered label text. Every action except the last
 * follows the same path. It builds an empty response object and runs an access check for a Read on
 * this controller, using the caller's user name, company id and client IP from the injected user
 * service. It then opens its own CyrivelDataEntities context, queries, and copies entity fields
 * into flat Json* objects. Failures travel inside the body as Success false plus a Message, while
 * the HTTP result is still an ordinary JsonResult. The actions share no state other than the user
 * service.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    /// <summary>
    /// The [controller] token resolves to "data". IgnoreApi keeps these actions out of the
    /// generated API description, even though each one carries a Swagger summary.
    /// </summary>
    [Route("api/v1/bridenix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// Per-request source of the caller's identity: user name, company id and company settings
        /// are all read from it, never from request parameters.
        /// </summary>
        private readonly Services.IUserService _userService;
        /// <summary>
        /// The user service is the only injected dependency; the database context and the
        /// StandardHelper, AclHelper and UtilitiesHelper calls are created or made directly inside
        /// each action.
        /// </summary>
        public DataController(Services.IUserService userService)
        {
            _userService = userService;
        }
        /// <summary>
        /// Lists every serial currently in stock anywhere: received and active, and not disposed,
        /// issued, missing or written off, and not in disposal or write-off transit. Loan transit,
        /// transfer transit and reservation are not filtered, so such serials are included.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerials")]
        [HttpGet]
        public async Task<JsonResult> GetAllSerials()
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            // The logger is filled with controller, client IP, user and action names; of all the
            // actions, only GetAllItemInfoDetails calls Log on it.
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetAllSerials) };
            // The action type is Read and the controller key is DataController. When the check
            // returns false, no query runs and the body carries "Not authenticated!".
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                // A new context per request, disposed at the end of the using block; the
                // navigation properties read inside the loop below are reached while it is still
                // open.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The filter runs in the database through ToListAsync. No matches give an
                    // empty list rather than null, so the result is Success true with an empty
                    // SerialNos.
                    List<a_item_serial> itemSerialList = await db.a_item_serial.Where(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit).ToListAsync();
                    if (itemSerialList != null)
                    {
                        List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                        foreach (a_item_serial itemSerial in itemSerialList)
                        {
                            // ItemUomCode is null when the serial has no ItemUomId, so a_item_uom
                            // is only reached when the key is set. WarehouseCode walks bin, zone
                            // and warehouse to report where each serial sits.
                            JsonItemSerial jsonSerial = new JsonItemSerial
                            {
                                SerialNo = itemSerial.Serial,
                                Qty = itemSerial.Qty,
                                ItemMasterCode = itemSerial.a_item_master.Code,
                                Description = itemSerial.a_item_master.Description,
                                ItemUomCode = itemSerial.ItemUomId == null ? null : itemSerial.a_item_uom.Code,
                                WarehouseCode = itemSerial.a_bin.a_zone.a_warehouse.Code
                            };
                            serialList.Add(jsonSerial);
                        }
                        resp.SerialNos = serialList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            // Single exit for the found and not-found paths.
            return new JsonResult(resp);
        }
        /// <summary>
        /// Applies the same stock filter as GetAllSerials, limited to one warehouse and with loan
        /// transit matched exactly to the query flag. IsLoanTransit false lists only serials not on
        /// loan transit, and true lists only those on loan transit. Sent as PUT so the query object
        /// travels in the body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByLoc(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetAllSerialsByLoc) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // StandardHelper resolves the warehouse from the query's warehouse object. On
                    // null, the message echoes query.Warehouse.Code and the action returns before
                    // any serial query runs.
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }
                    // The warehouse is reached through the serial's bin and that bin's zone, so a
                    // serial belongs to the warehouse holding its bin.
                    List<a_item_serial> itemSerialList = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsLoanTransit == query.IsLoanTransit).ToListAsync();
                    if (itemSerialList != null)
                    {
                        List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                        foreach (a_item_serial itemSerial in itemSerialList)
                        {
                            // No WarehouseCode is set, since every row belongs to the requested
                            // warehouse.
                            JsonItemSerial jsonSerial = new JsonItemSerial
                            {
                                SerialNo = itemSerial.Serial,
                                Qty = itemSerial.Qty,
                                ItemMasterCode = itemSerial.a_item_master.Code,
                                Description = itemSerial.a_item_master.Description,
                                ItemUomCode = itemSerial.ItemUomId == null ? null : itemSerial.a_item_uom.Code
                            };
                            serialList.Add(jsonSerial);
                        }
                        resp.SerialNos = serialList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found for selected location";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Looks up one serial number with a stricter filter than GetAllSerials, because loan
        /// transit is excluded too. A match that is in transfer transit or reserved gives Success
        /// true with SerialNo left unset, so callers must test SerialNo as well as Success. No
        /// match at all gives Success false with the serial in the message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerial")]
        [HttpGet]
        public async Task<JsonResult> GetSerial(string serialNo)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetSerial) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Only Serial is compared, not EncodedEPC; if several rows pass the filter,
                    // one of them is returned.
                    a_item_serial itemSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive && !x.IsDisposed && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsLoanTransit && !x.IsIssued && x.IsReceived);
                    if (itemSerial != null)
                    {
                        // Existence is checked first, then transfer transit and reservation.
                        // Example: a received, active serial with IsReserved true returns Success
                        // true and no serial details.
                        if (itemSerial.IsTransferTransit || itemSerial.IsReserved)
                        {
                            resp.Success = true;
                            return new JsonResult(resp);
                        }
                        JsonItemSerial jsonSerial = new JsonItemSerial
                        {
                            SerialNo = itemSerial.Serial,
                            Qty = itemSerial.Qty,
                            ItemMasterCode = itemSerial.a_item_master.Code,
                            Description = itemSerial.a_item_master.Description,
                            ItemUomCode = itemSerial.ItemUomId == null ? null : itemSerial.a_item_uom.Code
                        };
                        resp.SerialNo = jsonSerial;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serialNo + " not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Finds one serial in a warehouse whose received, issued, pallet and picked states must
        /// equal the query flags exactly. Disposed, missing, reserved and written-off serials, and
        /// those in disposal or write-off transit, are always excluded; loan and transfer transit
        /// are not tested. Example: IsPallet true with IsPicked false finds only an unpicked pallet
        /// serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetSerialByLoc) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }
                    // query.SerialNo is matched against Serial only, unlike the EPC list actions,
                    // which also accept EncodedEPC.
                    a_item_serial itemSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.Serial == query.SerialNo && x.IsReceived == query.IsReceived && x.IsActive && !x.IsDisposed && x.IsIssued == query.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsReserved && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsPallet == query.IsPallet && x.IsPicked == query.IsPicked);
                    if (itemSerial != null)
                    {
                        // For a merge or split, a serial with a ParentSerialId is nested inside a
                        // pallet and is rejected even though it matched the filter.
                        if (query.IsMergeSplit)
                        {
                            if (itemSerial.ParentSerialId != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + query.SerialNo + " is in pallet";
                                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                                return new JsonResult(resp);
                            }
                        }
                        JsonItemSerial jsonSerial = new JsonItemSerial
                        {
                            SerialNo = itemSerial.Serial,
                            Qty = itemSerial.Qty,
                            ItemMasterCode = itemSerial.a_item_master.Code,
                            Description = itemSerial.a_item_master.Description,
                            ItemUomCode = itemSerial.ItemUomId == null ? null : itemSerial.a_item_uom.Code
                        };
                        resp.SerialNo = jsonSerial;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + query.SerialNo + " not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Turns a batch of scanned codes, each matched against Serial or EncodedEPC, into valid
        /// serials and invalid codes for the workflow step chosen by flags on the query. Unknown
        /// codes go to InvalidSerialNos. A found serial that breaks the step's pallet or disposal
        /// rule aborts the whole request with Success false, discarding results gathered so far.
        /// Example: codes A, B, C with B unknown and no rule broken return SerialNos [A, C] and
        /// InvalidSerialNos [B].
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList(JsonItemSerialQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetSerialByEpcList) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A null body ends with "Query is empty".
                    if (query != null)
                    {
                        // The whole a_item_serial table is loaded once, and each code is then
                        // matched in memory with LINQ to Objects. The per-code filters below
                        // therefore run in list order in memory, not in SQL.
                        List<a_item_serial> t_entries = await db.a_item_serial.ToListAsync();

                        // The source warehouse is resolved up front. It is the matching scope
                        // unless loan transit is set, and it supplies the company setting for the
                        // disposal quantity rule.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        // Always replaced by one of the two branches before use, because each
                        // failed lookup returns early.
                        int warehouseId = 0;
                        // With IsLoanTransit, serials are matched in the DestinationLocation
                        // warehouse and only that lookup is checked for null. Otherwise the source
                        // warehouse must resolve.
                        if (query.IsLoanTransit)
                        {
                            a_warehouse destinationWarehouse = StandardHelper.GetWarehouse(query.DestinationLocation);
                            if (destinationWarehouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.DestinationLocation.Code + " not found";
                                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                                return new JsonResult(resp);
                            }
                            warehouseId = destinationWarehouse.WarehouseId;
                        }
                        else
                        {
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                                return new JsonResult(resp);
                            }
                            warehouseId = wareHouse.WarehouseId;
                        }
                        // A null EpcList ends with "No items found"; an empty list gives Success
                        // true with two empty lists.
                        if (query.EpcList != null)
                        {
                            List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                            List<JsonItemSerial> invalidSerialList = new List<JsonItemSerial>();
                            // Codes are handled in the order sent and results keep that order. A
                            // code sent twice yields two entries.
                            foreach (string epc in query.EpcList)
                            {
                                a_item_serial itemSerial = null;
                                // Outside disposal, the received, picked, issued, loan-transit and
                                // transfer-transit flags must all equal the query's. Disposal
                                // matches on received only, so a picked, issued or in-transit
                                // serial can still be found for it. Both paths require active, in
                                // the chosen warehouse, and not disposed, missing, reserved,
                                // written off, or in disposal or write-off transit.
                                if (!query.IsDisposal)
                                {
                                    itemSerial = t_entries.FirstOrDefault(x => x.IsActive && x.a_bin.a_zone.WarehouseId == warehouseId && (x.Serial == epc || x.EncodedEPC == epc) && x.IsReceived == query.IsReceived && x.IsPicked == query.IsPicked && x.IsIssued == query.IsIssued && x.IsLoanTransit == query.IsLoanTransit && x.IsTransferTransit == query.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved);
                                }
                                else
                                {
                                    itemSerial = t_entries.FirstOrDefault(x => x.IsActive && x.a_bin.a_zone.WarehouseId == warehouseId && (x.Serial == epc || x.EncodedEPC == epc) && x.IsReceived == query.IsReceived && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved);
                                }
                                if (itemSerial != null)
                                {
                                    // Rule groups are tried in priority order: palletize, picking
                                    // or mark-sold first, then depalletize, then disposal or loan
                                    // transit; only the first group whose flag is set applies.
                                    // Example: a query with both IsPicking and IsDisposal set
                                    // checks only the already-palletized rule, skipping the
                                    // quantity and pallet checks.
                                    if (query.IsPalletize || query.IsPicking || query.IsMarkSold)
                                    {
                                        // A serial with a ParentSerialId sits inside a pallet, so
                                        // it cannot be palletized, picked or marked sold on its
                                        // own.
                                        if (itemSerial.ParentSerialId != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + itemSerial.Serial + " already palletized";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else if (query.IsDePalletize)
                                    {
                                        // Depalletizing needs the reverse: the serial must already
                                        // be inside a pallet.
                                        if (itemSerial.ParentSerialId == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + itemSerial.Serial + " not palletized";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else if (query.IsDisposal || query.IsLoanTransit)
                                    {
                                        // The quantity rule applies only when the source
                                        // warehouse's company has EnableNoQtyDisposal set, and
                                        // then only Qty 0 serials may be disposed. Example: Qty 5
                                        // with the setting on returns "quantity is more than 0";
                                        // with the setting off the serial passes this check.
                                        if (query.IsDisposal && itemSerial.Qty != 0 && wareHouse.a_entity.a_entity_group.a_company.EnableNoQtyDisposal)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + itemSerial.Serial + " quantity is more than 0";
                                            return new JsonResult(resp);
                                        }

                                        // For disposal and loan transit, neither a pallet serial
                                        // itself nor a serial inside a pallet is accepted; the
                                        // pallet test comes first.
                                        if (itemSerial.IsPallet)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + itemSerial.Serial + " is a pallet";
                                            return new JsonResult(resp);
                                        }

                                        if (itemSerial.ParentSerialId != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + itemSerial.Serial + " already palletized";
                                            return new JsonResult(resp);
                                        }
                                    }
                                    // Item master fields are guarded on ItemMasterId here, so a
                                    // serial without an item master comes back with null code and
                                    // description.
                                    JsonItemSerial jsonSerial = new JsonItemSerial
                                    {
                                        SerialNo = itemSerial.Serial,
                                        Qty = itemSerial.Qty,
                                        ItemMasterCode = itemSerial.ItemMasterId == null ? null : itemSerial.a_item_master.Code,
                                        Description = itemSerial.ItemMasterId == null ? null : itemSerial.a_item_master.Description,
                                        ItemUomCode = itemSerial.ItemUomId == null ? null : itemSerial.a_item_uom.Code
                                    };
                                    serialList.Add(jsonSerial);
                                }
                                else
                                {
                                    // An unknown code is echoed back unchanged in SerialNo, with
                                    // Qty 0 and the literal "Invalid" in both code fields;
                                    // Description is left unset.
                                    JsonItemSerial invalidSerial = new JsonItemSerial
                                    {
                                        SerialNo = epc,
                                        Qty = 0,
                                        ItemMasterCode = "Invalid",
                                        ItemUomCode = "Invalid"
                                    };
                                    invalidSerialList.Add(invalidSerial);
                                }
                            }
                            // Success is true even when every code is invalid; callers tell
                            // outcomes apart by the two lists.
                            resp.Success = true;
                            resp.SerialNos = serialList;
                            resp.InvalidSerialNos = invalidSerialList;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Query is empty";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Validates scanned codes for putting stock into one bin. Each code must be a received,
        /// unpicked, unissued, not-in-transit serial in the given warehouse that has an item
        /// master. If the bin already holds eligible stock, every code must share that stock's item
        /// master. Fixed state filters are used here instead of query flags.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList2")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList2(JsonItemSerialQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetSerialByEpcList) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    if (query != null)
                    {
                        // Same whole-table load as GetSerialByEpcList; both the bin's reference
                        // serial and each scanned code are found in this in-memory list.
                        List<a_item_serial> t_entries = await db.a_item_serial.ToListAsync();

                        a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                            return new JsonResult(resp);
                        }

                        // The bin is looked up by code within the resolved warehouse. A missing
                        // bin ends the request before any code is examined.
                        a_bin bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
                        if (bin == null)
                        {
                            resp.Success = false;
                            resp.Message = "Bin: " + query.BinCode + " not found";
                            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                            return new JsonResult(resp);
                        }

                        if (query.EpcList != null)
                        {
                            List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                            List<JsonItemSerial> invalidSerialList = new List<JsonItemSerial>();
                            // The first eligible serial already in the bin, in list order, serves
                            // as the reference for the bin's SKU. It need not have an
                            // ItemMasterId. If it has none, every scanned serial, which must have
                            // one, compares unequal and the request fails.
                            a_item_serial firstSerial= t_entries.FirstOrDefault(x => x.BinId == bin.BinId && x.IsActive && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved);
                            // Codes keep their sent order, and a repeated code yields repeated
                            // entries.
                            foreach (string epc in query.EpcList)
                            {
                                // The warehouse, not the bin, bounds this search, so a serial
                                // currently in another bin of the same warehouse is accepted.
                                a_item_serial itemSerial = t_entries.FirstOrDefault(x => x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (x.Serial == epc || x.EncodedEPC == epc) && x.IsReceived && !x.IsPicked && !x.IsIssued && !x.IsLoanTransit && !x.IsTransferTransit && !x.IsDisposed && !x.IsDisposalTransit && !x.IsMissing && !x.IsWriteOff && !x.IsWriteOffTransit && !x.IsReserved && x.ItemMasterId != null);

                                if (itemSerial != null)
                                {
                                    // For an empty bin, any eligible serial passes. Scanned
                                    // serials are not compared with each other, so mixed SKUs are
                                    // all returned. Example: scanning SKU 7 and SKU 9 into an
                                    // empty bin returns both.
                                    if(firstSerial == null)
                                    {
                                        // ItemMasterId, ItemUomId and BinId are returned as well;
                                        // BinId is the serial's current bin, not the target bin.
                                        JsonItemSerial jsonSerial = new JsonItemSerial
                                        {
                                            SerialNo = itemSerial.Serial,
                                            ItemMasterId = itemSerial.ItemMasterId,
                                            ItemUomId = itemSerial.ItemUomId,
                                            BinId = itemSerial.BinId,
                                            Qty = itemSerial.Qty,
                                            ItemMasterCode = itemSerial.a_item_master.Code,
                                            Description = itemSerial.a_item_master.Description,
                                            ItemUomCode = itemSerial.ItemUomId == null ? null : itemSerial.a_item_uom.Code
                                        };
                                        serialList.Add(jsonSerial);
                                    }
                                    else
                                    {
                                        // For a non-empty bin, one mismatch fails the whole
                                        // request. Example: the bin holds SKU 7, and scans of 7,
                                        // 7, 9 return "Bin SKU doesn't match" naming the third
                                        // serial, with no lists.
                                        if (firstSerial.ItemMasterId != itemSerial.ItemMasterId)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Bin SKU doesn't match " + itemSerial.Serial + "'s SKU";
                                            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                                            return new JsonResult(resp);
                                        }

                                        JsonItemSerial jsonSerial = new JsonItemSerial
                                        {
                                            SerialNo = itemSerial.Serial,
                                            ItemMasterId = itemSerial.ItemMasterId,
                                            ItemUomId = itemSerial.ItemUomId,
                                            BinId = itemSerial.BinId,
                                            Qty = itemSerial.Qty,
                                            ItemMasterCode = itemSerial.a_item_master.Code,
                                            Description = itemSerial.a_item_master.Description,
                                            ItemUomCode = itemSerial.ItemUomId == null ? null : itemSerial.a_item_uom.Code
                                        };
                                        serialList.Add(jsonSerial);
                                    }
                                    
                                }
                                else
                                {
                                    // Unknown or ineligible codes are echoed back with Qty 0 and
                                    // the literal "Invalid" codes, as in GetSerialByEpcList.
                                    JsonItemSerial invalidSerial = new JsonItemSerial
                                    {
                                        SerialNo = epc,
                                        Qty = 0,
                                        ItemMasterCode = "Invalid",
                                        ItemUomCode = "Invalid"
                                    };
                                    invalidSerialList.Add(invalidSerial);
                                }
                            }
                            resp.Success = true;
                            resp.SerialNos = serialList;
                            resp.InvalidSerialNos = invalidSerialList;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Query is empty";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns the code and description of each bin in StandardHelper.GetBinLocationList; which
        /// bins that covers is decided by the helper, which is not given the context opened here.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocations")]
        [HttpGet]
        public async Task<JsonResult> GetAllBinLocations()
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetAllBinLocations) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<a_bin> binList = StandardHelper.GetBinLocationList();
                    // A null list from the helper gives "Bin locations not found"; an empty list
                    // gives Success true with no locations.
                    if (binList != null)
                    {
                        List<JsonLocation> locationList = new List<JsonLocation>();
                        foreach (a_bin itemBin in binList)
                        {
                            JsonLocation jsonLocation = new JsonLocation
                            {
                                Code = itemBin.Code,
                                Description = itemBin.Description
                            };
                            locationList.Add(jsonLocation);
                        }
                        resp.Locations = locationList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin locations not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Like GetAllBinLocations, but limited to the bins StandardHelper returns for the
        /// warehouse resolved from the query.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllBinLocationsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllBinLocationsByLoc(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetAllBinLocationsByLoc) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }

                    List<a_bin> binList = StandardHelper.GetBinLocationListByWarehouse(wareHouse.WarehouseId);
                    if (binList != null)
                    {
                        List<JsonLocation> locationList = new List<JsonLocation>();
                        foreach (a_bin itemBin in binList)
                        {
                            JsonLocation jsonLocation = new JsonLocation
                            {
                                Code = itemBin.Code,
                                Description = itemBin.Description
                            };
                            locationList.Add(jsonLocation);
                        }
                        resp.Locations = locationList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin locations not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns one bin by code within the resolved warehouse, through
        /// StandardHelper.GetBinLocation. GetBinLocationByLoc does the same through
        /// GetBinLocationByWarehouse, with an identical response shape.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocation")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocation(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetBinLocation) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }

                    a_bin bin = StandardHelper.GetBinLocation(query.BinCode, wareHouse.WarehouseId);
                    if (bin != null)
                    {
                        JsonLocation jsonLocation = new JsonLocation
                        {
                            Code = bin.Code,
                            Description = bin.Description
                        };
                        resp.Location = jsonLocation;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin location not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Same flow and response as GetBinLocation, with the lookup done by
        /// StandardHelper.GetBinLocationByWarehouse.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetBinLocationByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetBinLocationByLoc(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetBinLocationByLoc) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }

                    a_bin bin = StandardHelper.GetBinLocationByWarehouse(query.BinCode, wareHouse.WarehouseId);
                    if (bin != null)
                    {
                        JsonLocation jsonLocation = new JsonLocation
                        {
                            Code = bin.Code,
                            Description = bin.Description
                        };
                        resp.Location = jsonLocation;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin location not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns code and description for every active item master in one unpaged list; no active
        /// rows give Success true with an empty Items.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemMaster")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemMaster()
        {
            JsonItemMastersResponse resp = new JsonItemMastersResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetAllItemMaster) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<a_item_master> itemList = await db.a_item_master.Where(x => x.IsActive).ToListAsync();
                    if (itemList != null)
                    {
                        List<JsonItemMaster> itemMasterList = new List<JsonItemMaster>();
                        foreach (a_item_master item in itemList)
                        {
                            JsonItemMaster jsonItemMaster = new JsonItemMaster
                            {
                                ItemMasterCode = item.Code,
                                Description = item.Description
                            };
                            itemMasterList.Add(jsonItemMaster);
                        }
                        resp.Items = itemMasterList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns every active unit of measure. The UOM code goes out in a field named ItemCode.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemUom")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemUom()
        {
            JsonItemUomResponse resp = new JsonItemUomResponse();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetAllItemUom) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<a_item_uom> itemList = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                    if (itemList != null)
                    {
                        List<JsonUom> uomList = new List<JsonUom>();
                        foreach (a_item_uom item in itemList)
                        {
                            JsonUom jsonUom = new JsonUom
                            {
                                ItemCode = item.Code,
                                Description = item.Description
                            };
                            uomList.Add(jsonUom);
                        }
                        resp.Uoms = uomList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Combines the item master and UOM lists of the two actions above into one response.
        /// Success is set true only after both lists are assigned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllItemInfoDetails")]
        [HttpGet]
        public async Task<JsonResult> GetAllItemInfoDetails()
        {
            JsonAllItemInfoResponse resp = new JsonAllItemInfoResponse();
            LogHelper Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetAllItemInfoDetails) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<a_item_master> itemMasterList = await db.a_item_master.Where(x => x.IsActive).ToListAsync();
                    if (itemMasterList != null)
                    {
                        List<JsonItemMaster> itemMastersList = new List<JsonItemMaster>();
                        foreach (a_item_master item in itemMasterList)
                        {
                            JsonItemMaster jsonItemMaster = new JsonItemMaster
                            {
                                ItemMasterCode = item.Code,
                                Description = item.Description
                            };
                            itemMastersList.Add(jsonItemMaster);
                        }
                        resp.ItemMasters = itemMastersList;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item master not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        // This is the one place in this controller that writes a log entry, and
                        // only when the company's debug mode is on; the message is wrapped as
                        // "Error: [...]".
                        if (isDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]", null);
                        return new JsonResult(resp);
                    }

                    List<a_item_uom> itemUomList = await db.a_item_uom.Where(x => x.IsActive).ToListAsync();
                    if (itemUomList != null)
                    {
                        List<JsonUom> uomList = new List<JsonUom>();
                        foreach (a_item_uom item in itemUomList)
                        {
                            JsonUom jsonUom = new JsonUom
                            {
                                ItemCode = item.Code,
                                Description = item.Description
                            };
                            uomList.Add(jsonUom);
                        }
                        resp.ItemUoms = uomList;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Item uom not found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                        return new JsonResult(resp);
                    }
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Returns the raw text of the active template with the given code. Inactive or unknown
        /// codes give "No template found".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(string code)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetPrintingTemplate) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // If several active templates share a code, one of them is returned.
                    a_printing_template template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == code && x.IsActive);
                    if (template != null)
                    {
                        resp.Template = template.Template;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        /// <summary>
        /// Renders a label string for each item in PrintList with the active template named by
        /// Code. It shares its route with the GET overload, and the HTTP method selects which one
        /// runs.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetPrintingTemplate")]
        [HttpPut]
        public async Task<JsonResult> GetPrintingTemplate(JsonItemPrint printingList)
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            LogHelper logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetPrintingTemplate) };
            bool isAuthenticated = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.DataController.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());
            if (isAuthenticated)
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    a_printing_template template = await db.a_printing_template.FirstOrDefaultAsync(x => x.Code == printingList.Code && x.IsActive);
                    if (template != null)
                    {
                        List<JsonItemPrint> printList = new List<JsonItemPrint>();
                        // Output order follows PrintList, with one PrintCode per item.
                        foreach (JsonItemSerial itemPrint in printingList.PrintList)
                        {
                            JsonItemPrint print = new JsonItemPrint();
                            string printLine1 = "";
                            string printLine2 = "";
                            string printLine3 = "";
                            // Descriptions longer than 150 characters are cut to 150, which is
                            // three lines of 50. The cut is written back to the incoming item's
                            // Description.
                            if(itemPrint.Description != null && itemPrint.Description.Length > 150){
                                itemPrint.Description = itemPrint.Description.Substring(0, 150);
                            }
                            // The helper splits at word boundaries with a limit of 50 per piece. A
                            // null result leaves all three lines empty.
                            List<string> desc = UtilitiesHelper.SplitTheSentenceAtWord(itemPrint.Description, 50);
                            if (desc != null)
                            {
                                if (desc.Count >= 3)
                                {
                                    printLine1 = desc[0];
                                    printLine2 = desc[1];
                                    printLine3 = desc[2];
                                }
                                else if (desc.Count == 2)
                                {
                                    printLine1 = desc[0];
                                    printLine2 = desc[1];
                                }
                                else if (desc.Count == 1)
                                {
                                    printLine1 = desc[0];
                                }
                            }
                            // Template placeholders by index: {0} item code, {1} to {3}
                            // description lines, {4} UOM code, {5} Qty, {6} serial, {7} EPC. A
                            // template referencing an index above 7 makes String.Format throw
                            // FormatException, and literal braces in it must be written as {{ and
                            // }}.
                            print.PrintCode = String.Format(template.Template, itemPrint.ItemMasterCode, printLine1, printLine2, printLine3, itemPrint.ItemUomCode, itemPrint.Qty, itemPrint.SerialNo, itemPrint.EpcNo);
                            printList.Add(print);
                        }
                        resp.ItemPrintList = printList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No template found";
                        bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                bool isDebugMode = _userService.GetUserCompany().EnableDebugMode;
            }
            return new JsonResult(resp);
        }
        [Authorize]
        [SwaggerOperation(Summary = "API to get all current printing request")]
        [Route("GetAllPrintQueue")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetAllPrintQueue()
        {
            JsonItemPrintListResp resp = new JsonItemPrintListResp();
            return new JsonResult(resp);
        }
    }
}
