/*
 * Serves authorized HTTP endpoints that look up pallets, racks, RFID reader settings and delivery
 * orders, and that change stock state when serials are palletized or issued. The lookups open a
 * connection from a new CyrivelDataEntities, run raw SQL through Dapper and wrap the first row or
 * the list in a response whose Success and Message describe the outcome; they catch exceptions and
 * log them through a LogHelper built for each request. UpdatePallet uses Entity Framework change
 * tracking to attach serials to a pallet or detach them, walking up the parent chain to correct
 * quantities. UpdateDeliveryOrderBySerials marks serials as issued, recomputes issued state on
 * orders, pickings and delivery orders, bulk-writes them with Dapper Plus, then starts an
 * unawaited task for inventory transactions, summaries and an optional integration. The only
 * shared state is the injected IUserService, which supplies the caller's username, company,
 * warehouse and user id on each call.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using IntegrationHelper = Cyrivel.Core.Helpers.IntegrationHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Entity;
using Z.Dapper.Plus;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Core.V1.Logics.Integration.OCEAN;
using Cyrivel.Core.V1.Logics.Integration;
using System.Data;
using Cyrivel.Core.V1.Logics.Integration.Lannedor;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Middleware
{
    /// <summary>
    /// Routes resolve to api/v1/prilenor/middleware/Data/&lt;route&gt;, because [controller] takes
    /// the class name without its Controller suffix. IgnoreApi keeps every action out of the
    /// generated Swagger document, even though several actions carry SwaggerOperation summaries.
    /// </summary>
    [Route("api/v1/prilenor/middleware/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// Per-request identity source: the endpoints read username, company, warehouse and user id
        /// from it rather than from request parameters, so results depend on who is calling as that
        /// service resolves them.
        /// </summary>
        private readonly IUserService _userService;
        public DataController(IUserService userService) => _userService = userService;

        /// <summary>
        /// Returns every active, received pallet serial; the query has no warehouse or company
        /// filter. An empty result is reported as Success false, so clients cannot tell "none
        /// found" from an error by Success alone and must read Message.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CheckPutawayPallet")]
        [HttpGet]
        public async Task<JsonBatchResponse> CheckPutawayPallet()
        {
            var resp = new JsonBatchResponse();
            // Built before the try so the catch block can log with the caller's IP, username and
            // action name.
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "CheckPutawayPallet"
            };

            try
            {
                // A new entity context is created only to borrow its underlying connection; Dapper
                // opens a closed connection for each query and closes it again, and the using
                // disposes the connection at the end.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The WHERE clause uses the flag columns as bare conditions, so the database
                    // must accept boolean columns as truth values. EncodedEPC is aliased to
                    // SerialNo so it maps onto the JsonItemSerial property of that name.
                    const string QRY = @"SELECT 
                                    iserial.ItemSerialId, 
                                    iserial.Serial, 
                                    iserial.EncodedEPC AS SerialNo, 
                                    iserial.IsPallet, 
                                    iserial.IsActive,
                                    iserial.BinId,
                                    iserial.SubWarehouseId
                                FROM a_item_serial iserial
                                WHERE iserial.IsPallet
                                    AND iserial.IsActive
                                    AND iserial.IsReceived
                    ";

                    var retValue = await connection.QueryAsync<JsonItemSerial>(QRY).ConfigureAwait(false);
                    var result = retValue.ToList();

                    // Worked example: with three matching rows the message reads "3 pallet for
                    // putaway found" and SerialList holds the three rows.
                    if (result.Any())
                    {
                        resp.Success = true;
                        resp.Message = $"{result.Count} pallet for putaway found";
                        resp.SerialList = result;
                    }
                    else
                    {
                        // SerialList is left unset here, so clients must not rely on it when
                        // Success is false.
                        resp.Success = false;
                        resp.Message = "No pallet for putaway found";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any database or mapping error becomes a failed response carrying the exception
                // text rather than an HTTP error status, so callers must check Success rather than
                // the status code.
                resp.Success = false;
                resp.Message = ex.Message;
                Logger.Log(this._userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            return resp;
        }

        /// <summary>
        /// Accepts either a child serial's EPC or the pallet's own EPC and returns every active,
        /// received item attached to that pallet, with the pallet's EPC alongside.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to retrieve pallet details with attached items by child EPC")]
        [Route("GetPalletDetails")]
        [HttpGet]
        public async Task<JsonPalletResponse> GetPalletDetails([FromQuery] string encodedEpc)
        {
            var resp = new JsonPalletResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetPalletDetails"
            };

            try
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The child row finds its pallet through ParentSerialId, and siblings are all
                    // rows with that same parent, the child itself included. DISTINCT removes the
                    // duplicates that arise when the pallet EPC is given: for a pallet P with
                    // children A and B, the child side matches both A and B, each pairs with
                    // siblings A and B, giving four rows that collapse to two. A pallet with no
                    // children never matches, because the child join needs at least one row.
                    const string QRY = @"SELECT DISTINCT
                                    siblings.ItemSerialId AS SerialId,
                                    siblings.Serial,
                                    siblings.EncodedEPC AS SerialNo,
                                    siblings.ItemMasterId,
                                    im.Code AS ItemMasterCode,
                                    ib.Code AS Brand,
                                    siblings.Remark,
                                    siblings.Qty,
                                    pallet.ItemSerialId AS ParentSerialId,
                                    pallet.EncodedEPC AS PalletSerial
                                FROM a_item_serial child
                                INNER JOIN a_item_serial pallet 
                                    ON child.ParentSerialId = pallet.ItemSerialId
                                INNER JOIN a_item_serial siblings
                                    ON siblings.ParentSerialId = pallet.ItemSerialId
                                LEFT JOIN a_item_master im 
                                    ON siblings.ItemMasterId = im.ItemMasterId
								LEFT JOIN a_item_brand ib
									ON im.ItemBrandId = ib.ItemBrandId
                                WHERE (child.EncodedEPC = @encodedEpc OR pallet.EncodedEPC = @encodedEpc)
                                    AND pallet.IsPallet
                                    AND pallet.IsActive
                                    AND siblings.IsActive
                                    AND siblings.IsReceived
                    ";

                    // The anonymous object binds @encodedEpc; a null value matches nothing since a
                    // comparison with NULL is never true in SQL, so it lands in the not-found
                    // branch.
                    var retValue = await connection.QueryAsync<AttachedItem>(QRY, new { encodedEpc }).ConfigureAwait(false);
                    var result = retValue.ToList();

                    if (result.Any())
                    {
                        resp.Success = true;
                        resp.Message = $"Found {result.Count} items attached to pallet";
                        // All rows share the one pallet reached through the join, so the first
                        // row's PalletSerial stands for the whole list.
                        resp.PalletItems = new JsonPalletItems
                        {
                            AttachedItems = result,
                            PalletSerial = result.First().PalletSerial
                        };
                    }
                    else
                    {
                        // On the not-found path PalletItems is still filled, with an empty list
                        // and the literal "None" as the pallet serial; after an exception it keeps
                        // the response's default value.
                        resp.Success = false;
                        resp.Message = "Item does not belong to this pallet";
                        resp.PalletItems = new JsonPalletItems
                        {
                            AttachedItems = new List<AttachedItem>(),
                            PalletSerial = "None"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                Logger.Log(this._userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            return resp;
        }


        /// <summary>
        /// Looks up a bin whose Description equals the scanned EPC, so rack tags are matched
        /// against the text stored in Description rather than against Code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to retrieve bin rack epc")]
        [Route("GetRackDetails")]
        [HttpGet]
        public async Task<JsonRackResponse> GetRackDetails([FromQuery] string encodedEpc)
        {
            // Rack starts as an empty JsonRack and is replaced only by a found row, so the
            // response never carries a null Rack, including after not-found or an exception.
            var resp = new JsonRackResponse { Rack = new JsonRack() };
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetRackDetails"
            };

            try
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    const string QRY = @"SELECT 
                                    BinId,
                                    ZoneId,
                                    BinTypeId,
                                    Code,
                                    Description
                                   FROM a_bin WHERE Description = @encodedEpc AND IsActive
                                    
                    ";

                    var raw = await connection.QueryAsync<JsonRack>(QRY, new { encodedEpc = encodedEpc }).ConfigureAwait(false);
                    // The query has no ORDER BY, so if several active bins share one Description,
                    // the row returned first by the database is the one used.
                    var result = raw.FirstOrDefault();
                    if (result is not null)
                    {
                        resp.Rack = result;
                        resp.Success = true;
                        // Worked example: a bin whose Description is the scanned EPC produces
                        // "Found <that EPC> rack", since the message echoes Description.
                        resp.Message = "Found " + result.Description + " rack";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Rack not found";
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                Logger.Log(this._userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            return resp;
        }


        /// <summary>
        /// Takes no EPC: returns a single active rack bin in any zone of the caller's warehouse,
        /// for putaway at ground level.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to retrieve bin ground rack epc")]
        [Route("GetRackDetailsGroundPutaway")]
        [HttpGet]
        public async Task<JsonRackResponse> GetRackDetailsGroundPutaway()
        {
            var resp = new JsonRackResponse { Rack = new JsonRack() };
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetRackDetailsGroundPutaway"
            };

            try
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The warehouse comes from the user service, so two users in different
                    // warehouses calling the same URL can get different racks.
                    int wid = this._userService.GetUserWarehouseId();

                    // The subquery limits bins to zones of that warehouse; with no ORDER BY, which
                    // rack comes back among several is up to the database.
                    const string QRY = @"SELECT 
                                    BinId,
                                    ZoneId,
                                    BinTypeId,
                                    Code,
                                    Description
                                   FROM a_bin WHERE IsRack AND IsActive AND ZoneId IN (SELECT ZoneId FROM a_zone WHERE WarehouseId = @wid)
                                    
                    ";

                    var raw = await connection.QueryAsync<JsonRack>(QRY, new { wid }).ConfigureAwait(false);
                    var result = raw.FirstOrDefault();
                    if (result is not null)
                    {
                        resp.Rack = result;
                        resp.Success = true;
                        resp.Message = "Found " + result.Description + " rack";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Rack not found";
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                Logger.Log(this._userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            return resp;
        }


        /// <summary>
        /// operationMode has no binding attribute, but as a simple type on an [ApiController] GET
        /// action ASP.NET Core binds it from the query string.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to retrieve reader settings")]
        [Route("GetReaderSettings")]
        [HttpGet]
        public async Task<JsonReaderSettingsResponse> GetReaderSettings(string operationMode)
        {
            var resp = new JsonReaderSettingsResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetReaderSettings"
            };

            try
            {
                // Read outside the using so the warehouse id is known before the connection is
                // borrowed.
                var wid = this._userService.GetUserWarehouseId();

                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Joins station to reader to reader configuration for the caller's warehouse;
                    // a station with several readers, or a reader with several configurations,
                    // yields several rows and only the first is returned.
                    const string QRY = @"
                        SELECT 
                            rs.Operation,
                            rc.Power,
                            rc.RSSI,
                            rc.SeenCount,
                            rc.TagHoldSecond
                        FROM 
                            a_rfid_station rs
                        JOIN 
                            a_rfid_reader rr ON rs.RfidStationId = rr.RfidStationId
                        JOIN 
                            a_rfid_reader_cfg rc ON rr.RfidReaderId = rc.RfidReaderId
                        WHERE 
                            rs.Operation = @OperationMode 
                            AND rs.WarehouseId = @WarehouseId
                    ";

                    var raw = await connection.QueryAsync<JsonReaderSettings>(QRY, new { OperationMode = operationMode, WarehouseId = wid }).ConfigureAwait(false);
                    var result = raw.FirstOrDefault();

                    // Message stays unset on success; only failures carry text.
                    if (result is not null)
                    {
                        resp.Success = true;
                        resp.ReaderSettings = result;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No reader settings found for the given operation mode and warehouse";
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                Logger.Log(this._userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            return resp;
        }


        /// <summary>
        /// Given EPCs the client flagged as invalid for a delivery order, reports which of them are
        /// tied to a different delivery order, together with that order's delivery and sales
        /// reference numbers. encodedEpcs is a complex type, so under [ApiController] inference it
        /// is read from the request body even though the action is a GET.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to check delivery order items")]
        [Route("CheckItemDeliveryOrder")]
        [HttpGet]
        public async Task<JsonCheckingResponse> CheckItemDeliveryOrder(long deliveryOrderId, JsonSerialResponse encodedEpcs)
        {
            var resp = new JsonCheckingResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "CheckItemDeliveryOrder"
            };

            try
            {
                // Only InvalidSerialNos is read; a null list becomes empty and each entry
                // contributes its EpcNo, so two entries with EPCs X and Y give the list [X, Y].
                var invalidEpcList = encodedEpcs.InvalidSerialNos?.Select(s => s.EpcNo).ToList() ?? new List<string>();

                // An empty list ends the request here with Success false and no database call.
                if (!invalidEpcList.Any())
                {
                    resp.Success = false;
                    resp.Message = "No invalid serial numbers provided.";
                    return resp;
                }

                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Dapper expands IN @invalidEpcList into one parameter per element. The LEFT
                    // JOINs walk from the serial through picking serial, delivery-order serial and
                    // detail to the delivery order, and separately through picking detail and
                    // order detail to the sales order. Because the delivery-order condition sits
                    // in WHERE, rows without any delivery order have a NULL id that fails !=, so
                    // only serials linked to some other delivery order survive.
                    const string QRY = @"SELECT DISTINCT
                                    iserial.ItemSerialId,
                                    iserial.Serial,
                                    iserial.EncodedEPC,
                                    iserial.IsActive,
                                    iserial.BinId,
                                    do.DeliveryRefNo,
                                    do.DeliveryOrderId,
                                    o.RefNo AS OrderRefNo
                                FROM a_item_serial iserial
                                LEFT JOIN a_picking_serial ps ON ps.ItemSerialId = iserial.ItemSerialId
                                LEFT JOIN a_delivery_order_serial dos ON dos.PickingSerialId = ps.PickingSerialId
                                LEFT JOIN a_delivery_order_detail dod ON dod.DeliveryOrderDetailId = dos.DeliveryOrderDetailId
                                LEFT JOIN a_delivery_order do ON do.DeliveryOrderId = dod.DeliveryOrderId
                                LEFT JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId
                                LEFT JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                                LEFT JOIN a_order o ON o.OrderId = od.OrderId
                                WHERE iserial.EncodedEPC IN @invalidEpcList
                                AND do.DeliveryOrderId != @deliveryOrderId
                    ";

                    var result = await connection.QueryAsync<JsonInvalidSerials>(QRY, new { invalidEpcList, deliveryOrderId }).ConfigureAwait(false);
                    var invalidSerials = result.ToList();

                    // Success here means conflicts were found: true when some EPCs belong to other
                    // delivery orders, false when none do.
                    if (invalidSerials.Any())
                    {
                        resp.InvalidEpcs = invalidSerials;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No matching invalid serials found in delivery order.";
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                Logger.Log(this._userService.GetUserCompanyId(), "Data", $"Error: [{resp.Message}]");
            }

            return resp;
        }


        /// <summary>
        /// When IsPalletize is true, moves each listed serial onto the pallet named by
        /// palletizeList.Serial, first detaching it from any current parent; otherwise detaches
        /// each serial from its pallet. Each serial's changes are saved as it is processed, so when
        /// a later serial fails and the request returns early, earlier serials stay changed. No
        /// try/catch surrounds this method, so exceptions reach the framework.
        /// </summary>
        [Authorize]
        [Route("UpdatePallet")]
        [HttpPut]
        public async Task<JsonResult> UpdatePallet(JsonItemSerialList palletizeList)
        {
            var resp = new JsonBatchResponse();
            // Logs for this action are labelled with the Pallet controller rather than Data.
            var Logger = new LogHelper
            {
                Controller = "Pallet",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdatePallet"
            };

            // The ACL check asks for PUT on the Palletize controller type; when it fails nothing
            // is read or written and the response says "Not authenticated!".
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), JsonDataClass.ActionType.PUT.ToString(), JsonDataClass.ControllerType.Palletize.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serials = palletizeList.ItemSerialList;

                    // Loads every a_item_serial row into the tracked context. The target serial,
                    // its ancestors and the destination pallet are then all found in memory from
                    // this list, and because these entities are tracked, edits to them are written
                    // by SaveChangesAsync.
                    var retValue = await db.a_item_serial.ToListAsync();
                    var result = retValue.ToList();

                    // The warehouse is resolved from the warehouse object in the request body, not
                    // from the user's session.
                    var wareHouse = StandardHelper.GetWarehouse(palletizeList.Warehouse);

                    if (wareHouse is null)
                    {
                        resp.Success = false;
                        // Reading Code off the request's warehouse object assumes the client sent
                        // one; the message echoes that code.
                        resp.Message = "Warehouse: " + palletizeList.Warehouse.Code + " not found";
                        if (this._userService.GetUserCompany().EnableDebugMode) { }
                        return new JsonResult(resp);
                    }

                    // The company id reached through the warehouse's entity group is used for the
                    // palletization log entries below.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (serials != null)
                    {
                        // One transaction id per request groups every serial transaction written
                        // in this call; it is the local time formatted down to milliseconds, 17
                        // digits long.
                        var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serials)
                        {
                            // A serial matches by Serial or, when an EPC was sent, by EncodedEPC,
                            // and must be received, active and picked, not issued, missing,
                            // disposed, written off or in disposal or write-off transit, and sit
                            // in a bin of this warehouse. The first serial that finds no match
                            // ends the whole request with "not found".
                            var local = result.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.IsPicked
                       && !x.IsIssued && !x.IsMissing && !x.IsDisposed && !x.IsWriteOff && !x.IsDisposalTransit && !x.IsWriteOffTransit && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                            if (local != null)
                            {
                                if (this._userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(compId, "Update Pallet", $"Serial Processing [Serial: {local.Serial}]");
                                }

                                // Palletize path: a serial that already has a parent is detached
                                // from it first, so the same quantity is not counted on two
                                // pallets.
                                if (palletizeList.IsPalletize)
                                {
                                    long? parentId = null;
                                    // hasRec drives the upward walk: it stays true while the
                                    // current ancestor has a parent of its own.
                                    bool hasRec = local.ParentSerialId != null;
                                    if (local.ParentSerialId != null)
                                    {
                                        if (hasRec) { parentId = local.ParentSerialId; }

                                        // Every ancestor loses the child's Qty, but only the
                                        // direct parent loses one package. Worked example: an item
                                        // with Qty 5 on pallet P (Qty 20, Packages 4), which sits
                                        // on P2 (Qty 50), leaves P at Qty 15 with 3 packages and
                                        // P2 at Qty 45 with its package count unchanged.
                                        while (hasRec)
                                        {
                                            // Ancestors are looked up in the preloaded list, not
                                            // queried again.
                                            var parent = result.FirstOrDefault(x => x.ItemSerialId == parentId);

                                            parent.Qty -= local.Qty;
                                            if (parentId == local.ParentSerialId) parent.Packages = parent.Packages - 1;

                                            // An ancestor whose quantity reaches exactly zero is
                                            // moved to the first active receiving-staging bin when
                                            // one exists and gets a new UpdatedDate; if no such
                                            // bin exists it stays where it is.
                                            if (parent.Qty == 0)
                                            {
                                                var stage = await db.a_bin.FirstOrDefaultAsync(x => x.IsReceivingStaging && x.IsActive);

                                                if (stage != null)
                                                {
                                                    parent.BinId = stage.BinId;
                                                    parent.UpdatedDate = DateTime.Now;
                                                }
                                            }

                                            db.Entry(parent).State = System.Data.Entity.EntityState.Modified;

                                            // Each ancestor is saved as it is visited, so the
                                            // changes made so far stay written if a later step
                                            // throws.
                                            await db.SaveChangesAsync();

                                            // parentId moves up to the next ancestor before the
                                            // inactive check, so the walk continues even when the
                                            // link on an inactive ancestor is cleared.
                                            if (parent.ParentSerialId != null)
                                            {
                                                hasRec = true;
                                                parentId = parent.ParentSerialId;

                                                if (!parent.IsActive) { parent.ParentSerialId = null; };
                                            }
                                            else
                                            {
                                                hasRec = false;
                                            }
                                        }

                                        // After the walk parentId holds the top-most ancestor, so
                                        // loc is the root pallet; it is used only in the log
                                        // message.
                                        var loc = result.FirstOrDefault(x => (x.ItemSerialId == parentId));

                                        // Two transaction rows are written for the detach: one
                                        // from the child's side with the old parent as the last
                                        // argument, and one from the old parent's side with the
                                        // child as the last argument. Packages is passed only when
                                        // the serial is itself a pallet; otherwise 0.
                                        Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, "De-Palletization", local.ItemSerialId, local.IsPallet ? (int)local.Packages : 0, local.Qty, wareHouse.WarehouseId, this._userService.GetUserId(), "", TransactionType.DePallet, local.ItemSerialId, null, local.ParentSerialId);
                                        Logger.Log(compId, "De-Pallatization", $"Serial De-Palletization [Pallet Serial: {loc.Serial}; Pallet Qty: {loc.Qty.ToString()} Child Serial: {local.Serial}; Child Qty: {local.Qty.ToString()}; SKU: {local.a_item_master?.Code}; UOM: {local.a_item_uom?.Code}]");
                                        Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, "De-Palletization", local.ItemSerialId, local.IsPallet ? (int)local.Packages : 0, local.Qty, wareHouse.WarehouseId, this._userService.GetUserId(), "", TransactionType.DePallet, local.ParentSerialId, local.ItemSerialId);

                                        // Cleared only after the transaction rows above, which
                                        // still need the old parent id.
                                        local.ParentSerialId = null;

                                        db.Entry(local).State = System.Data.Entity.EntityState.Modified;

                                        await db.SaveChangesAsync();
                                    }

                                    // The target pallet is found in memory by its Serial and must
                                    // be a received, active pallet in this warehouse.
                                    var palletSerial = result.FirstOrDefault(x => x.Serial == palletizeList.Serial && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsPallet);

                                    // Reaching this error after a detach leaves the serial saved
                                    // without any parent.
                                    if (palletSerial == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Pallet: " + palletizeList.Serial + " not found";
                                        if (this._userService.GetUserCompany().EnableDebugMode) { Logger.Log(this._userService.GetUserCompanyId(), "Palletization", $"Error: [{resp.Message}]"); }
                                        return new JsonResult(resp);
                                    }

                                    // Runs against the database rather than the preloaded list:
                                    // the move is refused if any serial already on the target
                                    // pallet has an active picking serial, or a delivery-order
                                    // serial whose delivery order is active.
                                    if (db.a_item_serial.Any(i => i.ParentSerialId == palletSerial.ItemSerialId
                                        && (db.a_picking_serial.Any(s => s.ItemSerialId == i.ItemSerialId && s.IsActive)
                                            || db.a_delivery_order_serial.Any(s => s.a_picking_serial.ItemSerialId == i.ItemSerialId && s.a_delivery_order_detail.a_delivery_order.IsActive))))
                                    {
                                        resp.Success = false;
                                        resp.Message = "Cant have more than 1 Order in Pallet: " + palletizeList.Serial;
                                        if (this._userService.GetUserCompany().EnableDebugMode) { Logger.Log(this._userService.GetUserCompanyId(), "Palletization", $"Error: [{resp.Message}]"); }
                                        return new JsonResult(resp);
                                    }

                                    // The pallet gains one package and the child's Qty; these
                                    // in-memory changes are saved together with the child below.
                                    palletSerial.Packages = palletSerial.Packages + 1;
                                    palletSerial.Qty += local.Qty;

                                    // Same pair of transaction rows as the detach, now typed
                                    // Pallet and pointing at the new pallet.
                                    Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, "Palletization", local.ItemSerialId, local.IsPallet ? (int)local.Packages : 0, local.Qty, wareHouse.WarehouseId, this._userService.GetUserId(), "", TransactionType.Pallet, local.ItemSerialId, null, palletSerial.ItemSerialId);
                                    Logger.Log(compId, "Palletization", $"Serial Palletization [Pallet Serial: {palletSerial.Serial}; Pallet Qty: {palletSerial.Qty.ToString()} Child Serial: {local.Serial}; Child Qty: {local.Qty.ToString()}; SKU: {local.a_item_master?.Code}; UOM: {local.a_item_uom?.Code}]");
                                    Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, "Palletization", local.ItemSerialId, local.IsPallet ? (int)local.Packages : 0, local.Qty, wareHouse.WarehouseId, this._userService.GetUserId(), "", TransactionType.Pallet, palletSerial.ItemSerialId, local.ItemSerialId);

                                    db.Entry(palletSerial).State = System.Data.Entity.EntityState.Modified;

                                    // The child takes the pallet as its parent and moves into the
                                    // pallet's bin.
                                    local.ParentSerialId = palletSerial.ItemSerialId;
                                    local.BinId = palletSerial.BinId;

                                    db.Entry(local).State = System.Data.Entity.EntityState.Modified;

                                    await db.SaveChangesAsync();
                                    // Message is overwritten for each serial; Success is set to
                                    // true only after the whole loop finishes.
                                    resp.Message = "Pallatized successfully";
                                }
                                else
                                {
                                    // Detaching a serial that has no parent ends the request with
                                    // an error; serials earlier in the list stay detached.
                                    if (local.ParentSerialId == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " is not in pallet";
                                        if (this._userService.GetUserCompany().EnableDebugMode) { }
                                        return new JsonResult(resp);
                                    }

                                    long? parentId = null;
                                    bool hasRec = local.ParentSerialId != null;
                                    if (local.ParentSerialId != null)
                                    {
                                        if (hasRec) { parentId = local.ParentSerialId; }
                                    }

                                    // Same upward walk as in the palletize path: every ancestor
                                    // loses the child's Qty and only the direct parent loses a
                                    // package, except that an emptied parent's UpdatedDate is not
                                    // set here.
                                    while (hasRec)
                                    {
                                        var parent = result.FirstOrDefault(x => x.ItemSerialId == parentId);

                                        parent.Qty -= local.Qty;
                                        if (parentId == local.ParentSerialId) parent.Packages = parent.Packages - 1;

                                        if (parent.Qty == 0)
                                        {
                                            var stage = await db.a_bin.FirstOrDefaultAsync(x => x.IsReceivingStaging && x.IsActive);

                                            if (stage != null)
                                            {
                                                parent.BinId = stage.BinId;
                                            }
                                        }

                                        db.Entry(parent).State = System.Data.Entity.EntityState.Modified;

                                        await db.SaveChangesAsync();

                                        if (parent.ParentSerialId != null)
                                        {
                                            hasRec = true;
                                            parentId = parent.ParentSerialId;

                                            if (!parent.IsActive) { parent.ParentSerialId = null; };
                                        }
                                        else { hasRec = false; }
                                    }

                                    // As above, after the walk parentId names the root pallet,
                                    // which is used only for the log text.
                                    var loc = result.FirstOrDefault(x => (x.ItemSerialId == parentId));

                                    Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, "De-Palletization", local.ItemSerialId, local.IsPallet ? (int)local.Packages : 0, local.Qty, wareHouse.WarehouseId, this._userService.GetUserId(), "", TransactionType.DePallet, local.ItemSerialId, null, local.ParentSerialId);
                                    Logger.Log(compId, "De-Pallatization", $"Serial De-Palletization [Pallet Serial: {loc.Serial}; Pallet Qty: {loc.Qty.ToString()} Child Serial: {local.Serial}; Child Qty: {local.Qty.ToString()}; SKU: {local.a_item_master?.Code}; UOM: {local.a_item_uom?.Code}]");
                                    Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, "De-Palletization", local.ItemSerialId, local.IsPallet ? (int)local.Packages : 0, local.Qty, wareHouse.WarehouseId, this._userService.GetUserId(), "", TransactionType.DePallet, local.ParentSerialId, local.ItemSerialId);

                                    // Cleared only after the two transaction rows, which still
                                    // read the old parent id.
                                    local.ParentSerialId = null;

                                    db.Entry(local).State = System.Data.Entity.EntityState.Modified;

                                    await db.SaveChangesAsync();
                                    resp.Message = "De-Pallatized successfully";
                                }

                            }
                            else
                            {
                                // The first unmatched serial stops the request; later serials in
                                // the list are not processed.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                if (this._userService.GetUserCompany().EnableDebugMode) { }
                                return new JsonResult(resp);
                            }
                        }

                        // Reached only when every serial succeeded. An empty but non-null list
                        // skips the loop and also lands here, giving Success true with no message.
                        resp.Success = true;
                    }
                    else
                    {
                        // A missing ItemSerialList is reported as "No items found".
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (this._userService.GetUserCompany().EnableDebugMode) { }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (this._userService.GetUserCompany().EnableDebugMode) { }
            }
            return new JsonResult(resp);

        }

        /// <summary>
        /// Issues the delivery-order serials whose ids the client sends, then recomputes issued
        /// state on the related sales orders, pickings and delivery orders. The route is
        /// UpdateDeliveryOrderBySerials, regardless of the method name. Exceptions are not caught
        /// here, so they reach the framework.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDeliveryOrderBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateDeliveryOrderBySerials_Dapper(JsonItemSerialList issueList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "UpdateDeliveryOrderBySerials"
            };

            // The entity context is used only for its connection; the DapperPlusContext configures
            // how a_container and a_vehicle rows are saved through that connection.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            using (var context = new DapperPlusContext(connection))
            {
                // One batch id for all inventory transactions of this request; it is the local
                // time down to milliseconds, 17 digits long.
                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Collects completion messages for delivery orders that become fully issued.
                var trace_msg = new List<string>();

                var transactions = new List<TransactionModel>();
                var summaries = new List<SummaryModel>();

                // After a container is inserted or merged, its generated ContainerId is copied
                // into each detail so a following ThenBulkInsert writes them with the right
                // foreign key; Ignore keeps the navigation collection out of the column mapping.
                context.Entity<a_container>()
                       .Identity(x => x.ContainerId)
                       .Ignore(x => x.a_container_detail)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_container_detail.ToList().ForEach(s => s.ContainerId = x.ContainerId);
                           }
                       });

                // Same pattern for vehicles: once the generated VehicleId is known, it is copied
                // onto each attached delivery order.
                context.Entity<a_vehicle>()
                       .Identity(x => x.VehicleId)
                       .Ignore(x => x.a_delivery_order)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_delivery_order.ToList().ForEach(s => s.VehicleId = x.VehicleId);
                           }
                       });

                a_container container = null;
                a_vehicle vehicle = null;

                // Taken from the user's warehouse id; it is used only for the location code in the
                // direct API integration payload.
                var wareHouse = StandardHelper.GetWarehouse(this._userService.GetUserWarehouseId());
                var company = this._userService.GetUserCompany();
                // Captured as locals before the unawaited task below, so that task reads these
                // values rather than asking the user service again.
                int userId = this._userService.GetUserId();
                string userName = this._userService.GetUsername();

                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Issuance", "Incoming Issuance: " + Newtonsoft.Json.JsonConvert.SerializeObject(issueList));
                }

                // Multi-mapping query: each row is split into nine objects at the listed key
                // columns, which must follow the column order of SELECT *. The lambda wires them
                // into one object graph per delivery-order serial, so later code can reach the
                // order, bin and zone without more queries. Only ids present in the request come
                // back; unknown ids, and serials missing any joined row, are simply absent because
                // every join is inner.
                var deliveryserials = connection.Query<a_delivery_order_serial>(
                                                              "select * from a_delivery_order_serial a inner join a_delivery_order_detail b on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial c on c.PickingSerialId = a.PickingSerialId inner join a_picking_detail d on d.PickingDetailId = c.PickingDetailId inner join a_order_detail e on e.OrderDetailId = d.OrderDetailId inner join a_order f on f.OrderId = e.OrderId inner join a_item_serial g on g.ItemSerialId = c.ItemSerialId inner join a_bin h on h.BinId = g.BinId inner join a_zone i on i.ZoneId = h.ZoneId where a.DeliveryOrderSerialId in @Serials",
                                                              new[]
                                                              {
                                                                  typeof(a_delivery_order_serial), typeof(a_delivery_order_detail), typeof(a_picking_serial), typeof(a_picking_detail),
                                                                  typeof(a_order_detail), typeof(a_order), typeof(a_item_serial), typeof(a_bin), typeof(a_zone)
                                                              },
                                                              objects =>
                                                              {
                                                                  var dprs = (a_delivery_order_serial)objects[0];
                                                                  var do_dtl = (a_delivery_order_detail)objects[1];
                                                                  var ps = (a_picking_serial)objects[2];
                                                                  var pd = (a_picking_detail)objects[3];
                                                                  var od_dtl = (a_order_detail)objects[4];
                                                                  var od_header = (a_order)objects[5];
                                                                  var itemserial = (a_item_serial)objects[6];
                                                                  var bin = (a_bin)objects[7];
                                                                  var zone = (a_zone)objects[8];

                                                                  // Map relationships
                                                                  dprs.a_delivery_order_detail = do_dtl;
                                                                  dprs.a_picking_serial = ps;
                                                                  ps.a_picking_detail = pd;
                                                                  ps.a_item_serial = itemserial;
                                                                  itemserial.a_bin = bin;
                                                                  bin.a_zone = zone;

                                                                  pd.a_order_detail = od_dtl;
                                                                  od_dtl.a_order = od_header;

                                                                  return dprs;

                                                              },
                                                              new { Serials = issueList.ItemSerialList.Select(x => x.DeliveryOrderSerialId).ToList() },
                                                              splitOn: "DeliveryOrderDetailId, PickingSerialId, PickingDetailId, OrderDetailId, OrderId, ItemSerialId, BinId, ZoneId"
                                                              );


                // Marks the picking serial and the item serial as issued and stamps issue and loan
                // user and time; for a transfer order the item also leaves received state and is
                // flagged as in transfer transit.
                foreach (var serial in deliveryserials)
                {
                    serial.a_picking_serial.IsIssued = true;
                    serial.a_picking_serial.IssuedBy = this._userService.GetUserId();
                    serial.a_picking_serial.IssuedDate = System.DateTime.Now;
                    serial.a_picking_serial.Container = "Issued";
                    serial.a_picking_serial.a_item_serial.IsIssued = true;
                    serial.LoanBy = this._userService.GetUserId();
                    serial.LoanDate = System.DateTime.Now;

                    if (serial.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer)
                    {
                        serial.a_picking_serial.a_item_serial.IsReceived = false;
                        serial.a_picking_serial.a_item_serial.IsTransferTransit = true;
                        serial.a_picking_serial.a_item_serial.UpdatedDate = System.DateTime.Now;
                    }
                }

                // Writes the delivery-order serials and the listed related entities in bulk.
                // Picking detail and order detail rows are written back with the values they were
                // read with, since only serial-level objects were changed above.
                connection.BulkUpdate(deliveryserials).AlsoBulkUpdate(x => x.a_picking_serial)
                                                                    .AlsoBulkUpdate(x => x.a_picking_serial.a_item_serial)
                                                                    .AlsoBulkUpdate(x => x.a_picking_serial.a_picking_detail)
                                                                    .AlsoBulkUpdate(x => x.a_picking_serial.a_picking_detail.a_order_detail);
               
                if (container != null)
                {
                    connection.BulkMerge(container).ThenBulkInsert(x => x.a_container_detail);
                }

                // Reloads the whole delivery orders touched by these serials, with all their
                // details and serials, so completeness is judged over every serial, not only those
                // in this request. Dapper builds a fresh header for each row holding one detail
                // with one serial; the grouping below merges them.
                var orders = await connection.QueryAsync<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>(
                                                            "select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId where a.DeliveryOrderId in @OrderId",
                                                            (header, dtl, serial, pckserial) =>
                                                            {
                                                                // manual mapping
                                                                header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                                                header.a_delivery_order_detail.Add(dtl);
                                                                dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                                                                dtl.a_delivery_order_serial.Add(serial);
                                                                serial.a_picking_serial = pckserial;

                                                                return header;
                                                            },
                                                            new { OrderId = deliveryserials.Select(x => x.a_delivery_order_detail.DeliveryOrderId).ToList() },
                                                            splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId"
                                                            ).ConfigureAwait(false);


                // Groups rows by delivery order id, keeps the first header and rebuilds its
                // details: each row's single detail is grouped by detail id and given the serials
                // of all its rows. Worked example: an order whose detail D1 has serials S1 and S2
                // arrives as two rows and ends as one header with D1 holding [S1, S2].
                var deliveryOrders = orders.GroupBy(x => x.DeliveryOrderId).Select(g =>
                {
                    var header = g.First();
                    header.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                    {
                        var dtl = v.First();
                        if (dtl.a_delivery_order_serial.Count() > 0) { dtl.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList(); }
                        return dtl;
                    }).ToList();
                    return header;
                }).ToList();

                // Loads the sales orders behind the picking ids of these serials, with order
                // details, pickings, picking details and picking serials. The LEFT JOIN keeps
                // picking details that have no serial yet, and the lambda skips the null serial so
                // such a detail keeps an empty list.
                var orders2 = await connection.QueryAsync<a_order, a_order_detail, a_picking, a_picking_detail, a_picking_serial, a_order>(
                                                           "select * from a_order a inner join a_order_detail b on a.orderid = b.orderid inner join a_picking c on a.orderid = c.orderid inner join a_picking_detail d on b.orderdetailid = d.orderdetailid left join a_picking_serial e on d.pickingdetailid = e.pickingdetailid where c.pickingid in @OrderId",
                                                           (order, orddtl, pckorder, pckdtl, pckserial) =>
                                                           {
                                                               // manual mapping
                                                               order.a_order_detail = order.a_order_detail ?? new List<a_order_detail>();
                                                               order.a_order_detail.Add(orddtl);
                                                               order.a_picking = order.a_picking ?? new List<a_picking>();
                                                               order.a_picking.Add(pckorder);
                                                               pckorder.a_picking_detail = pckorder.a_picking_detail ?? new List<a_picking_detail>();
                                                               pckorder.a_picking_detail.Add(pckdtl);
                                                               pckdtl.a_picking_serial = pckdtl.a_picking_serial ?? new List<a_picking_serial>();
                                                               if (pckserial != null) { pckdtl.a_picking_serial.Add(pckserial); }

                                                               return order;
                                                           },
                                                           new { OrderId = deliveryserials.Select(x => x.a_picking_serial.a_picking_detail.PickingId).ToList() },
                                                           splitOn: "OrderDetailId, PickingId, PickingDetailId, PickingSerialId"
                                                           ).ConfigureAwait(false);

                // Same regrouping per sales order: order details are deduplicated by id, pickings
                // by id, and picking details by id with their serials gathered from every row of
                // the group.
                var salesOrders = orders2.GroupBy(x => x.OrderId).Select(g =>
                {
                    var header = g.First();
                    header.a_order_detail = g.Select(l => l.a_order_detail.Single()).GroupBy(k => k.OrderDetailId).Select(c =>
                    {
                        return c.First();
                    }).ToList();

                    header.a_picking = g.Select(f => f.a_picking.Single()).GroupBy(a => a.PickingId).Select(v =>
                    {
                        var dtl = v.First();
                        dtl.a_picking_detail = v.Select(d => d.a_picking_detail.Single()).GroupBy(e => e.PickingDetailId).Select(k =>
                        {
                            var dtl = k.First();
                            if (dtl.a_picking_serial.Count() > 0) { dtl.a_picking_serial = k.Select(z => z.a_picking_serial.Single()).ToList(); }
                            return dtl;
                        }).ToList();
                        return dtl;
                    }).ToList();
                    return header;
                }).ToList();


                // With the EnableIntegrationLannedorMonitorERP parameter on, only issued
                // quantities are recomputed; in this branch picking and order headers are not
                // flagged as issued.
                if (StandardHelper.GetSystemParameter<bool>(this._userService.GetUserCompanyId(), SystemParameter.EnableIntegrationLannedorMonitorERP))
                {
                    foreach (var sales in salesOrders)
                    {
                        foreach (var po in sales.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                        {
                            foreach (var det in po.a_picking_detail.Where(x => x.IsActive).ToList())
                            {
                                // IssuedQty is recomputed from scratch as the sum of Qty over
                                // active, picked, issued picking serials and copied onto the
                                // matching order detail. The serials issued in this request count
                                // because the rows were reloaded after the bulk update. Worked
                                // example: issued serials of Qty 3 and 2 plus one unissued serial
                                // of Qty 4 give IssuedQty 5.
                                var total_issued = det.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);
                                det.IssuedQty = total_issued;
                                sales.a_order_detail.FirstOrDefault(x => x.OrderDetailId == det.OrderDetailId).IssuedQty = total_issued;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var sales in salesOrders)
                    {
                        // Only active pickings not yet issued are revisited; pickings already
                        // issued keep their stored quantities.
                        foreach (var po in sales.a_picking.Where(x => x.IsActive && !x.IsIssued).ToList())
                        {
                            foreach (var det in po.a_picking_detail.Where(x => x.IsActive).ToList())
                            {
                                var total_issued = det.a_picking_serial.Where(x => x.IsActive && x.IsPicked && x.IsIssued).Sum(a => a.Qty);
                                det.IssuedQty = total_issued;
                                sales.a_order_detail.FirstOrDefault(x => x.OrderDetailId == det.OrderDetailId).IssuedQty = total_issued;
                            }

                            // A picking is complete when every active detail has Qty − IssuedQty ≤
                            // 0, so over-issue also counts: Qty 5 with IssuedQty 5 gives 0 and
                            // completes, Qty 5 with IssuedQty 3 leaves 2 and does not. A picking
                            // with no active details also passes, since All is true on an empty
                            // set.
                            if (po.a_picking_detail.Where(s => s.IsActive).All(x => x.Qty - x.IssuedQty <= 0))
                            {
                                po.IsIssued = true;
                                po.IssuedBy = this._userService.GetUserId();
                                po.IssuedDate = System.DateTime.Now;
                            }
                        }

                        // The same test at order level over active order details decides whether
                        // the sales order is flagged as issued.
                        if (sales.a_order_detail.Where(s => s.IsActive).All(x => x.Qty - x.IssuedQty <= 0))
                        {
                            sales.IsIssued = true;
                            sales.IssuedBy = this._userService.GetUserId();
                            sales.IssuedDate = System.DateTime.Now;
                        }
                    }
                }


                //UPDATE IsIssued if all serial is issued
                foreach (var deliveryOrder in deliveryOrders)
                {
                    // Starts true and ANDs in each detail, so the delivery order counts as issued
                    // only when every serial of every detail has an active, issued picking serial.
                    // Otherwise IsIssued is false and is written back as false by the bulk update
                    // below.
                    deliveryOrder.IsIssued = true;
                    foreach (var deliveryOrderDetail in deliveryOrder.a_delivery_order_detail.ToList())
                    {
                        deliveryOrder.IsIssued &= deliveryOrderDetail.a_delivery_order_serial.All(x => (x.a_picking_serial.IsIssued && x.a_picking_serial.IsActive));
                    }
                    if (deliveryOrder.IsIssued)
                    {
                        deliveryOrder.IssuedBy = this._userService.GetUserId();
                        deliveryOrder.IssuedDate = System.DateTime.Now;
                        trace_msg.Add("Delivery order [" + deliveryOrder.DeliveryRefNo + "] issuance completed by " + this._userService.GetUsername() + "!");
                    }
                }

                // One PickIssue transaction per delivery-order serial, with origin bin, zone and
                // warehouse taken from the item's current bin. The TransactionId field here
                // carries the delivery-order serial id; the batch id is passed separately when the
                // transactions are written.
                transactions.AddRange(deliveryserials.Select(y => new TransactionModel
                {
                    ItemSerialId = y.a_picking_serial.a_item_serial.ItemSerialId,
                    ItemMasterId = y.a_picking_serial.a_item_serial.ItemMasterId,
                    Qty = y.a_picking_serial.Qty,
                    WarehouseId = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                    OriginBin = y.a_picking_serial.a_item_serial.a_bin.BinId,
                    OriginZone = y.a_picking_serial.a_item_serial.a_bin.a_zone.ZoneId,
                    OriginWarehouse = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                    TransactionType = JsonDataClass.TransactionType.PickIssue,
                    TransactionId = y.DeliveryOrderSerialId
                }).ToList());

                // Per bin and item master, the negated sum of item serial Qty, so the bin summary
                // drops by what was issued from it. Worked example: two serials of one item in the
                // same bin with Qty 4 and 6 give TotalQty −10.
                summaries.AddRange(deliveryserials.Select(x => x.a_picking_serial.a_item_serial).GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel
                {
                    Bin = s.FirstOrDefault().a_bin,
                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                    TotalQty = -s.Sum(a => a.Qty)
                }).ToList());


                // Persists the sales order headers with their recomputed order details, picking
                // headers and picking details.
                connection.BulkUpdate(salesOrders).AlsoBulkUpdate(x => x.a_order_detail.ToList())
                                               .AlsoBulkUpdate(x => x.a_picking.ToList())
                                               .AlsoBulkUpdate(x => x.a_picking.SelectMany(y => y.a_picking_detail).ToList());

                // Writes the recomputed IsIssued flags and the issue stamps of the delivery
                // orders.
                connection.BulkUpdate(deliveryOrders);

                // start transaction processs
                Task.Run(async () =>
                {
                    // This block runs in a task that is not awaited, so the response is sent
                    // without waiting for transactions, summaries or integration, and failures
                    // inside it do not reach the caller.
                    if (transactions.Count > 0)
                    {
                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);
                    }

                    if (summaries.Count > 0)
                    {
                        // The V2 summary helper receives every bin and item total in one call,
                        // scoped to the captured company id.
                        Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, company.CompanyId);
                    }

                    // The integrations are checked in order, direct API, then EnableAcuman, then
                    // the Lannedor Monitor ERP parameter, and only the first enabled one runs.
                    if (company.EnableIntegration)
                    {
                        if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.EnableIntegrationDirectAPI))
                        {
                            var itemFullfillment = new List<ItemFullfillmentModel>();

                            // Builds one fulfillment per OrderId sent by the client, with one line
                            // per item master summing the client-sent Qty, located at the user's
                            // warehouse code. Worked example: three entries for one order, two for
                            // item A with Qty 1 and 2 and one for item B with Qty 5, give lines A
                            // 3 and B 5.
                            itemFullfillment = (from x in issueList.ItemSerialList
                                                group x by x.OrderId
                                                 into g
                                                select new ItemFullfillmentModel
                                                {
                                                    // soid is found by matching the client's OrderId
                                                    // group key against DeliveryOrderId among the
                                                    // reloaded delivery orders.
                                                    soid = deliveryOrders.FirstOrDefault(o => o.DeliveryOrderId == g.Key).DeliveryRefNo,
                                                    status = "shipped",
                                                    items = (from d in g
                                                             group d by d.ItemMasterId
                                                 into m
                                                             select new ItemDetailsModel
                                                             {
                                                                 item_id = m.FirstOrDefault().ItemMasterCode,
                                                                 location = wareHouse.Code,
                                                                 qty = m.Sum(s => s.Qty),
                                                             }).ToList()
                                                }).ToList();

                            if (itemFullfillment.Count > 0)
                            {
                                foreach (var model in itemFullfillment)
                                {
                                    // The transaction type is StockTransferOut when the delivery
                                    // order is a transfer and PickIssue otherwise.
                                    var resultFulfill = await IntegrationHelper.PostDataAsync(new IntegrationModel
                                    {
                                        CompId = company.CompanyId,
                                        UserId = userId,
                                        TransactionType = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == model.soid).IsTransfer ? JsonDataClass.TransactionType.StockTransferOut : JsonDataClass.TransactionType.PickIssue,
                                        ItemFullfillmentModel = model
                                    });

                                    var resultData = resultFulfill;

                                    // Both outcomes are logged with the message and receipt id
                                    // returned by the integration helper.
                                    if (resultData.Success)
                                    {
                                        Logger.Log(this._userService.GetUserCompanyId(), "API Integration", $"Success: [{resultData.Message}], Receipt: [{resultData.Receipt_Id}]");
                                    }
                                    else { Logger.Log(this._userService.GetUserCompanyId(), "API Integration", $"Error: [{resultData.Message}], Receipt: [{resultData.Receipt_Id}]"); }
                                }
                            }
                        }
                        else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.EnableAcuman))
                        {
                            // process ACUMAN integration..
                            var transferTypes = deliveryserials.Select(s => new { s.a_picking_serial.a_picking_detail.a_order_detail.a_order.TransferType, s.a_picking_serial.a_picking_detail.a_order_detail.a_order.IsTransfer, s.a_delivery_order_detail.DeliveryOrderId }).Distinct().ToList();

                            // Distinct over transfer type, transfer flag and delivery order id
                            // yields one entry per delivery order. Transfers create a stock
                            // transit, DistOrder orders a customer delivery order, ECommOrder
                            // orders a customer invoice, each followed by a stock adjustment call;
                            // other transfer types send nothing.
                            foreach (var doc in transferTypes)
                            {
                                if (doc.IsTransfer)
                                {
                                    // DeliveryOrderId is narrowed to int for these calls.
                                    await SmartApi.CreateStockTransitSimple(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, Logger);
                                    await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, Logger, false, false, false, false, false, false, true);
                                }
                                else
                                {
                                    if (doc.TransferType == "DistOrder")
                                    {
                                        await SmartApi.CreateCustomerDeliveryOrders(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, Logger);
                                        await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, Logger, false, false, false, false, true);
                                    }
                                    else if (doc.TransferType == "ECommOrder")
                                    {
                                        await SmartApi.CreateCustomerInvoiceSimple(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, Logger);
                                        await SmartApi.CreateStockAdjustmentRFIDSimple(userId, userName, company.CompanyId, true, (int)doc.DeliveryOrderId, Logger, false, false, false, false, true);
                                    }
                                }
                            }
                        }
                        else if (StandardHelper.GetSystemParameter<bool>(company.CompanyId, SystemParameter.EnableIntegrationLannedorMonitorERP))
                        {
                            // One client is created for the task, and a delivery report is posted
                            // for each delivery order touched in this request.
                            LannedorMonitorErpApi lannedorMonitorErpApi = new LannedorMonitorErpApi(company.CompanyId, userId, Logger);
                            foreach (var order in deliveryOrders)
                            {
                                await lannedorMonitorErpApi.PostReportDeliveries(order.DeliveryOrderId);
                            }
                        }
                    }
                });

                // Set as soon as the bulk writes finish, regardless of what the background task
                // later does.
                resp.Success = true;
                resp.Message = "Order successfully issued";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists delivery orders for a warehouse id chosen by the caller, filtered by the stage
        /// flags. Access is granted when the user has either GET on DeliveryOrder or ISSUE on
        /// Issuance.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetAllDeliveryOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllDeliveryOrdersByLoc(int warehouseId, bool IsIssuance, bool IsReceiving, bool IsDelivery, bool IsTransfer, bool IsPutaway)
        {
            var resp = new JsonOrderResponse();
            var Logger = new LogHelper
            {
                Controller = "Issuance",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "GetAllDeliveryOrdersByLoc"
            };

            try
            {
                var isAclAccess = AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.DeliveryOrder.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString())
                    || AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.ISSUE.ToString(), ControllerType.Issuance.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString());

                if (isAclAccess)
                {
                    // The sixth argument is fixed to false; the other flags are passed through as
                    // received.
                    var doList = Issuance.GetDeliveryOrders(warehouseId, IsIssuance, IsReceiving, IsDelivery, IsTransfer, false, IsPutaway);

                    // A null or empty result is reported as "Orders not found".
                    if (doList != null && doList.Count > 0)
                    {
                        var orderIds = doList.Select(o => o.OrderId).ToList();

                        var transporters = new Dictionary<int, string>();
                        // Transporters for all listed orders are fetched in one query; when an
                        // order has several pickings, the last row read wins in the dictionary.
                        using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                        {
                            // Opened explicitly, so Dapper leaves it open after the query and the
                            // using closes it.
                            connection.Open();
                            var pickings = connection.Query<a_picking>(
                                "SELECT OrderId, Transporter FROM a_picking WHERE OrderId IN @orderIds",
                                new { orderIds }
                            );
                            foreach (var p in pickings)
                            {
                                // OrderId is cast to int for the key, and the same cast is used
                                // when reading the dictionary below so the lookups match.
                                transporters[(int)p.OrderId] = p.Transporter;
                            }
                        }


                        resp.Success = true;
                        // OrderId in the output carries the delivery order id and ReservationNo
                        // the sales order's RefNo. IntegrationKey falls back to 0 when null, and
                        // the locations are warehouse codes, with ToLocation null when the order
                        // has no destination warehouse. Orders without a picking get a null
                        // Transporter.
                        resp.Orders = doList.Select(x => new JsonOrder
                        {
                            OrderId = x.DeliveryOrderId,
                            OrderNo = x.DeliveryRefNo,
                            ReservationNo = x.a_order.RefNo,
                            CreatedDate = x.CreatedDate,
                            Transporter = transporters.ContainsKey((int)x.OrderId) ? transporters[(int)x.OrderId] : null,
                            IntegrationKey = (int)x.a_order.IntegrationKey.GetValueOrDefault(),
                            FromLocation = StandardHelper.GetWarehouse(x.a_order.WarehouseId).Code,
                            ToLocation = x.a_order.DestinationWarehouseId != null ? StandardHelper.GetWarehouse((int)x.a_order.DestinationWarehouseId).Code : null
                        }).ToList();
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Orders not found";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    // Unlike the lookups earlier in this controller, denials and errors here are
                    // logged only when the company has debug mode on.
                    if (this._userService.GetUserCompany().EnableDebugMode) { Logger.Log(this._userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]"); }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (this._userService.GetUserCompany().EnableDebugMode) { Logger.Log(this._userService.GetUserCompanyId(), "Issuance", $"Error: [{resp.Message}]"); }
            }

            return new JsonResult(resp);
        }
    }
}
