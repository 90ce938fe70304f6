/*
 * Moves a set of item serials into a target bin during putaway, skipping serials that already sit
 * there and were put away recently. The method loads the target bin and the requested serials with
 * their zone, warehouse, entity and entity-group chain. It then finds each serial's latest putaway
 * detail and filters out serials already at the target bin. The remaining serials get their BinId
 * changed. Quantity changes for the old and new bins and one transaction per serial go to
 * InventoryHelper, and the outcome is written through LogHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonDataClass;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using Dapper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving{

            /// <summary>
            /// Failures are not rethrown. Any exception in the body is caught and logged, so
            /// callers get no error signal.
            /// </summary>
            public static async void UpdateSerialBinWithFiltering(int compId, int userId, string userName, string ipAddress, int binId, JsonItemSerialList putawaySerials)
            {
                // Every log entry from this call, success or failure, carries the same controller,
                // action, client IP, user and company values.
                var logHelper = new LogHelper()
                {
                    Controller = "Receiving",
                    ClientIP = ipAddress,
                    Username = userName,
                    Action = "UpdateSerialBin",
                    CompId = compId
                };
                // The connection comes from a new data context and is disposed when the using
                // block ends, after the helper calls and logging have run.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    try
                    {
                        // This is a millisecond-resolution text timestamp taken once and passed
                        // with every transaction of this call, so they share one stamp.
                        var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        var logDescription = new List<string>();
                        var trans = new List<TransactionModel>();
                        var summaries = new List<SummaryModel>();

                        // Dapper splits each joined row at the splitOn columns into five objects.
                        // The lambda links them so bin.a_zone.a_warehouse.a_entity.a_entity_group
                        // can be navigated later. Only the first matching row is kept.
                        var bin = connection.Query<a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_bin>("select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid inner join a_warehouse c on b.warehouseid = c.warehouseid inner join a_entity d on c.entityid = d.entityid inner join a_entity_group e on d.entitygroupid = e.entitygroupid where BinId = @BinId",
                        (header, zone, warehouse, entity, entitygroup) =>
                        {
                            header.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            warehouse.a_entity = entity;
                            entity.a_entity_group = entitygroup;
                            return header;
                        },
                        new
                        {
                            binId
                        }, splitOn: "ZoneId, WarehouseId, EntityId, EntityGroupId").FirstOrDefault();

                        // Filter out those putaway transactions where the same serials are still at the same bin
                        var serials = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid where a.ItemSerialId in @Serial and a.IsActive and a.IsReceived",
                        (header, serialBin, zone, warehouse, entity, entitygroup) =>
                        {
                            // Each serial is linked to its current bin and that bin's zone chain.
                            // This is why y.a_bin.a_zone is available later as the origin of the
                            // move. Requested serials that are inactive or not received are not
                            // returned, so they are never moved.
                            header.a_bin = serialBin;
                            serialBin.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            warehouse.a_entity = entity;
                            entity.a_entity_group = entitygroup;
                            return header;
                        },
                        new
                        {
                            Serial = putawaySerials.ItemSerialList.Select(x => x.ItemSerialId)
                        }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();

                        // Query a list of last item trans detail with matched serial id
                        var detail_listing = connection.Query<a_item_tran_detail, a_item_tran, a_item_serial, a_item_tran_detail>("select * from a_item_tran_detail detail inner join a_item_tran header on header.ItemTranId = detail.ItemTranId inner join a_item_serial serial on serial.ItemSerialId = detail.ItemSerialId where detail.itemtrandetailid in ( SELECT max(detail.ItemTranDetailId) FROM a_item_tran_detail detail inner join a_item_tran header on header.ItemTranId = detail.ItemTranId where detail.ItemSerialId in @serial_listing and header.trantype = @TranType group by detail.ItemSerialId )",
                        (detail, header, serial) =>
                        {
                            // Each result pairs a serial's highest ItemTranDetailId among Putaway
                            // transactions with its transaction header and the serial's current
                            // record. That gives one latest putaway per serial, and none for
                            // serials never put away.
                            detail.a_item_tran = new a_item_tran();
                            detail.a_item_tran = header;
                            detail.a_item_serial = new a_item_serial();
                            detail.a_item_serial = serial;
                            return detail;
                        },
                        new
                        {
                            serial_listing = serials.Select(x => x.ItemSerialId),
                            TranType = "Putaway"
                        }, splitOn: "ItemTranId, ItemSerialId").ToList();

                        // Serials whose last putaway is at the same bin
                        var serial_with_same_bin = detail_listing.Where(s => s.a_item_serial.BinId == bin.BinId).Select(s => s.ItemSerialId).ToList();
                        // The check uses the serial's current BinId from the joined serial row,
                        // not the bin recorded on the transaction. A serial already at the target
                        // bin with no putaway history is not in detail_listing, so it stays in
                        // serials.
                        if (bin.IsRack)
                        {
                            // For racks, MaxQty is used as the period in minutes
                            var ignore_within_timestamp = DateTime.Now.AddMinutes(-(double)(bin.MaxQty ?? 0));

                            // Last transactions at this bin older than that period are not filtered out
                            List<a_item_tran_detail> ent_last_tran = detail_listing.Where(s => s.a_item_serial.BinId == bin.BinId && s.a_item_tran.TransactionDate <= ignore_within_timestamp).ToList();

                            // Example: MaxQty 30 gives a cutoff of 30 minutes ago. A serial whose
                            // last putaway was 40 minutes ago is taken out of the skip list and
                            // put away again. One from 10 minutes ago stays skipped. A null MaxQty
                            // gives a cutoff of now, so every earlier putaway counts as old.
                            if (ent_last_tran.Count > 0)
                            {
                                // Only rack bins reach this removal, so non-rack bins skip every
                                // serial already there regardless of age.
                                serial_with_same_bin.RemoveAll(s => ent_last_tran.Select(a => a.ItemSerialId).AsList().Contains(s));
                            }
                        }

                        // Filter out putaway serials with last transaction exist on that same bin.
                        serials = serials.Where(s => !serial_with_same_bin.Contains(s.ItemSerialId)).ToList();


                        // Linq then cast to string for a better log message - Start
                        detail_listing.Where(s => s.a_item_serial.BinId == bin.BinId).Select(s => s.a_item_serial).ForEach(s => logDescription.Add("Serial [" + s.Serial + "] detected at location " + bin.Code + " by " + userName));

                        // A "detected" line is added for every serial found at the target bin,
                        // including rack serials that are moved again. Each serial still in the
                        // list then also gets a "putaway from" line naming its previous bin.
                        serials.ForEach(y => logDescription.Add("Serial [" + y.Serial + "] putaway from location " + y.a_bin.Code + " to location " + bin.Code + " by " + userName));
                        // Linq then cast to string for a better log message - End


                        connection.Execute("update a_item_serial set BinId = @BinId where ItemSerialId in @Serial",
                            new
                            {
                                BinId = bin.BinId,
                                Serial = serials.Select(x => x.ItemSerialId)
                            }, null, null, null);

                        // Add into inventory summary list waiting for update
                        // Old bin, QTY minus
                        summaries.AddRange(serials.GroupBy(x => new
                        {
                            x.BinId,
                            x.ItemMasterId
                        }).Select(s => new SummaryModel
                        {
                            Bin = s.FirstOrDefault().a_bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = -s.Sum(a => a.Qty)
                        }).ToList());

                        // New bin, QTY plus
                        summaries.AddRange(serials.GroupBy(x => new
                        {
                            bin.BinId,
                            x.ItemMasterId
                        }).Select(s => new SummaryModel
                        {
                            Bin = bin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = s.Sum(a => a.Qty)
                        }).ToList());

                        // Add into inventory trans list waiting for insert
                        trans.AddRange(serials.Select(y => new TransactionModel
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.ItemMasterId,
                            Qty = y.Qty,
                            WarehouseId = y.a_bin.a_zone.WarehouseId,
                            OriginBin = y.a_bin.BinId,
                            DestinationBin = bin.BinId,
                            OriginZone = y.a_bin.a_zone.ZoneId,
                            DestinationZone = bin.a_zone.ZoneId,
                            OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = bin.a_zone.WarehouseId,
                            TransactionType = JsonDataClass.TransactionType.Putaway,
                        }).ToList());

                        // Post insert events
                        InventoryHelper.UpdateSerialTransaction(stamp, trans, userId);
                        // The summary list holds a negative entry per (old bin, item) and a
                        // positive entry per item for the target bin. Example: two serials of item
                        // 7 from bin 3 with Qty 1 each, plus one from bin 4, give (3,7,-2),
                        // (4,7,-1) and (target,7,+3).
                        InventoryHelper.UpdateSummary2(summaries, compId);

                        // This runs only after the update and both helper calls return without
                        // throwing, so a success log implies all of them completed.
                        logHelper.Log(JsonDataClass.TransactionType.Putaway.ToString(), logDescription);
                    }
                    catch (Exception e)
                    {
                        // Only the exception message from LogHelper.GetExceptionMessage is logged
                        // here. The description lines gathered before the failure are dropped.
                        logHelper.Log(JsonDataClass.TransactionType.Putaway.ToString(), new List<string> { LogHelper.GetExceptionMessage(e) });
                    }
                }
            }
    	} 
}
