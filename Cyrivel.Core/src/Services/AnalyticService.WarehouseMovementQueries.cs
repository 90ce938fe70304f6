/*
 * Loads a warehouse's stock movements for a date range with Dapper over a connection the caller
 * supplies, returning parent records with their child rows attached. Pickings and receivings are
 * read in three levels (header, detail, serial), while disposals and write-offs are read in two,
 * with each serial row joined to its item serial and item master. Child rows are fetched in chunks
 * of up to 1000 parent ids, grouped into dictionaries by parent id and then assigned onto the
 * parents. The mark-sold and sales-return queries read item transactions directly with no child
 * loading. The methods are static and share no state.
 */
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using JsonDataClass;
using Polly;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
    public partial class AnalyticService
    {
        /// <summary>
        /// Both ends of the range are inclusive and compared against the full CreatedDate, so an
        /// end value at midnight excludes pickings created later that same day.
        /// </summary>
        static async Task<IEnumerable<a_picking>> GetWarehousePickings(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {
            IEnumerable<a_picking> warehousePickings = await connection.QueryAsync<a_picking>(@"
                    SELECT * FROM a_picking
                    WHERE IsActive AND !IsCancelled AND WarehouseId = @warehouseId AND CreatedDate >= @start AND CreatedDate <= @end", new { warehouseId, start, end });

            // Dapper expands IN @ids into one parameter per element, so chunking keeps each
            // statement's parameter list bounded; for example 2500 ids run as three queries of
            // 1000, 1000 and 500.
            int batchSize = 1000;

            List<a_picking_detail> pickingDetailList = new List<a_picking_detail>();

            // QueryAsync buffers its results by default, so the foreach further down walks the
            // same instances as this projection, and the detail lists assigned there stay on the
            // sequence that is returned.
            long[] pickingIds = warehousePickings.Select(s => s.PickingId).ToArray();

            // With no matching pickings the loop never runs, both dictionaries end up empty and
            // the headers are returned without details.
            for (int i = 0; i < pickingIds.Length; i += batchSize)
            {
                long[] ids = pickingIds.Skip(i).Take(batchSize).ToArray();
                var batch = await connection.QueryAsync<a_picking_detail>("SELECT * FROM a_picking_detail WHERE PickingId IN @ids", new { ids });
                pickingDetailList.AddRange(batch);
            }

            // Grouping by parent id lets each picking find its details with one lookup instead of
            // scanning the whole detail list.
            var pickingDetailsDict = pickingDetailList.GroupBy(s => s.PickingId)
                                        .ToDictionary(g => g.Key, g => g.ToList());

            List<a_picking_serial> pickingSerialList = new List<a_picking_serial>();
            // Serial ids come from the details of every batch combined, so this second chunking is
            // independent of how the pickings were split.
            long[] pickingDetailIds = pickingDetailList.Select(s => s.PickingDetailId).ToArray();

            for (int i = 0; i < pickingDetailIds.Length; i += batchSize)
            {
                long[] ids = pickingDetailIds.Skip(i).Take(batchSize).ToArray();
                var batch = await connection.QueryAsync<a_picking_serial>("SELECT * FROM a_picking_serial WHERE PickingDetailId IN @ids", new { ids });
                pickingSerialList.AddRange(batch);
            }

            var pickingSerialDictionary = pickingSerialList.GroupBy(s => s.PickingDetailId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Serials are attached to the same detail objects that the dictionary lists hold, so
            // doing this before or after the pickings are linked gives the same graph; details
            // without serials are left unassigned.
            foreach (var detail in pickingDetailList)
            {
                if (pickingSerialDictionary.TryGetValue(detail.PickingDetailId, out var pickingSerials))
                {
                    detail.a_picking_serial = pickingSerials;
                }
            }

            // Pickings that have no detail rows keep their property untouched rather than
            // receiving an empty list.
            foreach (var picking in warehousePickings)
            {
                if (pickingDetailsDict.TryGetValue(picking.PickingId, out var pickingDetails))
                {
                    picking.a_picking_detail = pickingDetails;
                }
            }

            return warehousePickings;
        }

        /// <summary>
        /// The type argument picks which date column the range filters on; "Created" uses
        /// CreatedDate and "Received" uses ReceivedDate.
        /// </summary>
        static async Task<IEnumerable<a_receiving>> GetWarehouseReceivings(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end, string type)
        {
            // For any other type, including null or a different letter case since == is ordinal,
            // this empty sequence survives, the batch loops do nothing and an empty result is
            // returned.
            IEnumerable<a_receiving> warehouseReceivings = Enumerable.Empty<a_receiving>();

            if (type == "Created")
            {
                warehouseReceivings = await connection.QueryAsync<a_receiving>(@"
                    SELECT * FROM a_receiving
                    WHERE IsActive AND !IsCancelled AND WarehouseId = @warehouseId AND CreatedDate >= @start AND CreatedDate <= @end", new { warehouseId, start, end });
            } else if (type == "Received")
            {
                warehouseReceivings = await connection.QueryAsync<a_receiving>(@"
                    SELECT * FROM a_receiving
                    WHERE IsActive AND !IsCancelled AND WarehouseId = @warehouseId AND ReceivedDate >= @start AND ReceivedDate <= @end", new { warehouseId, start, end });
            }

            int batchSize = 1000;

            List<a_receiving_detail> receivingDetailList = new List<a_receiving_detail>();

            // Receiving ids are long, matching the long ids fed to the IN parameter in each chunk.
            long[] receivingIds = warehouseReceivings.Select(s => s.ReceivingId).ToArray();

            for (int i = 0; i < receivingIds.Length; i += batchSize)
            {
                long[] ids = receivingIds.Skip(i).Take(batchSize).ToArray();
                var batch = await connection.QueryAsync<a_receiving_detail>("SELECT * FROM a_receiving_detail WHERE ReceivingId IN @ids", new { ids });
                receivingDetailList.AddRange(batch);
            }

            var receivingDetailsDict = receivingDetailList.GroupBy(s => s.ReceivingId)
                                        .ToDictionary(g => g.Key, g => g.ToList());

            List<a_receiving_serial> receivingSerialList = new List<a_receiving_serial>();
            long[] receivingDetailIds = receivingDetailList.Select(s => s.ReceivingDetailId).ToArray();

            for (int i = 0; i < receivingDetailIds.Length; i += batchSize)
            {
                long[] ids = receivingDetailIds.Skip(i).Take(batchSize).ToArray();
                var batch = await connection.QueryAsync<a_receiving_serial>("SELECT * FROM a_receiving_serial WHERE ReceivingDetailId IN @ids", new { ids });
                receivingSerialList.AddRange(batch);
            }

            var receivingSerialDictionary = receivingSerialList.GroupBy(s => s.ReceivingDetailId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Same linking as for pickings: serials go onto details, then details onto receivings,
            // each only where rows exist.
            foreach (var detail in receivingDetailList)
            {
                if (receivingSerialDictionary.TryGetValue(detail.ReceivingDetailId, out var receivingSerials))
                {
                    detail.a_receiving_serial = receivingSerials;
                }
            }

            foreach (var receiving in warehouseReceivings)
            {
                if (receivingDetailsDict.TryGetValue(receiving.ReceivingId, out var receivingDetails))
                {
                    receiving.a_receiving_detail = receivingDetails;
                }
            }

            return warehouseReceivings;
        }

        /// <summary>
        /// DATE() cuts TransactionDate to its day before comparing, so an end value at midnight
        /// still includes transactions from anywhere on that day, unlike the CreatedDate filters
        /// above.
        /// </summary>
        static async Task<IEnumerable<a_item_tran>> GetWarehouseMarkSoldTransactions(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {
            return await connection.QueryAsync<a_item_tran>(@"
                    SELECT * FROM a_item_tran
                    WHERE TranType = 'mark sold' AND TransactionWarehouseId = @warehouseId AND DATE(TransactionDate) >= @start AND DATE(TransactionDate) <= @end", new { warehouseId, start, end });

        }

        /// <summary>
        /// Matches the mark-sold query except for the transaction type; both return flat rows with
        /// no child collections.
        /// </summary>
        static async Task<IEnumerable<a_item_tran>> GetWarehouseSalesReturnTransactions(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {
            return await connection.QueryAsync<a_item_tran>(@"
                    SELECT * FROM a_item_tran
                    WHERE TranType = 'sales return' AND TransactionWarehouseId = @warehouseId AND DATE(TransactionDate) >= @start AND DATE(TransactionDate) <= @end", new { warehouseId, start, end });

        }

        /// <summary>
        /// Only approved disposals count, and the range applies to ApprovedDate, so a disposal
        /// created in the range but approved after it is left out.
        /// </summary>
        static async Task<IEnumerable<a_disposal>> GetWarehouseDisposals(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {
            IEnumerable<a_disposal> warehouseDisposals = await connection.QueryAsync<a_disposal>(@"
                    SELECT * FROM a_disposal
                    WHERE IsActive AND IsApproved AND !IsCancelled AND WarehouseId = @warehouseId AND ApprovedDate >= @start AND ApprovedDate <= @end", 
                    
                    new { warehouseId, start, end });

            int batchSize = 1000;

            List<a_disposal_serial> disposalSerialList = new List<a_disposal_serial>();

            // Disposal ids are int here, unlike the long ids used for pickings and receivings.
            int[] disposalIds = warehouseDisposals.Select(s => s.DisposalId).ToArray();

            for (int i = 0; i < disposalIds.Length; i += batchSize)
            {
                int[] ids = disposalIds.Skip(i).Take(batchSize).ToArray();
                // Because the joins are inner, a disposal serial whose item serial or item master
                // row is missing is dropped from the result; splitOn names the columns where the
                // item serial and item master parts of each row begin.
                var batch = await connection.QueryAsync<a_disposal_serial, a_item_serial, a_item_master, a_disposal_serial>(@"
                        SELECT * FROM a_disposal_serial ds
                        INNER JOIN a_item_serial s ON s.ItemSerialId = ds.ItemSerialId
                        INNER JOIN a_item_master im ON im.ItemMasterId = s.ItemMasterId
                        WHERE ds.DisposalId IN @ids",
                        (ds, s, im) => {
                            // The callback links the item master into its serial and the serial
                            // into the disposal serial, then returns the disposal serial so each
                            // row yields one object.
                            s.a_item_master = im;
                            ds.a_item_serial = s;
                            return ds;
                        }, new { ids }, splitOn: "ItemSerialId,ItemMasterId");

                disposalSerialList.AddRange(batch);

            }

            // Serials are grouped by DisposalId, so disposals with no surviving joined serials
            // stay unassigned in the loop below.
            var disposalSerialsDict = disposalSerialList.GroupBy(s => s.DisposalId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var detail in warehouseDisposals)
            {
                if (disposalSerialsDict.TryGetValue(detail.DisposalId, out var disposalSerials))
                {
                    detail.a_disposal_serial = disposalSerials;
                }
            }

            return warehouseDisposals;
        }

        /// <summary>
        /// Follows the disposal method step for step: approved, uncancelled write-offs in the
        /// ApprovedDate range, with their serials joined to item serial and item master.
        /// </summary>
        static async Task<IEnumerable<a_write_off>> GetWarehouseWriteOffs(System.Data.Common.DbConnection connection, int warehouseId, DateTime start, DateTime end)
        {

            IEnumerable<a_write_off> warehouseWriteOffs = await connection.QueryAsync<a_write_off>(@"
                    SELECT * FROM a_write_off
                    WHERE IsActive AND IsApproved AND !IsCancelled AND WarehouseId = @warehouseId AND ApprovedDate >= @start AND ApprovedDate <= @end",

                    new { warehouseId, start, end });

            int batchSize = 1000;

            List<a_write_off_serial> writeOffSerialList = new List<a_write_off_serial>();

            int[] writeOffIds = warehouseWriteOffs.Select(s => s.WriteOffId).ToArray();

            for (int i = 0; i < writeOffIds.Length; i += batchSize)
            {
                int[] ids = writeOffIds.Skip(i).Take(batchSize).ToArray();
                // The inner joins drop write-off serials whose item serial or item master row is
                // missing, and splitOn marks where each entity's columns start.
                var batch = await connection.QueryAsync<a_write_off_serial, a_item_serial, a_item_master, a_write_off_serial>(@"
                        SELECT * FROM a_write_off_serial ws
                        INNER JOIN a_item_serial s ON s.ItemSerialId = ws.ItemSerialId
                        INNER JOIN a_item_master im ON im.ItemMasterId = s.ItemMasterId
                        WHERE ws.WriteOffId IN @ids",
                        (ws, s, im) => {
                            // The item master goes onto the serial and the serial onto the
                            // write-off serial, which is returned as the row's result.
                            s.a_item_master = im;
                            ws.a_item_serial = s;
                            return ws;
                        }, new { ids }, splitOn: "ItemSerialId,ItemMasterId");

                writeOffSerialList.AddRange(batch);

            }

            // Grouping by WriteOffId gives one lookup per write-off when the serial lists are
            // attached.
            var writeOffSerialsDict = writeOffSerialList.GroupBy(s => s.WriteOffId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var detail in warehouseWriteOffs)
            {
                // Write-offs with no matching serials keep their property untouched.
                if (writeOffSerialsDict.TryGetValue(detail.WriteOffId, out var writeOffSerials))
                {
                    detail.a_write_off_serial = writeOffSerials;
                }
            }

            return warehouseWriteOffs;
        }
    }
}
