/*
 * Receives a batch of scanned items into a warehouse staging bin and updates the delivery orders
 * they belong to. The method first takes a per-user application lock. It then loads the active
 * a_item_serial rows that match the scanned serials or EPCs, merges the scans into that list in
 * memory, and writes each row back as an update or an insert. Next it loads the delivery orders
 * for the first scan's OrderId, adds the scanned quantities to their details, marks fully received
 * orders, and records and emails wrong-serial scans. Last it starts a Firebase notification, may
 * post an inventory movement, and emails completion notices; most database work shares one
 * connection, which the finally block disposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.Entity;
using Cyrivel.Data.Model;
using Dapper;
using System.Data.Common;
using JsonDataClass;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.DeadlockResilience;
using Polly.Retry;
using Cyrivel.Core.Models.Pelvilix;
using System.Threading.Tasks;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {

        /// <summary>
        /// Runs the whole receiving pass for one scan batch. compId selects the company and its
        /// notification and integration settings. userId keys the lock and stamps the Received,
        /// Created and invalid-scan fields, and userName goes into log text. On the normal path it
        /// returns Success true; otherwise Success is false with "Serials not found" or "Order/
        /// orders not found". Exceptions escape to the caller after the connection is disposed.
        /// </summary>
        public static JsonBatchResponse UpdateVSFATransfer_Dev(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            JsonBatchResponse response = new JsonBatchResponse();

            // Carries the request context for logging: controller, action, client IP, user name
            // and company.
            Helpers.LogHelper Logger = new Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateVSFATransfer",
                CompId = compId,
            };

            // Read once up front; later used for EnableIntegration and for the company Code in the
            // integration payload.
            a_company currentCompany = StandardHelper.GetCompany(compId);
            // The underlying connection of an Entity Framework context. Every Dapper call below
            // uses it, some inside explicit transactions and some without one, and the finally
            // block disposes it.
            var connection = new CyrivelDataEntities().Database.Connection;
            try
            {
                // Takes the application lock on its own connection and transaction, separate from
                // the main connection.
                DapperExtensions.pipeline.Execute(() =>
                {
                    using (var lockConnection = SqlConnectionFactory.Create(connection.ConnectionString))
                    using (DbTransaction transaction = lockConnection.BeginTransaction())
                    {
                        // One resource name per user, e.g. userId 42 gives
                        // "VSFA_RECEIVING_LOCK_42". Requests from the same user queue on it, while
                        // different users never contend.
                        string lockResource = "VSFA_RECEIVING_LOCK_" + userId;
                        // sp_getapplock waits up to 120000 ms for the exclusive lock, and SET
                        // LOCK_TIMEOUT 10000 sets a 10 s session lock timeout. With @LockOwner =
                        // Transaction, SQL Server ties the lock to this transaction and releases
                        // it when the transaction commits or rolls back.
                        string lockSql = @"
                            SET LOCK_TIMEOUT 10000;
                            SET DEADLOCK_PRIORITY HIGH;
                            DECLARE @lockResult int;
                            EXEC @lockResult = sp_getapplock
                                                    @Resource = @LockResource,
                                                    @LockMode = N'Exclusive',
                                                    @LockOwner = N'Transaction',
                                                    @LockTimeout = 120000;
                            SELECT @lockResult;
                        
                                /* Add a comment with random GUID to help with plan caching */
                                /* Lock Request GUID: " + Guid.NewGuid().ToString() + @" */";


                        // The batch ends with SELECT @lockResult, so exactly one integer comes
                        // back.
                        var lockStatus = lockConnection.QuerySingle<int>(lockSql, new { LockResource = lockResource }, transaction);
                        transaction.Commit();

                        // sp_getapplock returns 0 or 1 when the lock is granted and a negative
                        // value on timeout, cancel, deadlock or error. A negative value, e.g. -1,
                        // stops the method with "Failed to acquire Lock -1" before any serial data
                        // is read; the using blocks still dispose the lock connection.
                        if (lockStatus < 0)
                            throw new TimeoutException("Failed to acquire Lock " + lockStatus);

                    }
                });

                // A 17-character timestamp accurate to the millisecond. It serves as TranId on
                // every invalid-scan row written by this call.
                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var todayDate = DateTime.Today;

                List<string> logDescription = new List<string>();
                List<SummaryModel> summaries = new List<SummaryModel>();
                List<a_receiving> receivings = new List<a_receiving>();
                List<a_item_serial> serials = new List<a_item_serial>();
                List<a_receiving_serial> receivingSerials = new List<a_receiving_serial>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<a_system_log> logs = new List<a_system_log>();
                List<a_invalid_scan> dapper_invalid_scan = new List<a_invalid_scan>();
                List<a_item_serial> result = null;

                // Every new or moved serial row gets this bin's BinId, and the RFID branch
                // compares against it to spot tags already received into this bin.
                a_bin receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);

                // Reads the matching active rows under UPDLOCK, HOLDLOCK and ROWLOCK inside a
                // transaction. The rows are not assigned anywhere, and the commit below releases
                // the locks.
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        string sqlTemplate = @"
                        /*LOCK_HINT_SERIALIZABLE*/
                            SELECT * FROM a_item_serial WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
                            WHERE (Serial IN @serial AND IsActive = 1) OR (EncodedEPC IN @epc AND IsActive = 1)
                            /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";

                        connection.Query<a_item_serial>(
                            sqlTemplate,
                            new
                            {
                                serial = receivingList.ItemSerialList.Select(x => x.SerialNo).DefaultIfEmpty("").ToArray(),
                                epc = receivingList.ItemSerialList.Select(x => x.EpcNo).DefaultIfEmpty("").ToArray()
                            }, transaction, true);
                    });

                    // Committing ends the transaction, and with it the locks taken by the read
                    // above.
                    transaction.Commit();
                }

                DapperExtensions.pipeline.Execute(() =>
                {
                    // The same filter as the locking read, but with no hints and no transaction. A
                    // row is loaded if either its Serial or its EncodedEPC matches, and this list
                    // becomes the working set for every write below.
                    string sqlTemplate = @"
                        SELECT * FROM a_item_serial
                        WHERE (Serial IN @serial AND IsActive = 1) OR (EncodedEPC IN @epc AND IsActive = 1)
                        /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";

                    result = connection.Query<a_item_serial>(
                        sqlTemplate,
                        new
                        {
                            serial = receivingList.ItemSerialList.Select(x => x.SerialNo).DefaultIfEmpty("").ToArray(),
                            epc = receivingList.ItemSerialList.Select(x => x.EpcNo).DefaultIfEmpty("").ToArray()
                        }, null, true).ToList();
                });

                // If result stays null, the method skips all writes and reports "Serials not
                // found".
                if (result != null)
                {

                    // Scans are split by IsRfid: non-RFID scans are matched on Serial, RFID scans
                    // on EncodedEPC.
                    var nonRfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid == false).ToList();
                    var rfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid == true).ToList();


                    // Check for serial existence in database
                    if (nonRfidSerials != null && nonRfidSerials.Count > 0)
                    {
                        foreach (var nonRfidSerial in nonRfidSerials)
                        {
                            // Matches on Serial only, so a scanned quantity adds to the existing
                            // row. For example, a row with Qty 5 and a scan of Qty 3 become Qty 8
                            // in memory.
                            var serial = result.FirstOrDefault(i => i.Serial == nonRfidSerial.SerialNo);

                            if (serial != null)
                            {
                                serial.Qty += nonRfidSerial.Qty;
                            }
                            else
                            {
                                // A new row has ItemSerialId 0. The write loop below reads that as
                                // "not yet in the database" and checks for an existing match
                                // before it inserts.
                                serial = new a_item_serial()
                                {
                                    Serial = nonRfidSerial.SerialNo,
                                    EncodedEPC = nonRfidSerial.SerialNo,
                                    Qty = nonRfidSerial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = nonRfidSerial.ItemMasterId,
                                    ItemUomId = nonRfidSerial.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    a_bin = receivingBin,
                                    UpdatedDate = DateTime.Now
                                };
                                // Adding the row to result lets later scans with the same SerialNo
                                // find it. Two scans of the same serial with Qty 2 and 3, and no
                                // database row, end as one new row with Qty 5.
                                result.Add(serial);
                            }
                        }
                    }

                    if (rfidSerials != null && rfidSerials.Count > 0)
                    {
                        foreach (var rfidSerial in rfidSerials)
                        {
                            // Matches on EncodedEPC. Tags with no active row get serial null and
                            // fall to the duplicate branch.
                            var serial = result.FirstOrDefault(i => i.EncodedEPC == rfidSerial.EpcNo);

                            // Only a known tag that is not already in this staging bin is
                            // received. A tag already in the bin, or one with no matching row, is
                            // treated as a duplicate.
                            if (serial != null && serial.BinId != receivingBin.BinId)
                            {
                                // Clears the picked, issued and in-transit flags and moves the tag
                                // into the staging bin, so the row counts as received stock there.
                                serial.IsReceived = true;
                                serial.IsPicked = false;
                                serial.IsIssued = false;
                                serial.IsTransferTransit = false;
                                serial.BinId = receivingBin.BinId;

                                // QueryFirst throws when no item master row matches. This read,
                                // like the writes below, runs outside any transaction.
                                serial.a_item_master = connection.QueryFirst<a_item_master>("select * from a_item_master where ItemMasterId = @ItemMasterId", new { ItemMasterId = serial.ItemMasterId });
                                // The RFID tag also feeds a row whose Serial equals the item
                                // master Code. For example, a tag of Qty 1 and an existing code
                                // row of Qty 5 make that row Qty 6.
                                var sskus = result.FirstOrDefault(i => i.Serial == serial.a_item_master.Code);
                                if (sskus != null)
                                {
                                    sskus.Qty += serial.Qty;
                                    // Remove followed by Add moves the code row to the end of
                                    // result, so the write loop handles it after the rows added
                                    // before it.
                                    result.Remove(sskus);
                                    result.Add(sskus);
                                }
                                else
                                {
                                    // The first tag seen for this item code with no code row
                                    // loaded creates one. It starts with the tag's Qty and
                                    // ItemSerialId 0.
                                    sskus = new a_item_serial()
                                    {
                                        Serial = serial.a_item_master.Code,
                                        EncodedEPC = serial.a_item_master.Code,
                                        Qty = serial.Qty,
                                        IsReceived = true,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Now,
                                        BinId = receivingBin.BinId,
                                        ItemMasterId = serial.ItemMasterId,
                                        ItemUomId = serial.ItemUomId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        a_bin = receivingBin,
                                        UpdatedDate = DateTime.Now
                                    };
                                    result.Add(sskus);
                                }
                            }
                            else
                            {
                                // Flagged scans are left out of nonDuplicateSerials and so out of
                                // the Firebase message. When the row exists, that is, it is
                                // already in this bin, the regrade user and time are set on the
                                // in-memory row.
                                rfidSerial.IsDuplicate = true;
                                if (serial != null)
                                {
                                    serial.RegradedBy = userId;
                                    serial.RegradedDate = DateTime.Now;
                                }
                            }
                        }
                    }

                    // Writes every row in result, one at a time, including loaded rows no scan
                    // changed. No transaction is passed, so each statement commits on its own, and
                    // rows written before a failing one stay written.
                    result.ForEach(x =>
                    {
                        // Counts active rows that match all four key columns, Serial, EncodedEPC,
                        // ItemMasterId and ItemUomId, under update and range locks. Without a
                        // transaction those locks last only for the statement.
                        string insertQuery = @"
                        /*LOCK_HINT_SERIALIZABLE*/
                            SELECT COUNT(*) FROM a_item_serial WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
                            WHERE Serial = @Serial
                                AND EncodedEPC = @EncodedEPC
                                AND ItemMasterId = @ItemMasterId
                                AND ItemUomId = @ItemUomId
                                AND IsActive = @IsActive
                            /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";


                        int query = connection.Query<int>(insertQuery, new
                        {
                            x.Serial,
                            x.EncodedEPC,
                            x.ItemMasterId,
                            x.ItemUomId,
                            x.IsActive,
                        }, null, true).SingleOrDefault();

                        if (query > 0)
                        {
                            // The update targets ItemSerialId from the in-memory row, which for a
                            // new row is taken from the row that the count query matched.
                            if (x.ItemSerialId == 0)
                            {
                                // QueryFirst throws if the matched row is gone by the time this
                                // read runs. For example, a new in-memory row of Qty 4 meeting an
                                // existing row of Qty 10 takes that row's id and is written as Qty
                                // 14.
                                var existing = connection.QueryFirst<a_item_serial>(@"SELECT * FROM a_item_serial
                                    WHERE Serial = @Serial AND EncodedEPC = @EncodedEPC AND ItemMasterId = @ItemMasterId AND ItemUomId = @ItemUomId AND IsActive = @IsActive", new { x.Serial, x.EncodedEPC, x.ItemMasterId, x.ItemUomId, x.IsActive });
                                x.ItemSerialId = existing.ItemSerialId;
                                x.Qty += existing.Qty;
                            }
                            // Overwrites every listed column from the in-memory row. A new row
                            // merged into an existing one therefore replaces that row's CreatedBy,
                            // CreatedDate and BinId with this call's values.
                            string updateQuery = $@"
                            UPDATE a_item_serial WITH(ROWLOCK) SET
                                Serial = @Serial,
                                EncodedEPC = @EncodedEPC,
                                Qty = @Qty,
                                IsReceived = @IsReceived,
                                ReceivedBy = @ReceivedBy,
                                ReceivedDate = @ReceivedDate,
                                BinId = @BinId,
                                ItemMasterId = @ItemMasterId,
                                ItemUomId = @ItemUomId,
                                CreatedBy = @CreatedBy,
                                CreatedDate = @CreatedDate,
                                PrintedCount = @PrintedCount,
                                IsActive = @IsActive,
                                UpdatedDate = @UpdatedDate
                            WHERE ItemSerialId = @ItemSerialId;
                        /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";
                            connection.Execute(updateQuery, new
                            {
                                x.Serial,
                                x.EncodedEPC,
                                x.Qty,
                                x.IsReceived,
                                x.ReceivedBy,
                                x.ReceivedDate,
                                x.BinId,
                                x.ItemMasterId,
                                x.ItemUomId,
                                x.CreatedBy,
                                x.CreatedDate,
                                x.PrintedCount,
                                x.IsActive,
                                x.UpdatedDate,
                                x.ItemSerialId
                            });

                        }
                        else
                        {
                            // Reached only when no active row matches the four keys. The database
                            // assigns the new ItemSerialId, which is not read back into the
                            // in-memory row.
                            string insertQuery2 = $@"
                          INSERT INTO a_item_serial WITH(ROWLOCK)(Serial,EncodedEPC,Qty,IsReceived,ReceivedBy,ReceivedDate,BinId,ItemMasterId,ItemUomId,CreatedBy,CreatedDate,PrintedCount,IsActive,UpdatedDate)
                          VALUES(@Serial,@EncodedEPC,@Qty,@IsReceived,@ReceivedBy,@ReceivedDate,@BinId,@ItemMasterId,@ItemUomId,@CreatedBy,@CreatedDate,@PrintedCount,@IsActive,@UpdatedDate);
                        /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";

                            connection.Execute(insertQuery2, new
                            {
                                x.Serial,
                                x.EncodedEPC,
                                x.Qty,
                                x.IsReceived,
                                x.ReceivedBy,
                                x.ReceivedDate,
                                x.BinId,
                                x.ItemMasterId,
                                x.ItemUomId,
                                x.CreatedBy,
                                x.CreatedDate,
                                x.PrintedCount,
                                x.IsActive,
                                x.UpdatedDate
                            });
                        }
                    });

                    // Stays null unless the query below completes and assigns it.
                    List<a_delivery_order> dlvry_header = null;

                    DapperExtensions.pipeline.Execute(() =>
                    {
                        // Inner joins require at least one detail and one serial for each order,
                        // and the left joins add the order and its details when present. The query
                        // returns one row per detail, serial and order-detail combination.
                        string query = @"
                        /*LOCK_HINT_SERIALIZABLE*/
                        SELECT * FROM a_delivery_order DOR WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
                                INNER JOIN a_delivery_order_detail DOD WITH (UPDLOCK, HOLDLOCK, ROWLOCK) ON DOR.DeliveryOrderId = DOD.DeliveryOrderId
                                INNER JOIN a_delivery_order_serial DOS WITH (UPDLOCK, HOLDLOCK, ROWLOCK) ON DOD.DeliveryOrderDetailId = DOS.DeliveryOrderDetailId
                                LEFT JOIN a_order ORDS WITH (UPDLOCK, HOLDLOCK, ROWLOCK) ON DOR.DeliveryOrderId = ORDS.DeliveryOrderId
                                LEFT JOIN a_order_detail ORDD WITH (UPDLOCK, HOLDLOCK, ROWLOCK) ON ORDS.OrderId = ORDD.OrderId
                                WHERE DOR.ReceivingId = @receivingId
                                AND DOR.IsActive = 1
                        /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";

                        // The mapper builds each result row into its own order object, with one
                        // detail holding one serial and an a_order holding zero or one order
                        // detail. Grouping below merges these copies.
                        var orders = connection.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_order, a_order_detail, a_delivery_order>(query,
                        (order, detail, serial, ord, odetail) =>
                        {
                            order.a_delivery_order_detail = new List<a_delivery_order_detail>();
                            detail.a_delivery_order_serial = new List<a_delivery_order_serial>();
                            // For a left-join miss, ord is null and is replaced with an empty
                            // a_order. That keeps order.a_order non-null for the grouping step
                            // that reads a_order.a_order_detail.
                            if (odetail != null)
                                odetail.a_order = new a_order();
                            ord = ord ?? new a_order();
                            ord.a_order_detail = new List<a_order_detail>();


                            detail.a_delivery_order_serial.Add(serial);
                            if (odetail != null)
                                ord.a_order_detail.Add(odetail);

                            order.a_delivery_order_detail.Add(detail);


                            order.a_order = ord;

                            return order;
                        }, new { receivingId = receivingList.ItemSerialList.FirstOrDefault()?.OrderId }, commandTimeout: 300);

                        dlvry_header = orders.ToList();

                    });

                    // An empty query result is still a non-null list. It takes this path with no
                    // orders, and only a null list reports "Order/ orders not found".
                    if (dlvry_header != null)
                    {
                        // Merges the per-row copies by DeliveryOrderId. For example, order 7 with
                        // detail A holding serials s1 and s2, detail B holding s3, and one order
                        // detail arrives as 3 rows and leaves as one order with details A(s1, s2)
                        // and B(s3).
                        var orders = dlvry_header.GroupBy(x => x.DeliveryOrderId).Select(g =>
                        {
                            var order = g.First();
                            // Single is valid because the mapper gave each copy exactly one detail
                            // and one serial.
                            order.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList()
                                .GroupBy(a => a.DeliveryOrderDetailId)
                                .Select(v =>
                                {
                                    var a = v.First();
                                    a.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                                    return a;
                                }).ToList();

                            // Order details from all copies are flattened and reduced to one per
                            // OrderDetailId. Left-join misses contribute none.
                            order.a_order.a_order_detail = g.SelectMany(o => o.a_order.a_order_detail).ToList()
                                .GroupBy(n => n.OrderDetailId)
                                .Select(s => s.First()).ToList();

                            return order;
                        }).ToList();

                        foreach (var order in orders)
                        {
                            foreach (var detail in order.a_delivery_order_detail.ToList())
                            {
                                // Adds every entry of ItemSerialList whose DetailId matches this
                                // detail. For example, ReceivedQty 2 plus scans of Qty 3 and 1
                                // gives 6.
                                detail.ReceivedQty += receivingList.ItemSerialList.Where(x => x.DetailId == detail.DeliveryOrderDetailId).Sum(d => d.Qty);
                            }
                            // Dapper runs the UPDATE once for each element of the sequence,
                            // without a transaction.
                            connection.Execute("UPDATE a_delivery_order_detail SET ReceivedQty = @ReceivedQty WHERE DeliveryOrderDetailId = @DeliveryOrderDetailId", order.a_delivery_order_detail.Select(d => new { d.ReceivedQty, d.DeliveryOrderDetailId }));


                            // An order is complete when no detail has quantity left to receive.
                            // Qty 10 with ReceivedQty 10 or 12 counts as done, but 9 does not. The
                            // inner join guarantees at least one detail, so All is never true on
                            // an empty list.
                            if (order.a_delivery_order_detail.All(s => (s.Qty - s.ReceivedQty) <= 0))
                            {
                                order.IsReceived = true;
                                order.ReceivedBy = userId;
                                order.ReceivedDate = DateTime.Now;
                                connection.Execute("UPDATE a_delivery_order SET IsReceived = @IsReceived, ReceivedBy = @ReceivedBy, ReceivedDate = @ReceivedDate WHERE DeliveryOrderId = @DeliveryOrderId", new { order.IsReceived, order.ReceivedBy, order.ReceivedDate, order.DeliveryOrderId });
                                // Completion messages are collected in logDescription for this
                                // call.
                                logDescription.Add(
                                                    "Receiving order [" + order.DeliveryRefNo + "] received by " +
                                                    userName + "!");
                            }

                        }

                        // Wrong serials are recorded as invalid scans and reported by email. They
                        // do not take part in the serial and order updates above.
                        if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count > 0)
                        {
                            // Grouping by code and taking the first gives each distinct code once.
                            // Codes with no item master row simply find no match.
                            var itemmaster = connection.Query<a_item_master>("select * from a_item_master where Code in @Codes", new { Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }).ToList<a_item_master>();

                            var wrongserials = receivingList.WrongSerialList.ToList();
                            foreach (var wrongserial in wrongserials)
                            {
                                if (wrongserial.IsRfid == false)
                                {
                                    // A non-RFID wrong scan adds one invalid-scan row per unit, so
                                    // Qty 3 gives 3 rows. An RFID wrong scan adds exactly one row.
                                    for (int i = 0; i < wrongserial.Qty; i++)
                                    {

                                        // its and inwts are references to dapper_invalid_scan
                                        // itself, so the rows land in that shared list.
                                        List<a_invalid_scan> its = dapper_invalid_scan;

                                        // ItemMasterId is null when the code is not in itemmaster.
                                        // Serial holds the EPC value in both branches.
                                        its.Add(new a_invalid_scan { TranId = TransactionId, TranType = "VSFA Receiving", WarehouseId = receivingList.Warehouse.WarehouseId, ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? (int?)null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId, ItemMasterCode = wrongserial.ItemMasterCode, Serial = wrongserial.EpcNo, CreatedBy = userId, CreatedDate = DateTime.Now, ReceivingId = wrongserial.OrderId, IsNotified = false });

                                    }
                                }
                                else
                                {
                                    List<a_invalid_scan> inwts = dapper_invalid_scan;

                                    inwts.Add(new a_invalid_scan { TranId = TransactionId, TranType = "VSFA Receiving", WarehouseId = receivingList.Warehouse.WarehouseId, ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? (int?)null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId, ItemMasterCode = wrongserial.ItemMasterCode, Serial = wrongserial.EpcNo, CreatedBy = userId, CreatedDate = DateTime.Now, ReceivingId = wrongserial.OrderId, IsNotified = false });

                                }
                            }

                            List<InvalidScanModel> invalidScanModels = new List<InvalidScanModel>();
                            // The email lists one line per code with summed quantity. For example,
                            // wrong scans A×2, A×1 and B×1 list A with 3 and B with 1; a code with
                            // no item master row shows "Invalid SKU". The OrderId comes from the
                            // first wrong serial.
                            invalidScanModels.Add(new InvalidScanModel
                            {
                                OrderId = receivingList.WrongSerialList.FirstOrDefault().OrderId,
                                Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new InvalidItem
                                {
                                    SKU = d.FirstOrDefault().ItemMasterCode,
                                    Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                                    Qty = (int)d.Sum(f => f.Qty),
                                    ScannedDate = DateTime.Now
                                }).ToList()
                            });

                            // The email goes out before the invalid-scan rows are inserted below.
                            EmailHelper.SendInvalidScanEmail(compId, false, invalidScanModels);

                        }
                        // The branch depends only on whether any invalid-scan rows were built.
                        // With no wrong serials, the orders are read under locks; otherwise the
                        // scan rows are inserted.
                        if (dapper_invalid_scan.Count == 0)
                        {
                            using (DbTransaction transaction = connection.BeginTransaction())
                            {
                                DapperExtensions.pipeline.Execute(() =>
                                {
                                    // The guard skips the query when there are no orders. The
                                    // hinted read locks the order rows until the commit below, and
                                    // nothing in this block writes to the database.
                                    if (orders.Count > 0)
                                    {
                                        string query = @"
                                        /*LOCK_HINT_SERIALIZABLE*/
                                        SELECT * FROM a_delivery_order WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
                                        WHERE DeliveryOrderId IN @Ids
                                         /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";

                                        var order_array = connection.Query<a_delivery_order>(query, new { Ids = orders.Select(o => o.DeliveryOrderId).Distinct().ToArray() }, transaction, true);

                                        foreach (var order in order_array)
                                            order.DeliveryOrderId = orders.FirstOrDefault(x => x.DeliveryOrderId == order.DeliveryOrderId).DeliveryOrderId;
                                    }
                                });

                                transaction.Commit();
                            }

                        }
                        else
                        {
                            using (DbTransaction transaction = connection.BeginTransaction())
                            {

                                DapperExtensions.pipeline.Execute(() =>
                                {
                                    if (dapper_invalid_scan.Count > 0)
                                    {
                                        string insertSQLLog = @"INSERT INTO a_invalid_scan
                                        (ItemMasterId, ItemMasterCode, Serial, WrhsBinId, IsNotified, NotifiedDate, ReceivingId, PickingId, StockAdjustmentId, ReplenishmentId, WarehouseId, TranId, TranType, StockAdjustmentNo, CreatedBy, CreatedDate)
                                        VALUES(@ItemMasterId,@ItemMasterCode,@Serial,@WrhsBinId, @IsNotified,@NotifiedDate,@ReceivingId,@PickingId, @StockAdjustmentId,@ReplenishmentId,@WarehouseId,@TranId,@TranType,@StockAdjustmentNo, @CreatedBy,@CreatedDate);
                                    /* UNIQUE_GUID: " + Guid.NewGuid().ToString() + @"*/";
                                        // Dapper runs the INSERT once per list element in the
                                        // transaction. Columns the rows never set, such as
                                        // WrhsBinId or PickingId, are sent with their default
                                        // values.
                                        connection.Execute(insertSQLLog, dapper_invalid_scan, transaction);
                                    }
                                });

                                transaction.Commit();
                            }

                        }

                        // Success is reported once the writes above have run, before notifications
                        // and integration.
                        response.Success = true;
                        response.Message = "Serials have done receiving";

                        // Scans not flagged in the RFID branch. The Firebase local function reads
                        // this captured list.
                        var nonDuplicateSerials = receivingList.ItemSerialList.Where(x => x.IsDuplicate == false).ToList();

                        // The notification send is not awaited, so the response returns before it
                        // finishes and its exceptions do not reach the caller. The integration
                        // send completes before the connection is used again.
                        Task.Run(async () => await sendNotifFirebase()); //send notification to store keeper

                        // When integration is on, this call blocks until the movement post
                        // finishes. Its exceptions reach the caller through the finally block.
                        if (currentCompany.EnableIntegration)
                        {
                            SendToInventoryMovementAsync().GetAwaiter().GetResult(); //send to inventory movement
                        }

                        #region send email notification if receiving is finished
                        // Uses IsReceived as loaded or as set above. An order already marked
                        // received in the database therefore qualifies as well.
                        foreach (var receivedOrder in orders)
                        {
                            if (receivedOrder.IsReceived)
                            {
                                string doType = "Transfer In (Completed)";

                                // The email is sent only when the company has an active
                                // notification named "Transfer In (Completed)".
                                var@default = connection.QueryFirstOrDefault(
                                    "select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive = 1",
                                    new { Type = doType, compId = compId });

                                if (@default != null)
                                {
                                    EmailHelper.SendDODNMappedEmail(compId, receivedOrder.DeliveryOrderId, false, doType);
                                }
                            }
                        }
                        #endregion

                        #region Firebase
                        // Sends nothing unless the flag is on and at least one non-duplicate scan
                        // exists. For example, a "Po" scan with PickerUser P and OrderDocNo D
                        // gives the title "P completed receiving D".
                        async Task sendNotifFirebase()
                        {
                            if (receivingList.EnableWMSFirebaseNotification == true && nonDuplicateSerials != null && nonDuplicateSerials.Count > 0)
                            {
                                List<object> notif_list = new List<object>();

                                // Only the first scan's OrderType decides the notification kind:
                                // "Po", "Bin" or "Sales". Any other value leaves notif_list empty,
                                // and the empty list is still passed to sendBatchNotifFirebase.
                                if (nonDuplicateSerials.FirstOrDefault().OrderType == "Po")
                                {
                                    notif_list.Add(new
                                    {
                                        Type = "notification_wms_receive_done",
                                        UserIds = receivingList.ReceivingClerkUserIds,
                                        Warehouse = receivingList.Warehouse.WarehouseId,
                                        Message = $"{nonDuplicateSerials.FirstOrDefault().OrderType} " +
                                        $"{nonDuplicateSerials.FirstOrDefault().OrderDocNo}",
                                        Title = $"{nonDuplicateSerials.FirstOrDefault().PickerUser} " +
                                        (nonDuplicateSerials.FirstOrDefault().OrderType == "Po" ? "completed receiving" : "completed picking") +
                                        $" {nonDuplicateSerials.FirstOrDefault().OrderDocNo}"
                                    });
                                }

                                if (nonDuplicateSerials.FirstOrDefault().OrderType == "Bin")
                                {
                                    notif_list.Add(new
                                    {
                                        Type = "notification_wms_putaway_done",
                                        UserIds = receivingList.ReceivingClerkUserIds,
                                        Warehouse = receivingList.Warehouse.WarehouseId,
                                        Message = $"{nonDuplicateSerials.FirstOrDefault().OrderType} " +
                                        $"{nonDuplicateSerials.FirstOrDefault().WarehouseBinCode}",
                                        Title = $"{nonDuplicateSerials.FirstOrDefault().PickerUser} completed" +
                                        $" putaway {nonDuplicateSerials.FirstOrDefault().WarehouseBinCode}"
                                    });
                                }

                                if (nonDuplicateSerials.FirstOrDefault().OrderType == "Sales")
                                {
                                    notif_list.Add(new
                                    {
                                        Type = "notification_wms_issue_done",
                                        UserIds = receivingList.ReceivingClerkUserIds,
                                        Warehouse = receivingList.Warehouse.WarehouseId,
                                        Message = $"{nonDuplicateSerials.FirstOrDefault().OrderType} " +
                                        $"{nonDuplicateSerials.FirstOrDefault().OrderDocNo}",
                                        Title = $"{nonDuplicateSerials.FirstOrDefault().PickerUser} " +
                                        (nonDuplicateSerials.FirstOrDefault().OrderType == "Sales" ? "completed issuing" : "completed picking") +
                                        $" {nonDuplicateSerials.FirstOrDefault().OrderDocNo}"
                                    });
                                }

                                await firebaseHelper.sendBatchNotifFirebase(compId, notif_list);
                            }
                        }
                        #endregion

                        #region Get Serial Integration Data

                        // Builds an inventory movement for the first order and hands it to
                        // HttpConnector. This happens only when grn and grn_detail responses exist
                        // for its DeliveryRefNo.
                        async Task SendToInventoryMovementAsync()
                        {
                            List<MovementModel> movementModels = new List<MovementModel>();
                            List<a_item_serial> invMoveItemSerial = new List<a_item_serial>();
                            List<ItemMasterModel> itmMoveItemMaster = new List<ItemMasterModel>();
                            InventoryMovementModel invMove = new InventoryMovementModel();
                            // The lookups below that pass this transaction, and CreateTransaction,
                            // commit together at the end of this block.
                            using (DbTransaction transaction = connection.BeginTransaction())
                            {
                                // Uses the first order's DeliveryRefNo, so orders is expected to
                                // hold at least one order.
                                var getgrn = connection.QueryFirstOrDefault<a_http_response>("select * from a_http_response where DocNo = @DocNo and Method = @Method",
                                                                                        new
                                                                                        {
                                                                                            DocNo = orders.FirstOrDefault().DeliveryRefNo,
                                                                                            Method = "grn"
                                                                                        }, transaction);

                                if (getgrn != null)
                                {
                                    // Distinct item codes from the grn_detail responses. Only
                                    // order details with these codes go into the movement.
                                    var grnDetailCode = connection.Query<a_http_response>("select * from a_http_response where DocNo = @DocNo and Method = @Method", new { DocNo = orders.FirstOrDefault().DeliveryRefNo, Method = "grn_detail" }, transaction).Select(x => x.Code).Distinct().ToList<string>();

                                    if (grnDetailCode != null && grnDetailCode.Count > 0)
                                    {
                                        var item_master = connection.Query<a_item_master>("select * from a_item_master where Code in @Codes", new { Codes = orders.SelectMany(i => i.a_delivery_order_detail).Where(q => grnDetailCode.Contains(q.a_item_uom.a_item_master.Code)).Select(x => x.a_item_uom.a_item_master.Code) }, transaction);

                                        if (item_master != null)
                                        {
                                            foreach (var itm in orders.SelectMany(i => i.a_delivery_order_detail).Where(q => grnDetailCode.Contains(q.a_item_uom.a_item_master.Code)))
                                            {
                                                // Loads the serial rows tied to each matching detail
                                                // by ReceivingId equal to the DeliveryOrderId, plus
                                                // item master and UOM.
                                                invMoveItemSerial.AddRange(connection.Query<a_item_serial>("select * from a_item_serial where ReceivingId = @ReceivingId and ItemMasterId = @ItemMasterId and ItemUomId = @ItemUomId", new { ReceivingId = itm.DeliveryOrderId, ItemMasterId = itm.a_item_uom.a_item_master.ItemMasterId, ItemUomId = itm.ItemUomId }, transaction).ToList());
                                            }

                                            // Each serial becomes one ItemMasterModel. The item
                                            // master and user are read per field with QueryFirst,
                                            // which throws when a row is missing. ModifiedBy stays
                                            // null when UpdatedBy has no value.
                                            itmMoveItemMaster = invMoveItemSerial.Select(x => new ItemMasterModel
                                            {
                                                Code = connection.QueryFirst<a_item_master>("select * from a_item_master where ItemMasterId = @ItemMasterId", new { ItemMasterId = x.ItemMasterId }).Code,
                                                Description = connection.QueryFirst<a_item_master>("select * from a_item_master where ItemMasterId = @ItemMasterId", new { ItemMasterId = x.ItemMasterId }).Description,
                                                Barcode = connection.QueryFirst<a_item_master>("select * from a_item_master where ItemMasterId = @ItemMasterId", new { ItemMasterId = x.ItemMasterId }).Barcode,
                                                Serial = x.Serial,
                                                CreatedBy = connection.QueryFirst<a_user>("select * from a_user where UserId = @UserId", new { UserId = x.CreatedBy }).Username,
                                                CreatedDate = x.CreatedDate,
                                                ModifiedBy = x.UpdatedBy.HasValue ? connection.QueryFirst<a_user>("select * from a_user where UserId = @UserId", new { UserId = x.UpdatedBy.Value }).Username : null,
                                                ModifiedDate = x.UpdatedDate
                                            }).ToList();

                                            // DocNo comes from the first loaded serial's RefNo,
                                            // and RefDocNo from the first order's DeliveryRefNo.
                                            invMove.DocNo = invMoveItemSerial.FirstOrDefault().RefNo;
                                            invMove.DocDate = DateTime.Now;
                                            invMove.RefDocNo = orders.FirstOrDefault().DeliveryRefNo;
                                            invMove.MovementType = "Receive";
                                            invMove.DocType = "GOODSRECEIPT";
                                            invMove.TransactionDate = DateTime.Now;
                                            invMove.SourceWarehouse = itmMoveItemMaster.FirstOrDefault() != null ? itmMoveItemMaster.FirstOrDefault().Barcode : null;
                                            invMove.TargetWarehouse = receivingBin.Wrhs.Barcode;
                                            invMove.HdrNote = "";
                                            invMove.ItemMaster = itmMoveItemMaster;

                                            movementModels.Add(new MovementModel { inventoryMovement = invMove });
                                            // The serialized list is HTML-decoded before it is
                                            // wrapped as the request message.
                                            string jsonData = JsonConvert.toJson(movementModels);
                                            if (jsonData != null)
                                            {
                                                var requestJson = new request_json
                                                {
                                                    message = HttpUtility.HtmlDecode(jsonData),
                                                    integration_type = "VSFA_Receiving"
                                                };
                                                // The payload pairs the company Code with the
                                                // request_json wrapper for the AppUrl.WSERJ01S
                                                // endpoint.
                                                HttpConnector httpConnector = new HttpConnector(AppUrl.WSERJ01S, new
                                                {
                                                    companycode = currentCompany.Code,
                                                    request_json = requestJson
                                                });
                                                // Passes the same connection and transaction, so
                                                // whatever CreateTransaction writes commits with
                                                // this block.
                                                httpConnector.CreateTransaction(userId, connection, transaction);
                                            }
                                        }
                                    }
                                }
                                transaction.Commit();
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // Reached only when dlvry_header was never assigned.
                        response.Success = false;
                        response.Message = "Order/ orders not found";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Serials not found";
                }

            }
            finally
            {
                // Runs on every exit, including a lock timeout or any failed query, so the shared
                // connection is always disposed.
                if (connection != null)
                    connection.Dispose();
            }

            // The response is returned after the integration post and emails, though possibly
            // before the Firebase task ends.
            return response;

        }
    }
}
