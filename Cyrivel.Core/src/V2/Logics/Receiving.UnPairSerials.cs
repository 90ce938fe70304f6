/*
 * Removes a set of serials from a receiving order's details within one transaction scope and
 * recomputes the order's received state. It finds the active serials by encoded EPC and detail id,
 * and returns false unless every requested serial matches. It then deactivates the matched item
 * serials and their receiving links, and reloads the order with its details and serials. From the
 * reload it sums the remaining active serial quantities into each detail's ReceivedQty and sets or
 * clears the order's received fields before bulk-updating the graph. Finally it records one
 * UnPairedSerial inventory transaction per serial, writes log lines and completes the scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Data;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using StandardHelpers = Cyrivel.Core.V2.Helpers.StandardHelper;
using LogHelperV1 = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Unpairs serials from the details of a receiving order
        /// </summary>
        public static bool UnPairSerials(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {

            a_bin receivingBin;
            a_receiving order;

            // The five-minute timeout bounds the whole scope, which spans the reads, the
            // deactivation, the bulk update and the inventory transaction write below.
            TransactionOptions option = new TransactionOptions();
            option.Timeout = TimeSpan.FromMinutes(5);

            // This helper carries the company id and is the one that writes the unpair log lines
            // near the end.
            LogHelper _systemLogHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UnPairSerials",
                CompId = compId
            };
            LogHelperV1 systemLogHelper = new LogHelperV1()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UnPairSerials"
            };

            // Every write between here and Complete commits together, and returning before
            // Complete, as the validation does, lets the scope roll back when it is disposed.
            using (var tscope = new TransactionScope(TransactionScopeOption.Required, option))
            {
                using (var conn = new Data.Model.CyrivelDataEntities().Database.Connection)
                {
                    DateTime _currentDate = DateTime.Now;

                    string _sTransNo = "";

                    List<string> _logs = new List<string>();
                    List<a_item_serial> _itemSerialModel = new List<a_item_serial>();
                    List<V2.Models.TransactionModel> _transactionModel = new List<V2.Models.TransactionModel>();

                    // The millisecond-resolution timestamp becomes the transaction number passed
                    // to InventoryHelper.UpdateSerialTransaction.
                    _sTransNo = _currentDate.ToString("yyyyMMddHHmmssfff");

                    // Marking ReceivingSerialId as the identity lets bulk operations treat that
                    // column as database-generated.
                    Z.Dapper.Plus.DapperPlusManager.Entity<a_receiving_serial>()
                        .Identity(x => x.ReceivingSerialId);

                    // After an item serial is inserted or merged, AfterAction copies its generated
                    // ItemSerialId onto its child receiving serials, a collection the mapping
                    // itself ignores.
                    Z.Dapper.Plus.DapperPlusManager.Entity<a_item_serial>()
                        .Identity(x => x.ItemSerialId)
                        .Ignore(x => x.a_receiving_serial)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                            {
                                x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId);
                            }
                        });

                    //master data
                    receivingBin = StandardHelpers.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);

                    //get item serial
                    var existingSerial = conn.Query<a_item_serial>(
                        @"select * from a_item_serial a 
                            inner join a_receiving_serial b on b.ItemSerialId = a.ItemSerialId 
                            inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId
                        where a.EncodedEPC in @Serials and a.IsActive and b.ReceivingDetailId in @Detail",
                            new
                            {
                                Serials = (from x in receivingList.ItemSerialList
                                           select x.SerialNo),
                                Detail = (from x in receivingList.ItemSerialList
                                          select x.DetailId).Distinct()
                            }).ToList();

                    //validate
                    if (existingSerial.Count != receivingList.ItemSerialList.Count)
                    {
                        // Any requested serial that is missing, already inactive or not linked to
                        // one of the listed details lowers the match count, so 3 requested and 2
                        // found returns false before anything is written. Listing the same serial
                        // and detail twice also makes the counts differ.
                        return false;
                    }

                    //deactivate serials
                    const string _deactivateSerialSql =
                        @"update a_item_serial set IsActive = b'0' where ItemSerialId in @Serials;
                                update a_receiving_serial set IsActive = b'0' where ItemSerialId in @Serials";

                    // Deactivation runs before the order is reloaded so that the reload, on the
                    // same connection, already sees these receiving serials with IsActive false
                    // and leaves them out of the ReceivedQty sum.
                    conn.Execute(_deactivateSerialSql, new
                    {
                        Serials = from x in existingSerial select x.ItemSerialId
                    });

                    //get order grouped by detail
                    List<a_receiving> trxOrder = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(
                        @"select * from a_receiving a 
                        inner join a_receiving_detail b on a.receivingid = b.receivingid 
                        left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid
                        where a.receivingid = @Order and b.IsActive",
                        (header, detail, serial) =>
                        {
                            // Dapper builds fresh objects for every joined row, so each header
                            // here holds exactly one detail and at most one serial, and the
                            // grouping below merges them.
                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                            header.a_receiving_detail.Add(detail);

                            // A detail without serials comes back from the left join with a null
                            // serial and is kept without one.
                            if (serial != null)
                            {
                                detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                detail.a_receiving_serial.Add(serial);
                            }

                            return header;
                        },
                         new
                         {
                             Order = receivingList.OrderId
                         }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                    //process orders
                    order = trxOrder.GroupBy(x => x.ReceivingId)
                        .Select(g =>
                        {
                            // The first row's header object becomes the merged order and the other
                            // header copies in the group are dropped.
                            var header = g.First();
                            // Each row contributed one detail, so Single() takes it; grouping by
                            // ReceivingDetailId then collapses the repeated copies of each detail.
                            header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                .ToList()
                                .GroupBy(a => a.ReceivingDetailId)
                                .Select(v =>
                                {
                                    var a = v.First();
                                    if (a.a_receiving_serial.Count != 0)
                                    {
                                        // The first copy of a detail receives the serial from
                                        // every row in its group, so three rows for one detail
                                        // give it a list of three serials.
                                        a.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single())
                                            .ToList();
                                    }
                                    return a;
                                }).ToList();
                            return header;
                        })
                        .FirstOrDefault();

                    
                    //update receiving detail header
                    order.a_receiving_detail.ToList().ForEach(x =>
                    {
                        // Only active serials count. For example, a detail with Qty 15 and three
                        // serials of Qty 5, one of them just deactivated, gets ReceivedQty 10.
                        x.ReceivedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                    });

                    // The received status compares Qty with the ReceivedQty just recomputed, so
                    // unpairing can clear it.
                    var isOrderReceived = order.a_receiving_detail
                        .All(x => (x.Qty - x.ReceivedQty) <= 0);

                    // In that example 15 minus 10 leaves 5, so the order is no longer received and
                    // ReceivedBy and ReceivedDate are cleared. When every detail is covered, they
                    // are set to this user and the current time.
                    order.IsReceived = isOrderReceived;
                    order.ReceivedBy = isOrderReceived ? new int?(userId) : null;
                    order.ReceivedDate = isOrderReceived ? new DateTime?(DateTime.Now) : null;

                    //update transaction
                    conn.BulkUpdate(order)
                        .AlsoBulkUpdate(x => x.a_receiving_detail, x => x.a_receiving_detail.Select(s => s.a_receiving_serial))
                        .BulkInsert(_itemSerialModel);

                    //log transaction
                    var serialTransactions = existingSerial.Select(x => new V2.Models.TransactionModel
                    {
                        ItemSerialId = x.ItemSerialId,
                        ItemMasterId = x.ItemMasterId,
                        Qty = x.Qty,
                        WarehouseId = receivingList.Warehouse.WarehouseId,
                        OriginBin = receivingBin.BinId,
                        OriginZone = receivingBin.ZoneId,
                        OriginWarehouse = receivingBin.a_zone.WarehouseId,
                        TransactionId = order.a_receiving_detail
                        .SelectMany(d => d.a_receiving_serial)
                        .FirstOrDefault(i => i.ItemSerialId == x.ItemSerialId).ReceivingSerialId,
                        TransactionType = TransactionType.UnPairedSerial
                    }).ToList();

                    // Each transaction takes its origin bin, zone and warehouse from the staging
                    // bin. Its TransactionId is the ReceivingSerialId of the reloaded receiving
                    // serial whose ItemSerialId matches the unpaired serial.
                    _transactionModel.AddRange(serialTransactions);

                    //logs
                    _logs.AddRange(existingSerial.Select(x => "Serial ["+x.Serial+"] Order ["+ order.ReceivingRefNo+"] unpaired by "+userName+"!").ToList());
                    // One message per unpaired serial, naming the serial, the order reference and
                    // the user, is written under the UnPairedSerial type.
                    _systemLogHelper.Log(TransactionType.UnPairedSerial.ToString(), _logs);

                    // Records the collected inventory movements under the timestamp transaction
                    // number on behalf of this user.
                    InventoryHelper.UpdateSerialTransaction(_sTransNo, _transactionModel, userId);
                }

                // Marking the scope complete lets its disposal commit the writes made through the
                // connection above.
                tscope.Complete();
                return true;
            }
        }
    }
}
