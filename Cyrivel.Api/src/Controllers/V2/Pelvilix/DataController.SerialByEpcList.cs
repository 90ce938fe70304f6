/*
 * Looks up item serials from lists of EPC or serial codes, in three variants. GetSerialByEpcList
 * returns serials in one warehouse whose state flags equal the query flags. It then applies
 * per-operation checks for palletizing, de-palletizing, disposal and loan transit, and marks items
 * invalid by location type. GetSerialByEpcListPicking returns received, unpicked stock matched by
 * code. GetSerialByEpcListPelvilix works the other way round and returns the requested codes that
 * the database does not hold yet. Each action checks Read access on the Data controller through
 * AclHelper before opening a connection, and maps joined rows onto a_item_serial with Dapper
 * multi-mapping.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Cyrivel.Sync.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    public partial class DataController : ControllerBase
    {
        #region Serial
        /// <summary>
        /// Returns the requested serials that sit in the chosen warehouse in the requested state.
        /// If a serial breaks the rule for the chosen operation, it returns a failure naming that
        /// serial instead.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcList")]
        [HttpPost]
        public async Task<JsonResult> GetSerialByEpcList(JsonItemSerialQuery query)
        {
            var jsonResult = new JsonSerialResponse();

            // log is used only on the denied path below.
            var log = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetSerialByEpcList)
            };

            // Access needs the Read action on the Data controller. Without it, no query runs.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The connection comes from the Entity Framework context and is disposed at the
                // end of the block. The context itself is not wrapped in a using.
                using (var db = new CyrivelDataEntities().Database.Connection)
                {
                    // warehouseId filters the SQL, while the warehouse entity is read only by the
                    // disposal and loan-transit checks.
                    var warehouseId = 0;
                    a_warehouse warehouse = null;
                    // Loan-transit queries are looked up in the destination warehouse. All others
                    // use the query warehouse. The matching object must be present in the query,
                    // or this throws.
                    if (query.IsLoanTransit)
                    {
                        // IsLoanTransit takes priority here. DestinationLocation must be set, and
                        // query.Warehouse is not read at all on this path.
                        warehouse = StandardHelper.GetWarehouse(query.DestinationLocation.WarehouseId);
                        warehouseId = query.DestinationLocation.WarehouseId;
                    }
                    else
                    {
                        warehouse = StandardHelper.GetWarehouse(query.Warehouse.WarehouseId);
                        warehouseId = query.Warehouse.WarehouseId;
                    }
                    // EpcList is bound as an IN list by Dapper. It is compared against EncodedEPC,
                    // not Serial.
                    var serials = query.EpcList;
                    var details = new List<a_item_serial>();

                    // Only serials whose received, picked, issued, loan-transit and
                    // transfer-transit flags equal the query flags, and that are not disposed,
                    // missing, written off or reserved, come back. Serials that fail any of these
                    // are left out silently rather than reported.
                    details = db
                        .Query<a_item_serial, a_item_master, a_item_uom, a_bin, a_zone, a_item_serial>(
                            @"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on d.BinId = a.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and e.WarehouseId = @Warehouse and a.IsReceived = @IsReceived and a.IsPicked = @IsPicked and a.IsIssued = @IsIssued and a.IsLoanTransit = @IsLoanTransit and a.IsTransferTransit= @IsTransferTransit and !a.IsDisposed and !a.IsDisposalTransit and !a.IsMissing and !a.IsWriteOff and !a.IsWriteOffTransit and !a.IsReserved",
                            (header, itemmaster, itemuom, bin, zone) =>
                            {
                                // Dapper splits each row at the splitOn columns into serial, item
                                // master, UOM, bin and zone objects. The zone is attached to the
                                // bin rather than the serial, so it is reached as
                                // serial.a_bin.a_zone. No warehouse object is mapped.
                                header.a_item_master = itemmaster;
                                header.a_item_uom = itemuom;
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                return header;
                            },
                            new { Serials = serials, Warehouse = warehouseId, IsReceived = query.IsReceived, IsPicked = query.IsPicked, IsIssued = query.IsIssued, IsLoanTransit = query.IsLoanTransit, IsTransferTransit = query.IsTransferTransit },
                            splitOn: "ItemMasterId, ItemUomId, BinId, ZoneId"
                        )
                        .ToList();

                    // If nothing matches, Success stays at its default and SerialNos is not set,
                    // with no message.
                    if (details != null && details.Count > 0)
                    {
                        // Serials are checked and added in the order the query returned them,
                        // which need not match the EpcList order.
                        var serialNos = new List<JsonSerial>();
                        foreach (var serial in details)
                        {
                            //For palletizing
                            if (query.IsPalletize || query.IsPicking || query.IsMarkSold)
                            {
                                // Palletizing, picking and marking sold all refuse a serial that
                                // already has a parent pallet, and the message carries that
                                // serial's number.
                                if (serial.ParentSerialId.HasValue)
                                {
                                    // The first serial that fails a check aborts the whole
                                    // request. No matches are returned, even for serials that
                                    // would pass.
                                    jsonResult.Success = false;
                                    jsonResult.Message = "Serial: " + serial.Serial + " already palletized";
                                    return new JsonResult(jsonResult);
                                }
                            }
                            else if (query.IsDePalletize)
                            {
                                // De-palletizing needs every matched serial to have a parent, so a
                                // single loose serial fails the request.
                                if (!serial.ParentSerialId.HasValue)
                                {
                                    jsonResult.Success = false;
                                    jsonResult.Message = "Serial: " + serial.Serial + " not palletized";
                                    return new JsonResult(jsonResult);
                                }
                            }
                            else if (query.IsDisposal || query.IsLoanTransit)
                            {
                                // This reads warehouse.a_entity.a_entity_group.a_company. It needs
                                // the warehouse returned by StandardHelper.GetWarehouse to be
                                // non-null with that chain loaded.
                                var allowQtyDisposal = warehouse.a_entity.a_entity_group.a_company.EnableNoQtyDisposal;
                                // When the company flag is on, disposal accepts only zero-quantity
                                // serials. Loan transit alone skips this quantity check but still
                                // gets the pallet and parent checks below.
                                if (allowQtyDisposal && serial.Qty != 0 && query.IsDisposal)
                                {
                                    // With EnableNoQtyDisposal on, a disposal serial holding
                                    // quantity 3 fails here, while one holding 0 goes on to the
                                    // pallet checks.
                                    jsonResult.Success = false;
                                    jsonResult.Message = "Serial: " + serial.Serial + " quantity is more than 0";
                                    return new JsonResult(jsonResult);
                                }
                                // For disposal and loan transit, a serial that is itself a pallet
                                // is rejected, and so is one still inside a pallet.
                                if (serial.IsPallet)
                                {
                                    jsonResult.Success = false;
                                    jsonResult.Message = "Serial: " + serial.Serial + " is a pallet";
                                    return new JsonResult(jsonResult);
                                }
                                if (serial.ParentSerialId.HasValue)
                                {
                                    jsonResult.Success = false;
                                    jsonResult.Message = "Serial: " + serial.Serial + " already palletized";
                                    return new JsonResult(jsonResult);
                                }
                            }

                            // When a location type is given, a fixed-asset item sent to location
                            // type "D" is still returned, but marked IsInvalid. Non-asset items
                            // are always valid.
                            if (!string.IsNullOrEmpty(query.LocationType))
                            {
                                // Because isFA is compared with == true and != true, a null isFA
                                // counts as non-asset. So isFA true with LocationType D goes to
                                // the IsInvalid branch, while isFA null or false with D stays
                                // valid.
                                if (
                                    (serial.a_item_master.isFA == true &&
                                        query.LocationType != "D") || serial.a_item_master.isFA != true)
                                {
                                    // DisplayQty divides the stored quantity by the UOM
                                    // multiplier: a serial holding 24 with a multiplier of 12
                                    // shows 2. The three Add calls build the same fields and
                                    // differ only in IsInvalid.
                                    serialNos.Add(new JsonSerial
                                    {
                                        BinId = serial.BinId,
                                        ItemSerialId = serial.ItemSerialId,
                                        ItemMasterId = serial.ItemMasterId,
                                        ItemUomId = serial.ItemUomId,
                                        SerialNo = serial.Serial,
                                        EpcNo = serial.EncodedEPC,
                                        Qty = serial.Qty,
                                        DisplayQty = serial.Qty / serial.a_item_uom.Multiplier,
                                        ItemMasterCode = serial.a_item_master.Code,
                                        Description = serial.a_item_master.Description,
                                        ItemUomCode = serial.ItemUomId == null ? null : serial.a_item_uom.Code
                                    });
                                }
                                else
                                {
                                    serialNos.Add(new JsonSerial
                                    {
                                        BinId = serial.BinId,
                                        ItemSerialId = serial.ItemSerialId,
                                        ItemMasterId = serial.ItemMasterId,
                                        ItemUomId = serial.ItemUomId,
                                        SerialNo = serial.Serial,
                                        EpcNo = serial.EncodedEPC,
                                        Qty = serial.Qty,
                                        DisplayQty = serial.Qty / serial.a_item_uom.Multiplier,
                                        ItemMasterCode = serial.a_item_master.Code,
                                        Description = serial.a_item_master.Description,
                                        ItemUomCode = serial.ItemUomId == null ? null : serial.a_item_uom.Code,
                                        IsInvalid = true
                                    });
                                }
                            }
                            else
                            {
                                // Without a location type, every serial that passed the operation
                                // checks is returned as valid.
                                serialNos.Add(new JsonSerial
                                {
                                    BinId = serial.BinId,
                                    ItemSerialId = serial.ItemSerialId,
                                    ItemMasterId = serial.ItemMasterId,
                                    ItemUomId = serial.ItemUomId,
                                    SerialNo = serial.Serial,
                                    EpcNo = serial.EncodedEPC,
                                    Qty = serial.Qty,
                                    DisplayQty = serial.Qty / serial.a_item_uom.Multiplier,
                                    ItemMasterCode = serial.a_item_master.Code,
                                    Description = serial.a_item_master.Description,
                                    ItemUomCode = serial.ItemUomId == null ? null : serial.a_item_uom.Code
                                });
                            }
                        }

                        // Success is true when at least one serial matched and every matched
                        // serial passed its checks.
                        jsonResult.Success = true;
                        jsonResult.SerialNos = serialNos;
                    }
                }
            }
            else
            {
                // A denied request returns Success false with the fixed message and no SerialNos.
                jsonResult.Success = false;
                jsonResult.Message = "Not authenticated!";
                // Denied requests are logged only when the caller's company has debug mode on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    log.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + jsonResult.Message + "]");
                }
            }

            return new JsonResult(jsonResult);
        }

        /// <summary>
        /// This picking variant takes SerialList rather than EpcList. It returns only serials in
        /// the query warehouse that are received and not picked, issued, reserved or in transfer
        /// transit, with no per-operation checks.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcListPicking")]
        [HttpPost]
        public async Task<JsonResult> GetSerialByEpcListPicking(JsonItemSerialQuery query)
        {
            var jsonResult = new JsonSerialResponse();

            // Action is recorded as GetSerialByEpcList, not as this method's name.
            var log = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetSerialByEpcList)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities().Database.Connection)
                {
                    // query.SerialList must be non-null, and its EpcNo values form the IN list.
                    var itemSerials = query.SerialList;

                    var details = new List<a_item_serial>();

                    // The lookup filters on a.Serial, but the parameter is built from the EpcNo
                    // values.
                    details = db
                        .Query<a_item_serial, a_item_master, a_item_uom, a_bin, a_zone, a_item_serial>(
                            @"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on d.BinId = a.BinId inner join a_zone e on e.ZoneId = d.ZoneId where e.WarehouseId = @Warehouse and a.IsReceived and !a.IsPicked and !a.IsIssued and !a.IsTransferTransit and !a.IsDisposed and !a.IsDisposalTransit and !a.IsMissing and !a.IsWriteOff and !a.IsWriteOffTransit and !a.IsReserved and a.Serial in @Serials",
                            (header, itemmaster, itemuom, bin, zone) =>
                            {
                                header.a_item_master = itemmaster;
                                header.a_item_uom = itemuom;
                                header.a_bin = bin;
                                bin.a_zone = zone;
                                return header;
                            },
                            new { Warehouse = query.Warehouse.WarehouseId, Serials = itemSerials.Select(x => x.EpcNo).ToList() },
                            splitOn: "ItemMasterId, ItemUomId, BinId, ZoneId"
                        )
                        .ToList();

                    // Only requested entries found by the lookup are returned, with the stored
                    // item and quantity. Entries the lookup did not find are left out.
                    if (details != null && details.Count > 0)
                    {
                        // Results follow request order, one per requested entry. If the same code
                        // is requested twice and found once, it is returned twice.
                        foreach (var serial in itemSerials)
                        {
                            // The match ignores case, so a stored AB12 answers a requested ab12.
                            var match = details.FirstOrDefault(x => string.Equals(x.Serial, serial.EpcNo, StringComparison.OrdinalIgnoreCase));
                            if (match == null)
                            {
                                continue;
                            }
                            // Both EpcNo and SerialNo echo the requested code. Bin, UOM and
                            // description are not filled in.
                            var item = new JsonSerial
                            {
                                EpcNo = serial.EpcNo,
                                SerialNo = serial.EpcNo,
                                ItemMasterCode = match.a_item_master.Code,
                                ItemMasterId = match.ItemMasterId,
                                Qty = match.Qty
                            };
                            // This adds to SerialNos, which relies on JsonSerialResponse creating
                            // the list. The else branch replaces it instead.
                            jsonResult.SerialNos.Add(item);
                        }
                    }
                    else
                    {
                        jsonResult.SerialNos = new List<JsonSerial>();
                    }

                    // Success is true only if at least one requested code matched. Rows found by
                    // SQL that fail the in-memory match still leave it false.
                    jsonResult.Success = jsonResult.SerialNos.Count > 0;
                }
            }
            else
            {
                jsonResult.Success = false;
                jsonResult.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    log.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + jsonResult.Message + "]");
                }
            }

            return new JsonResult(jsonResult);
        }

        /// <summary>
        /// Returns which of the requested EPCs have no a_item_serial row in the scope chosen by
        /// IsTransfer and IsReturn. Each entry comes back with the request's own serial and item
        /// code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSerialByEpcListPelvilix")]
        [HttpPost]
        public async Task<JsonResult> GetSerialByEpcListPelvilix(JsonItemSerialQuery query)
        {
            var jsonResult = new JsonSerialResponse();

            var log = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetSerialByEpcListPelvilix)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Read.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities().Database.Connection)
                {
                    // An empty SerialList is answered with Success false and no message, not with
                    // an empty list.
                    if (query.SerialList.Count > 0)
                    {
                        // serials holds the EpcNo values for the IN list. The request entries
                        // themselves are kept for building the response.
                        var serials = query.SerialList.Select(x => x.EpcNo).ToList();

                        var details = new List<a_item_serial>();
                        // The flags choose the branch. IsTransfer true with IsReturn false uses
                        // the warehouse-bound query, both false uses the unscoped query, and any
                        // request with IsReturn true takes the last branch.
                        if (query.IsTransfer && !query.IsReturn)
                        {
                            // Transfer without return limits matches to active serials in the
                            // query warehouse. Only serial, item master and UOM columns are
                            // selected, so splitOn needs just ItemMasterId and ItemUomId.
                            details = db
                                .Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(
                                    @"select a.*, b.*, c.* from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on a.BinId = d.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and e.WarehouseId = @Warehouse and a.IsActive",
                                    (header, itemmaster, itemuom) =>
                                    {
                                        // Only the item master and UOM are attached, with no bin
                                        // or zone. IsActive is the only state flag checked.
                                        header.a_item_master = itemmaster;
                                        header.a_item_uom = itemuom;
                                        return header;
                                    },
                                    new { Serials = serials, Warehouse = query.Warehouse.WarehouseId },
                                    splitOn: "ItemMasterId, ItemUomId"
                                )
                                .ToList();
                        }
                        else if (!query.IsTransfer && !query.IsReturn)
                        {
                            // Plain lookups ignore warehouse and active state, so any serial with
                            // a matching EPC counts as registered.
                            details = db
                                .Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(
                                    @"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId where EncodedEPC in @Serials",
                                    (header, itemmaster, itemuom) =>
                                    {
                                        header.a_item_master = itemmaster;
                                        header.a_item_uom = itemuom;
                                        return header;
                                    },
                                    new { Serials = serials },
                                    splitOn: "ItemMasterId, ItemUomId"
                                )
                                .ToList();
                        }
                        else
                        {
                            // Return lookups match active serials in any warehouse. Warehouse is
                            // passed, but the SQL never uses it.
                            details = db
                                .Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(
                                    @"select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId inner join a_bin d on a.BinId = d.BinId inner join a_zone e on e.ZoneId = d.ZoneId where EncodedEPC in @Serials and a.IsActive",
                                    (header, itemmaster, itemuom) =>
                                    {
                                        header.a_item_master = itemmaster;
                                        header.a_item_uom = itemuom;
                                        return header;
                                    },
                                    new { Serials = serials, Warehouse = query.Warehouse.WarehouseId },
                                    splitOn: "ItemMasterId, ItemUomId"
                                )
                                .ToList();
                        }
                        // Success is true for any non-empty request, even when every code is
                        // already registered and the returned list is empty.
                        jsonResult.Success = true;
                        // The response lists codes that are not yet registered. Every EPC found in
                        // the database is removed from the request list, and only the leftovers
                        // are returned.
                        if (details != null && details.Count > 0)
                        {
                            // The removal compares EncodedEPC with ==, which is case-sensitive. A
                            // returned row whose stored EPC differs from the request only in case
                            // therefore removes nothing.
                            foreach(var serial in details)
                            {
                                // Only the first request entry with a given EPC is removed per
                                // matching row. If a code appears twice in the request and once in
                                // the database, one copy is still returned.
                                var detail = query.SerialList.FirstOrDefault(x => x.EpcNo == serial.EncodedEPC);
                                if(detail != null)
                                {
                                    // This removes entries from the caller's query.SerialList in
                                    // place. The list built below reads that mutated list.
                                    query.SerialList.Remove(detail);
                                }
                            }
                            // Worked example: a request for A, B and C, where A and C exist,
                            // returns only B. SerialNo and ItemMasterCode come from the request,
                            // not the database, and Qty is always 1.
                            jsonResult.SerialNos = query.SerialList.Select(sn => new JsonSerial
                            {
                                SerialNo = sn.SerialNo,
                                ItemMasterCode = sn.ItemMasterCode,
                                Qty = 1,
                                EpcNo = sn.EpcNo
                            }).ToList();
                        }
                        else
                        {
                            // When none of the codes exist, every requested entry is returned as
                            // unregistered, in request order.
                            jsonResult.SerialNos = query.SerialList.Select(sn => new JsonSerial
                            {
                                SerialNo = sn.SerialNo,
                                ItemMasterCode = sn.ItemMasterCode,
                                Qty = 1,
                                EpcNo = sn.EpcNo
                            }).ToList();
                        }
                    }
                    else
                    {
                        jsonResult.Success = false;
                    }
                }
            }
            else
            {
                jsonResult.Success = false;
                jsonResult.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    log.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + jsonResult.Message + "]");
                }
            }

            return new JsonResult(jsonResult);
        }
        #endregion
    }
}
