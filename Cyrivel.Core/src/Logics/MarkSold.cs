/*
 * Marks serial-tracked stock in one warehouse as sold, or brings sold stock back as a return, by
 * moving each serial between a normal bin and a staging bin. Every public method follows the same
 * flow: check the warehouse and entity codes, load all serial rows into memory, then for each
 * requested code find a serial in the right state, flip its picked, issued and received flags,
 * save it, post signed quantities to the bin, zone, warehouse and item master summaries, and log a
 * serial transaction. Update and UpdateReturn stop at the first serial they cannot find and give
 * one overall result, while Update2 and UpdateReturn2 go on and record one detail entry per
 * serial. Pallet serials are then handed to UpdatePallet, which gives the same flags and bin to
 * every nested child.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Entity;

namespace Cyrivel.Core.Logics
{
    /// <summary>
    /// Stateless holder of static methods; each public method creates its own CyrivelDataEntities
    /// context, so no tracked entities are shared between calls.
    /// </summary>
    public class MarkSold
    {
        /// <summary>
        /// Moves each listed serial out of its received bin into the warehouse's staging bin and
        /// returns one overall result. Serials are saved one at a time, so if a later serial is not
        /// found or throws, the ones before it stay marked sold even though the response reports
        /// failure.
        /// </summary>
        public static async Task<JsonDefaultResponse> Update(JsonDataClass.Standard.SerialUpdateFormat list, int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Loads the whole serial table once so that each lookup below is filtered in
                // memory. The loaded rows are tracked by the same context, so flag changes made
                // earlier in the loop are seen by later lookups. If a code appears twice in the
                // request, the second lookup finds IsPicked already true and reports the serial as
                // not found.
                var serials = await db.a_item_serial.ToListAsync();

                int warehouseId = 0;
                // The checks run in this order (warehouse code, entity code, entity row, warehouse
                // row), and the first one that fails decides the message; a null list object
                // throws here and is reported by the catch block.
                if (string.IsNullOrEmpty(list.WarehouseCode))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }
                if (string.IsNullOrEmpty(list.EntityCode))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }
                // The entity row only has to exist and be active; nothing below reads it, and the
                // warehouse is not checked against it.
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == list.EntityCode && x.IsActive == true);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + list.EntityCode + "] not found";
                    return response;
                }
                // warehouseId stays 0 unless an active warehouse with this code exists. The else
                // branch returns, so the serial loop never runs with 0.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == list.WarehouseCode && x.IsActive == true);
                if (warehouse != null)
                {
                    warehouseId = warehouse.WarehouseId;
                    int companyId = warehouse.a_entity.a_entity_group.CompanyId;
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + list.WarehouseCode + "] not found";
                    return response;
                }

                // A null or empty Serials list is reported as an error without touching the
                // database, and Success stays false.
                if (list.Serials != null && list.Serials.Count > 0)
                {
                    foreach (var serial in list.Serials)
                    {
                        // A timestamp of local time down to milliseconds, 17 digits long, made
                        // fresh for each serial, so serials handled in different milliseconds get
                        // different transaction ids.
                        string transactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // A serial matches by either its Serial or its EncodedEPC value. It must
                        // be active and received with every other status flag false, and its
                        // current bin must belong to the requested warehouse. If more than one row
                        // matches, FirstOrDefault takes the first one in list order.
                        var sn = serials.FirstOrDefault(
                            x => (x.Serial == serial || x.EncodedEPC == serial)
                            && x.IsActive == true
                            && x.IsReceived == true
                            && x.IsPicked == false
                            && x.IsWriteOff == false
                            && x.IsDisposed == false
                            && x.IsReserved == false
                            && x.IsIssued == false
                            && x.IsTransferTransit == false
                            && x.IsDisposalTransit == false
                            && x.IsWriteOffTransit == false
                            && x.IsLoanTransit == false
                            && x.a_bin.a_zone.WarehouseId == warehouseId);
                        if (sn != null)
                        {
                            // Sold stock is picked and issued but no longer received; UpdateReturn
                            // looks for exactly this flag combination.
                            sn.IsPicked = true;
                            sn.IsIssued = true;
                            sn.IsReceived = false;
                            // The old bin and zone are captured before BinId changes, so the
                            // negative summary postings below go to the location the stock left
                            // and not to the staging bin. originalZone holds the zone object, so
                            // it does not follow the new BinId.
                            var originalBinId = sn.BinId;
                            var originalZone = sn.a_bin.a_zone;
                            // The three boolean flags choose which kind of staging bin is used;
                            // the return path asks with a different combination. .Value throws if
                            // the helper returns no bin, and the catch block turns that into an
                            // exception message after earlier serials are already saved.
                            sn.BinId = StandardHelper.GetStagingBinLocationId(warehouseId, false, false, true).Value;
                            db.Entry(sn).State = EntityState.Modified;
                            // Saving inside the loop commits each serial on its own, so no single
                            // transaction covers the whole request.
                            await db.SaveChangesAsync();

                            // Each summary gets -Qty, for example a serial with Qty 5 lowers the
                            // counts for its old warehouse, bin, zone and the company's item
                            // master by 5. The company id comes from the old zone's warehouse,
                            // entity and entity group chain.
                            InventoryHelper.UpdateWarehouseSummary(originalZone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                            InventoryHelper.UpdateBinSummary(originalBinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                            InventoryHelper.UpdateZoneSummary(originalZone.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                            InventoryHelper.UpdateItemMasterSummary(originalZone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);

                            // A pallet records its Packages count and any other serial records 0;
                            // the serial's own id is passed both as the subject and as the last
                            // argument.
                            InventoryHelper.UpdateSerialTransaction(transactionId, "Mark Sold", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, warehouseId, userid, string.Empty, JsonDataClass.TransactionType.MarkSold, sn.ItemSerialId);
                            
                            // UpdatePallet returns void, so this call is not awaited. The loop
                            // goes on, and the response may be returned before the children are
                            // saved. Errors raised in there only reach the trace log.
                            if (sn.IsPallet)
                            {
                                UpdatePallet(sn.ItemSerialId, false, sn.BinId);
                            }
                        }
                        else
                        {
                            // Returning here leaves any later serials in the request untouched.
                            response.Success = false;
                            response.Message = "Error! Serial [" + serial + "] not found";
                            return response;
                        }

                    }
                    // Set only when the loop ends without an early return, so Success true means
                    // every listed serial was found and processed.
                    response.Success = true;
                    response.Message = "Serials successfully mark sold";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Serial list is empty!";
                }
            }
            catch (Exception ex)
            {
                // Catches failures from validation, lookups, saves, staging bin lookup and the
                // summary helpers alike, and reports them all through the same message format.
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Reverses Update for each listed serial: it puts the serial back into the received state
        /// in the warehouse's staging bin and adds its quantity back to the summaries. Like Update,
        /// it stops at the first serial it cannot find, and the serials saved before that stay
        /// returned.
        /// </summary>
        public static async Task<JsonDefaultResponse> UpdateReturn(JsonDataClass.Standard.SerialUpdateFormat list, int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                var serials = await db.a_item_serial.ToListAsync();

                int warehouseId = 0;
                if (string.IsNullOrEmpty(list.WarehouseCode))
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse code not found";
                    return response;
                }
                if (string.IsNullOrEmpty(list.EntityCode))
                {
                    response.Success = false;
                    response.Message = "Error! Entity code not found";
                    return response;
                }
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == list.EntityCode && x.IsActive == true);
                if (entity == null)
                {
                    response.Success = false;
                    response.Message = "Error! Entity [" + list.EntityCode + "] not found";
                    return response;
                }
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == list.WarehouseCode && x.IsActive == true);
                if (warehouse != null)
                {
                    warehouseId = warehouse.WarehouseId;
                    int companyId = warehouse.a_entity.a_entity_group.CompanyId;
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Warehouse [" + list.WarehouseCode + "] not found";
                    return response;
                }

                if (list.Serials != null && list.Serials.Count > 0)
                {
                    foreach (var serial in list.Serials)
                    {
                        string transactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Looks for the exact flag state that Update leaves behind: picked and
                        // issued, not received. This lookup has no condition on the bin's
                        // warehouse, so a sold serial is found whatever bin it sits in, while
                        // warehouseId only picks the staging bin it is moved to.
                        var sn = serials.FirstOrDefault(
                            x => (x.Serial == serial || x.EncodedEPC == serial)
                            && x.IsActive == true
                            && x.IsReceived == false
                            && x.IsPicked == true
                            && x.IsWriteOff == false
                            && x.IsDisposed == false
                            && x.IsReserved == false
                            && x.IsIssued == true
                            && x.IsTransferTransit == false
                            && x.IsDisposalTransit == false
                            && x.IsWriteOffTransit == false
                            && x.IsLoanTransit == false);
                        if (sn != null)
                        {
                            sn.IsPicked = false;
                            sn.IsIssued = false;
                            sn.IsReceived = true;
                            // This flag combination asks for a different staging bin than the sale
                            // path; BinId is overwritten with no copy of the old bin kept, so
                            // nothing is subtracted from the location the serial came from.
                            sn.BinId = StandardHelper.GetStagingBinLocationId(warehouseId, true, false, false).Value;
                            db.Entry(sn).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            // Each summary gets +Qty, keyed by sn.BinId, which now holds the
                            // staging bin assigned above. The zone, warehouse and company are read
                            // through sn.a_bin after the save.
                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                            InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                            InventoryHelper.UpdateZoneSummary(sn.a_bin.a_zone.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                            InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                            // Logged with the Return transaction type and a label that differs
                            // from the sale path; the package count follows the same pallet rule
                            // as in Update.
                            InventoryHelper.UpdateSerialTransaction(transactionId, "Sales Return", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, warehouseId, userid, string.Empty, JsonDataClass.TransactionType.Return, sn.ItemSerialId);
                            
                            if (sn.IsPallet)
                            {
                                // Passing true makes every nested child received again, not picked
                                // and not issued, in the same staging bin as the parent.
                                UpdatePallet(sn.ItemSerialId, true, sn.BinId);
                            }

                        }
                        else
                        {
                            response.Success = false;
                            response.Message = "Error! Serial [" + serial + "] not found";
                            return response;
                        }
                    }

                    response.Success = true;
                    // As in Update, success is reported only after every serial in the list was
                    // processed.
                    response.Message = "Serials successfully mark return";
                }
                else
                {
                    response.Success = false;
                    response.Message = "Error! Serial list is empty!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Applies the parent's new state to all serials whose ParentSerialId is serialId, then
        /// calls itself for each child that is itself a pallet, so a pallet of pallets is handled
        /// to any depth. It writes no summary or transaction rows for the children, and because it
        /// is async void, callers cannot wait for it or see its exceptions.
        /// </summary>
        private async static void UpdatePallet(long serialId, bool IsReturn, int binId)
        {
            try
            {
                // Each call, including each recursive one, opens its own context and loads the
                // whole serial table again before filtering in memory.
                var db = new CyrivelDataEntities();
                // Children are chosen only by parent id, with no check on their current flags, so
                // every child is overwritten no matter what state it was in.
                List<a_item_serial> childSerials = (await db.a_item_serial.ToListAsync()).Where(x => x.ParentSerialId == serialId).ToList();

                foreach (a_item_serial childSerial in childSerials)
                {
                    // IsReturn true gives picked false, issued false, received true; false gives
                    // the opposite, matching the states set on the parent by UpdateReturn and
                    // Update.
                    childSerial.IsPicked = IsReturn ? false : true;
                    childSerial.IsIssued = IsReturn ? false : true;
                    childSerial.IsReceived = IsReturn ? true : false;
                    // Children go to the bin the caller passes, which is the parent's new staging
                    // bin, so pallet and contents stay together.
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = EntityState.Modified;
                    // Each child is saved before its own children are handled, one save per row.
                    await db.SaveChangesAsync();

                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsReturn, binId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the rest of this level and is only written to the trace log;
                // children already saved stay changed.
                System.Diagnostics.Trace.TraceError(LogHelper.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Same sale logic as Update, but it collects one detail entry per serial instead of
        /// stopping. A serial that is not found is recorded and skipped, so the response can mix
        /// successes and failures. Validation and exception errors add a single entry with an empty
        /// Identifier.
        /// </summary>
        public static async Task<JsonDetailedResponse> Update2(JsonDataClass.Standard.SerialUpdateFormat list, int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDetailedResponse response = new JsonDetailedResponse();
            try
            {
                var serials = await db.a_item_serial.ToListAsync();

                int warehouseId = 0;
                if (string.IsNullOrEmpty(list.WarehouseCode))
                {
                    // Each early exit adds exactly one failure entry and returns, so the caller
                    // sees a single detail when the request itself is invalid.
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Warehouse code not found",
                        Success = false
                    });
                    return response;
                }
                if (string.IsNullOrEmpty(list.EntityCode))
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Entity code not found",
                        Success = false
                    });
                    return response;
                }
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == list.EntityCode && x.IsActive == true);
                if (entity == null)
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Entity [" + list.EntityCode + "] not found",
                        Success = false
                    });
                    return response;
                }
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == list.WarehouseCode && x.IsActive == true);
                if (warehouse != null)
                {
                    warehouseId = warehouse.WarehouseId;
                    int companyId = warehouse.a_entity.a_entity_group.CompanyId;
                }
                else
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Warehouse [" + list.WarehouseCode + "] not found",
                        Success = false
                    });
                    return response;
                }

                if (list.Serials != null && list.Serials.Count > 0)
                {
                    // The loop has no early return, so every code in the list is looked up even
                    // after a miss. A repeated code is found the first time and recorded as not
                    // found the second time.
                    foreach (var serial in list.Serials)
                    {
                        string transactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Uses the same filter as Update, including the condition that the
                        // serial's current bin belongs to the requested warehouse.
                        var sn = serials.FirstOrDefault(
                            x => (x.Serial == serial || x.EncodedEPC == serial)
                            && x.IsActive == true
                            && x.IsReceived == true
                            && x.IsPicked == false
                            && x.IsWriteOff == false
                            && x.IsDisposed == false
                            && x.IsReserved == false
                            && x.IsIssued == false
                            && x.IsTransferTransit == false
                            && x.IsDisposalTransit == false
                            && x.IsWriteOffTransit == false
                            && x.IsLoanTransit == false
                            && x.a_bin.a_zone.WarehouseId == warehouseId);
                        if (sn != null)
                        {
                            sn.IsPicked = true;
                            sn.IsIssued = true;
                            sn.IsReceived = false;
                            // The old bin and zone are captured before the move so the negative
                            // summary postings hit the location the stock left.
                            var originalBinId = sn.BinId;
                            var originalZone = sn.a_bin.a_zone;
                            sn.BinId = StandardHelper.GetStagingBinLocationId(warehouseId, false, false, true).Value;
                            db.Entry(sn).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            InventoryHelper.UpdateWarehouseSummary(originalZone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                            InventoryHelper.UpdateBinSummary(originalBinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                            InventoryHelper.UpdateZoneSummary(originalZone.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);
                            InventoryHelper.UpdateItemMasterSummary(originalZone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, -sn.Qty);

                            InventoryHelper.UpdateSerialTransaction(transactionId, "Mark Sold", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, warehouseId, userid, string.Empty, JsonDataClass.TransactionType.MarkSold, sn.ItemSerialId);
                            
                            // As in Update, the pallet children are updated by a call that is not
                            // awaited, so the success entry below can be added before they are
                            // saved.
                            if (sn.IsPallet)
                            {
                                UpdatePallet(sn.ItemSerialId, false, sn.BinId);
                            }

                            // The Identifier echoes the code exactly as the caller sent it, which
                            // may be an EncodedEPC and not the stored Serial.
                            response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                            {
                                Identifier = serial,
                                Message = "Serials successfully mark sold",
                                Success = true
                            });
                        }
                        else
                        {
                            // A miss only adds a failure entry; the next serial is still
                            // processed.
                            response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                            {
                                Identifier = serial,
                                Message = "Error! Serial [" + serial + "] not found",
                                Success = false
                            });
                        }

                    }

                }
                else
                {
                    // An empty or null list gives one failure entry and no per-serial entries.
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Serial list is empty!",
                        Success = false
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop; entries already added for earlier serials stay in
                // the response, so the caller can tell which serials were done before the failure.
                response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                {
                    Identifier = "",
                    Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex),
                    Success = false
                });
            }

            return response;
        }

        /// <summary>
        /// Same return logic as UpdateReturn, but it records one detail entry per serial and keeps
        /// going after misses.
        /// </summary>
        public static async Task<JsonDetailedResponse> UpdateReturn2(JsonDataClass.Standard.SerialUpdateFormat list, int userid)
        {
            var db = new CyrivelDataEntities();
            JsonDetailedResponse response = new JsonDetailedResponse();
            try
            {
                var serials = await db.a_item_serial.ToListAsync();

                int warehouseId = 0;
                if (string.IsNullOrEmpty(list.WarehouseCode))
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Warehouse code not found",
                        Success = false
                    });
                    return response;
                }
                if (string.IsNullOrEmpty(list.EntityCode))
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Entity code not found",
                        Success = false
                    });
                    return response;
                }
                var entity = await db.a_entity.FirstOrDefaultAsync(x => x.Code == list.EntityCode && x.IsActive == true);
                if (entity == null)
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Entity [" + list.EntityCode + "] not found",
                        Success = false
                    });
                    return response;
                }
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(x => x.Code == list.WarehouseCode && x.IsActive == true);
                if (warehouse != null)
                {
                    warehouseId = warehouse.WarehouseId;
                    int companyId = warehouse.a_entity.a_entity_group.CompanyId;
                }
                else
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Warehouse [" + list.WarehouseCode + "] not found",
                        Success = false
                    });
                    return response;
                }

                if (list.Serials != null && list.Serials.Count > 0)
                {
                    foreach (var serial in list.Serials)
                    {
                        string transactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Requires the sold state left by Update; as in UpdateReturn, there is no
                        // condition on which warehouse the serial's current bin belongs to.
                        var sn = serials.FirstOrDefault(
                            x => (x.Serial == serial || x.EncodedEPC == serial)
                            && x.IsActive == true
                            && x.IsReceived == false
                            && x.IsPicked == true
                            && x.IsWriteOff == false
                            && x.IsDisposed == false
                            && x.IsReserved == false
                            && x.IsIssued == true
                            && x.IsTransferTransit == false
                            && x.IsDisposalTransit == false
                            && x.IsWriteOffTransit == false
                            && x.IsLoanTransit == false);
                        if (sn != null)
                        {
                            sn.IsPicked = false;
                            sn.IsIssued = false;
                            sn.IsReceived = true;
                            // The serial is moved to the return staging bin of the requested
                            // warehouse, and its previous bin is not kept.
                            sn.BinId = StandardHelper.GetStagingBinLocationId(warehouseId, true, false, false).Value;
                            db.Entry(sn).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            // Adds +Qty at the staging bin now held in sn.BinId, with zone,
                            // warehouse and company read through sn.a_bin after the save.
                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                            InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                            InventoryHelper.UpdateZoneSummary(sn.a_bin.a_zone.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                            InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                            InventoryHelper.UpdateSerialTransaction(transactionId, "Sales Return", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, warehouseId, userid, string.Empty, JsonDataClass.TransactionType.Return, sn.ItemSerialId);
                            
                            if (sn.IsPallet)
                            {
                                UpdatePallet(sn.ItemSerialId, true, sn.BinId);
                            }
                            // This entry is added right after the parent is saved and the pallet
                            // call has started, without waiting for the children.
                            response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                            {
                                Identifier = serial,
                                Message = "Serials successfully mark return",
                                Success = true
                            });
                        }
                        else
                        {
                            // A miss records the caller's code with a failure flag, and the loop
                            // moves on to the next serial.
                            response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                            {
                                Identifier = serial,
                                Message = "Error! Serial [" + serial + "] not found",
                                Success = false
                            });
                        }
                    }

                }
                else
                {
                    response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                    {
                        Identifier = "",
                        Message = "Error! Serial list is empty!",
                        Success = false
                    });
                }
            }
            catch (Exception ex)
            {
                // As in Update2, entries added before the exception stay in the response, followed
                // by this one with an empty Identifier.
                response.responseDetail.Add(new JsonDataClass.DetailedResponseFormat()
                {
                    Identifier = "",
                    Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex),
                    Success = false
                });
            }

            return response;
        }

    }
}
