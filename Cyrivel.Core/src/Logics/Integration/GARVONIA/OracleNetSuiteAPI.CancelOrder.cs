/*
 * Cancels the active receiving order whose ReceivingRefNo equals data.ns_poid and reports the
 * outcome in a JsonDefaultResponse instead of throwing. It first scans the order's details and
 * their serials for serials already put away or already issued, picked, palletized or disposed. It
 * then refuses the cancellation if the order is received, cancelled or closed, or if either serial
 * check found a match. Otherwise it marks the order cancelled, deactivates its details and
 * serials, and reverses stock for received serials through InventoryHelper summaries and negative
 * bin transactions. It also deactivates related item serial rows. All work runs on one
 * CyrivelDataEntities context.
 */
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using JsonDataClass.Garvonia;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// userId is stored as CancelledBy and DeactivatedBy and passed to each bin transaction.
        /// compId is used only for the item master summary, and data supplies only ns_poid.
        /// </summary>
        public async Task<JsonDefaultResponse> CancelOrder(int userId, OrderFormat data, int compId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var ret = new JsonDefaultResponse();

                try
                {
                    //check order status
                    var order = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ns_poid && s.IsActive == true);

                    // The else-if chain below raises this to at most 1, so it only records whether
                    // some check failed.
                    var errorCount = 0;
                    

                    // Once either flag is true, the check at the top of the loop skips the
                    // scanning for every remaining detail, although the loop keeps running.
                    var checkSerialItems = false;
                    var checkPutAwaySerialItems = false;

                    // Loads every a_item_serial row into memory, so the serial checks below run as
                    // in-memory LINQ. The rows stay tracked by db, so the deactivations near the
                    // end act on these same instances.
                    var itemSerials = db.a_item_serial.ToList();

                    foreach (var receivingDetail in order.a_receiving_detail.ToList())
                    {
                        // Only active receiving serials are checked for issue, pick, palletize or
                        // dispose state.
                        var checkReceivingSerial = receivingDetail.a_receiving_serial.Where(x => x.IsActive).ToList();

                        if (checkPutAwaySerialItems == false && checkSerialItems == false)
                        {
                            // This database query has no IsActive filter, so a put-away serial
                            // that was deactivated still blocks cancellation.
                            checkPutAwaySerialItems = db.a_receiving_serial.Any(s => s.ReceivingDetailId == receivingDetail.ReceivingDetailId && s.IsPutaway == true);

                            foreach (var receivingSerial in checkReceivingSerial.ToList())
                            {
                                var checkSplitSerial = itemSerials.Any(x => x.ItemMasterId == receivingDetail.ItemMasterId && x.RefNo == receivingSerial.ReceivingRefNo && x.Packages == receivingSerial.ActualPackages && x.SerialNo == receivingSerial.SerialNo && x.Qty == receivingSerial.Qty);
                                var checkTransferSerial = itemSerials.Any(x => x.ItemMasterId == receivingDetail.ItemMasterId && x.SerialNo == receivingSerial.SerialNo && x.Packages == receivingSerial.ActualPackages && x.Qty == receivingSerial.Qty);
                                
                                //if has issued out, picked, palletized or disposed serial
                                if (itemSerials.Any(x => x.ItemMasterId == receivingDetail.ItemMasterId && x.RefNo == receivingSerial.ReceivingRefNo && x.SerialNo == receivingSerial.SerialNo && x.Packages == receivingSerial.ActualPackages && x.Qty == receivingSerial.Qty && x.IsTransferSerial == false && x.IsSplitSerial == false && (x.IsIssued == true || x.IsPicked == true || x.IsPalletize == true || x.IsDisposed == true)))
                                {
                                    // A match needs the same item, ref no, serial no, package
                                    // count and qty. Rows flagged as transfer or split serials are
                                    // excluded, so only the state of the original serial row
                                    // counts.
                                    checkSerialItems = true;
                                }
                            }
                        }
                    }
                    

                    // The checks have a fixed priority: received, cancelled, closed, consumed
                    // serials, then put-away serials. Only the first matching message is returned.
                    if (order.IsReceived == true)
                    {
                        ret.Success = false;
                        ret.Message = "Error!  Document has already been fully received!";
                        errorCount++;
                    }
                    else if (order.IsCancelled == true)
                    {
                        ret.Success = false;
                        ret.Message = "Error!  Document has already been cancelled!";
                        errorCount++;
                    } else if (order.IsClosed == true)
                    {
                        ret.Success = false;
                        ret.Message = "Error!  Document has already been closed!";
                        errorCount++;
                    }
                    else if (checkSerialItems == true)
                    {
                        ret.Success = false;
                        ret.Message = "Error!  Some items serials are being issued out, picked, palletized or disposed, order cannot be cancel!";
                        errorCount++;
                    }
                    else if (checkPutAwaySerialItems == true)
                    {
                        ret.Success = false;
                        ret.Message = "Error!  Some items serials are being putaway, order cannot be cancel!";
                        errorCount++;
                    }

                    // On failure ret already holds the message from the chain above and nothing is
                    // changed in the database.
                    if (errorCount > 0)
                    {
                        ret.Success = false;
                        ret.Message = ret.Message;
                    }
                    else
                    {
                        try
                        {

                            // The timestamp gives a 17-digit string that is shared as the
                            // transaction number by every bin transaction written for this
                            // cancellation.
                            var incrementNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");                            
                            
                            order.IsCancelled = true;
                            order.CancelledBy = userId;
                            order.CancelledDate = DateTime.Now;
                            db.Entry(order).State = System.Data.Entity.EntityState.Modified;
                            // Each SaveChangesAsync call commits on its own. If a later step
                            // throws, the rows saved before it stay changed, and the inner catch
                            // reports the failure.
                            await db.SaveChangesAsync();

                            foreach (var receivingDetail in order.a_receiving_detail.ToList())
                            {
                                // Every detail is deactivated, whether or not anything on it was
                                // received.
                                receivingDetail.IsActive = false;
                                receivingDetail.DeactivatedBy = userId;
                                receivingDetail.DeactivatedDate = DateTime.Now;
                                db.Entry(receivingDetail).State = System.Data.Entity.EntityState.Modified;
                                await db.SaveChangesAsync();

                                // All serials of the detail are handled, including ones that were
                                // already inactive.
                                foreach (var serial in receivingDetail.a_receiving_serial.ToList())
                                {
                                    serial.IsActive = false;
                                    serial.DeactivatedBy = userId;
                                    serial.DeactivatedDate = DateTime.Now;
                                    db.Entry(serial).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    //[01/03/2020][Assign bins data]
                                    if (serial.IsReceived == true)
                                    {                                        
                                        // A detail with no unit of measure falls back to UOM id 1
                                        // for the summary updates.
                                        var uomId = receivingDetail.ItemUomId ?? 1;

                                        var zones = db.a_zone.Where(x => x.WarehouseId == order.WarehouseId && x.IsActive == true).ToList();
                                        // The zone summary uses the first active zone of the
                                        // warehouse. If the warehouse has none, this dereference
                                        // throws and the inner catch handles it.
                                        var zoneId = zones.FirstOrDefault(x => x.WarehouseId == order.WarehouseId && x.IsActive == true).ZoneId;
                                        // The default is the first active bin of any warehouse.
                                        // The loop below replaces it with a receiving-staging bin
                                        // from this warehouse's zones, and the last zone that has
                                        // one wins. Example: if zones A and B both have staging
                                        // bins, B's bin is used.
                                        var binId = db.a_bin.Where(x => x.IsActive == true).FirstOrDefault().BinId;

                                        foreach (var item1 in zones)
                                        {
                                            if (db.a_bin.Any(x => x.ZoneId == item1.ZoneId && x.IsReceivingStaging == true))
                                            {
                                                binId = db.a_bin.FirstOrDefault(x => x.ZoneId == item1.ZoneId && x.IsReceivingStaging == true).BinId;
                                            }
                                        }

                                        #region //-------------------------------[Update Summary]-------------------------------
                                        // Passing the negated receiving serial qty takes the
                                        // received stock back out at bin, zone, warehouse and
                                        // company item level, using the bins and zone chosen
                                        // above.
                                        Helpers.InventoryHelper.UpdateBinSummary(binId, receivingDetail.ItemMasterId, uomId, -serial.Qty);
                                        Helpers.InventoryHelper.UpdateZoneSummary(zoneId, receivingDetail.ItemMasterId, uomId, -serial.Qty);                                        
                                        Helpers.InventoryHelper.UpdateWarehouseSummary(order.WarehouseId, receivingDetail.ItemMasterId, uomId, -serial.Qty);
                                        Helpers.InventoryHelper.UpdateItemMasterSummary(compId, receivingDetail.ItemMasterId, uomId, -serial.Qty);                                        
                                        #endregion


                                        #region //-------------------------------[Create Bin Transaction]-------------------------------
                                        // The package count comes from the linked item serial and
                                        // is negated, and a null count becomes 0. Example: 5
                                        // packages are recorded as -5.
                                        var packages = serial.a_item_serial.Packages != null ? -serial.a_item_serial.Packages.Value : 0;

                                        // The "Receiving" transaction for this serial has no
                                        // source bin and uses the item serial's qty. The summaries
                                        // above use the receiving serial's qty instead.
                                        Helpers.InventoryHelper.UpdateSerialBinTransaction(incrementNo,
                                                                                            "Receiving",
                                                                                            serial.ItemSerialId,
                                                                                            packages,
                                                                                            null,
                                                                                            binId,
                                                                                            -serial.a_item_serial.Qty,
                                                                                            order.WarehouseId,
                                                                                            userId,
                                                                                            "Cancel Order",
                                                                                            0,
                                                                                            serial.ReceivingSerialId,
                                                                                            null,
                                                                                            null);

                                        #endregion
                                    }

                                    //[30/01/2020]Update item serial
                                    foreach (var item in itemSerials.Where(x => x.ReceivingRefNo1 == serial.a_item_serial.ReceivingRefNo1 && x.Qty == serial.a_item_serial.Qty && x.ItemSerialId != serial.a_item_serial.ItemSerialId).ToList().ToList())
                                    {                                        
                                        // Item serials sharing this serial's ReceivingRefNo1 and
                                        // Qty, other than its own row, are deactivated. This runs
                                        // whether or not the serial was received. These changes
                                        // are only marked here and are saved below.
                                        item.IsActive = false;
                                        db.Entry(item).State = System.Data.Entity.EntityState.Modified;
                                    }                                    
                                }
                            }

                            // Persists the item serial deactivations from the last loop, which
                            // were not saved inside it.
                            await db.SaveChangesAsync();

                            ret.Success = true;
                            // The tripled braces print literal braces around the ref no, for
                            // example "Receiving Order {PO123} cancelled successfully!".
                            ret.Message = $"Receiving Order {{{order.ReceivingRefNo}}} cancelled successfully!";
                        }
                        catch (Exception ex)
                        {
                            ret.Success = false;
                            // Here order is known to exist, so its own ref no is used in the
                            // message.
                            ret.Message = $"Receiving Order {{{order.ReceivingRefNo}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
                        }
                    }
                }
                catch (Exception ex)
                {
                    ret.Success = false;
                    // Uses data.ns_poid because order may be null when this catch runs.
                    ret.Message = $"Receiving Order {{{data.ns_poid}}} hit an exception error - {LogHelper.GetExceptionMessage(ex)}";
                }

                // Both success and failure reach this return, and the context is disposed when the
                // using block exits.
                return ret;
            }
        }
    }
}
