/*
 * Two endpoints group received, active item serials in one warehouse into pallet serials and take
 * them out again, keeping each pallet's quantity and package count in step with its children. Both
 * load the whole serial table into one tracked context, resolve the request's warehouse, then
 * handle the request's serials one at a time: each is saved, a serial transaction is recorded and
 * a log line is written before the next serial is looked at. CreatePallet builds a new pallet row
 * from the first child's bin, item and unit. UpdatePallet either adds children to an existing
 * pallet or removes them, walking up through nested pallets. Any failure returns at once and
 * leaves the serials already handled saved.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// Served under api/v2/Pallet and hidden from the API explorer, so it does not appear in
    /// generated API docs.
    /// </summary>
    [Route("api/v2/[controller]")]
    [Microsoft.AspNetCore.Mvc.ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class PalletController : ControllerBase
    {
        /// <summary>
        /// Injected per request; it supplies the caller's name, id, company and debug setting for
        /// access checks, created-by fields and logging.
        /// </summary>
        private readonly IUserService _userService;

        public PalletController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Creates one new pallet serial and attaches every listed serial to it as a child, moving
        /// each child into the pallet's bin. The pallet row is only inserted once the first valid
        /// child is found, and every child adds its Qty and one package to the pallet.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreatePallet")]
        [HttpPost]
        public async Task<JsonResult> CreatePallet(JsonItemSerialList palletizeList)
        {
            var resp = new JsonBatchResponse();
            // This is built before the try block, so an exception while reading the client address
            // or username here is not turned into an error response by the catch below.
            LogHelper Logger = new LogHelper() { Controller = "Pallet", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CreatePallet" };

            try
            {
                // The caller needs ACL access for action C on the Pallet controller from this
                // client address; otherwise no data is touched and "Not authenticated!" is
                // returned.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.C.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = palletizeList.ItemSerialList;
                        // Every serial row is loaded and the matching below runs in memory on
                        // these tracked objects. Changes made to one serial earlier in the loop
                        // are therefore seen by later lookups in the same request.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(palletizeList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + palletizeList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Picking", "Error: [" + resp.Message + "]");

                            return new JsonResult(resp);
                        }

                        // Success logs are filed under the warehouse's company, while error logs
                        // use the caller's company id.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // A null list gives "No items found". An empty list skips the loop, so no
                        // pallet row is inserted, yet the response still reports success and the
                        // log shows serial "0".
                        if (serialList != null)
                        {
                            // Serial and EncodedEPC stay "0" until the row has been saved and has
                            // an id. Qty and Packages start at zero and grow by one child at a
                            // time.
                            a_item_serial palletSerial = new a_item_serial()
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

                            // This is a 17-digit timestamp running from the year down to
                            // milliseconds. Every transaction from this request shares it, so the
                            // rows can be grouped together.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (JsonItemSerial serial in serialList)
                            {
                                // A serial matches on its serial number, or on its encoded EPC
                                // when the request gives one. The null check keeps rows without an
                                // EPC from matching when EpcNo is absent, since null equals null
                                // in LINQ to Objects. Only free stock passes the filter: received,
                                // active, not picked, issued, missing, disposed, written off or in
                                // transit, in this warehouse and without a parent. A serial listed
                                // twice is therefore "not found" the second time.
                                a_item_serial sn = serials.Where(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                        && x.IsReceived
                                                        && x.IsActive
                                                        && x.IsPicked == false
                                                        && x.IsIssued == false
                                                        && x.IsMissing == false
                                                        && x.IsDisposed == false
                                                        && x.IsWriteOff == false
                                                        && x.IsDisposalTransit == false
                                                        && x.IsWriteOffTransit == false
                                                        && x.IsActive == true
                                                        && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                                        && x.ParentSerialId == null)).FirstOrDefault();

                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(compId, "Palletization", "Serial Processing [Serial: " + sn.Serial + "]");

                                    if (sn.ParentSerialId != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " has been palletized";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");

                                        return new JsonResult(resp);
                                    }

                                    // BinId stays 0 until the first child is handled, so this
                                    // block runs once and copies that child's bin, item and unit
                                    // onto the pallet.
                                    if (palletSerial.BinId == 0)
                                    {
                                        palletSerial.BinId = sn.BinId;
                                        palletSerial.ItemMasterId = sn.ItemMasterId;
                                        palletSerial.ItemUomId = sn.ItemUomId;

                                        // The first save inserts the row so the database assigns
                                        // ItemSerialId, which the serial number and EPC below are
                                        // built from.
                                        db.a_item_serial.Add(palletSerial);
                                        await db.SaveChangesAsync();

                                        // The id is padded to 7 digits, so id 42 gives serial
                                        // "A0000042".
                                        palletSerial.Serial = "A" + palletSerial.ItemSerialId.ToString().PadLeft(7, '0');
                                        epcEncoder encoder = new epcEncoder();
                                        // The EPC text is the item's template prefix, a dot, its
                                        // reference, a dot, then the pallet id left-padded with
                                        // zeros to the template's EPCDigit width. For example,
                                        // with a width of 9, id 42 becomes "000000042".
                                        string epcNo = string.Format("{0}.{1}.{2}", sn.a_item_master.a_printing_template.EPCPrefix, sn.a_item_master.a_printing_template.EPCRef, palletSerial.ItemSerialId.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0'));
                                        encoder.epcEncoder7(epcNo);
                                        // BitConverter writes the encoded bytes as dash-separated
                                        // hex pairs. Removing the dashes stores one continuous hex
                                        // string.
                                        var encodedEpcNo = BitConverter.ToString(encoder.epcData).Replace("-", "");
                                        palletSerial.EncodedEPC = encodedEpcNo;

                                        db.Entry(palletSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }

                                    // Each child adds one package and its own Qty to the pallet.
                                    // For example, children with Qty 10 and 5 leave the pallet at
                                    // Qty 15 with 2 packages.
                                    palletSerial.Packages += 1;
                                    palletSerial.Qty += sn.Qty;
                                    db.Entry(palletSerial).State = EntityState.Modified;

                                    // The child is linked to the pallet and moved into the
                                    // pallet's bin. Both rows are saved together below.
                                    sn.ParentSerialId = palletSerial.ItemSerialId;
                                    sn.BinId = palletSerial.BinId;
                                    db.Entry(sn).State = EntityState.Modified;

                                    await db.SaveChangesAsync();

                                    // The Palletization transaction is recorded against the child,
                                    // with the pallet id in the last argument. A child that is
                                    // itself a pallet reports its package count, and a plain
                                    // serial reports 0.
                                    InventoryHelper.UpdateSerialTransaction(
                                        transactionId,
                                        "Palletization",
                                        sn.ItemSerialId,
                                        (sn.IsPallet ? sn.Packages.Value : 0),
                                        sn.Qty,
                                        wareHouse.WarehouseId,
                                        _userService.GetUserId(),
                                        string.Empty,
                                        TransactionType.V,
                                        sn.ItemSerialId,
                                        null,
                                        palletSerial.ItemSerialId
                                    );

                                    // This log line is written whether or not debug mode is on.
                                    Logger.Log(compId, "Palletization", "Serial Palletization [Pallet Serial: " + palletSerial.Serial + "; Pallet Qty: " + sn.Qty + " Child Serial: " + sn.Serial + "; Child Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                }
                                else
                                {
                                    // Any unmatched serial stops the request at this point.
                                    // Children handled before it are already saved on the pallet
                                    // and stay there.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");

                                    return new JsonResult(resp);
                                }
                            }

                            // This is reached only after every listed serial has been attached.
                            Logger.Log(compId, "Palletization", "Pallet created [Pallet Serial: " + palletSerial.Serial + "]");
                            resp.Success = true;
                            resp.Message = "Pallatized successfully";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Adds listed serials to an existing pallet when IsPalletize is true, or removes them from
        /// their pallets when it is false. The same choice applies to every serial in the request.
        /// Quantity and package changes are carried up through every enclosing pallet.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdatePallet")]
        [HttpPut]
        public async Task<JsonResult> UpdatePallet(JsonItemSerialList palletizeList)
        {
            var resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper() { Controller = "Pallet", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdatePallet" };

            try
            {
                // This uses the same ACL check as CreatePallet: action C on the Pallet controller
                // from the client address.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.C.ToString(), ControllerType.Pallet.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = palletizeList.ItemSerialList;
                        // The serial table is loaded once and tracked, so pallet rows changed in
                        // the parent walks below are the same objects later lookups return.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(palletizeList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + palletizeList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");

                            return new JsonResult(resp);
                        }

                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // A null list gives "No items found". An empty list skips the loop and
                        // reports success with no message.
                        if (serialList != null)
                        {
                            // One 17-digit timestamp is shared by every transaction this request
                            // records.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (JsonItemSerial serial in serialList)
                            {
                                // This uses the same free-stock filter as CreatePallet, except
                                // that it does not require ParentSerialId to be null. Serials that
                                // are already on a pallet can therefore be found and removed.
                                a_item_serial sn = serials.Where(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                        && x.IsReceived
                                                        && x.IsActive
                                                        && x.IsPicked == false
                                                        && x.IsIssued == false
                                                        && x.IsMissing == false
                                                        && x.IsDisposed == false
                                                        && x.IsWriteOff == false
                                                        && x.IsDisposalTransit == false
                                                        && x.IsWriteOffTransit == false
                                                        && x.IsActive == true
                                                        && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)).FirstOrDefault();

                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(compId, "Update Pallet", "Serial Processing [Serial: " + sn.Serial + "]");

                                    // The request-level flag chooses palletizing or de-palletizing
                                    // for each serial.
                                    if (palletizeList.IsPalletize)
                                    {
                                        if (sn.ParentSerialId != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " is in pallet";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                                Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");

                                            return new JsonResult(resp);
                                        }

                                        // The target pallet is looked up by the request's Serial
                                        // and must be received, active, flagged IsPallet and in
                                        // this warehouse. A pallet deactivated after being emptied
                                        // cannot be found here.
                                        a_item_serial palletSerial = serials.Where(x => x.Serial == palletizeList.Serial && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsPallet == true).FirstOrDefault();

                                        if (palletSerial == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Pallet: " + palletizeList.Serial + " not found";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                                Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");

                                            return new JsonResult(resp);
                                        }

                                        if (sn.ParentSerialId != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " has been palletized";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                                Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");

                                            return new JsonResult(resp);
                                        }

                                        // The direct pallet's totals change here but are persisted
                                        // by a later SaveChangesAsync on the same context.
                                        palletSerial.Packages += 1;
                                        palletSerial.Qty += sn.Qty;

                                        // parentId starts at the target pallet's own parent, and
                                        // hasParent records whether the pallet is nested inside
                                        // another one.
                                        long? parentId = palletSerial.ParentSerialId;
                                        bool hasParent = parentId != null ? true : false;
                                        parentId = null;
                                        if (hasParent)
                                            parentId = palletSerial.ParentSerialId;

                                        // Each enclosing pallet gains the child's Qty and one
                                        // package, up to the outermost one. For example, adding
                                        // Qty 5 to pallet P (10, 2 packages) inside O (30, 4)
                                        // gives P 15/3 and O 35/5. An ancestor id missing from the
                                        // loaded list makes pallet null, and the catch turns the
                                        // resulting exception into an error response.
                                        while (hasParent == true)
                                        {
                                            a_item_serial pallet = serials.Where(x => (x.ItemSerialId == parentId)).FirstOrDefault();
                                            pallet.Qty += sn.Qty;
                                            pallet.Packages += 1;
                                            pallet.IsActive = (pallet.Packages == 0) ? false : true;
                                            db.Entry(pallet).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            if (pallet.ParentSerialId != null)
                                            {
                                                parentId = pallet.ParentSerialId;
                                                pallet = null;
                                            }
                                            else
                                                hasParent = false;
                                        }

                                        // The first Palletization transaction is recorded from the
                                        // child's side, with the target pallet id passed last.
                                        InventoryHelper.UpdateSerialTransaction(
                                            transactionId,
                                            "Palletization",
                                            sn.ItemSerialId,
                                            (sn.IsPallet ? sn.Packages.Value : 0),
                                            sn.Qty,
                                            wareHouse.WarehouseId,
                                            _userService.GetUserId(),
                                            string.Empty,
                                            TransactionType.V,
                                            sn.ItemSerialId,
                                            null,
                                            palletSerial.ItemSerialId
                                        );
                                        // Unlike the log in CreatePallet, this line reports the
                                        // pallet's updated Qty.
                                        Logger.Log(compId, "Palletization", "Serial Palletization [Pallet Serial: " + palletSerial.Serial + "; Pallet Qty: " + palletSerial.Qty + " Child Serial: " + sn.Serial + "; Child Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                        // The second transaction passes the pallet id and the
                                        // child id in the reverse positions, so the move is also
                                        // recorded from the pallet's side.
                                        InventoryHelper.UpdateSerialTransaction(
                                            transactionId,
                                            "Palletization",
                                            sn.ItemSerialId,
                                            (sn.IsPallet ? sn.Packages.Value : 0),
                                            sn.Qty,
                                            wareHouse.WarehouseId,
                                            _userService.GetUserId(),
                                            string.Empty,
                                            TransactionType.V,
                                            palletSerial.ItemSerialId,
                                            sn.ItemSerialId,
                                            null
                                        );

                                        db.Entry(palletSerial).State = EntityState.Modified;

                                        // The child is linked to the target pallet and moved into
                                        // its bin. This save also persists the pallet totals
                                        // changed above.
                                        sn.ParentSerialId = palletSerial.ItemSerialId;
                                        sn.BinId = palletSerial.BinId;
                                        db.Entry(sn).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        // The message is overwritten for each serial, so the last
                                        // one handled decides the text.
                                        resp.Message = "Pallatized successfully";
                                    }
                                    else
                                    {
                                        // Only a serial that currently has a parent pallet can be
                                        // de-palletized.
                                        if (sn.ParentSerialId == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " is not in pallet";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                                Logger.Log(_userService.GetUserCompanyId(), "De-Palletization", "Error: [" + resp.Message + "]");

                                            return new JsonResult(resp);
                                        }

                                        long? parentId = sn.ParentSerialId;
                                        bool hasParent = parentId != null ? true : false;
                                        parentId = null;
                                        if (hasParent)
                                            parentId = sn.ParentSerialId;

                                        // The walk starts at the child's direct pallet and goes
                                        // up, taking the child's Qty and one package off each
                                        // pallet. A pallet left with 0 packages is deactivated.
                                        // For example, removing Qty 5 from P (5, 1 package) inside
                                        // O (20, 3) leaves P at 0/0 and inactive, and O at 15/2.
                                        while (hasParent == true)
                                        {
                                            a_item_serial pallet = serials.Where(x => (x.ItemSerialId == parentId)).FirstOrDefault();
                                            pallet.Qty -= sn.Qty;
                                            pallet.Packages -= 1;
                                            pallet.IsActive = (pallet.Packages == 0) ? false : true;
                                            db.Entry(pallet).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            if (pallet.ParentSerialId != null)
                                            {
                                                // The next parent id is read before an emptied
                                                // pallet is detached from its parent, so the walk
                                                // still continues upward.
                                                parentId = pallet.ParentSerialId;

                                                // This change comes after this iteration's save, so
                                                // it is persisted by a later SaveChangesAsync on the
                                                // same context.
                                                if (pallet.IsActive == false)
                                                    pallet.ParentSerialId = null;

                                                pallet = null;
                                            }
                                            else
                                                hasParent = false;
                                        }

                                        // When the walk ends, parentId holds the outermost pallet
                                        // reached. The log below therefore shows that pallet's
                                        // serial and Qty, not necessarily the child's direct
                                        // pallet.
                                        a_item_serial parent = serials.Where(x => (x.ItemSerialId == parentId)).FirstOrDefault();

                                        // Both De-Palletization transactions read
                                        // sn.ParentSerialId, so they must run before it is cleared
                                        // below.
                                        InventoryHelper.UpdateSerialTransaction(
                                            transactionId,
                                            "De-Palletization",
                                            sn.ItemSerialId,
                                            (sn.IsPallet ? sn.Packages.Value : 0),
                                            sn.Qty,
                                            wareHouse.WarehouseId,
                                            _userService.GetUserId(),
                                            string.Empty,
                                            TransactionType.VO,
                                            sn.ItemSerialId,
                                            null,
                                            sn.ParentSerialId
                                        );

                                        Logger.Log(compId, "De-Pallatization", "Serial De-Palletization [Pallet Serial: " + parent.Serial + "; Pallet Qty: " + parent.Qty + " Child Serial: " + sn.Serial + "; Child Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                        // This mirrors the first call with the pallet and child
                                        // ids swapped, as in the palletize branch.
                                        InventoryHelper.UpdateSerialTransaction(
                                            transactionId,
                                            "De-Palletization",
                                            sn.ItemSerialId,
                                            (sn.IsPallet ? sn.Packages.Value : 0),
                                            sn.Qty,
                                            wareHouse.WarehouseId,
                                            _userService.GetUserId(),
                                            string.Empty,
                                            TransactionType.VO,
                                            sn.ParentSerialId,
                                            sn.ItemSerialId,
                                            null
                                        );

                                        // Only the link is removed. The child keeps the pallet's
                                        // bin that it was moved into when it was palletized.
                                        sn.ParentSerialId = null;
                                        db.Entry(sn).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        resp.Message = "De-Pallatized successfully";
                                    }
                                }
                                else
                                {
                                    // An unmatched serial stops the request here. Serials handled
                                    // before it in either direction are already saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "De-Palletization/Palletization", "Error: [" + resp.Message + "]");

                                    return new JsonResult(resp);
                                }
                            }

                            // This is reached only when every listed serial succeeded. The message
                            // stays the one set by the last serial.
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "De-Palletization/Palletization", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "De-Palletization/Palletization", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned to the caller as the response message. Saves that
                // completed before the exception are kept.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "De-Palletization/Palletization", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }
    }
}
