/*
 * Answers read-only serial-number lookups for a warehouse data API, returning a JSON response
 * object with a Success flag and, on failure, a Message. Each action follows the same path. It
 * builds a LogHelper tagged with the caller's IP, username and action name, then checks READ
 * access to the DATA controller through AclHelper. It then opens its own CyrivelDataEntities
 * context in a using block, so the context is disposed when the action returns. Serial rows are
 * filtered on their state flags (active, received, issued, picked, disposed, missing, write-off,
 * reserved and several transit states), and each action picks a different subset of these flags.
 * Failures are written to the log only when the user's company has EnableDebugMode set.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Lists the serials stored in one warehouse that are received, active and not disposed,
        /// issued, missing, written off or in disposal or write-off transit, with the loan-transit
        /// flag matching the request. The warehouse is reached through each serial's bin and zone.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllSerialsByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetAllSerialsByLoc(JsonOrderQuery query)
        {
            // Each branch below sets Success explicitly, so the caller never sees the response
            // type's default value.
            var resp = new JsonItemSerialResponse();

            // The logger is built before the access check so the refusal branch can also log with
            // the caller's IP, username and action name.
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerialsByLoc"
            };

            // Access is checked on every call against the username, company and remote IP. A
            // refusal skips the database entirely and returns "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.READ.ToString(), ControllerType.DATA.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The warehouse is resolved from the request before any serial query. A null
                    // result returns early with the requested code in the message, so the query
                    // below can use wareHouse.WarehouseId.
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (wareHouse is null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                        
                        return new JsonResult(resp);
                    }

                    // The whole predicate runs as one database query, and ToListAsync materialises
                    // the matching rows. A warehouse with no matching serials gives an empty list,
                    // which reaches the success branch and is returned with Success true and no
                    // serials.
                    var itemSerial = await db.a_item_serial.Where(x=> x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsReceived && x.IsActive && !x.IsDisposed && !x.IsIssued
                        && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff
                        && !x.IsWriteOffTransit && x.IsReceived && x.IsLoanTransit == query.IsLoanTransit).ToListAsync();

                    if (itemSerial != null)
                    {
                            // The projection runs in memory over the loaded rows. ItemUomCode is
                            // null when the serial has no UOM id, so a serial without a unit of
                            // measure still maps.
                            var itemSerials = itemSerial.Select(serial => new JsonItemSerial
                                {
                                    SerialNo = serial.Serial, Qty = serial.Qty, ItemMasterCode = serial.a_item_master.Code, 
                                    Description = serial.a_item_master.Description, ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null
                                }).ToList();
                            
                            // The list is returned in the order the database produced it; no sort
                            // is applied.
                            resp.SerialNos = itemSerials;
                            resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serials not found for selected location";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Looks up one serial by exact number and returns its item details. The serial must be
        /// received and active, and must not be issued, missing, disposed, written off, or in loan,
        /// disposal or write-off transit.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerial")]
        [HttpGet]
        public async Task<JsonResult> GetSerial(string serialNo)
        {
            var resp = new JsonItemSerialResponse();

            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.READ.ToString(), ControllerType.DATA.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // FirstOrDefaultAsync gives null when no row passes every flag. A serial that
                    // exists but is, for example, issued is therefore reported as not found.
                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x=> x.Serial == serialNo && x.IsActive && !x.IsDisposed
                        && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff
                        && !x.IsWriteOffTransit && !x.IsLoanTransit && !x.IsIssued && x.IsReceived);

                    if (serial != null)
                    {
                        // A serial in transfer transit or reserved passes the query but is
                        // answered with Success true and no SerialNo. Callers must check SerialNo
                        // as well as Success. Nothing is logged on this path.
                        if (serial.IsTransferTransit || serial.IsReserved)
                        {
                            resp.Success = true;
                            return new JsonResult(resp);
                        }
                        
                        // ItemUomCode is null when the serial has no UOM id, matching the mapping
                        // used for the serial list.
                        var serialResp = new JsonItemSerial
                        {
                            SerialNo = serial.Serial, Qty = serial.Qty, ItemMasterCode = serial.a_item_master.Code, 
                            Description = serial.a_item_master.Description, ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null
                        };
                        
                        resp.SerialNo = serialResp;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serialNo + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Returns a detailed view of a serial found by serial number or encoded EPC. Only IsActive
        /// is filtered, so issued, picked or disposed serials are still found and reported with
        /// their status.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialDetails")]
        [HttpGet]
        public async Task<JsonResult> GetSerialDetails(string serialNo)
        {
            var resp = new JsonSingleSerialResponse();

            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerial"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.READ.ToString(), ControllerType.DATA.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The same input string is compared with both Serial and EncodedEPC, so a
                    // scanned tag value and a typed serial number resolve to the same row. If
                    // several rows match, the first one the query returns is used.
                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x=> (x.Serial == serialNo || x.EncodedEPC == serialNo) && x.IsActive);

                    if (serial != null)
                    {
                        // The receiving record, if any, supplies the order reference and the
                        // received date. When none exists, OrderNo is null and ReceivedDate takes
                        // the default value of its type.
                        var grnSerial = await db.a_receiving_serial.FirstOrDefaultAsync(x => x.ItemSerialId == serial.ItemSerialId && x.IsActive);
                        // Category, Color, Size and Location each join a code, a dash and a
                        // description, so a group coded G1 described as Tools gives "G1-Tools".
                        // IsFA is "Yes" only when isFA equals true, so null and false both give
                        // "No". Transfer date and order come from the last picking serial and are
                        // null unless the serial is issued. Status is tested in the order Issued,
                        // Picked, Received: a serial flagged both picked and received reads
                        // "Picked", and "Active" appears only when none of the three flags is set.
                        var serialResp = new JsonSerial
                        {
                            SerialNo = serial.Serial, Qty = serial.Qty, ItemMasterId = serial.a_item_master.ItemMasterId, ItemMasterCode = serial.a_item_master.Code, 
                            Description = serial.a_item_master.Description, ItemUomCode = serial.a_item_uom.Code, 
                            ItemCategory = serial.a_item_master.a_item_group.Code + "-" +serial.a_item_master.a_item_group.Description,
                            Color = serial.a_item_master.a_item_color.Code + "-" + serial.a_item_master.a_item_color.Description, 
                            Size = serial.a_item_master.a_item_size.Code + "-" + serial.a_item_master.a_item_size.Description, 
                            Image = serial.a_item_master.Image != null ? System.Convert.ToBase64String(serial.a_item_master.Image) : null,
                            Location = serial.a_bin.a_zone.a_warehouse.Code + "-" +serial.a_bin.a_zone.a_warehouse.Description,
                            OrderNo = grnSerial?.a_receiving_detail.a_receiving.ReceivingRefNo,
                            ReceivedDate = grnSerial != null ? grnSerial.ReceivedDate : default,
                            IsFA = serial.a_item_master.isFA == true ? "Yes" : "No",
                            TransferDate = !serial.IsIssued ? null : serial.a_picking_serial.LastOrDefault().PickedDate,
                            TransferOrder = !serial.IsIssued ? null : serial.a_picking_serial.LastOrDefault().a_picking_detail.a_picking.RefNo,
                            Status = serial.IsIssued ?"Issued" : serial.IsPicked ? "Picked" : serial.IsReceived ? "Received" : "Active"
                        };

                        // Any active serial that was found is returned here with Success true,
                        // whatever its status.
                        resp.SerialNo = serialResp;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serialNo + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Checks that a serial is usable from a given warehouse, optionally narrowed to a
        /// sub-warehouse. It returns the serial's bin, serial, item and UOM ids along with its
        /// codes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CheckSerial")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial(string serialNo, decimal qty, int warehouseId, string locationType, int? subwarehouseId)
        {
            var resp = new JsonSingleSerialResponse();

            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CheckSerial"
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.READ.ToString(), ControllerType.DATA.ToString(),
                HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Declared before the branch so that both query variants assign the variable
                    // checked below.
                    a_item_serial serial = null;
                    // With a sub-warehouse id, the serial must also belong to that sub-warehouse.
                    // Without one, no sub-warehouse condition is applied at all.
                    if (subwarehouseId != null)
                    {
                        // Unlike GetSerial, this query excludes picked serials and does not filter
                        // issued, reserved, loan-transit or transfer-transit serials.
                        serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive && x.IsReceived
                            && !x.IsPicked && !x.IsDisposed && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff
                        && !x.IsWriteOffTransit && x.a_bin.a_zone.WarehouseId == warehouseId && x.SubWarehouseId == subwarehouseId);                        
                    }
                    else
                    {
                        serial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == serialNo && x.IsActive && x.IsReceived
                            && !x.IsPicked && !x.IsDisposed && !x.IsMissing && !x.IsDisposalTransit && !x.IsWriteOff
                        && !x.IsWriteOffTransit && x.a_bin.a_zone.WarehouseId == warehouseId);
                    }

                    if (serial != null)
                    {
                        // The location type matters only for fixed-asset items. A null or empty
                        // type accepts every serial that was found.
                        if (!string.IsNullOrEmpty(locationType))
                        {
                            // A fixed-asset serial is accepted for any type except "D". For a
                            // fixed asset with type "D", neither branch runs, so the response has
                            // no SerialNo, no message and no log entry, and Success keeps the
                            // response type's default.
                            if (serial.a_item_master.isFA == true && locationType != "D")
                            {
                                resp.SerialNo = new JsonSerial
                                {
                                    BinId = serial.BinId, ItemSerialId = serial.ItemSerialId, SerialNo = serial.Serial, Qty = serial.Qty, ItemMasterId = serial.ItemMasterId, ItemUomId = serial.ItemUomId,
                                    ItemMasterCode = serial.a_item_master.Code, Description = serial.a_item_master.Description, ItemUomCode = serial.a_item_uom.Code
                                };
                                resp.Success = true;
                            }
                            else if (serial.a_item_master.isFA != true)
                            {
                                resp.SerialNo = new JsonSerial
                                {
                                    BinId = serial.BinId, ItemSerialId = serial.ItemSerialId, SerialNo = serial.Serial, Qty = serial.Qty, ItemMasterId = serial.ItemMasterId, ItemUomId = serial.ItemUomId,
                                    ItemMasterCode = serial.a_item_master.Code, Description = serial.a_item_master.Description, ItemUomCode = serial.a_item_uom.Code
                                };
                                resp.Success = true;
                            }
                        }
                        else
                        {
                            // No location type was given, so the serial is returned whatever its
                            // fixed-asset flag.
                            resp.SerialNo = new JsonSerial
                            {
                                BinId = serial.BinId, ItemSerialId = serial.ItemSerialId, SerialNo = serial.Serial, Qty = serial.Qty, ItemMasterId = serial.ItemMasterId, ItemUomId = serial.ItemUomId,
                                ItemMasterCode = serial.a_item_master.Code, Description = serial.a_item_master.Description, ItemUomCode = serial.a_item_uom.Code
                            };
                            resp.Success = true;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + serialNo + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Looks up one serial in a warehouse, where the received, issued, pallet and picked flags
        /// must equal the values in the request. For example, IsReceived true and IsPicked false
        /// finds a received serial that has not been picked.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
        {
            var resp = new JsonItemSerialResponse();
            
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetSerialByLoc"
            };
            
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.READ.ToString(), ControllerType.DATA.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    // The full UOM table is read into memory. The per-item filter below runs over
                    // this list rather than in the database.
                    var uomListing = await db.a_item_uom.ToListAsync();
                    
                    // An unknown warehouse ends the call here with the requested code in the
                    // message.
                    if (wareHouse is null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                        
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data","Error: [" + resp.Message + "]");
                        
                        return new JsonResult(resp);
                    }
                        
                    // Whatever the request says, reserved serials are excluded, along with
                    // disposed, missing, written-off, disposal-transit and write-off-transit
                    // serials. Loan and transfer transit are not filtered here.
                    var serial = await db.a_item_serial.FirstOrDefaultAsync(x=> x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.Serial == query.SerialNo
                        && x.IsReceived == query.IsReceived && x.IsActive && !x.IsDisposed && x.IsIssued == query.IsIssued && !x.IsMissing && !x.IsDisposalTransit
                        && !x.IsReserved && !x.IsWriteOff && !x.IsWriteOffTransit && x.IsPallet == query.IsPallet && x.IsPicked == query.IsPicked);

                    if (serial != null)
                    {
                        // In merge or split mode, a serial that has a parent serial id is refused
                        // as being in a pallet. The call returns Success false before any UOM
                        // work.
                        if (query.IsMergeSplit)
                        {
                            if (serial.ParentSerialId != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + query.SerialNo + " is in pallet";
                                
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                                
                                return new JsonResult(resp);
                            }
                        }

                        List<JsonUomModel> UomList = null;
                        
                        // The UOM list is filled only when the warehouse's company, reached
                        // through its entity and entity group, enables UOM conversion. Otherwise
                        // ItemUomList is sent as null.
                        if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion)
                        {
                             // Filters the preloaded UOM rows in memory, matching on the item
                             // master code rather than its id and keeping only active rows. Each
                             // row becomes a code and multiplier pair, so a BOX unit with
                             // multiplier 12 gives Code BOX and Multiplier 12.
                             UomList = uomListing.Where(x => x.a_item_master.Code == serial.a_item_master.Code && x.IsActive)
                                 .ToList().Select(y=> new JsonUomModel{Code = y.Code, Multiplier = y.Multiplier}).ToList();
                        }
                        
                        var serialResp = new JsonItemSerial
                        {
                            SerialNo = serial.Serial,
                            Qty = serial.Qty,
                            ItemMasterCode = serial.a_item_master.Code,
                            Description = serial.a_item_master.Description,
                            ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                            ItemUomList = UomList
                        };

                        resp.SerialNo = serialResp;
                        resp.Success = true;
                    }
                    else
                    {
                        // "Not found" also covers a serial that exists but whose flags differ from
                        // the request, such as a picked serial when IsPicked is false, or any
                        // reserved serial.
                        resp.Success = false;
                        resp.Message = "Serial: " + query.SerialNo + " not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Data","Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data","Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
    }
}
