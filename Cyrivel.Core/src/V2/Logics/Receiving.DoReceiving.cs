/*
 * Applies a warehouse receiving upload and a transfer-in receiving against a sharded company
 * database. DoReceiving loads receiving orders, either by detail ids for upload type 3 or by one
 * order id otherwise. It deletes the collected receiving serials and matches each uploaded scan to
 * an existing item serial, or records an invalid scan when no match is found. Then, inside one
 * transaction scope, it moves the matched serials into the warehouse's receiving bin and writes
 * serial transactions and bin summaries. VSFATransferReceiving takes delivery orders and serials
 * prepared by its caller, bulk-saves them, writes transactions and summaries, then sends one
 * transfer-in confirmation per order to the external API, committing only when ts.Complete is
 * reached.
 */
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using Cyrivel.Data.Model;
using System.Transactions;
using Newtonsoft.Json;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.V1.Logics;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Works in a fixed order: load and prune receiving serials, resolve scans to item serials,
        /// delete placeholder rows, then persist inside a transaction scope. receivingList must
        /// carry Warehouse, ShardingId, ItemSerialList and ReceivedItemSerialList, since each is
        /// dereferenced without a null check. It also needs DetailIds for type 3 and OrderNo
        /// otherwise.
        /// </summary>
        public static async Task DoReceiving(JsonItemSerialList receivingList,
            int userId,
            string userName,
            string ipAddress,
            int compId,
            Cyrivel.Data.Model.a_company company,
            LogHelper Logger)
        {
            // The shard is chosen from the warehouse's company id and the upload's sharding id;
            // the connection lives until the end of the method, past the transaction scope.
            using (var connection = Cyrivel.Core.V1.Helpers.StandardHelper.GetShardingDbConnection(receivingList.Warehouse.CompanyId, receivingList.ShardingId))
            {
                // Built from the same shard's connection string, so bulk operations run through
                // this context reach the same database as the connection.
                Z.Dapper.Plus.DapperPlusContext context = new Z.Dapper.Plus.DapperPlusContext(Cyrivel.Core.V1.Helpers.StandardHelper.GetShardingConnectionString(receivingList.Warehouse.CompanyId, receivingList.ShardingId));
                // Shared by the DELETE below and by the in-memory pruning inside the transaction
                // scope, so both act on the same set of ids.
                List<long> rcvSerialIds = new List<long>();
                // The callback fires after bulk actions on receiving serials that run through this
                // context, and records the generated or merged ReceivingSerialId of each affected
                // row.
                context.Entity<a_receiving_serial>().AfterAction((ActionType, x) =>
                {
                    // Only inserts and merges record ids; updates and deletes through the context
                    // add nothing.
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        rcvSerialIds.Add(x.ReceivingSerialId);
                    }
                });

                // Filled by one of the two queries below, which differ only in their WHERE clause.
                IEnumerable<a_receiving> rcv_header;

                #region Deletion

                // Type 3 loads just the listed receiving detail ids; any other type loads every
                // detail of the receiving order whose id is OrderNo.
                if (receivingList.UploadType == 3)
                {
                    // Columns come out in join order a, b, c, f, d, e, which matches the generic
                    // order receiving, detail, serial, item serial, vendor, item master. splitOn
                    // names the first column of each object after the header, so reordering the
                    // joins without reordering both would mis-map columns.
                    rcv_header = connection.Query<
                        a_receiving, a_receiving_detail,
                        a_receiving_serial, a_item_serial,
                        a_vendor, a_item_master, a_receiving>(@"
                        SELECT 
                            *
                        FROM
                            a_receiving a
                                INNER JOIN
                            a_receiving_detail b ON a.ReceivingId = b.ReceivingId
                                LEFT JOIN
                            a_receiving_serial c ON c.ReceivingDetailId = b.ReceivingDetailId
                                LEFT JOIN
                            a_item_serial f ON f.ItemSerialId = c.ItemSerialId
                                INNER JOIN
                            a_vendor d ON d.VendorId = a.VendorId
                                INNER JOIN
                            a_item_master e ON e.ItemMasterId = b.ItemMasterId
                        WHERE
                            b.ReceivingDetailId IN @Details
                    ", (header, detail, serial, itemserial, vendor, itemmaster) =>
                    {
                        // Dapper builds fresh objects for each row, so every returned header
                        // carries only the detail from its own row, and a header appears once per
                        // joined row.
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);
                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                        header.a_vendor = vendor;
                        detail.a_item_master = itemmaster;
                        // serial will be null when it is populated by barcode
                        if (serial != null)
                        {
                            // The attached item serial is what the later summary reads
                            // ItemMasterId, UnitId and Qty from.
                            serial.a_item_serial = itemserial;
                            detail.a_receiving_serial.Add(serial);
                        }

                        return header;
                    },
                    new { Details = receivingList.DetailIds },
                    splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId, VendorId, ItemMasterId");
                }
                else
                {
                    // Same mapping as the type 3 query, but filtered by ReceivingId, so the result
                    // covers the whole order.
                    rcv_header = connection.Query<
                        a_receiving, a_receiving_detail,
                        a_receiving_serial, a_item_serial,
                        a_vendor, a_item_master, a_receiving>(@"
                        SELECT 
                            *
                        FROM
                            a_receiving a
                                INNER JOIN
                            a_receiving_detail b ON a.ReceivingId = b.ReceivingId
                                LEFT JOIN
                            a_receiving_serial c ON c.ReceivingDetailId = b.ReceivingDetailId
                                LEFT JOIN
                            a_item_serial f ON f.ItemSerialId = c.ItemSerialId
                                INNER JOIN
                            a_vendor d ON d.VendorId = a.VendorId
                                INNER JOIN
                            a_item_master e ON e.ItemMasterId = b.ItemMasterId
                        WHERE
                            b.ReceivingId = @Order
                    ", (header, detail, serial, itemserial, vendor, itemmaster) =>
                    {
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);
                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                        header.a_vendor = vendor;
                        detail.a_item_master = itemmaster;
                        // serial will be null when it is populated by barcode
                        if (serial != null)
                        {
                            serial.a_item_serial = itemserial;
                            detail.a_receiving_serial.Add(serial);
                        }

                        return header;
                    },
                    new { Order = receivingList.OrderNo },
                    splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId, VendorId, ItemMasterId");
                }

                // Query is used here only to execute the DELETE, whose result set is empty; an
                // empty id list matches no row and deletes nothing.
                Dapper.SqlMapper.Query<Cyrivel.Data.Model.a_receiving_serial>(connection, @"
                    DELETE FROM 
                        a_receiving_serial
                    WHERE
                        ReceivingSerialId in @IDs
                ", new { ids = rcvSerialIds });

                #endregion Deletion

                #region Inset System serial

                // Matched serials that will be moved into the receiving bin, kept unique by
                // ItemSerialId.
                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                // One invalid scan is collected per uploaded entry for which no item serial could
                // be resolved.
                List<a_invalid_scan> dapper_invalid_scan = new List<a_invalid_scan>();
                // The warehouse's receiving bin; its BinId is the destination of matched serials
                // and its ZoneId is recorded on invalid scans.
                a_bin receivingBin = StandardHelper.GetReceivingBin(receivingList.Warehouse.WarehouseId);

                // Each scan is resolved in priority order: a serial-number match within the
                // warehouse, then a chip-id match that replaces it, then a barcode or code
                // fallback used only when both left serial null.
                foreach (var eachserial in receivingList.ItemSerialList)
                {
                    // Serial No
                    var nonRfidSerial = (from x in receivingList.ReceivedItemSerialList
                                         where x.SerialNo == eachserial.SerialNo &&
                                         x.RFIDChipId == "" &&
                                         x.Returned != true &&
                                         x.VendorId > 0
                                         select x).FirstOrDefault();
                    // Stays null unless one of the lookups below returns a row; null leads to an
                    // invalid scan.
                    a_item_serial serial = null;

                    // if redelivery, items will always contain serial no, but we need to check
                    // whether only containing serial no, or also containing rfidchipid
                    if (nonRfidSerial != null)
                    {
                        // The serial is looked up within the current warehouse through its bin
                        // and zone.
                        serial = connection.Query<a_item_serial>(@"
                            SELECT 
                                a.* 
                            FROM 
                                a_item_serial a
                              INNER JOIN
                                a_bin c on a.BinId = c.BinId
                              INNER JOIN
                                a_zone d on c.ZoneId = d.ZoneId
                            WHERE 
                                a.Serial = @Serial
                              AND
                                d.WarehouseId = @WarehouseId
                        ", new { Serial = nonRfidSerial.SerialNo, WarehouseId = receivingList.Warehouse.WarehouseId }).FirstOrDefault();
                    }

                    // RFID Chip ID
                    var rfidSerial = (from x in receivingList.ReceivedItemSerialList
                                      where x.RFIDChipId != null &&
                                      x.RFIDChipId.Length > 0 &&
                                      x.RFIDChipId == eachserial.RFIDChipId &&
                                      x.Returned != true &&
                                      x.VendorId > 0
                                      select x).FirstOrDefault();

                    // The assignment is unconditional, so a chip-id match whose serial is not
                    // found in the table clears an earlier serial-number result.
                    if (rfidSerial != null)
                    {
                        // GetAll reads every item serial row into memory and filters by serial
                        // number there; unlike the serial-number lookup, this is not limited to
                        // the current warehouse.
                        serial = (from x in connection.GetAll<a_item_serial>().ToList()
                                  where x.Serial == rfidSerial.SerialNo
                                  select x).FirstOrDefault();
                    }

                    // If serial and rfidchip cannot find, check item master code
                    if (serial == null)
                    {
                        // First fallback treats the scanned barcode as a serial value and requires
                        // the item master to have a barcode; the literal 0 AS Split columns mark
                        // where each mapped object begins for splitOn.
                        a_item_serial itemserial = connection.Query<a_item_serial, a_item_master, a_bin, a_zone, a_item_serial>(@"
                            SELECT 
                                a.*, 0 AS SplitItemMaster, b.*, 0 AS SplitBin, c.*, 0 AS SplitZone, d.* 
                            FROM 
                                a_item_serial a
                              INNER JOIN
                                a_item_master b on a.ItemMasterId = b.ItemMasterId
                              INNER JOIN
                                a_bin c on a.BinId = c.BinId
                              INNER JOIN
                                a_zone d on c.ZoneId = d.ZoneId
                            WHERE 
                                a.Serial = @Serial
                              AND
                                b.Barcode is not null
                        ", (a, b, c, d) =>
                        {
                            a.a_item_master = b;
                            a.a_bin = c;
                            a.a_bin.a_zone = d;
                            return a;
                        }, new { Serial = eachserial.ItemMasterBarcode }, splitOn: "SplitItemMaster, SplitBin, SplitZone").FirstOrDefault();

                        // Second fallback repeats the lookup with the scanned item master code and
                        // drops the barcode condition.
                        if (itemserial == null)
                        {
                            // Serial not found, seek ItemMaster code
                            itemserial = connection.Query<a_item_serial, a_item_master, a_bin, a_zone, a_item_serial> (@"
                                SELECT 
                                    a.*, 0 AS SplitItemMaster, b.*, 0 AS SplitBin, c.*, 0 AS SplitZone, d.* 
                                FROM 
                                    a_item_serial a
                                  INNER JOIN
                                    a_item_master b on a.ItemMasterId = b.ItemMasterId
                                  INNER JOIN
                                    a_bin c on a.BinId = c.BinId
                                  INNER JOIN
                                    a_zone d on c.ZoneId = d.ZoneId
                                WHERE 
                                    a.Serial = @Serial
                            ", (a, b, c, d) =>
                            {
                                a.a_item_master = b;
                                a.a_bin = c;
                                a.a_bin.a_zone = d;
                                return a;
                            }, new { Serial = eachserial.ItemMasterCode }, splitOn: "SplitItemMaster, SplitBin, SplitZone").FirstOrDefault();
                        }

                        // The row found above only supplies its item master's Code; the serial
                        // actually received is the one whose Serial equals that code inside the
                        // current warehouse. For example, code "IM01" selects the warehouse's
                        // serial "IM01", or nothing.
                        if (itemserial != null)
                        {
                            serial = connection.Query<a_item_serial>(@"
                                SELECT 
                                    a.* 
                                FROM 
                                    a_item_serial a
                                  INNER JOIN
                                    a_bin c on a.BinId = c.BinId
                                  INNER JOIN
                                    a_zone d on c.ZoneId = d.ZoneId
                                WHERE 
                                    a.Serial = @Serial
                                  AND
                                    d.WarehouseId = @WarehouseId
                            ", new { Serial = itemserial.a_item_master.Code, WarehouseId = receivingList.Warehouse.WarehouseId }).FirstOrDefault();
                        }
                    }

                    // if serial is fundamentally null, hence no action to be done in below  
                    if (serial != null)
                    {
                        // Avoid duplicated item serial
                        var existSerial = (from x in dapper_item_serial
                                           where x.ItemSerialId == serial.ItemSerialId
                                           select x).FirstOrDefault();

                        // When several scans resolve to the same serial, only the first is kept,
                        // and that scan decides the chip id.
                        if (existSerial == null)
                        {
                            // A chip-id match takes precedence over a serial-number match when the
                            // chip id is rebuilt.
                            if (rfidSerial != null)
                            {
                                // The chip id is built from a fixed prefix plus the scanned
                                // serial. For example, serial "A123" becomes "CYRIVELA123". The
                                // RFID branch also writes this value back onto the scan record.
                                serial.RFIDChipId = "CYRIVEL" + rfidSerial.SerialNo;
                                eachserial.RFIDChipId = "CYRIVEL" + rfidSerial.SerialNo;
                            }
                            else if (nonRfidSerial != null)
                            {
                                // For a serial-number match the chip id is built from the stored
                                // serial rather than from the scan.
                                serial.RFIDChipId = "CYRIVEL" + serial.Serial;
                            }

                            // Only an empty string triggers a random id, so a null chip id, or a
                            // fallback match that keeps its existing non-empty chip id, is left
                            // unchanged. The result is the prefix plus 10 random characters.
                            if (serial.RFIDChipId == "")
                            {
                                // if no rfid chip id, randomly create
                                serial.RFIDChipId = "CYRIVEL" + Utils.RandomString(10);
                            }

                            // The same object is updated later with the receiving bin id before
                            // the bulk update.
                            dapper_item_serial.Add(serial);
                        }
                    }
                    else
                    {
                        // no item serial found in the warehouse, hence need to create invalid scan
                        a_invalid_scan invalid_scan = new a_invalid_scan
                        {
                            CompanyId = company.CompanyId,
                            UpdatedDate = DateTime.UtcNow.AddHours(8),
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            Barcode = eachserial.ItemMasterBarcode,
                            QrCode = eachserial.RFIDChipId,
                            QrCode2 = eachserial.RFIDChipId,
                            QrCode3 = eachserial.RFIDChipId,
                            Code = eachserial.RFIDChipId,
                            ScannedAreaId = receivingBin.ZoneId,
                            ScannedBarcode = eachserial.ItemMasterBarcode,
                            ScannedQrCode = eachserial.RFIDChipId,
                            ScannedQrCode2 = eachserial.RFIDChipId,
                            ScannedQrCode3 = eachserial.RFIDChipId,
                            ScannedCode = eachserial.RFIDChipId,
                            Type = 14,
                            IsValid = false,
                            TransactionBy = userName,
                            IpAddress = ipAddress,
                            InvalidScanRemark = "[Delivery Order Return Scanned]"
                        };

                        // The scanned chip id fills every code field of the record, and the
                        // scanned area is the receiving bin's zone; the whole list is
                        // bulk-inserted inside the transaction scope.
                        dapper_invalid_scan.Add(invalid_scan);
                    }
                }

                #endregion Insert System serial

                string rcvDate = Cyrivel.Core.V2.Helpers.InventoryHelper.GetCutOffDate(1);

                // Passed to the transaction helper so every transaction of this upload shares one
                // id.
                string TransactionId = receivingList.TransactionId;

                // Removes rows in the receiving bin that have an empty chip id and a serial
                // starting with the given pattern. Like the earlier DELETE, it runs before the
                // transaction scope exists, so later failures do not restore these rows.
                Dapper.SqlMapper.Query<Cyrivel.Data.Model.a_item_serial>(connection, @"
                    DELETE FROM 
                        a_item_serial
                    WHERE
                        BinId = @BinId
                    AND RFIDChipId = ''
                    AND Serial like 'χ%'
                ", new { BinId = receivingBin.BinId });

                #region General (Processing Pelvilix Integration)

                // Filled after the bulk writes by grouping the remaining serials' item serials by
                // ItemMasterId and UnitId, but only ItemMasterId is copied. So (item 5, unit 1,
                // qty 2), (5, 1, 3) and (5, 2, 1) give two rows for item 5 with totals 5 and 1.
                List<SummaryModel> summary = new List<SummaryModel>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<string> logDescription = new List<string>();
                List<GoodsReceivingModel> intgModel = new List<GoodsReceivingModel>();

                // Async flow is enabled so the ambient transaction follows the awaits below;
                // leaving the block without ts.Complete rolls back the work enlisted in it.
                using (TransactionScope ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    // Headers may repeat, since the query returns one per joined row.
                    foreach (var order in rcv_header)
                    {
                        // removed scanned data on ground floor
                        foreach (var detail in order.a_receiving_detail)
                        {
                            if (detail.a_receiving_serial != null)
                            {
                                // Serials deleted above are removed from the loaded graph, so they
                                // produce neither transactions nor summary quantities.
                                detail.a_receiving_serial.RemoveAll(x => rcvSerialIds.Contains(x.ReceivingSerialId));
                            }
                        }

                        // new scanned data added on ground floor, changing order status to allow further scanning at next floor
                        if (receivingList.UploadType != 3)
                        {
                            order.OrderStatus = 2; // In Progress (scanning on going)
                            // The whole header entity is written back, so every mapped column is
                            // saved with the value it was loaded with, apart from the new status;
                            // a repeated header is updated once per copy.
                            connection.Update(order);
                        }

                        // to storage transactions with serial number
                        transactions.AddRange(order.a_receiving_detail.SelectMany(x => x.a_receiving_serial).Select(x => x.ToTransaction()));
                    }

                    // Every matched serial gets the receiving bin id here, just before the bulk
                    // update writes them.
                    if (dapper_item_serial != null && dapper_item_serial.Count > 0)
                    {
                        foreach (var serial in dapper_item_serial)
                        {
                            // Every matched serial is reassigned to the receiving bin before the
                            // bulk update.
                            serial.BinId = receivingBin.BinId;
                        }
                    }
                    // add item serial to bin
                    connection.BulkUpdate(dapper_item_serial);
                    // add invalid scan
                    connection.BulkInsert(dapper_invalid_scan);
                    // Insert a summary model to 
                    summary.AddRange(rcv_header
                                            .SelectMany(order => order.a_receiving_detail.SelectMany(detail => detail.a_receiving_serial.Select(serial => serial.a_item_serial)))
                                            .GroupBy(x => new { x.ItemMasterId, x.UnitId })
                                            .Select(x => new SummaryModel()
                                            {
                                                Bin = receivingBin,
                                                ItemMasterId = x.FirstOrDefault().ItemMasterId,
                                                TotalQty = x.Sum(a => a.Qty)
                                            }));

                    // Both the transaction write and the bin summary update depend on the
                    // transaction count, not on the summary count.
                    if (transactions.Count > 0)
                    {
                        // Records each serial transaction under the upload's TransactionId with
                        // the acting user, address and company, typed as General.
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.General);
                    }

                    if (transactions.Count > 0)
                    {
                        // Applies the grouped quantities to the receiving bin's summary for this
                        // company.
                        await InventoryHelper.UpdateBinSummaryWithConnAsync(summary, compId);
                    }

                    if (logDescription.Count > 0)
                    {
                        await Logger.LogWithConnAsync(TransactionType.General.ToString(), logDescription);
                    }
                    // Reached only when no await above threw; an exception skips it and the
                    // scope's dispose rolls back.
                    ts.Complete();
                }
                #endregion General (Processing Pelvilix Integration)
            }
        }

        /// <summary>
        /// Every parameter has a default, but receivingList and orders are dereferenced
        /// unconditionally and must not be null. The caller prepares orders, result and invalid
        /// scans; this method only persists them, logs transactions and reports to the external
        /// API.
        /// </summary>
        public static async Task VSFATransferReceiving(JsonItemSerialList receivingList = null,
            int userId = 0,
            string userName = null,
            string ipAddress = null,
            int compId = 0,
            a_company company = null,
            LogHelper Logger = null,
            List<a_delivery_order> orders = null,
            List<JsonItemSerial> nonDuplicateSerials = null,
            List<a_item_serial> result = null,
            List<a_invalid_scan> dapper_invalid_scan = null)
        {
            // Opens the same shard as DoReceiving, chosen from the company id and sharding id.
            using (var connection = Cyrivel.Core.V1.Helpers.StandardHelper.GetShardingDbConnection(receivingList.Warehouse.CompanyId, receivingList.ShardingId))
            {

                #region General

                string transactionDate = Cyrivel.Core.V2.Helpers.InventoryHelper.GetCutOffDate(1);
                string TransactionId = receivingList.TransactionId;
                // Used only as the Bin on each summary row.
                a_bin receivingBin = StandardHelper.GetReceivingBin(receivingList.Warehouse.WarehouseId);

                using (TransactionScope ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    List<SummaryModel> summaries = new List<SummaryModel>();
                    List<TransactionModel> transactions = new List<TransactionModel>();
                    List<string> logDescription = new List<string>();
                    List<GoodsReceivingModel> intgModel = new List<GoodsReceivingModel>();
                    // With no non-duplicate serials nothing is bulk-saved, yet the transaction,
                    // summary and API steps below still run, with zero transactions and empty
                    // detail lists.
                    if (nonDuplicateSerials != null && nonDuplicateSerials.Count > 0)
                    {
                        // DO status
                        // Process transferred item to superceded serial
                        if (receivingList.UploadType != 3)
                        {
                            // One chained call updates the orders, then their details, inserts the
                            // invalid scans, and merges result, inserting or updating each item
                            // serial.
                            connection.BulkUpdate(orders).AlsoBulkUpdate(x => x.SelectMany(a => a.a_delivery_order_detail).ToList())
                                .BulkInsert(dapper_invalid_scan)
                                .BulkMerge(result);
                        }
                        else
                        {
                            // A type 3 upload runs the same chain without inserting invalid scans.
                            connection.BulkUpdate(orders).AlsoBulkUpdate(x => x.SelectMany(a => a.a_delivery_order_detail).ToList())
                                .BulkMerge(result);
                        }
                    }

                    #region To save transaction log
                    // Transactions are built from the non-duplicate delivery-order serials, through
                    // their picking serial.
                    transactions = orders
                        .SelectMany(x => x.a_delivery_order_detail.SelectMany(y => y.a_delivery_order_serial))
                        .Where(x => nonDuplicateSerials != null && nonDuplicateSerials.Any(n => n.DeliveryOrderSerialId == x.DeliveryOrderSerialId))
                        .Select(x => x.a_picking_serial.ToTransaction())
                        .ToList();

                    // The join on DeliveryOrderSerialId keeps only non-duplicate serials; each
                    // picking serial must have its a_item_serial loaded, because grouping reads
                    // ItemMasterId and UnitId from it.
                    if (nonDuplicateSerials != null && nonDuplicateSerials.Count > 0)
                    {
                        // Insert a summary model to 
                        summaries.AddRange(orders
                                                .SelectMany(order => order.a_delivery_order_detail.SelectMany(detail => detail.a_delivery_order_serial
                                                .Join(nonDuplicateSerials,
                                                item1 => item1.DeliveryOrderSerialId,
                                                item2 => item2.DeliveryOrderSerialId,
                                                (item1, item2) => item1).Select(b => b.a_picking_serial)))
                                                .GroupBy(x => new { x.a_item_serial.ItemMasterId, x.a_item_serial.UnitId })
                                                .Select(x => new SummaryModel()
                                                {
                                                    Bin = receivingBin,
                                                    ItemMasterId = x.FirstOrDefault().a_item_serial.ItemMasterId,
                                                    TotalQty = x.Sum(a => a.Qty)
                                                }).ToList());
                    }

                    // Transactions and summaries are written only when at least one non-duplicate
                    // serial produced a transaction.
                    if (transactions.Count > 0)
                    {
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.General);
                    }

                    if (transactions.Count > 0)
                    {
                        await InventoryHelper.UpdateBinSummaryWithConnAsync(summaries, compId);
                    }

                    if (logDescription.Count > 0)
                    {
                        await Logger.LogWithConnAsync(TransactionType.General.ToString(), logDescription);
                    }

                    #endregion To save transaction log

                    #region Send to vsfa api

                    // Only the API loop is guarded; an exception stops the remaining orders, is
                    // logged, and the database work is still committed below.
                    try
                    {
                        // Orders are confirmed one at a time, in list order.
                        foreach (var order in orders)
                        {
                            // SUNO is the source warehouse code and WHLO the destination code,
                            // which requires DestinationWarehouseId to have a value. Details group
                            // this order's serials by ItemMasterId. RIDL comes from the first
                            // order detail with that item, and ITNO from the delivery-order detail
                            // matching the group's first DetailId. A missing match throws inside
                            // the catch.
                            TransferInConfirmationModel model = new TransferInConfirmationModel()
                            {
                                SUNO = order.a_order.WarehouseId.GetWarehouse().Code,
                                WHLO = order.a_order.DestinationWarehouseId.Value.GetWarehouse().Code,
                                RIDN = order.DeliveryRefNo,
                                MSGN = "",

                                TransferInConfirmationDetails = nonDuplicateSerials.Where(x => x.OrderId == order.DeliveryOrderId)
                                    .GroupBy(x => x.ItemMasterId)
                                    .Select(grp => new TransferInConfirmationDetail()
                                    {
                                        RIDI = order.ContainerNo,
                                        DLIX = order.ContainerNo,
                                        RIDL = order.a_order.a_order_detail
                                            .FirstOrDefault(x => x.ItemMasterId == grp.FirstOrDefault().ItemMasterId).LineNo.ToString(),
                                        ITNO = order.a_delivery_order_detail
                                            .FirstOrDefault(x => x.DeliveryOrderDetailId == grp.FirstOrDefault().DetailId).a_item_master.Code,
                                        RVQA = grp.Sum(d => (int)d.Qty).ToString(),
                                        RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                    }).ToList(),
                            };

                            // Discarded rather than awaited, so the log write runs alongside the
                            // API call and any failure in it is not observed here.
                            _ = Logger.LogWithConnAsync(TransactionType.General.ToString(), new List<string>() { "VSFA transfer receiving integration initiated" });

                            // Awaited, so each confirmation finishes before the next order's model
                            // is built; orderId ties the call to its delivery order.
                            await PelvilixAPI.TransferInConfirmation(compId, userId, userName, 
                                model, isIntegration: true, caller: "VSFATransferReceiving", orderId: order.DeliveryOrderId);
                        }
                    } catch (Exception ex)
                    {
                        // The exception is turned into a message and logged, not rethrown, so the
                        // caller sees success.
                        string exc = LogHelper.GetExceptionMessage(ex);

                        _ = Logger.LogWithConnAsync(TransactionType.General.ToString(), new List<string>() { "VSFA transfer receiving integration exception occured: " +  exc});
                    }

                    // Runs after the catch as well, so saved orders, serials and transactions
                    // commit even when a confirmation failed.
                    ts.Complete();
                }
                #endregion Send to vsfa api

                #endregion General
            }
        }
    }
}
