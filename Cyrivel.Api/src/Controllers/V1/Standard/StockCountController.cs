/*
 * Serves three stock-take endpoints. GetStockCount lists the bins to count, GetAllSerialsByBin
 * lists the serials expected in one bin, and UpdateStockCount accepts counted serials. Each
 * endpoint checks API access, resolves the warehouse through StandardHelper and then looks up the
 * same master: the active, not completed a_stock_count row whose Type matches the request and
 * whose warehouse matches. The master's Type and its ScanPallet flag decide which bins and serials
 * count as countable. UpdateStockCount passes the posted list to BackgroundProcess on a new
 * thread, which writes a_stock_count_entry rows and, through Log, one a_system_log row for each
 * serial it matches.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Routes resolve to api/v1/StockCount/&lt;action&gt;, and ApiExplorerSettings keeps these
    /// endpoints out of generated API descriptions.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class StockCountController : ControllerBase
    {
        /// <summary>
        /// The per-request user service; every endpoint reads the username, company id and company
        /// settings from it, and UpdateStockCount also reads the user id.
        /// </summary>
        private readonly IUserService _userService;
        public StockCountController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Although declared as a PUT, this only reads. It returns the bin list for the open count
        /// of the requested warehouse and DocType, or Success false with a message when access, the
        /// warehouse or the master is missing.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("GetStockCount")]
        [HttpPut]
        public async Task<JsonResult> GetStockCount(JsonOrderQuery query)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            // Built before the access check so that every failure branch can log the caller's IP
            // and username; in this method it writes only when the company has EnableDebugMode on.
            LogHelper Logger = new LogHelper { Controller = "StockTake", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetStockCount" };
            // Access is checked as a GET on Stock_Take for this user, company and client IP; a
            // false result skips all database work and returns Not authenticated!.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.Stock_Take.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // An unknown warehouse returns at once, before the master lookup; the message
                    // reads query.Warehouse.Code, so the request has to carry a Warehouse object.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }
                    List<JsonLocation> binLocations = new List<JsonLocation>();
                    // Active bins in any zone of this warehouse, loaded once so the SKU, FULL and
                    // transaction branches can turn bin ids into codes without further queries.
                    List<a_bin> binList = await db.a_bin.Where(x => x.IsActive && x.a_zone.WarehouseId == wareHouse.WarehouseId).ToListAsync();
                    // Only the first matching master is used; if none is open for this type and
                    // warehouse, the request fails with Stock take master not found.
                    var master = await db.a_stock_count.FirstOrDefaultAsync(x => x.Type == query.DocType && x.IsActive && !x.IsCompleted && x.WarehouseId == wareHouse.WarehouseId);
                    if (master != null)
                    {
                        // Zone counts list exactly the bins named in the master's parameters and
                        // do not check whether those bins hold stock.
                        if (master.Type == StockCountType.Zone.ToString())
                        {
                            foreach (var param in master.a_stock_count_parameter.ToList())
                            {
                                var bin = new JsonLocation
                                {
                                    Code = param.a_bin.Code,
                                    Description = param.a_bin.Description
                                };
                                binLocations.Add(bin);
                            }
                        }
                        else if (master.Type == StockCountType.SKU.ToString())
                        {
                            // SKU counts collect, for each parameter's item, every bin that holds
                            // a countable serial of that item, then remove duplicates, so a bin
                            // holding two counted items appears once.
                            List<int> binIds = new List<int>();
                            foreach (var param in master.a_stock_count_parameter.ToList())
                            {
                                List<int> lstA = null;
                                // With ScanPallet, only top-level serials (no ParentSerialId) are
                                // considered. Without it, pallet records are left out and
                                // non-pallet serials are used, including ones that sit under a
                                // pallet.
                                if (master.ScanPallet)
                                {
                                    lstA = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.ItemMasterId == param.ItemMasterId && x.IsActive && x.IsReceived && !x.IsDisposed && !x.IsMissing && !x.IsIssued && x.ParentSerialId == null).Select(s => s.BinId).ToListAsync();
                                }
                                else
                                {
                                    lstA = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.ItemMasterId == param.ItemMasterId && x.IsActive && x.IsReceived && !x.IsDisposed && !x.IsMissing && !x.IsIssued && !x.IsPallet).Select(s => s.BinId).ToListAsync();
                                }
                                if (lstA != null)
                                {
                                    foreach (var binId in lstA)
                                    {
                                        binIds.Add(binId);
                                    }
                                }
                            }
                            if (binIds != null)
                            {
                                // Distinct keeps the order in which ids are first seen: bin ids
                                // [4, 9, 4] from two items become [4, 9].
                                foreach (var binId in binIds.Distinct().ToList())
                                {
                                    var bin = new JsonLocation
                                    {
                                        Code = binList.FirstOrDefault(x => x.BinId == binId).Code,
                                        Description = binList.FirstOrDefault(x => x.BinId == binId).Description
                                    };
                                    binLocations.Add(bin);
                                }
                            }
                        }
                        else if (master.Type == StockCountType.FULL.ToString())
                        {
                            // FULL counts take every distinct bin in the warehouse that holds a
                            // received, active serial that is not disposed, missing or issued,
                            // with no pallet filter.
                            var lst = await db.a_item_serial.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsActive && x.IsReceived && !x.IsDisposed && !x.IsMissing && !x.IsIssued).Select(s => s.BinId).Distinct().ToListAsync();
                            foreach (var binId in lst)
                            {
                                var bin = new JsonLocation
                                {
                                    Code = binList.FirstOrDefault(x => x.BinId == binId).Code,
                                    Description = binList.FirstOrDefault(x => x.BinId == binId).Description
                                };
                                binLocations.Add(bin);
                            }
                        }
                        else
                        {
                            // Any other type counts the bins touched by item transactions. The
                            // date window comes from the first parameter only, and both bounds are
                            // inclusive.
                            DateTime? StartDate = master.a_stock_count_parameter.FirstOrDefault().TranStart;
                            DateTime? EndDate = master.a_stock_count_parameter.FirstOrDefault().TranEnd;
                            // Origin and destination bins are read in two queries with the same
                            // date window, each limited to this warehouse and each dropping null
                            // bin ids.
                            var fromBins = await db.a_item_tran.Where(x => x.OriginBinId != null && x.TransactionDate >= StartDate && x.TransactionDate <= EndDate && x.a_bin1.a_zone.WarehouseId == wareHouse.WarehouseId).Select(s => s.OriginBinId).ToListAsync();
                            var toBins = await db.a_item_tran.Where(x => x.DestinationBinId != null && x.TransactionDate >= StartDate && x.TransactionDate <= EndDate && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId).Select(s => s.DestinationBinId).ToListAsync();

                            // The lists are merged and duplicates removed: origins [3, 5] and
                            // destinations [5, 7] give bins [3, 5, 7].
                            var result = fromBins.Concat(toBins).ToList();
                            var lst = result.Distinct().ToList();

                            // Each candidate bin costs one Any query and is kept only if it still
                            // holds a countable serial. Here disposal-transit, write-off and
                            // write-off-transit stock is also excluded, and ScanPallet chooses
                            // between top-level and non-pallet serials as in the SKU branch.
                            foreach (var binId in lst)
                            {
                                bool retresp = false;
                                if (master.ScanPallet)
                                {
                                    retresp = db.a_item_serial.Any(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binId && x.ParentSerialId == null);
                                }
                                else
                                {
                                    retresp = db.a_item_serial.Any(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binId && !x.IsPallet);

                                }
                                if (retresp)
                                {
                                    // A bin id that is absent from binList, such as an inactive
                                    // bin, is still reported, with Code and Description set to
                                    // Invalid.
                                    var bin = new JsonLocation
                                    {
                                        Code = binList.FirstOrDefault(x => x.BinId == binId)?.Code != null ? binList.FirstOrDefault(x => x.BinId == binId).Code : "Invalid",
                                        Description = binList.FirstOrDefault(x => x.BinId == binId)?.Description != null ? binList.FirstOrDefault(x => x.BinId == binId).Description : "Invalid"
                                    };
                                    binLocations.Add(bin);
                                }
                            }
                        }

                        // Success is true even when no bin qualifies; the caller then gets an
                        // empty Locations list.
                        resp.Success = true;
                        resp.Locations = binLocations;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Stock take master not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]");
                        }

                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serials of one bin for the open count, filtered the same way as the bin
        /// list, with each serial's CountedQty preset to its recorded Qty.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByBin")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByBin(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper { Controller = "StockTake", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllSerialsByBin" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.Stock_Take.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                    // The whole a_item_serial table is loaded before the warehouse and bin checks,
                    // and all later filtering in this method runs in memory over this list.
                    List<a_item_serial> serialListing = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }
                    var binLoc = StandardHelper.GetBinLocation(query.BinCode, wareHouse.WarehouseId);
                    // An unknown bin code returns Success false, with the requested code in the
                    // message.
                    if (binLoc != null)
                    {
                        var master = await db.a_stock_count.FirstOrDefaultAsync(x => x.Type == query.DocType && x.IsActive && !x.IsCompleted && x.WarehouseId == wareHouse.WarehouseId);

                        // Every type except SKU returns all countable serials in the bin; SKU
                        // returns only the serials of the items named in the parameters.
                        if (master.Type != StockCountType.SKU.ToString())
                        {
                            List<a_item_serial> serialLst = null;
                            // As with the bin list, ScanPallet keeps only serials without a
                            // parent, and otherwise only non-pallet serials.
                            if (master.ScanPallet)
                            {
                                serialLst = serialListing.Where(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binLoc.BinId && !x.ParentSerialId.HasValue).ToList();
                            }
                            else
                            {
                                serialLst = serialListing.Where(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binLoc.BinId && !x.IsPallet).ToList();
                            }
                            if (serialLst != null)
                            {
                                foreach (var s in serialLst)
                                {
                                    // A null Packages value becomes PackageQty 0, and CountedQty
                                    // starts out equal to Qty.
                                    var js = new JsonItemSerial
                                    {
                                        SerialNo = s.Serial,
                                        EpcNo = s.EncodedEPC,
                                        PackageQty = s.Packages.HasValue ? s.Packages.Value : 0,
                                        Qty = s.Qty,
                                        CountedQty = s.Qty,
                                        ItemMasterCode = s.a_item_master.Code,
                                        ItemUomCode = s.a_item_uom.Code,
                                        IsPallet = s.IsPallet
                                    };
                                    serialList.Add(js);
                                }
                                resp.SerialNos = serialList;
                                resp.Success = true;
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Serials not found for selected location";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]");
                                }

                            }
                        }
                        else
                        {
                            if (master != null)
                            {
                                foreach (var param in master.a_stock_count_parameter.ToList())
                                {
                                    List<a_item_serial> lst = null;
                                    if (master.ScanPallet)
                                    {
                                        // These filters also require the serial's warehouse to
                                        // match, then filter by bin and by the parameter's item;
                                        // an item listed in two parameters adds its serials twice.
                                        lst = serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binLoc.BinId && x.ItemMasterId == param.ItemMasterId && !x.ParentSerialId.HasValue).ToList();
                                    }
                                    else
                                    {
                                        lst = serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binLoc.BinId && x.ItemMasterId == param.ItemMasterId && !x.IsPallet).ToList();
                                    }
                                    if (lst != null)
                                    {
                                        foreach (var s in lst)
                                        {
                                            var js = new JsonItemSerial
                                            {
                                                SerialNo = s.Serial,
                                                EpcNo = s.EncodedEPC,
                                                PackageQty = s.Packages.HasValue ? s.Packages.Value : 0,
                                                Qty = s.Qty,
                                                CountedQty = s.Qty,
                                                ItemMasterCode = s.a_item_master.Code,
                                                ItemUomCode = s.a_item_uom.Code,
                                                IsPallet = s.IsPallet
                                            };
                                            serialList.Add(js);
                                        }
                                    }
                                }

                                // The results of all parameters are joined in the order the
                                // parameters are enumerated.
                                resp.SerialNos = serialList;
                                resp.Success = true;
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin location: " + query.BinCode + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]");
                        }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Accepts counted serials for the open count and returns before they are stored, so
        /// Success true here only means that processing was started.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdateStockCount")]
        [HttpPost]
        public async Task<JsonResult> UpdateStockCount(JsonItemSerialList stockCountSerialList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper { Controller = "StockTake", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateStockCount" };
            // Access is checked as an Update action on Stock_Take, not as a GET.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Stock_Take.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // In debug mode the full posted payload is logged as JSON before any
                    // validation.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Stock Take", "Incoming Stock Take: " + JsonConvert.SerializeObject(stockCountSerialList));
                    }

                    var wareHouse = StandardHelper.GetWarehouse(stockCountSerialList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + stockCountSerialList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }
                    // The company id comes from the warehouse's entity group, not from the user,
                    // and is passed on to BackgroundProcess for its log rows.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (stockCountSerialList.ItemSerialList != null)
                    {
                        // The user and address are read here, while the request still has them, not on the thread.
                        int userId = _userService.GetUserId(); string userName = _userService.GetUsername(), ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();
                        // A plain Thread keeps running after the request ends. It receives only
                        // the posted list and plain values and opens its own context, and errors
                        // there are not reported in this response.
                        Thread backgroundThread = new Thread(() => BackgroundProcess(stockCountSerialList.ItemSerialList, compId, wareHouse.WarehouseId, stockCountSerialList.StockCountType, userId, userName, ipAddress));
                        backgroundThread.Start();
                        resp.Message = "Data posted for processing...";
                        resp.Success = true;
                    }
                    else
                    {
                        // Only a missing ItemSerialList fails; an empty list still starts the
                        // thread, which then writes nothing but a save call.
                        resp.Success = false;
                        resp.Message = "No serials found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Stock Take", "Error: [" + resp.Message + "]");
                        }
                    }

                }

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Stock Take", "Error: [" + resp.Message + "]");
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Runs on the worker thread. It finds the same open master by type and warehouse, matches
        /// each posted serial number to a stock record and then updates or inserts one
        /// a_stock_count_entry per serial and bin. Nothing is written if no master is open.
        /// </summary>
        private void BackgroundProcess(List<JsonItemSerial> serialList, int compId, int warehouseId, string type, int userId, string userName, string ipAddress)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // All serials are loaded once so that each posted number is matched in memory.
                List<a_item_serial> serialListing = db.a_item_serial.ToList();
                if (serialList != null)
                {
                    var master = db.a_stock_count.FirstOrDefault(x => x.Type == type && x.IsActive && !x.IsCompleted && x.WarehouseId == warehouseId);
                    if (master != null)
                    {
                        foreach (var serial in serialList)
                        {
                            // The first active, received record with that serial number in this
                            // warehouse that is neither disposed nor issued is used; posted
                            // numbers with no such record are skipped without any log.
                            var sn = serialListing.FirstOrDefault(x => x.Serial == serial.SerialNo && x.IsActive && x.IsReceived && !x.IsDisposed && !x.IsIssued && x.a_bin.a_zone.WarehouseId == warehouseId);
                            if (sn != null)
                            {
                                // An entry is keyed by serial and current bin. A repeat post for
                                // the same pair overwrites both counts, so the last post wins,
                                // while a serial that has moved to another bin gets a new entry.
                                var entry = master.a_stock_count_entry.FirstOrDefault(x => x.ItemSerialId == sn.ItemSerialId && x.BinId == sn.BinId);
                                if (entry != null)
                                {
                                    entry.PackageCount = serial.PackageCountedQty;
                                    entry.Count = serial.CountedQty;
                                    db.Entry(entry).State = EntityState.Modified;
                                    Log(compId, "StockTake", "Update", "Serial Update [Serial: " + sn.Serial + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + master.RefNo + "]", userName, ipAddress);
                                }
                                else
                                {
                                    // Zone, bin and warehouse are copied from the serial's current
                                    // bin. ScannedBy is the user id captured on the request
                                    // thread, and ScannedDate is local server time.
                                    var d = new a_stock_count_entry();
                                    d.StockCountId = master.StockCountId;
                                    d.ItemSerialId = sn.ItemSerialId;
                                    d.PackageCount = serial.PackageCountedQty;
                                    d.Count = serial.CountedQty;
                                    d.ZoneId = sn.a_bin.a_zone.ZoneId;
                                    d.BinId = sn.a_bin.BinId;
                                    d.ScannedBy = userId;
                                    d.ScannedDate = DateTime.Now;
                                    d.WarehouseId = sn.a_bin.a_zone.WarehouseId;

                                    db.a_stock_count_entry.Add(d);
                                    Log(compId, "StockTake", "Create", "Serial Entry [Serial: " + sn.Serial + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + master.RefNo + "]", userName, ipAddress);
                                }
                            }
                        }
                        // All entry changes are saved in one call at the end. Each Log call above
                        // has already saved its own row through a separate context, so log rows
                        // are written before the entries.
                        db.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Writes one a_system_log row in its own context and saves it immediately. Controller is
        /// always Stock Take, and a company id of zero or less is stored as 0.
        /// </summary>
        private void Log(int compId, string operation, string action, string description, string userName, string ipAddress)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var s = new a_system_log
                {
                    CompanyId = compId > 0 ? compId : 0,
                    ClientIP = ipAddress,
                    Controller = "Stock Take",
                    Action = action,
                    Operation = operation,
                    Description = description,
                    TransactedBy = userName,
                    TransactedDate = DateTime.Now
                };
                db.a_system_log.Add(s);
                db.SaveChanges();
            }
        }
    }
}
