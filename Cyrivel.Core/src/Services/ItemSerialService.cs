/*
 * Queries item serials by id, either to check whether any of them is the origin of an active split
 * serial or to load the serials with related data. When loading, the include flags cascade so that
 * a warehouse implies zone and bin, and a zone implies bin. Bins, zones, warehouses and item
 * masters are each fetched once through their services using distinct ids, then matched back onto
 * the loaded objects with linear Find lookups.
 */
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public class ItemSerialService
    {
        public async Task<bool> IsAnySerialBeingSplitAsync(long[] itemSerialIds)
        {
            // An empty id array is rejected before any database access.
            if (itemSerialIds.Length == 0)
            {
                throw new ArgumentException("Invalid item serial Ids", nameof(itemSerialIds));
            }

            using var db = new CyrivelDataEntities();
            var connection = db.Database.Connection;
            // Counts active rows whose OriginSerialId is one of the given ids; any count above
            // zero means true.
            var isAnySerialBeingSplit = await connection.QueryFirstOrDefaultAsync<int>("SELECT COUNT(*) FROM a_item_serial WHERE OriginSerialId IN @Ids AND IsActive;", new { Ids = itemSerialIds });
            return isAnySerialBeingSplit > 0;
        }

        public async Task<IList<a_item_serial>> GetItemSerialListByIdsAsync(long[] itemSerialIds, bool includeBin = false, bool includeZone = false, bool includeWarehouse = false, bool includeItemMaster = false)
        {
            if (itemSerialIds.Length == 0)
            {
                throw new ArgumentException("Invalid item serial Ids", nameof(itemSerialIds));
            }

            using var db = new CyrivelDataEntities();
            var connection = db.Database.Connection;

            // For example, includeWarehouse alone turns on both includeZone and includeBin;
            // includeZone alone turns on includeBin.
            if (includeWarehouse)
            {
                includeZone = true;
                includeBin = true;
            }

            if (includeZone)
            {
                includeBin = true;
            }

            var itemSerials = (await connection.QueryAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE ItemSerialId IN @Ids;", new { Ids = itemSerialIds })).AsList();
            // Related lookups run only when at least one serial matched, so they are never called
            // with an empty id list.
            if (includeBin && itemSerials.Count > 0)
            {
                var binService = new BinService();
                var binList = await binService.GetBinListByIdsAsync(itemSerials.Select(s => s.BinId).Distinct().ToArray());
                var bins = binList.ToList();
                if (includeZone)
                {
                    var zoneService = new ZoneService();
                    var zoneList = await zoneService.GetZoneListByIdsAsync(bins.Select(s => s.ZoneId).Distinct().ToArray());
                    var zones = zoneList.ToList();
                    if (includeWarehouse)
                    {
                        // Warehouses are attached to zones, and zones to bins, so a serial reaches
                        // its warehouse through a_bin.a_zone.a_warehouse.
                        var warehouses = (await WarehouseService.GetWarehouseListByIdsAsync(zones.Select(s => s.WarehouseId).Distinct().ToArray())).ToList();
                        foreach (var zone in zones)
                        {
                            zone.a_warehouse = warehouses.Find(s => s.WarehouseId == zone.WarehouseId);
                        }
                    }
                    foreach (var bin in bins)
                    {
                        bin.a_zone = zones.Find(s => s.ZoneId == bin.ZoneId);
                    }
                }
                foreach (var itemSerial in itemSerials)
                {
                    // Find returns null when no bin with that id was returned, leaving a_bin null.
                    itemSerial.a_bin = bins.Find(s => s.BinId == itemSerial.BinId);
                }
            }

            if (includeItemMaster && itemSerials.Count > 0)
            {
                var itemMasterService = new ItemMasterService();
                // Item master ids are deduplicated so that each item master is fetched once,
                // however many serials share it.
                var itemMasterList = await itemMasterService.GetItemMasterListByIdsAsync(itemSerials.Select(s => s.ItemMasterId.Value).Distinct().ToArray());
                var itemMasters = itemMasterList.ToList();
                foreach (var itemSerial in itemSerials)
                {
                    itemSerial.a_item_master = itemMasters.Find(s => s.ItemMasterId == itemSerial.ItemMasterId);
                }
            }

            return itemSerials;
        }
    }
}
