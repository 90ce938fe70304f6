/*
 * Handles three authorized endpoints for pallets in a warehouse: looking up one scanned serial,
 * building a new pallet from a list of scanned serials, and moving serials onto or off an existing
 * pallet. Pallets and their contents are both rows of a_item_serial, linked by ParentSerialId, and
 * a pallet's Qty and Packages are kept as running totals over its direct and nested children. Each
 * action checks API access through AclHelper, resolves the warehouse with StandardHelper and opens
 * its own CyrivelDataEntities context. CreatePallet and UpdatePallet load the whole a_item_serial
 * table into memory and match children in that list. They save each change as soon as it is made,
 * then record it through InventoryHelper.UpdateSerialTransaction and LogHelper.
 */
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;

namespace Cyrivel.Api.Controllers.V1.PRILENOR.Inbound
{
    /// <summary>
    /// ASP.NET replaces the [controller] token with the class name minus its Controller suffix, so
    /// the actions are reached at paths such as api/v1/PRILENOR/Inbound/Pallet/CreatePallet.
    /// </summary>
    [Route("api/v1/PRILENOR/Inbound/[controller]")]
    [ApiController]
    public class PalletController : Controller
    {
        /// <summary>
        /// Supplies the caller's username, user id, company id and company settings. These are used
        /// for the access checks, the log context, the CreatedBy value and the debug-mode switch.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// The user service comes from dependency injection; the controller keeps no other state
        /// between requests.
        /// </summary>
        public PalletController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Looks up one scanned serial in the requested warehouse. The match uses the serial text
        /// plus the query's IsReceived, IsIssued, IsPallet and IsPicked values, and the row's
        /// details are returned. A well-formed serial that is not found, with no BinCode given, is
        /// reported as success with SerialNo null so the client can go on to create it.
        /// </summary>
        [Authorize]
        [Route("GetSerialByLoc")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByLoc(JsonOrderQuery query)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            // The logger is only written to when the warehouse is missing and the company has
            // debug mode on.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetSerialByLoc" };
            // This endpoint needs READ on the DATA controller type for the caller's company and
            // client IP. Any other outcome returns "Not authenticated!" without touching the
            // database.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.READ.ToString(), ControllerType.DATA.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // With the using declaration, the context is disposed when the method leaves,
                // including the early returns inside the serial branch.
                using var db = new CyrivelDataEntities();
                var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                // Every item UOM row is loaded before the method knows whether UOM conversion
                // applies. The list is only read in the conversion branch, where it is filtered in
                // memory.
                var uomListing = await db.a_item_uom.ToListAsync();
                if (wareHouse == null)
                {
                    resp.Success = false;
                    // query.Warehouse is read for its Code here, so the request must carry a
                    // Warehouse object even when it does not resolve.
                    resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]");
                    }
                }
                else
                {
                    // A serial must be exactly 24 characters and start with the fixed prefix
                    // shown. Anything else gets "Wrong Serial Format!" without a database lookup.
                    if (query.SerialNo.Length == 24 && query.SerialNo.StartsWith("F806A3"))
                    {
                        // The row must lie in a bin whose zone belongs to this warehouse and match
                        // the four query flags exactly. It must also be active and not disposed,
                        // missing, reserved, written off, or in disposal or write-off transit. If
                        // several rows qualify, only the first is used.
                        var serial = await db.a_item_serial
                               .FirstOrDefaultAsync(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                               && x.Serial == query.SerialNo
                               && x.IsReceived == query.IsReceived
                               && x.IsActive
                               && !x.IsDisposed
                               && x.IsIssued == query.IsIssued
                               && !x.IsMissing
                               && !x.IsDisposalTransit
                               && !x.IsReserved
                               && !x.IsWriteOff
                               && !x.IsWriteOffTransit
                               && x.IsPallet == query.IsPallet
                               && x.IsPicked == query.IsPicked);
                        if(serial != null)
                        {
                            // A BinCode in the query means a put-away check, and the serial must
                            // already sit in that bin. A null BinCode skips the check.
                            if(query.BinCode != null && query.BinCode != serial.a_bin.Code)
                            {
                                resp.Success = false;
                                resp.Message = "Scanned pallet is not in the bin to be put away";
                                return Json(resp);
                            }

                            // In merge/split mode, a serial that already has a ParentSerialId is
                            // rejected as being inside a pallet.
                            if (query.IsMergeSplit)
                            {
                                if (serial.ParentSerialId.HasValue)
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + query.SerialNo + " is in pallet";
                                    return Json(resp);
                                }
                            }
                            List<JsonUomModel> uomList = null;
                            // The alternative UOM list is filled only when the company enables UOM
                            // conversion and the serial has an item master; otherwise ItemUomList
                            // stays null.
                            if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion && serial.a_item_master != null)
                            {
                                // Matching is by item master code rather than id, and only active
                                // UOM rows are kept. Each row is reduced to its Code and
                                // Multiplier.
                                uomList = uomListing.Where(x => x.a_item_master.Code == serial.a_item_master.Code && x.IsActive).ToList().Select(y => new JsonUomModel()
                                {
                                    Code = y.Code,
                                    Multiplier = y.Multiplier
                                })
                               .ToList();
                            }
                            // A pallet row reports no item code or description. For other rows
                            // both are read from a_item_master. ItemUomCode is filled only when
                            // the row has an ItemUomId.
                            JsonItemSerial js = new JsonItemSerial()
                            {
                                BinId = serial.BinId,
                                ItemSerialId = serial.ItemSerialId,
                                ItemMasterId = serial.ItemMasterId,
                                ItemUomId = serial.ItemUomId,
                                SerialNo = serial.Serial,
                                ItemMasterCode = serial.IsPallet ? null : serial.a_item_master.Code,
                                Description = serial.IsPallet ? null : serial.a_item_master.Description,
                                ItemUomCode = serial.ItemUomId != null ? serial.a_item_uom.Code : null,
                                Qty = serial.Qty,
                                Batch = serial.Batch,
                                ItemUomList = uomList,
                                IsPallet = serial.IsPallet
                            };
                            
                            resp.SerialNo = js;
                            resp.Success = true;
                        }
                        else
                        {
                            // A missing serial fails the put-away check when a BinCode was sent.
                            // Without a BinCode it counts as success with a null SerialNo, telling
                            // the client to create it.
                            if (query.BinCode != null)
                            {
                                resp.Success = false;
                                resp.Message = "Scanned pallet is not in the bin to be put away";
                                return Json(resp);
                            }
                            resp.Success = true;
                            resp.SerialNo = null;
                            resp.Message = "Serial: " + query.SerialNo + " not found, proceed to create it";
                        }
                    }
                    else
                    {
                        // Reached only for serials that fail the length and prefix test.
                        resp.Success = false;
                        resp.Message = "Wrong Serial Format!";
                    }
                }
            }
            else
            {
                // The access check failed; the response carries no serial data.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return Json(resp);
        }

        /// <summary>
        /// Builds a new pallet from the listed serials. Each child is first detached from any
        /// pallet chain it is in, then attached to the new pallet. The pallet row is inserted when
        /// the first child is found and takes that child's bin. Every step is saved on its own, so
        /// a later child that is not found ends the request with children already moved.
        /// </summary>
        [Authorize]
        [Route("CreatePallet")]
        [HttpPost]
        public async Task<JsonResult> CreatePallet(JsonItemSerialList palletizeList)
        {
            var resp = new JsonBatchResponse();
            // Log entries written through this logger carry the Pallet controller name, the client
            // IP and the caller's username.
            var Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Pallet", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CreatePallet" };
            // Both pallet-changing actions need INBOUND on the INBOUND_TO_PRILENOR controller
            // type, unlike the READ/DATA check of GetSerialByLoc.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.INBOUND.ToString(), ControllerType.INBOUND_TO_PRILENOR.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();

                var itemSerialList = palletizeList.ItemSerialList;
                // The whole serial table is loaded and tracked by this context. Children and
                // parents are later found in this list, and edits to those objects are written by
                // the SaveChangesAsync calls below.
                var serialList = await db.a_item_serial
                                 .ToListAsync();
                var wareHouse = StandardHelper.GetWarehouse(palletizeList.Warehouse);
                if (wareHouse == null)
                {
                    resp.Success = false;
                    // palletizeList.Warehouse must be non-null for this message to be built.
                    resp.Message = "Warehouse: " + palletizeList.Warehouse.Code + " not found";
                }
                else
                {
                    // The company id used for logging comes from the warehouse's entity group, not
                    // from the caller's company.
                    int companyId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (itemSerialList != null)
                    {
                        // The pallet starts only in memory, with placeholder serial and EPC "0",
                        // zero Qty and Packages, and IsPallet set. BinId stays at its default of
                        // 0, and the check further down uses that 0 to tell that the row has not
                        // been inserted yet.
                        var palletSerial = new a_item_serial()
                        {
                            Serial = "0",
                            EncodedEPC = "0",
                            IsReceived = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                            Qty = 0,
                            PrintedCount = 0,
                            Packages = 0,
                            IsActive = true,
                            IsPallet = true
                        };

                        // A millisecond timestamp such as 20240131142501123 is computed once. The
                        // same string is passed to every UpdateSerialTransaction call in this
                        // request.
                        string ticks = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in itemSerialList)
                        {
                            // A child is matched by Serial, or by EncodedEPC when the scan carries
                            // an EpcNo. It must be received, active, not picked, issued, missing,
                            // disposed or written off, not in transit, and in this warehouse.
                            // IsPallet is not filtered, so an existing pallet can be placed inside
                            // the new one.
                            var childSerial = serialList.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                       && x.IsReceived
                                                       && x.IsActive
                                                       && !x.IsPicked
                                                       && !x.IsIssued
                                                       && !x.IsMissing
                                                       && !x.IsDisposed 
                                                       && !x.IsWriteOff
                                                       && !x.IsDisposalTransit
                                                       && !x.IsWriteOffTransit
                                                       && x.IsActive
                                                       && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                            if (childSerial != null)
                            {
                                bool haveParent;
                                
                                var parentId = childSerial.ParentSerialId;
                                haveParent = parentId.HasValue ? true : false;
                                // A child already inside a pallet is taken out of its whole chain
                                // first, so the old pallets' totals drop before the new one's
                                // rise.
                                if (parentId != null)
                                {
                                    // The walk goes up the whole chain of enclosing pallets, not
                                    // just the direct one. Every ancestor loses the child's Qty,
                                    // only the direct pallet loses one package, and each ancestor
                                    // is saved on its own.
                                    // Example: a child of Qty 5 sits in pallet A (Qty 20, 4
                                    // packages), which sits in pallet B (Qty 50, 3 packages).
                                    // Afterwards A has Qty 15 and 3 packages, and B has Qty 45 and
                                    // 3 packages.
                                    while (haveParent)
                                    {
                                        // Parents are found in the in-memory list by id.
                                        var parentSerial = serialList.FirstOrDefault(x => x.ItemSerialId == parentId);
                                        parentSerial.Qty -= childSerial.Qty;
                                        // Only on the first pass does parentId equal the child's
                                        // own ParentSerialId, so only the direct pallet loses a
                                        // package.
                                        if (parentId == childSerial.ParentSerialId)
                                        {
                                            // The pre-decrement already lowers Packages by one,
                                            // and assigning the result back leaves exactly one
                                            // decrement.
                                            parentSerial.Packages = --parentSerial.Packages;
                                        }
                                        db.Entry(parentSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        // The walk goes on while the current ancestor has a parent
                                        // of its own and stops at the top of the chain.
                                        haveParent = parentSerial.ParentSerialId.HasValue ? true : false;
                                        if (haveParent)
                                        {
                                            parentId = parentSerial.ParentSerialId;
                                            // An inactive ancestor has its ParentSerialId cleared
                                            // after its own save. That change reaches the database
                                            // only through a later SaveChangesAsync on this
                                            // context.
                                            if (!parentSerial.IsActive)
                                            {
                                                parentSerial.ParentSerialId = null;
                                            }
                                            parentSerial = null;
                                        }
                                    }

                                    // After the walk, parentId holds the last ancestor visited,
                                    // the top of the chain. In the example above it is B, not A,
                                    // so the log names the outermost pallet and its reduced Qty.
                                    var subParentSerial = serialList.FirstOrDefault(x => x.ItemSerialId == parentId);
                                    // Two mirrored de-palletization records are written. This one
                                    // puts the child id in the first id slot and its former pallet
                                    // id in the third. The one below puts the former pallet id
                                    // first and the child id second. The packages argument is the
                                    // child's Packages only when the child is itself a pallet,
                                    // otherwise 0.
                                    InventoryHelper.UpdateSerialTransaction(
                                        ticks,
                                        "De-Palletization",
                                        childSerial.ItemSerialId,
                                        childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                        childSerial.Qty,
                                        wareHouse.WarehouseId,
                                        _userService.GetUserId(),
                                        "",
                                        TransactionType.DEPALLETIZATION,
                                        childSerial.ItemSerialId,
                                        null,
                                        childSerial.ParentSerialId,
                                        null
                                        );

                                    Logger.Log(companyId, "De-Palletization", "Serial De-Palletization [Pallet Serial: " + subParentSerial.Serial + "; Pallet Qty: " + subParentSerial.Qty.ToString() + " Child Serial: " + childSerial.Serial + "; Child Qty: " + childSerial.Qty.ToString() + "; SKU: " + childSerial.a_item_master?.Code + "; UOM: " + childSerial.a_item_uom?.Code + "]");

                                    InventoryHelper.UpdateSerialTransaction(
                                        ticks,
                                        "De-Palletization",
                                        childSerial.ItemSerialId,
                                        childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                        childSerial.Qty,
                                        wareHouse.WarehouseId,
                                        _userService.GetUserId(),
                                        "",
                                        TransactionType.DEPALLETIZATION,
                                        childSerial.ParentSerialId,
                                        childSerial.ItemSerialId,
                                        null,
                                        null
                                        );
                                    // The child is detached and saved before it is attached to the
                                    // new pallet.
                                    childSerial.ParentSerialId = null;
                                    db.Entry(childSerial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                }
                                

                                // The first found child triggers the insert. The pallet takes that
                                // child's bin, carries no item master or UOM, and is saved once so
                                // that it gets its ItemSerialId.
                                if (palletSerial.BinId == 0)
                                {
                                    palletSerial.BinId = childSerial.BinId;
                                    palletSerial.ItemMasterId = null;
                                    palletSerial.ItemUomId = null;
                                    db.a_item_serial.Add(palletSerial);
                                    await db.SaveChangesAsync();

                                    // After the insert, serial and EPC are both set to the
                                    // requested pallet serial and saved a second time.
                                    palletSerial.Serial = palletizeList.PalletSerial;
                                    palletSerial.EncodedEPC = palletizeList.PalletSerial;
                                    db.Entry(palletSerial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                }

                                (palletSerial.Packages) = (palletSerial.Packages) + 1;
                                // Together with the line above, the pallet gains one package and
                                // the child's Qty. For example, children of Qty 5 and 7 leave the
                                // pallet at Qty 12 with 2 packages.
                                palletSerial.Qty = palletSerial.Qty + childSerial.Qty;
                                db.Entry(palletSerial).State = EntityState.Modified;

                                // The child points to the new pallet and moves to its bin. One
                                // save writes these changes and the pallet totals.
                                childSerial.ParentSerialId = palletSerial.ItemSerialId;
                                childSerial.BinId = palletSerial.BinId;
                                db.Entry(childSerial).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                             

                                // The palletization record carries the child id first and the new
                                // pallet id in the third id slot.
                                InventoryHelper.UpdateSerialTransaction(
                                   ticks,
                                    "Palletization",
                                    childSerial.ItemSerialId,
                                    childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                    childSerial.Qty,
                                    wareHouse.WarehouseId,
                                    _userService.GetUserId(),
                                    "",
                                    TransactionType.PALLETIZATION,
                                    childSerial.ItemSerialId,
                                    null,
                                    palletSerial.ItemSerialId,
                                    null
                                    );
                                Logger.Log(companyId, "Palletization", "Serial Palletization [Pallet Serial: " + palletSerial.Serial + "; Pallet Qty: " + palletSerial.Qty.ToString() + " Child Serial: " + childSerial.Serial + "; Child Qty: " + childSerial.Qty.ToString() + "; SKU: " + childSerial.a_item_master?.Code + "; UOM: " + childSerial.a_item_uom?.Code + "]");
                              
                               
                            }
                            else
                            {
                                // Stops at the first unmatched serial. Pallet rows and children
                                // handled before it stay saved.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return Json(resp);
                            }
                        }
                        // With a non-empty list every child has been attached by this point. An
                        // empty but non-null list inserts no pallet, yet still logs Serial "0" and
                        // reports success.
                        Logger.Log(companyId, "Palletization", "Pallet created [Pallet Serial: " + palletSerial.Serial + "]");

                        resp.Success = true;
                        resp.Message = "Palletized successfully";
                        palletSerial = null;
                        ticks = null;
                    }
                    else
                    {
                        // A null item list is the only case answered with "No items found".
                        resp.Success = false;
                        resp.Message = "No items found";
                    }
                }

                wareHouse = null;
                itemSerialList = null;
                serialList = null;

            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return Json(resp);
        }

        /// <summary>
        /// Moves each listed serial onto the pallet named by palletizeList.Serial when IsPalletize
        /// is true, or off its current pallet when it is false. Serials are handled one by one with
        /// immediate saves, so a failure stops the list with earlier serials already changed.
        /// Success is set only after the loop, and Message reflects the last serial processed.
        /// </summary>
        [Authorize]
        [Route("UpdatePallet")]
        [HttpPut]
        public async Task<JsonResult> UpdatePallet(JsonItemSerialList palletizeList)
        {
            var resp = new JsonBatchResponse();
            // This logger also writes the per-serial debug lines and the pallet error messages.
            var Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Pallet", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdatePallet" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.INBOUND.ToString(), ControllerType.INBOUND_TO_PRILENOR.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using var db = new CyrivelDataEntities();

                var itemSerialList = palletizeList.ItemSerialList;
                // As in CreatePallet, the full serial table is tracked in memory, and children and
                // ancestors are looked up in this list.
                var serialList = await db.a_item_serial.ToListAsync();
                var wareHouse = StandardHelper.GetWarehouse(palletizeList.Warehouse);
                if (wareHouse == null)
                {
                    resp.Success = false;
                    resp.Message = "Warehouse: " + palletizeList.Warehouse.Code + " not found";
                }
                else
                {
                    int companyId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (itemSerialList != null)
                    {
                        // One timestamp is shared by every transaction written in this request.
                        string ticks = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in itemSerialList)
                        {
                            // Same child match as CreatePallet, so an existing pallet can itself
                            // be moved onto another pallet.
                            var childSerial = serialList.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                       && x.IsReceived
                                                       && x.IsActive
                                                       && !x.IsPicked
                                                       && !x.IsIssued
                                                       && !x.IsMissing
                                                       && !x.IsDisposed
                                                       && !x.IsWriteOff
                                                       && !x.IsDisposalTransit
                                                       && !x.IsWriteOffTransit
                                                       && x.IsActive 
                                                       && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                            if (childSerial != null)
                            {
                                // With debug mode on, each serial is logged before it is
                                // processed.
                                if(_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(companyId, "Update Pallet", "Serial Processing [Serial: " + childSerial.Serial + "]");
                                }
                           

                                // Palletize branch: the child is first detached from any chain and
                                // then attached to the target pallet.
                                if (palletizeList.IsPalletize)
                                {
                                    var parentId = childSerial.ParentSerialId;
                                    bool haveParent = parentId.HasValue ? true : false;
                                    // This detach runs even when the child already sits on the
                                    // target pallet. Example: pallet P at Qty 10 with 2 packages
                                    // holds a child of Qty 4. The walk takes P to 6 and 1, and the
                                    // attach below brings it back to 10 and 2, with transactions
                                    // recorded both ways.
                                    if (parentId != null)
                                    {
                                        while (haveParent)
                                        {
                                            // The loop is the same as in CreatePallet, except that
                                            // every ancestor also gets a fresh UpdatedDate.
                                            var parentSerial = serialList.FirstOrDefault(x => x.ItemSerialId == parentId);
                                            parentSerial.Qty -= childSerial.Qty;
                                            if (parentId == childSerial.ParentSerialId)
                                            {
                                                parentSerial.Packages = --parentSerial.Packages;
                                            }
                                            parentSerial.UpdatedDate = DateTime.Now;
                                            db.Entry(parentSerial).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            haveParent = parentSerial.ParentSerialId.HasValue ? true : false;
                                            if (haveParent)
                                            {
                                                parentId = parentSerial.ParentSerialId;
                                                if (!parentSerial.IsActive)
                                                {
                                                    parentSerial.ParentSerialId = null;
                                                }
                                                parentSerial = null;
                                            }
                                        }

                                        // parentId now holds the top ancestor, so this log names
                                        // the outermost pallet left behind.
                                        var subParentSerial = serialList.FirstOrDefault(x => x.ItemSerialId == parentId);
                                        InventoryHelper.UpdateSerialTransaction(
                                            ticks,
                                            "De-Palletization",
                                            childSerial.ItemSerialId,
                                            childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                            childSerial.Qty,
                                            wareHouse.WarehouseId,
                                            _userService.GetUserId(),
                                            "",
                                            TransactionType.DEPALLETIZATION,
                                            childSerial.ItemSerialId,
                                            null,
                                            childSerial.ParentSerialId,
                                            null
                                            );

                                        Logger.Log(companyId, "De-Palletization", "Serial De-Palletization [Pallet Serial: " + subParentSerial.Serial + "; Pallet Qty: " + subParentSerial.Qty.ToString() + " Child Serial: " + childSerial.Serial + "; Child Qty: " + childSerial.Qty.ToString() + "; SKU: " + childSerial.a_item_master?.Code + "; UOM: " + childSerial.a_item_uom?.Code + "]");

                                        InventoryHelper.UpdateSerialTransaction(
                                            ticks,
                                            "De-Palletization",
                                            childSerial.ItemSerialId,
                                            childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                            childSerial.Qty,
                                            wareHouse.WarehouseId,
                                            _userService.GetUserId(),
                                            "",
                                            TransactionType.DEPALLETIZATION,
                                            childSerial.ParentSerialId,
                                            childSerial.ItemSerialId,
                                            null,
                                            null
                                            );
                                        childSerial.ParentSerialId = null;
                                        db.Entry(childSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }


                                    // The target is looked up only after the detach has been
                                    // saved. It must be a received, active pallet in this
                                    // warehouse, matched by the Serial field of the request.
                                    var palletSerial = serialList.FirstOrDefault(x => x.Serial == palletizeList.Serial
                                                                                && x.IsReceived
                                                                                && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                                                                && x.IsPallet
                                                                                );
                                    // When the target pallet is missing, the request returns here,
                                    // while the child's detach above is already saved.
                                    if(palletSerial == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Pallet: " + palletizeList.Serial + " not found";
                                        if(_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                                        }
                                        return Json(resp);
                                    }

                                    // The picking id of the child's first picking-serial row, or
                                    // null when it has none.
                                    var splitPickingId = childSerial.a_picking_serial.FirstOrDefault()?.a_picking_detail?.PickingId;
                                    // The pallet's current active children are read from the
                                    // database rather than from the in-memory list. A child just
                                    // detached from this pallet is no longer among them.
                                    var palletSerials = db.a_item_serial.Where(x => x.ParentSerialId == palletSerial.ItemSerialId && x.IsActive).Select(i => i.ItemSerialId).ToList();
                                    // Active picking-serial rows for those children, reduced to
                                    // serial id and picking id.
                                    var palletPickingSerials = db.a_picking_serial.Where(s => palletSerials.Contains(s.ItemSerialId) && s.IsActive ).Select(s => new
                                                        {
                                                            ItemSerialId = s.ItemSerialId,
                                                            PickingId = s.a_picking_detail.PickingId
                                                        }).ToList();
                                                        
                                    // In picking mode, every child already on the pallet must
                                    // belong to the scanned child's picking. A child with no
                                    // active picking row, or with any row for another picking,
                                    // rejects the request. Example: the child's picking is 7, and
                                    // pallet children X (picking 7) and Y (no row) fail because of
                                    // Y. An empty pallet always passes.
                                    if (palletizeList.IsPicking && palletSerials.Any(serialId => 
                                        {
                                            if(!palletPickingSerials.Any(s => s.ItemSerialId == serialId))
                                            {
                                                return true;
                                            }

                                            if(palletPickingSerials.Any(s => s.ItemSerialId == serialId && s.PickingId != splitPickingId)) {
                                                return true;
                                            }

                                            return false; 
                                        })
                                       )
                                    {
                                        resp.Success = false;
                                        resp.Message = "Pallet currently has other serials: " + palletizeList.Serial;
                                        if(_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                                        }
                                        return Json(resp);
                                    }

                                    // Outside picking mode, the pallet is refused when any active
                                    // child has an active picked picking row. It is also refused
                                    // when a child's picking serial is IsIssued or IsIssuedDO on
                                    // an active delivery order.
                                    if(!palletizeList.IsPicking)
                                    {
                                        if (db.a_item_serial.Any(i => i.ParentSerialId == palletSerial.ItemSerialId && i.IsActive && (db.a_picking_serial.Any(s => s.ItemSerialId == i.ItemSerialId && s.IsActive && s.IsPicked)
                                        || db.a_delivery_order_serial.Any(s => s.a_picking_serial.ItemSerialId == i.ItemSerialId && s.a_delivery_order_detail.a_delivery_order.IsActive && (s.a_picking_serial.IsIssuedDO || s.a_picking_serial.IsIssued)))
                                        )
                                        )
                                        {
                                            resp.Success = false;
                                            resp.Message = "Pallet is currently in use for Picking or Issued: " + palletizeList.Serial;
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                                            }
                                            return Json(resp);
                                        }
                                    }

                                    (palletSerial.Packages) = (palletSerial.Packages) + 1;
                                    // Together with the line above, the pallet gains one package
                                    // and the child's Qty. Nothing is saved until the single save
                                    // below.
                                    palletSerial.Qty = palletSerial.Qty + childSerial.Qty;
                                    palletSerial.UpdatedDate = DateTime.Now;

                                    // Two mirrored palletization records are written. This one
                                    // puts the child id first and the pallet id in the third slot.
                                    // The one below puts the pallet id first and the child id
                                    // second.
                                    InventoryHelper.UpdateSerialTransaction(
                                        ticks,
                                        "Palletization",
                                        childSerial.ItemSerialId,
                                        childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                        childSerial.Qty,
                                        wareHouse.WarehouseId,
                                        _userService.GetUserId(),
                                        "",
                                        TransactionType.PALLETIZATION,
                                        childSerial.ItemSerialId,
                                        null,
                                        palletSerial.ItemSerialId,
                                        null
                                        );

                                    Logger.Log(companyId, "Palletization", "Serial Palletization [Pallet Serial: " + palletSerial.Serial + "; Pallet Qty: " + palletSerial.Qty.ToString() + " Child Serial: " + childSerial.Serial + "; Child Qty: " + childSerial.Qty.ToString() + "; SKU: " + childSerial.a_item_master?.Code + "; UOM: " + childSerial.a_item_uom?.Code + "]");

                                    InventoryHelper.UpdateSerialTransaction(
                                        ticks,
                                        "Palletization",
                                        childSerial.ItemSerialId,
                                        childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                        childSerial.Qty,
                                        wareHouse.WarehouseId,
                                        _userService.GetUserId(),
                                        "",
                                        TransactionType.PALLETIZATION,
                                        palletSerial.ItemSerialId,
                                        childSerial.ItemSerialId,
                                        null,
                                        null
                                        );
                                    // One save writes the pallet totals and the child's new parent
                                    // and bin.
                                    db.Entry(palletSerial).State = EntityState.Modified;
                                    childSerial.ParentSerialId = palletSerial.ItemSerialId;
                                    childSerial.BinId = palletSerial.BinId;
                                    db.Entry(childSerial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

  

                                    // Overwritten for each serial, so a later de-palletization or
                                    // failure message replaces it.
                                    resp.Message = "Palletized successfully";
                                    palletSerial = null;
                                    
                                } 
                                else
                                {

                                    // De-palletize branch. Unlike the palletize branch, a serial
                                    // with no pallet is an error here.
                                    var parentId = childSerial.ParentSerialId;
                                    if(parentId == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " is not in pallet";
                                        return Json(resp);
                                    }
                                    // parentId is non-null by this point, so the walk always runs
                                    // at least once. Every ancestor loses the child's Qty, and
                                    // only the direct pallet loses a package.
                                    bool haveParent = parentId.HasValue ? true : false;
                                    if (parentId != null)
                                    {
                                        while (haveParent)
                                        {
                                            var parentSerial = serialList.FirstOrDefault(x => x.ItemSerialId == parentId);
                                            parentSerial.Qty -= childSerial.Qty;
                                            if (parentId == childSerial.ParentSerialId)
                                            {
                                                parentSerial.Packages = --parentSerial.Packages;
                                            }
                                            parentSerial.UpdatedDate = DateTime.Now;
                                            db.Entry(parentSerial).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            haveParent = parentSerial.ParentSerialId.HasValue ? true : false;
                                            if (haveParent)
                                            {
                                                parentId = parentSerial.ParentSerialId;
                                                if (!parentSerial.IsActive)
                                                {
                                                    parentSerial.ParentSerialId = null;
                                                }
                                                parentSerial = null;
                                            }
                                        }

                                    }
                                    // After the walk, parentId is the top of the chain, and its
                                    // reduced Qty appears in the log.
                                    var subParentSerial = serialList.FirstOrDefault(x => x.ItemSerialId == parentId);
                                    // Same mirrored pair of de-palletization records as in the
                                    // palletize branch, written while ParentSerialId still holds
                                    // the former pallet.
                                    InventoryHelper.UpdateSerialTransaction(
                                        ticks,
                                        "De-Palletization",
                                        childSerial.ItemSerialId,
                                        childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                        childSerial.Qty,
                                        wareHouse.WarehouseId,
                                        _userService.GetUserId(),
                                        "",
                                        TransactionType.DEPALLETIZATION,
                                        childSerial.ItemSerialId,
                                        null,
                                        childSerial.ParentSerialId,
                                        null
                                        );

                                    Logger.Log(companyId, "De-Palletization", "Serial De-Palletization [Pallet Serial: " + subParentSerial.Serial + "; Pallet Qty: " + subParentSerial.Qty.ToString() + " Child Serial: " + childSerial.Serial + "; Child Qty: " + childSerial.Qty.ToString() + "; SKU: " + childSerial.a_item_master?.Code + "; UOM: " + childSerial.a_item_uom?.Code + "]");

                                    InventoryHelper.UpdateSerialTransaction(
                                        ticks,
                                        "De-Palletization",
                                        childSerial.ItemSerialId,
                                        childSerial.IsPallet ? (int)childSerial.Packages : 0,
                                        childSerial.Qty,
                                        wareHouse.WarehouseId,
                                        _userService.GetUserId(),
                                        "",
                                        TransactionType.DEPALLETIZATION,
                                        childSerial.ParentSerialId,
                                        childSerial.ItemSerialId,
                                        null,
                                        null
                                        );
                                    // The child leaves the pallet and stays in its current bin;
                                    // only the parent link is cleared.
                                    childSerial.ParentSerialId = null;
                                    db.Entry(childSerial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    // Overwritten by the next serial's message.
                                    resp.Message = "De-Palletized successfully";
                                    
                                }
                            }
                            else
                            {
                                // Stops at the first unmatched serial, leaving changes to earlier
                                // serials saved.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return Json(resp);
                            }
                        }
                        // Reached only after every listed serial was handled. An empty list
                        // reports success and leaves Message unset.
                        resp.Success = true;
                        ticks = null;
                    }
                    else
                    {
                        // A null item list gets "No items found", and nothing is changed.
                        resp.Success = false;
                        resp.Message = "No items found";
                    }

                }

                wareHouse = null;
                itemSerialList = null;
                serialList = null;
            }
            else
            {
                resp.Success = false;
                // The access check failed, and no serials were read or changed.
                resp.Message = "Not authenticated!";
            }

            return Json(resp);
        }
    }
}
