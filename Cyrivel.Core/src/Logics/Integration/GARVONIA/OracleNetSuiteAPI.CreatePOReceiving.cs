/*
 * Updates an existing active receiving record, found by the incoming purchase order reference,
 * from an order payload and posts its open quantities to stock. A chain of header checks runs
 * first, then location, subsidiary and per-line checks; missing vendors and item masters are
 * created through helper calls that share this context and the running error count. Any nonzero
 * count skips all writes and returns the message set last. Otherwise a transaction saves the
 * header, updates or adds lines and recomputes the generated and received flags, and after commit
 * the open quantities go to bin, zone, warehouse and item summaries with serial transactions.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;


namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// compId is passed to the vendor and item master helpers and to the item master summary
        /// update; userId fills every audit field written here.
        /// </summary>
        public static async Task<JsonDefaultResponse> CreatePOReceiving(OrderFormat data, int compId, int userId)
        {
            // One context serves the whole call and is handed to CreateVendor and
            // CreateItemMaster, so their work and the lookups here share its tracking.
            CyrivelDataEntities entities = new CyrivelDataEntities();
            JsonDefaultResponse result = new JsonDefaultResponse();

            try
            {
                // Only an active receiving whose ReceivingRefNo equals ns_poid is matched; its
                // lines are reached later through a_receiving_detail.
                a_receiving receiving = await entities.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ns_poid && s.IsActive);
                // Each failed check adds one, and the helpers return the updated count, so any
                // value above zero blocks the update.
                int error = 0;

                // The checks form one else-if chain, so only the first failing one sets the
                // message; a cancelled document with an empty location reports only the
                // cancellation.
                if (receiving.IsCancelled)
                {
                    result.Success = false;
                    result.Message = "Error!  Document has already been cancelled!";
                    error += 1;
                }
                else if (receiving.IsClosed)
                {
                    result.Success = false;
                    result.Message = "Error!  Document has already been closed!";
                    error += 1;
                }
                else if (receiving.IsReceived)
                {
                    result.Success = false;
                    result.Message = "Error!  Document has already been fully received!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.location))
                {
                    result.Success = false;
                    result.Message = "Error!  Location cannot be empty!";
                    error += 1;
                }
                else if (string.IsNullOrEmpty(data.vendor))
                {
                    result.Success = false;
                    result.Message = "Error!  Vendor cannot be empty!";
                    error += 1;
                }
                else if (data.ns_poid.Length > 50)
                {
                    result.Success = false;
                    result.Message = "Error!  Purchase Order Ref No cannot be more than 50 characters!";
                    error += 1;
                }
                else if (data.items.Count == 0)
                {
                    result.Success = false;
                    result.Message = "Error!  Purchase Order details cannot be empty!";
                    error += 1;
                }
                else
                {
                    // Vendor existence is read before the location and subsidiary checks so that
                    // the branch further down can decide whether to create it.
                    bool isGenerated = await entities.a_vendor.AnyAsync(x => x.Code == data.vendor && x.IsActive);

                    a_entity subsidiary = await entities.a_entity
                        .FirstOrDefaultAsync(x => x.Code == data.subsidiary && x.IsActive);

                    // The warehouse must be active and belong to the payload's subsidiary code, so
                    // a location code that exists only under another subsidiary fails here.
                    if (await entities.a_warehouse
                        .FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary) == null)
                    {
                        result.Success = false;
                        result.Message = "Error!  Location not found in system!";
                        error += 1;
                    }
                    else if (subsidiary == null)
                    {
                        result.Success = false;
                        result.Message = "Error!  Subsidary not found in system!";
                        error += 1;
                    }
                    else if (!isGenerated)
                    {
                        // A vendor is created only when both location and subsidiary passed; the
                        // helper may write result and returns the new error count.
                        error = await OracleNetSuiteAPI.CreateVendor(data, compId, userId, entities, result, error);
                    }

                    // The line loop does not stop at a bad line: every line adds its errors, and
                    // the message left is from the last failing line.
                    if (error == 0)
                    {
                        foreach (OrderDetailsFormat item in data.items)
                        {
                            // Matches an existing line by its NetSuite line id, among inactive
                            // lines as well as active ones.
                            a_receiving_detail po_details = receiving.a_receiving_detail.FirstOrDefault(x => x.NsPOLineID == item.ns_line_id);

                            bool isExist = await entities.a_item_master.AnyAsync(x => x.Code == item.name && x.IsActive);

                            if (string.IsNullOrEmpty(item.name))
                            {
                                result.Success = false;
                                result.Message = "Error!  Item SKU cannot be empty!";
                                error += 1;
                            }
                            else if (item.qty <= 0)
                            {
                                result.Success = false;
                                result.Message = "Error!  Item Qty cannot be less than 0!";
                                error += 1;
                            }
                            else if (!isExist)
                            {
                                // CreateItemMaster returns a pair whose second value is the
                                // updated error count.
                                error = (await OracleNetSuiteAPI.CreateItemMaster(compId, userId, entities, result, error, item.name)).Item2;
                            }

                            // This check runs even when the SKU or qty checks failed, so one line
                            // can add two errors; GeneratedQty 5 against a new qty of 3 fails.
                            if (po_details != null)
                            {
                                if (po_details.GeneratedQty > item.qty)
                                {
                                    result.Success = false;
                                    result.Message = "Error!  Item SKU qty cannot less than generated qty!";
                                    error += 1;
                                }
                            }
                        }
                    }
                }

                if (error == 0)
                {
                    await entities.a_warehouse.FirstOrDefaultAsync(x => x.Code == data.location && x.IsActive && x.a_entity.Code == data.subsidiary);
                    // The vendor row is read by code here because validation only tested that it
                    // exists.
                    a_vendor vendor = await entities.a_vendor.FirstOrDefaultAsync(x => x.Code == data.vendor && x.IsActive);

                    string referenceNo = data.ns_poid;

                    // The header save, line changes and flag recalculation run inside this
                    // transaction; the stock posting further down runs after the commit.
                    DbContextTransaction transaction = entities.Database.BeginTransaction();
                    try
                    {
                        // The header becomes a PO document, active and not cancelled, with the
                        // payload memo as its remark.
                        receiving.DocType = ReceivingDocType.PO.ToString();
                        receiving.VendorId = vendor.VendorId;
                        receiving.Remark = data.memo;
                        receiving.IsActive = true;
                        receiving.IsCancelled = false;
                        receiving.UpdatedBy = userId;
                        receiving.UpdatedDate = DateTime.Now;
                        entities.Entry(receiving).State = EntityState.Modified;

                        // Header changes are saved before line changes, and are rolled back if a
                        // later step throws before the commit.
                        await entities.SaveChangesAsync();

                        // Lines whose NetSuite line id is in the payload are marked inactive with
                        // deactivation audit, and the loop below sets each of them active again;
                        // lines absent from the payload keep their state.
                        foreach (var item in receiving.a_receiving_detail.Where(x => data.items.Any(y => y.ns_line_id == x.NsPOLineID)).ToList())
                        {
                            item.IsActive = false;
                            item.DeactivatedBy = userId;
                            item.DeactivatedDate = DateTime.Now;
                            entities.Entry(item).State = EntityState.Modified;
                        }

                        // Line numbers follow payload order from 1 across both updated and new
                        // lines; existing, new, existing gives 1, 2, 3.
                        int i = 1;
                        foreach (OrderDetailsFormat item in data.items)
                        {
                            var existDetail = receiving.a_receiving_detail.FirstOrDefault(x => x.NsPOLineID == item.ns_line_id);
                            if (existDetail != null)
                            {
                                // A quantity change clears IsGenerated and saves it at once,
                                // before the line itself is changed.
                                if (existDetail.Qty != item.qty)
                                {
                                    receiving.IsGenerated = false;
                                    entities.Entry(receiving).State = EntityState.Modified;
                                    entities.SaveChanges();
                                }

                                existDetail.Qty = item.qty;
                                existDetail.LineNo = i;
                                existDetail.IsActive = true;
                                existDetail.UpdatedBy = userId;
                                existDetail.UpdatedDate = DateTime.Now;
                                entities.Entry(existDetail).State = EntityState.Modified;

                                i++;
                            }
                            else
                            {
                                // New lines take the item master by SKU, which validation created
                                // if it was missing, and the first active UOM of that item.
                                a_item_master item_master = await entities.a_item_master.FirstOrDefaultAsync(x => x.Code == item.name && x.IsActive);
                                a_item_uom uom = await entities.a_item_uom.FirstOrDefaultAsync(x => x.ItemMasterId == item_master.ItemMasterId && x.IsActive);

                                a_receiving_detail newDetail = new a_receiving_detail()
                                {
                                    ReceivingId = receiving.ReceivingId,
                                    ItemMasterId = item_master.ItemMasterId,
                                    ItemUomId = uom.ItemUomId,
                                    NsPOLineID = item.ns_line_id,
                                    Qty = item.qty,
                                    LineNo = i,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    UpdatedBy = userId,
                                    UpdatedDate = DateTime.Now,
                                };

                                entities.a_receiving_detail.Add(newDetail);

                                i++;
                                // Adding a line also clears IsGenerated on the header.
                                receiving.IsGenerated = false;
                                entities.Entry(receiving).State = EntityState.Modified;
                            }
                        }

                        // Line changes are saved before the flags are recomputed from the active
                        // lines.
                        await entities.SaveChangesAsync();

                        // TrueForAll gives true on an empty list, so with no active lines both
                        // flags come out true.
                        var listDetail = receiving.a_receiving_detail.Where(x => x.IsActive).ToList();
                        // Lines with Qty 10, GeneratedQty 10 and Qty 5, GeneratedQty 3 make this
                        // false, so IsGenerated ends false whatever was set above.
                        bool isFullGenerasted = listDetail.TrueForAll(x => x.GeneratedQty == x.Qty);
                        bool isFullyReceived = listDetail.TrueForAll(x => x.ReceivedQty == x.Qty);

                        if (isFullGenerasted)
                        {
                            receiving.IsGenerated = true;
                        }
                        else
                        {
                            receiving.IsGenerated = false;
                        }

                        // Only a fully received document gets ReceivedBy and ReceivedDate;
                        // otherwise just the flag is cleared.
                        if (isFullyReceived)
                        {
                            receiving.IsReceived = true;
                            receiving.ReceivedBy = userId;
                            receiving.ReceivedDate = DateTime.Now;
                        }
                        else
                        {
                            receiving.IsReceived = false;
                        }

                        entities.Entry(receiving).State = EntityState.Modified;
                        entities.SaveChanges();
                        // From here on the header and lines stay saved even if the posting below
                        // throws.
                        transaction.Commit();

                        // total counts lines whose item code is in the payload and actual counts
                        // lines whose line id is in the payload, inactive lines included in both;
                        // posting happens only when they match. An older line with a payload SKU
                        // but an unlisted line id gives 3 against 2, and nothing is posted.
                        int total = receiving.a_receiving_detail.Count(x => data.items.Any(y => y.name == x.a_item_master.Code));
                        int actual = receiving.a_receiving_detail.Count(x => data.items.Any(y => y.ns_line_id == x.NsPOLineID));
                        // One millisecond timestamp is shared by every serial transaction written
                        // in this call.
                        string tradeDate = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        if (total == actual)
                        {
                            // Lines are picked by item code, so an inactive line with a payload
                            // SKU is also posted.
                            foreach (var item in receiving.a_receiving_detail.Where(x => data.items.Any(y => y.name == x.a_item_master.Code)).ToList())
                            {
                                // Looked up with the same subsidiary filter as in validation.
                                int locId = entities.a_warehouse.Where(s => s.IsActive && s.Code == data.location && s.a_entity.Code == data.subsidiary).FirstOrDefault().WarehouseId;
                                // A line without a UOM is posted with UOM id 1.
                                int uomid = item.ItemUomId ?? 1;
                                // The zone summary uses the first active zone of the warehouse,
                                // which need not be the zone of the bin chosen below.
                                int zoneId = entities.a_zone.Where(x => x.WarehouseId == locId && x.IsActive).ToList().FirstOrDefault(x => x.IsActive && x.WarehouseId == locId).ZoneId;
                                // The default is the first active bin in an active zone of this
                                // warehouse. It is replaced when a zone here has a receiving staging bin.
                                int binId = entities.a_bin.FirstOrDefault(x => x.IsActive && entities.a_zone.Any(z => z.ZoneId == x.ZoneId && z.WarehouseId == locId && z.IsActive)).BinId;

                                //check bin valid
                                foreach (var activeZone in entities.a_zone.Where(x => x.WarehouseId == locId && x.IsActive).ToList())
                                {
                                    // Each zone that has a staging bin overwrites binId, so with
                                    // several such zones the one enumerated last wins.
                                    if (entities.a_bin.Any(x => x.ZoneId == activeZone.ZoneId && x.IsReceivingStaging))
                                    {
                                        binId = entities.a_bin.FirstOrDefault(x => x.ZoneId == activeZone.ZoneId && x.IsReceivingStaging).BinId;
                                    }
                                }

                                // Posts only the open quantity. Example: Qty 10 with ReceivedQty 4
                                // adds 6 to the bin, zone, warehouse and item totals. A negative
                                // difference lowers them. The posted quantity is then counted as
                                // received, as a scanned receipt counts it, and the line's serials
                                // are logged with it, so an unchanged update posts nothing again.
                                if (item.Qty != item.ReceivedQty)
                                {
                                    InventoryHelper.UpdateBinSummary(binId, item.ItemMasterId, uomid, item.Qty - item.ReceivedQty);
                                    InventoryHelper.UpdateZoneSummary(zoneId, item.ItemMasterId, uomid, item.Qty - item.ReceivedQty);
                                    InventoryHelper.UpdateWarehouseSummary(locId, item.ItemMasterId, uomid, item.Qty - item.ReceivedQty);
                                    InventoryHelper.UpdateItemMasterSummary(compId, item.ItemMasterId, uomid, item.Qty - item.ReceivedQty);
                                    item.ReceivedQty = item.Qty;
                                    // ReceivedQty is saved outside the committed transaction,
                                    // right after the four summary updates.
                                    entities.SaveChanges();

                                    foreach (var itemSerial in item.a_receiving_serial.Where(s => s.IsActive).ToList())
                                    {
                                        // A serial without a package count is posted with 0
                                        // packages.
                                        int pkg = itemSerial.a_item_serial.Packages ?? 0;

                                        // Each active serial of the line is logged as an Adjust
                                        // transaction into the chosen bin with its own quantity,
                                        // tagged with the shared timestamp and its receiving
                                        // serial id.
                                        InventoryHelper.UpdateSerialBinTransaction(tradeDate, "Receiving", itemSerial.ItemSerialId, pkg,
                                        null, binId, itemSerial.a_item_serial.Qty, locId, userId, "Edit Process Auto Complete Order", TransactionType.Adjust, itemSerial.ReceivingSerialId);
                                    }
                                }
                            }
                        }

                        // Success is also reported when total and actual differ and nothing was
                        // posted.
                        result.Success = true;
                        result.Message = "Receiving Order {" + referenceNo + "} updated successfully!";
                    }
                    catch (Exception x)
                    {
                        result.Success = false;
                        result.Message = "Receiving Order {" + referenceNo + "} hit an exception error - " + LogHelper.GetExceptionMessage(x);
                    }

                    // Disposing a transaction that was not committed rolls back its uncommitted
                    // changes.
                    transaction.Dispose();
                    referenceNo = null;
                }
                else
                {
                    // The message kept is the one written by the last failed check or helper.
                    result.Success = false;
                    result.Message = result.Message;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Receiving Order {" + data.ns_poid + "} hit an exception error - " + LogHelper.GetExceptionMessage(ex);
            }

            return result;
        }
    }

}
