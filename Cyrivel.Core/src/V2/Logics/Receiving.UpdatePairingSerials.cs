/*
 * Pairs incoming serial numbers with a receiving order inside a single transaction and returns
 * whether the pairing was accepted. The request is rejected if any incoming serial is already
 * active. Otherwise each serial becomes an item serial in the warehouse staging bin, linked to a
 * receiving serial on its order detail, and both are bulk merged. The order is then reloaded with
 * its details and serials, received quantities are recomputed, and the order is flagged received
 * when every detail is covered. Finally, serial transactions and log entries are written, and the
 * scope is completed.
 */
using Dapper;
using JsonDataClass;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using Z.Dapper.Plus;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        public static bool UpdatePairingSerials(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            // Nothing commits unless scope.Complete runs at the end, so the early false return
            // leaves no writes; the scope allows five minutes for the bulk operations.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions() { Timeout = TimeSpan.FromMinutes(5) }))
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                // Millisecond-resolution timestamp string that is passed to
                // InventoryHelper.UpdateSerialTransaction below.
                var now = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var today = DateTime.Today;
                List<string> logMessages = new List<string>();
                var lstOrder = new List<a_receiving>();
                var lstItemSerial = new List<a_item_serial>();
                var lstReceivingSerial = new List<a_receiving_serial>();
                var lstTransactionModel = new List<TransactionModel>();
                var lstLog = new List<a_system_log>();

                Cyrivel.Core.V2.Helpers.LogHelper logHelper = new Cyrivel.Core.V2.Helpers.LogHelper()
                {
                    Controller = "Receiving",
                    ClientIP = ipAddress,
                    Username = userName,
                    Action = "UpdatePairingSerials",
                    CompId = compId,
                };

                Cyrivel.Core.Helpers.LogHelper logHelperOld = new Cyrivel.Core.Helpers.LogHelper()
                {
                    Controller = "Receiving",
                    ClientIP = ipAddress,
                    Username = userName,
                    Action = "UpdatePairingSerials",
                };

                // Marks the key columns as identities so that generated ids are written back onto
                // the objects after the merge.
                DapperPlusManager.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
                // The navigation collection is excluded from the item serial columns. After an
                // insert or upsert, the generated ItemSerialId is copied onto each child receiving
                // serial, so the following ThenBulkMerge stores the right foreign key.
                DapperPlusManager.Entity<a_item_serial>()
                    .Identity(x => x.ItemSerialId)
                    .Ignore(x => x.a_receiving_serial)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                        {
                            x.a_receiving_serial.ToList().ForEach(s =>
                            {
                                s.ItemSerialId = x.ItemSerialId;
                            });
                        }
                    });

                // Every new serial is placed in this staging bin, and the bin also supplies the
                // origin bin, zone and warehouse of the transactions.
                var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId);

                // If any incoming serial number already matches an active EncodedEPC, the whole
                // batch is refused and nothing is written.
                if (db.Query<a_item_serial>("select * from a_item_serial a where a.EncodedEPC in @Serials and IsActive", new { Serials = receivingList.ItemSerialList.Select(x => x.SerialNo) }).ToList().Count > 0)
                {
                    return false;
                }

                // Each incoming entry yields exactly one item serial and one receiving serial,
                // linked both ways.
                foreach (var serial in receivingList.ItemSerialList)
                {
                    var itemSerial = new a_item_serial()
                    {
                        Serial = serial.SerialNo,
                        EncodedEPC = serial.SerialNo,
                        Qty = serial.Qty,
                        BinId = receivingBin.BinId,
                        ItemMasterId = serial.ItemMasterId,
                        ItemUomId = serial.ItemUomId,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        PrintedCount = 0,
                        IsActive = true,
                    };
                    var ReceivingSerial = new a_receiving_serial()
                    {
                        ReceivingDetailId = serial.DetailId,
                        Qty = serial.Qty,
                        IsActive = true,
                        IsPrinted = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_item_serial = itemSerial,
                    };
                    itemSerial.a_receiving_serial.Add(ReceivingSerial);
                    lstItemSerial.Add(itemSerial);
                }
                // Item serials are merged first so that their identities exist before the
                // receiving serials that reference them are merged.
                db.BulkMerge(lstItemSerial)
                    .ThenBulkMerge(x => x.SelectMany(a => a.a_receiving_serial).ToList());

                // Only active details are read; the left join keeps details that have no serials
                // and returns one row per detail and serial pair, including the rows just merged.
                string sql = "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @OrderId and b.IsActive";
                // Dapper builds fresh objects for every row, so each returned header carries one
                // detail, and that detail carries at most one serial.
                Func<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving> func = (header, detail, serial) =>
                {
                    header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                    header.a_receiving_detail.Add(detail);
                    if (serial != null)
                    {
                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                        detail.a_receiving_serial.Add(serial);
                    }
                    return header;
                };

                var lstOrders = db.Query(sql, func, new { OrderId = receivingList.OrderId }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();
                // The per-row objects are regrouped: rows are grouped by ReceivingId and the first
                // header is kept, then details are grouped by ReceivingDetailId. For example,
                // detail D1 with serials S1 and S2 arrives as two rows and becomes a single D1
                // holding [S1, S2].
                var order = lstOrders.GroupBy(x => x.ReceivingId).Select(g =>
                {
                    var header = g.First();
                    header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId)
                                    .Select(v =>
                                    {
                                        var detail = v.First();
                                        if (detail.a_receiving_serial.Count > 0)
                                        {
                                            detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                        }
                                        return detail;
                                    })
                                    .ToList();
                    return header;
                }).FirstOrDefault(); ;

                order.a_receiving_detail.ToList().ForEach(x => {
                    // Received quantity is rebuilt from scratch as the sum of active serial
                    // quantities, so inactive serials do not count.
                    x.ReceivedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                });
                // A detail counts as covered when Qty minus ReceivedQty is zero or less. For
                // example, Qty 10 with 12 received gives -2, which is covered.
                if (order.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0))
                {
                    order.IsReceived = true;
                    order.ReceivedBy = userId;
                    order.ReceivedDate = DateTime.Now;
                }
                var lstSummaryModel = lstItemSerial.GroupBy(x => new { receivingBin.BinId, x.ItemMasterId }).Select(s => new SummaryModel { Bin = receivingBin, ItemMasterId = s.FirstOrDefault().ItemMasterId, TotalQty = s.Sum(a => a.Qty) }).ToList();

                // Writes the header, including any received flags, and the recomputed ReceivedQty
                // of every detail.
                db.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail);

                // One transaction is built per new item serial from its single receiving serial.
                // ItemSerialId and ReceivingSerialId hold the identities filled in by the merge,
                // and ItemMasterId is taken from the order detail with the same ReceivingDetailId.
                var lstNewTransactionModel = lstItemSerial.Select(x => x.a_receiving_serial.FirstOrDefault()).ToList().Select(y => new TransactionModel() { 
                    ItemSerialId = y.ItemSerialId, 
                    ItemMasterId = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == y.ReceivingDetailId).ItemMasterId,
                    Qty = y.Qty, 
                    WarehouseId = receivingList.Warehouse.WarehouseId, 
                    OriginBin = receivingBin.BinId, 
                    OriginZone = receivingBin.ZoneId, 
                    OriginWarehouse = receivingBin.a_zone.WarehouseId, 
                    TransactionId = y.ReceivingSerialId, 
                    TransactionType = TransactionType.Receiving 
                }).ToList();

                // One log message is produced per paired serial.
                logMessages = lstItemSerial.Select(x => $"Serial [{x.Serial}] Order [{order.ReceivingRefNo}] paired by {userName}!").ToList();

                lstTransactionModel.AddRange(lstNewTransactionModel);
                InventoryHelper.UpdateSerialTransaction(now, lstTransactionModel, userId);
                logHelper.Log( TransactionType.Receiving.ToString(), logMessages);
                // Commits the merges and updates made above in one unit.
                scope.Complete();
                return true;
            }
        }
    }
}
