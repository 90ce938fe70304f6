/*
 * Keeps rack capacity figures in step with their bins, and records which item master is linked to
 * which bin. CalculateStorageUsagePercentage turns a quantity and a capacity into a 0 to 100
 * figure, and both rack methods use it. UpdateBinRackStats applies one quantity change to a rack,
 * while UpdateAllBinRackStats rebuilds the rack totals from its active bins. Each of the three
 * database methods creates its own data context and saves straight away.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        public static async Task UpdateBinSummaryWithConnAsync(List<SummaryModel> summaries, int compId)
        {
            foreach (var data in summaries)
            {
                decimal toMinus = summaries.Where(x => x.BinId == data.BinId && x.ItemMasterId == data.ItemMasterId).Sum(x => x.Qty);
                int effect = data.Status == "Available" ? 1 : data.Status == "Booking" ? 3 :
                    data.Status == "Booked" ? 5 : data.Status == "Blocked" ? 2 : 0;
            }
        }

        // Method to calculate usage percentage
        public static decimal CalculateStorageUsagePercentage(decimal maxQty, decimal qty)
        {
            // A capacity of zero or less returns 0 and avoids a division by zero, e.g. maxQty 0
            // and qty 10 gives 0.
            if (maxQty <= 0)
                return 0;
            // Caps the result, so maxQty 200 with qty 250 gives 100, while qty 50 falls through
            // and gives 25.
            if (qty >= maxQty)
                return 100;
            return (qty / maxQty) * 100;
        }

        // Add method to check and update ItemMasterBin
        public static void UpdateItemMasterBin(int itemMasterId, int binId, bool IsActive, int UserId = 0)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            try
            {
                // When no user id is passed, the audit fields use the id of the first a_user row.
                UserId = UserId > 0 ? UserId : db.a_user.FirstOrDefault().UserId;
                var existingItemMasterBin = db.a_item_master_bin.FirstOrDefault(
                    x => x.ItemMasterId == itemMasterId && x.BinId == binId
                );

                // With no link for this item and bin, a new one is created with the given active
                // flag and creation stamps.
                if (existingItemMasterBin == null)
                {
                    existingItemMasterBin = new a_item_master_bin
                    {
                        ItemMasterId = itemMasterId,
                        BinId = binId,
                        IsActive = IsActive,
                        CreatedDate = DateTime.Now,
                        CreatedBy = UserId
                    };
                    db.a_item_master_bin.Add(existingItemMasterBin);
                    db.SaveChanges();
                }
                else
                {
                    existingItemMasterBin.IsActive = IsActive;
                    existingItemMasterBin.UpdatedDate = DateTime.Now;
                    existingItemMasterBin.UpdatedBy = UserId;
                    // Reactivating clears the deactivation stamps, and deactivating records when
                    // and by whom.
                    if (IsActive)
                    {
                        existingItemMasterBin.DeactivatedBy = null;
                        existingItemMasterBin.DeactivatedDate = null;
                    }
                    else
                    {
                        existingItemMasterBin.DeactivatedDate = DateTime.Now;
                        existingItemMasterBin.DeactivatedBy = UserId;
                    }

                    // Marking the whole entity as Modified makes every column part of the update.
                    db.Entry(existingItemMasterBin).State = EntityState.Modified;
                    db.SaveChanges();
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }

        // Add method to update BinRack current quantity
        public static void UpdateBinRackStats(a_bin currentBin, int rackId, decimal Qty)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            try
            {
                // rackId must match a bin row flagged IsRack, or the method returns without
                // changes.
                var rack = db.a_bin.FirstOrDefault(x => x.BinId == rackId && x.IsRack);
                if (rack == null)
                    return;
                // Racks without capacity tracking are left alone, and a null flag counts as off.
                if (rack.CapacityActivated == true)
                {
                    // Quantity and capacity change only when the bin has an active item-master
                    // link, but the percentage is still recomputed and saved.
                    var currentBinMaster = currentBin.a_item_master_bin.FirstOrDefault(x => x.IsActive);
                    if (currentBinMaster != null)
                    {
                        rack.CurrentQty += Qty;
                        // Clamps at zero, e.g. CurrentQty 30 with Qty -50 gives 0, not -20.
                        rack.CurrentQty = rack.CurrentQty > 0 ? rack.CurrentQty : 0;
                        // Adds one pallet of the linked item, CtnPerPallet times QtyPerCtn, e.g.
                        // 40 × 12 adds 480, on every call.
                        rack.MaxQty += currentBinMaster.a_item_master.CtnPerPallet * currentBinMaster.a_item_master.QtyPerCtn;
                    }
                    rack.OccupiedPercentage = CalculateStorageUsagePercentage(rack.MaxQty.GetValueOrDefault(), rack.CurrentQty);
                    db.Entry(rack).State = EntityState.Modified;
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static void UpdateAllBinRackStats(int rackId)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            try
            {
                var rack = db.a_bin.FirstOrDefault(x => x.BinId == rackId && x.IsRack);
                if (rack == null)
                    return;
                if (rack.CapacityActivated == true)
                {
                    // The reset is saved before the totals are summed, so the rack reads as empty
                    // until the second save.
                    rack.CurrentQty = 0;
                    rack.OccupiedPercentage = 0;
                    rack.MaxQty = 0;
                    db.Entry(rack).State = EntityState.Modified;
                    db.SaveChanges();

                    // Only active bins whose RackId points at this rack are counted.
                    var bins = db.a_bin.Where(x => x.IsActive && x.RackId == rackId).ToList();
                    foreach (var bin in bins)
                    {
                        var currentBinMaster = bin.a_item_master_bin.FirstOrDefault(x => x.IsActive);
                        if (currentBinMaster != null)
                        {
                            rack.CurrentQty += bin.CurrentQty;
                            rack.CurrentQty = rack.CurrentQty > 0 ? rack.CurrentQty : 0;
                            // This is a nullable add, so a counted bin with a null MaxQty makes
                            // the rack's MaxQty null. GetValueOrDefault then reads it as 0, and
                            // the percentage comes out as 0.
                            rack.MaxQty += bin.MaxQty;
                        }
                    }

                    rack.OccupiedPercentage = CalculateStorageUsagePercentage(rack.MaxQty.GetValueOrDefault(), rack.CurrentQty);
                    db.Entry(rack).State = EntityState.Modified;
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
