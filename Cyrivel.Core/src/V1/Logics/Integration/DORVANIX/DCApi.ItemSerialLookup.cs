/*
 * Works out a display status for an item serial from its flag columns, and loads item serials by
 * encoded EPC with their bin and zone and, on request, their item master and warehouse. The status
 * method checks flags in a fixed priority order, so earlier checks win. The loader fetches rows
 * with Dapper in batches of at most 1000 ids per IN list and walks outward from serials to bins to
 * zones to warehouses. It then links them through the entity navigation properties itself, using
 * id-keyed dictionaries.
 */
#pragma warning disable CS0472

using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.Dorvanix.DC;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class DCApi
    {
        /// <summary>
        /// Each semaphore starts with one free slot, so the first waiter gets in at once and later
        /// ones block until a release, with at most three slots ever held.
        /// </summary>
        private static SemaphoreSlim _semaphoreForUpdateDCReceiving = new SemaphoreSlim(1, 3);
        private static SemaphoreSlim _semaphoreForUpdateDCTransferReceiving = new SemaphoreSlim(1, 3);
        private static SemaphoreSlim _semaphoreForUpdateDCIssuance = new SemaphoreSlim(1, 3);
        /// <summary>
        /// Returns the first status whose check passes, in this order: inactive or write-off, sold,
        /// the two missing patterns, then in transit, issued, picked, received and active; e.g. a
        /// serial that is active, not sold, not missing, picked and received returns Picked.
        /// </summary>
        public static ItemSerialStatus GetItemSerialStatus(a_item_serial itemSerial)
        {
            if (!itemSerial.IsActive)
            {
                // An inactive serial returns here whatever its other flags are, e.g. inactive and
                // sold gives Inactive, while inactive with IsWriteOff set gives WriteOff.
                if (!itemSerial.IsWriteOff)
                {
                    return ItemSerialStatus.Inactive;
                }
                else
                {
                    return ItemSerialStatus.WriteOff;
                }
            }

            if (itemSerial.IsSold)
            {
                return ItemSerialStatus.MarkSold;
            }

            // A missing serial only gets a missing status when all four movement flags match one
            // of the two exact patterns; e.g. missing with received and picked both true matches
            // neither, falls through and returns Picked.
            if (itemSerial.IsMissing)
            {
                if (itemSerial.IsReceived == false && itemSerial.IsPicked == true && itemSerial.IsIssued == true && itemSerial.IsTransferTransit == true)
                {

                    return ItemSerialStatus.MissingInTransit;
                }
                else if (itemSerial.IsReceived == true && itemSerial.IsPicked == false && itemSerial.IsIssued == false && itemSerial.IsTransferTransit == false)
                {
                    return ItemSerialStatus.MissingFromStockTake;
                }
            }

            // Transit is checked before issued, so a serial flagged as both reports InTransit.
            if (itemSerial.IsTransferTransit)
            {
                return ItemSerialStatus.InTransit;
            }

            if (itemSerial.IsIssued)
            {
                return ItemSerialStatus.Issued;
            }

            if (itemSerial.IsPicked)
            {
                return ItemSerialStatus.Picked;
            }

            if (itemSerial.IsReceived)
            {
                return ItemSerialStatus.Received;
            }

            return ItemSerialStatus.Active;
        }
        /// <summary>
        /// The Description text on each member is the readable label, and member order here does
        /// not set check priority, which comes from GetItemSerialStatus.
        /// </summary>
        public enum ItemSerialStatus
        {
            [System.ComponentModel.Description("Mark Sold")]
            MarkSold,
            [System.ComponentModel.Description("Missing In Transit")]
            MissingInTransit,
            [System.ComponentModel.Description("Missing From Stock Take")]
            MissingFromStockTake,
            [System.ComponentModel.Description("In Transit")]
            InTransit,
            [System.ComponentModel.Description("Issued")]
            Issued,
            [System.ComponentModel.Description("Picked")]
            Picked,
            [System.ComponentModel.Description("Received")]
            Received,
            [System.ComponentModel.Description("Write Off")]
            WriteOff,
            [System.ComponentModel.Description("Active")]
            Active,
            [System.ComponentModel.Description("Inactive")]
            Inactive,
        }

        /// <summary>
        /// Returns the serials whose EncodedEPC is in epcList, with a_bin always set where the bin
        /// is found and a_bin.a_zone set where the zone is found; an empty epcList skips every
        /// query loop and returns an empty list.
        /// </summary>
        private async Task<List<a_item_serial>> GetItemSerialByEPC(List<string> epcList, bool isIncludeItemMaster = false, bool isIncludeWarehouse = false)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Each query passes one batch as the @Listing list, which Dapper expands into IN
                // parameters; e.g. 2500 EPCs run three queries of 1000, 1000 and 500.
                int batchSize = 1000; // Set batch size to 1000
                int totalEpcs = epcList.Count; // Get total number of EPC list


                // Initialize a list to hold all the item serials
                var serialList = new List<a_item_serial>();


                for (int i = 0; i < totalEpcs; i += batchSize)
                {
                    var miniList = epcList.Skip(i).Take(batchSize).ToList();

                    var serialQuery = @"SELECT * FROM a_item_serial WHERE EncodedEPC in @Listing;";

                    // Results from every batch are appended to the same list, so serialList holds
                    // the combined matches once all batches have run.
                    serialList.AddRange(await connection.QueryAsync<a_item_serial>(serialQuery, new { Listing = miniList }));
                }

                var itemMasterList = new List<a_item_master>();
                if (isIncludeItemMaster)
                {
                    // Get the unique ItemMasterIds (remove duplicates)
                    var itemMasterIds = serialList.Select(s => s.ItemMasterId).ToHashSet().ToList();

                    for (int i = 0; i < itemMasterIds.Count; i += batchSize)
                    {
                        var miniList = itemMasterIds.Skip(i).Take(batchSize).ToList();

                        var itemMasterQuery = @"SELECT * FROM a_item_master WHERE ItemMasterId IN @Listing;";

                        var itemMaster = await connection.QueryAsync<a_item_master>(itemMasterQuery, new { Listing = miniList });
                        itemMasterList.AddRange(itemMaster);
                    }
                }

                // Bins load whatever the flags, because zones and warehouses are only reachable
                // through the bins.
                var binIds = serialList.Select(s => s.BinId).ToHashSet().ToList();

                var binList = new List<a_bin>();
                for (int i = 0; i < binIds.Count; i += batchSize)
                {
                    var miniList = binIds.Skip(i).Take(batchSize).ToList();

                    var binQuery = @"SELECT * FROM a_bin WHERE BinId IN @Listing;";

                    var bin = await connection.QueryAsync<a_bin>(binQuery, new { Listing = miniList });
                    binList.AddRange(bin);
                }

                // Zone ids come from the bins actually found, so a serial whose bin row is missing
                // also gets no zone.
                var zoneIds = binList.Select(s => s.ZoneId).ToHashSet().ToList();

                var zoneList = new List<a_zone>();
                for (int i = 0; i < zoneIds.Count; i += batchSize)
                {
                    var miniList = zoneIds.Skip(i).Take(batchSize).ToList();

                    var zoneQuery = @"SELECT * FROM a_zone WHERE ZoneId IN @Listing;";

                    var zone = await connection.QueryAsync<a_zone>(zoneQuery, new { Listing = miniList });
                    zoneList.AddRange(zone);
                }

                var warehouseList = new List<a_warehouse>();
                if (isIncludeWarehouse)
                {
                    // This step depends on zoneList being filled first, as warehouse ids are read
                    // from the loaded zones.
                    var warehouseIds = zoneList.Select(s => s.WarehouseId).ToHashSet().ToList();

                    for (int i = 0; i < warehouseIds.Count; i += batchSize)
                    {
                        var miniList = warehouseIds.Skip(i).Take(batchSize).ToList();

                        var warehouseQuery = @"SELECT * FROM a_warehouse WHERE WarehouseId IN @Listing;";

                        var warehouse = await connection.QueryAsync<a_warehouse>(warehouseQuery, new { Listing = miniList });
                        warehouseList.AddRange(warehouse);
                    }
                }

                // Each list was filled from distinct ids, so these dictionaries hold one entry per
                // loaded row; when a flag is off, its dictionary is simply empty.
                Dictionary<int, a_item_master> itemMasterDict = itemMasterList.ToDictionary(b => b.ItemMasterId);

                // Mapping for binDict
                Dictionary<int, a_bin> binDict = binList.ToDictionary(b => b.BinId);

                // Mapping for zoneDict
                Dictionary<int, a_zone> zoneDict = zoneList.ToDictionary(z => z.ZoneId);

                // Mapping for warehouseDict
                Dictionary<int, a_warehouse> warehouseDict = warehouseList.ToDictionary(z => z.WarehouseId);

                // Zones are the same objects held by the bins, so a warehouse set here is visible
                // through itemSerial.a_bin.a_zone.a_warehouse.
                if (isIncludeWarehouse)
                {
                    // Manually assign Warehouse to Zone
                    foreach (var zone in zoneDict.Values)
                    {
                        if (warehouseDict.TryGetValue(zone.WarehouseId, out var warehouse))
                        {
                            zone.a_warehouse = warehouse;
                        }
                    }
                }

                // Manually assign Zone to Bin
                foreach (var bin in binDict.Values)
                {
                    // A bin whose zone row was not returned keeps its a_zone unchanged.
                    if (zoneDict.TryGetValue(bin.ZoneId, out var zone))
                    {
                        bin.a_zone = zone;
                    }
                }

                // Manually assign ItemMaster and Bin to ItemSerial
                foreach (var itemSerial in serialList)
                {

                    if (isIncludeItemMaster)
                    {
                        // ItemMasterId is read through Value here, so this lookup relies on each
                        // serial having an item master id when isIncludeItemMaster is true.
                        if (itemMasterDict.TryGetValue(itemSerial.ItemMasterId.Value, out var itemMaster))
                        {
                            itemSerial.a_item_master = itemMaster;
                        }
                    }

                    // Serials whose bin was not found are still returned, just without a_bin set.
                    if (binDict.TryGetValue(itemSerial.BinId, out var bin))
                    {
                        itemSerial.a_bin = bin;
                    }
                }

                return serialList;
            }
        }
    }
}
#pragma warning restore CS0472 // The result of the expression is always the same since a value of this type is never equal to 'null'
