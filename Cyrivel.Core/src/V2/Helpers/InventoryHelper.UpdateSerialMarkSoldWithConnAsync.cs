/*
 * Marks serialized and non-serialized stock as sold for one warehouse by building transaction rows
 * and applying them through the caller's connection. Inputs with an EPC are grouped by quantity,
 * created date and remark, and each group's active serials are loaded with their bin, zone,
 * warehouse and item master. Serials whose status flags qualify become SD rows, preceded by an IS
 * move to the issuance staging bin when the quantity is 1, and the others get MARP and/or WO rows.
 * After each serial group the a_item_serial flags and bins are updated from the collected rows.
 * Inputs without an EPC become SD rows per matching item master code, then all rows go to
 * UpdateMarkSoldSerialTransactionWithConnAsync and serial rows feed UpdateSummary2.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Sync;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Update Serial Mark Sold
        /// </summary>
        /// <param name="transactions"></param>
        /// <param name="userId"></param>
        /// <param name="warehouse"></param>
        /// <param name="ipAddress"></param>
        /// <param name="compId"></param>
        /// <param name="remark"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async static Task UpdateSerialMarkSoldWithConnAsync(IEnumerable<JsonSerialInfo> transactions, int userId, a_warehouse warehouse, string ipAddress, int compId, string remark, DbConnection connection)
        {
            // The Dapper Plus context wraps the caller's connection and is disposed in the finally
            // block; the connection itself is never opened or closed in this method.
            var context = new DapperPlusContext(connection);

            try
            {
                // Maps a_item_tran on this context with ItemTranId as the identity column; the
                // after-action body is empty, so it adds no behaviour.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).AfterAction((action, entity) =>
                {
                });

                // The two staging bins of this warehouse are fetched once, differing only in which
                // flag is set, and the quantity-1 path sorts loaded serials by whether they sit in
                // one of them.
                a_bin locationReceivingBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, true, false, false);
                a_bin locationIssuanceBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, false, false, true);

                // Collects every transaction row built below. It is never cleared between groups,
                // so it grows across all serial groups and then the non-serial groups, and the
                // final hand-off receives all of them.
                List<TransactionModel> dapper_item_tran = new List<TransactionModel>();
                // A null or empty Epc decides the path: with one, the serial is looked up by
                // EncodedEPC; without one, the item is looked up by ItemMasterCode. Both are lazy
                // filters over transactions, so the input is enumerated again at each use.
                var transactionsWithSerials = transactions.Where(x => !string.IsNullOrEmpty(x.Epc));
                var transactionsWithNoSerials = transactions.Where(x => string.IsNullOrEmpty(x.Epc));

                var isNormal = false;

                // For these four location type codes the receiving staging bin holds the sale
                // candidates; for any other type the two bins swap roles in the quantity-1 branch.
                if (warehouse.LocationTypeId == "04" || warehouse.LocationTypeId == "14" || warehouse.LocationTypeId == "03" || warehouse.LocationTypeId == "13")
                {
                    isNormal = true;
                }

                // Where never returns null, so this block always runs; an input with no EPC values
                // simply yields no groups and no queries.
                if (transactionsWithSerials != null)
                {
                    // Inputs sharing Qty, CreatedDate and Remark form one group, and every row
                    // built for it takes ReceivedQty, Remark and TimeStampDate from that key. For
                    // example, three EPCs scanned together with Qty 1 and the same remark make one
                    // group and one query.
                    foreach (var groupedTransaction in transactionsWithSerials.GroupBy(x => new { x.Qty, x.CreatedDate, x.Remark }))
                    {
                        // Loads only active serials whose EncodedEPC is in the group. Each group
                        // has at least one EPC, so the IN list is never empty; listing an EPC
                        // twice does not duplicate its rows, and an unknown or inactive EPC
                        // returns nothing and gets no transaction row.
                        var serialData = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_master, a_item_serial>(
                                                                @"
                                                                        SELECT * 
                                                                        FROM a_item_serial a 
                                                                        INNER JOIN a_bin b 
                                                                            ON a.BinId = b.BinId 
                                                                        INNER JOIN a_zone c 
                                                                            ON b.ZoneId = c.ZoneId
                                                                        INNER JOIN a_warehouse d 
                                                                            ON c.warehouseid = d.warehouseid
                                                                        INNER JOIN a_item_master e
                                                                            ON e.ItemMasterId = a.ItemMasterId
                                                                        WHERE EncodedEPC in @Serials AND a.IsActive"
                                                                , (header, bin, zone, v, itemmaster) =>
                                                                {
                                                                    // splitOn names the first column of each joined
                                                                    // table in type-argument order; the lambda links the
                                                                    // parts onto the serial so each result carries its
                                                                    // bin, zone, warehouse and item master.
                                                                    header.a_bin = bin;
                                                                    header.a_item_master = itemmaster;
                                                                    bin.a_zone = zone;
                                                                    zone.a_warehouse = v;

                                                                    return header;
                                                                }, new { Serials = groupedTransaction.Select(x => x.Epc) }, splitOn: "BinId, ZoneId, WarehouseId, ItemMasterId").ToList();


                        // ToList never yields null, so this branch always runs and a group that
                        // matched no serial simply adds no rows.
                        if (serialData != null)
                        {
                            // Quantity 1 sorts serials by staging bin and adds an IS move before
                            // each SD; any other quantity skips the bin check and builds only SD
                            // and WO rows.
                            if (groupedTransaction.Key.Qty == 1)
                            {
                                // sold starts empty so the WO step below still has a set to
                                // exclude when no serial sits in the candidate bin.
                                List<a_item_serial> receivingSerialRecords = null;
                                List<a_item_serial> issuanceSerialRecords = null;
                                IEnumerable<a_item_serial> sold = Enumerable.Empty<a_item_serial>();
                                // With isNormal, serials in the receiving staging bin are sale
                                // candidates and those in the issuance bin only get MARP rows;
                                // otherwise the roles are swapped. Serials in any other bin match
                                // neither list and end up with a WO row only.
                                if (isNormal)
                                {
                                    receivingSerialRecords = serialData.Where(x => x.BinId == locationReceivingBin.BinId).ToList();
                                    issuanceSerialRecords = serialData.Where(x => x.BinId == locationIssuanceBin.BinId).ToList();
                                }
                                else
                                {
                                    receivingSerialRecords = serialData.Where(x => x.BinId == locationIssuanceBin.BinId).ToList();
                                    issuanceSerialRecords = serialData.Where(x => x.BinId == locationReceivingBin.BinId).ToList();
                                }


                                if (receivingSerialRecords.Count > 0)
                                {
                                    // A serial qualifies when it is received with no other flag
                                    // set, or missing but not in transit, or picked but neither in
                                    // transit nor issued. For example, received true with every
                                    // other flag false passes the first test; missing true with
                                    // in-transit true passes none.
                                    sold = receivingSerialRecords.Where(x => (x.IsReceived && !x.IsPicked && !x.IsSold && !x.IsIssued && !x.IsMissing && !x.IsTransferTransit) || (x.IsMissing && !x.IsTransferTransit) || (x.IsPicked && (!x.IsTransferTransit && !x.IsIssued)));
                                    // The two filters are not exclusive: a serial that is missing
                                    // and not received passes both, so it gets IS, SD and MARP
                                    // rows. A serial received with no other flag set fails all
                                    // three tests here, since the negated test is false for it.
                                    var unsold = receivingSerialRecords.Where(x => (x.IsMissing && x.IsTransferTransit) || !(!x.IsTransferTransit && !x.IsIssued && x.IsReceived && !x.IsSold) || (x.IsActive && !x.IsReceived && !x.IsTransferTransit));



                                    // Each sold serial gets two rows: IS moves it from its current
                                    // bin to the issuance staging bin, then SD records the sale
                                    // out of that bin with no destination.
                                    if (sold.Count() > 0)
                                    {
                                        //move to selling floor and mark as sold
                                        dapper_item_tran.AddRange(sold.Select(x => new TransactionModel()
                                        {
                                            ItemSerialId = x.ItemSerialId,
                                            InsertedBy = userId,
                                            InsertedDate = DateTime.Now,
                                            TransactionType = TransactionType.IS,
                                            IpAddress = ipAddress,
                                            ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                            OrderQty = 0,
                                            IsLoaded = false,
                                            OriginBin = x.BinId,
                                            DestinationBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, false, false, true).BinId,
                                            ItemMasterId = x.ItemMasterId,
                                            Remark = groupedTransaction.Key.Remark,
                                            TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                            WarehouseId = warehouse.WarehouseId
                                        }).ToList());

                                        // The SD origin is the staging bin rather than the
                                        // serial's own bin, so the summary step later counts the
                                        // staging bin as an origin for it.
                                        dapper_item_tran.AddRange(sold.Select(x => new TransactionModel()
                                        {
                                            ItemSerialId = x.ItemSerialId,
                                            InsertedBy = userId,
                                            InsertedDate = DateTime.Now,
                                            TransactionType = TransactionType.SD,
                                            IpAddress = ipAddress,
                                            ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                            OrderQty = 0,
                                            IsLoaded = false,
                                            OriginBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, false, false, true).BinId,
                                            DestinationBin = null,
                                            ItemMasterId = x.ItemMasterId,
                                            Remark = groupedTransaction.Key.Remark,
                                            TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                            WarehouseId = warehouse.WarehouseId
                                        }).ToList());
                                    }

                                    // In the update below a MARP group sets IsSold true like any
                                    // non-WO type, while the same serial's WO row sets it false;
                                    // which one lands last depends on group order.
                                    if (unsold.Count() > 0)
                                    {
                                        // MARP rows keep the serial where it is, with origin and
                                        // destination both equal to its current bin.
                                        dapper_item_tran.AddRange(unsold.Select(x => new TransactionModel()
                                        {
                                            ItemSerialId = x.ItemSerialId,
                                            InsertedBy = userId,
                                            InsertedDate = DateTime.Now,
                                            TransactionType = TransactionType.MARP,
                                            IpAddress = ipAddress,
                                            ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                            OrderQty = 0,
                                            IsLoaded = false,
                                            OriginBin = x.BinId,
                                            DestinationBin = x.BinId,
                                            ItemMasterId = x.ItemMasterId,
                                            Remark = groupedTransaction.Key.Remark,
                                            TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                            WarehouseId = warehouse.WarehouseId
                                        }).ToList());
                                    }
                                }

                                // Serials in the other staging bin are never sold on this path;
                                // they get only a MARP row in place, plus the WO row below.
                                if (issuanceSerialRecords.Count() > 0)
                                {
                                    dapper_item_tran.AddRange(issuanceSerialRecords.Select(x => new TransactionModel()
                                    {
                                        ItemSerialId = x.ItemSerialId,
                                        InsertedBy = userId,
                                        InsertedDate = DateTime.Now,
                                        TransactionType = TransactionType.MARP,
                                        IpAddress = ipAddress,
                                        ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                        OrderQty = 0,
                                        IsLoaded = false,
                                        OriginBin = x.BinId,
                                        DestinationBin = x.BinId,
                                        ItemMasterId = x.ItemMasterId,
                                        Remark = groupedTransaction.Key.Remark,
                                        TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                        WarehouseId = warehouse.WarehouseId
                                    }).ToList());
                                }

                                // Every serial found that was not sold above (no IS and SD rows)
                                // gets a WO row, which keeps it unsold in its bin. This runs on the
                                // quantity-1 path and also on the other path below.
                                dapper_item_tran.AddRange(serialData.Except(sold).Select(x => new TransactionModel()
                                {
                                    ItemSerialId = x.ItemSerialId,
                                    InsertedBy = userId,
                                    InsertedDate = DateTime.Now,
                                    TransactionType = TransactionType.WO,
                                    IpAddress = ipAddress,
                                    ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                    OrderQty = 0,
                                    IsLoaded = false,
                                    OriginBin = x.BinId,
                                    DestinationBin = x.BinId,
                                    ItemMasterId = x.ItemMasterId,
                                    Remark = groupedTransaction.Key.Remark,
                                    TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                    WarehouseId = warehouse.WarehouseId
                                }).ToList());

                            }
                            else
                            {
                                // Without the bin split, every loaded serial is tested with the
                                // same status filter as the quantity-1 path, whatever bin it sits
                                // in.
                                var sold = serialData.Where(x => (x.IsReceived && !x.IsPicked && !x.IsSold && !x.IsIssued && !x.IsMissing && !x.IsTransferTransit) || (x.IsMissing && !x.IsTransferTransit) || (x.IsPicked && (!x.IsTransferTransit && !x.IsIssued)));

                                //move to selling floor and mark as sold

                                if (sold.Count() > 0)
                                {
                                    // Only an SD row is added here, out of the issuance staging
                                    // bin with no destination; with no IS move, the serial's own
                                    // bin is never recorded as an origin.
                                    dapper_item_tran.AddRange(sold.Select(x => new TransactionModel()
                                    {
                                        ItemSerialId = x.ItemSerialId,
                                        InsertedBy = userId,
                                        InsertedDate = DateTime.Now,
                                        TransactionType = TransactionType.SD,
                                        IpAddress = ipAddress,
                                        ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                        OrderQty = 0,
                                        IsLoaded = false,
                                        OriginBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, false, false, true).BinId,
                                        DestinationBin = null,
                                        ItemMasterId = x.ItemMasterId,
                                        Remark = groupedTransaction.Key.Remark,
                                        TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                        WarehouseId = warehouse.WarehouseId
                                    }).ToList());
                                }

                                // Except removes the sold items taken from this same serialData
                                // list, so each serial failing the filter gets one WO row in its
                                // own bin.
                                dapper_item_tran.AddRange(serialData.Except(sold).Select(x => new TransactionModel()
                                {
                                    ItemSerialId = x.ItemSerialId,
                                    InsertedBy = userId,
                                    InsertedDate = DateTime.Now,
                                    TransactionType = TransactionType.WO,
                                    IpAddress = ipAddress,
                                    ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                    OrderQty = 0,
                                    IsLoaded = false,
                                    OriginBin = x.BinId,
                                    DestinationBin = x.BinId,
                                    ItemMasterId = x.ItemMasterId,
                                    Remark = groupedTransaction.Key.Remark,
                                    TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                    WarehouseId = warehouse.WarehouseId
                                }).ToList());
                            }

                        }

                        // Because dapper_item_tran still holds rows from earlier groups, the
                        // update after each group applies those earlier rows again. Groups run in
                        // order of each key's first appearance in the list, so where a serial has
                        // both MARP and WO rows the group run later sets its final IsSold.
                        if (dapper_item_tran.Count > 0)
                        {
                            // Rows are grouped by type and destination bin so each group can be
                            // updated in one statement. WO rows set IsSold false and everything
                            // else sets it true. The other status flags are always reset, so a
                            // serial ends received and not picked, missing, in transit or issued.
                            // A null destination, as on SD rows, leaves BinId as it was (the schema's
                            // BEFORE UPDATE trigger on a_item_serial keeps the old bin).
                            foreach (var groupedTranType in dapper_item_tran.GroupBy(x => new { x.TransactionType, x.DestinationBin }))
                            {
                                // update each serialItem data for serial item
                                connection.Execute(@"
                                            UPDATE a_item_serial
                                                    SET
                                                    IsSold = @IsSold,
                                                    BinId = @Bin,
                                                    IsPicked = false,
                                                    IsReceived = true,
                                                    IsMissing = false,
                                                    IsTransferTransit = false,
                                                    IsIssued = false,
                                                    UpdatedDate = @Date
                                                WHERE
                                                    ItemSerialId IN @Serials
                                        ",
                                new
                                {
                                    Serials = groupedTranType.Select(x => x.ItemSerialId),
                                    Bin = groupedTranType.Key.DestinationBin,
                                    IsSold = groupedTranType.Key.TransactionType == TransactionType.WO ? false : true,
                                    Date = DateTime.Now
                                });

                            }
                        }
                    }
                }

                // Like the serial branch, this block always runs; it also holds the final hand-off
                // and summary, so those run even when every input had an EPC.
                if (transactionsWithNoSerials != null)
                {
                    // Non-serial inputs are grouped by the same key, and each row again takes its
                    // quantity, remark and timestamp from it.
                    foreach (var groupedTransaction in transactionsWithNoSerials.GroupBy(x => new { x.Qty, x.CreatedDate, x.Remark }))
                    {
                        // Codes are matched with IN, so inputs repeating a code within one group
                        // collapse into one row per matching item master.
                        var rawitemmasters = connection.Query<a_item_master>(@"
                                                                                    SELECT *
                                                                                    FROM   
                                                                                        a_item_master
                                                                                    WHERE
                                                                                        Code IN @ItemMaster
                                                                               ", new { ItemMaster = groupedTransaction.Select(x => x.ItemMasterCode) });


                        // Dapper returns an empty sequence rather than null when no code matches,
                        // so such a group adds nothing.
                        if (rawitemmasters != null)
                        {
                            // Both branches build the same SD row out of the issuance staging bin
                            // with no destination, whatever the quantity.
                            if (groupedTransaction.Key.Qty == 1)
                            {
                                // These rows leave ItemSerialId unset, so the serial update above
                                // never touched them and the summary filter on ItemSerialId > 0
                                // skips them.
                                dapper_item_tran.AddRange(rawitemmasters.Select(x => new TransactionModel()
                                {
                                    InsertedBy = userId,
                                    InsertedDate = DateTime.Now,
                                    TransactionType = TransactionType.SD,
                                    IpAddress = ipAddress,
                                    ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                    OrderQty = 0,
                                    IsLoaded = false,
                                    OriginBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, false, false, true).BinId,
                                    DestinationBin = null,
                                    ItemMasterId = x.ItemMasterId,
                                    Remark = groupedTransaction.Key.Remark,
                                    TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                    WarehouseId = warehouse.WarehouseId
                                }));
                            }
                            else
                            {
                                dapper_item_tran.AddRange(rawitemmasters.Select(x => new TransactionModel()
                                {
                                    InsertedBy = userId,
                                    InsertedDate = DateTime.Now,
                                    TransactionType = TransactionType.SD,
                                    IpAddress = ipAddress,
                                    ReceivedQty = Convert.ToDecimal(groupedTransaction.Key.Qty),
                                    OrderQty = 0,
                                    IsLoaded = false,
                                    OriginBin = StandardHelper.GetStagingBinLocation(warehouse.WarehouseId, false, false, true).BinId,
                                    DestinationBin = null,
                                    ItemMasterId = x.ItemMasterId,
                                    Remark = groupedTransaction.Key.Remark,
                                    TimeStampDate = Convert.ToDateTime(groupedTransaction.Key.CreatedDate),
                                    WarehouseId = warehouse.WarehouseId
                                }));
                            }

                        }
                    }

                    // Runs once, after both loops, with every collected row; when no input
                    // produced a row nothing is handed on or summarised.
                    if (dapper_item_tran.Count > 0)
                    {
                        // Hands the whole list, serial rows included, to
                        // UpdateMarkSoldSerialTransactionWithConnAsync on the same connection with
                        // SD as the transaction type argument. The summary list then takes serial
                        // rows only: one entry per item master and origin bin, plus one per item
                        // master and destination bin where a destination is set.
                        await InventoryHelper.UpdateMarkSoldSerialTransactionWithConnAsync(dapper_item_tran, userId, string.Empty, ipAddress, compId, TransactionType.SD, connection);


                        //update inventory summary of items
                        List<SummaryModel> item_summary = dapper_item_tran.Where(x => x.ItemSerialId > 0).GroupBy(u => new { u.ItemMasterId, u.OriginBin }).Select(x => new SummaryModel()
                        {
                            Bin = StandardHelper.GetBinLocationById((int)x.Key.OriginBin),
                            ItemMasterId = x.Key.ItemMasterId
                        }).ToList();

                        // The destination bin is cast to int, so only serial rows that carry a
                        // destination add one (SD rows have none).
                        item_summary.AddRange(dapper_item_tran.Where(x => x.ItemSerialId > 0 && x.DestinationBin != null).GroupBy(u => new { u.ItemMasterId, u.DestinationBin }).Select(x => new SummaryModel()
                        {
                            Bin = StandardHelper.GetBinLocationById((int)x.Key.DestinationBin),
                            ItemMasterId = x.Key.ItemMasterId
                        }).ToList());


                        // Origin and destination entries are appended without merging. For
                        // example, one sold serial in bin 7 on the quantity-1 path yields IS (7 to
                        // staging) and SD (staging, none), giving origin entries for 7 and the
                        // staging bin and a destination entry for the staging bin again.
                        if (item_summary.Count > 0)
                        {
                            // The summary update uses the company id and the same connection as
                            // every other statement here.
                            UpdateSummary2(item_summary, compId, connection);
                        }
                    }
                }




            }
            finally
            {
                // Disposes the context even when a query or update throws; this block does not
                // undo statements that already ran.
                if (context != null)
                    context.Dispose();
            }
        }

    }
}
