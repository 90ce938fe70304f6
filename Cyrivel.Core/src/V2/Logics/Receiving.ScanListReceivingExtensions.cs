/*
 * Posts scanned serials against receiving orders and writes the results in bulk with Dapper Plus.
 * ReceiveAsync loads receiving rows by detail ids or by order ids. It matches each scan to a
 * detail with the same item master and builds item serial and receiving serial rows. It raises
 * received quantities, merges and updates everything, then records inventory transactions, stock
 * summaries and optional integration calls. TransferInConfirm loads rows by detail ids only and
 * refreshes summaries before its per-scan loop. Each scan moves quantity from in-transit to
 * received and is written inside the loop, and the details are updated afterwards.
 */
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using static JsonDataClass.GlobalSettingModel;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a status object rather than throwing: any exception inside the try is turned
        /// into status 0 carrying the exception message.
        /// </summary>
        public static async Task<JsonStatus<JsonDataTable>> ReceiveAsync(this JsonItemSerialList receivingList, int userId, string userName, string ipAddress, int compId)
        {
            JsonStatus<JsonDataTable> response = new JsonStatus<JsonDataTable>();
            Cyrivel.Data.Model.a_company company = AMSHelper.GetCompanyConfig(compId);
            var rcvSerialIds = new List<long>();
            var transactions = new List<TransactionModel>();
            var intgModel = new List<GoodsReceivingModel>();
            // One id for the whole call, passed as the batch id to the transaction update at 316.
            string TransactionId = Guid.NewGuid().ToString();

            LogHelper Logger = new LogHelper(userId, compId, ipAddress, userName);
            Logger.ActualLog("Perform Receive");
            try
            {
                // Returns before any connection is opened when there are no scans, so nothing is
                // read or written.
                if (receivingList.ItemSerialList == null || receivingList.ItemSerialList.Count() == 0) return new JsonStatus<JsonDataTable>() { status = 0, message = Message.EMPTY_LIST };
                using (var connection = GlobalHelper.GetConnection())
                {
                    var context = new DapperPlusContext((DbConnection)connection);

                    // The hook is registered before any bulk call on this context. It records
                    // ReceivingSerialId only for inserts and merges of receiving serials, so
                    // BulkUpdate of orders adds nothing. These ids decide which transactions are
                    // built at 270.
                    context.Entity<Data.Model.a_receiving_serial>().AfterAction((ActionType, x) => {
                        if(ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            rcvSerialIds.Add(x.ReceivingSerialId);
                        }
                    });

                    IEnumerable<Cyrivel.Data.Model.a_receiving> rcv_header;
                    // Filters by DetailIds when any are given; otherwise the OrderNos list is
                    // bound to ReceivingId.
                    if (receivingList.DetailIds != null && receivingList.DetailIds.Count > 0)
                    {
                        // SELECT * returns columns in the order receiving, detail, serial, item
                        // serial, vendor, item master, matching the generic arguments. Each
                        // splitOn column marks where the next type's columns begin. The serial
                        // comes back null when the LEFT JOIN finds no receiving serial row.
                        rcv_header = connection.Query<
                            Data.Model.a_receiving,
                            Data.Model.a_receiving_detail,
                            Data.Model.a_receiving_serial,
                            Data.Model.a_item_serial,
                            Data.Model.a_vendor,
                            Data.Model.a_item_master,
                            Cyrivel.Data.Model.a_receiving
                        >(@"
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
                    ",
                        (header, detail, serial, itemserial, vendor, itemmaster) =>
                        {
                            // Dapper builds new objects for every row, so each header holds one
                            // detail and at most one serial. A detail with 3 serials therefore
                            // appears as 3 separate header objects, each with its own copy of that
                            // detail.
                            header.a_receiving_detail                           = header.a_receiving_detail         ?? new List<Data.Model.a_receiving_detail>();
                                header.a_receiving_detail.Add(detail);
                                detail.a_receiving_serial                       = detail.a_receiving_serial         ?? new List<Data.Model.a_receiving_serial>();
                                    header.a_vendor                             = vendor;
                                    detail.a_item_master                        = itemmaster;
                                if (serial != null)
                                {
                                    serial.a_item_serial                        = itemserial;
                                    detail.a_receiving_serial.Add(serial);
                                }

                            return header;
                        }
                        , new { Details = receivingList.DetailIds }, splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId, VendorId, ItemMasterId");
                    }
                    else
                    {
                        // Same mapping as above, but it selects every detail of the listed orders.
                        rcv_header = connection.Query<
                            Data.Model.a_receiving,
                            Data.Model.a_receiving_detail,
                            Data.Model.a_receiving_serial,
                            Data.Model.a_item_serial,
                            Data.Model.a_vendor,
                            Data.Model.a_item_master,
                            Cyrivel.Data.Model.a_receiving
                        >(@"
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
                            b.ReceivingId IN @Orders
                    ",
                        (header, detail, serial, itemserial, vendor, itemmaster) =>
                        {
                            header.a_receiving_detail                           = header.a_receiving_detail         ?? new List<Data.Model.a_receiving_detail>();
                                header.a_receiving_detail.Add(detail);
                                detail.a_receiving_serial                       = detail.a_receiving_serial         ?? new List<Data.Model.a_receiving_serial>();
                                    header.a_vendor                             = vendor;
                                    detail.a_item_master                        = itemmaster;
                                if (serial != null)
                                {
                                    serial.a_item_serial                        = itemserial;
                                    detail.a_receiving_serial.Add(serial);
                                }

                            return header;
                        }
                        , new { Orders = receivingList.OrderNos }, splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId, VendorId, ItemMasterId");
                    }

                    // a_receiving_serial & a_item_serial
                    List<Data.Model.a_item_serial> dapper_item_serial = new List<Data.Model.a_item_serial>();
                    // Collected across all scans and inserted once at 245, and only if any exist.
                    List<Data.Model.a_invalid_scan> dapper_invalid_scan = new List<Data.Model.a_invalid_scan>();

                    // by receiving detail qty
                    foreach (var serial in receivingList.ItemSerialList)
                    {
                        // Prefers a detail for the same item that still has room (Qty >
                        // ReceivedQty), otherwise falls back to any detail for that item. Example:
                        // Qty 2 and ReceivedQty 1; a scan of 1 brings it to 2, and the next scan
                        // of that item finds no open detail and lands on the same one, giving 3.
                        var detail = rcv_header.SelectMany(s => s.a_receiving_detail).Where(d => d.ItemMasterId == serial.ItemMasterId && d.Qty > d.ReceivedQty).FirstOrDefault() // should return one
                                  ?? rcv_header.SelectMany(s => s.a_receiving_detail).Where(d => d.ItemMasterId == serial.ItemMasterId).FirstOrDefault();
                        // Scans whose item master matches no loaded detail are skipped here, but
                        // they still count toward summaries at 260 and admin transactions at 292.
                        if (detail == null) continue;

                        // Reassigned at 185 to a snapshot of the chosen detail's serials.
                        List<Data.Model.a_receiving_serial> dapper_receiving_serial = new List<Data.Model.a_receiving_serial>();

                        // update a_item_serial
                        Data.Model.a_item_serial itemSerial = null;
                        // RFID scans build new item serial and receiving serial rows. Other scans
                        // must find an existing item serial among the serials attached to this
                        // particular detail object.
                        if (serial.IsRfid)
                        {
                            itemSerial = serial.Prepare(company, userId); //prepare to insert
                            detail.a_receiving_serial.Add(serial.PrepareReceivingSerial(company, receivingList.Warehouse, userId)); // prepare to insert
                        }
                        else
                        {
                            // Only the serials on the detail object picked at 146 are searched,
                            // not other copies of the same detail id.
                            itemSerial = detail.a_receiving_serial.Where(d => d.a_item_serial != null && d.a_item_serial.Serial == serial.SerialNo).Select(s => s.a_item_serial).FirstOrDefault();
                            if (itemSerial != null)
                            {
                                var receiving_serial = serial.PrepareReceivingSerial(company, itemSerial, receivingList.Warehouse, userId);
                                if (receiving_serial != null)
                                {
                                    // receiving serial unassigned to any of receiving details
                                    receiving_serial.a_item_serial = null;
                                    // Attaches the new receiving serial to the chosen detail; its
                                    // item serial link is cleared on the line above.
                                    receiving_serial.ReceivingDetailId = detail.ReceivingDetailId;
                                    receiving_serial.a_receiving_detail = detail;
                                    detail.a_receiving_serial.Add(receiving_serial); // prepare to insert
                                    itemSerial.ItemMaster = null;
                                }

                            }
                        }
                        if (itemSerial != null)
                        {
                            // These rows are written at 197, before the merges below.
                            dapper_item_serial.Add(itemSerial); // to be bulkinserted if not exist
                        }
                            // Adds the scan quantity to every copy of the detail id, so the
                            // open-quantity check at 146 sees the new total on the next scan.
                            foreach (var sameDetail in rcv_header.SelectMany(s => s.a_receiving_detail).Where(d => d.ReceivingDetailId == detail.ReceivingDetailId))
                            {
                                sameDetail.ReceivedQty += serial.Qty;
                            }
                        dapper_receiving_serial = detail.a_receiving_serial.ToList();

                        // The check runs only when the company forbids over-receiving and the scan
                        // is a manual admin scan.
                        if (!company.AllowOverReceive && !serial.IsRfid && serial.IsAdmin)
                        {
                            // A scan is valid if a receiving serial on this detail has the same
                            // serial number and quantity. The row added at 171 has its item serial
                            // cleared, so only rows loaded from the database can match.
                            var valid = dapper_receiving_serial.Any(r => r.a_item_serial != null && r.a_item_serial.Serial.Equals(serial.SerialNo) && r.Qty == serial.Qty);
                            if (!valid)
                            {
                                dapper_invalid_scan.Add(serial.PrepareInvalidScan(company, receivingList.ReceivingId));
                            }
                        }
                    }

                    // Goes through the connection rather than the context from 38, so the
                    // AfterAction hook is not involved here.
                    connection.BulkInsert(dapper_item_serial);

                    // Folds the per-row header copies back into one order per distinct key. The
                    // vendor is taken from the first row, and the details of all rows are
                    // concatenated.
                    var orders = rcv_header.GroupBy(g => new
                    {
                        g.ReceivingId,
                        g.a_vendor.Code,
                        g.ReceivingRefNo,
                        g.ReceivingDate,
                        g.CreatedBy,
                        g.PurchaseOrderNo,
                        g.SageAccount,
                        g.TotalEntityQty,
                        g.Remark,
                        g.TransferIn,
                    })
                    .Select(d => new Cyrivel.Data.Model.a_receiving {
                        ReceivingId = d.Key.ReceivingId,
                        ReceivingRefNo = d.Key.ReceivingRefNo,
                        ReceivingDate = d.Key.ReceivingDate,
                        CreatedBy = d.Key.CreatedBy,
                        PurchaseOrderNo = d.Key.PurchaseOrderNo,
                        SageAccount = d.Key.SageAccount,
                        TotalEntityQty = d.Key.TotalEntityQty,
                        Remark = d.Key.Remark,
                        TransferIn = d.Key.TransferIn,
                        a_vendor = d.FirstOrDefault().a_vendor,
                        a_receiving_detail = d.SelectMany(s => s.a_receiving_detail).ToList()
                    }).ToList();

                    // update a_receiving
                    foreach (var order in orders)
                    {
                        // Stamps the order as updated when any active serial on any of its details
                        // has a ReceivedDate whose text equals the requested receiving date.
                        // DateTime.Parse throws on unparseable input, which the catch below
                        // reports.
                        order.a_receiving_detail.ToList().ForEach(x => {
                            if (x.a_receiving_serial.Any(r => r.ReceivedDate.ToString().Equals(receivingList.ReceivingDate.ToString()) && r.IsActive))
                            {
                                order.UpdatedDate   = DateTime.Parse(receivingList.ReceivingDate);
                                order.UpdatedBy     = userId;
                            }
                        });
                    }

                    #region Single Barcode
                    // a_receiving_serial & a_item_serial
                    context.BulkMerge(orders.SelectMany(d => d.a_receiving_detail).SelectMany(rs => rs.a_receiving_serial).Select(i => i.a_item_serial));
                    // Merges the receiving serials after their item serials; these merges fire the
                    // hook at 40 and fill rcvSerialIds.
                    context.BulkMerge(orders.SelectMany(d => d.a_receiving_detail).SelectMany(rs => rs.a_receiving_serial));

                    if (dapper_invalid_scan.Count > 0)
                    {
                        // Invalid scans are inserted only after the serial rows are merged.
                        context.BulkInsert(dapper_invalid_scan);
                    }

                    // update a_receiving_detail & a_receiving
                    context.BulkUpdate(orders).AlsoBulkUpdate(x => x.SelectMany(rd => rd.a_receiving_detail));
                    #endregion


                    #region update stock

                    // SUMMARY by ITEM MASTER
                    var summaries = from s in receivingList.ItemSerialList
                                    group s by new { s.ItemMasterId } into gcs
                                    select new SummaryModel
                                    {
                                        // One summary per distinct ItemMasterId, all placed in the
                                        // receiving bin. Example: scans for items 5, 5 and 7 give
                                        // two summaries.
                                        Bin = receivingList.receivingBin,
                                        ItemMasterId = gcs.FirstOrDefault().ItemMasterId
                                    };
                    // UPDATE SUMMARY
                    List<SummaryModel> summary = summaries.ToList();


                    #region Prepare receiving serial transactions
                    // Prepare transaction log
                    var receivingSerials = dapper_item_serial.SelectMany(x => x.a_receiving_serial.Where(d => d.a_item_serial != null && !d.a_item_serial.RegradedDate.HasValue)).ToList();
                    // Receiving-from-vendor transactions are built only for ids captured by the
                    // hook that also appear under the item serials from the scan loop and are not
                    // regraded. Distinct ensures one transaction per receiving serial id, and that
                    // id is also used as the TransactionId.
                    if (rcvSerialIds != null && rcvSerialIds.Count > 0)
                    {
                        foreach (var rcvSerialId in rcvSerialIds.Distinct().ToList())
                        {
                            var receiving_serial = receivingSerials.FirstOrDefault(x => x.ReceivingSerialId == rcvSerialId);

                            if (receiving_serial != null)
                            {
                                transactions.Add(new TransactionModel
                                {
                                    ItemSerialId    = receiving_serial.ItemSerialId,
                                    ItemMasterId    = receiving_serial.a_item_serial.ItemMasterId,
                                    Qty             = receiving_serial.Qty,
                                    WarehouseId     = receivingList.Warehouse.WarehouseId,
                                    TransactionId   = rcvSerialId,
                                    TransactionType = TransactionType.ReceiveFromVendor
                                });
                            }
                            
                        }
                    }

                    // Manual admin scans get a separate transaction type. Each is matched by
                    // serial number to the first item serial built in the loop, and the quantity
                    // comes from that item serial, not from the scan.
                    List<JsonItemSerial> adminSerials = receivingList.ItemSerialList.Where(x => x.IsRfid == false && x.IsAdmin).ToList();
                    if (adminSerials != null && adminSerials.Count > 0)
                    {
                        foreach (var adminSerial in adminSerials)
                        {
                            var itemSerial = dapper_item_serial.FirstOrDefault(x => x.Serial == adminSerial.SerialNo);
                            if (itemSerial != null)
                            {
                                transactions.Add(new TransactionModel
                                {
                                    ItemSerialId    = itemSerial.ItemSerialId,
                                    ItemMasterId    = itemSerial.ItemMasterId,
                                    Qty             = itemSerial.Qty,
                                    WarehouseId     = receivingList.Warehouse.WarehouseId,
                                    TransactionType = TransactionType.ReceiveFromVendorManual
                                });
                            }
                        }
                    }
                    #endregion

                   
                    if (transactions.Count > 0)
                    {
                        // All transactions share the batch id from 29, and the batch is typed
                        // ReceiveFromVendor even when it holds manual entries.
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(TransactionId, transactions, userId, userName, ipAddress, compId, TransactionType.ReceiveFromVendor);
                    }

                    if (summary.Count > 0)
                    {
                        // Runs after the transactions. Each summary carries only the bin and item,
                        // so how stock is recomputed is left to the helper.
                        InventoryHelper.UpdateSummary2(summary, compId);
                    }

                    #endregion

                    #region Logging
                    // Integration runs only when the company enables it, after all database writes
                    // in this method.
                    if (company.EnableIntegration)
                    {
                        Logger.LogWithConnAsync(TransactionType.ReceiveFromVendor.ToString(), new List<string> { "PO/ASN receiving integration initiated" });

                        foreach (GoodsReceivingModel model in intgModel)
                        {
                            // The reference id comes from the order whose ReceivingRefNo equals
                            // the model's SUDO; if no order matches, the member access throws and
                            // the catch reports it.
                            await PelvilixAPI.GoodsReceiving(compId, userId, userName, model, isIntegrationLog: true, referenceType: "POASNReceiving", referenceId: orders.FirstOrDefault(x => x.ReceivingRefNo == model.SUDO).ReceivingId);
                        }
                        
                    }
                    #endregion
                }

                // The success message is set only after every write and integration call has
                // completed.
                response.message = Message.RCV_SUCCESS;

            }
            catch (Exception ex)
            {
                // This method opens no database transaction itself, so bulk writes that finished
                // before the failure are not undone here.
                response.status = 0;
                response.message = ex.Message;

                Logger.ActualLog(TransactionType.ReceiveFromVendor.ToString(), ex.Message);
            }

            return response;

        }

        /// <summary>
        /// Confirms an inbound transfer for the given detail ids. It loads receivings with their
        /// details, serials and item serials, refreshes summaries, and then processes each scan: it
        /// reactivates or replaces its receiving serial and shifts quantity from in-transit to
        /// received. Finally it updates all loaded details.
        /// </summary>
        public static async Task<JsonStatus<JsonDataTable>> TransferInConfirm(this JsonItemSerialList receivingList, int userId, string userName, int compId)
        {
            JsonStatus<JsonDataTable> response = new JsonStatus<JsonDataTable>();
            Cyrivel.Data.Model.a_company company = AMSHelper.GetCompanyConfig(compId);

            try
            {
                using (var connection = GlobalHelper.GetConnection())
                {
                    var context = new DapperPlusContext(connection);
                    // There are no vendor or item master joins here, so splitOn lists only three
                    // boundaries: detail, receiving serial and item serial.
                    var rcv_header = connection.Query<
                        Data.Model.a_receiving,
                        Data.Model.a_receiving_detail,
                        Data.Model.a_receiving_serial,
                        Data.Model.a_item_serial,
                        Cyrivel.Data.Model.a_receiving
                    >(@"
                        SELECT * FROM a_receiving as a
                        INNER JOIN a_receiving_detail AS b ON a.ReceivingId = b.ReceivingId
                        LEFT JOIN a_receiving_serial AS c ON c.ReceivingDetailId = b.ReceivingDetailId
                        LEFT JOIN a_item_serial AS d ON d.ItemSerialId = c.ItemSerialId
                        WHERE
                            b.ReceivingDetailId IN @Details
                    ",
                    (header, detail, serial, item) =>
                    {
                        // As in ReceiveAsync, each row yields its own header and detail copy, with
                        // at most one serial.
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<Data.Model.a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);
                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<Data.Model.a_receiving_serial>();
                        if (serial != null)
                        {
                            serial.a_item_serial = item;
                            detail.a_receiving_serial.Add(serial);
                        }
                        return header;
                    }
                    , new { Details = receivingList.DetailIds }, splitOn: "ReceivingDetailId, ReceivingSerialId, ItemSerialId");

                    #region Update Delivery
                    // Grouped by item master with the receiving bin, as in ReceiveAsync. Here the
                    // update at 403 runs before any scan is processed.
                    var summary = from s in receivingList.ItemSerialList
                                  group s by new { s.ItemMasterId } into gcs
                                  select new SummaryModel
                                  {
                                      Bin = receivingList.receivingBin,
                                      ItemMasterId = gcs.FirstOrDefault().ItemMasterId
                                  };


                    MoveInventoryHelper.UpdateSummary(summary.ToList());
                    
                    foreach (var serial in receivingList.ItemSerialList)
                    {
                        // The detail is matched by the scan's own ReceivingDetailId. If none is
                        // found, the member access that follows throws and the catch returns
                        // status 0.
                        var detail = rcv_header.SelectMany(h => h.a_receiving_detail).Where(d => d.ReceivingDetailId == serial.ReceivingDetailId).FirstOrDefault();

                        #region Prepare receiving serial
                        Data.Model.a_receiving_serial selectedRcvSerial = null;
                        if (serial.IsRfid)
                        {
                            // RFID scans reuse the existing receiving serial for that ItemSerialId
                            // and mark it active.
                            selectedRcvSerial = detail.a_receiving_serial.FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId);
                            selectedRcvSerial.IsActive = true;
                            selectedRcvSerial.UpdatedBy = userId; // return new object or old object to update IsActive = 1 to receiving_serial
                        }
                        else
                        {
                            // Searches every loaded detail, not just the matched one, for the
                            // first serial with this serial number. Its item serial is added to
                            // receivingList.ItemSerials before a replacement receiving serial is
                            // prepared.
                            var itemSerial = rcv_header.SelectMany(x => x.a_receiving_detail).SelectMany(x => x.a_receiving_serial).FirstOrDefault(x => x.a_item_serial.Serial.Equals(serial.SerialNo));
                            receivingList.ItemSerials.Add(itemSerial.a_item_serial);
                            selectedRcvSerial = detail.PrepareReceivingSerial(company, itemSerial, receivingList.Warehouse, userId); // replaces receiving_serial
                        }
                        foreach (var sameDetail in rcv_header.SelectMany(h => h.a_receiving_detail).Where(d => d.ReceivingDetailId == detail.ReceivingDetailId))
                        {
                            // Moves quantity from in-transit to received on every copy of the
                            // detail. Example: ReceivedQty 3 and InTransitQty 5 with a scan of 2
                            // become 5 and 3.
                            sameDetail.ReceivedQty += serial.Qty;
                            sameDetail.InTransitQty -= serial.Qty;
                        }
                        #endregion
                        // Unlike ReceiveAsync, writes happen per scan: the item serial is merged
                        // before its receiving serial is inserted.
                        context.BulkMerge(new[] { serial.PrepareItemSerial(company, userId) });
                        context.BulkInsert(new[] { selectedRcvSerial });
                    }

                    // Runs after the loop so the details carry the quantities from all scans.
                    context.BulkUpdate(rcv_header.SelectMany(d => d.a_receiving_detail));
                    #endregion
                }

                // Success sets status 1 explicitly, whereas ReceiveAsync only sets the message.
                response.status = 1;
                response.message = Message.USER_UPDATED;

            }
            catch (Exception ex)
            {
                response.status = 0;
                response.message = ex.Message;
            }
            return response;
        }
    }
}
