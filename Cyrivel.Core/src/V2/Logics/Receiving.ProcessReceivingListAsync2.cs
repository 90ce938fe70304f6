/*
 * Records a batch of scanned serials as received. It loads the matching active item serials in the
 * request's warehouse, with their bin-to-entity-group chain and any receiving-serial rows, and
 * flags the item masters of RFID-tagged entries. It bulk-merges the serials and their
 * receiving-serial children, then recomputes quantities on the referenced receiving orders and
 * bulk-updates them. Receiving-serial ids captured by an AfterCRUD hook during the merge drive the
 * receive transactions, a per-item-master summary against bin 100, and the log entries. All SQL
 * runs through one connection opened at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using System.Data.Common;
using Z.Dapper.Plus;
using Cyrivel.Data.Model;
using Dapper;
using MySql.Data.MySqlClient;
using JsonDataClass.HHT;
using JsonOrderSerial = JsonDataClass.HHT.JsonOrderSerial;
using Cyrivel.Core.V2.Comparer;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        #region Method
        /// <summary>
        /// The logger is built from receivingList.CompId, while transactions and the summary use
        /// the compId parameter, so the two may differ if callers pass different values.
        /// </summary>
        public static async System.Threading.Tasks.Task ProcessReceivingListAsync2(JsonDataClass.JsonItemSerialList receivingList, string userName, int userId, string ipAddress, int compId)
        {
            LogHelper Logger = new LogHelper(receivingList.CompId, userName, ipAddress);

            using (var connection = DapperHelper.NewConnection(DapperHelper.CallerName))
            {
                // Opened up front so the queries below share one open connection; Dapper would
                // otherwise open and close a closed connection around each call.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                #region Item Serial
                // Filled only by the AfterCRUD hook registered below, and read when the receive
                // transactions are built.
                System.Collections.Generic.List<long> rcvSerialIds = new System.Collections.Generic.List<long>();

                System.Collections.Generic.List<Cyrivel.Data.Model.a_item_serial> result = new System.Collections.Generic.List<Cyrivel.Data.Model.a_item_serial>();

                // Used only to flag item masters as RFID-tracked; entries without a tag are still
                // received.
                var rfidSerials = receivingList.ItemSerialList.Where(x => x.RfidTag != null).ToList();

                System.Collections.Generic.List<string> logDescription = new System.Collections.Generic.List<string>();

                var context = new Z.Dapper.Plus.DapperPlusContext();

                context.EntityMap<Cyrivel.Data.Model.a_receiving_serial>()
                .AfterCRUD((Z.Dapper.Plus.DapperPlusActionKind ActionType, Cyrivel.Data.Model.a_receiving_serial x) =>
                {
                    // Only inserted or merged receiving serials are collected, so their ids are
                    // the ones that get a receive transaction.
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        rcvSerialIds.Add(x.ReceivingSerialId);
                    }
                });

                // Inner joins drop serials lacking a full bin, zone, warehouse, entity and
                // entity-group chain. The left join gives one row per existing receiving serial,
                // so a serial with three of them comes back three times, and one with none comes
                // back once with g null.
                string sql2 = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid left join a_receiving_serial g on g.ItemSerialId = a.ItemSerialId where d.WarehouseId = @WarehouseId and a.Serial in @Serials and a.IsActive";

                // Dapper builds new objects for each row, so duplicate rows of one serial are
                // separate a_item_serial instances, each holding at most one receiving serial.
                result = connection.Query<Cyrivel.Data.Model.a_item_serial, Cyrivel.Data.Model.a_bin, Cyrivel.Data.Model.a_zone, Cyrivel.Data.Model.a_warehouse, Cyrivel.Data.Model.a_entity, Cyrivel.Data.Model.a_entity_group, Cyrivel.Data.Model.a_receiving_serial, Cyrivel.Data.Model.a_item_serial>(sql2, (a2, b, c, d_, e, f, g) =>
                {
                    a2.a_bin = b;
                    if (g is not null)
                    {
                        // The back-reference is what later lets receiving serials be filtered by
                        // their item serial's RegradedDate and read its ItemMasterId.
                        g.a_item_serial = a2;
                        a2.a_receiving_serial = a2.a_receiving_serial ?? new List<Cyrivel.Data.Model.a_receiving_serial>();
                        a2.a_receiving_serial.Add(g);
                    }
                    b.a_zone = c;
                    c.a_warehouse = d_;
                    d_.a_entity = e;
                    e.a_entity_group = f;
                    return a2;
                }, new { WarehouseId = receivingList.Warehouse.WarehouseId, Serials = receivingList.ItemSerialList.Select(x => x.SerialNo) }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ReceivingSerialId").ToList();

                if (rfidSerials.Count > 0)
                {
                    // Masters are matched by ItemMasterCode, not by id.
                    connection.Execute("update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0", new { Masters = rfidSerials.Select(x => x.ItemMasterCode).ToList() });
                }

                foreach (var i in result)
                {
                    // One message per loaded row, so a serial repeated by the left join is logged
                    // once per repetition.
                    logDescription.Add($"Serial [{i.Serial}] received by {userName}!");
                }

                // Flat copies without bin navigation; UpdatedDate takes ReceivedDate. Each copy
                // regathers the receiving serials of every row with the same ItemSerialId. For
                // example, a serial returned in three rows gets all three receiving serials on
                // each of its three copies.
                var dapper_item_serial = result.Select(x =>
                {
                    return new Cyrivel.Data.Model.a_item_serial()
                    {
                        Serial = x.Serial,
                        ItemSerialId = x.ItemSerialId,
                        ItemMasterId = x.ItemMasterId,
                        EncodedEPC = x.EncodedEPC,
                        BinId = x.BinId,
                        RegradedDate = x.RegradedDate,
                        ReceivedDate = x.ReceivedDate,
                        UpdatedDate = x.ReceivedDate,
                        ExpireDate = x.ExpireDate,
                        ManufacturedDate = x.ManufacturedDate,
                        Weight = x.Weight,
                        Volume = x.Volume,
                        Cost = x.Cost,
                        IsActive = x.IsActive,
                        a_receiving_serial = result.Where(r => r.ItemSerialId == x.ItemSerialId && r.a_receiving_serial != null).SelectMany(r => r.a_receiving_serial).ToList()
                    };
                }).ToList();

                // Distinct with ItemSerialComparer reduces the copies before merging.
                // ThenBulkMerge then merges the kept copies' receiving serials, which fires the
                // hook that fills rcvSerialIds.
                context.BulkMerge(dapper_item_serial.Distinct(new ItemSerialComparer()).ToList())
                .ThenBulkMerge((x => x.SelectMany(a => a.a_receiving_serial).ToList()));
                #endregion

                #region Receiving
                // The left join on receiving serials gives one row per detail and serial pair;
                // orders are matched by receivingid against receivingList.OrderNos.
                string sql = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid inner join a_vendor d on d.vendorid = a.vendorid inner join a_item_master e on e.itemmasterid = b.itemmasterid where a.receivingid in @Orders";

                // As above, every row yields its own a_receiving instance holding a single detail,
                // so rcv_header has one entry per row rather than per order.
                var rcv_header = connection.Query<Cyrivel.Data.Model.a_receiving, Cyrivel.Data.Model.a_receiving_detail, Cyrivel.Data.Model.a_receiving_serial, Cyrivel.Data.Model.a_vendor, Cyrivel.Data.Model.a_item_master, Cyrivel.Data.Model.a_receiving>(sql, (a, b, c, d_, e) =>
                {
                    a.a_receiving_detail = a.a_receiving_detail ?? new List<Cyrivel.Data.Model.a_receiving_detail>();
                    a.a_receiving_detail.Add(b);
                    a.a_vendor = d_;
                    b.a_item_master = e;
                    b.a_receiving_serial = b.a_receiving_serial ?? new List<Cyrivel.Data.Model.a_receiving_serial>();
                    if (c is not null)
                    {
                        b.a_receiving_serial.Add(c);
                    }

                    return a;
                }, new { Orders = receivingList.OrderNos }, splitOn: "ReceivingDetailId, ReceivingSerialId, VendorId, ItemMasterId").ToList();

                // The timestamp string is used both to spot receiving serials stamped with it and
                // to set the order's UpdatedDate.
                var rcvDate = GlobalHelper.ToMySqlDateTimeString();

                if (rcv_header.Count > 0)
                {
                    System.Collections.Generic.List<Cyrivel.Data.Model.a_receiving> orders = rcv_header.ToList();

                    foreach (var order in orders)
                    {
                        // Each order instance here holds one detail.
                        order.a_receiving_detail.ToList().ForEach(x =>
                        {
                            // The sum runs across all header instances because one detail's
                            // serials are spread over several rows. For example, received, active
                            // serials with Qty 2 and 3 in two rows give 5.
                            decimal receivedQty = rcv_header.SelectMany(h => h.a_receiving_detail).Where(d => d.ReceivingDetailId == x.ReceivingDetailId).SelectMany(d => d.a_receiving_serial).Where(s => s.IsReceived && s.IsActive).Sum(s => s.Qty);

                            x.ReceivedQty = receivedQty;
                            x.GeneratedQty = receivedQty;

                            // The order is stamped only when a receiving serial's ReceivedDate, as
                            // a string, equals rcvDate's string.
                            if (x.a_receiving_serial.Any(r => r.ReceivedDate.ToString().Equals(rcvDate.ToString())))
                            {
                                order.UpdatedDate = DateTime.Parse(rcvDate);
                                order.UpdatedBy = userId;
                            }
                        });
                    }

                    // Both the header instances and their details are written; duplicate instances
                    // of one order are each updated.
                    context.BulkUpdate(orders).AlsoBulkUpdate(x => x.a_receiving_detail);
                }
                #endregion

                #region Insert Transaction
                System.Collections.Generic.List<Cyrivel.Core.V2.Models.TransactionModel> transactions = new System.Collections.Generic.List<Cyrivel.Core.V2.Models.TransactionModel>();

                string TransactionId = receivingList.TransactionId;

                System.Collections.Generic.List<SummaryModel> summary = new System.Collections.Generic.List<SummaryModel>();

                // The bin with id 100 becomes the bin of every summary row below.
                var receivingBin = await connection.QueryFirstOrDefaultAsync<Cyrivel.Data.Model.a_bin>(@"select * from a_bin where BinId = 100");

                // Keeps receiving serials linked to a loaded item serial whose RegradedDate is
                // null; these are the shared objects from the first query.
                var rcv_item_serial = dapper_item_serial.SelectMany(x => x.a_receiving_serial.Where(d => d.a_item_serial is not null && d.a_item_serial.RegradedDate is null)).ToList();

                if (rcvSerialIds != null && rcvSerialIds.Count > 0)
                {
                    // Duplicates are removed so each receiving serial yields at most one
                    // transaction; ids not found in rcv_item_serial, such as regraded serials, are
                    // skipped.
                    var ids = rcvSerialIds.Distinct().ToList();

                    foreach (var id in ids)
                    {
                        var x1 = rcv_item_serial.FirstOrDefault(x => x.ReceivingSerialId == id);

                        if (x1 is not null)
                        {
                            // TransactionId here is the receiving-serial id, while the request's
                            // TransactionId is passed separately to the helper.
                            transactions.Add(new TransactionModel()
                            {
                                ItemSerialId = x1.ItemSerialId,
                                ItemMasterId = x1.a_item_serial.ItemMasterId,
                                Qty = x1.Qty,
                                WarehouseId = receivingList.Warehouse.WarehouseId,
                                TransactionId = id,
                                TransactionType = JsonDataClass.TransactionType.Receive
                            });
                        }
                    }
                }

                if (transactions.Count > 0)
                {
                    await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, JsonDataClass.TransactionType.Receive);

                    // One summary row per distinct ItemMasterId among the transactions.
                    var s_query = transactions.GroupBy(x => x.ItemMasterId);

                    summary = s_query.Select(y => new SummaryModel
                    {
                        Bin = receivingBin,
                        ItemMasterId = y.Key
                    }).ToList();

                    InventoryHelper.UpdateSummary2(summary, compId);
                }

                // Nothing is logged when the first query found no rows.
                if (logDescription.Count > 0)
                {
                    await Logger.LogWithConnAsync(JsonDataClass.TransactionType.Receive.ToString(), logDescription);
                }
                #endregion
            }
        }
        #endregion
    }
}
