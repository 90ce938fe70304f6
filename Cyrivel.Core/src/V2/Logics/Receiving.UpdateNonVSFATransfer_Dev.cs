/*
 * Records a receiving scan against a receiving order. It loads the order's headers, detail lines
 * and receiving serials by order code, then books the scanned quantities onto detail lines that
 * still have outstanding quantity. The scans are handled in stages that share the in-memory order
 * graph and a list of integration models: code-level item serials are bulk-inserted first, barcode
 * scans are spread across lines, RFID scans create, move or flag item serials, and wrong scans
 * become invalid-scan rows plus an email. Each stage recomputes a line's ReceivedQty from its
 * serials, and later stages read that value to choose the next line. Finally the order graph is
 * regrouped, fully received orders are marked, and the headers are bulk-updated.
 */
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// The order is read by receivingList.OrderNo, and the staging bin and sub-warehouse come
        /// from receivingList.Warehouse. Scans come from ItemSerialList, split by IsRfid, and from
        /// WrongSerialList. When no order rows match the code, every stage is skipped.
        /// </summary>
        public static async Task<JsonBatchResponse> UpdateNonVSFATransfer_Dev(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            var response = new JsonBatchResponse();

            // Logging context keyed by the caller's company, user name and IP address.
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePelvilixPairingSerials",
                CompId = compId,
            };

            var company = StandardHelper.GetCompany(compId);

            // The Dapper queries, the helper lookups that take connection, and the Dapper Plus
            // bulk operations all run on this one connection, which is disposed when the method
            // returns.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
            {
                // Millisecond timestamp text that tags every invalid-scan row written by this
                // call.
                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // This is formatted once and parsed back wherever ReceivedDate is set, so every
                // receiving and item serial in this call gets the same received time. The default
                // format drops fractions, so that time is in whole seconds.
                string rcvDate = DateTime.Now.ToString();
                DateTime currentdatetime = DateTime.Today;

                // Collects one message for each order that the final stage marks as fully
                // received.
                List<string> logDescription = new List<string>();

                // orders becomes the grouped header→detail→serial graph that every stage reads and
                // changes.
                var orders = new List<a_receiving>();
                // Gathers the code-level item serials for the single bulk insert below.
                var dapper_item_serial = new List<a_item_serial>();
                var dapper_receiving_serial = new List<a_receiving_serial>();
                var transactions = new List<TransactionModel>();
                var summary = new List<SummaryModel>();
                List<a_system_log> syslogs = new List<a_system_log>();

                // Gathers invalid-scan rows that are inserted in one Dapper call after the
                // wrong-serial stage.
                var dapper_invalid_scan = new List<a_invalid_scan>();

                // Filled by the a_receiving_serial AfterAction hook below with the generated id of
                // each inserted receiving serial.
                var rcvSerialIds = new List<long>();

                // Holds one confirmation model per vendor code (SUNO). Each model holds one line
                // per item code and order line number, and these lines are built up as scans are
                // booked.
                var intgModel = new List<TransferInConfirmationModel>();

                // With the identity key mapped, Dapper Plus writes the generated ItemSerialId back
                // onto each inserted object, and the AfterAction hook then reads it.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);
                context.Entity<a_item_serial>()
                        .AfterAction(
                            (type, x) =>
                            {
                                // After an insert or a merge, each child receiving serial of the
                                // item serial gets the new ItemSerialId, so children saved
                                // afterwards point at the right row.
                                if (type == Z.Dapper.Plus.DapperPlusActionKind.Insert | type == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_receiving_serial.ToList().ForEach(s =>
                                    {
                                        s.ItemSerialId = x.ItemSerialId;
                                    });
                                }
                            }
                        );

                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
                context.Entity<a_receiving_serial>()
                  .AfterAction((type, x) =>
                  {
                      // Only inserted receiving serials whose detail holds at least one serial are
                      // recorded. The a_receiving_detail navigation must be set for this check to
                      // run.
                      if (type == Z.Dapper.Plus.DapperPlusActionKind.Insert)
                      {
                          if (x.a_receiving_detail.a_receiving_serial.Count > 0)
                          {
                              rcvSerialIds.Add(x.ReceivingSerialId);
                          }
                      }
                  });

                List<a_receiving> rcv_header = null;

                // Staging bin of the request's warehouse. Every new or moved serial is placed in
                // it, and every bin-scoped GetSerial lookup below searches it.
                var receivingBin = StandardHelper.GetStagingBinLocationWithConn(receivingList.Warehouse.WarehouseId, connection);
                // Sub-warehouse found by a fixed code within the request's warehouse. Its id is
                // stamped on each code-level and new RFID item serial.
                var currentSubWh = StandardHelper.GetSubWarehouse("M1APRV", receivingList.Warehouse.WarehouseId, connection);

                // The inner joins return one row per receiving serial, so detail lines with no
                // receiving serial yet are left out of the graph that later stages search. splitOn
                // tells Dapper that the detail object starts at the ReceivingDetailId column and
                // the serial object starts at the ReceivingSerialId column.
                DapperExtensions.pipeline.Execute(() => { rcv_header = Dapper.SqlMapper.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(connection, "select a.*, b.*, c.* from a_receiving a, a_receiving_detail b, a_receiving_serial c where a.Code = @Code and a.ReceivingId = b.ReceivingId and b.ReceivingDetailId = c.ReceivingDetailId",
                                    (rCV, rCVD, rCVS) => {
                                        // Dapper maps fresh objects for each row, so the count
                                        // check passes. Each mapped row is therefore a header
                                        // holding one detail, which holds one serial, and the
                                        // grouping below merges these rows.
                                        if(rCVD.a_receiving_serial.Count == 0)
                                            rCVD.a_receiving_serial.Add(rCVS);
                                        rCV.a_receiving_detail.Add(rCVD);
                                        return rCV;
                                    }, new { Code = receivingList.OrderNo }, splitOn: "ReceivingDetailId,ReceivingSerialId").ToList<a_receiving>(); });

                if (rcv_header != null && rcv_header.Count > 0) {
                    // This merges the per-row objects. For each ReceivingId the first header is
                    // kept and given one detail per ReceivingDetailId, and each detail carries the
                    // serials of all rows for it. Rows (H,D1,S1), (H,D1,S2), (H,D2,S3) give H with
                    // D1[S1,S2] and D2[S3].
                    orders = rcv_header.GroupBy(x => x.ReceivingId).Select(g => {
                        var header = g.First();
                        // Single() relies on each row holding exactly one detail and one serial,
                        // as mapped above. The kept header and details are the first row's own
                        // objects. The other rows in rcv_header still hold their single original
                        // detail, and the final stage regroups rcv_header again.
                        header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).ToList().GroupBy(a => a.ReceivingDetailId).Select(v => {
                            var a = v.First();
                            if(a.a_receiving_serial.Count != 0) {
                                a.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                            }
                            return a;
                        }).ToList();
                        return header;
                    }).ToList();


                    // RFID scans and barcode scans take separate paths below, while the code-level
                    // serial step uses both.
                    var rfidSerialList = receivingList.ItemSerialList.Where(x => x.IsRfid).ToList();
                    var barcodeSerialList = receivingList.ItemSerialList.Where(x => !x.IsRfid).ToList();

                    // One code-level item serial is made per scanned item code that has none in
                    // the staging bin yet. Serial and EPC both carry the item code, and the
                    // quantity is the sum of the quantities scanned for that code.
                    var codeitems = receivingList.ItemSerialList.GroupBy(x => x.ItemMasterCode).ToList();

                    if (codeitems != null && codeitems.Count > 0)
                    {
                        foreach (var codeitem in codeitems)
                        {
                            // Looks in the staging bin for an item serial whose serial equals the
                            // item code. Only codes without one get a new row.
                            var dupBarcode = StandardHelper.GetSerial(codeitem.Key, receivingBin.BinId, connection);

                            if (dupBarcode == null)
                            {
                                var newSerial = new a_item_serial
                                {
                                    Serial = codeitem.Key,
                                    EncodedEPC = codeitem.Key,
                                    Qty = codeitem.Sum(x => x.Qty),
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Parse(rcvDate),
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = codeitem.FirstOrDefault().ItemMasterId,
                                    ItemUomId = codeitem.FirstOrDefault().ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    SubWarehouseId = currentSubWh.SubWarehouseId
                                };
                                dapper_item_serial.Add(newSerial);
                            }
                        }

                        if (dapper_item_serial.Count > 0)
                        {
                            // This runs before any scan is booked, so bin lookups later in this
                            // method on the same connection can find these rows. The identity
                            // mapping fills in each new ItemSerialId.
                            DapperExtensions.pipeline.Execute(() => context.BulkInsert(dapper_item_serial));
                        }
                    }

                    #region Existing RFID Serial
                    // Each barcode scan's quantity is spread over detail lines of the same item
                    // code. Outstanding quantity is filled line by line before any line is
                    // over-received.
                    if (barcodeSerialList != null && barcodeSerialList.Count > 0)
                    {
                        foreach (var serial in barcodeSerialList)
                        {
                            // currentQty is what remains of this scan to place. Each pass of the
                            // loop places part or all of it on one detail line.
                            var currentQty = serial.Qty;
                            // Add existing serial into received details
                            while (currentQty > 0)
                            {
                                // Picks the first detail across all loaded orders that has this
                                // item code and outstanding quantity, meaning Qty is above
                                // ReceivedQty.
                                var selectedDetail = orders.SelectMany(x => x.a_receiving_detail).FirstOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode && x.Qty - x.ReceivedQty > 0);
                                bool isMatchDetail = false;
                                if (selectedDetail == null)
                                {
                                    // When every matching line is full, the last matching line
                                    // takes the whole remainder, and isMatchDetail marks this
                                    // over-receipt case. If no line matches the code at all,
                                    // selectedDetail stays null, so every scanned code must appear
                                    // on the loaded order.
                                    selectedDetail = orders.SelectMany(x => x.a_receiving_detail).LastOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode);
                                    isMatchDetail = true;
                                }

                                // If this line already has a receiving serial with the same serial
                                // number, that serial is increased instead of a second one being
                                // added.
                                var selectedReceivingSerial = selectedDetail.a_receiving_serial != null ? selectedDetail.a_receiving_serial.FirstOrDefault(x => x.a_item_serial.Serial == serial.SerialNo) : null;
                                decimal _qotyToCalc = 0;

                                if (selectedReceivingSerial != null)
                                {
                                    if (!isMatchDetail)
                                    {
                                        // This adds the smaller of the line's outstanding quantity
                                        // and what remains. With Qty 10, ReceivedQty 7 and 5
                                        // scanned, 3 is added here and 2 is left for the next
                                        // pass, which moves to the next open line or to the
                                        // fallback line.
                                        var remainQty = selectedDetail.Qty - selectedDetail.ReceivedQty;
                                        selectedReceivingSerial.Qty += remainQty > currentQty ? currentQty : remainQty;
                                        _qotyToCalc = remainQty > currentQty ? currentQty : remainQty;
                                        currentQty -= remainQty > currentQty ? currentQty : remainQty;
                                    }
                                    else
                                    {
                                        // In the over-receipt case the whole remainder goes onto
                                        // this line, which ends the loop.
                                        _qotyToCalc = currentQty;
                                        selectedReceivingSerial.Qty += currentQty;
                                        currentQty = 0;
                                    }
                                }
                                else
                                {
                                    if (!isMatchDetail)
                                    {
                                        var remainQty = selectedDetail.Qty - selectedDetail.ReceivedQty;
                                        // A new receiving serial is built for this line with the
                                        // same capped quantity. Its item serial is looked up in
                                        // the staging bin by the scanned serial number, so that
                                        // serial must already exist there.
                                        selectedReceivingSerial = new a_receiving_serial()
                                        {
                                            ReceivingDetailId = selectedDetail.ReceivingDetailId,
                                            Qty = remainQty > currentQty ? currentQty : remainQty,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedDate = DateTime.Parse(rcvDate),
                                            ReceivedBy = userId,
                                            ItemSerialId = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, connection).ItemSerialId,
                                            a_item_serial = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, connection),
                                            LastSyncedDate = DateTime.Now
                                        };

                                        // _qotyToCalc keeps the amount just placed, so the
                                        // integration line below grows by exactly that amount.
                                        _qotyToCalc = remainQty > currentQty ? currentQty : remainQty;
                                        currentQty -= remainQty > currentQty ? currentQty : remainQty;

                                    }
                                    else
                                    {
                                        // In the over-receipt case the new receiving serial takes
                                        // the whole remainder.
                                        selectedReceivingSerial = new a_receiving_serial()
                                        {
                                            ReceivingDetailId = selectedDetail.ReceivingDetailId,
                                            Qty = currentQty,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedDate = DateTime.Parse(rcvDate),
                                            ReceivedBy = userId,
                                            ItemSerialId = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, connection).ItemSerialId,
                                            a_item_serial = StandardHelper.GetSerial(serial.SerialNo, receivingBin.BinId, connection),
                                            LastSyncedDate = DateTime.Now
                                        };

                                        _qotyToCalc = currentQty;
                                        currentQty = 0;

                                    }
                                    // Only new receiving serials are added to the line, since an
                                    // existing one was changed in place.
                                    selectedDetail.a_receiving_serial.Add(selectedReceivingSerial);
                                }

                                // Recomputing from the line's serials after every placement lets
                                // the next pass see this line's reduced outstanding quantity and
                                // move on to another line.
                                selectedDetail.ReceivedQty = selectedDetail.a_receiving_serial.Sum(x => x.Qty);


                                if (intgModel != null)
                                {
                                    // The vendor code comes from the first loaded order whose
                                    // SupplierName equals the scan's supplier name, so that name
                                    // must match a loaded order. If a model already exists for
                                    // that vendor, it receives this quantity; otherwise a new
                                    // model is created below.
                                    if (intgModel.Count > 0 && intgModel.Any(x => x.SUNO == orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code))
                                    {
                                        var intg = intgModel.FirstOrDefault(x => x.SUNO == orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code);
                                        if (intg != null)
                                        {
                                            // A confirmation line is identified by its item code
                                            // (ITNO) and order line number (RIDL).
                                            var detail = intg.TransferInConfirmationDetails.FirstOrDefault(x => x.ITNO == selectedDetail.a_item_master.Code && x.RIDL == selectedDetail.LineNo.ToString());
                                            if (detail != null)
                                            {
                                                // RVQA is kept as text: it is parsed, increased by
                                                // the placed amount cut to a whole number, and
                                                // written back. A line at "3" with 2 placed becomes
                                                // "5", and any fraction of the placed amount is
                                                // dropped.
                                                detail.RVQA = (int.Parse(detail.RVQA) + (int)_qotyToCalc).ToString();
                                            }
                                            else
                                            {
                                                intg.TransferInConfirmationDetails.Add(new TransferInConfirmationDetail
                                                {
                                                    RIDI = selectedDetail.SupplierRefNo,
                                                    DLIX = selectedDetail.SupplierRefNo,
                                                    RIDL = selectedDetail.LineNo.ToString(),
                                                    ITNO = selectedDetail.a_item_master.Code,
                                                    RVQA = ((int)_qotyToCalc).ToString(),
                                                    RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                                });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For the first scan from this vendor, the model carries
                                        // the vendor code, the order's warehouse code, its
                                        // receiving reference number and an empty MSGN, and it
                                        // starts with this one line.
                                        TransferInConfirmationModel model = new TransferInConfirmationModel
                                        {
                                            SUNO = orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code,
                                            WHLO = StandardHelper.GetWarehouse(orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).WarehouseId, connection).Code,
                                            RIDN = orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).ReceivingRefNo,
                                            MSGN = "",
                                        };

                                        model.TransferInConfirmationDetails.Add(new TransferInConfirmationDetail
                                        {
                                            RIDI = selectedDetail.SupplierRefNo,
                                            DLIX = selectedDetail.SupplierRefNo,
                                            RIDL = selectedDetail.LineNo.ToString(),
                                            ITNO = selectedDetail.a_item_master.Code,
                                            RVQA = ((int)_qotyToCalc).ToString(),
                                            RPDT = DateTime.Now.ToString("yyyyMMdd")
                                        });

                                        intgModel.Add(model);
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    #region New RFID Serial
                    // RFID scans are booked whole, with one receiving serial per scan and no
                    // splitting across lines.
                    if (rfidSerialList != null && rfidSerialList.Count > 0)
                    {
                        // Sets TrackByRfid on every scanned RFID item code. Dapper expands the
                        // list parameter into the IN clause.
                        Dapper.SqlMapper.Execute(connection,
                            @"update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0",
                            new { Masters = rfidSerialList.Select(x => x.ItemMasterCode).ToList() });

                        foreach (var serial in rfidSerialList)
                        {
                            // The EPC alone is looked up, and the result picks the case: no serial
                            // yet, a serial in another bin, or a serial already in the staging
                            // bin.
                            var dupRFID = StandardHelper.GetSerial(serial.EpcNo, connection);

                            if (dupRFID == null)
                            {
                                // Lines are chosen as for barcodes: the first open line for the
                                // item code, otherwise the last line with that code, which then
                                // takes the whole scan even if this overfills it.
                                var selectedDetail = orders.SelectMany(x => x.a_receiving_detail).FirstOrDefault(x => x.Qty - x.ReceivedQty > 0 && x.a_item_master.Code == serial.ItemMasterCode);
                                if (selectedDetail == null)
                                {
                                    selectedDetail = orders.SelectMany(x => x.a_receiving_detail).LastOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode);

                                }
                                // New item serial whose serial and EPC are both the scanned EPC.
                                // It is placed in the staging bin and flagged as reserved.
                                var newSerial = new a_item_serial()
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
                                    SubWarehouseId = currentSubWh.SubWarehouseId
                                };

                                var newReceivingSerial = new a_receiving_serial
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
                                    a_item_serial = newSerial,
                                    LastSyncedDate = DateTime.Now
                                };
                                // The item serial and the receiving serial are linked both ways.
                                // The receiving serial then joins the line's list, from which
                                // ReceivedQty is recomputed next.
                                newReceivingSerial.a_item_serial = newSerial;
                                newSerial.a_receiving_serial.Add(newReceivingSerial);
                                selectedDetail.a_receiving_serial.Add(newReceivingSerial);

                                selectedDetail.ReceivedQty = selectedDetail.a_receiving_serial.Sum(x => x.Qty);

                                if (intgModel != null)
                                {
                                    if (intgModel.Count > 0 && intgModel.Any(x => x.SUNO == orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code))
                                    {
                                        var intg = intgModel.FirstOrDefault(x => x.SUNO == orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code);
                                        if (intg != null)
                                        {
                                            var detail = intg.TransferInConfirmationDetails.FirstOrDefault(x => x.ITNO == selectedDetail.a_item_master.Code && x.RIDL == selectedDetail.LineNo.ToString());
                                            if (detail != null)
                                            {
                                                // Here the running total is parsed and added as a
                                                // decimal before it is cut to a whole number, so "3"
                                                // plus 1.5 becomes "4".
                                                detail.RVQA = ((int)(decimal.Parse(detail.RVQA) + newReceivingSerial.Qty)).ToString();
                                            }
                                            else
                                            {
                                                intg.TransferInConfirmationDetails.Add(new TransferInConfirmationDetail
                                                {
                                                    RIDI = selectedDetail.SupplierRefNo,
                                                    DLIX = selectedDetail.SupplierRefNo,
                                                    RIDL = selectedDetail.LineNo.ToString(),
                                                    ITNO = selectedDetail.a_item_master.Code,
                                                    RVQA = ((int)newReceivingSerial.Qty).ToString(),
                                                    RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                                });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        TransferInConfirmationModel model = new TransferInConfirmationModel
                                        {
                                            SUNO = orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code,
                                            WHLO = StandardHelper.GetWarehouse(orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).WarehouseId, connection).Code,
                                            RIDN = orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).ReceivingRefNo,
                                            MSGN = "",
                                        };

                                        model.TransferInConfirmationDetails.Add(new TransferInConfirmationDetail
                                        {
                                            RIDI = selectedDetail.SupplierRefNo,
                                            DLIX = selectedDetail.SupplierRefNo,
                                            RIDL = selectedDetail.LineNo.ToString(),
                                            ITNO = selectedDetail.a_item_master.Code,
                                            RVQA = ((int)newReceivingSerial.Qty).ToString(),
                                            RPDT = DateTime.Now.ToString("yyyyMMdd")
                                        });

                                        intgModel.Add(model);
                                    }
                                }
                            }
                            else if (dupRFID.BinId != receivingBin.BinId)
                            {
                                // The EPC exists in another bin. The line is chosen the same way
                                // as above, then the existing item serial is booked on it with a
                                // new receiving serial.
                                var selectedDetail = orders.SelectMany(x => x.a_receiving_detail).FirstOrDefault(x => x.Qty - x.ReceivedQty > 0 && x.a_item_master.Code == serial.ItemMasterCode);
                                if (selectedDetail == null)
                                {
                                    selectedDetail = orders.SelectMany(x => x.a_receiving_detail).LastOrDefault(x => x.a_item_master.Code == serial.ItemMasterCode);

                                }

                                // Moves the existing serial to the staging bin on the loaded
                                // object.
                                dupRFID.BinId = receivingBin.BinId;
                                var newReceivingSerial = new a_receiving_serial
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
                                    a_item_serial = dupRFID,
                                    LastSyncedDate = DateTime.Now
                                };
                                newReceivingSerial.a_item_serial = dupRFID;
                                dupRFID.a_receiving_serial.Add(newReceivingSerial);
                                selectedDetail.a_receiving_serial.Add(newReceivingSerial);

                                selectedDetail.ReceivedQty = selectedDetail.a_receiving_serial.Sum(x => x.Qty);

                                if (intgModel != null)
                                {
                                    if (intgModel.Count > 0 && intgModel.Any(x => x.SUNO == orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code))
                                    {
                                        var intg = intgModel.FirstOrDefault(x => x.SUNO == orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code);
                                        if (intg != null)
                                        {
                                            var detail = intg.TransferInConfirmationDetails.FirstOrDefault(x => x.ITNO == selectedDetail.a_item_master.Code && x.RIDL == selectedDetail.LineNo.ToString());
                                            if (detail != null)
                                            {
                                                // Same decimal running total as in the new-serial
                                                // case above.
                                                detail.RVQA = ((int)(decimal.Parse(detail.RVQA) + newReceivingSerial.Qty)).ToString();
                                            }
                                            else
                                            {
                                                intg.TransferInConfirmationDetails.Add(new TransferInConfirmationDetail
                                                {
                                                    RIDI = selectedDetail.SupplierRefNo,
                                                    DLIX = selectedDetail.SupplierRefNo,
                                                    RIDL = selectedDetail.LineNo.ToString(),
                                                    ITNO = selectedDetail.a_item_master.Code,
                                                    RVQA = ((int)newReceivingSerial.Qty).ToString(),
                                                    RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                                });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        TransferInConfirmationModel model = new TransferInConfirmationModel
                                        {
                                            SUNO = orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).a_vendor.Code,
                                            WHLO = StandardHelper.GetWarehouse(orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).WarehouseId, connection).Code,
                                            RIDN = orders.FirstOrDefault(x => x.SupplierName == serial.SupplierName).ReceivingRefNo,
                                            MSGN = "",
                                        };

                                        model.TransferInConfirmationDetails.Add(new TransferInConfirmationDetail
                                        {
                                            RIDI = selectedDetail.SupplierRefNo,
                                            DLIX = selectedDetail.SupplierRefNo,
                                            RIDL = selectedDetail.LineNo.ToString(),
                                            ITNO = selectedDetail.a_item_master.Code,
                                            RVQA = ((int)newReceivingSerial.Qty).ToString(),
                                            RPDT = DateTime.Now.ToString("yyyyMMdd")
                                        });

                                        intgModel.Add(model);
                                    }
                                }
                            }
                            else
                            {
                                // The EPC is already in the staging bin, so nothing is booked. The
                                // scan is flagged as a duplicate, and the item serial is stamped
                                // with the user and the time.
                                serial.IsDuplicate = true;
                                dupRFID.RegradedBy = userId;
                                dupRFID.RegradedDate = DateTime.Now;
                            }
                        }
                    }
                    #endregion

                    #region Wrong Serial
                    // Wrong scans are recorded as invalid-scan rows and reported by email, and
                    // they never touch detail lines.
                    if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count > 0)
                    {
                        // Loads the item masters for the distinct wrong codes. Codes missing from
                        // a_item_master get a null ItemMasterId and the description "Invalid SKU".
                        var itemmaster = Dapper.SqlMapper.Query<a_item_master>(connection, @"select * from a_item_master where Code in @Codes", new { Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }, buffered: true).ToList();

                        foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                        {
                            if (!wrongserial.IsRfid)
                            {
                                // A barcode wrong scan becomes one row per counted unit, so a
                                // quantity of 3 yields three rows with the same serial. An RFID
                                // wrong scan yields a single row.
                                for (var x = 0; x < wrongserial.Qty; x++)
                                {
                                    // The warehouse and receiving ids come from the first loaded
                                    // order, even when several orders were loaded.
                                    dapper_invalid_scan.Add(new a_invalid_scan
                                    {
                                        TranId = TransactionId,
                                        TranType = "Normal Receiving",
                                        WarehouseId = orders.FirstOrDefault().WarehouseId,
                                        ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                        ItemMasterCode = wrongserial.ItemMasterCode,
                                        Serial = wrongserial.EpcNo,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivingId = orders.FirstOrDefault().ReceivingId,
                                        IsNotified = false
                                    });
                                }
                            }
                            else
                            {
                                dapper_invalid_scan.Add(new a_invalid_scan
                                {
                                    TranId = TransactionId,
                                    TranType = "Normal Receiving",
                                    WarehouseId = orders.FirstOrDefault().WarehouseId,
                                    ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                    ItemMasterCode = wrongserial.ItemMasterCode,
                                    Serial = wrongserial.EpcNo,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivingId = orders.FirstOrDefault().ReceivingId,
                                    IsNotified = false
                                });
                            }
                        }
                        List<InvalidScanModel> model = new List<InvalidScanModel>();
                        // One email model is built for the first order, with one entry per wrong
                        // item code. Each entry's quantity is the summed scan quantity cut to a
                        // whole number.
                        model.Add(new InvalidScanModel { OrderId = orders.FirstOrDefault().ReceivingId, Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new InvalidItem { SKU = d.FirstOrDefault().ItemMasterCode, Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU", Qty = (int)d.Sum(f => f.Qty), ScannedDate = DateTime.Now }).ToList() });
                        // The email is sent before the invalid-scan rows are inserted below.
                        EmailHelper.SendInvalidScanEmail(compId, true, model);

                    }
                    #endregion

                    DapperExtensions.pipeline.Execute(() =>
                    {
                        if (dapper_invalid_scan.Count > 0)
                        {
                            // Dapper runs the insert once for each element of the list.
                            // RegradedBy, RegradedDate and IsDuplicate are bound from the objects,
                            // which this method does not set.
                            Dapper.SqlMapper.Execute(connection, @"INSERT INTO a_invalid_scan (TranId,TranType,WarehouseId,RegradedBy,RegradedDate,IsDuplicate,ItemMasterId,ItemMasterCode,Serial,CreatedBy,CreatedDate,ReceivingId,IsNotified)
                            VALUES (@TranId,@TranType,@WarehouseId,@RegradedBy,@RegradedDate,@IsDuplicate,@ItemMasterId,@ItemMasterCode,@Serial,@CreatedBy,@CreatedDate,@ReceivingId,@IsNotified)", dapper_invalid_scan);
                        }
                    });

                    #region Receiving 

                    if (rcv_header != null)
                    {
                        // Regroups rcv_header from scratch. In each group the first header already
                        // holds the merged details, including every receiving serial added above,
                        // while the other row headers still hold their own single detail and
                        // serial. Flattening all of them lists those serials twice, and without
                        // Distinct the sum below would count them twice.
                        orders = rcv_header.GroupBy(x => x.ReceivingId).Select(g =>
                        {
                            var header = g.First();
                            header.a_receiving_detail = g.SelectMany(p => p.a_receiving_detail).ToList().GroupBy(a => a.ReceivingDetailId).Select(v => {
                                var a = v.First();
                                if (a.a_receiving_serial.Count != 0)
                                {
                                    a.a_receiving_serial = v.SelectMany(b => b.a_receiving_serial).Distinct().ToList();
                                }
                                return a;
                            }).ToList();
                            return header;
                        }).ToList();

                        foreach (var order in orders)
                        {
                            foreach (a_receiving_detail receivingdetail in order.a_receiving_detail)
                            {
                                // Each line's ReceivedQty is recomputed from the merged serial
                                // list, so it covers both the loaded serials and the ones added by
                                // the scan stages.
                                receivingdetail.ReceivedQty = receivingdetail.a_receiving_serial.Sum(x => x.Qty);
                            }

                            order.a_receiving_detail.ToList().ForEach(r => r.ReceivedQty = r.a_receiving_serial.Sum(x => x.Qty));

                            // An order counts as received only when no line has outstanding
                            // quantity, and over-received lines count as done. Lines at 10/10 and
                            // 5/6 complete the order, while a line at 5/4 keeps it open.
                            if (order.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0))
                            {
                                order.IsReceived = true;
                                order.IsGenerated = true;
                                order.ReceivedBy = userId;
                                order.ReceivedDate = DateTime.Now;

                                // The message names the order's receiving reference and the user.
                                logDescription.Add("PO/ASN Receiving: [" + order.ReceivingRefNo + "] received by " + userName + "!");
                            }
                        }

                        // Every loaded order header is bulk-updated, whether or not it was marked
                        // as received.
                        DapperExtensions.pipeline.Execute(() => context.BulkUpdate(orders));
                    }
                    #endregion
                }
            }

            // The response is returned as built at the start; nothing in this method sets any of
            // its members.
            return response;
        }

    }
}
