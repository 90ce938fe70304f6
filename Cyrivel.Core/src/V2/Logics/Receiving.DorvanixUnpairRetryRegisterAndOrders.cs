/*
 * Unpairs received serials from a receiving order, registers new serial records in the warehouse
 * staging bin, and lists the open receiving or transfer orders a warehouse can receive against.
 * The unpair path runs in this order: it resolves the staging bin, loads the selected serials,
 * deactivates them, rebuilds the order graph from a flat join, recomputes each detail's
 * GeneratedQty, and bulk-updates the order. After that it hands follow-up processing and logging
 * to a background task. Both register methods build a_item_serial rows in memory, bulk-insert them
 * on one connection and echo the generated ids back to the caller. The order lookup picks SQL by
 * document type and outlet flag, and merges manual receivings into some results.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns success only after both database commits have happened; the inter-company
        /// processing and the log entry run later on a separate task, so the response does not wait
        /// for them or report their failures.
        /// </summary>
        public static async Task<JsonBatchResponse> UpdateDorvanixUnPairSerials_Retry(a_company company, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();
            // Holds the controller, action, client and user details that SystemHelper.constructLog
            // folds into the log description written at the end.
            var Logger = new LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "UpdateDorvanixUnPairSerials", CompId = company.CompanyId };
            // The connection comes from a fresh CyrivelDataEntities context and is disposed when
            // the method returns, so every query, transaction and bulk update below shares this
            // one connection.
            using var connection = new CyrivelDataEntities().Database.Connection;
            {
                DapperExtensions.pipeline.Execute(() =>
                {
                    // Opening only when not already open lets the same guard run again through the
                    // pipeline without throwing on an open connection.
                    if (connection.State != ConnectionState.Open) connection.Open();
                });
                // A millisecond timestamp such as 20240101093015123 that tags this call's log
                // description.
                var TransactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var CurrentDate = System.DateTime.Today;
                List<string> logDescription = new List<string>();

                List<a_receiving> dapper_Receiving = new List<a_receiving>();
                List<a_receiving_serial> dapper_ReceivingSerial = new List<a_receiving_serial>();
                a_item_serial[] serials = null;

                List<TransactionModel> transactions = new List<TransactionModel>();
                List<a_system_log> logs = new List<a_system_log>();

                // Without a staging bin the method changes nothing and falls through to the
                // "Receiving bin not found" response.
                var receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(receivingList.Warehouse.WarehouseId, true);
                if (receivingBin != null)
                {
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        // Only the first ReceivedDetail entry's selected serials are looked up;
                        // selections in any later detail are not part of this query.
                        serials = connection.Query<a_item_serial>("select * from a_item_serial where itemserialid in @param", new
                        {
                            param = receivingList.ReceivedDetail.Select(y => y.ItemSerialList.Where(y => y.IsSelected).Select(y => y.ItemSerialId)).FirstOrDefault().ToArray()
                        }).ToArray();
                    });
                    // An empty result means none of the selected ids matched a row, and the method
                    // stops before any update.
                    if (serials == null || serials.Count() == 0)
                    {
                        resp.Success = false;
                        resp.Message = "Scanned serials are not active";
                    }
                    else if (serials != null && serials.Count() != receivingList.ItemSerialList.Count)
                    {
                        resp.Success = false;
                        resp.Message = "Scanned serials doesn't match selected detail";
                    }
                    else
                    {
                        // The deactivation is committed in its own transaction before the order is
                        // reloaded, so the reload below already sees these serials as inactive.
                        using (DbTransaction transaction = connection.BeginTransaction())
                        {
                            // Both statements run as one batch and share the same id array, so the
                            // master serial row and its receiving link are switched off together.
                            var Sql = "update a_item_serial set IsActive = b'0' where ItemSerialId in @Serials;" +
                                    @"update a_receiving_serial set IsActive = b'0' where ItemSerialId in @Serials";
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                // Ids come from ItemSerialList, not from the looked-up rows, which
                                // is why the count check above must pass first.
                                connection.Execute(Sql, new { Serials = receivingList.ItemSerialList.Select(x => x.ItemSerialId).ToArray() }, commandTimeout: 300);
                            });
                            transaction.Commit();
                        }

                        // Dapper maps each joined row into a new header, detail and optional
                        // serial, so the result holds one header per row rather than one per
                        // order; the grouping below merges them.
                        var order = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(@"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid 
                                                                                                                        left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid
                                                                                                                        where a.receivingid = @Order and b.IsActive",
                        (header, detail, serial) =>
                        {
                            // Each row's header receives exactly the one detail from that row,
                            // which the later Single() call depends on.
                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                            header.a_receiving_detail.Add(detail);
                            // The left join yields a null serial for a detail with no serial rows;
                            // that detail keeps no serial list here.
                            if (serial != null)
                            {
                                detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                detail.a_receiving_serial.Add(serial);
                            }
                            return header;
                        }, new { Order = receivingList.OrderId }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                        // Rebuilds a single order graph from the per-row headers; for example
                        // detail D1 with serials S1 and S2 plus detail D2 with none gives three
                        // rows, which become one header holding D1 with S1 and S2, and D2.
                        var receivingOrder = order.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            // The first row's header stands for the whole order; header fields are
                            // the same on every row of one ReceivingId.
                            var group = g.First();
                            group.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v => {
                                var a = v.First();
                                // Serials are regathered only when the first row of that detail
                                // carried one, taking the single serial from every row of the same
                                // ReceivingDetailId.
                                if (a.a_receiving_serial.Count > 0) a.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                return a;
                            }).ToList();
                            return group;
                        }).FirstOrDefault();

                        receivingOrder.a_receiving_detail.ToList().ForEach(x =>
                        {
                            // GeneratedQty counts only serials still active after the
                            // deactivation; for example S1 and S2 with Qty 1 each, with S2 just
                            // unpaired, give 1.
                            x.GeneratedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                        });

                        // A second transaction, separate from the deactivation, so the serials
                        // stay deactivated even if this update fails.
                        using (DbTransaction transaction = connection.BeginTransaction())
                        {
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                receivingOrder.UpdatedBy = userId;
                                receivingOrder.UpdatedDate = System.DateTime.Now;
                                // Z.Dapper.Plus updates the header and then its detail list in the
                                // same transaction, carrying the new GeneratedQty values and the
                                // updater stamp.
                                transaction.BulkUpdate(receivingOrder).AlsoBulkUpdate(x => x.a_receiving_detail);
                            });

                            transaction.Commit();
                        }
                        _ = Task.Run(async () =>
                         {
                             // An empty or missing InterCompany setting counts as "False"; any
                             // other value goes to Convert.ToBoolean, which throws on text that is
                             // not a boolean.
                             if (Convert.ToBoolean(!string.IsNullOrEmpty(ConfigurationManager.AppSettings[Constants.InterCompany])
                       ? ConfigurationManager.AppSettings[Constants.InterCompany] : "False"))
                             {
                                 // The processor is disposed after the single ProcessReceiving
                                 // call in this block.
                                 using var processor = new ReceivingImpl(company, "Receiving");
                                 // The document is built from the reloaded order plus the serials
                                 // loaded before deactivation, so it describes the serials that
                                 // were unpaired.
                                 await processor.ProcessReceiving(DocumentHelper.constructReceiving(company, receivingOrder, serials, true, true, false));
                             }
                             // The log entry is queued even when inter-company processing is off,
                             // and RefId links it to the order.
                             await new a_system_log_handler().EnqueueAsync(new a_system_log
                             {
                                 ClientIP = Logger.ClientIP,
                                 TransactedDate = System.DateTime.Now,
                                 CompanyId = company.CompanyId,
                                 RefId = receivingOrder.ReceivingId,
                                 Sync = false,
                                 Description = SystemHelper.constructLog(TransactionId, Logger, receivingList),
                                 TransactedBy = userName,
                                 Exceptions = company.CloudApp && ConfigurationManager.AppSettings.Get("EnableCloudSync").ToBool() ? "PARTIALLY-HOOKED" : null
                             });
                         });
                        resp.Success = true;
                        resp.Message = "Scanned serials un-paired successfully";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Receiving bin not found";
                }

                return resp;
            }
        }

        /// <summary>
        /// Registers one new serial for each entry in serialList.ItemSerialList and returns the
        /// stored rows with their database ids.
        /// </summary>
        public static JsonBatchResponse DorvanixRegister(int compId, int userId, string userName, string ipAddress, JsonItemSerialList serialList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "RegisterSerial", CompId = compId };
            var comp = StandardHelper.GetCompany(compId);
            var TransactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
            var CurrentDate = System.DateTime.Today;
            List<string> logDescription = new List<string>();
            a_receiving receiving = new a_receiving();
            List<a_item_serial> dapper_item_serial = new List<a_item_serial>();

            List<TransactionModel> transactions = new List<TransactionModel>();
            List<SummaryModel> summaries = new List<SummaryModel>();
            List<long> syncSerials = new List<long>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                DapperExtensions.pipeline.Execute(() =>
                {
                    if (connection.State != ConnectionState.Open) connection.Open();
                });

                // Declaring ItemSerialId as the identity lets BulkInsert copy each generated key
                // back onto the in-memory objects, which the SyncSerial list at the end reads.
                var context = new DapperPlusContext(connection);
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);

                // The bin lookup and item query run unchecked, so both must return a row for the
                // loop below to build serials.
                var receivingBin = StandardHelper.GetStagingBinLocation(serialList.Warehouse.WarehouseId, true);

                // Takes whichever active item master the database returns first; with no filter or
                // ordering, every new serial is tied to that same record.
                var item = connection.QueryFirstOrDefault<a_item_master>("select * from a_item_master where isactive");

                foreach (var d in serialList.ItemSerialList.ToList())
                {
                    // The scanned EpcNo serves as both Serial and EncodedEPC, and each serial is
                    // marked received into the staging bin with quantity 1.
                    a_item_serial receivingSerial = new a_item_serial
                    {
                        Serial = d.EpcNo,
                        EncodedEPC = d.EpcNo,
                        Qty = 1,
                        IsReceived = true,
                        ReceivedBy = userId,
                        ReceivedDate = System.DateTime.Now,
                        BinId = receivingBin.BinId,
                        ItemMasterId = item.ItemMasterId,
                        ItemUomId = item.ItemMasterId,
                        CreatedBy = userId,
                        CreatedDate = System.DateTime.Now,
                        PrintedCount = 0,
                        IsActive = true,
                        UpdatedDate = System.DateTime.Now,
                    };
                    dapper_item_serial.Add(receivingSerial);
                }
                // An empty input skips the transaction, yet the method still reports success with
                // an empty SyncSerial list.
                if (dapper_item_serial.Count > 0)
                {
                    using (DbTransaction transaction = connection.BeginTransaction())
                    {
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            _ = context.BulkInsert(dapper_item_serial);
                        });
                        transaction.Commit();
                    }
                }
            }
            // Built after the connection is disposed, from the in-memory rows whose ItemSerialId
            // values were filled in by the bulk insert.
            resp.SyncSerial = dapper_item_serial.Select(g => new JsonSyncItemSerialPelvilix { EncodedEPC = g.EncodedEPC, ItemSerialId = g.ItemSerialId, ItemMasterId = g.ItemMasterId, WarehouseId = serialList.Warehouse.WarehouseId }).ToList();
            resp.Message = "Serials successfully registered";
            resp.Success = true;
            return resp;
        }

        /// <summary>
        /// Generates TotalSerials new serials with sequential placeholder numbers rather than
        /// taking scanned EPCs; the rest matches DorvanixRegister.
        /// </summary>
        public static JsonBatchResponse DorvanixRegisterManual(int compId, int userId, string userName, string ipAddress, JsonItemSerialList serialList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "RegisterSerial", CompId = compId };
            var comp = StandardHelper.GetCompany(compId);
            var TransactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
            var CurrentDate = System.DateTime.Today;
            List<string> logDescription = new List<string>();
            a_receiving receiving = new a_receiving();
            List<a_item_serial> dapper_item_serial = new List<a_item_serial>();

            List<TransactionModel> transactions = new List<TransactionModel>();
            List<SummaryModel> summaries = new List<SummaryModel>();
            List<long> syncSerials = new List<long>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                DapperExtensions.pipeline.Execute(() =>
                {
                    if (connection.State != ConnectionState.Open) connection.Open();
                });

                var context = new DapperPlusContext(connection);
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);

                var receivingBin = StandardHelper.GetStagingBinLocation(serialList.Warehouse.WarehouseId, true);
                var item = connection.QueryFirstOrDefault<a_item_master>("select * from a_item_master where isactive");
                // The numbering starts from the current row count of a_item_serial, not from the
                // highest existing id.
                var current_id = connection.ExecuteScalar<int>("select count(itemserialid) from a_item_serial");


                // A TotalSerials of zero or less makes no rows, and the method then returns
                // success with nothing inserted.
                for (int x = 0;x < serialList.TotalSerials; x ++)
                {
                    // The counter goes up before use; for example a count of 41 makes the first
                    // serial PAD000000042 (PAD padded to ten characters, then 42) and the next
                    // PAD000000043.
                    current_id ++;
                    a_item_serial receivingSerial = new a_item_serial
                    {
                        Serial = "PAD".PadRight(10, '0') + current_id.ToString(),
                        EncodedEPC = "PAD".PadRight(10, '0') + current_id.ToString(),
                        Qty = 1,
                        IsReceived = true,
                        ReceivedBy = userId,
                        ReceivedDate = System.DateTime.Now,
                        BinId = receivingBin.BinId,
                        ItemMasterId = item.ItemMasterId,
                        ItemUomId = item.ItemMasterId,
                        CreatedBy = userId,
                        CreatedDate = System.DateTime.Now,
                        PrintedCount = 0,
                        IsActive = true,
                        UpdatedDate = System.DateTime.Now,
                    };
                    dapper_item_serial.Add(receivingSerial);
                }
                if (dapper_item_serial.Count > 0)
                {
                    using (DbTransaction transaction = connection.BeginTransaction())
                    {
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            _ = context.BulkInsert(dapper_item_serial);
                        });
                        transaction.Commit();
                    }
                }
            }
            // The same id echo as in DorvanixRegister, using the placeholder EPCs generated above.
            resp.SyncSerial = dapper_item_serial.Select(g => new JsonSyncItemSerialPelvilix { EncodedEPC = g.EncodedEPC, ItemSerialId = g.ItemSerialId, ItemMasterId = g.ItemMasterId, WarehouseId = serialList.Warehouse.WarehouseId }).ToList();
            resp.Message = "Serials successfully registered";
            resp.Success = true;
            return resp;
        }

        /// <summary>
        /// Get Dorvanix receiving orders based on type
        /// type: ASN, RETURN, PO, STO, GI
        /// </summary>
        /// <param name="type">ASN, RETURN, PO, STO, GI</param>
        public static async Task<List<JsonOrder>> GetDorvanixReceivingOrders2(int warehouseId, string type, bool isOutlet)
        {
            // Type strings that match no case for the chosen outlet flag fall through both
            // switches and return this empty list.
            List<JsonOrder> orders = new List<JsonOrder>();
            // The connection is never opened here; Dapper opens a closed connection for each query
            // and closes it again afterward.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Outside outlets only ASN and RETURN are handled; inside outlets only PO, STO and
                // GI are handled.
                if (!isOutlet)
                {
                    switch (type)
                    {
                        case "ASN":
                            // An ASN order is listed when its header is open and at least one
                            // active detail still has Qty above ReceivedQty; GROUP BY collapses
                            // the matching details to one row per order.
                            string queryAsn =
                                @"     
                                                        SELECT
                                                            rcv.ReceivingId AS OrderId,
                                                            rcv.ReceivingRefNo AS OrderNo
                                                        FROM a_receiving rcv
                                                        INNER JOIN a_receiving_detail rdtl
                                                            ON rcv.ReceivingId = rdtl.ReceivingId
                                                        WHERE rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled
                                                            AND rcv.WarehouseId = @Warehouse AND rcv.DocType = 'ASN'
                                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                                        GROUP BY rcv.ReceivingId
                            ";
                            // Assignment replaces the empty list outright, since ASN is the only
                            // source for this type.
                            orders = (await connection.QueryAsync<JsonOrder>(queryAsn, new { Warehouse = warehouseId }).ConfigureAwait(false)).ToList();
                            break;

                        case "RETURN":
                            // Returns delivery orders from RDO or STO transfers issued to this
                            // warehouse and not yet fully received, one row per delivery order.
                            string queryRdoRecv =
                                @"
                                                        SELECT
                                                            dord.DeliveryOrderId AS OrderId,
                                                            dord.DeliveryRefNo AS OrderNo
                                                        FROM a_order ord
                                                        INNER JOIN a_delivery_order dord
                                                            ON ord.OrderId = dord.OrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
                                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse AND ord.DocType IN ('RDO', 'STO')
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                            ";

                            // manual receiving auto approve
                            string queryAsnManual =
                               @"     
                                                        SELECT
                                                            rcv.ReceivingId AS OrderId,
                                                            rcv.ReceivingRefNo AS OrderNo,
                                                            true AS IsManual
                                                        FROM a_receiving rcv
                                                        INNER JOIN a_receiving_detail rdtl
                                                            ON rcv.ReceivingId = rdtl.ReceivingId
                                                        WHERE rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled
                                                            AND rcv.WarehouseId = @Warehouse AND rcv.DocType = 'MANUAL-ASN'
                                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                                        GROUP BY rcv.ReceivingId
                            ";
                            // Manual ASN receivings are added first with IsManual set true, so
                            // callers can tell them apart from the transfer rows appended after.
                            var getAsnManual = await connection.QueryAsync<JsonOrder>(queryAsnManual, new { Warehouse = warehouseId }).ConfigureAwait(false);
                            orders.AddRange(getAsnManual.ToList());

                            orders.AddRange((await connection.QueryAsync<JsonOrder>(queryRdoRecv, new { Warehouse = warehouseId }).ConfigureAwait(false)).ToList());

                            break;
                    }
                }
                else
                {
                    switch (type)
                    {
                        case "PO":
                            string queryPo =
                                @"     
                                                        SELECT
                                                            rcv.ReceivingId AS OrderId,
                                                            rcv.ReceivingRefNo AS OrderNo
                                                        FROM a_receiving rcv
                                                        INNER JOIN a_receiving_detail rdtl
                                                            ON rcv.ReceivingId = rdtl.ReceivingId
                                                        WHERE rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled
                                                            AND rcv.WarehouseId = @Warehouse AND rcv.DocType = 'PO'
                                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                                        GROUP BY rcv.ReceivingId
                            ";
                            // PO uses the same open-order and outstanding-quantity rule as ASN,
                            // restricted to DocType PO.
                            orders = (await connection.QueryAsync<JsonOrder>(queryPo, new { Warehouse = warehouseId }).ConfigureAwait(false)).ToList();

                            break;

                        case "STO":
                        case "GI":
                            // STO and GI share one query, and @DocType receives the matched type
                            // text, so each type lists only transfers of its own document type.
                            string queryGi =
                                @"
                                                        SELECT 
                                                            dord.DeliveryOrderId AS OrderId,
                                                            CONCAT(dord.DeliveryRefNo) AS OrderNo
                                                        FROM
                                                            a_order ord
                                                                INNER JOIN
                                                            a_delivery_order dord ON ord.OrderId = dord.OrderId
                                                                INNER JOIN
                                                            a_delivery_order_detail ddtl ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE
                                                            ord.IsTransfer AND ord.IsActive
                                                                AND ord.IsIssued
                                                                AND NOT ord.IsClosed
                                                                AND NOT ord.IsCancelled
                                                                AND ord.DestinationWarehouseId = @Warehouse
                                                                AND ord.DocType = @DocType
                                                                AND dord.IsTransfer
                                                                AND dord.IsActive
                                                                AND dord.IsIssued
                                                                AND NOT dord.IsReceived
                                                                AND NOT dord.IsClosed
                                                                AND NOT dord.IsCancelled
                                                                AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                            ";
                            // AddRange is used because the GI branch below may append more rows to
                            // the same list.
                            orders.AddRange((await connection.QueryAsync<JsonOrder>(queryGi, new { Warehouse = warehouseId, DocType = type }).ConfigureAwait(false)).ToList());
                            // Only GI also pulls manual receivings of type MANUAL-GI; the STO case
                            // skips this block.
                            if (type.Trim().ToUpper() == "GI")
                            {
                                string queryAsnManual =
                                   @"     
                                            SELECT
                                                rcv.ReceivingId AS OrderId,
                                                rcv.ReceivingRefNo AS OrderNo,
                                                true AS IsManual
                                            FROM a_receiving rcv
                                            INNER JOIN a_receiving_detail rdtl
                                                ON rcv.ReceivingId = rdtl.ReceivingId
                                            WHERE rcv.IsActive AND NOT rcv.IsReceived AND NOT rcv.IsClosed AND NOT rcv.IsCancelled
                                                AND rcv.WarehouseId = @Warehouse AND rcv.DocType = 'MANUAL-GI'
                                                AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                            GROUP BY rcv.ReceivingId
                                ";
                                var getAsnManual = await connection.QueryAsync<JsonOrder>(queryAsnManual, new { Warehouse = warehouseId }).ConfigureAwait(false);

                                // The manual GI receivings follow the transfer orders and carry
                                // IsManual true.
                                orders.AddRange(getAsnManual.ToList());
                            }
                            break;
                    }
                }
            }

            // The list is returned after the connection is disposed; each row holds only an order
            // id, an order number and, for manual receivings, the IsManual flag.
            return orders;
        }
    }
}
