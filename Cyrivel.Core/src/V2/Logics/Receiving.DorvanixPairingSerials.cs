/*
 * Loads receiving order detail lines with their item master and unit-of-measure rows, and pairs
 * scanned serials with receiving detail lines. Pairing first finds the warehouse staging bin and
 * rejects the whole batch if any scanned serial matches the EncodedEPC of an active serial. It
 * then bulk-inserts the new serials, each with one linked receiving-serial row, in one
 * transaction. After that it re-reads the order, recomputes each detail's GeneratedQty and
 * bulk-updates the header and details in a second transaction. Both transactions share one
 * connection, which the logging steps close and reopen around each log call.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// query.Orders is a comma-separated id list parsed with int.Parse, so "3,7" binds [3, 7]
        /// to the IN clause, and an empty or non-numeric piece throws before the query runs.
        /// </summary>
        public static List<a_receiving_detail> GetDorvanixReceivingOrderDetails(JsonOrderQuery query, bool isactiveOrder = true, bool isactiveDetail = true, bool iscancelled = false)
        {
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // Starts as null, but C# string concatenation treats null as empty, so the first
                // append leaves just the select text.
                string sqlQuery = null;
                // Query details with inner joins on header, item master and item uom
                sqlQuery += "select a.*, c.*, d.* from a_receiving_detail a ";
                sqlQuery += "inner join a_receiving b on a.ReceivingId = b.ReceivingId ";
                sqlQuery += "inner join a_item_master c on a.itemmasterid = c.itemmasterid ";
                sqlQuery += "inner join a_item_uom d on a.itemuomid = d.itemuomid ";

                sqlQuery += "where b.receivingid in @orderid and b.isactive = @isactiveOrder and b.iscancelled = @iscancelled ";

                // IsReceiving is tested before IsUnpair, so it wins when both are set. For
                // example, a line with qty 10 and receivedqty 10 is dropped when receiving, a line
                // with generatedqty 0 is dropped when unpairing, and otherwise only lines with qty
                // 0 are dropped.
                if (query.IsReceiving)
                {
                    sqlQuery += "and a.isactive = @isactiveDetail and (a.qty - a.receivedqty) > 0";
                }
                else if (query.IsUnpair)
                {
                    sqlQuery += "and a.isactive = @isactiveDetail and a.generatedqty > 0";
                }
                else
                {
                    sqlQuery += "and a.isactive = @isactiveDetail and a.qty != 0";
                }

                // Query details
                return conn.Query<a_receiving_detail, a_item_master, a_item_uom, a_receiving_detail>(sqlQuery, (header, itemmaster, itemuom) =>
                {
                    // Each joined row yields one detail carrying its item master and uom. splitOn
                    // tells Dapper which columns begin the item master and uom parts of the row.
                    header.a_item_master = itemmaster;
                    header.a_item_uom = itemuom;
                    return header;
                }, new
                {
                    orderid = query.Orders.Split(',').Select(int.Parse).ToList(),
                    isactiveOrder,
                    iscancelled,
                    isactiveDetail
                }, splitOn: "ItemMasterId, ItemUomId").ToList();
            }
        }

        /// <summary>
        /// Returns only a success flag and message. receivingList must carry a Warehouse and an
        /// ItemSerialList, because both are read before any check.
        /// </summary>
        public static JsonBatchResponse UpdateDorvanixPairingSerials(a_company company, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {

            TransactionOptions transactionOptions = default(TransactionOptions);
            transactionOptions.Timeout = TimeSpan.FromMinutes(5);

            Cyrivel.Core.V2.Helpers.LogHelper logHelperV2 = new Cyrivel.Core.V2.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDorvanixPairingSerials",
                CompId = company.CompanyId
            };

            // Only this logger is called below, for the debug payload and for errors, always
            // tagged with the PutAway transaction type.
            Cyrivel.Core.Helpers.LogHelper log = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDorvanixPairingSerials"
            };

            using (var conn = new CyrivelDataEntities().Database.Connection)
            {

                string strDate = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                DateTime date = DateTime.Today;

                var orders = new List<a_receiving>();
                var itemSerialList = new List<a_item_serial>();
                var receivingSerialList = new List<a_receiving_serial>();
                var transList = new List<TransactionModel>();
                var activities = new List<a_system_log>();
                var response = new JsonBatchResponse();

                // Dapper.Plus mapping of Identity fields
                DapperPlusManager.Entity<a_receiving_serial>()
                    .Identity(x => x.ReceivingSerialId);

                // Registering the identity columns makes the bulk inserts write the generated ids
                // back into the entities. The child link below and the TransactionId values built
                // at the end both rely on this.
                DapperPlusManager.Entity<a_item_serial>()
                    .Identity(x => x.ItemSerialId);

                conn.Open();

                // If no staging bin is found, the call ends with "Receiving bin not found" and
                // writes nothing.
                var receivingBin = StandardHelper.GetStagingBinLocationWithConn(receivingList.Warehouse.WarehouseId, true, false, false);

                if (company.EnableDebugMode)
                {
                    // The connection is closed while the payload is logged and reopened
                    // afterwards, so the queries and BeginTransaction below find it open.
                    conn.Close();

                    log.Log(company.CompanyId, TransactionType.PutAway.ToString(), "Dorvanix Incoming Pairing " + JsonConvert.SerializeObject(receivingList), null);

                    conn.Open();
                }

                if (receivingBin != null)
                {
                    // A single active match rejects the whole batch before anything is inserted.
                    // Repeated serial numbers inside the same request are not compared with each
                    // other here.
                    if (conn.Query<a_item_serial>("select * from a_item_serial a where a.EncodedEPC in @Serials and IsActive", new { Serials = receivingList.ItemSerialList.Select(x => x.SerialNo) }).ToList().Count > 0)
                    {
                        response.Success = false;
                        response.Message = "Some of the scanned serials are active";
                    }
                    else
                    {

                        foreach (var item in receivingList.ItemSerialList)
                        {
                            // Each scanned entry becomes one serial placed in the staging bin,
                            // with Serial and EncodedEPC both set to SerialNo. It also gets one
                            // receiving-serial row tied to the entry's DetailId with the same qty,
                            // marked as printed.
                            var serial = new a_item_serial
                            {
                                Serial = item.SerialNo,
                                EncodedEPC = item.SerialNo,
                                Qty = item.Qty,
                                BinId = receivingBin.BinId,
                                ItemMasterId = item.ItemMasterId,
                                ItemUomId = item.ItemUomId,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrintedCount = 0,
                                IsActive = true,
                                a_receiving_serial = new List<a_receiving_serial> { new a_receiving_serial { ReceivingDetailId = item.DetailId, Qty = item.Qty, IsActive = true, IsPrinted = true, CreatedBy = userId, CreatedDate = DateTime.Now } }
                            };

                            itemSerialList.Add(serial);
                        }

                        using (var scope = conn.BeginTransaction())
                        {
                            try
                            {
                                // Parents are inserted first so their ItemSerialId exists.
                                // ThenForEach copies that id into each child before the child
                                // insert, and reversing the order would leave the children without
                                // a valid serial id.
                                scope.BulkInsert(itemSerialList)
                                    .ThenForEach(x => x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId))
                                    .ThenBulkInsert(x => x.a_receiving_serial);

                                
                                // manual commit       
                                scope.Commit();

                            }
                            catch (Exception ex)
                            {
                                response.Success = false;
                                response.Message = "Error occured. Please try again.";

                                // rollback
                                scope.Rollback();
                                // On failure both inserts are rolled back. The connection is
                                // reopened after logging and the error response is returned at
                                // once.
                                conn.Close();

                                log.Log(company.CompanyId, TransactionType.PutAway.ToString(), "Error: " + Cyrivel.Core.V2.Helpers.LogHelper.GetExceptionMessage(ex), null);

                                conn.Open();

                                return response;
                            }

                        }



                        // Query header and details
                        string sqlQuery = "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @OrderId and b.IsActive";

                        // Query details
                        orders = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(sqlQuery, (header, detail, serial) =>
                        {
                            // Dapper returns a separate header instance for every row, each
                            // holding exactly one detail. The left join gives a null serial for
                            // details that have none, so only non-null serials are added.
                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                            header.a_receiving_detail.Add(detail);

                            if (serial != null)
                            {
                                detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                detail.a_receiving_serial.Add(serial);
                            }

                            return header;
                        }, new
                        {
                            OrderId = receivingList.OrderId
                        }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                        // Rows are regrouped by order and then by ReceivingDetailId, and Single
                        // works because each row's header holds one detail and at most one serial.
                        // For example, a detail with three serials arrives as three rows and
                        // leaves as one detail with three serials.
                        var order = orders.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            var groupedMessage = g.First();

                            groupedMessage.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                                        .GroupBy(a => a.ReceivingDetailId)
                                                        .Select(v =>
                                                        {
                                                            var detail = v.First();
                                                            // Only details whose first row carried a serial get
                                                            // their list rebuilt from every row of their group.
                                                            if (detail.a_receiving_serial.Count > 0)
                                                                detail.a_receiving_serial = v.Select(d => d.a_receiving_serial.Single()).ToList();

                                                            return detail;
                                                        }).ToList();

                            return groupedMessage;

                        }).FirstOrDefault();

                        //get the generated quantity
                        order.a_receiving_detail.ToList().ForEach(x =>
                        {
                            // Sums the active serial quantities, including the rows just
                            // committed. For example, active serials of 5 and 3 plus an inactive
                            // one of 2 give 8.
                            x.GeneratedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                        });

                        // This is a separate transaction, so if the update fails, the serials
                        // inserted above stay committed.
                        using (var scope = conn.BeginTransaction())
                        {
                            try
                            {
                                // update receiving lines
                                scope.BulkUpdate(order)
                                     .AlsoBulkUpdate(x => x.a_receiving_detail);

                                scope.Commit();

                            }
                            catch (Exception ex)
                            {
                                response.Success = false;
                                response.Message = "Error occured. Please try again.";

                                // rollback
                                scope.Rollback();
                                conn.Close();

                                log.Log(company.CompanyId, TransactionType.PutAway.ToString(), "Error: " + Cyrivel.Core.V2.Helpers.LogHelper.GetExceptionMessage(ex), null);

                                conn.Open();

                                return response;
                            }


                        }

                        // build transactions
                        var pairedTransList = itemSerialList.Select(x => x.a_receiving_serial.FirstOrDefault()).ToList()
                                                .Select(y => new TransactionModel
                                                {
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
                        // Each new serial adds one Receiving transaction model. Its TransactionId
                        // is the generated ReceivingSerialId, its item master comes from the
                        // matching reloaded detail, and its origin bin, zone and warehouse come
                        // from the staging bin.
                        transList.AddRange(pairedTransList);

                        // Success is reached only after both transactions have committed.
                        response.Success = true;
                        response.Message = "Scanned serials paired successfully";
                    }

                }
                else
                {
                    response.Success = false;
                    response.Message = "Receiving bin not found";
                }

                // Also carries the failure set by the active-serial check or the missing-bin
                // branch.
                return response;
            }
        }
    }
}
