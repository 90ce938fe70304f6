/*
 * Serves the handheld stock-count (stock take) workflow for one warehouse. It finds the open count
 * case, lists the locations or serials to count, accepts scanned results, and checks which scanned
 * EPCs still need counting. Each public action builds a LogHelper and asks AclHelper.hasApiAccess
 * with the user, company, action type, controller type and client IP. It then opens its own
 * CyrivelDataEntities, resolves the warehouse through StandardHelper and, in most actions, loads
 * the active, uncompleted a_stock_count for that warehouse. Read actions filter a_item_serial rows
 * by one shared set of status flags and by the count's ScanPallet setting. Submit actions call
 * BackgroundProcess or BackgroundProcessNew inline, which load the open count through
 * OpenStockCount and bulk-merge the header and its entries. Failures come back as Success false
 * with a Message inside an ordinary JSON result, and are logged only when the company has
 * EnableDebugMode on.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;
using System.Data;
using System.Data.Entity;
using static Dapper.SqlMapper;
using Z.Dapper.Plus;
using System.Data.Common;
using Dapper;


namespace Cyrivel.Api.Controllers.V1.Pelvilix
{
    /// <summary>
    /// The route combines the fixed prefix with the controller name, so actions resolve as
    /// api/v2/pelvilix/StockCount/&lt;Route&gt;. IgnoreApi keeps every action here out of the API
    /// explorer, so the SwaggerOperation summaries are not listed there.
    /// </summary>
    [Route("api/v2/pelvilix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class StockCountController : ControllerBase
    {

        #region Properties

        /// <summary>
        /// Supplies the username, user id, company id and company settings that every action needs
        /// for the ACL check, the log context and the submit calls.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Created in the constructor rather than injected. UpdateStockCountRevamp and
        /// UpdateStockCountOld use it to store the raw request payload once processing has
        /// returned.
        /// </summary>
        private ILocalDataService _localDataService;

        #endregion

        #region Constructor

        /// <summary>
        /// Takes only the user service from dependency injection. The local data service is built
        /// with new here, so the container cannot supply a different implementation.
        /// </summary>
        public StockCountController(IUserService userService)
        {
            this._userService = userService;
            this._localDataService = new LocalDataService();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the locations a handheld should count for the open count whose Type equals
        /// query.DocType. The shape depends on the type: ByLocation lists the bins named in the
        /// count parameters. The virtual zone, group, sub group and item types list the codes held
        /// in VirtualZones, together with the attempt number. Any other type lists the bins that
        /// had transactions in the parameter's date window and that still hold countable serials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("GetStockCount")]
        [HttpPut]
        public async Task<JsonResult> GetStockCount(JsonOrderQuery query)
        {
            // Locations is filled differently in each branch below. Attempts is set only in the
            // VirtualZones branch.
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            // Built on every request, but it is written to only on the error paths where the
            // company's EnableDebugMode is true.
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"GetStockCount"
            };

            // Needs ApiRead rights on StockTake from this client IP. When access is refused, the
            // caller still receives a normal JSON result carrying "Not authenticated!" rather than
            // an HTTP error status.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ApiRead.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // One context per request. Navigation properties such as a_stock_count_parameter
                // and a_bin are read later inside this block, so they need the context to still be
                // open.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Here the warehouse is resolved from the whole query.Warehouse object. The
                    // early return ends the request before any count lookup.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    var binLocations = new List<JsonLocation>();
                    var itemGroups = new List<JsonItemGrp>();
                    var itemSubGroups = new List<JsonSubItemGroup>();
                    var itemSubGroup2s = new List<JsonSubSubItemGroup>();

                    // All active bins in zones of this warehouse, loaded once. The transaction
                    // branch uses them to turn bin ids into codes and descriptions without another
                    // query per bin.
                    var binList = await db.a_bin.Where(x => x.IsActive == true && x.a_zone.WarehouseId == wareHouse.WarehouseId).ToListAsync();
                    var itemGrps = await db.a_item_group.Where(x => x.IsActive == true).ToListAsync();
                    var subGrps = await db.a_item_sub_group.Where(x => x.IsActive == true).ToListAsync();
                    var subGrp2 = await db.a_item_sub_group2.Where(x => x.IsActive == true).ToListAsync();

                    // Matches on the document type, the warehouse, IsActive and not IsCompleted.
                    // If several rows match, FirstOrDefault picks one without any explicit
                    // ordering.
                    var master = await db.a_stock_count.FirstOrDefaultAsync(x => x.Type == query.DocType && x.IsActive == true && x.IsCompleted == false && x.WarehouseId == wareHouse.WarehouseId);

                    if (master != null)
                    {
                        // Type is stored as a string and compared with enum names, so a stored
                        // value must spell exactly "ByLocation" or one of the other StockCountType
                        // names to reach its branch.
                        if (master.Type == StockCountType.ByLocation.ToString())
                        {
                            // Each parameter row of a by-location count points at one bin. The
                            // locations are returned in the order the parameters are enumerated.
                            var paramBins = master.a_stock_count_parameter.ToList();

                            foreach (var param in paramBins)
                            {
                                var loc = new JsonLocation
                                {
                                    Code = param.a_bin.Code,
                                    Description = param.a_bin.Description,

                                };

                                binLocations.Add(loc);
                            }
                            resp.Locations = binLocations;
                            resp.Success = true;
                        }
                        else if (master.Type == StockCountType.ByVirtualZone.ToString() || master.Type == StockCountType.ByItemGroup.ToString() || master.Type == StockCountType.BySubGroup.ToString() ||
                            master.Type == StockCountType.BySubGroup2.ToString() || master.Type == StockCountType.ByItem.ToString())
                        {
                            // VirtualZones is a semicolon-separated list, and each piece becomes a
                            // location whose Code and Description are both the piece. For example,
                            // "Z1;Z2" gives two locations, and "Z1;Z2;" gives a third with an
                            // empty code, because Split keeps empty pieces.
                            var zones = master.VirtualZones.Split(";").ToList();
                            // The current attempt number is reported only for these types, so the
                            // handheld can tell which attempt it is adding to.
                            resp.Attempts = master.TotalAttempt;

                            foreach (var z in zones)
                            {
                                var loc = new JsonLocation
                                {
                                    Code = z,
                                    Description = z,

                                };
                                resp.Locations.Add(loc);
                            }
                            resp.Success = true;
                        }
                        else
                        {
                            // The transaction window comes from the first parameter row only, so
                            // this branch expects the count to have at least one parameter. Both
                            // bounds are inclusive in the two queries below.
                            var StartDate = master.a_stock_count_parameter.FirstOrDefault().TranStart;
                            var EndDate = master.a_stock_count_parameter.FirstOrDefault().TranEnd;
                            // Bins that were the origin of a transaction in the window, limited to
                            // this warehouse through the a_bin1 navigation. The next query does
                            // the same for destinations through a_bin.
                            var originBinIds = await db.a_item_tran.Where(x => x.OriginBinId != null && x.TransactionDate >= StartDate && x.TransactionDate <= EndDate && x.a_bin1.a_zone.WarehouseId == wareHouse.WarehouseId).Select(s => s.OriginBinId).ToListAsync();
                            var destBinIds = await db.a_item_tran.Where(x => x.DestinationBinId != null && x.TransactionDate >= StartDate && x.TransactionDate <= EndDate && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId).Select(s => s.DestinationBinId).ToListAsync();
                            // Joins both id lists and removes repeats, so each bin is checked
                            // once. For example, origins [5, 7, 5] and destinations [7, 9] give
                            // [5, 7, 9].
                            var mergedIds = originBinIds.Concat(destBinIds).Distinct().ToList();

                            // Each bin costs one Any query against the database, so the number of
                            // round trips grows with the number of distinct bins touched in the
                            // window.
                            foreach (var binId in mergedIds)
                            {
                                var add = false;

                                // With ScanPallet on, a bin qualifies through serials that have no
                                // parent serial. With it off, a bin qualifies through serials not
                                // flagged IsPallet, whether or not they have a parent.
                                if (master.ScanPallet == true)
                                {
                                    // This is the shared countable-stock filter used throughout
                                    // the controller: received and active, and not disposed,
                                    // issued, missing, in disposal transit, written off or in
                                    // write-off transit.
                                    add = db.a_item_serial.Any(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binId && x.ParentSerialId == null);

                                }
                                else
                                {
                                    add = db.a_item_serial.Any(x => x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff && !x.IsWriteOffTransit && x.BinId == binId && x.IsPallet == false);
                                }

                                // A bin that had movement but now holds nothing countable is left
                                // out of the list.
                                if (add)
                                {
                                    // Code and Description come from the bins loaded earlier. A
                                    // null value in either is reported as the text "Invalid".
                                    var loc = new JsonLocation
                                    {
                                        Code = binList.FirstOrDefault(x => x.BinId == binId).Code == null ? "Invalid" : binList.FirstOrDefault(x => x.BinId == binId).Code,
                                        Description = binList.FirstOrDefault(x => x.BinId == binId).Description == null ? "Invalid" : binList.FirstOrDefault(x => x.BinId == binId).Description,

                                    };

                                    binLocations.Add(loc);
                                }
                            }
                            resp.Locations = binLocations;
                            resp.Success = true;
                        }
                    }
                    else
                    {
                        // There is no open count of the requested type for this warehouse. The
                        // message is logged only in debug mode.
                        resp.Success = false;
                        resp.Message = $"Stock take master not found";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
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
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            // Every path that does not return early ends here, with the status carried inside the
            // JSON body.
            return new JsonResult(resp);
        }

        /// <summary>
        /// A GET that tells the handheld whether the warehouse has any open count, whatever its
        /// type, and returns that count's VirtualZones split into a list.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Check for active stock count case")]
        [Route("CheckStockCount")]
        [HttpGet]
        public async Task<JsonResult> CheckStockCount(string Warehouse)
        {
            JsonItemLocationResponse resp = new JsonItemLocationResponse();
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"CheckStockCount"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ApiRead.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Dapper queries run on the connection owned by the EF context. Dapper opens a
                    // closed connection for the call and closes it again afterwards.
                    DbConnection connection = db.Database.Connection;
                    // Here the warehouse is resolved from a plain code string taken from the query
                    // string.
                    var wareHouse = StandardHelper.GetWarehouse(Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + Warehouse + " not found";
                        return new JsonResult(resp);
                    }

                    // A parameterised query. It relies on the database accepting a bare boolean
                    // column and "!" as NOT in the WHERE clause.
                    var sql = "SELECT * FROM a_stock_count WHERE WarehouseId = @WarehouseId AND IsActive AND !IsCompleted";
                    var masters = connection.Query<a_stock_count>(sql, new { WarehouseId = wareHouse.WarehouseId }).ToList();

                    if (masters.Count > 0)
                    {
                        // There is no ORDER BY, so with several open counts the database's row
                        // order decides which one is reported.
                        var master = masters.FirstOrDefault();
                        // Split the same way as in GetStockCount: a trailing semicolon adds an
                        // empty zone code.
                        resp.VirtualZones = master.VirtualZones.Split(";").ToList();
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = $"No active stock count case.";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the serials expected in the open count of query.DocType, scoped by the count's
        /// type and parameters, each with a counted quantity of zero. When the client is not
        /// starting a new attempt, it also returns the entries already recorded for the current
        /// attempt, so counting can resume.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByWarehouse")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByWarehouse(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"GetAllSerialsByBin"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ApiRead.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                    // Loads every a_item_serial row. All the filters below then run in memory, and
                    // navigations such as a_bin and a_item_master are resolved row by row.
                    var serialListing = await db.a_item_serial.ToListAsync();

                    List<a_item_serial> serials = new List<a_item_serial>();

                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // Same lookup as in GetStockCount: the first active, uncompleted count of this
                    // document type in the warehouse.
                    var master = await db.a_stock_count.FirstOrDefaultAsync(x => x.Type == query.DocType && x.IsActive == true && x.IsCompleted == false && x.WarehouseId == wareHouse.WarehouseId);

                    if (master != null)
                    {
                        // ByVirtualZone takes all countable, non-pallet serials whose bin lies in
                        // this warehouse. ScanPallet is not consulted anywhere in this method.
                        if (master.Type == StockCountType.ByVirtualZone.ToString())
                        {
                            serials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                            && x.IsPallet == false).ToList();
                        }
                        else if(master.Type == StockCountType.ByItem.ToString())
                        {
                            // ByItem appends the serials of each parameter's ItemMasterId. If the
                            // same item appears in two parameters, its serials are added twice.
                            var paramBins = master.a_stock_count_parameter.ToList();

                            foreach (var param in paramBins)
                            {
                                serials.AddRange(serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                           && x.IsPallet == false && x.ItemMasterId == param.ItemMasterId).ToList());
                            }

                        }
                        else if (master.Type == StockCountType.ByItemGroup.ToString())
                        {
                            // ByItemGroup matches serials through their item master's group, one
                            // parameter at a time.
                            var itemGroupId = master.a_stock_count_parameter.ToList();

                            foreach (var param in itemGroupId)
                            {
                                serials.AddRange(serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                            && x.IsPallet == false && x.a_item_master.a_item_group.ItemGroupId == param.ItemGroupId).ToList());
                            }
                        }
                        else if (master.Type == StockCountType.BySubGroup2.ToString())
                        {
                            // BySubGroup2 compares the item master's ItemSubGroup2Id with each
                            // parameter's SubGroup2Id.
                            var subGroups = master.a_stock_count_parameter.ToList();

                            foreach (var param in subGroups)
                            {
                                serials.AddRange(serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                              && x.IsPallet == false && x.a_item_master.ItemSubGroup2Id == param.SubGroup2Id).ToList());
                            }
                        }
                        else
                        {
                            // Every other type, including BySubGroup and ByLocation, ends up here.
                            // It matches the sub group reached through the item's sub group2
                            // against param.SubGroupId.
                            var itemMasters = master.a_stock_count_parameter.ToList();

                            foreach (var param in itemMasters)
                            {
                                serials.AddRange(serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                              && x.IsPallet == false && x.a_item_master.a_item_sub_group2.ItemSubGroupId == param.SubGroupId).ToList());
                            }
                        }

                        // An empty result is reported as a failure, so a count whose scope holds
                        // no stock returns Success false rather than an empty list.
                        if (serials != null && serials.Count != 0)
                        {
                            foreach (var se in serials)
                            {
                                // Expected serials start with CountedQty 0, so the handheld adds
                                // scans on top. A missing package count is sent as 0.
                                var serial = new JsonItemSerial
                                {
                                    SerialNo = se.Serial,
                                    ItemSerialId = se.ItemSerialId,
                                    EpcNo = se.EncodedEPC,
                                    PackageQty = se.Packages == null ? 0 : se.Packages.Value,
                                    Qty = se.Qty,
                                    CountedQty = 0,
                                    ItemMasterCode = se.a_item_master.Code,
                                    ItemUomCode = se.a_item_uom.Code,
                                    IsPallet = se.IsPallet,
                                };

                                serialList.Add(serial);
                            }

                            // Resumes the current attempt: entries whose Attempt equals the
                            // count's TotalAttempt are sent back as ExistSerials whenever
                            // IsNewAttempt is false. An attempt with no entries yields an empty
                            // list.
                            if(master.a_stock_count_entry.Where(x=> x.Attempt == master.TotalAttempt).ToList() != null && query.IsNewAttempt == false)
                            {
                                // CountedQty comes from the stored entry's Count. The projection
                                // reads ItemSerialId.Value and the linked serial, so each entry of
                                // this attempt must carry an item serial.
                                resp.ExistSerials = master.a_stock_count_entry.Where(x => x.Attempt == master.TotalAttempt).Select(serial => new JsonItemSerial
                                                                                                             {
                                                                                                                 SerialNo = serial.a_item_serial.Serial,
                                                                                                                 ItemSerialId = serial.ItemSerialId.Value,
                                                                                                                 EpcNo = serial.a_item_serial.Serial,
                                                                                                                 PackageQty = serial.a_item_serial.Packages == null ? 0 : serial.a_item_serial.Packages.Value,
                                                                                                                 Qty = serial.a_item_serial.Qty,
                                                                                                                 CountedQty = serial.Count,
                                                                                                                 ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                                                                                 ItemUomCode = serial.a_item_serial.a_item_uom.Code,
                                                                                                                 IsPallet = serial.a_item_serial.IsPallet,
                                                                                                                 IsRfid = serial.a_item_serial.a_item_master.TrackByRFID == true
                                                                                                             }).ToList();
                            }
                            else
                            {
                                // On a new attempt no earlier entries are returned, and the
                                // scanned total starts at zero.
                                resp.TotalScanned = 0;
                            }

                            resp.SerialNos = serialList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Serials not found for selected warehouse!";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Stock count not found!";

                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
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
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the countable serials of one item category level, chosen by query.GroupType and
        /// found by the code in query.Group. The warehouse and DocType are used only to require an
        /// open count. The serials themselves are not filtered by bin or warehouse.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByCategory")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByCategory(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"GetAllSerialsByBin"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ApiRead.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                    var serialListing = await db.a_item_serial.ToListAsync();
                    // Stays null when GroupType matches none of the three branches or when the
                    // group code is not found. In both cases the request ends with "Serials not
                    // found for selected group".
                    List<a_item_serial> serials = null;

                    // This action resolves the warehouse from query.Warehouse.Code, unlike the
                    // by-warehouse and by-bin actions, which pass the whole object.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse.Code);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    var master = await db.a_stock_count.FirstOrDefaultAsync(x => x.Type == query.DocType && x.IsActive == true && x.IsCompleted == false && x.WarehouseId == wareHouse.WarehouseId);

                    // Unlike the other reads, a missing count ends the request here, before any
                    // serials are selected.
                    if (master == null)
                    {
                        resp.Success = false;
                        resp.Message = "Stock Cound On: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }


                    // Category looks up an a_item_group by code and takes serials whose item
                    // master belongs to it. A found group with no stock gives an empty list with
                    // Success true.
                    if (query.GroupType == GroupType.Category)
                    {
                        var grp = await db.a_item_group.FirstOrDefaultAsync(x => x.Code == query.Group);

                        if (grp != null)
                        {
                            // ScanPallet decides the unit of counting, as in the other reads:
                            // parent-less serials when on, non-pallet serials when off.
                            if (master.ScanPallet == true)
                            {
                                serials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_item_master.ItemGroupId == grp.ItemGroupId
                                 && x.ParentSerialId == null).ToList();
                            }
                            else
                            {
                                serials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_item_master.ItemGroupId == grp.ItemGroupId
                                && x.IsPallet == false).ToList();
                            }
                        }
                    }
                    else if (query.GroupType == GroupType.SubCategory)
                    {
                        // SubCategory has no direct link from the item master, so the code walks
                        // each sub group2 under the found sub group and appends its serials. For
                        // example, children A and B give A's serials followed by B's.
                        var grp = await db.a_item_sub_group.FirstOrDefaultAsync(x => x.Code == query.Group);

                        if (grp != null)
                        {
                            var subGroups = grp.a_item_sub_group2.ToList();
                            List<a_item_serial> grpSerials = null;

                            // If the sub group has no sub group2 children, serials stays null and
                            // the request reports that nothing was found.
                            foreach (var subgrp in subGroups)
                            {
                                if (master.ScanPallet == true)
                                {
                                    grpSerials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_item_master.ItemSubGroup2Id == subgrp.ItemSubGroup2Id
                                     && x.ParentSerialId == null).ToList();
                                }
                                else
                                {
                                    grpSerials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.a_item_master.ItemSubGroup2Id == subgrp.ItemSubGroup2Id
                                    && x.IsPallet == false).ToList();
                                }

                                // ToList returns an empty list when nothing matches, so the first
                                // child creates the result list even when that child has no
                                // serials.
                                if (grpSerials != null)
                                {
                                    if (serials == null)
                                        serials = new List<a_item_serial>();
                                    serials.AddRange(grpSerials);
                                }
                            }
                        }
                    }
                    else if (query.GroupType == GroupType.SubCategory2)
                    {
                        // SubCategory2 matches the item master's ItemSubGroup2Id directly against
                        // the found group.
                        var grp = await db.a_item_sub_group2.FirstOrDefaultAsync(x => x.Code == query.Group);

                        if (grp != null)
                        {
                            if (master.ScanPallet == true)
                            {
                                serials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false 
                                && x.a_item_master.ItemSubGroup2Id == grp.ItemSubGroup2Id && x.ParentSerialId == null).ToList();
                            }
                            else
                            {
                                serials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false 
                                && x.a_item_master.ItemSubGroup2Id == grp.ItemSubGroup2Id && x.IsPallet == false).ToList();
                            }
                        }
                    }

                    if (serials != null)
                    {
                        foreach (var se in serials)
                        {
                            // Here CountedQty is pre-filled with the full quantity, and
                            // ItemSerialId is left unset. The by-warehouse action, by contrast,
                            // starts at zero.
                            var serial = new JsonItemSerial
                            {
                                SerialNo = se.Serial,
                                EpcNo = se.EncodedEPC,
                                PackageQty = se.Packages == null ? 0 : se.Packages.Value,
                                Qty = se.Qty,
                                CountedQty = se.Qty,
                                ItemMasterCode = se.a_item_master.Code,
                                ItemUomCode = se.a_item_uom.Code,
                                IsPallet = se.IsPallet,
                            };

                            serialList.Add(serial);
                        }

                        resp.SerialNos = serialList;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found for selected group";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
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
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the countable serials in one bin of the warehouse for the open count of
        /// query.DocType. For a ByItem count, only serials of the items in the count parameters are
        /// returned. For any other type, every countable serial in the bin is returned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByBin")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByBin(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"GetAllSerialsByBin"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ApiRead.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                    // As in the other serial reads, the whole serial table is loaded and then
                    // filtered in memory.
                    var serialListing = await db.a_item_serial.ToListAsync();

                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // The bin is looked up by code within the resolved warehouse, so the same code
                    // in another warehouse does not match.
                    var binLoc = StandardHelper.GetBinLocation(query.BinCode, wareHouse.WarehouseId);

                    if (binLoc != null)
                    {
                        var entity = await db.a_stock_count.FirstOrDefaultAsync(x => x.Type == query.DocType && x.IsActive == true && x.IsCompleted == false && x.WarehouseId == wareHouse.WarehouseId);

                        // ByItem counts fall to the else branch. So does a missing count, which
                        // then returns without Success or Message being set in this method.
                        if (entity != null && entity.Type != StockCountType.ByItem.ToString())
                        {
                            List<a_item_serial> serials = null;

                            // ScanPallet works as elsewhere: parent-less serials when on,
                            // non-pallet serials when off.
                            if (entity.ScanPallet == true)
                            {
                                serials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.BinId == binLoc.BinId
                                && x.ParentSerialId == null).ToList();
                            }
                            else
                            {
                                serials = serialListing.Where(x => x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.BinId == binLoc.BinId
                                && x.IsPallet == false).ToList();
                            }

                            if (serials != null)
                            {
                                foreach (var se in serials)
                                {
                                    // Quantities are pre-filled as counted, matching the category
                                    // action.
                                    var serial = new JsonItemSerial
                                    {
                                        SerialNo = se.Serial,
                                        EpcNo = se.EncodedEPC,
                                        PackageQty = se.Packages == null ? 0 : se.Packages.Value,
                                        Qty = se.Qty,
                                        CountedQty = se.Qty,
                                        ItemMasterCode = se.a_item_master.Code,
                                        ItemUomCode = se.a_item_uom.Code,
                                        IsPallet = se.IsPallet,
                                    };

                                    serialList.Add(serial);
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
                                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                                }
                            }
                        }
                        else
                        {
                            if (entity != null)
                            {
                                // For a ByItem count, each parameter's item master is searched in
                                // this bin, and the hits are appended in parameter order.
                                var paramBins = entity.a_stock_count_parameter.ToList();

                                foreach (var param in paramBins)
                                {
                                    List<a_item_serial> serials = null;

                                    if (entity.ScanPallet == true)
                                    {
                                        // The bin filter already ties these serials to the
                                        // warehouse. The extra warehouse test narrows nothing
                                        // further.
                                        serials = serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.BinId == binLoc.BinId
                                        && x.ParentSerialId == null && x.ItemMasterId == param.ItemMasterId).ToList();
                                    }
                                    else
                                    {
                                        serials = serialListing.Where(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived == true && x.IsActive == true && x.IsDisposed == false && x.IsIssued == false && x.IsMissing == false && x.IsDisposalTransit == false && x.IsWriteOff == false && x.IsWriteOffTransit == false && x.BinId == binLoc.BinId
                                        && x.IsPallet == false && x.ItemMasterId == param.ItemMasterId).ToList();
                                    }

                                    if (serials != null)
                                    {
                                        foreach (var s in serials)
                                        {
                                            var serial = new JsonItemSerial
                                            {
                                                SerialNo = s.Serial,
                                                EpcNo = s.EncodedEPC,
                                                PackageQty = s.Packages == null ? 0 : s.Packages.Value,  
                                                Qty = s.Qty,
                                                CountedQty = s.Qty,
                                                ItemMasterCode = s.a_item_master.Code,
                                                ItemUomCode = s.a_item_uom.Code,
                                                IsPallet = s.IsPallet,
                                            };

                                            serialList.Add(serial);
                                        }
                                    }
                                }

                                // Success is true even if no parameter item is present in the bin,
                                // because the list is simply empty.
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
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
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
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Accepts the newer scanned-serial payload. It needs Update rights on StockTake and merges
        /// the scans into the warehouse's open count before replying. The "posted for processing"
        /// message is sent only after BackgroundProcessNew has returned, and an exception there
        /// prevents both the reply and the local save.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Revamped stock count submission")]
        [Route("UpdateStockCountRevamp")]
        [HttpPost]
        public async Task<JsonResult> UpdateStockCountRevamp(JsonScannedSerialList list)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"UpdateStockCount"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The lookup takes list.Warehouse directly, and the not-found message prints
                    // that same value.
                    var wareHouse = StandardHelper.GetWarehouse(list.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + list.Warehouse + " not found";
                        return new JsonResult(resp);
                    }

                    // The company id is taken from the warehouse's entity group, not from the
                    // signed-in user.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // A null or empty list is refused with "No serials found". Unlike the other
                    // submit actions, this rejection is not written to the debug log.
                    if (list.ScannedSerialList != null && list.ScannedSerialList.Count > 0)
                    {
                        // The count type is passed as an empty string and newAttempt as true,
                        // whatever the client sent.
                        this.BackgroundProcessNew(list.ScannedSerialList, compId, wareHouse.WarehouseId, "", _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), true);
                        resp.Message = "Data posted for processing...";
                        resp.Success = true;

                        // The raw payload is stored under the tag "UpdateStockCountRevamp" only
                        // after the merge has completed.
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), list, _userService.GetUsername(), "UpdateStockCountRevamp");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No serials found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }
 
        /// <summary>
        /// Accepts the older JsonItemSerialList payload and merges it into the open count through
        /// BackgroundProcess. Unlike UpdateStockCountOld, it does not store the payload with the
        /// local data service.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdateStockCount")]
        [HttpPost]
        public async Task<JsonResult> UpdateStockCount(JsonItemSerialList stockCountSerialList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"UpdateStockCount"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(stockCountSerialList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + stockCountSerialList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // Only null is refused. An empty list still reaches BackgroundProcess and is
                    // answered as a success.
                    if (stockCountSerialList.ItemSerialList != null)
                    {
                        // Runs inline on the request. The client's StockCountType and IsNewAttempt
                        // are passed through.
                        this.BackgroundProcess(stockCountSerialList.ItemSerialList, compId, wareHouse.WarehouseId, stockCountSerialList.StockCountType, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), stockCountSerialList.IsNewAttempt);

                        resp.Message = "Data posted for processing...";
                        resp.Success = true;

                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No serials found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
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
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Same flow as UpdateStockCount, plus a save of the payload through the local data service
        /// after processing, tagged "UpdateStockCount".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdateStockCountOld")]
        [HttpPost]
        public async Task<JsonResult> UpdateStockCountOld(JsonItemSerialList stockCountSerialList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = $"StockTake",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = $"UpdateStockCount"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.StockTake.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(stockCountSerialList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + stockCountSerialList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (stockCountSerialList.ItemSerialList != null)
                    {
                        this.BackgroundProcess(stockCountSerialList.ItemSerialList, compId, wareHouse.WarehouseId, stockCountSerialList.StockCountType, _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), stockCountSerialList.IsNewAttempt);

                        resp.Message = "Data posted for processing...";
                        resp.Success = true;

                        // Stored only when BackgroundProcess returned without throwing.
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), stockCountSerialList, _userService.GetUsername(), "UpdateStockCount");

                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No serials found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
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
                    Logger.Log(_userService.GetUserCompanyId(), "StockTake", "Error: [" + resp.Message + "]", null);
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges older-format scan results into the warehouse's open count, keying entries by the
        /// submitted ItemMasterCode stored in the EPC column. An existing entry with that key has
        /// CountedQty added to its Count. Otherwise a new entry is added to the in-memory list, so
        /// a repeated code later in the same batch accumulates onto it. For example, stored {A: 3}
        /// plus submissions A 2, B 1, B 4 gives A 5 and a new B 5. Nothing is written when no count
        /// is open.
        /// </summary>
        private void BackgroundProcess(List<JsonItemSerial> serialList, int compId, int warehouseId, string type, int userId, string userName, string ipAddress, bool newAttempt)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The EF context serves only as a source of the connection. All reads and writes
                // below go through Dapper.
                DbConnection connection = db.Database.Connection;
                // This takes the first open count of the warehouse regardless of its type.
                var stockCount = OpenStockCount(connection, warehouseId);

                if (stockCount != null)
                {
                    foreach (var serial in serialList)
                    {
                        var entry = stockCount.a_stock_count_entry.FirstOrDefault(x => x.EPC == serial.ItemMasterCode);

                        if (entry != null)
                        {
                            entry.Count += serial.CountedQty;
                        }
                        else
                        {
                            a_stock_count_entry newEntry = new a_stock_count_entry
                            {
                                StockCountId = stockCount.StockCountId,
                                EPC = serial.ItemMasterCode,
                                Count = serial.CountedQty,
                                ScannedBy = userId,
                                ScannedDate = DateTime.Now,
                                WarehouseId = warehouseId
                            };

                            stockCount.a_stock_count_entry.Add(newEntry);
                        }
                    }
                    // Z.Dapper.Plus merges the header and then, through AlsoBulkMerge, its whole
                    // entry list. Existing entries are updated with their new Count and new ones
                    // are inserted, with rows matched according to the Dapper Plus mapping for
                    // these types.
                    connection.BulkMerge(stockCount).AlsoBulkMerge(x => x.a_stock_count_entry);
                }
            }
        }

        /// <summary>The warehouse's open stock count with its entries (the first one when there are several).</summary>
        private static a_stock_count OpenStockCount(DbConnection connection, int warehouseId)
        {
            // The left join still returns one row for an open count that has no entries, with the
            // entry columns null. The $ prefix adds nothing, because the string has no
            // placeholders.
            var sql = $"select * from a_stock_count a left join a_stock_count_entry b on a.StockCountId = b.StockCountId where a.WarehouseId = @Warehouse and a.Isactive and !a.IsCompleted";
            // Dapper multi-mapping yields one header object per joined row, splitting the columns
            // at StockCountEntryId, where the entry part begins.
            var stockCountList = connection
            .Query<a_stock_count, a_stock_count_entry, a_stock_count>(sql, (header, entry) =>
             {
                 // Guarantees a non-null list, so callers can Add to a count that has no entries
                 // yet.
                 header.a_stock_count_entry = header.a_stock_count_entry ?? new List<a_stock_count_entry>();  // initialize if null
                 // When the split column is null, as it is for a count without entries, Dapper
                 // passes a null entry, which is skipped.
                 if (entry != null)
                     header.a_stock_count_entry.Add(entry);
                 return header;

             }, new { Warehouse = warehouseId }, splitOn: "StockCountEntryId");

            // Each row's header holds at most one entry, so rows are grouped by count id and the
            // entries are gathered onto one header. For example, count 4 with entries 10, 11 and
            // 12 arrives as three headers and leaves as one header holding [10, 11, 12]. With
            // several open counts, the first group in row order wins.
            var stockCount = stockCountList
                .GroupBy(x => x.StockCountId)
                .Select(g =>
                {
                    var theOne = g.First();
                    // An empty first header means the count has no entries, which gives a single
                    // row. Otherwise every row carries exactly one entry, so Single holds.
                    if (theOne.a_stock_count_entry.Count != 0)
                        theOne.a_stock_count_entry = g.Select(b => b.a_stock_count_entry.Single()).ToList();
                    return theOne;
                })
                .FirstOrDefault();
            // Null when the warehouse has no active, uncompleted count. Both callers then write
            // nothing.
            return stockCount;
        }

        /// <summary>
        /// Same merge as BackgroundProcess for the newer payload. Entries are keyed by the scanned
        /// Serial and increased by Qty, and IsRFID is recorded only when an entry is first created;
        /// an existing entry keeps its original value. As before, a serial repeated within one
        /// batch accumulates onto the entry created for its first occurrence.
        /// </summary>
        private void BackgroundProcessNew(List<JsonScannedSerial> serialList, int compId, int warehouseId, string type, int userId, string userName, string ipAddress, bool newAttempt)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                DbConnection connection = db.Database.Connection;
                var stockCount = OpenStockCount(connection, warehouseId);

                if (stockCount != null)
                {
                    foreach (var serial in serialList)
                    {
                        var entry = stockCount.a_stock_count_entry.FirstOrDefault(x => x.EPC == serial.Serial);

                        if (entry != null)
                        {
                            entry.Count += serial.Qty;
                        }
                        else
                        {
                            a_stock_count_entry newEntry = new a_stock_count_entry
                            {
                                StockCountId = stockCount.StockCountId,
                                EPC = serial.Serial,
                                Count = serial.Qty,
                                IsRFID = serial.IsRFID,
                                ScannedBy = userId,
                                ScannedDate = DateTime.Now,
                                WarehouseId = warehouseId
                            };

                            stockCount.a_stock_count_entry.Add(newEntry);
                        }
                    }
                    connection.BulkMerge(stockCount).AlsoBulkMerge(x => x.a_stock_count_entry);
                }
            }
        }

        /// <summary>
        /// Filters a list of scanned EPCs for one stock count and attempt. It returns the ones that
        /// still need counting: those not recorded in the reference attempts, or those recorded
        /// with Count 0 in this attempt. Access is checked as Read on ControllerType.Category.
        /// </summary>
        [Authorize]
        [Route("CheckStockTakeEpc")]
        [HttpPost]
        public async Task<JsonResult> CheckStockTakeEpc(JsonSerialRequest request)
        {
            JsonSerialResponse resp = new JsonSerialResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Category.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    DbConnection connection = db.Database.Connection;
                    List<JsonStockTakeSerial> serials = new List<JsonStockTakeSerial> { };

                    // The query selects the requested EPCs that the count has already recorded in
                    // the reference attempts. It excludes any EPC that has a zero-count entry in
                    // the current attempt.
                    var sql = @"SELECT DISTINCT
                                        EPC
                                    FROM
                                        a_stock_count_entry
                                    WHERE
                                        StockCountId = @StockCount
                                            AND EPC NOT IN (SELECT 
                                                EPC
                                            FROM
                                                a_stock_count_entry
                                            WHERE
                                                StockCountId = @StockCount AND Attempt = @Attempt
                                                    AND Count = 0)
                                            AND EPC IN (SELECT 
                                                EPC
                                            FROM
                                                a_stock_count_entry
                                            WHERE";

                    // Attempt 1 is checked against its own entries. Any other value is checked
                    // against all earlier attempts. For example, attempt 3 looks at attempts 1 and
                    // 2.
                    if (request.Attempt == 1)
                    {
                        sql += " StockCountId = @StockCount AND Attempt = @Attempt) AND EPC IN @Serials";
                    }
                    else
                    {
                        sql += " StockCountId = @StockCount AND Attempt < @Attempt) AND EPC IN @Serials";
                    }

                    // Dapper expands "IN @Serials" into one parameter per EPC in request.EpcList.
                    var stockTakeSerials = await connection.QueryAsync<JsonStockTakeSerial>(sql, new { Serials = request.EpcList, StockCount = request.StockCountId, Attempt = request.Attempt });
                    serials = stockTakeSerials.ToList();

                    if (serials != null && serials.Count > 0)
                    {
                        // The response is the requested EPCs minus the ones the query found. For
                        // example, with attempt 2 and EPCs [E1, E2, E3], where E1 was seen in
                        // attempt 1, E2 was seen in attempt 1 but counted 0 in attempt 2, and E3
                        // was never seen, the query returns E1 and the response holds [E2, E3].
                        resp.STSerials = request.EpcList.Where(x => !serials.Select(s => s.EPC).Contains(x)).Select(i => new JsonStockTakeSerial { EPC = i }).ToList();

                        // If every requested EPC was found, the list is empty and Success is not
                        // set by this method.
                        if (resp.STSerials.Count > 0)
                            resp.Success = true;
                    }
                    else
                    {
                        // Nothing matched, so every requested EPC is returned as still needing a
                        // count.
                        resp.STSerials = request.EpcList.Select(i => new JsonStockTakeSerial { EPC = i }).ToList();
                        resp.Success = true;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        #endregion

        #region Support

        /// <summary>
        /// Writes one a_system_log row on its own context, under the controller name "Stock Take".
        /// A company id of zero or below is stored as 0, so -1 becomes 0.
        /// </summary>
        private void Log(int compId, string operation, string action, string description, string userName, string ipAddress)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                //Log Piece
                a_system_log log = new a_system_log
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
                db.a_system_log.Add(log);
                // Saved at once and synchronously, separately from any other context in the
                // request.
                db.SaveChanges();
            }
        }

        #endregion

    }
}
