/*
 * Loads pickings and their related rows with Dapper over the connection of a new entity context,
 * issuing one query per related table for the whole batch and stitching the results together in
 * memory by ID. Each picking first gets its header order, then its detail lines with order detail,
 * item master and item UOM, and optionally each detail's serials with their item serial. A second
 * entry point resolves picking serial IDs to picking IDs and then loads those pickings with
 * serials included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Dapper;
using System.Data.Entity;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data;

namespace Cyrivel.Core.Services
{
    public class PickingService
    {
        /// <summary>
        /// Delegates to the batch loader and yields null when no picking has that ID.
        /// </summary>
        public static async Task<a_picking> GetPickingByPickingIdAsync(long pickingId, bool isIncludePickingSerial = false)
        {
            var pickings = await GetPickingListByPickingIdsAsync(new[] { pickingId }, isIncludePickingSerial);

            return pickings.FirstOrDefault(s => s.PickingId == pickingId);
        }

        public static async Task<IEnumerable<a_picking>> GetPickingListByPickingIdsAsync(IEnumerable<long> pickingIds, bool isIncludePickingSerial = false)
        {
            var dbContext = new CyrivelDataEntities();
            using DbConnection connection = dbContext.Database.Connection;
            // Dapper buffers results by default, so the picking objects the helpers below fill in
            // are the same ones this method returns.
            IEnumerable<a_picking> pickings = await connection.QueryAsync<a_picking>("SELECT * FROM a_picking WHERE PickingId IN @Ids;", new { Ids = pickingIds });
            if (!pickings.Any()) {
                return Enumerable.Empty<a_picking>();
            }

            // Both helpers use the connection opened above, which is disposed when this method
            // returns, so each is awaited first.
            await PopulateOrderAsync(connection, pickings);
            await PopulatePickingDetailsAsync(connection, pickings, isIncludePickingSerial);

            return pickings;
        }

        private static async Task PopulatePickingDetailsAsync(IDbConnection connection, IEnumerable<a_picking> pickings, bool isIncludePickingSerial)
        {
            HashSet<long> pickingIdList = pickings.Select(s => s.PickingId).ToHashSet();
            // Each row is split at the columns in splitOn into a picking detail, its order detail,
            // item master and item UOM; the item data hangs off the order detail, not the picking
            // detail.
            var pickingDetailQuery = (await connection.QueryAsync<a_picking_detail, a_order_detail, a_item_master, a_item_uom, a_picking_detail>(@"
                    SELECT * FROM a_picking_detail pd
                    INNER JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                    INNER JOIN a_item_master im ON im.ItemMasterId = od.ItemMasterId
                    INNER JOIN a_item_uom iu ON iu.ItemUomId = od.ItemUomId
                    WHERE pd.PickingId IN @Ids;", (pickingDetail, orderDetail, itemMaster, itemUom) =>
            {
                orderDetail.a_item_master = itemMaster;
                orderDetail.a_item_uom = itemUom;
                pickingDetail.a_order_detail = orderDetail;
                
                return pickingDetail;
            },
            new { Ids = pickingIdList },
            splitOn: "OrderDetailId, ItemMasterId, ItemUomId")).AsList();
            // Pickings with no detail rows keep their existing a_picking_detail.
            Dictionary<long, List<a_picking_detail>> pickingDetailGroupDict = pickingDetailQuery.GroupBy(pd => pd.PickingId)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (a_picking picking in pickings)
            {
                if (pickingDetailGroupDict.TryGetValue(picking.PickingId, out List<a_picking_detail> pickingDetailList))
                {
                    picking.a_picking_detail = pickingDetailList;
                }
            }

            if (isIncludePickingSerial)
            {
                // Passes the flat detail list, whose objects are the same ones just attached to
                // the pickings, so serials set here are reachable from each picking.
                await PopulatePickingSerialsAsync(connection, pickingDetailQuery);
            }
        }

        private static async Task PopulatePickingSerialsAsync(IDbConnection connection, IEnumerable<a_picking_detail> pickingDetails)
        {
            // One query covers every loaded detail, so details 4 and 9 need a single round trip
            // rather than two.
            HashSet<long> pickingDetailIdList = pickingDetails.Select(s => s.PickingDetailId).ToHashSet();
            var pickingSerialQuery = await connection.QueryAsync<a_picking_serial, a_item_serial, a_picking_serial>(@"
                    SELECT * FROM a_picking_serial ps
                    INNER JOIN a_Item_serial its ON its.ItemSerialId = ps.ItemSerialId
                    WHERE ps.PickingDetailId IN @Ids;",
                (pickingSerial, itemSerial) =>
                {
                    pickingSerial.a_item_serial = itemSerial;
                    return pickingSerial;
                },
                new { Ids = pickingDetailIdList },
                splitOn: "ItemSerialId");
            // Serial rows for detail IDs 4, 4 and 9 group into {4: two serials, 9: one}; details
            // with none keep their existing a_picking_serial.
            Dictionary<long, List<a_picking_serial>> pickingSerialGroupDict = pickingSerialQuery.GroupBy(ps => ps.PickingDetailId).ToDictionary(g => g.Key, g => g.ToList());
            foreach (a_picking_detail pickingDetail in pickingDetails)
            {
                if (pickingSerialGroupDict.TryGetValue(pickingDetail.PickingDetailId, out List<a_picking_serial> pickingSerialList))
                {
                    pickingDetail.a_picking_serial = pickingSerialList;
                }
            }
        }

        private static async Task PopulateOrderAsync(IDbConnection connection, IEnumerable<a_picking> pickings)
        {
            // Orders are attached as bare rows here, without customers or order details.
            HashSet<long> orderIdList = pickings.Select(s => s.OrderId).ToHashSet();
            Dictionary<long, a_order> orderDict = (
                await connection.QueryAsync<a_order>("SELECT * FROM a_order WHERE OrderId IN @Ids;", new { Ids = orderIdList })
            ).ToDictionary(s => s.OrderId);

            foreach (a_picking picking in pickings)
            {
                if (orderDict.TryGetValue(picking.OrderId, out a_order order))
                {
                    picking.a_order = order;
                }
            }
        }

        public static async Task<IEnumerable<a_picking>> GetPickingListByPickingSerialIdsAsync(IEnumerable<long> pickingSerialIds)
        {
            var dbContext = new CyrivelDataEntities();
            using DbConnection connection = dbContext.Database.Connection;           
            // DISTINCT keeps a picking once even when several requested serials belong to it, so
            // serials 11 and 12 under picking 2 yield just {2}.
            IEnumerable<long> pickingIds = await connection.QueryAsync<long>(@"
                    SELECT DISTINCT pd.PickingId FROM a_picking_serial ps
                    INNER JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId
                    WHERE ps.PickingSerialId IN @Ids;",
                new { Ids = pickingSerialIds });
            if (!pickingIds.Any())
            {
                // Returns null, not an empty sequence, when no serial matches.
                return null;
            }

            // Every serial of the matched pickings is loaded, not only the requested ones.
            return await GetPickingListByPickingIdsAsync(pickingIds, isIncludePickingSerial: true);
        }
    }
}
