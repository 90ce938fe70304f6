/*
 * Registers a batch of scanned serials against the open "Migration" receiving document of a
 * warehouse, and creates that document when none is open. It first loads the serial rows already
 * stored, the item masters, their base units and the open migration receiving with its details and
 * serial links. A loop then builds new records in memory. For each accepted scan it adds a
 * per-scan item serial linked to a receiving detail line for its item, and it adds the scan's
 * quantity to an item-level serial keyed by the item master code. The receiving graph and the
 * serial list are then bulk-upserted inside one transaction, and a background task pushes serial
 * lists to the sync layer per item master. The connection is opened at the start and disposed in
 * the finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System.Linq;
using System.Data.Entity.Core.Objects;
using System.Data.Common;
using Cyrivel.Core.V2.DeadlockResilience;
using Dapper;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns Success false with a message when no new serial could be built or when the
        /// lookup result is null; any exception from the queries or upserts propagates to the
        /// caller after the finally block disposes the connection.
        /// </summary>
        public static JsonBatchResponse RegisterSerial_P2(int compId, int userId, string userName, string ipAddress, JsonItemSerialList serialList)
        {
            var Logger = new Cyrivel.Core.V2.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "RegisterSerial",
                CompId = compId
            };
            var Company = StandardHelper.GetCompany(compId);
            // The connection comes from a new entity context but is then used only through Dapper,
            // so it must be opened explicitly before the first query.
            var connection = new CyrivelDataEntities().Database.Connection;

            JsonBatchResponse batchResponse = new JsonBatchResponse();
            try
            {
                // Opening goes through DapperExtensions.pipeline, the same wrapper used for the
                // serial lookup and both bulk upserts below.
                DapperExtensions.pipeline.Execute(delegate
                {
                    connection.Open();
                });

                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                DateTime PostingDate = DateTime.Today;
                var logDescription = new List<string>();

                a_receiving dapper_receiving_order = new a_receiving();
                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<SummaryModel> summaries = new List<SummaryModel>();

                List<long> rcvSerialIds = new List<long>();
                List<a_item_serial> result = null;

                // After-action callbacks are registered per entity type so that identity values
                // generated on insert or upsert flow down the object graph: receiving to its
                // details, detail to its serial links, and item serial to its serial links.
                var context = new DapperPlusContext(connection);
                context.Entity<a_receiving>().Identity(x => x.ReceivingId).AfterAction((DapperPlusActionKind ActionType, a_receiving x) =>
                {
                    if (ActionType == DapperPlusActionKind.Upsert || ActionType == DapperPlusActionKind.Insert)
                    {
                        x.a_receiving_detail.ToList().ForEach(s => s.ReceivingId = x.ReceivingId);
                    }
                });
                // Every inserted or upserted receiving serial id is collected into rcvSerialIds by
                // this callback.
                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId).AfterAction(delegate (DapperPlusActionKind ActionType, a_receiving_serial x)
                {
                    if (ActionType == DapperPlusActionKind.Upsert || ActionType == DapperPlusActionKind.Insert)
                    {
                        rcvSerialIds.Add(x.ReceivingSerialId);
                    }
                });
                context.Entity<a_receiving_detail>().Identity(x => x.ReceivingDetailId).AfterAction((DapperPlusActionKind ActionType, a_receiving_detail x) =>
                {
                    if (ActionType == DapperPlusActionKind.Upsert || ActionType == DapperPlusActionKind.Insert)
                    {
                        x.a_receiving_serial.ToList().ForEach(s => s.ReceivingDetailId = x.ReceivingDetailId);
                    }
                });
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction((DapperPlusActionKind ActionType, a_item_serial x) =>
                {
                    if (ActionType == DapperPlusActionKind.Upsert || ActionType == DapperPlusActionKind.Insert)
                    {
                        x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId);
                    }
                });

                var receivingBin = StandardHelper.GetStagingBinLocation(serialList.Warehouse.WarehouseId, true, false, false);

                DapperExtensions.pipeline.Execute(delegate
                {
                    // A single query finds existing rows for both kinds of key, the per-scan
                    // SerialNo and the item master code used as an item-level serial, with nulls
                    // and duplicates dropped. Scans (SerialNo "A1", code "X") and ("A2", "X")
                    // query for "A1", "A2" and "X".
                    result = connection.Query<a_item_serial>("select * from a_item_serial where Serial in @Serials",
                        new { Serials = serialList.ItemSerialList.Select(x => x.SerialNo).Concat(serialList.ItemSerialList.Select(x => x.ItemMasterCode)).Where(x => x != null).Distinct() }).ToList();
                });

                if (result != null)
                {
                    // Grouping by code and taking the first entry's code produces the distinct
                    // item master codes of the batch.
                    var itemmaster = connection.Query<a_item_master>("select * from a_item_master where Code in @Codes", new { Codes = serialList.ItemSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }).ToList();
                    // Only the base unit row of each item is loaded; new details and serials take
                    // their ItemUomId from it, or null when an item has none.
                    var itemUoms = connection.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @Ids and IsBase", new { Ids = itemmaster.Select(x => x.ItemMasterId).ToList() }).ToList();
                    // Each joined row gives its own header and detail objects, so every header
                    // holds exactly one detail and every detail holds at most one serial. The left
                    // join yields a null serial for a detail without links, and that detail then
                    // keeps an empty list. The regrouping below merges these rows back together.
                    var receiving = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(@"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where doctype = 'Migration' and !a.IsClosed and warehouseid = @Warehouse"
                            , (header, detail, serial) =>
                            {
                                header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                header.a_receiving_detail.Add(detail);

                                detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                if (serial != null)
                                {
                                    detail.a_receiving_serial.Add(serial);
                                }

                                return header;
                            }, new { Warehouse = serialList.Warehouse.WarehouseId }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                    a_receiving receivingRow = null;
                    int receivingDetailLineNo;
                    List<a_receiving_detail> receivingDetail;
                    if (receiving != null && receiving.Count > 0)
                    {
                        // Rows are merged by ReceivingId and then by ReceivingDetailId, and the
                        // serial links of one detail are gathered from its rows through Single. A
                        // detail whose first row had no serial keeps its empty list. When several
                        // open migration documents match, only the first group is used.
                        receivingRow = receiving.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            var group = g.First();
                            group.a_receiving_detail = g
                                                        .Select(p => p.a_receiving_detail.Single())
                                                        .GroupBy(a => a.ReceivingDetailId)
                                                        .Select(v =>
                                                        {
                                                            var detailGroup = v.First();
                                                            if (detailGroup.a_receiving_serial.Count > 0)
                                                            {
                                                                detailGroup.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                                            }

                                                            return detailGroup;
                                                        }).ToList();
                            return group;
                        }).FirstOrDefault();
                    }
                    else
                    {
                        // The new document's number is the count of all receiving rows in the
                        // table, not only migration ones. With 41 rows it becomes "Migration 41".
                        var mig_count = connection.ExecuteScalar<int>("select count(receivingid) from a_receiving");
                        receivingRow = new a_receiving()
                        {
                            ReceivingRefNo = "Migration " + mig_count.ToString(),
                            WarehouseId = serialList.Warehouse.WarehouseId,
                            DocType = "Migration",
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsActive = true,
                            CompanyId = compId,
                            UpdatedDate = DateTime.Now,
                            UpdatedBy = userId,
                        };
                    }

                    // New detail lines are numbered on from the existing count, one number per new
                    // detail, and each new detail joins the lookup list so later serials of its
                    // item reuse it.
                    receivingDetailLineNo = receivingRow.a_receiving_detail.Count;
                    // receivingDetail keeps every existing detail for lookups, while the document
                    // sent to the upsert gets an empty detail list. Only details touched by this
                    // batch are therefore written.
                    receivingDetail = receivingRow.a_receiving_detail.ToList();

                    dapper_receiving_order = receivingRow;
                    dapper_receiving_order.a_receiving_detail = new List<a_receiving_detail>();

                    foreach (var serial in serialList.ItemSerialList.ToList())
                    {
                        // Scans whose item master code has no loaded item master are skipped and
                        // logged.
                        if (itemmaster.Any(x => x.Code == serial.ItemMasterCode))
                        {
                            // The duplicate check compares the scan's SerialNo with the Serial
                            // values loaded above. A match skips the scan and logs it.
                            if (result.FirstOrDefault(x => x.Serial == serial.SerialNo) == null)
                            {
                                // The lookup covers existing details and those created earlier in
                                // this batch, so one item maps to one detail line on the document.
                                var receivingDetailExist = receivingDetail.FirstOrDefault(x => x.ItemMasterId == itemmaster.FirstOrDefault(m => m.Code == serial.ItemMasterCode).ItemMasterId);
                                if (receivingDetailExist == null)
                                {
                                    // A new detail starts with quantity 1 for the current scan.
                                    // With 3 existing details, the first new item gets LineNo 4
                                    // and the next one 5.
                                    receivingDetailExist = new a_receiving_detail()
                                    {
                                        ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                        ItemUomId = itemUoms.FirstOrDefault(u => u.ItemMasterId == itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId)?.ItemUomId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        IsActive = true,
                                        LineNo = ++receivingDetailLineNo,
                                        ReceivedQty = 1,
                                        GeneratedQty = 1,
                                        UpdatedDate = DateTime.Now,
                                        UpdatedBy = userId
                                    };

                                    dapper_receiving_order.a_receiving_detail.Add(receivingDetailExist);
                                    receivingDetail.Add(receivingDetailExist);
                                }
                                else
                                {
                                    // An existing detail is added to the upsert list on its first
                                    // scan in this batch. Later scans find it there and only raise
                                    // its counts. An existing detail with ReceivedQty 5 and two
                                    // new scans ends at 7.
                                    var receivingDetailCheck = dapper_receiving_order.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemmaster.FirstOrDefault(m => m.Code == serial.ItemMasterCode).ItemMasterId);
                                    if (receivingDetailCheck == null)
                                    {
                                        receivingDetailExist.GeneratedQty = receivingDetailExist.GeneratedQty + 1;
                                        receivingDetailExist.ReceivedQty = receivingDetailExist.ReceivedQty + 1;
                                        dapper_receiving_order.a_receiving_detail.Add(receivingDetailExist);
                                    }
                                    else
                                    {
                                        receivingDetailCheck.GeneratedQty = receivingDetailCheck.GeneratedQty + 1;
                                        receivingDetailCheck.ReceivedQty = receivingDetailCheck.ReceivedQty + 1;
                                        // The remove-then-add keeps a single instance of the
                                        // detail in the upsert list.
                                        dapper_receiving_order.a_receiving_detail.Remove(receivingDetailCheck);
                                        dapper_receiving_order.a_receiving_detail.Add(receivingDetailCheck);
                                    }
                                }

                                // The per-scan serial is keyed by EpcNo, takes the scanned
                                // quantity, is placed in the staging bin and is marked reserved.
                                var itemOuterSerial = new a_item_serial()
                                {
                                    //Unique
                                    Serial = serial.EpcNo,
                                    EncodedEPC = serial.EpcNo,
                                    Qty = serial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                    ItemUomId = itemUoms.FirstOrDefault(u => u.ItemMasterId == itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId)?.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    ReservedFlag = true
                                };

                                // The receiving serial is the link row between the new item serial
                                // and its detail. Through it the callbacks can copy both generated
                                // ids after insert.
                                var receiving_serial = new a_receiving_serial()
                                {
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = itemOuterSerial.ReceivedDate,
                                    ReceivedBy = userId,
                                    a_item_serial = itemOuterSerial,
                                    a_receiving_detail = receivingDetailExist,
                                    LastSyncedDate = DateTime.Now
                                };

                                // The link is attached on both sides. The entry taken back from
                                // the new serial's collection is the link just added, and it is
                                // appended to the detail so the detail's callback can set its
                                // ReceivingDetailId.
                                itemOuterSerial.a_receiving_serial.Add(receiving_serial);
                                receivingDetailExist.a_receiving_serial.Add(itemOuterSerial.a_receiving_serial.FirstOrDefault());

                                // The item-level serial uses the item master code as its Serial.
                                // When it already exists in the database, the scan's quantity is
                                // added to it and it is kept once in the upsert list.
                                var retInnerSerial = result.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);

                                if (retInnerSerial != null)
                                {
                                    retInnerSerial.Qty = retInnerSerial.Qty + serial.Qty;
                                    dapper_item_serial.Remove(retInnerSerial);
                                    dapper_item_serial.Add(retInnerSerial);
                                }
                                else
                                {
                                    // Otherwise a copy created earlier in this batch is reused.
                                    // Two qty-1 scans of code "X" with no stored "X" row create
                                    // "X" with Qty 1 and then raise it to 2.
                                    retInnerSerial = dapper_item_serial.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);

                                    if (retInnerSerial == null)
                                    {
                                        retInnerSerial = new a_item_serial()
                                        {
                                            Serial = serial.ItemMasterCode,
                                            EncodedEPC = serial.ItemMasterCode,
                                            Qty = serial.Qty,
                                            IsReceived = true,
                                            ReceivedBy = userId,
                                            ReceivedDate = DateTime.Now,
                                            BinId = receivingBin.BinId,
                                            ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                            ItemUomId = itemUoms.FirstOrDefault(u => u.ItemMasterId == itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId)?.ItemUomId,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            PrintedCount = 0,
                                            IsActive = true,
                                            a_bin = receivingBin,
                                            UpdatedDate = DateTime.Now
                                        };

                                        dapper_item_serial.Add(retInnerSerial);
                                    }
                                    else
                                    {
                                        retInnerSerial.Qty = retInnerSerial.Qty + serial.Qty;
                                        dapper_item_serial.Remove(retInnerSerial);
                                        dapper_item_serial.Add(retInnerSerial);
                                    }
                                }
                                // The per-scan serial is queued after the item-level one for the
                                // same upsert call.
                                dapper_item_serial.Add(itemOuterSerial);
                            }
                            else
                            {
                                logDescription.Add($"Serial: [{serial.SerialNo}] already registered!");
                            }
                        }
                        else
                        {
                            logDescription.Add($"Item Master: [{serial.ItemMasterCode}] not found!");
                        }
                    }

                    // Nothing is written unless at least one scan passed both checks. A batch made
                    // only of duplicates or unknown item codes ends in the "already registered"
                    // response.
                    if (dapper_item_serial.Count > 0)
                    {
                        // Both upserts run while one transaction is open. If either throws, the
                        // using block disposes the transaction without a commit, so it is rolled
                        // back, and the exception leaves the method.
                        using (DbTransaction transaction = connection.BeginTransaction())
                        {
                            DapperExtensions.pipeline.Execute(delegate
                            {
                                // The receiving document is upserted as a graph, carrying only the
                                // details and serial links added to it in this batch.
                                connection.BulkUpsert(dapper_receiving_order);
                            });
                            DapperExtensions.pipeline.Execute(delegate
                            {
                                // The serial list holds both the item-level and the per-scan item
                                // serials built in the loop.
                                connection.BulkUpsert(dapper_item_serial.ToList());
                            });

                            transaction.Commit();
                        }

                        batchResponse.Success = true;
                        batchResponse.Message = "Serials succesfully registered";

                        // The sync task is started without being awaited. The response returns
                        // before it finishes, and the caller never sees its failures.
                        Task.Run(async () =>
                        {
                            if (itemmaster.Count() > 0)
                            {
                                foreach (var i in itemmaster)
                                {
                                    // Each loaded item master gets one sync call with the staging
                                    // bin's code, its item code and the SerialNo values of all
                                    // scans for that code, whether or not those scans were
                                    // registered in this batch.
                                    var serialListByItemMaster = serialList.ItemSerialList.Where(x => x.ItemMasterCode == i.Code);
                                    WMSItemSerialListInfo _existData = new WMSItemSerialListInfo
                                    {
                                        LocationCodeList = new List<string> { receivingBin.Code },
                                        ItemMasterCodeList = new List<string> { i.Code },
                                        SerialList = serialListByItemMaster.Select(x => x.SerialNo).ToList(),
                                        CompanyId = compId,
                                        UserCode = userName
                                    };

                                    await Cyrivel.Sync.V2.Logics.SyncCore.Inventory.ItemSerialList(_existData);
                                }
                            }
                        });

                    }
                    else
                    {
                        // This response is returned when the loop produced no new serial.
                        batchResponse.Success = false;
                        batchResponse.Message = "Scanned serials already registered";
                    }
                }
                else
                {
                    // This branch runs only when the lookup left result null.
                    batchResponse.Success = false;
                    batchResponse.Message = "Serials not found";
                }

                return batchResponse;
            }
            finally
            {
                // The connection is disposed on every path, including the exceptions described
                // above.
                connection?.Dispose();
            }
        }
    }
}
