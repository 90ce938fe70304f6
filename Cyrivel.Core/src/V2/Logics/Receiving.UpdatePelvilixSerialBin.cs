/*
 * Moves a batch of scanned tag serials into the warehouse's staging bin and records the resulting
 * stock movements inside one transaction scope. It loads the active, received, unpicked serial
 * rows whose Serial matches either a scanned serial number or an item master code, along with the
 * item masters and their base units of measure. Each input line either moves its existing row or
 * creates a new one, and also adds its quantity to a row in this warehouse whose Serial is the
 * item master code. The rows are then bulk-merged. Only rows with a Serial of at least 24
 * characters feed the bin summaries and the ADJUSTMENT_IN transactions passed to InventoryHelper
 * before the scope is completed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// The putawayList must carry a Warehouse and an ItemSerialList. For any line that creates
        /// a row, its ItemMasterCode must exist in a_item_master, because ItemMasterId is read
        /// straight from the FirstOrDefault result.
        /// </summary>
        public static void UpdatePelvilixSerialBin(int compId, int userId, string userName, string ipAddress, JsonItemSerialList putawayList)
        {
            // Taken once, so every transaction written by this call gets the same
            // millisecond-precision local timestamp string.
            string timeString = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Rows to be merged. The remove-then-add steps below keep each row in this list at
            // most once.
            List<a_item_serial> putawayItems = new List<a_item_serial>();
            List<TransactionModel> serialTransactions = new List<TransactionModel>();
            List<SummaryModel> binSummaries = new List<SummaryModel>();

            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePelvilixSerialBin",
                CompId = compId
            };

            // The connection is opened inside this five-minute ambient scope, so none of its work
            // commits unless Complete is reached.
            using (var dbBatch = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) }))
            {
                using (var db = new CyrivelDataEntities().Database.Connection)
                {
                    // Marks ItemSerialId as the identity so BulkMerge writes generated keys back
                    // into newly inserted objects. The transaction records built after the merge
                    // read those keys.
                    DapperPlusManager.Entity<a_item_serial>().Identity(x => x.ItemSerialId);

                    // Every moved or created row is pointed at this bin. Its a_zone is
                    // dereferenced later for the warehouse filter and the transaction WarehouseId,
                    // so the zone must be loaded.
                    var receivingBin = StandardHelper.GetStagingBinLocation(putawayList.Warehouse.WarehouseId, true, false, false);

                    // Matches on either list. A row whose Serial equals a scanned SerialNo is a
                    // tag row, and one whose Serial equals an ItemMasterCode is the code-level
                    // row. Inactive or picked rows are excluded, so a scan of such a tag falls
                    // through to creating a new row.
                    var putawayBinItems = db.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(
                        "select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where  ( Serial in @Serials or Serial in @ItemMasterCode ) and a.IsActive and a.IsReceived and !a.IsPicked",
                        (header, bin, zone, warehouse, entity, entitygroup) =>
                        {
                            // Multi-mapping links each joined result from serial up to entity
                            // group, so later code can reach a_bin.a_zone.WarehouseId without
                            // another query. splitOn names the first column of each following
                            // table.
                            header.a_bin = bin;
                            bin.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            warehouse.a_entity = entity;
                            entity.a_entity_group = entitygroup;
                            return header;
                        }, new
                        {
                            Serials = putawayList.ItemSerialList.Select(x => x.SerialNo),
                            ItemMasterCode = putawayList.ItemSerialList.Select(x => x.ItemMasterCode)
                        },

                         splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId"
                        ).ToList();

                    // Collapses joined rows that share an ItemSerialId into a single object,
                    // keeping the first one.
                    var existingSerials = putawayBinItems
                        .GroupBy(x => x.ItemSerialId)
                        .Select(g =>
                        {
                            var value = g.First();

                            // When the kept object has receiving serials, the collection is
                            // rebuilt from each duplicate's single entry and deduplicated by
                            // ReceivingSerialId. Single throws if a duplicate holds anything other
                            // than exactly one entry.
                            if (value.a_receiving_serial.Any())
                            {
                                value.a_receiving_serial = g
                                    .Select(p => p.a_receiving_serial.Single())
                                    .GroupBy(a => a.ReceivingSerialId)
                                    .Select(v => v.First()).
                                    ToList();
                            }
                            return value;
                        }).ToList();


                    // Grouping by code and taking the first entry of each group just deduplicates
                    // the codes sent to the IN list.
                    var putawayItemMasters = db.Query<a_item_master>(
                    "select * from a_item_master where Code in @Codes",
                    new
                    {
                        Codes = putawayList.ItemSerialList.GroupBy(x => x.ItemMasterCode)
                        .Select(d => d.FirstOrDefault().ItemMasterCode).ToList()
                    }).ToList();
                    // Only base UOM rows are loaded. The ?. below leaves ItemUomId null for an
                    // item master that has no base UOM.
                    var putawayItemUoms = db.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @Ids and IsBase",
                        new { Ids = putawayItemMasters.Select(x => x.ItemMasterId).ToList() }).ToList();


                    foreach (var serial in putawayList.ItemSerialList.ToList())
                    {
                        // Matches on SerialNo alone across every warehouse the query returned, so
                        // a tag found in another warehouse is still moved into this warehouse's
                        // staging bin.
                        var putawaySerial = existingSerials.FirstOrDefault(x => x.Serial == serial.SerialNo);

                        if (putawaySerial != null)
                        {
                            // Subtracts the on-hand quantity of the matched tag from its
                            // current bin, taking it only if its Serial is at least 24
                            // characters long.
                            binSummaries.AddRange(existingSerials
                            .Where(x => x == putawaySerial && x.Serial.Length >= 24)
                            .GroupBy(x => new { x.BinId, x.ItemMasterId })
                            .Select(s => new SummaryModel
                            {
                                Bin = s.FirstOrDefault().a_bin,
                                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                TotalQty = s.Sum(a => a.Qty) * -1
                            }).ToList());

                            // Reassigns the tag to the staging bin and resets its state flags. The
                            // old bin was already captured in the negative summary above.
                            putawaySerial.BinId = receivingBin.BinId;
                            putawaySerial.IsReceived = true;
                            putawaySerial.IsPicked = false;
                            putawaySerial.IsIssued = false;
                            putawayItems.Add(putawaySerial);

                            // Second step for every line: add the line's Qty to the code-level row
                            // for this item in this warehouse. A stored row from the query is used
                            // first.
                            putawaySerial = existingSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.a_bin.a_zone.WarehouseId == putawayList.Warehouse.WarehouseId);
                            if (putawaySerial != null)
                            {
                                putawaySerial.Qty += serial.Qty;
                                // Remove then Add leaves exactly one entry. The first time, Remove
                                // finds nothing and Add inserts the row. On later lines it only
                                // moves the row to the end.
                                putawayItems.Remove(putawaySerial);
                                putawayItems.Add(putawaySerial);
                            }
                            else
                            {
                                // Otherwise, reuse a code-level row created by an earlier line in
                                // this call. Example: two lines for code X with Qty 3 and 2 and no
                                // stored row. The first line creates the row with 3, and the
                                // second finds it here and raises it to 5.
                                putawaySerial = putawayItems.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.a_bin.a_zone.WarehouseId == putawayList.Warehouse.WarehouseId);
                                if (putawaySerial == null)
                                {
                                    // a_bin is set so the warehouse test in the lookups above can
                                    // read a_bin.a_zone on this unsaved object.
                                    putawaySerial = new a_item_serial
                                    {
                                        Serial = serial.ItemMasterCode,
                                        EncodedEPC = serial.ItemMasterCode,
                                        Qty = serial.Qty,
                                        IsReceived = true,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Now,
                                        BinId = receivingBin.BinId,
                                        ItemMasterId = putawayItemMasters.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                        ItemUomId = putawayItemUoms.FirstOrDefault(u => u.ItemMasterId == putawayItemMasters.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId)?.ItemUomId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        a_bin = receivingBin,
                                    };

                                    putawayItems.Add(putawaySerial);
                                }
                                else
                                {
                                    putawaySerial.Qty += serial.Qty;
                                    putawayItems.Remove(putawaySerial);
                                    putawayItems.Add(putawaySerial);
                                }
                            }
                        }
                        else
                        {
                            // No active, received, unpicked row matched SerialNo, so a new tag row
                            // is created. It is keyed by EpcNo rather than SerialNo.
                            a_item_serial serialModel = new a_item_serial
                            {
                                Serial = serial.EpcNo,
                                EncodedEPC = serial.EpcNo,
                                Qty = serial.Qty,
                                IsReceived = true,
                                ReceivedBy = userId,
                                ReceivedDate = DateTime.Now,
                                BinId = receivingBin.BinId,
                                ItemMasterId = putawayItemMasters.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                ItemUomId = putawayItemUoms.FirstOrDefault(u => u.ItemMasterId == putawayItemMasters.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId)?.ItemUomId,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrintedCount = 0,
                                IsActive = true,
                            };

                            putawayItems.Add(serialModel);
                            // Same code-level quantity handling as in the matched branch.
                            putawaySerial = existingSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.a_bin.a_zone.WarehouseId == putawayList.Warehouse.WarehouseId);
                            if (putawaySerial != null)
                            {
                                putawaySerial.Qty += serial.Qty;
                                putawayItems.Remove(putawaySerial);
                                putawayItems.Add(putawaySerial);
                            }
                            else
                            {
                                putawaySerial = putawayItems.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.a_bin.a_zone.WarehouseId == putawayList.Warehouse.WarehouseId);
                                if (putawaySerial == null)
                                {
                                    putawaySerial = new a_item_serial
                                    {
                                        Serial = serial.ItemMasterCode,
                                        EncodedEPC = serial.ItemMasterCode,
                                        Qty = serial.Qty,
                                        IsReceived = true,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Now,
                                        BinId = receivingBin.BinId,
                                        ItemMasterId = putawayItemMasters.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                        ItemUomId = putawayItemUoms.FirstOrDefault(u => u.ItemMasterId == putawayItemMasters.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId)?.ItemUomId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        a_bin = receivingBin,
                                    };

                                    putawayItems.Add(putawaySerial);
                                }
                                else
                                {
                                    putawaySerial.Qty += serial.Qty;
                                    putawayItems.Remove(putawaySerial);
                                    putawayItems.Add(putawaySerial);
                                }
                            }
                        }
                    }

                    // Rows without a key are inserted and existing rows are updated in one bulk
                    // call, inside the ambient transaction.
                    db.BulkMerge(putawayItems);

                    // The positive side of the bin movement, filtered by the same 24-character
                    // rule as the negative entries. Example: a tag with Qty 4 moved from bin 10 to
                    // staging bin 20 yields (10, −4) and (20, +4). The key's BinId is constant, so
                    // the grouping is effectively per item master.
                    binSummaries.AddRange(putawayItems
                    .Where(x => x.Serial.Length >= 24)
                    .GroupBy(x => new { receivingBin.BinId, x.ItemMasterId })
                    .Select(s => new SummaryModel
                    {
                        Bin = receivingBin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = s.Sum(a => a.Qty)
                    }).ToList());


                    // ISM Transaction
                    serialTransactions.AddRange(putawayItems
                        .Where(x => x.Serial.Length >= 24)
                        .Select(y => new
                        TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId,
                            Qty = y.Qty,
                            WarehouseId = receivingBin.a_zone.WarehouseId,
                            TransactionType = TransactionType.ADJUSTMENT_IN
                        }).ToList());

                    // Transactions carry the keys assigned by the merge. Both helper calls run
                    // before Complete, so an exception from either leaves the scope uncompleted
                    // and the merge is rolled back.
                    InventoryHelper.UpdateSerialTransaction(timeString, serialTransactions, userId);
                    InventoryHelper.UpdateBinSummary(binSummaries, compId);
                }

                // Only marks the scope for commit. The commit itself happens when the using block
                // disposes the scope.
                dbBatch.Complete();
            }
        }
    }
}
