/*
 * Moves or receives item serials and lists stock orders, all through Dapper queries on a
 * connection taken from the entity context. Each update method runs inside a five-minute
 * TransactionScope. It loads serials with their bin, zone, warehouse and entity chain, writes the
 * changes, then hands quantity transactions and bin summaries to InventoryHelper. The putaway
 * method moves a list of serials to the warehouse staging bin. The receiving method marks one
 * serial received and recalculates the orders named in the request. The two read methods return
 * orders and serials that are picked but not issued.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Web;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Moves every listed serial into the staging bin of the request's warehouse and records
        /// the move as a transfer in. The serials are read before the bin update, so the loaded
        /// rows still carry their original bin, which the outgoing summaries need.
        /// </summary>
        public static void UpdateRennotraSerialBin(int compId, int userId, string userName, string ipAddress, JsonItemSerialList putawayList)
        {
            // Nothing inside the scope is committed unless trans.Complete runs. An exception
            // before it leaves the scope to roll back on dispose, and a run longer than five
            // minutes aborts it.
            using (TransactionScope trans = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) }))
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // A local timestamp down to milliseconds, passed as the reference number of
                    // the serial transactions below.
                    string refNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    var now = DateTime.Today;

                    var logHelper = new LogHelper()
                    {
                        Controller = "Receiving",
                        ClientIP = ipAddress,
                        Username = userName,
                        Action = "UpdateRennotraSerialBin",
                        CompId = compId
                    };

                    var logDescription = new List<string>();
                    var receiving = new List<a_receiving>();
                    var transactions = new List<TransactionModel>();
                    var summaries = new List<SummaryModel>();

                    List<long> serialList = putawayList.ItemSerialList.Select(x => x.ItemSerialId).ToList();
                    // The same staging-bin lookup that serial registration uses for new serials.
                    a_bin bin = StandardHelper.GetStagingBinLocation(putawayList.Warehouse.WarehouseId, true, false, false);

                    string sql = "select * from a_item_serial a ";
                    sql += "inner join a_bin b on a.BinId = b.BinId ";
                    sql += "inner join a_zone c on b.ZoneId = c.ZoneId ";
                    sql += "inner join a_warehouse d on c.warehouseid = d.warehouseid ";
                    sql += "inner join a_entity e on d.entityid = e.entityid ";
                    sql += "inner join a_entity_group f on e.entitygroupid = f.entitygroupid ";
                    sql += "where itemserialid in @Serial";

                    // Each joined row gives one serial with its bin, zone, warehouse, entity and
                    // entity group chained on, so the log line can reach the origin warehouse
                    // code. A serial missing any link in that chain is not returned, so it is not
                    // logged, summarised or recorded, although the update below still moves it.
                    List<a_item_serial> headers = conn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(sql, (header, m, zone, warehouse, entity, entitygroup) =>
                    {
                        header.a_bin = m;
                        m.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entitygroup;
                        return header;
                    }, new { Serial = serialList }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList();

                    headers.ForEach(y => logDescription.Add("Serial [" + y.Serial + "] putaway from location " + y.a_bin.a_zone.a_warehouse.Code + " to location " + putawayList.Warehouse.Code + " by " + userName));


                    // Ids of zero or below are left out of the move.
                    conn.Execute("update a_item_serial set BinId = @BinId where ItemSerialId in @Serial and ItemSerialId > 0", new { BinId = bin.BinId, Serial = serialList });
                    // Outgoing side: one summary per original bin and item, with the negated
                    // total. Two serials of item 5 in bin 10 with Qty 3 and 2 give bin 10, item 5,
                    // -5.
                    summaries.AddRange(headers.GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                    {
                        Bin = s.FirstOrDefault().a_bin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = -s.Sum(a => a.Qty),
                    })); //NEGATIVE VALUE FOR TRANSACTION RECORD
                    // Incoming side: the key uses the staging bin for every row, so this gives one
                    // summary per item with the positive total. The same example gives staging
                    // bin, item 5, +5, which balances the outgoing entry.
                    summaries.AddRange(headers.GroupBy(x => new { bin.BinId, x.ItemMasterId }).Select(s => new SummaryModel()
                    {
                        Bin = bin,
                        ItemMasterId = s.FirstOrDefault().ItemMasterId,
                        TotalQty = s.Sum(a => a.Qty),
                    }));

                    // One transfer-in transaction per loaded serial, carrying its own quantity and
                    // the destination warehouse.
                    transactions.AddRange(headers.Select(y => new TransactionModel()
                    {
                        ItemSerialId = y.ItemSerialId,
                        ItemMasterId = y.ItemMasterId,
                        Qty = y.Qty,
                        WarehouseId = putawayList.Warehouse.WarehouseId,
                        TransactionType = TransactionType.TransferIn
                    }));

                    InventoryHelper.UpdateSerialTransaction(refNo, transactions, userId);
                    InventoryHelper.UpdateBinSummary(summaries, compId);

                    logHelper.Log(TransactionType.TransferIn.ToString(), logDescription);
                }
                trans.Complete();
            }
        }

        /// <summary>
        /// Marks one serial and its receiving serial as received. It then reloads the orders listed
        /// in OrderNos to recompute their detail quantities and closing status, and records the
        /// receipt against the serial's current bin.
        /// </summary>
        public static void UpdateRennotraReceiving(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            using (TransactionScope trans = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) }))
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    string refNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    var now = DateTime.Today;
                    var logHelper = new LogHelper()
                    {
                        Controller = "Receiving",
                        ClientIP = ipAddress,
                        Username = userName,
                        Action = "UpdateReceivingSerials",
                        CompId = compId
                    };

                    var logDescription = new List<string>();
                    var receivings = new List<a_receiving>();
                    var logs = new List<a_system_log>();

                    string sql = "select * from a_item_serial a ";
                    sql += "inner join a_bin b on a.BinId = b.BinId ";
                    sql += "inner join a_zone c on b.ZoneId = c.ZoneId ";
                    sql += "inner join a_warehouse d on c.warehouseid = d.warehouseid ";
                    sql += "inner join a_entity e on d.entityid = e.entityid ";
                    sql += "inner join a_entity_group f on e.entitygroupid = f.entitygroupid ";
                    sql += "where a.ItemSerialId = @Serial";

                    // The serial is loaded before the updates. The summary and transaction at the
                    // end take its bin, zone and quantity from this row, so it must exist with
                    // every join satisfied.
                    var result = conn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>(sql, (header, bin, zone, warehouse, entity, entitygroup) =>
                    {
                        header.a_bin = bin;
                        bin.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entitygroup;
                        return header;
                    }, new { Serial = receivingList.ItemSerial.ItemSerialId }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").FirstOrDefault();

                    // The item serial and the receiving serial are updated by separate ids from
                    // the request. Both take the database's now() as the received date.
                    conn.Execute("update a_item_serial set IsReceived = true, ReceivedBy = @UserId, ReceivedDate = now(), EncodedEPC = @EpcNo where ItemSerialId = @Serial", new { Serial = receivingList.ItemSerial.ItemSerialId, UserId = userId, EpcNo = receivingList.ItemSerial.EpcNo });
                    conn.Execute("update a_receiving_serial set IsReceived = true, ReceivedBy = @UserId, ReceivedDate = now() where ReceivingSerialId = @Serial", new { Serial = receivingList.ItemSerial.ReceivingSerialId, UserId = userId });

                    sql = "select * from a_receiving a ";
                    sql += "inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId ";
                    sql += "inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId ";
                    sql += "inner join a_item_serial d on c.ItemSerialId = d.ItemSerialId ";
                    sql += "where a.receivingid in @OrderId ";

                    // The reload runs after the updates on the same connection, so the serial just
                    // received counts as received. Each joined row gives one header with one
                    // detail holding one receiving serial, with its item serial attached.
                    List<a_receiving> headers = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_item_serial, a_receiving>(sql, (header, detail, rcvserial, serial) =>
                    {
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);

                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                        if (serial != null)
                        {
                            detail.a_receiving_serial.Add(rcvserial);
                            rcvserial.a_item_serial = serial;
                        }
                        return header;
                    }, new { OrderId = receivingList.OrderNos }, splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId").ToList();

                    // Rows are folded back into one header per ReceivingId with unique details.
                    // Single() relies on each mapped row holding exactly one detail and one
                    // receiving serial.
                    var tempHeaders = headers.GroupBy(g => g.ReceivingId).Select(g =>
                    {
                        var d = g.First();
                        d.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v => {
                            var r = v.First();
                            if (r.a_receiving_serial.Count() > 0)
                            {
                                r.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                            }
                            return r;
                        }).ToList();
                        return d;
                    }).ToList();

                    foreach (var header in tempHeaders)
                    {
                        foreach (var detail in header.a_receiving_detail.ToList())
                        {
                            // Both quantities are recomputed from scratch as the sum of Qty over
                            // received serials, not incremented. A detail with received serials of
                            // Qty 4 and 6 gets 10.
                            decimal serialQty = detail.a_receiving_serial.Where(x => x.IsReceived == true).Sum(s => s.Qty);
                            detail.ReceivedQty = serialQty;
                            detail.GeneratedQty = serialQty;

                            // Each serial on the detail adds a log line, whatever its received
                            // flag.
                            detail.a_receiving_serial.ToList().ForEach(y => logDescription.Add("Serial [" + y.a_item_serial.Serial + "] received by " + userName));
                        }
                        // The order closes only when every detail is covered. With Qty 10 and
                        // ReceivedQty 10 the difference is 0 and passes, but one detail at 9 keeps
                        // the whole header open. The header is still saved with its new
                        // quantities.
                        if (header.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0))
                        {
                            header.IsReceived = true;
                            header.IsGenerated = true;
                            header.GeneratedBy = userId;
                            header.GeneratedDate = DateTime.Now;
                            header.ReceivedBy = userId;
                            header.ReceivedDate = DateTime.Now;

                            logDescription.Add("Receiving order [" + header.ReceivingRefNo + "] received by " + userName + "!");
                        }
                        receivings.Add(header);
                    }

                    // One positive summary adds the serial's quantity to the bin it already sits
                    // in.
                    var summaries = new SummaryModel()
                    {
                        Bin = result.a_bin,
                        ItemMasterId = result.ItemMasterId,
                        TotalQty = result.Qty
                    };

                    // TransactionId is the id of the receiving serial that matches this item
                    // serial among the reloaded orders. If the serial belongs to none of the
                    // orders in OrderNos, FirstOrDefault gives null and reading its id throws,
                    // which leaves the scope uncompleted.
                    var transactions = new TransactionModel()
                    {
                        ItemSerialId = result.ItemSerialId,
                        ItemMasterId = result.ItemMasterId,
                        Qty = result.Qty,
                        WarehouseId = result.a_bin.a_zone.WarehouseId,
                        OriginWarehouse = result.a_bin.a_zone.WarehouseId,
                        OriginBin = result.a_bin.BinId,
                        OriginZone = result.a_bin.ZoneId,
                        TransactionId = tempHeaders.SelectMany(x => x.a_receiving_detail.SelectMany(s => s.a_receiving_serial)).FirstOrDefault(d => d.ItemSerialId == result.ItemSerialId).ReceivingSerialId,
                        TransactionType = TransactionType.Receive
                    };
                    InventoryHelper.UpdateSerialTransaction(refNo, new List<TransactionModel>{ transactions }, userId);
                    InventoryHelper.UpdateBinSummary(new List<SummaryModel>{ summaries }, compId);

                    // Headers and their details are bulk updated last, and only for the orders
                    // loaded above.
                    conn.BulkUpdate(receivings).AlsoBulkUpdate(s => s.a_receiving_detail);
                }
                trans.Complete();
            }
        }

        /// <summary>
        /// Returns orders in the warehouse that have at least one serial picked but not issued.
        /// Only header columns are selected from the join, so an order comes back once per such
        /// serial.
        /// </summary>
        public static List<a_receiving> GetStockOrders(int warehouseId)
        {
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                return conn.Query<a_receiving>("select a.* from a_receiving a inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId inner join a_item_serial d on c.ItemSerialId = d.ItemSerialId where d.IsPicked && !d.IsIssued and a.WarehouseId = @Warehouse", new { Warehouse = warehouseId }).ToList();
            }
        }

        /// <summary>
        /// Returns the picked but not issued serials of one order, each with its item master and
        /// unit of measure attached. The inner joins drop any serial that lacks either.
        /// </summary>
        public static List<a_item_serial> GetStockOrderSerials(int orderId)
        {
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                string sql = "select d.*, e.*, f.* from a_receiving a ";
                sql += "inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId ";
                sql += "inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId ";
                sql += "inner join a_item_serial d on c.ItemSerialId = d.ItemSerialId ";
                sql += "inner join a_item_master e on e.ItemMasterId = d.ItemMasterId ";
                sql += "inner join a_item_uom f on f.ItemUomId = d.ItemUomId ";
                sql += "where d.IsPicked && !d.IsIssued and a.receivingid = @OrderId";

                List<a_item_serial> result = conn.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(sql, (header, itemmaster, itemuom) =>
                {
                    header.a_item_master = itemmaster;
                    header.a_item_uom = itemuom;
                    return header;
                }, new { OrderId = orderId }, splitOn: "ItemMasterId, ItemUomId").ToList();

                return result;
            }
        }
    }
}
