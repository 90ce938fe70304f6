/*
 * Records one batch of scanned items against a receiving order, its parent order if it has one,
 * and any open receiving-bin orders of the same warehouse whose active serial quantities already
 * cover their ordered quantities. It loads those headers into one merged set of orders and creates
 * item serials at the staging bin for item codes that have none there. It then spreads the
 * non-RFID scans over the lines that still have quantity open, and creates an item serial plus a
 * receiving serial for each new RFID EPC. Wrong scans are stored as invalid scans and emailed. The
 * rows are bulk-written, read back, and used to recompute received quantities and mark finished
 * orders, and goods-received payloads go to a background integration task. The local lists are
 * shared by the local functions and the Dapper Plus AfterAction hooks, so item serials must be
 * inserted before receiving serials are merged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Core.V2.Helpers;
using System.Data.Entity;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using Cyrivel.Sync;
using Dapper;
using Cyrivel.Core.V2.Models;
 
using System.Transactions;
using Cyrivel.Core.Models;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.DeadlockResilience;
using static Cyrivel.Core.V2.DeadlockResilience.DapperExtensions;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// The method returns the JsonBatchResponse created at its start. No member of it is set
        /// anywhere in this method.
        /// </summary>
        public static async Task<JsonBatchResponse> UpdatePelvilixPairingSerials_Dev(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();
            var logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePelvilixPairingSerials",
                CompId = compId
            };
            var company = StandardHelper.GetCompany(compId);
            // One connection, taken from an Entity Framework context, serves the Dapper queries,
            // the StandardHelper lookups and the Dapper Plus bulk context. It is disposed when the
            // using block ends.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            using (var context = new Z.Dapper.Plus.DapperPlusContext(conn))
            {
                // A timestamp down to milliseconds becomes the TranId of every invalid scan
                // written by this call, so those rows can be grouped as one batch.
                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Kept as a string and parsed back with DateTime.Parse wherever a received date is
                // set. The default format has no fractional seconds, so every ReceivedDate in the
                // batch gets the same value.
                var rcvDate = DateTime.Now.ToString();
                var logDescription = new List<string>();
                // Stays null until LoadReceivingHeaders fills it. ReloadReceivingHeaders later
                // replaces it with the rows read back from the database.
                List<a_receiving> rcv_header = null;
                // Holds the new item serials waiting to be inserted. RFID ones carry their child
                // receiving serials in a_receiving_serial, which the hook below relies on.
                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<SummaryModel> summary = new List<SummaryModel>();
                List<a_invalid_scan> dapper_invalid_scan = new List<a_invalid_scan>();
                var rcvSerialIds = new List<long>();
                // Goods-received payloads, one for each SUDO reference, filled while scans are
                // allocated and handed to the integration task at the end.
                List<GoodsReceivingModel> intgModel = new List<GoodsReceivingModel>();

                // After item serials are inserted or merged, the generated ItemSerialId is copied
                // into each child receiving serial. The later BulkMerge of receiving serials
                // depends on this to write their foreign key, so the item serial insert must run
                // first.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_receiving_serial.ToList().ForEach(s =>
                        {
                            s.ItemSerialId = x.ItemSerialId;
                        });
                    }
                });
                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId).AfterAction(OnReceivingSerialSaved);

                // For each receiving serial that Dapper Plus reports as inserted, subtracts its
                // Qty from the ReceivedQty of the matching detail in rcv_header, never going below
                // zero. Other action kinds change nothing.
                void OnReceivingSerialSaved(Z.Dapper.Plus.DapperPlusActionKind actionType, a_receiving_serial x)
                {
                    switch (actionType)
                    {
                        case Z.Dapper.Plus.DapperPlusActionKind.Insert:
                            var original_qty = (x.Qty * -1);
                            var a = rcv_header
                                    .SelectMany(b => b.a_receiving_detail)
                                    .Where(b => b.ReceivingDetailId == x.ReceivingDetailId)
                                    .FirstOrDefault();
                            if (a != null)
                            {
                                // Example: ReceivedQty 10 and a serial Qty of 4 give 6.
                                // ReceivedQty 3 and Qty 4 would give -1, so it is set to 0.
                                a.ReceivedQty = ((a.ReceivedQty + original_qty) > 0 ? (a.ReceivedQty + original_qty) : 0);
                            }
                            break;
                        default:
                            break;
                    }
                }

                // The staging bin of the requested warehouse. Every serial lookup and every new
                // item serial in this method uses its BinId.
                a_bin receivingBin = StandardHelper.GetStagingBinLocationWithConn(receivingList.Warehouse.WarehouseId, conn, true, false, false);
                // This is the sub-warehouse looked up by the same code that is sent as WHSL in the
                // goods-received payload. Its id is stamped on each new item serial.
                a_sub_warehouse sw = StandardHelper.GetSubWarehouse("M1APRV", receivingList.Warehouse.WarehouseId, conn);

                pipeline.Execute(LoadReceivingHeaders);

                // Clears the shared lists before loading. If the step runs more than once through
                // pipeline.Execute, it starts from empty lists instead of adding to the previous
                // run's results.
                void LoadReceivingHeaders()
                {
                    rcvSerialIds.Clear();
                    dapper_item_serial.Clear();
                    dapper_invalid_scan.Clear();
                    intgModel.Clear();
                    rcv_header = new List<a_receiving>();
                    dapper_invalid_scan.Clear();

                    var sourcebin = WarehouseZoneTypeEnum.RECEIVING.ToString();
                    // Selects receiving-bin orders of the same warehouse with ReceivingTypeId 1
                    // and ReceivingStatusId 1 that are active and whose IsNotified is null or
                    // false. Each query here uses a new entity context.
                    var rcv_bulkmargin = new CyrivelDataEntities().a_receiving
                        .Where(x => x.SourceBin == sourcebin && x.WarehouseId == receivingList.Warehouse.WarehouseId &&
                                    x.ReceivingTypeId == 1 && x.ReceivingStatusId == 1 && x.IsActive &&
                                    (x.IsNotified == null || x.IsNotified == false)).ToList();
                    rcv_bulkmargin.ForEach(x =>
                    {
                        var detailIds = x.a_receiving_detail.Select(y => y.ReceivingDetailId).ToList();
                        var detailQtys = x.a_receiving_detail.Select(y => y.Qty).ToList();
                        // Sums the quantities of the active receiving serials across all detail
                        // lines of the header. It compares that sum with the sum of the ordered
                        // line quantities.
                        var serialQtys = new CyrivelDataEntities().a_receiving_serial.Where(z => detailIds.Contains(z.ReceivingDetailId) && z.IsActive).Select(n => n.Qty).ToList();
                        var orderedQty = detailQtys.Sum();
                        var scannedQty = serialQtys.Sum();
                        
                        // Example: ordered 50 and scanned 50 means the order is flagged and added;
                        // scanned 49 means it is left out. A header with no detail lines has both
                        // sums at 0, so it qualifies.
                        if (orderedQty <= scannedQty)
                        {
                            x.IsNotified = true;
                            // DateTime.Today stores the date only. Elsewhere in this method, times
                            // are stored with DateTime.Now.
                            x.UpdatedDate = DateTime.Today;
                            x.UpdatedBy = userId;
                            rcv_header.Add(x);
                        }
                    });

                    // The requested order is added even when it is already among the orders above.
                    // The GroupBy below folds such repeats into one header. Its ReceivingParentId
                    // is read without a null check, so the ReceivingId must exist.
                    var rcv_1 = new CyrivelDataEntities().a_receiving.Where(x => x.ReceivingId == receivingList.ReceivingId).FirstOrDefault();
                    rcv_header.Add(rcv_1);
                    // The parent order is loaded as well, so its lines can receive scans in the
                    // allocation below.
                    if (rcv_1.ReceivingParentId != null)
                    {
                        var rcv_2 = new CyrivelDataEntities().a_receiving.Where(x => x.ReceivingId == rcv_1.ReceivingParentId).FirstOrDefault();
                        rcv_header.Add(rcv_2);
                    }
                }

                if (rcv_header != null)
                {
                    // Merges repeated headers by keeping the first instance of each ReceivingId.
                    // Its detail list becomes the union of all copies, grouped by
                    // ReceivingDetailId. Serials from the other copies of a detail are combined
                    // only when the first copy already has some. Example: the requested order is
                    // also a qualifying margin order, so it appears twice and becomes one header.
                    var orders = rcv_header.GroupBy(x => x.ReceivingId).Select(g =>
                    {
                        var header = g.First();
                        header.a_receiving_detail = g.SelectMany(p => p.a_receiving_detail)
                            .GroupBy(a => a.ReceivingDetailId)
                            .Select(v =>
                            {
                                var a = v.First();
                                if (a.a_receiving_serial.Count > 0)
                                {
                                    a.a_receiving_serial = v.SelectMany(b => b.a_receiving_serial).ToList();
                                }
                                return a;
                            }).ToList();
                        return header;
                    }).ToList();

                    // The item serials created for item codes with none at the staging bin.
                    void InsertItemSerials()
                    {
                        context.BulkInsert(dapper_item_serial);
                    }

                    // Writes the receiving serials of the orders, the new ones inserted and the
                    // topped-up ones updated, with the invalid scans of this batch.
                    void SaveReceivingSerials()
                    {
                        // Merges every receiving serial hanging off the orders, including those
                        // loaded unchanged. Rows with an existing key are updated, and the new
                        // ones from this batch are inserted and get their ReceivingSerialId
                        // through the Identity mapping.
                        context.BulkMerge(orders.SelectMany(x => x.a_receiving_detail).SelectMany(x => x.a_receiving_serial).ToList());
                        if (dapper_invalid_scan.Count > 0)
                        {
                            context.BulkInsert(dapper_invalid_scan);
                        }
                    }

                    // Reads the same orders back as one row per header, detail and serial, so the
                    // received quantities are summed from the stored serials.
                    void ReloadReceivingHeaders()
                    {
                        // Null entries are skipped because the parent lookup uses FirstOrDefault.
                        // Ids are made distinct because the same order can appear more than once.
                        var receivingIds = rcv_header.Where(x => x != null).Select(x => x.ReceivingId).Distinct().ToList();
                        // Dapper multi-mapping gives one header object per joined row, each with
                        // exactly one detail and at most one serial. The left join leaves the
                        // serial null for lines without serials. The regrouping after the reload
                        // depends on this shape when it calls Single().
                        rcv_header = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(
                            "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid in @Ids",
                            (header, detail, serial) =>
                            {
                                header.a_receiving_detail = new List<a_receiving_detail> { detail };
                                detail.a_receiving_serial = new List<a_receiving_serial>();
                                if (serial != null) detail.a_receiving_serial.Add(serial);
                                return header;
                            },
                            new { Ids = receivingIds }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();
                    }

                    // Saves the headers and their lines with the received quantities and flags.
                    void SaveReceivingHeaders()
                    {
                        // Updates the headers and then their detail lines, writing the IsReceived
                        // and IsGenerated flags and the recomputed ReceivedQty and IsActive
                        // values.
                        context.BulkUpdate(orders).AlsoBulkUpdate(x => x.a_receiving_detail);
                    }

                    // Scans flagged IsRfid go down the EPC path below, and the rest go down the
                    // quantity-allocation path.
                    var validSerials = receivingList.ItemSerialList.Where(x => x.IsRfid).ToList();
                    var invalidSerials = receivingList.ItemSerialList.Where(x => !x.IsRfid).ToList();

                    // Groups every scanned item, RFID or not, by item code. GroupBy never returns
                    // null, so only the count check matters.
                    var validGroup = receivingList.ItemSerialList.GroupBy(x => x.ItemMasterCode).ToList();
                    if (validGroup != null && validGroup.Count > 0)
                    {
                        foreach (var group in validGroup)
                        {
                            // Looks for an item serial whose serial is the item code itself at the
                            // staging bin. If there is none, one is created with Serial and
                            // EncodedEPC set to the code and Qty set to the group total. Example:
                            // two scans of one code with Qty 3 and 2 give a new serial of Qty 5.
                            var itemserial = StandardHelper.GetSerial(group.Key, receivingBin.BinId, conn);
                            if (itemserial == null)
                            {
                                var newserial = new a_item_serial()
                                {
                                    Serial = group.Key,
                                    EncodedEPC = group.Key,
                                    Qty = group.Sum(x => x.Qty),
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Parse(rcvDate),
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = group.FirstOrDefault().ItemMasterId,
                                    ItemUomId = group.FirstOrDefault().ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    SubWarehouseId = sw.SubWarehouseId,
                                };
                                dapper_item_serial.Add(newserial);
                            }

                        }
                        // These serials are inserted before the scans are allocated, so they are
                        // already stored when the later GetSerial lookups run on the same
                        // connection.
                        if (dapper_item_serial.Count > 0)
                        {
                            pipeline.Execute(InsertItemSerials);
                        }
                    }

                    if (invalidSerials != null && invalidSerials.Count > 0)
                    {
                        foreach (var serial in invalidSerials)
                        {
                            var serialQty = serial.Qty;
                            // Splits one scan over the item's lines until its whole quantity is
                            // placed. Each pass takes either the smaller of the line's open
                            // quantity and the remainder, which is above zero, or all of the
                            // remainder, so the loop always ends.
                            while (serialQty > 0)
                            {
                                var qty = 0m;

                                bool isOld = false;
                                // Picks the first active line for the item, across the orders in
                                // their merged order, that still has open quantity. When no such
                                // line exists, the last active line for the item takes the
                                // overflow, and isOld marks that case. At least one active line
                                // for the item is expected.
                                var selectedDetail = orders
                                    .SelectMany(x => x.a_receiving_detail).FirstOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode && x.IsActive && x.Qty - x.ReceivedQty > 0);
                                if (selectedDetail == null)
                                {
                                    selectedDetail = orders
                                        .SelectMany(x => x.a_receiving_detail).LastOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode && x.IsActive);
                                    isOld = true;
                                }
                                // Reuses an active receiving serial on that line whose item serial
                                // has the scanned SerialNo at the staging bin. Otherwise a new
                                // receiving serial is built below.
                                var receivingSerial = selectedDetail.a_receiving_serial != null ? selectedDetail.a_receiving_serial.FirstOrDefault(x => x.a_item_serial.Serial == serial.SerialNo && x.a_item_serial.BinId == receivingBin.BinId && x.IsActive) : null;

                                if (receivingSerial != null)
                                {
                                    if (!isOld)
                                    {
                                        var originalQty = selectedDetail.Qty - selectedDetail.ReceivedQty;
                                        // Example: line Qty 8 with ReceivedQty 5 gives 3 open. A
                                        // scan of 10 adds 3 to this serial and leaves 7 for the
                                        // next pass.
                                        receivingSerial.Qty = receivingSerial.Qty + (originalQty > serialQty ? serialQty : originalQty);
                                        qty = (originalQty > serialQty ? serialQty : originalQty);
                                        serialQty = serialQty - (originalQty > serialQty ? serialQty : originalQty);
                                    }
                                    else
                                    {
                                        qty = serialQty;
                                        receivingSerial.Qty = receivingSerial.Qty + serialQty;
                                        serialQty = 0;
                                    }
                                }
                                else
                                {
                                    if (!isOld)
                                    {
                                        var originalQty = selectedDetail.Qty - selectedDetail.ReceivedQty;
                                        // The item serial for SerialNo must already exist at the
                                        // staging bin, because its ItemSerialId is read directly
                                        // from the lookup.
                                        receivingSerial = new a_receiving_serial()
                                        {
                                            ReceivingDetailId = selectedDetail.ReceivingDetailId,
                                            Qty = originalQty > serialQty ? serialQty : originalQty,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedDate = DateTime.Parse(rcvDate),
                                            ReceivedBy = userId,
                                            ItemSerialId = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, conn).ItemSerialId,
                                            a_item_serial = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, conn),
                                            LastSyncedDate = DateTime.Now
                                        };
                                        qty = (originalQty > serialQty ? serialQty : originalQty);
                                        serialQty = serialQty - (originalQty > serialQty ? serialQty : originalQty);
                                    }
                                    else
                                    {
                                        receivingSerial = new a_receiving_serial()
                                        {
                                            ReceivingDetailId = selectedDetail.ReceivingDetailId,
                                            Qty = serialQty,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedDate = DateTime.Parse(rcvDate),
                                            ReceivedBy = userId,
                                            ItemSerialId = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, conn).ItemSerialId,
                                            a_item_serial = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, conn),
                                            LastSyncedDate = DateTime.Now
                                        };
                                        qty = serialQty;
                                        serialQty = 0;
                                    }
                                    // Adding the serial to the line's list is what makes the
                                    // BulkMerge insert it later.
                                    selectedDetail.a_receiving_serial.Add(receivingSerial);
                                }

                                // ReceivedQty is recomputed as the sum of all the line's serials.
                                // On the next pass, the open-quantity check at the top of the loop
                                // sees this new value.
                                selectedDetail.ReceivedQty = selectedDetail.a_receiving_serial.Sum(x => x.Qty);

                                // Looks for a payload whose SUDO equals the first order's
                                // reference. If one exists, the quantity is added to its line for
                                // this item code, or a new line is added.
                                if (intgModel != null && intgModel.Count > 0 && intgModel.Any(x => x.SUDO == orders.FirstOrDefault().ReceivingRefNo))
                                {
                                    var ir = intgModel.FirstOrDefault(x => x.SUDO == orders.FirstOrDefault().ReceivingRefNo);

                                    if (ir != null)
                                    {
                                        var goodsReceivingDetail = ir.GoodsReceivingDetails.FirstOrDefault(x => x.ITNO == selectedDetail.a_item_master.Code);
                                        if (goodsReceivingDetail != null)
                                        {
                                            // QTY is kept as a string. Example: "4" plus a qty of
                                            // 3 gives "7". The decimal qty is truncated by the int
                                            // cast.
                                            goodsReceivingDetail.QTY = (int.Parse(goodsReceivingDetail.QTY) + (int)qty).ToString();
                                        }
                                        else
                                        {
                                            ir.GoodsReceivingDetails.Add(new GoodsReceivingDetails()
                                            {
                                                RIDL = selectedDetail.LineNo.ToString(),
                                                ITNO = selectedDetail.a_item_master.Code,
                                                RIDN = selectedDetail.SupplierRefNo,
                                                QTY = ((int)qty).ToString(),
                                                PACN = selectedDetail.CtnNumber,
                                                GEDT = DateTime.Today.ToString("yyyyMMdd"),
                                                OEND = (selectedDetail.Qty - selectedDetail.ReceivedQty) <= 0 ? "1" : "0",
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    // Header fields come from the first order whose SourceBin is
                                    // RECEIVING, so at least one such order must be in the set.
                                    GoodsReceivingModel gr = new GoodsReceivingModel()
                                    {
                                        WHLO = StandardHelper.GetWarehouse(orders.FirstOrDefault(x => x.SourceBin == WarehouseZoneTypeEnum.RECEIVING.ToString()).WarehouseId, conn).Code,
                                        SUDO = orders.FirstOrDefault(x => x.SourceBin == WarehouseZoneTypeEnum.RECEIVING.ToString()).ReceivingRefNo,
                                        WHSL = "M1APRV",
                                        SUNO = orders.FirstOrDefault(x => x.SourceBin == WarehouseZoneTypeEnum.RECEIVING.ToString()).a_vendor.Code,
                                        BRE2 = ""
                                    };
                                    gr.GoodsReceivingDetails.Add(new GoodsReceivingDetails()
                                    {
                                        RIDL = selectedDetail.LineNo.ToString(),
                                        ITNO = selectedDetail.a_item_master.Code,
                                        RIDN = selectedDetail.SupplierRefNo,
                                        QTY = ((int)qty).ToString(),
                                        PACN = selectedDetail.CtnNumber,
                                        GEDT = DateTime.Today.ToString("yyyyMMdd"),
                                        OEND = (selectedDetail.Qty - selectedDetail.ReceivedQty) <= 0 ? "1" : "0",
                                    });
                                    intgModel.Add(gr);
                                }
                            }
                        }
                    }

                    if (validSerials != null && validSerials.Count > 0)
                    {
                        // Flags the item masters of every RFID-scanned code with TrackByRfid. It
                        // uses MySQL-style b'1' and now() syntax. The change is written at once,
                        // apart from the bulk writes below.
                        conn.Execute("update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0", new
                        {
                            Masters = validSerials.Select(x => x.ItemMasterCode).ToList()
                        });
                        foreach (var serial in validSerials)
                        {
                            // An EPC already present at the staging bin is treated as a duplicate
                            // and gets no receiving serial. A new EPC gets a fresh item serial and
                            // receiving serial.
                            a_item_serial itemserial = StandardHelper.GetSerial(serial.EpcNo, receivingBin.BinId, conn);

                            if (itemserial == null)
                            {
                                // Unlike the non-RFID path, this line choice does not filter on
                                // IsActive. Full lines fall back to the last line for the item
                                // code.
                                var selectedDetail = orders
                                    .SelectMany(x => x.a_receiving_detail).FirstOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode && x.Qty - x.ReceivedQty > 0);
                                if (selectedDetail == null)
                                {
                                    selectedDetail = orders
                                        .SelectMany(x => x.a_receiving_detail).LastOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode);
                                }
                                // Only item serials created on this path set ReservedFlag. Their
                                // Qty is the scan's own quantity, not a group total.
                                itemserial = new a_item_serial()
                                {
                                    Serial = serial.EpcNo,
                                    EncodedEPC = serial.EpcNo,
                                    Qty = serial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Parse(rcvDate),
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = serial.ItemMasterId,
                                    ItemUomId = serial.ItemUomId,
                                    CreatedBy = userId,
                                    ReservedFlag = true,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    SubWarehouseId = sw.SubWarehouseId,
                                };
                                // ItemSerialId is left unset here. The AfterAction hook fills it
                                // in once the parent item serial has been inserted.
                                var newreceivingserial = new a_receiving_serial()
                                {
                                    ReceivingDetailId = selectedDetail.ReceivingDetailId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = DateTime.Parse(rcvDate),
                                    ReceivedBy = userId,
                                    a_item_serial = itemserial,
                                    LastSyncedDate = DateTime.Now
                                };
                                newreceivingserial.a_item_serial = itemserial;
                                // The same receiving serial object sits in both the item serial's
                                // collection and the line's collection. The id set by the hook
                                // through the first collection is therefore what the merge writes
                                // through the second.
                                itemserial.a_receiving_serial.Add(newreceivingserial);
                                dapper_item_serial.Add(itemserial);
                                selectedDetail.a_receiving_serial.Add(newreceivingserial);
                                selectedDetail.ReceivedQty = selectedDetail.a_receiving_serial.Sum(x => x.Qty);
                                if (intgModel != null && intgModel.Count > 0 && intgModel.Any(x => x.SUDO == orders.FirstOrDefault().ReceivingRefNo))
                                {
                                    var ir = intgModel.FirstOrDefault(x => x.SUDO == orders.FirstOrDefault().ReceivingRefNo);

                                    if (ir != null)
                                    {
                                        var goodsReceivingDetail = ir.GoodsReceivingDetails.FirstOrDefault(x => x.ITNO == selectedDetail.a_item_master.Code);
                                        if (goodsReceivingDetail != null)
                                        {
                                            // Parses the stored QTY as a decimal, adds the new
                                            // serial's quantity, and truncates the result to an
                                            // int before turning it back into a string.
                                            goodsReceivingDetail.QTY = ((int)(decimal.Parse(goodsReceivingDetail.QTY) + newreceivingserial.Qty)).ToString();
                                        }
                                        else
                                        {
                                            ir.GoodsReceivingDetails.Add(new GoodsReceivingDetails()
                                            {
                                                RIDL = selectedDetail.LineNo.ToString(),
                                                ITNO = selectedDetail.a_item_master.Code,
                                                RIDN = selectedDetail.SupplierRefNo,
                                                QTY = ((int)newreceivingserial.Qty).ToString(),
                                                PACN = selectedDetail.CtnNumber,
                                                GEDT = DateTime.Today.ToString("yyyyMMdd"),
                                                OEND = (selectedDetail.Qty - selectedDetail.ReceivedQty) <= 0 ? "1" : "0",
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    GoodsReceivingModel gr = new GoodsReceivingModel()
                                    {
                                        WHLO = StandardHelper.GetWarehouse(orders.FirstOrDefault(x => x.SourceBin == WarehouseZoneTypeEnum.RECEIVING.ToString()).WarehouseId, conn).Code,
                                        SUDO = orders.FirstOrDefault(x => x.SourceBin == WarehouseZoneTypeEnum.RECEIVING.ToString()).ReceivingRefNo,
                                        WHSL = "M1APRV",
                                        SUNO = orders.FirstOrDefault(x => x.SourceBin == WarehouseZoneTypeEnum.RECEIVING.ToString()).a_vendor.Code,
                                        BRE2 = ""
                                    };
                                    gr.GoodsReceivingDetails.Add(new GoodsReceivingDetails()
                                    {
                                        RIDL = selectedDetail.LineNo.ToString(),
                                        ITNO = selectedDetail.a_item_master.Code,
                                        RIDN = selectedDetail.SupplierRefNo,
                                        QTY = ((int)newreceivingserial.Qty).ToString(),
                                        PACN = selectedDetail.CtnNumber,
                                        GEDT = DateTime.Today.ToString("yyyyMMdd"),
                                        OEND = (selectedDetail.Qty - selectedDetail.ReceivedQty) <= 0 ? "1" : "0",
                                    });
                                    intgModel.Add(gr);
                                }
                            }
                            else
                            {
                                // Marks the incoming scan as a duplicate and stamps the regrade
                                // fields on the loaded item serial. No receiving serial is created
                                // for this scan.
                                serial.IsDuplicate = true;
                                itemserial.RegradedBy = userId;
                                itemserial.RegradedDate = DateTime.Now;
                            }
                        }
                    }

                    if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count > 0)
                    {
                        // Loads the item masters for the distinct codes of the wrong scans. A code
                        // with no master gets a null ItemMasterId and the description "Invalid
                        // SKU".
                        List<a_item_master> itemmaster = conn
                            .Query<a_item_master>("select * from a_item_master where Code in @Codes", new
                            {
                                Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode)
                            }).ToList();

                        foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                        {
                            if (!wrongserial.IsRfid)
                            {
                                // A non-RFID wrong scan becomes one invalid-scan row per unit.
                                // Example: Qty 3 gives three rows with the same Serial. An RFID
                                // wrong scan always gives one row.
                                for (int i = 0; i < wrongserial.Qty; i++)
                                {
                                    dapper_invalid_scan.Add(new a_invalid_scan()
                                    {
                                        TranId = TransactionId,
                                        ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                        ItemMasterCode = wrongserial.ItemMasterCode,
                                        Serial = wrongserial.EpcNo,
                                        TranType = "Normal Receiving",
                                        WarehouseId = orders.FirstOrDefault().WarehouseId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivingId = orders.FirstOrDefault().ReceivingId,
                                        IsNotified = false
                                    });
                                }
                            }
                            else
                            {
                                dapper_invalid_scan.Add(new a_invalid_scan()
                                {
                                    TranId = TransactionId,
                                    ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                    ItemMasterCode = wrongserial.ItemMasterCode,
                                    Serial = wrongserial.EpcNo,
                                    TranType = "Normal Receiving",
                                    WarehouseId = orders.FirstOrDefault().WarehouseId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivingId = orders.FirstOrDefault().ReceivingId,
                                    IsNotified = false
                                });
                            }
                        }

                        // Builds one notification for the first order, with one entry per item
                        // code. The quantities are summed and truncated to int.
                        var invalidNotif = new List<InvalidScanModel>();
                        invalidNotif.Add(new InvalidScanModel()
                        {
                            OrderId = orders.FirstOrDefault().ReceivingId,
                            Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new InvalidItem()
                            {
                                SKU = d.FirstOrDefault().ItemMasterCode,
                                Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                                Qty = (int)d.Sum(f => f.Qty),
                                ScannedDate = DateTime.Now
                            }).ToList()
                        });

                        // The email goes out before any of the batch's bulk writes run.
                        EmailHelper.SendInvalidScanEmail(compId, true, invalidNotif);
                    }

                    // Inserts only item serials whose ItemSerialId is still 0, which are the RFID
                    // ones. Those inserted earlier already got their ids through the Identity
                    // mapping. This must run before the merge, so the hook can give the new
                    // receiving serials their ItemSerialId.
                    pipeline.Execute(() => context.BulkInsert(dapper_item_serial.Where(x => x.ItemSerialId == 0).ToList()));
                    pipeline.Execute(SaveReceivingSerials);

                    // The reload replaces the in-memory orders with the stored rows, so the
                    // quantities below include everything just written.
                    pipeline.Execute(ReloadReceivingHeaders);

                    if (rcv_header != null)
                    {
                        // Rebuilds each order from the flattened rows. Single() holds because each
                        // row object has exactly one detail and either one serial or none. A line
                        // with no serial row keeps an empty list.
                        orders = rcv_header.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            var header = g.First();
                            header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                .GroupBy(a => a.ReceivingDetailId)
                                .Select(v =>
                                {
                                    var a = v.First();
                                    if (a.a_receiving_serial.Count > 0)
                                    {
                                        a.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                    }
                                    return a;
                                }).ToList();
                            return header;
                        }).ToList();

                        foreach (var order in orders)
                        {
                            foreach (var d in order.a_receiving_detail.Where(x => x.IsActive))
                            {
                                // Example: active serials of 4 and 6 plus an inactive one of 2
                                // give a ReceivedQty of 10. Inactive lines keep the value they
                                // were read with.
                                d.ReceivedQty = d.a_receiving_serial.Where(x => x.IsActive).Sum(x => x.Qty);
                            }

                            order.a_receiving_detail.ToList().ForEach(x =>
                            {
                                // A line with no serials at all is deactivated before the
                                // completion check.
                                if (x.a_receiving_serial.Count == 0 && x.IsActive)
                                {
                                    x.IsActive = false;
                                }
                            });
                            // An order counts as complete only when every line is active and has
                            // nothing left open. A single inactive line, including one just
                            // deactivated above, stops completion. Orders without lines are not
                            // reloaded, because the reload uses an inner join.
                            if (order.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0 && x.IsActive))
                            {
                                order.IsReceived = true;
                                order.IsGenerated = true;
                                order.ReceivedBy = userId;
                                order.ReceivedDate = DateTime.Now;

                                var POASNCompletedNotification = "PO/ASN (Completed)";
                                // The completion email is sent only when the company has an active
                                // notification with this name.
                                var alertIdno = conn.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new
                                {
                                    Type = POASNCompletedNotification,
                                    compId
                                });
                                if (alertIdno != null)
                                {
                                    EmailHelper.SendPOASNReceivingEmail(compId, order.ReceivingId, POASNCompletedNotification);
                                }

                                logDescription.Add("PO/ASN Receiving: [" + order.ReceivingRefNo + "] received by " + userName + "!");
                            }

                        }

                        // Writes the recomputed headers and lines. These objects come from the
                        // reload, so only changes made after it are saved.
                        pipeline.Execute(SaveReceivingHeaders);
                    }

                    // The task is not awaited. The response returns without waiting for the
                    // integration call, and any exception it throws is not observed here.
                    Task.Run(async () =>
                    {
                        if (intgModel != null && intgModel.Count > 0)
                        {
                            await IntegrationHelper.CreateGoodsReceivedTask(compId, intgModel, false);
                        }
                    });
                }

                return resp;
            }
        }
    }
}
