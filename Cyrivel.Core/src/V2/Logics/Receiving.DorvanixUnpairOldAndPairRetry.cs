/*
 * Handles two receiving operations for serial numbers scanned against one receiving order. The
 * unpair path checks that every scanned code is an active serial on the chosen detail lines,
 * deactivates those serials and their receiving links, and writes unpair inventory transactions
 * and log lines. The pairing path rejects the request if any scanned code is still active, then
 * inserts new item serials, each with one receiving link, into the warehouse staging bin. Both
 * paths then reload the order with one joined query, rebuild the header, detail and serial tree by
 * id, recompute each detail's generated quantity from its active serials, and bulk-update that
 * tree.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;
using System.Threading.Tasks;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Runs inside a five-minute ambient TransactionScope. It returns failure without writing
        /// anything if the warehouse has no staging bin, or if the count of matching active serials
        /// differs from the number of scanned entries. For example, three scanned entries with only
        /// two matches return "Scanned serials doesn't match selected detail".
        /// </summary>
        public static JsonBatchResponse UpdateDorvanixUnPairSerials_Old(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            a_receiving order;
            TransactionOptions opt = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
            // Two log helpers of different types: this one records the per-serial unpair lines,
            // and the other writes only the debug dump of the request.
            Cyrivel.Core.V2.Helpers.LogHelper Logger = new Cyrivel.Core.V2.Helpers.LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "UpdateDorvanixUnPairSerials", CompId = compId };
            Cyrivel.Core.Helpers.LogHelper V2Logger = new Cyrivel.Core.Helpers.LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "UpdateDorvanixUnPairSerials" };

            using (TransactionScope trans = new TransactionScope(TransactionScopeOption.Required, opt))
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Transaction ID
                    var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    List<string> logDescription = new List<string>();
                    List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                    List<TransactionModel> transactions = new List<TransactionModel>();
                    JsonBatchResponse respObj = new JsonBatchResponse();

                    // Dapper Configuration
                    DapperPlusManager.Entity<a_receiving_serial>()
                        .Identity(x => x.ReceivingSerialId); // set identity on id
                    
                    DapperPlusManager.Entity<a_item_serial>()
                        .Identity(x => x.ItemSerialId) // set identity on id
                        .Ignore(x => x.a_receiving_serial)
                        .AfterAction((action, x) => // Get Identity 
                        {
                            // After an insert or upsert of an item serial, the new identity is
                            // copied onto its child receiving serials. This lets the children be
                            // saved with the correct foreign key.
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.InsertOrUpdate)
                            {
                                x.a_receiving_serial.ToList().ForEach(_s => { _s.ItemSerialId = x.ItemSerialId; });
                            }
                        });

                    var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);
                    var company = StandardHelper.GetCompany(compId);

                    // When the company has debug mode on, the whole incoming request is serialized
                    // to JSON and logged before any checks run.
                    if (company.EnableDebugMode)
                        V2Logger.Log(compId, default(TransactionType).ToString(), "Dorvanix Incoming Pairing " + JsonConvert.SerializeObject(receivingList), null);

                    if (receivingBin != null)
                    {
                        // Dapper expands each enumerable into an IN list. A row qualifies only
                        // when the encoded EPC is scanned, the item serial is active and its
                        // receiving link belongs to one of the distinct scanned detail ids.
                        var scannedSerials = connection.Query<a_item_serial>(@"select * from a_item_serial a inner join a_receiving_serial b on b.ItemSerialId = a.ItemSerialId inner join a_receiving_detail c on c.ReceivingDetailId = b.ReceivingDetailId where a.EncodedEPC in @Serials and a.IsActive and b.ReceivingDetailId in @Detail", new
                        {
                            Serials = receivingList.ItemSerialList.Select(x => x.SerialNo),
                            Detail = receivingList.ItemSerialList.Select(x => x.DetailId).Distinct()
                        }).ToList();

                        if (scannedSerials.Count != receivingList.ItemSerialList.Count)
                        {
                            respObj.Success = false;
                            respObj.Message = "Scanned serials doesn't match selected detail";
                            return respObj;
                        }

                        // Both tables are switched off by ItemSerialId in a single batch. This
                        // runs before the order is reloaded so the reloaded receiving serials
                        // already read as inactive and drop out of GeneratedQty.
                        var executeSql = @"update a_item_serial set IsActive = b'0' where ItemSerialId in @Serials;
                                update a_receiving_serial set IsActive = b'0' where ItemSerialId in @Serials";

                        connection.Execute(executeSql, new
                        {
                            Serials = scannedSerials.Select(x => x.ItemSerialId)
                        });

                        // Query Data to be Updated
                        var receivings = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(@"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @Order and b.IsActive"
                            ,
                            (header, detail, serial) =>
                            {
                                // Dapper calls this once per joined row with new objects. Each
                                // returned header therefore holds exactly one detail, and that
                                // detail holds at most one serial. The split columns mark where
                                // the detail and serial parts of each row begin.
                                header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();

                                header.a_receiving_detail.Add(detail);

                                // The serial part is null when the left join finds no receiving
                                // serial for a detail.
                                if (serial != null)
                                {
                                    detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();

                                    detail.a_receiving_serial.Add(serial);
                                }

                                return header;
                            }, new { Order = receivingList.OrderId }, null, true, "ReceivingDetailId, ReceivingSerialId").ToList();

                        // Collapses the per-row copies into one header per ReceivingId, with one
                        // detail per ReceivingDetailId holding all of its serials. For example,
                        // detail 10 with serials 1 and 2 plus detail 11 with none gives three
                        // rows. These become detail 10 with [1, 2] and detail 11 alone.
                        order = receivings
                            .GroupBy(x => x.ReceivingId)
                            .Select(g =>
                            {
                                var header = g.First(); // Copy header

                                // Figure out grouping for each inbound delivery
                                header.a_receiving_detail = g
                                    .Select(p => p.a_receiving_detail.Single())
                                    .ToList()
                                    .GroupBy(a => a.ReceivingDetailId)
                                    .Select(v =>
                                    {
                                        var detail = v.First();

                                        // A serial list is rebuilt only when the first row's
                                        // detail carried a serial, so details with no serials keep
                                        // the list they came with.
                                        if (detail.a_receiving_serial.Count != 0)
                                        {
                                            detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                        }
                                        return detail;
                                    }).ToList();

                                return header;
                            }).FirstOrDefault();

                        order.a_receiving_detail.ToList().ForEach(x =>
                        {
                            // Only active receiving serials count. For example, serials with Qty 5
                            // and 3 where the 3 was just deactivated give GeneratedQty 5. The
                            // order, its details and their serials are then bulk-updated together.
                            x.GeneratedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                        });

                        // Update database
                        connection.BulkUpdate(order)
                            .AlsoBulkUpdate(x => x.a_receiving_detail,
                                x => x.a_receiving_detail.Select(s => s.a_receiving_serial))
                            .BulkInsert(dapper_item_serial);
                        
                        // Generate transactions
                        var tagging = scannedSerials.Select(x => new TransactionModel
                        {
                            ItemSerialId = x.ItemSerialId,
                            ItemMasterId = x.ItemMasterId,
                            Qty = x.Qty,
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            OriginBin = receivingBin.BinId,
                            OriginZone = receivingBin.ZoneId,
                            OriginWarehouse = receivingBin.a_zone.WarehouseId,
                            TransactionId = order.a_receiving_detail.SelectMany(d => d.a_receiving_serial).FirstOrDefault(i => i.ItemSerialId == x.ItemSerialId).ReceivingSerialId,
                            TransactionType = TransactionType.Receive_Return_Unpair
                        }).ToList();

                        // Each transaction's TransactionId is the ReceivingSerialId of the
                        // reloaded receiving serial that shares the scanned ItemSerialId. The
                        // origin bin, zone and warehouse all come from the staging bin.
                        transactions.AddRange(tagging);

                        // Log Activity
                        logDescription = scannedSerials
                            .Select(x => "Serial [" + x.Serial + "] Order [" + order.ReceivingRefNo + "] unpaired by " + userName + "!")
                            .ToList();
                        // One description line per scanned serial, naming the serial, the order
                        // reference and the user.
                        Logger.Log(TransactionType.Receive_Return_Unpair.ToString(), logDescription);

                        // The transaction list is passed on together with the timestamp id built
                        // at the start.
                        InventoryHelper.UpdateSerialTransaction(TransactionId, transactions, userId);

                        // Return Results
                        respObj.Success = true;
                        respObj.Message = "Scanned serials un-paired successfully";
                    }
                    else
                    {
                        respObj.Success = false;
                        // The no-staging-bin case does not touch the database beyond the lookups
                        // above.
                        respObj.Message = "Receiving bin not found";
                    }

                    return respObj;
                }
            }
        }


        /// <summary>
        /// The pairing is the reverse of the unpair method. New item serial and receiving serial
        /// rows are created for the scanned codes and the detail quantities are recomputed.
        /// Database work uses an explicit connection and local transactions rather than a
        /// TransactionScope, and several steps run inside DapperExtensions.pipeline.
        /// </summary>
        public async static Task<JsonBatchResponse> UpdateDorvanixPairingSerials_Retry(a_company company, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            
            var Logger = new Cyrivel.Core.V2.Helpers.LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "UpdateDorvanixPairingSerials", CompId = company.CompanyId };
            // The connection is opened and closed explicitly around each phase and is disposed
            // when the method returns.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Retry logic to set data
                DapperExtensions.pipeline.Execute(() =>
                {
                    // The connection is opened and closed once under the retry pipeline before any
                    // other work, and it is left closed afterwards.
                    connection.Open();
                    connection.Close();
                });

                // Transaction ID
                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                List<string> logDescription = new List<string>();
                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                IEnumerable<a_item_serial> serials = null;

                // Retrieve Staging Bin
                var receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(receivingList.Warehouse.WarehouseId, true, false, false, false);

                // Dapper Configuration
                var context = new DapperPlusContext(connection);

                // These identity mappings live only on this local context, so the bulk insert
                // below can read back the generated keys.
                context.Entity<a_item_serial>()
                    .Identity(x => x.ItemSerialId); // set identity on id.

                context.Entity<a_receiving_serial>()
                    .Identity(x => x.ReceivingSerialId); // set identity on id

                if (receivingBin != null)
                {
                    // Retry logic to check scanned serials
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        // Check for serials availability
                        serials = connection.Query<a_item_serial>(@"select * from a_item_serial where EncodedEPC in @SerialList and IsActive = b'1'",
                             new { SerialList = receivingList.ItemSerialList.Select(x => x.SerialNo) }).ToList();
                    });

                    // If any scanned code matches an active item serial, nothing is inserted. For
                    // example, four scanned codes with one already active return this failure.
                    if (serials != null && serials.Count() > 0)
                    {
                        resp.Success = false;
                        resp.Message = "Some of the scanned serials are active";
                        return resp;
                    }

                    // Generate new serial object to be inserted
                    foreach (var serial in receivingList.ItemSerialList)
                    {
                        // Each scanned entry becomes a new active item serial in the staging bin,
                        // with its code used as both Serial and EncodedEPC. It gets one active,
                        // printed receiving serial on the scanned DetailId with the same quantity.
                        var newSerial = new a_item_serial()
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
                            a_receiving_serial = new List<a_receiving_serial>
                            {
                                new a_receiving_serial
                                {
                                    ReceivingDetailId = serial.DetailId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now
                                }
                            }
                        };

                        dapper_item_serial.Add(newSerial);
                    }

                    // Bulk update staging bin data
                    connection.Open();
                    // The item serials are inserted first. Their generated ids are then copied
                    // onto the child receiving serials before those are inserted, because the
                    // children need the parent key. The transaction commits before the reload so
                    // the new rows are counted.
                    using (var transaction = connection.BeginTransaction())
                    {
                        DapperExtensions.pipeline.Execute(() => context.BulkInsert(dapper_item_serial)
                            .ThenForEach(x => x.a_receiving_serial.ToList().ForEach(_s => { _s.ItemSerialId = x.ItemSerialId; }))
                            .ThenBulkInsert(x => x.a_receiving_serial));

                        // Commit to database
                        transaction.Commit();
                    }

                    // Query Data to be Updated
                    var receivings = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(@"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @OrderId and b.IsActive"
                        ,
                        (header, detail, serial) =>
                        {
                            // This is the same per-row mapping as in the unpair method: one detail
                            // per row, and a serial only when the left join found one.
                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                            header.a_receiving_detail.Add(detail);
                            if (serial != null)
                            {
                                detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>(); // create a new list when need
                                detail.a_receiving_serial.Add(serial);
                            }
                            return header;
                        }, new { OrderId= receivingList.OrderId }, null, true, "ReceivingDetailId, ReceivingSerialId").ToList();

                    // This is the same regrouping as in the unpair method, giving one header per
                    // ReceivingId and one detail per ReceivingDetailId with its serials gathered.
                    var order = receivings
                        .GroupBy(x => x.ReceivingId)
                        .Select(g =>
                        {
                            var header = g.First(); // Copy header

                            // Figure out grouping for each inbound delivery
                            header.a_receiving_detail = g
                                .Select(p => p.a_receiving_detail.Single())
                                .GroupBy(a => a.ReceivingDetailId)
                                .Select(v => // Figure out the detail for each product 
                                {
                                    var detail = v.First();

                                    if (detail.a_receiving_serial.Count != 0)
                                    {
                                        detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                    }
                                    return detail;
                                }).ToList();

                            return header;
                        }).FirstOrDefault();

                    order.a_receiving_detail.ToList().ForEach(x =>
                    {
                        // The newly inserted receiving serials are active, so they add to each
                        // detail's GeneratedQty here.
                        x.GeneratedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                    });

                    // Update database
                    using (var transaction = connection.BeginTransaction())
                    {
                        // The quantity update runs in a second transaction. The serial insert is
                        // already committed at this point, so a failure here does not remove it.
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            connection.BulkUpdate(order)
                                .AlsoBulkUpdate(x => x.a_receiving_detail,
                                    x => x.a_receiving_detail.Select(s => s.a_receiving_serial));
                        });

                        // Commit to database
                        transaction.Commit();
                    }

                    // Log Activity
                    Task.Run(() => Logger.Log(TransactionType.Receive_Return.ToString(), logDescription));

                    // The activity log is started on a background task that is not awaited, so the
                    // response is returned without waiting for logging.
                    resp.Success = true;
                    resp.Message = "Scanned serials paired successfully";
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Receiving bin not found";
                }

                return resp;
            }
        }
    }
}
