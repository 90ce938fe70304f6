/*
 * Records a batch of scanned EPC tags against a receiving order looked up by its order number, all
 * inside one ambient transaction. CreateReceivingOrder loads the existing order graph through a
 * multi-mapped join, or builds a new header, then adds or updates one detail line per item master
 * and a pair of serial rows per scanned tag. Identity and AfterAction mappings on the DapperPlus
 * context push each generated key down the object graph during one cascading BulkMerge. Inventory
 * summaries and serial transactions are then written on the same connection before the scope is
 * completed. The smaller helpers build a transaction scope with a raised maximum timeout, complete
 * a dependent transaction on a worker thread, and create a MySQL connection from the configured
 * connection string.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Transactions;
using MySql.Data.MySqlClient;
using IsolationLevel = System.Transactions.IsolationLevel;
using Z.Dapper.Plus;
using System.Configuration;
using System.Reflection;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a response with Success set only on the path that reaches trx.Complete. If any
        /// step throws, the exception leaves the method and the scope is disposed without Complete,
        /// so none of the writes made inside it are committed.
        /// </summary>
        public static async Task<JsonBatchResponse> CreateReceivingOrder(JsonItemSerialList receivingList, int userId, string userName, string ipAddress, int compId)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var company = StandardHelper.GetCompany(compId);

            // AsyncFlow is enabled so the ambient transaction stays attached across the awaits
            // below. The one-minute timeout covers the whole batch, including the bulk merge and
            // the inventory updates.
            using (var trx = new TransactionScope(TransactionScopeOption.Required,
                                    new TransactionOptions()
                                    {
                                        Timeout = TimeSpan.FromMinutes(1),
                                        IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
                                    },
                                    TransactionScopeAsyncFlowOption.Enabled))
            {
                // This one connection is shared by the Dapper query, the DapperPlus context and
                // both InventoryHelper calls, so all of their work runs under the same scope.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(conn))
                    {
                        //enable master-detail
                        #region Mapping

                        var detailId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // One timestamp is reused for the header, the detail lines and the serial
                        // rows, so every row written in this call carries the same created and
                        // received time.
                        var rcvDate = DateTime.Now;

                        // Filled by the AfterAction on a_receiving_serial with each generated
                        // ReceivingSerialId after a bulk insert or merge.
                        var rcvSerialIds = new List<long>();

                        // After the header is merged, its generated ReceivingId is copied onto
                        // every detail, so the following detail merge writes the correct foreign
                        // key.
                        context.Entity<a_receiving>().Identity(x => x.ReceivingId)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.BulkInsert || ActionType == DapperPlusActionKind.BulkMerge)
                                {
                                    x.a_receiving_detail.ToList().ForEach(s => s.ReceivingId = x.ReceivingId);
                                }
                            });

                        // The same key propagation one level down: each detail's new
                        // ReceivingDetailId goes onto its receiving serial rows before those rows
                        // are merged.
                        context.Entity<a_receiving_detail>().Identity(x => x.ReceivingDetailId)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.BulkInsert || ActionType == DapperPlusActionKind.BulkMerge)
                                {
                                    x.a_receiving_serial.ToList().ForEach(s => s.ReceivingDetailId = x.ReceivingDetailId);
                                }
                            });

                        context.Entity<a_item_serial>().Identity(x => x.ItemSerialId)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.BulkInsert || ActionType == DapperPlusActionKind.BulkMerge)
                                {
                                    x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId);
                                }
                            });

                        context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.BulkInsert || ActionType == DapperPlusActionKind.BulkMerge)
                                {
                                    rcvSerialIds.Add(x.ReceivingSerialId);
                                }
                            });

                        #endregion
                        // The staging bin's BinId is given to every new item serial. Its BinId and
                        // ZoneId also serve as both origin and destination in the transaction
                        // records built below.
                        var receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(receivingList.Warehouse.WarehouseId,true,false,false,false);

                        // Groups the scan by item master, so each group becomes one detail line.
                        // For example, five tags (three of item 10 and two of item 12) give two
                        // groups with counts 3 and 2. The query is deferred and is enumerated
                        // again at 178 and 271.
                        var groupedItems = receivingList.ItemSerialList.GroupBy(x => x.ItemMasterId);

                        a_receiving receivingOrder = null;

                        #region get PO header
                        // Dapper builds a fresh header object for every joined row, holding only
                        // that row's detail. The splitOn columns mark where each mapped object
                        // starts. Because of the LEFT JOIN, a detail with no serials still yields
                        // one row, with a null serial.
                        var data = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_vendor, a_item_master, a_item_serial, a_receiving>(
                                @"
                                    SELECT
                                        *
                                    FROM
                                        a_receiving a
                                            INNER JOIN
                                        a_receiving_detail b ON a.ReceivingId = b.ReceivingId
                                            LEFT JOIN
                                        a_receiving_serial c ON c.ReceivingDetailId = b.ReceivingDetailId
                                            INNER JOIN
                                        a_vendor d ON d.VendorId = a.VendorId
                                            INNER JOIN
                                        a_item_master e ON e.ItemMasterId = b.ItemMasterId
                                            LEFT JOIN
                                        a_item_serial f ON f.ItemSerialId = c.ItemSerialId
                                    WHERE
                                        a.ReceivingRefNo = @Order
                        ",
                                (header, detail, serial, vendor, itemmaster, itemserial) =>
                                {
                                    header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                    header.a_receiving_detail.Add(detail);
                                    header.a_vendor = vendor;
                                    detail.a_item_master = itemmaster;
                                    detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();

                                    // The serial is null when the detail has no serial rows. In
                                    // that case the detail's serial list stays empty.
                                    if (serial is not null)
                                    {
                                        serial.a_item_serial = itemserial;
                                        serial.a_receiving_detail = detail;
                                        detail.a_receiving_serial.Add(serial);
                                    }

                                    return header;
                                },
                                new
                                {
                                    Order = receivingList.OrderNo
                                },
                                splitOn: "ReceivingDetailId, ReceivingSerialId, VendorId, ItemMasterId, ItemSerialId").ToList();

                        if (data != null && data.Count > 0)
                        {
                            // Merges the per-row objects back into one graph. Each row's header
                            // holds exactly one detail, which .Single depends on. For example,
                            // detail A with two serials and detail B with none give three rows; A
                            // collects both serials and B keeps an empty list. If several headers
                            // share the order number, only the first group is kept.
                            receivingOrder = data.GroupBy(x => x.ReceivingId)
                                .Select(g =>
                                {
                                    var ordersGroup = g.First();
                                    ordersGroup.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v =>
                                    {
                                        var firstDetail = v.First();

                                        // Guards the .Single call below. A detail without serials
                                        // has one row and an empty list, and .Single would throw
                                        // on that empty list.
                                        if (firstDetail.a_receiving_serial.Count > 0)
                                        {
                                            firstDetail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                        }
                                        return firstDetail;
                                    }).ToList();
                                    return ordersGroup;
                                }).FirstOrDefault();
                        }
                        // No order was found under this order number, so a new header is created
                        // with a fixed VendorId and DocType. Its empty detail list is needed by
                        // the loop below.
                        if (receivingOrder is null)
                        {
                            // new receiving order
                            receivingOrder = new a_receiving()
                            {
                                CompanyId = compId,
                                WarehouseId = receivingList.Warehouse.WarehouseId,
                                VendorId = 1,
                                DocType = "Pairing",
                                ReceivingRefNo = receivingList.OrderNo,
                                IsActive = true,
                                CreatedDate = rcvDate,
                                CreatedBy = userId,
                                a_receiving_detail = new List<a_receiving_detail>()  // Initialize collection
                            };
                        }
                        else
                        {
                            // modify existing receiving order
                            receivingOrder.UpdatedDate = rcvDate;
                        }
                        #endregion

                        foreach (var item in groupedItems)
                        {
                            #region Detail
                            var lstDetail = receivingOrder.a_receiving_detail;
                            var detail = lstDetail.FirstOrDefault(x => x.ItemMasterId == item.Key);

                            if (detail is null)
                            {
                                detail = new a_receiving_detail()
                                {
                                    ItemMasterId = item.Key.Value,
                                    ItemUomId = item.FirstOrDefault().ItemUomId,
                                    Qty = item.Count(),
                                    ReceivedQty = 0,
                                    GeneratedQty = item.Count(),
                                    LineNo = lstDetail.Count > 0 ? lstDetail.LastOrDefault().LineNo + 1 : 1,
                                    IsActive = true,
                                    CreatedDate = rcvDate,
                                    CreatedBy = userId

                                };
                                // add if no existing receiving detail
                                lstDetail.Add(detail);
                            }
                            else
                            {
                                // For example, a line with Qty 4 and three new tags becomes Qty 7,
                                // and GeneratedQty grows the same way. ReceivedQty is reset to 0
                                // because the new serials are not yet received.
                                detail.Qty += item.Count();
                                detail.ReceivedQty = 0;
                                detail.GeneratedQty += item.Count();
                                detail.UpdatedDate = rcvDate;
                            }
                            #endregion

                            #region serial
                            // add serial number
                            foreach (var s in item)
                            {
                                // Each scan creates a new item serial placed in the staging bin,
                                // with both Serial and EncodedEPC set to the EPC. Nothing here
                                // looks for an EPC that already exists, so every scanned tag
                                // yields its own new row.
                                var itemSerial = new a_item_serial()
                                {
                                    Serial = s.EpcNo,
                                    EncodedEPC = s.EpcNo,
                                    Qty = 1,
                                    IsReceived = false,
                                    ReceivedBy = userId,
                                    ReceivedDate = rcvDate,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = s.ItemMasterId,
                                    ItemUomId = s.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = rcvDate,
                                    PrintedCount = 0,
                                    IsActive = true
                                };

                                // The link row refers to both its item serial and its detail. The
                                // merge reaches it through the detail, and the transaction list at
                                // 259 reads ItemMasterId through that detail reference.
                                var rcvDetailSerial = new a_receiving_serial
                                {
                                    Qty = 1,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = false,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = rcvDate,
                                    ReceivedBy = userId,
                                    a_item_serial = itemSerial,
                                    a_receiving_detail = detail
                                };

                                // The link row goes into both lists. The merge at 252 reaches link
                                // rows through the detail, while the AfterAction at 68 copies
                                // ItemSerialId through the item serial's list.
                                itemSerial.a_receiving_serial.Add(rcvDetailSerial);
                                detail.a_receiving_serial.Add(rcvDetailSerial);
                            }
                            #endregion
                        }

                        // Merges the header first, then its details, then for each detail its item
                        // serials and its receiving serials. Rows that already have keys are
                        // updated and the rest are inserted. The AfterAction mappings set the
                        // foreign keys between these levels.
                        context.BulkMerge(receivingOrder).ThenBulkMerge(x => x.a_receiving_detail).AlsoBulkMerge(x => x.a_receiving_serial.Select(s => s.a_item_serial), x => x.a_receiving_serial);

                        // This projection is deferred. It reads ReceivingSerialId and ItemSerialId
                        // only when the helper enumerates it, and by that point the merge above
                        // has filled them in.
                        var transList = receivingOrder.a_receiving_detail
                        .SelectMany(x => x.a_receiving_serial)
                        .Select(y => new TransactionModel()
                        {
                            ItemSerialId = y.ItemSerialId,
                            ItemMasterId = y.a_receiving_detail.ItemMasterId,
                            TransactionId = y.ReceivingSerialId,
                            IsReceivingSerial = true,
                            Qty = 1,
                            TransactionType = TransactionType.Receiving,
                            WarehouseId = receivingList.Warehouse.WarehouseId,

                            OriginBin = receivingBin.BinId, DestinationBin = receivingBin.BinId,
                            OriginZone = receivingBin.ZoneId, DestinationZone = receivingBin.ZoneId,
                            OriginWarehouse = receivingList.Warehouse.WarehouseId, DestinationWarehouse = receivingList.Warehouse.WarehouseId
                        });

                        // Refreshes the summary once per scanned item group for the staging bin.
                        // It runs on the shared connection, so it belongs to the same transaction.
                        InventoryHelper.UpdateSummary2(groupedItems.Select(x => new SummaryModel() { ItemMasterId = x.Key, ItemUomId = x.FirstOrDefault().ItemUomId, Bin = receivingBin}), compId, conn);
                        // A new timestamp string is formatted here as the reference, separate from
                        // the detailId built earlier.
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(DateTime.Now.ToString("yyyyMMddHHmmssfff"), transList, userId, userName, ipAddress, compId, TransactionType.Receiving, conn);

                        resp.Success = true;
                        resp.Message = "Successfully received!";
                        // Marks the scope as complete only after every write has succeeded. The
                        // commit happens when the scope is disposed at the end of the using block.
                        trx.Complete();
                    }

                }
            }

            return resp;
        }

        /// <summary>
        /// Writes the named non-public static fields of TransactionManager before creating the
        /// scope, so that the requested timeout is not capped by the default maximum. The change is
        /// process-wide and affects every later transaction. RequiresNew starts its own transaction
        /// even when an ambient one exists.
        /// </summary>
        private static TransactionScope CreateTransactionScope(TimeSpan timeout)
        {
            // Forcibly set the .NET Framework defaults
            // These fields are used internally by TransactionScope
            SetTransactionManagerField("s_cachedMaxTimeout", true);
            // This is the same TimeSpan that is passed in as Timeout below.
            SetTransactionManagerField("s_maximumTimeout", timeout);

            // Create TransactionScope
            var options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadUncommitted,
                Timeout = timeout
            };
            // IsolationLevel here resolves to System.Transactions through the using alias at the
            // top of the file.
            return new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled);
        }

        private static void SetTransactionManagerField(string fieldName, object value)
        {
            // GetField returns null when no field by that name exists, and in that case SetValue
            // throws a NullReferenceException.
            typeof(TransactionManager).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        /// <summary>
        /// Takes an object so that it fits a thread-start delegate, and the cast throws if the
        /// object is not a DependentTransaction. It completes a scope joined to the dependent
        /// transaction and then completes the dependent transaction itself, which lets the root
        /// transaction go ahead.
        /// </summary>
        private static void WorkerThread(object transaction)
        {
            var dependentTransaction = (DependentTransaction)transaction;

            Thread.Sleep(1000);
            using (var ts = new TransactionScope(dependentTransaction))
            {
                ts.Complete();
            }

            dependentTransaction.Complete();
        }

        internal static MySqlConnection GetConnection()
        {
            // A missing CyrivelDataEntities entry makes the indexer return null, and ToString then
            // throws.
            var connectionString = ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();
            
            // Check if the connection string is in metadata format
            if (connectionString.ToLower().StartsWith("metadata="))
            {
                // Convert EF-style connection string to a plain ADO.NET connection string
                var entityConnectionStringBuilder = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(connectionString);
                
                // Get the actual provider connection string (raw ADO.NET string)
                connectionString = entityConnectionStringBuilder.ProviderConnectionString;
            }
            
            // Create and return MySqlConnection using the converted or original connection string
            return new MySqlConnection(connectionString);
        }
    }
}
