/*
 * Receives one PO/ASN order's scans into the staging bin and updates the order's received
 * quantities. The order's headers, lines and existing serials are loaded as flat joined rows and
 * regrouped into order objects. Bulk item codes with no serial at the bin get one serial holding
 * their summed quantity, and each new RFID tag gets an item serial plus a receiving serial on a
 * line of its item. ERP goods-receipt models and invalid-scan rows are built in memory. The new
 * rows are inserted, the order is reloaded, quantities and received flags are recomputed and
 * saved. Invalid scans, ERP posting and completion e-mails then run in a background task after the
 * method returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Data.Entity;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using JsonDataClass;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Dapper;
using LogHelper = Cyrivel.Core.V2.Helpers.LogHelper;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Every item in receivingList.ItemSerialList is received against the order with id
        /// receivingList.OrderId, in the warehouse given by receivingList.Warehouse.
        /// </summary>
        public static async Task<JsonBatchResponse> UpdatePelvilixPairingSerialsType2_Dev(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            JsonBatchResponse result = new JsonBatchResponse();

            // Log context for the post-receiving task, which writes logDescription or the
            // exception text through it.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePelvilixPairingSerials",
                CompId = compId
            };
            // Loaded before the connection opens; only EnableIntegration is read, in the
            // background task.
            a_company company = StandardHelper.GetCompany(compId);
            // This connection is disposed when the method returns, while the background task may
            // still be running; that task therefore opens its own.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (Z.Dapper.Plus.DapperPlusContext context = new Z.Dapper.Plus.DapperPlusContext(connection))
            {
                // A 17-digit local timestamp to the millisecond, shared as TranId by every
                // invalid-scan row of this call.
                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Kept as text and parsed back with DateTime.Parse, so every serial of this call
                // gets the same received time, to the second.
                string rcvDate = DateTime.Now.ToString();
                DateTime CurrentDate = DateTime.Today;

                List<string> logDescription = new List<string>();
                List<a_receiving> dapper_receiving = new List<a_receiving>();
                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                List<a_receiving_serial> dapper_receiving_serials = new List<a_receiving_serial>();
                List<Cyrivel.Core.V2.Models.TransactionModel> transactions = new List<Core.V2.Models.TransactionModel>();
                List<Cyrivel.Core.V2.Models.SummaryModel> summary = new List<Core.V2.Models.SummaryModel>();
                List<a_system_log> dapper_system_log = new List<a_system_log>();
                List<a_invalid_scan> dapper_invalid_scan = new List<a_invalid_scan>();
                List<long> rcvSerialIds = new List<long>();
                List<GoodsReceivingModel> intgModel = new List<GoodsReceivingModel>();

                // Once an item serial is inserted or merged, its generated id is copied onto each
                // receiving serial attached to it. Those receiving serials are inserted later and
                // need this key.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        // Bulk serials from the non-RFID pass have no attached receiving serials,
                        // so this loop does nothing for them.
                        x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId);
                    }
                });

                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId).AfterAction(ReceivingSerialAfterAction);
                List<a_receiving> rcv_header = null;
                // The warehouse's staging bin. Every lookup and every new serial in this call uses
                // its BinId.
                a_bin receivingBin = StandardHelper.GetStagingBinLocationWithConn(receivingList.Warehouse.WarehouseId, connection, true, false, false);
                // The same "M1APRV" code is sent as WHSL in the ERP models built below.
                a_sub_warehouse subWareHouseReceived = StandardHelper.GetSubWarehouse("M1APRV", receivingList.Warehouse.WarehouseId, connection);
                DapperExtensions.pipeline.Execute(LoadReceivingHeaders);

                // Receiving serials record each generated id, the same way as the other pairing
                // flows.
                void ReceivingSerialAfterAction(Z.Dapper.Plus.DapperPlusActionKind actionType, a_receiving_serial x)
                {
                    TrackMergedReceivingSerial(rcvSerialIds, actionType, x);
                }

                // Loads the scanned order as one row per header, detail and serial, with its vendor
                // and each detail's item master, as the grouping below expects.
                void LoadReceivingHeaders()
                {
                    // Dapper creates a new header, line and serial object for each joined row.
                    // Each header therefore carries exactly one line, and each line at most one
                    // serial, until the rows are regrouped below.
                    rcv_header = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_vendor, a_item_master, a_receiving>(
                        "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid " +
                        "inner join a_vendor d on d.vendorid = a.vendorid inner join a_item_master e on e.itemmasterid = b.itemmasterid where a.receivingid = @OrderId and b.IsActive",
                        (header, detail, serial, vendor, itemmaster) =>
                        {
                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                            header.a_receiving_detail.Add(detail);
                            header.a_vendor = vendor;
                            detail.a_item_master = itemmaster;
                            detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                            // The left join yields a null serial for a line with none, which
                            // leaves that line's serial list empty.
                            if (serial != null) detail.a_receiving_serial.Add(serial);
                            return header;
                        },
                        new { OrderId = receivingList.OrderId },
                        splitOn: "ReceivingDetailId, ReceivingSerialId, VendorId, ItemMasterId").ToList();
                }

                if (rcv_header != null)
                {
                    // Rebuilds the object tree from the flat rows. For example, a line with three
                    // serials arrives as three rows; the first line object is kept and given the
                    // three single serials. A line with no serials keeps its empty list. The query
                    // filters on one order id, so at most one order results.
                    List<a_receiving> orders = rcv_header.GroupBy(x => x.ReceivingId).Select(g =>
                    {
                        var header = g.First();
                        header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v =>
                        {
                            var detail = v.First();
                            if (detail.a_receiving_serial.Count > 0)
                            {
                                detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                            }
                            return detail;
                        }).ToList();
                        return header;
                    }).ToList();

                    // A line still short of its quantity for the scanned item.
                    bool IsOpenDetailForSerial(a_receiving_detail detail, JsonItemSerial serial)
                    {
                        // For example, a line of Qty 10 with ReceivedQty 10 is skipped, while one
                        // with ReceivedQty 9 is still open.
                        return IsDetailForSerial(detail, serial) && detail.Qty - detail.ReceivedQty > 0;
                    }

                    // A line of the scanned item.
                    bool IsDetailForSerial(a_receiving_detail detail, JsonItemSerial serial)
                    {
                        return detail.ItemMasterId == serial.ItemMasterId;
                    }

                    // One export model per order: the model whose SUDO is the detail's order number.
                    bool IsModelForDetail(GoodsReceivingModel model, a_receiving_detail detail)
                    {
                        // The order is found again through orders on every call. Because orders is
                        // a captured variable, calls made after the reload below see the reloaded
                        // orders.
                        return model.SUDO == orders.FirstOrDefault(x => IsOrderOfDetail(x, detail))?.ReceivingRefNo;
                    }

                    // One export line per detail: same line number and item code.
                    bool IsLineForDetail(GoodsReceivingDetails line, a_receiving_detail detail)
                    {
                        // RIDL holds the line number as text, so the comparison is between
                        // strings.
                        return line.RIDL == detail.LineNo.ToString() && line.ITNO == detail.a_item_master.Code;
                    }

                    bool IsOrderOfDetail(a_receiving order, a_receiving_detail detail)
                    {
                        return order.ReceivingId == detail.ReceivingId;
                    }

                    // The bulk serials created for item codes with none at the staging bin.
                    void InsertItemSerials()
                    {
                        // Bulk serials have no receiving serials attached, so the after-action
                        // hook only receives their ids here.
                        context.BulkInsert(dapper_item_serial);
                    }

                    // The new receiving serials of this batch, after their new tagged item serials
                    // so the after-action hook has set ItemSerialId on each.
                    void InsertReceivingSerials()
                    {
                        // Only the receiving serials created in the RFID pass have
                        // ReceivingSerialId 0; loaded rows already carry database ids.
                        dapper_receiving_serials = orders.SelectMany(x => x.a_receiving_detail).SelectMany(x => x.a_receiving_serial).Where(x => x.ReceivingSerialId == 0).ToList();
                        // Distinct works by reference, so each new item serial object is inserted
                        // once even if several receiving serials point to it.
                        var newItemSerials = dapper_receiving_serials.Select(x => x.a_item_serial).Where(x => x != null && x.ItemSerialId == 0).Distinct().ToList();
                        if (newItemSerials.Count > 0) context.BulkInsert(newItemSerials);
                        if (dapper_receiving_serials.Count > 0) context.BulkInsert(dapper_receiving_serials);
                    }

                    void RefreshReceivingHeaders()
                    {
                        // Re-reads the rows from the database so the regrouping below works on the
                        // inserted serials and their real ids.
                        LoadReceivingHeaders();
                    }

                    // Saves the headers and their lines with the received quantities and flags.
                    void UpdateReceivingOrders()
                    {
                        // Updates the order headers and, through AlsoBulkUpdate, every line under
                        // them, in one call.
                        context.BulkUpdate(orders).AlsoBulkUpdate(x => x.a_receiving_detail);
                    }

                    // After the response: the invalid scans are saved, the goods receipts posted to
                    // the ERP when the company integrates, and the completion e-mail sent for each
                    // order closed in this call, on a connection of its own.
                    async Task RunPostReceivingTasksAsync()
                    {
                        // The task is started and never awaited, so any exception is caught here
                        // and logged rather than lost.
                        try
                        {
                            using (var postConnection = new CyrivelDataEntities().Database.Connection)
                            {
                                // Invalid-scan rows are saved only here, after the response. The
                                // invalid-scan e-mail is sent earlier, on the request path.
                                if (dapper_invalid_scan.Count > 0)
                                {
                                    new Z.Dapper.Plus.DapperPlusContext(postConnection).BulkInsert(dapper_invalid_scan);
                                }

                                if (company.EnableIntegration)
                                {
                                    foreach (var model in intgModel)
                                    {
                                        // Models are posted one at a time, each awaited before the
                                        // next.
                                        await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.GoodsReceiving(compId, userId, userName, model, true, "POASNReceiving");
                                    }
                                }

                                // Reads orders when the task runs, after it was replaced by the
                                // reloaded list, so IsReceived reflects the flags set during
                                // recomputation.
                                foreach (var order in orders.Where(x => x.IsReceived))
                                {
                                    var changeType = "PO/ASN (Completed)";
                                    // The completion e-mail goes out only if the company has an
                                    // active "PO/ASN (Completed)" notification.
                                    var notifyType = postConnection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new { Type = changeType, compId = compId });
                                    if (notifyType != null)
                                    {
                                        EmailHelper.SendPOASNReceivingEmail(compId, order.ReceivingId, changeType);
                                    }
                                }
                            }
                            // Reached only when every step above succeeded; otherwise only the
                            // exception text is logged.
                            Logger.Log(TransactionType.Receiving.ToString(), logDescription);
                        }
                        catch (Exception e)
                        {
                            Logger.Log(TransactionType.Receiving.ToString(), new List<string> { LogHelper.GetExceptionMessage(e) });
                        }
                    }

                    // Tags flagged as RFID are each received individually below.
                    List<JsonItemSerial> rfidList = receivingList.ItemSerialList.Where(x => x.IsRfid).ToList();
                    // Groups the whole scanned list by item code, RFID entries included, so one
                    // bulk serial per code can be checked.
                    var nonRfidList = receivingList.ItemSerialList.GroupBy(x => x.ItemMasterCode).ToList();
                    a_item_serial nonRfidSerial;
                    a_item_serial rfidSerial;
                    if (nonRfidList != null && nonRfidList.Count > 0)
                    {
                        foreach (var cyrivelItem in nonRfidList)
                        {
                            // Check Serial
                            var dapper_item_serial2 = StandardHelper.GetSerial(cyrivelItem.Key, receivingBin.BinId, connection);
                            if (dapper_item_serial2 == null)
                            {
                                nonRfidSerial = new Data.Model.a_item_serial()
                                {
                                    Serial = cyrivelItem.Key,
                                    EncodedEPC = cyrivelItem.Key,
                                    Qty = cyrivelItem.Sum(x => x.Qty),
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Parse(rcvDate),
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = cyrivelItem.FirstOrDefault().ItemMasterId,
                                    ItemUomId = cyrivelItem.FirstOrDefault().ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    SubWarehouseId = subWareHouseReceived.SubWarehouseId
                                };
                                dapper_item_serial.Add(nonRfidSerial);
                            }
                        }
                        // Inserted before the RFID pass, which looks up serials at the same bin on
                        // the same connection.
                        if (dapper_item_serial.Count > 0)
                        {
                            DapperExtensions.pipeline.Execute(InsertItemSerials);
                        }
                    }

                    if (rfidList != null && rfidList.Count > 0)
                    {
                        foreach (var serial in rfidList)
                        {
                            // A tag already at the staging bin is treated as a duplicate; only an
                            // unknown EPC creates rows.
                            rfidSerial = StandardHelper.GetSerial(serial.EpcNo, receivingBin.BinId, connection);
                            if (rfidSerial == null)
                            {
                                // The first line of the scanned item that still has quantity open,
                                // searched across all loaded orders.
                                a_receiving_detail selectedDetail = orders.SelectMany(x => x.a_receiving_detail).FirstOrDefault(x => IsOpenDetailForSerial(x, serial));
                                if (selectedDetail == null)
                                {
                                    // When every line of the item is already full, the tag goes to
                                    // the item's last line, so the extra quantity is recorded
                                    // there.
                                    selectedDetail = orders.SelectMany(x => x.a_receiving_detail).LastOrDefault(x => IsDetailForSerial(x, serial));
                                }
                                rfidSerial = new Data.Model.a_item_serial()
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
                                    SubWarehouseId = subWareHouseReceived.SubWarehouseId
                                };
                                a_receiving_serial receivingSerial = new a_receiving_serial()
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
                                    a_item_serial = rfidSerial,
                                    LastSyncedDate = DateTime.Now
                                };
                                // The link from the item serial lets the after-action hook copy
                                // the new ItemSerialId onto this receiving serial.
                                rfidSerial.a_receiving_serial.Add(receivingSerial);
                                // The link from the line lets InsertReceivingSerials find the new
                                // row, with id 0, and lets the next line total it.
                                selectedDetail.a_receiving_serial.Add(receivingSerial);
                                // Recomputed from every serial on the line. For example, if a line
                                // of Qty 10 already has 9 received, one new tag of Qty 1 makes
                                // ReceivedQty 10, which sets OEND to "1" below.
                                selectedDetail.ReceivedQty = selectedDetail.a_receiving_serial.Sum(x => x.Qty);

                                // One goods-receipt model per order is built up in memory, and the
                                // background task posts each to the ERP when integration is on.
                                if (intgModel != null && intgModel.Count > 0 && intgModel.Any(x => IsModelForDetail(x, selectedDetail)))
                                {
                                    GoodsReceivingModel receivingModel = intgModel.FirstOrDefault(x => IsModelForDetail(x, selectedDetail));
                                    if (receivingModel != null)
                                    {
                                        GoodsReceivingDetails receivingDetail = receivingModel.GoodsReceivingDetails.FirstOrDefault(x => IsLineForDetail(x, selectedDetail));
                                        if (receivingDetail != null)
                                        {
                                            // The running quantity is stored as text. It is parsed
                                            // as a decimal, the tag's Qty is added and the result
                                            // is truncated to int. For example, "3" plus 1 becomes
                                            // "4".
                                            receivingDetail.QTY = ((int)(decimal.Parse(receivingDetail.QTY) + receivingSerial.Qty)).ToString();
                                            // Overwritten on every tag, so OEND reflects the
                                            // line's state after the last tag added to it.
                                            receivingDetail.OEND = selectedDetail.Qty - selectedDetail.ReceivedQty <= 0 ? "1" : "0";
                                        }
                                        else
                                        {
                                            receivingModel.GoodsReceivingDetails.Add(new GoodsReceivingDetails()
                                            {
                                                RIDL = selectedDetail.LineNo.ToString(),
                                                ITNO = selectedDetail.a_item_master.Code,
                                                RIDN = selectedDetail.SupplierRefNo,
                                                QTY = ((int)receivingSerial.Qty).ToString(),
                                                PACN = selectedDetail.CtnNumber,
                                                GEDT = DateTime.Today.ToString("yyyyMMdd"),
                                                OEND = selectedDetail.Qty - selectedDetail.ReceivedQty <= 0 ? "1" : "0"
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    // The first tag of an order creates its model, carrying the
                                    // warehouse code, the order's reference number as SUDO, and
                                    // the vendor code.
                                    GoodsReceivingModel newModel = new GoodsReceivingModel()
                                    {
                                        WHLO = StandardHelper.GetWarehouse(orders.FirstOrDefault(x => IsOrderOfDetail(x, selectedDetail)).WarehouseId, connection).Code,
                                        SUDO = orders.FirstOrDefault(x => IsOrderOfDetail(x, selectedDetail)).ReceivingRefNo,
                                        WHSL = "M1APRV",
                                        SUNO = orders.FirstOrDefault(x => IsOrderOfDetail(x, selectedDetail)).a_vendor.Code,
                                        BRE2 = ""
                                    };
                                    newModel.GoodsReceivingDetails.Add(new GoodsReceivingDetails()
                                    {
                                        RIDL = selectedDetail.LineNo.ToString(),
                                        ITNO = selectedDetail.a_item_master.Code,
                                        RIDN = selectedDetail.SupplierRefNo,
                                        QTY = ((int)receivingSerial.Qty).ToString(),
                                        PACN = selectedDetail.CtnNumber,
                                        GEDT = DateTime.Today.ToString("yyyyMMdd"),
                                        OEND = selectedDetail.Qty - selectedDetail.ReceivedQty <= 0 ? "1" : "0"
                                    });
                                    intgModel.Add(newModel);
                                }
                            }
                            else
                            {
                                // A known tag creates no receiving serial. The scan is only
                                // flagged as a duplicate and the found serial's regrade user and
                                // time are set in memory.
                                serial.IsDuplicate = true;
                                rfidSerial.RegradedBy = userId;
                                rfidSerial.RegradedDate = DateTime.Now;
                            }
                        }
                    }

                    if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count > 0) // Check for Invalid Tags
                    {
                        // Item masters for all wrong-scan codes are fetched in one query; Dapper
                        // expands the code list into the IN clause.
                        var itemmaster = connection.Query<a_item_master>("select * from a_item_master where Code in @Codes", new { Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }).ToList();
                        foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                        {
                            if (!wrongserial.IsRfid)
                            {
                                // A wrong bulk scan gives one invalid-scan row per unit of its
                                // quantity; for example, Qty 3 gives three rows with the same
                                // serial.
                                for (int i = 0; i < wrongserial.Qty; i++)
                                {
                                    // ItemMasterId stays null for a code that is not in the item
                                    // master. The warehouse and receiving ids come from the first
                                    // loaded row.
                                    dapper_invalid_scan.Add(new a_invalid_scan() { TranId = TransactionId, TranType = "Normal Receiving", ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode)?.ItemMasterId, ItemMasterCode = wrongserial.ItemMasterCode, Serial = wrongserial.EpcNo, CreatedBy = userId, CreatedDate = DateTime.Now, WarehouseId = rcv_header.FirstOrDefault().WarehouseId, ReceivingId = rcv_header.FirstOrDefault().ReceivingId, IsNotified = false });
                                }
                            }
                            else
                            {
                                // A wrong RFID tag gives a single row, whatever its quantity.
                                dapper_invalid_scan.Add(new a_invalid_scan() { TranId = TransactionId, TranType = "Normal Receiving", ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode)?.ItemMasterId, ItemMasterCode = wrongserial.ItemMasterCode, Serial = wrongserial.EpcNo, CreatedBy = userId, CreatedDate = DateTime.Now, WarehouseId = rcv_header.FirstOrDefault().WarehouseId, ReceivingId = rcv_header.FirstOrDefault().ReceivingId, IsNotified = false });
                            }
                        }
                        // The invalid-scan e-mail lists one entry per code, with quantities summed
                        // and truncated to int.
                        List<InvalidScanModel> invalidModel = new List<InvalidScanModel>();
                        invalidModel.Add(new InvalidScanModel()
                        {
                            OrderId = rcv_header.FirstOrDefault().ReceivingId,
                            Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new InvalidItem()
                            {
                                SKU = d.FirstOrDefault().ItemMasterCode,
                                Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                                Qty = (int)d.Sum(f => f.Qty),
                                ScannedDate = DateTime.Now
                            }).ToList()
                        });
                        // Sent synchronously, before the receiving serials are inserted.
                        EmailHelper.SendInvalidScanEmail(compId, true, invalidModel);
                    }

                    // Order matters here: the inserts must finish before the reload, or the
                    // reloaded rows would lack the new serials.
                    DapperExtensions.pipeline.Execute(InsertReceivingSerials);
                    DapperExtensions.pipeline.Execute(RefreshReceivingHeaders);
                    if (rcv_header != null)
                    {
                        // The same regrouping as before, run on the reloaded rows. It replaces
                        // orders, so the helper functions and the background task now see these
                        // objects.
                        orders = rcv_header.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            var header = g.First();
                            header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v =>
                            {
                                var detail = v.First();
                                if (detail.a_receiving_serial.Count > 0)
                                {
                                    detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                }
                                return detail;
                            }).ToList();
                            return header;
                        }).ToList();
                        foreach (var order in orders)
                        {
                            foreach (var detailLine in order.a_receiving_detail)
                            {
                                // Totals now come from the serials stored in the database, not
                                // from the in-memory additions.
                                detailLine.ReceivedQty = detailLine.a_receiving_serial.Sum(x => x.Qty);
                            }
                            order.a_receiving_detail.ToList().ForEach(x =>
                            {
                                // A line is flagged received once its serials cover its quantity.
                                // This code only sets the flag and never clears it.
                                if (x.Qty - x.ReceivedQty <= 0) { x.IsReceived = true; }
                            });
                            // The order closes only when every line is covered. Closing stamps the
                            // receiving user and time and adds a log line.
                            if (order.a_receiving_detail.All(x => x.Qty - x.ReceivedQty <= 0))
                            {
                                order.IsReceived = true;
                                order.IsGenerated = true;
                                order.ReceivedBy = userId;
                                order.ReceivedDate = DateTime.Now;
                                logDescription.Add("PO/ASN Receiving: [" + order.ReceivingRefNo + "] received by " + userName + "!");
                            }
                        }

                        // Saves the recomputed quantities and flags for headers and lines.
                        DapperExtensions.pipeline.Execute(UpdateReceivingOrders);
                    }

                    // Fire and forget: the result is returned without waiting, and this task's
                    // outcome is only logged.
                    _ = Task.Run(() => RunPostReceivingTasksAsync());

                }
                // Returned as created; nothing in this method sets any of its fields.
                return result;
            }
        }
    }

}
