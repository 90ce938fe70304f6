/*
 * Records a receiving order and its serials in the database, updates stock transactions and
 * per-item bin summaries, and, in most overloads, reports the receipt to an external system
 * through PelvilixAPI. Each overload follows the same order of steps. First it gets a connection,
 * opening one when none is passed. Next it builds new a_item_serial rows and bulk-merges the
 * order, its detail lines and their receiving serials through a DapperPlusContext. It then turns
 * the stored receiving serials into TransactionModel entries and groups the scanned serials by
 * ItemMasterId into SummaryModel entries. The stock, summary and log helpers run last, and a
 * connection the method opened itself is disposed.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync.Helpers;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using eSync = Cyrivel.Sync.Helpers.Enumerator;
using Logger = Cyrivel.Core.V2.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Receives decoded serials against the order's bin, order.a_bin, and does not call the
        /// external integration. The same decodedSerials list drives both the new a_item_serial
        /// rows and the summaries, so every serial is counted even if its EPC repeats.
        /// </summary>
        public static async Task ProcessCreateNormal(List<JsonItemSerial> decodedSerials, a_receiving order, eSync.Status orderStatus, int userId, string userName, string ipAddress, int compId, Logger Logger, DbConnection connection = null)
        {
            // The connection is opened only when it is not already open. A null connection is
            // replaced with a new open connection, which is disposed at the end.
            var ownsConnection = connection == null;
            if (ownsConnection)
            {
                connection = DbHelper.GetNewOpenConnection();
            }
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // All bulk writes in this method go through this one context, which is bound to the
            // connection prepared above.
            var context = new DapperPlusContext(connection);

            var receivingBin = order.a_bin;
            // A new GUID groups every stock transaction written by this call under one id, passed
            // to UpdateSerialTransactionWithConnAsync.
            var TransactionId = Guid.NewGuid().ToString();
            var dapper_item_serial = new List<a_item_serial>();
            var logDescription = new List<string>();

            // The Where filter is evaluated lazily as the loop runs, so it checks the list as the
            // list grows and keeps only the first serial for each EpcNo. For EPCs A, B, A, two
            // rows are built, for A and B.
            foreach (var serial in decodedSerials.Where(x => !dapper_item_serial.Any(i => i.EncodedEPC == x.EpcNo)))
            {
                var newserial = new a_item_serial
                {
                    ItemMasterId = serial.ItemMasterId.Value,
                    UomId = serial.UomId.Value,
                    Serial = serial.ItemMasterCode,
                    EncodedEPC = serial.EpcNo,
                    BinId = order.a_bin.BinId,
                    Qty = serial.Qty,
                    StatusId = (int)eSync.Status.Available,
                    LastUpdateStamp = DateTime.Now,
                    LastUpdateBy = userName,
                    CreateStamp = DateTime.Now
                };

                dapper_item_serial.Add(newserial);
            }

            // These transactions are built after each merge so that the ids the merge writes back
            // into the receiving entities are the ones recorded.
            var transactions = new List<TransactionModel>();

            // An order with ReceivingId 0 and at least one line is treated as new: the order row,
            // its lines and every line's receiving serials are merged together. Any other order,
            // including a new order with no lines, takes the else branch.
            if (order.ReceivingId == 0 && order.a_receiving_detail.Count > 0)
            {
                context.BulkMerge(order)
                    .AlsoBulkMerge(x => x.a_receiving_detail)
                    .AlsoBulkMerge(x => x.a_receiving_serial)
                    .ThenBulkMerge(x => x.a_receiving_detail.SelectMany(y => y.a_receiving_serial));

                // One transaction is built per receiving serial, with its item taken from the
                // parent detail line and its warehouse taken from the receiving bin's zone.
                transactions.AddRange(order.a_receiving_detail.SelectMany(x => x.a_receiving_serial).Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_receiving_detail.ItemMasterId,
                    Qty = y.Qty,
                    TransactionId = y.ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }
            else
            {
                // For an order that already exists, only lines whose ReceivingDetailId is still 0
                // are merged with their serials. Lines that are already stored are not written
                // again and produce no transactions.
                var newRds = order.a_receiving_detail.Where(x => x.ReceivingDetailId == 0).ToList();

                context.BulkMerge(newRds)
                    .AlsoBulkMerge(x => x.a_receiving_serial)
                    .ThenBulkMerge(x => x.a_receiving_serial);

                transactions.AddRange(newRds.SelectMany(x => x.a_receiving_serial).Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_receiving_detail.ItemMasterId,
                    Qty = y.Qty,
                    TransactionId = y.ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }

            // The item serial rows are inserted only after the receiving rows have been merged. An
            // empty list skips the bulk call.
            if (dapper_item_serial.Count > 0)
            {
                context.BulkInsert(dapper_item_serial);
            }

            var summaries = new List<SummaryModel>();
            // The summaries are grouped by ItemMasterId without a TotalQty. Serials for items 5, 5
            // and 7 give two summaries, one for item 5 and one for item 7.
            summaries.AddRange(decodedSerials.GroupBy(x => x.ItemMasterId).Select(s => new SummaryModel
            {
                Bin = receivingBin,
                ItemMasterId = s.Key
            }).ToList());

            // The transaction and summary helpers run only after every database write above has
            // finished, and each one is skipped when its list is empty.
            if (transactions.Count > 0)
            {
                await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.GoodsReceiving);
            }

            if (summaries.Count > 0)
            {
                InventoryHelper.UpdateSummary2(summaries, compId);
            }

            if (logDescription.Count > 0)
            {
                await Logger.LogWithConnAsync(TransactionType.GoodsReceiving.ToString(), logDescription);
            }

            // A connection passed in by the caller is left open for the caller to manage. Only a
            // connection this method created is disposed.
            if (ownsConnection)
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// Builds the item serial rows first and then passes them, with the caller's bin and
        /// transaction id, to the overload that writes them and calls the integration.
        /// </summary>
        public static async Task ProcessCreateNormal(int compId, int userId, string userName, string ipAddress, a_bin receivingBin, string TransactionId, a_receiving order, List<JsonItemSerial> nonDuplicateSerials, eSync.StatusReceivingCode orderStatus, Cyrivel.Core.Helpers.LogHelper LoggerV1, DbConnection connection = null)
        {
            // PrepareDapperSerials is given the same connection, so the rows are prepared on the
            // connection that the writes will later use.
            var dapper_item_serial = await PrepareDapperSerials(compId, userId, userName, ipAddress, receivingBin, order, nonDuplicateSerials, orderStatus, connection);

            // The status is passed as eSync.Status.Available, not as this method's orderStatus,
            // because the target overload takes the other status type.
            await ProcessCreateNormal(nonDuplicateSerials, order, eSync.Status.Available, userId, userName, ipAddress, compId, receivingBin, TransactionId, dapper_item_serial, LoggerV1, connection);
        }

        /// <summary>
        /// Writes the receiving rows and the item serials that the caller has already prepared,
        /// updates stock, and then sends a goods-receiving message to the external system. Unlike
        /// the first overload, the bin, the transaction id and the item serial list all come from
        /// the caller.
        /// </summary>
        public static async Task ProcessCreateNormal(List<JsonItemSerial> decodedSerials, a_receiving order, eSync.Status orderStatus, int userId, string userName, string ipAddress, int compId, a_bin receivingBin, string TransactionId, List<a_item_serial> dapper_item_serial, Cyrivel.Core.Helpers.LogHelper LoggerV1, DbConnection connection = null)
        {
            // Unlike the first overload, a connection that is passed in is used as it is, with no
            // check that it is open.
            var ownsConnection = connection == null;
            if (connection == null)
            {
                connection = DbHelper.GetNewOpenConnection();
            }

            var context = new DapperPlusContext(connection);

            var transactions = new List<TransactionModel>();

            // This branch and the else branch match the first overload: a new order with lines is
            // merged whole, while an existing order merges only lines not yet stored.
            if (order.ReceivingId == 0 && order.a_receiving_detail.Count > 0)
            {
                context.BulkMerge(order)
                    .AlsoBulkMerge(x => x.a_receiving_detail)
                    .AlsoBulkMerge(x => x.a_receiving_serial)
                    .ThenBulkMerge(x => x.a_receiving_detail.SelectMany(y => y.a_receiving_serial));

                transactions.AddRange(order.a_receiving_detail.SelectMany(x => x.a_receiving_serial).Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_receiving_detail.ItemMasterId,
                    Qty = y.Qty,
                    TransactionId = y.ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }
            else
            {
                var newRds = order.a_receiving_detail.Where(x => x.ReceivingDetailId == 0).ToList();

                context.BulkMerge(newRds)
                    .AlsoBulkMerge(x => x.a_receiving_serial)
                    .ThenBulkMerge(x => x.a_receiving_serial);

                transactions.AddRange(newRds.SelectMany(x => x.a_receiving_serial).Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_receiving_detail.ItemMasterId,
                    Qty = y.Qty,
                    TransactionId = y.ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }

            // The prepared item serials are inserted after the receiving rows. A list with no
            // entries skips the insert.
            if (dapper_item_serial.Count > 0)
            {
                context.BulkInsert(dapper_item_serial);
            }

            // An owned connection is released as soon as the context writes are done. The stock
            // and summary helpers below are not given a connection.
            if (ownsConnection)
            {
                connection.Dispose();
            }

            var summaries = new List<SummaryModel>();
            // The anonymous-type key groups by ItemMasterId value, and TotalQty sums the group's
            // Qty. Serials for item 5 with Qty 2 and 3 give one summary with TotalQty 5.
            summaries.AddRange(decodedSerials.GroupBy(x => new { x.ItemMasterId }).Select(s => new SummaryModel
            {
                Bin = receivingBin,
                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                TotalQty = s.Sum(a => a.Qty)
            }).ToList());

            if (transactions.Count > 0)
            {
                await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.GoodsReceiving);
            }

            if (summaries.Count > 0)
            {
                InventoryHelper.UpdateSummary2(summaries, compId);
            }

            // The integration runs on a pool thread but is awaited, so the method returns only
            // after it finishes. Any exception is caught and logged rather than rethrown, so the
            // database work above is not undone.
            await Task.Run(async () =>
            {
                try
                {
                    // The message has one detail per DetailId among the decoded serials, with each
                    // detail's fields read from the matching order line. Each serial's Qty is cast
                    // to int before summing, so two serials of 1.5 give QTY "2". OEND is "1" when
                    // the line's Qty minus ReceivedQty is 0 or less. For example, Qty 10 with
                    // ReceivedQty 10 gives "1", and with 6 it gives "0".
                    var pelvilixGoodsReceivingModel = new GoodsReceivingModel
                    {
                        WHLO = StandardHelper.GetWarehouse(order.WarehouseId).Code,
                        SUDO = order.ReceivingRefNo,
                        WHSL = "M1APRV",
                        SUNO = order.a_vendor.Code,
                        BRE2 = "",
                        GoodsReceivingDetails = decodedSerials.GroupBy(x => x.DetailId).Select(grp => new GoodsReceivingDetails
                        {
                            RIDL = order.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).LineNo.ToString(),
                            ITNO = order.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).a_item_master.Code,
                            RIDN = order.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).SupplierRefNo,
                            QTY = grp.Sum(x => (int)x.Qty).ToString(),
                            PACN = order.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).CtnNumber,
                            GEDT = DateTime.Today.ToString("yyyyMMdd"),
                            OEND = (order.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).Qty - order.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == grp.FirstOrDefault().DetailId).ReceivedQty) <= 0 ? "1" : "0"
                        }).ToList()
                    };

                    // The log entry is written before the external call, so an entry exists even
                    // if the call throws.
                    LoggerV1.Log((int)eSync.Status.InProgress, TransactionType.GoodsReceiving.ToString(), "Normal receiving integration initiated", null);
                    await PelvilixAPI.GoodsReceiving(compId, userId, userName, pelvilixGoodsReceivingModel, true, "POASNReceiving", order.ReceivingId);
                }
                catch (Exception x)
                {
                    // The exception text is formatted by the static V2 helper but written through
                    // the V1 logger passed to this method.
                    var exMessage = Logger.GetExceptionMessage(x);
                    LoggerV1.Log((int)eSync.Status.InProgress, TransactionType.GoodsReceiving.ToString(), "Normal receiving integration exception occured: " + exMessage, null);
                }
            });
        }

        /// <summary>
        /// Receives serials for a non-VSFA transfer. A serial gets a new item serial row only if
        /// its SerialNo is not already in the receiving bin. The external system is then sent a
        /// transfer-in confirmation instead of a goods-receiving message.
        /// </summary>
        public static async Task ProcessCreateNonVSFA(int compId, int userId, string userName, a_bin receivingBin, string TransactionId, a_receiving order, List<JsonItemSerial> nonDuplicateSerials, eSync.StatusReceivingCode orderStatus, Cyrivel.Core.Helpers.LogHelper LoggerV1, DbConnection connection = null)
        {
            var ownsConnection = connection == null;
            if (connection == null)
            {
                connection = DbHelper.GetNewOpenConnection();
            }

            var transactions = new List<TransactionModel>();

            var rcvSerialIds = new List<long>();

            var itemSerials = new List<a_item_serial>();

            // There is one database query per serial, run before any receiving rows are written,
            // so the check sees only rows that already existed.
            foreach (var serial in nonDuplicateSerials)
            {
                // A match needs both the same Serial and the same BinId. A serial stored in a
                // different bin does not count, and a new row is built for it.
                var existingSerials = connection.Query<a_item_serial>("SELECT * FROM a_item_serial WHERE Serial = @Serial AND BinId = @BinId", new { Serial = serial.SerialNo, BinId = receivingBin.BinId });

                if (existingSerials.Count() <= 0)
                {
                    var newRs = new a_item_serial
                    {
                        ItemMasterId = serial.ItemMasterId.Value,
                        UomId = serial.UomId.Value,
                        Serial = serial.SerialNo,
                        EncodedEPC = serial.EpcNo,
                        BinId = receivingBin.BinId,
                        Qty = serial.Qty,
                        StatusId = (int)eSync.StatusReceiving.Available,
                        LastUpdateBy = userName,
                        LastUpdateStamp = DateTime.Now,
                        CreateStamp = DateTime.Now
                    };

                    itemSerials.Add(newRs);
                }
            }

            var context = new DapperPlusContext(connection);

            // This callback runs after each insert or merge of a receiving serial through this
            // context and collects the ids the merge assigned.
            context.Entity<a_receiving_serial>().AfterAction((ActionType, x) =>
            {
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    rcvSerialIds.Add(x.ReceivingSerialId);
                }
            });

            context.BeginTransaction(connection);

            if (order.ReceivingId == 0 && order.a_receiving_detail.Count() > 0)
            {
                context.BulkMerge(order).AlsoBulkMerge(x => x.a_receiving_detail).ThenBulkMerge(x => x.a_receiving_detail.SelectMany(y => y.a_receiving_serial));

                // For a new order, one transaction is built per line rather than per serial. It
                // sums the line's serial quantities and takes its ids from the first serial that
                // has an ItemSerialId. Lines with no such serial are skipped.
                transactions.AddRange(order.a_receiving_detail.Where(y => y.a_receiving_serial.Any(x => x.ItemSerialId != 0 && x.ReceivingDetailId == y.ReceivingDetailId)).Select(y => new TransactionModel
                {
                    ItemSerialId = y.a_receiving_serial.FirstOrDefault(x => x.ItemSerialId != 0 && x.ReceivingDetailId == y.ReceivingDetailId).ItemSerialId,
                    ItemMasterId = y.ItemMasterId,
                    Qty = y.a_receiving_serial.Sum(x => x.Qty),
                    TransactionId = y.a_receiving_serial.FirstOrDefault(x => x.ItemSerialId != 0 && x.ReceivingDetailId == y.ReceivingDetailId).ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }
            else
            {
                // For an existing order, only lines that are not yet stored are merged with their
                // receiving serials.
                var newRds = order.a_receiving_detail.Where(x => x.ReceivingDetailId == 0).ToList();

                context.BulkMerge(newRds).AlsoBulkMerge(x => x.a_receiving_serial).ThenBulkMerge(x => x.a_receiving_serial);

                // Lines with ItemMasterId 0 are merged but add no transactions. Every other new
                // line adds one transaction per receiving serial.
                transactions.AddRange(newRds.Where(x => x.ItemMasterId != 0).SelectMany(x => x.a_receiving_serial).Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_receiving_detail.ItemMasterId,
                    Qty = y.Qty,
                    TransactionId = y.ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }

            context.BeginTransaction();
            // New item serials are inserted only after the receiving rows have been merged.
            if (itemSerials.Count > 0)
            {
                context.BulkInsert(itemSerials);
            }
            context.CommitTransaction();

            context.BeginTransaction();
            context.CommitTransaction();

            var summaries = new List<SummaryModel>();
            // The summaries use the filtered serial list, including serials that got no new item
            // serial row because they already existed in the bin.
            summaries.AddRange(nonDuplicateSerials.GroupBy(x => new { x.ItemMasterId }).Select(s => new SummaryModel
            {
                Bin = receivingBin,
                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                TotalQty = s.Sum(a => a.Qty)
            }).ToList());

            // In this overload the integration runs before the stock transactions and summaries
            // are updated. It is awaited, and any failure is only logged.
            await Task.Run(async () =>
            {
                try
                {
                    // There is one confirmation detail per DetailId. RIDI and DLIX both take the
                    // line's SupplierRefNo, and RVQA is the int-cast sum of the group's
                    // quantities.
                    var pelvilixTransferInConfirmationV2Model = new TransferInConfirmationModel
                    {
                        SUNO = order.a_vendor.Code,
                        WHLO = StandardHelper.GetWarehouse(order.WarehouseId).Code,
                        RIDN = order.ReceivingRefNo,
                        MSGN = "",
                        TransferInConfirmationDetails = nonDuplicateSerials.GroupBy(x => x.DetailId).Select(grp => new TransferInConfirmationDetail
                        {
                            RIDI = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).SupplierRefNo,
                            DLIX = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).SupplierRefNo,
                            RIDL = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).LineNo.ToString(),
                            ITNO = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).a_item_master.Code,
                            RVQA = grp.Sum(d => (int)d.Qty).ToString(),
                            RPDT = DateTime.Now.ToString("yyyyMMdd")
                        }).ToList()
                    };

                    LoggerV1.Log((int)eSync.Status.InProgress, TransactionType.GoodsReceiving.ToString(), "Non VSFA transfer receiving integration initiated", null);
                    await PelvilixAPI.TransferInConfirmation(compId, userId, userName, pelvilixTransferInConfirmationV2Model, true, "NonVSFAReceiving", order.ReceivingId, false);
                }
                catch (Exception ex)
                {
                    var exMessage = Logger.GetExceptionMessage(ex);

                    LoggerV1.Log((int)eSync.Status.InProgress, TransactionType.GoodsReceiving.ToString(), "Non VSFA transfer receiving exception occured: " + exMessage, null);
                }
            });

            var logDescription = new List<string>();
            // One log line is written per newly created item serial, in the form "Serial [S1]
            // received by " followed by the user name.
            itemSerials.ForEach(y => logDescription.Add("Serial [" + y.Serial + "] received by " + userName + "!"));

            if (transactions.Count > 0)
            {
                // The connection is passed to this helper, which is why an owned connection is
                // disposed only after the call finishes.
                await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, compId, connection);
            }

            if (ownsConnection)
            {
                connection.Dispose();
            }

            // The summary update and the log write both run after the owned connection is closed,
            // and neither one is given it.
            if (summaries.Count > 0)
            {
                InventoryHelper.UpdateSummary2(summaries, compId);
            }

            if (logDescription.Count > 0)
            {
                await LoggerV1.LogWithConnAsync(TransactionType.GoodsReceiving.ToString(), logDescription);
            }
        }

        /// <summary>
        /// Works like the other non-VSFA overload, but it writes each new item serial as soon as it
        /// is found. It uses the collected receiving-serial ids to filter transactions for existing
        /// orders, and it retries the confirmation once with a different flag. The receivingSerials
        /// list is passed through to the integration unchanged.
        /// </summary>
        public async static Task ProcessCreateNonVSFA(int compId, int userId, string userName, a_bin receivingBin, string TransactionId, a_receiving order, List<JsonItemSerial> nonDuplicateSerials, eSync.StatusReceivingCode orderStatus, Cyrivel.Core.Helpers.LogHelper LoggerV1, DbConnection connection = null, List<JsonItemSerialList> receivingSerials = null)
        {
            var ownsConnection = connection == null;
            if (connection == null)
            {
                connection = DbHelper.GetNewOpenConnection();
            }
            var transactions = new List<TransactionModel>();
            var context = new DapperPlusContext(connection);
            // The context transaction starts before any write, so the per-serial merges and the
            // receiving merges below all run within it.
            context.BeginTransaction(connection);

            var rcvSerialIds = new List<long>();

            var itemSerials = new List<a_item_serial>();

            // For an existing order, the ids collected here decide which receiving serials produce
            // transactions.
            context.Entity<a_receiving_serial>().AfterAction((ActionType, x) =>
            {
                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                {
                    rcvSerialIds.Add(x.ReceivingSerialId);
                }
            });

            foreach (var serial in nonDuplicateSerials)
            {
                // Each serial is checked against its bin one at a time. A serial with no match in
                // the bin is merged right away, before the next serial is checked.
                var existingSerials = connection.Query<a_item_serial>("SELECT * FROM a_item_serial WHERE Serial = @Serial AND BinId = @BinId", new { Serial = serial.SerialNo, BinId = receivingBin.BinId });
                if (existingSerials.Count() <= 0)
                {
                    var newRs = new a_item_serial
                    {
                        ItemMasterId = serial.ItemMasterId.Value,
                        UomId = serial.UomId.Value,
                        Serial = serial.SerialNo,
                        EncodedEPC = serial.EpcNo,
                        BinId = receivingBin.BinId,
                        Qty = serial.Qty,
                        StatusId = (int)eSync.StatusReceiving.Available,
                        LastUpdateBy = userName,
                        LastUpdateStamp = DateTime.Now,
                        CreateStamp = DateTime.Now
                    };

                    context.BulkMerge(newRs);
                    itemSerials.Add(newRs);
                }
            }

            // For a new order with lines, one transaction is built per line from its first serial
            // that has a non-zero ItemSerialId, and lines without such a serial are skipped. This
            // is the same rule as the other overload.
            if (order.ReceivingId == 0 && order.a_receiving_detail.Count() > 0)
            {
                context.BulkMerge(order).AlsoBulkMerge(x => x.a_receiving_detail).ThenBulkMerge(x => x.a_receiving_detail.SelectMany(y => y.a_receiving_serial));

                transactions.AddRange(order.a_receiving_detail.Where(y => y.a_receiving_serial.Any(x => x.ItemSerialId != 0 && x.ReceivingDetailId == y.ReceivingDetailId)).Select(y => new TransactionModel
                {
                    ItemSerialId = y.a_receiving_serial.FirstOrDefault(x => x.ItemSerialId != 0 && x.ReceivingDetailId == y.ReceivingDetailId).ItemSerialId,
                    ItemMasterId = y.ItemMasterId,
                    Qty = y.a_receiving_serial.Sum(x => x.Qty),
                    TransactionId = y.a_receiving_serial.FirstOrDefault(x => x.ItemSerialId != 0 && x.ReceivingDetailId == y.ReceivingDetailId).ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }
            else
            {
                var newRds = order.a_receiving_detail.Where(x => x.ReceivingDetailId == 0).ToList();

                context.BulkMerge(newRds).AlsoBulkMerge(x => x.a_receiving_serial).ThenBulkMerge(x => x.a_receiving_serial);

                // Only receiving serials whose ReceivingSerialId was reported by the AfterAction
                // callback during this merge become transactions. Serials the merge did not report
                // produce none.
                transactions.AddRange(newRds.SelectMany(x => x.a_receiving_serial).Where(x => rcvSerialIds.Contains(x.ReceivingSerialId)).Select(y => new TransactionModel
                {
                    ItemSerialId = y.ItemSerialId,
                    ItemMasterId = y.a_receiving_detail.ItemMasterId,
                    Qty = y.Qty,
                    TransactionId = y.ReceivingSerialId,
                    WarehouseId = receivingBin.a_zone.WarehouseId,
                    TransactionType = TransactionType.GoodsReceiving
                }).ToList());
            }


            var summaries = new List<SummaryModel>();
            // The summaries are grouped by ItemMasterId with summed quantities, and the group key
            // itself is used as the item id.
            summaries.AddRange(nonDuplicateSerials.GroupBy(x => x.ItemMasterId).Select(s => new SummaryModel
            {
                Bin = receivingBin,
                ItemMasterId = s.Key,
                TotalQty = s.Sum(a => a.Qty)
            }).ToList());

            // The confirmation is awaited here, before the stock transactions are written. An
            // exception from either attempt is caught and logged, and the method goes on.
            await Task.Run(async () =>
            {
                try
                {
                    var pelvilixTransferInConfirmationV2Model = new TransferInConfirmationModel
                    {
                        SUNO = order.a_vendor.Code,
                        WHLO = StandardHelper.GetWarehouse(order.WarehouseId).Code,
                        RIDN = order.ReceivingRefNo,
                        MSGN = "",
                        TransferInConfirmationDetails = nonDuplicateSerials.GroupBy(x => x.DetailId).Select(grp => new TransferInConfirmationDetail
                        {
                            RIDI = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).SupplierRefNo,
                            DLIX = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).SupplierRefNo,
                            RIDL = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).LineNo.ToString(),
                            ITNO = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == grp.FirstOrDefault().DetailId).a_item_master.Code,
                            RVQA = grp.Sum(d => (int)d.Qty).ToString(),
                            RPDT = DateTime.Now.ToString("yyyyMMdd")
                        }).ToList()
                    };

                    LoggerV1.Log((int)eSync.Status.InProgress, TransactionType.GoodsReceiving.ToString(), "Non VSFA transfer receiving integration initiated", null);
                    var isSuccess = await PelvilixAPI.TransferInConfirmation(compId, userId, userName, pelvilixTransferInConfirmationV2Model, true, "NonVSFAReceiving", order.ReceivingId, false, receivingSerials);

                    // When the first call returns false, the same model is sent again with the
                    // final flag set to true, which the log message calls RawMaterial. The result
                    // of the second call is not checked.
                    if (!isSuccess)
                    {
                        LoggerV1.Log((int)eSync.Status.InProgress, TransactionType.GoodsReceiving.ToString(), $"Non VSFA transfer receiving integration (RawMaterial={false}) failed, retrying another one (RawMaterial={true})", null);
                        isSuccess = await PelvilixAPI.TransferInConfirmation(compId, userId, userName, pelvilixTransferInConfirmationV2Model, true, "NonVSFAReceiving", order.ReceivingId, true, receivingSerials);
                    }
                }
                catch (Exception ex)
                {
                    var exMessage = Logger.GetExceptionMessage(ex);
                    LoggerV1.Log((int)eSync.Status.InProgress, TransactionType.GoodsReceiving.ToString(), "Non VSFA transfer receiving exception occured: " + exMessage, null);
                }
            });

            context.BeginTransaction();

            context.CommitTransaction(); ;

            context.BeginTransaction();
            context.CommitTransaction();

            var logDescription = new List<string>();
            // Only serials that got a new item serial row produce a log line.
            itemSerials.ForEach(y => logDescription.Add("Serial [" + y.Serial + "] received by " + userName + "!"));

            if (transactions.Count > 0)
            {
                // The stock transactions are written on the same connection. An owned connection
                // is disposed only after this call and before the summary and log updates.
                await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, compId, connection);
            }

            if (ownsConnection)
            {
                connection.Dispose();
            }

            if (summaries.Count > 0)
            {
                InventoryHelper.UpdateSummary2(summaries, compId);
            }

            if (logDescription.Count > 0)
            {
                await LoggerV1.LogWithConnAsync(TransactionType.GoodsReceiving.ToString(), logDescription);
            }
        }
    }
}
