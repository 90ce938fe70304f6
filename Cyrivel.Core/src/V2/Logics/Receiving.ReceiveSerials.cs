/*
 * Receives a batch of scanned item serials into a warehouse. It refreshes RFID data for the
 * scanned item masters, checks each scan against the loaded receiving orders, and then either
 * returns the scans that still lack an item serial or posts the receipt. Posting bulk-merges item
 * serials and their receiving serials through Dapper Plus and bulk-updates the receiving headers
 * and details. A hook on the Dapper Plus context records each merged receiving serial id, and
 * those ids later become Received transactions, so the merge has to run before the transactions
 * are built. GetReceivingHeaders loads headers with their details, serials, vendor and item master
 * by folding joined rows into one object graph.
 */
using Cyrivel.Core.V1;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Comparer;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// inserts receiving
        /// </summary>
        public async static Task<JsonReceivingResponse> ReceiveSerials(JsonItemSerialList receivingList, int userId, string userName, string ipAddress, int compId)
        {
            // The Task.Run body below fills in this same response object, and this object is what
            // the method returns. Because of that, every early return inside the body still hands
            // its fields back to the caller.
            JsonReceivingResponse response = new JsonReceivingResponse();
            // With no scans there is nothing to validate or post, so an empty response comes back
            // before any API or database call.
            if (receivingList.HasItemSerialList() == false)
                return response;


            // The body's own return value is discarded. An exception thrown inside it, such as the
            // all-duplicated case, surfaces at this await.
            await Task.Run(async () =>
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                // The working list is enumerated many times below, and ToList keeps the same scan
                // objects across all of those passes.
                var list = GetInitialItemSerial(receivingList).ToList();

                #region Get RFID info and update any item_master that has no tagged flag
                var rfidSerials = list.Where(x => x.IsRfid == true);
                if (rfidSerials.Count() > 0)
                {
                    // Only scans already linked to an item master (ItemMasterId > 0) are looked
                    // up, and each item master and EPC pair is looked up once. Two scans of the
                    // same tag on the same master therefore cause a single API call.
                    var rfidGroup = rfidSerials.Where(x => x.ItemMasterId > 0).GroupBy(x => new { x.ItemMasterId, x.EpcNo }).Select(x => new { x.Key.ItemMasterId, x.Key.EpcNo });

                    // get new version for each rfid
                    var updateRfid = new List<a_item_master>();
                    foreach (var rfid in rfidGroup)
                    {
                        // A new RFID API client is created for each pair, and the lookup passes
                        // only the EPC. A pair whose lookup has no response leaves its item master
                        // unchanged.
                        var getSnBySingleItemRfid = new XMLRFPApiIntegration(buserId: userId);
                        var snInfo = await getSnBySingleItemRfid.GetSerialByRFID(null, null, rfid.EpcNo, null);

                        if (snInfo != null && snInfo.responses != null)
                            updateRfid.Add(new a_item_master() { ItemMasterId = rfid.ItemMasterId.Value, Rfid = snInfo.responses.RfidValue });
                    }

                    // The item master update runs only when at least one lookup returned an RFID
                    // value.
                    if (updateRfid.Count != 0)
                    {
                        // update each rfid available
                        a_itemMaster_ex.UpdateRfid(updateRfid);
                    }
                }
                #endregion

                #region Check and update the tagrfid flag if EPC exists

                // rfidSerials is a deferred query over list, so this takes the distinct EPCs of
                // every RFID scan, including scans without an item master.
                var rfids = rfidSerials.Select(x => x.EpcNo).Distinct().ToList();

                foreach (var epc in rfids)
                {
                    if (!string.IsNullOrEmpty(epc))
                    {
                        // Tagging stops at the first EPC whose update returns a non-zero result,
                        // so the remaining EPCs are not tried once one has matched.
                        var tagrfid = await Task.Run(() => a_item_master_ex.UpdateTaggedRfid(epc));
                        if (tagrfid != 0)
                            break;
                    }
                }
                #endregion


                #region Get Receivingin info

                // This connection is shared by header loading and validation. The two validation
                // exits further down close it before they return.
                var connection = new SQLDataConnector().GetOpenConnection();
                if (connection.State != ConnectionState.Open)
                    connection.Open();

                // Headers and their details are loaded once and reused for every scan in the loop
                // below. These same objects are bulk-updated later.
                var rcv_header = GetReceivingHeaders(connection, receivingList.OrderNos);

                // The receiving quantity refresh is queued as a background job rather than run
                // inside this call.
                BackgroundJob.Enqueue(() => BackgroundJob.UpdateReceivingQty(receivingList.OrderNos.ToList(), null, ""));

                #endregion

                #region Validate In Items (Loop through list and update)
                stopwatch.Restart();
                List<JsonItemSerial> _list = new List<JsonItemSerial>();
                foreach (var serial in list)
                {
                    // Every scan, RFID or not, is validated against the request's warehouse using
                    // the open connection.
                    var validated = JsonItemSerialHelper.FilterAndValidateNonRFIDReceiving(serial, receivingList.Warehouse.WarehouseId, connection: connection);

                    // An RFID scan is dropped entirely, and not added to _list, when the cache
                    // entry under its serial number holds a different serial with the same EPC.
                    // Such a scan is neither checked against orders nor received.
                    if (serial.IsRfid)
                    {
                        var cachedSerials = MemoryCacher.GetCollection<JsonItemSerial>(serial.SerialNo);
                        if (cachedSerials != null && cachedSerials.Length > 0)
                        {
                            if (cachedSerials.FirstOrDefault(x => x.SerialNo != serial.SerialNo && x.EpcNo == serial.EpcNo) != null)
                                continue;
                        }
                    }

                    if (validated)
                    {
                        // Values found by validation are copied onto every request entry with the
                        // same serial number. An entry already holding -1 keeps it, and IsAdmin is
                        // only changed while false, so a true flag is never cleared.
                        receivingList.ItemSerialList.Where(x => x.SerialNo == serial.SerialNo).ToList().ForEach(x =>
                        {
                            if (x.ItemMasterId != -1)
                                x.ItemMasterId = serial.ItemMasterId;
                            if (x.ItemSerialId != -1)
                                x.ItemSerialId = serial.ItemSerialId;
                            if (x.SubWarehouseId != -1)
                                x.SubWarehouseId = serial.SubWarehouseId;
                            if (x.IsAdmin == false)
                                x.IsAdmin = serial.IsAdmin;
                        });

                        // Each validated scan is checked against every detail of every loaded
                        // header. ValidateItemReceiving returns the request, which is reassigned
                        // so that the next detail sees the previous result.
                        foreach (var rx in rcv_header)
                        {
                            {
                                var orderDetails = rx.GetDetails();
                                foreach (var item in orderDetails ?? new a_receiving_detail[] { })
                                {
                                    receivingList = ValidateItemReceiving(serial, receivingList, item);
                                }
                            }
                        }
                    }
                    // Scans that fail validation are kept as well, because their IsDuplicate and
                    // ItemSerialId values drive the checks that follow.
                    _list.Add(serial); //add all
                }

                new SLF4NetLogger().LogDebug("Validation ends for ReceiveSerials (ms): " + stopwatch.ElapsedMilliseconds);
                #endregion

                var nonDuptcodes = _list.Where(x => x.IsDuplicate == false).Select(x => x.ItemMasterCode);
                var data = _list.Where(x => x.ItemSerialId == -1 && x.AutoGenSerial == false && x.IsAdmin == false && nonDuptcodes.Contains(x.ItemMasterCode)).ToList();
                var apiCatalog = Environment.GetEnvironmentVariable("CYRIVEL_API_CATALOG_NO");

                // The Evnenor barcode rule applies only when CYRIVEL_API_CATALOG_NO starts with
                // EVNENOR. An unset variable gives null, which the ?? turns into false, so the
                // check is skipped.
                if (apiCatalog?.StartsWith("EVNENOR") ?? false)
                {
                    var isvalid = EvnenorReceivingModel.ValidateBarcodeLength(data.Select(x => x.SerialNo));
                    if (isvalid == false)
                    {
                        response.IsError = true;
                        response.ErrorMessage = "For Evnenor, barcode length must be 17 Alphanumeric";
                        connection.Close();
                        return response;
                    }
                }

                // Any such scan stops the receipt. Nothing is posted, and the response lists only
                // those scans.
                if (data.Count > 0)
                {



                    Console.WriteLine("----------");
                    Console.WriteLine("Validating Serials... ");
                    Console.WriteLine("validation ends (s): " + stopwatch.ElapsedMilliseconds);
                    response.ResultList = data;
                    connection.Close();
                    return response;
                }



                stopwatch.Restart();

                // IsDuplicate is either true or false, so these two lists split _list with no
                // overlap.
                var duplicateSerials = _list.Where(x => x.IsDuplicate == true).ToList();
                var nonDuplicateSerials = _list.Where(x => x.IsDuplicate == false).ToList();

                // The validation connection is closed and replaced for the posting phase. Every
                // later query, including those run through the Dapper Plus context, uses this new
                // connection.
                connection.Close();
                connection = new SQLDataConnector().GetOpenConnection();

                // The bin comes from the first kept scan. When that scan has no bin, the zone's
                // bin of Receiving type is used, and this bin then feeds the summaries and the log
                // line.
                var receivingBin = _list.FirstOrDefault().Bin;
                if (receivingBin == null || receivingBin.HasValue() == false)
                    receivingBin = a_bin_ex.GetBinByZoneWhere(receivingList.Zone.ZoneId, x => x.BinType == BinTypeEnum.Receiving.ToStringValue(), connection);

                var subwh = receivingList.Zone.SubWarehouse;
                var autoGenSerial = _list.FirstOrDefault(x => x.AutoGenSerial == true);

                // Existing item serials in this warehouse that match the non-duplicate serial
                // numbers or item master codes are the forward buffer serials. Each one becomes a
                // ForwardReceived transaction below.
                var itemSerials = a_item_serial_ex.GetItemSerialsWarehouse(receivingList.Warehouse.WarehouseId, nonDuplicateSerials.Select(x => x.SerialNo), nonDuplicateSerials.Select(x => x.ItemMasterCode), connection: connection);

                // Get Forward Sublocation buffer serial that has been added to item_serial table.

                var bthSerial = itemSerials;

                // A batch made only of duplicates throws, which ends the awaited body with an
                // exception instead of a response.
                if (nonDuplicateSerials.Count() == 0 && duplicateSerials.Count() > 0)
                {
                    throw new Exception("All serial duplicated!");
                }


                var summary = new List<SummaryModel>();
                var dapperItemSerials = new List<a_item_serial>();
                var dapper_invalid_scan = new List<a_invalid_scan>();
                var transactions = new List<TransactionModel>();
                var rcvSerialIds = new List<long>();
                var logDescription = new List<string>();
                var context = new DapperPlusContext(connection);

                // Dapper Plus calls this after each insert or merge of a receiving serial, passing
                // the saved row. This way rcvSerialIds collects the ids written by the bulk merge
                // below.
                Action<DapperPlusActionKind, a_receiving_serial> rcvSerialFilter = delegate (DapperPlusActionKind ActionType, a_receiving_serial x)
                    {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            rcvSerialIds.Add(x.ReceivingSerialId);
                        }
                    };
                context.Entity<a_receiving_serial>().AfterAction(rcvSerialFilter);

                if ((receivingList.HasItemSerialList() || (autoGenSerial?.AutoGenSerial == true)))
                {
                    if (bthSerial.Count() != 0)
                    {
                        transactions.AddRange(bthSerial.Select(x => new TransactionModel()
                        {
                            ItemSerialId = x.ItemSerialId,
                            ItemMasterId = x.ItemMasterId,
                            Qty = x.Qty,
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            TransactionType = TransactionType.ForwardReceived
                        }));
                    }



                    // Item serials are reloaded with their bin, zone, warehouse, entity and entity
                    // group. A row matches by a non-invalid serial number or by an item master
                    // code, and it must be active and in the target warehouse. Because of the left
                    // join, a serial with no receiving serial still comes back, with rcvserial
                    // null.
                    var result = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_receiving_serial, a_item_serial>(
                        "select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid left join a_receiving_serial g on g.ItemSerialId = a.ItemSerialId where ( a.Serial in @Serials or a.Serial in @ItemMasterCode ) and a.IsActive and d.warehouseid = @WarehouseId",
                        (header, bin, zone, warehouse, entity, entitygroup, rcvserial) =>
                        {
                            // Dapper builds new objects for each row, so every returned item
                            // serial carries at most the one receiving serial found on its row.
                            header.a_bin = bin;
                            if (rcvserial != null)
                            {
                                header.a_receiving_serial = header.a_receiving_serial ?? new List<a_receiving_serial>();
                                header.a_receiving_serial.Add(rcvserial);
                            }

                            bin.a_zone = zone;
                            zone.a_warehouse = warehouse;
                            warehouse.a_entity = entity;
                            entity.a_entity_group = entitygroup;

                            return header;
                        },
                        new { WarehouseId = receivingList.Warehouse.WarehouseId, Serials = receivingList.ItemSerialList.Where(x => x.IsInvalid == false).Select(x => x.SerialNo), ItemMasterCode = receivingList.ItemSerialList.Select(x => x.ItemMasterCode) },
                        splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ReceivingSerialId").ToList();
                    dapperItemSerials = result.ToList();

                    var rfidMasterCodes = rfidSerials.Select(x => x.ItemMasterCode).ToList();

                    // Every item master whose code appears on an RFID scan is flagged TrackByRfid
                    // on the posting connection.
                    connection.Execute("update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0", new { Masters = rfidMasterCodes });

                    foreach (var serial in result)
                    {
                        // One log line is added per returned row, so an item serial that joins
                        // several receiving serials is logged once for each of them.
                        logDescription.Add("Serial [" + serial.Serial + "] received by " + userName + "!");
                    }

                    // Rows for the same item serial are reduced with ItemSerialComparer before the
                    // merge. The attached receiving serials are merged next, which fires the hook
                    // that fills rcvSerialIds.
                    context.BulkMerge(dapperItemSerials.Distinct(new ItemSerialComparer()).ToList())
                        .AlsoBulkMerge(x => x.Select(a => a.a_receiving_serial).ToList());


                    var orders = rcv_header;
                    // The headers loaded before validation are written back, together with their
                    // details, in one bulk update.
                    context.BulkUpdate(orders).AlsoBulkUpdate(x => x.a_receiving_detail);

                    if (dapper_invalid_scan.Count != 0)
                    {
                        context.BulkInsert(dapper_invalid_scan);
                    }
                }

                if (nonDuplicateSerials != null && nonDuplicateSerials.Count != 0)
                {
                    // Quantities of non-duplicate scans are summed per item master, all against
                    // the receiving bin. Example: three scans of master 7 with Qty 1, 1 and 5
                    // produce a single summary row for master 7 with a total of 7.
                    summary = nonDuplicateSerials.GroupBy(x => new { x.ItemMasterId }).Select(s => new SummaryModel()
                                                {
                                                    Bin = receivingBin,
                                                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                                    TotalQty = s.Sum(a => a.Qty)
                                                }).ToList();
                }

                duplicateSerials.ForEach(x =>
                {
                    logDescription.Add("Serial [" + x.SerialNo + "] dupicated with subwh:" + x.SubWarehouseId + ", bin:" + x.BinId);
                });
                // Admin receipts that are not Evnenor clear the existing transactions on the
                // header before new ones are posted.
                if (receivingList.CheckAdmin() && receivingList.IsEvnenor == false)
                {
                    await JsonItemSerialHelper.UpdateTransactionHeader(receivingList).DeleteAllTransaction();
                }

                // A Evnenor receipt with no forward serials stops here, before the quantity
                // check, the dashboard job and the posting steps.
                if (receivingList.IsEvnenor)
                    if (bthSerial.Length == 0)
                        return response;

                // ValidateQuantity runs after the merge and before any transaction, bin summary or
                // log is posted.
                JsonItemSerialHelper.ValidateQuantity(receivingList);

                string rcvDate = DateTime.Now.ConvertDateString();
                #region job duplicate serial logging

                // receivingBin is dereferenced here, so a bin has to have been found by this
                // point.
                logDescription.Add("Text File:" + receivingList.FileName + ", Receive Items (Location:" + receivingBin.Bin + ", Date:" + rcvDate + ")");

                #endregion

                #region job for dash board

                // The dashboard is refreshed for the entity of the receiving bin. It is skipped
                // when the zone, warehouse and entity chain is not loaded on that bin.
                var binEntity = receivingBin?.a_zone?.a_warehouse?.a_entity;
                if (binEntity != null)
                {
                    var entityList = new List<JsonDataClass.Entity>() { ModelConverter.GetDataFrom<a_entity>(binEntity, true) };
                    BackgroundJob.Enqueue(() => GlobalSetting.GetDashboardStatus(userId, ipAddress, compId, entityList, false, true, true, true, tableName: null)); // receive
                }

                #endregion

                #region job for master

                // Order_Filter only decides whether the headers are reloaded. The reload itself
                // still uses receivingList.OrderNos.
                List<string> Order_Filter = new List<string>();
                // Headers are reloaded only for non-admin, non-Evnenor receipts whose scans carry
                // at least one order number.
                if (receivingList.CheckAdmin() == false && receivingList.IsEvnenor == false)
                {
                    if (receivingList.ItemSerialList != null && receivingList.ItemSerialList.Count > 0)
                    {
                        Order_Filter = receivingList.ItemSerialList
                                                    .Where(x => x.OrderNo != null)
                                                    .Select(x => x.OrderNo)
                                                    .Distinct()
                                                    .ToList();
                    }
                    if (Order_Filter != null && Order_Filter.Count > 0)
                    {
                        rcv_header = GetReceivingHeaders(connection, receivingList.OrderNos);
                    }
                }

                // For Evnenor the variable switches to a fresh connection, and that is the
                // connection closed at the end.
                if (receivingList.IsEvnenor)
                    connection = new SQLDataConnector().GetOpenConnection();

                // Only receiving serials with a loaded a_item_serial are considered, because the
                // Received transaction reads ItemMasterId from it.
                var receivingSerials = dapperItemSerials.SelectMany(x => x.a_receiving_serial.Where(d => d.a_item_serial != null)).ToList();

                if (rcvSerialIds != null && rcvSerialIds.Count != 0)
                {

                    // Each captured id is used once. An id with no matching loaded receiving
                    // serial produces no transaction.
                    foreach (var id in rcvSerialIds.Distinct().ToList())
                    {
                        var searialBin = receivingSerials.FirstOrDefault(x => x.ReceivingSerialId == id);
                        if (searialBin != null)
                        {
                            transactions.Add(new TransactionModel()
                            {
                                ItemSerialId = searialBin.ItemSerialId,
                                ItemMasterId = searialBin.a_item_serial.ItemMasterId,
                                Qty = searialBin.Qty,
                                WarehouseId = receivingList.Warehouse.WarehouseId,
                                TransactionId = id,
                                TransactionType = TransactionType.Received
                            });
                        }
                    }
                }

                #region Create default serial for quantity base items

                // Admin, non-RFID, non-duplicate scans are matched by serial number against the
                // reloaded item serials and posted as administration transactions. A scan with no
                // match is skipped.
                var qtyBaseItemList = receivingList.ItemSerialList.Where(x => x.IsRfid == false && x.IsAdmin == true && x.IsDuplicate == false).ToList();
                if (qtyBaseItemList != null && qtyBaseItemList.Count > 0)
                {
                    foreach (var adminSerial in qtyBaseItemList)
                    {

                        var rx_serial = dapperItemSerials.FirstOrDefault(x => x.Serial == adminSerial.SerialNo);
                        if (rx_serial != null)
                        {
                            transactions.Add(new TransactionModel()
                            {
                                ItemSerialId = rx_serial.ItemSerialId,
                                ItemMasterId = rx_serial.ItemMasterId,
                                Qty = rx_serial.Qty,
                                WarehouseId = receivingList.Warehouse.WarehouseId,
                                TransactionType = TransactionType.Adminimiatrion
                            });
                        }
                    }
                }
                #endregion
                if (transactions.Any())
                {
                    // Forward, received and administration transactions are posted together under
                    // the request's TransactionId, and the call is skipped when the list is empty.
                    await InventoryHelper.UpdateSerialTransactionWithConnAsync(receivingList.TransactionId, transactions, userId: userId, userName: userName,
                                                                          ipAddress: ipAddress, compId: compId, TransactionType.ConsolidateBinSummary);
                }



                if (summary.Count != 0)
                {
                    // Bin summaries are updated only when at least one non-duplicate scan produced
                    // a summary row.
                    await InventoryHelper.UpdateBinSummaryWithConnAsync(summary, compId);
                }

                if (logDescription.Count != 0)
                {
                    // Every line, including the duplicate lines and the file line, is written in
                    // one call under the Received type.
                    await new Logger(userId, ipAddress).LogWithConnAsync(TransactionType.Received.ToString(), logDescription);
                }

                // This closes whichever connection the variable holds at this point.
                if (connection != null && connection.State != ConnectionState.Closed)
                {
                    connection.Close();
                }

                #endregion

                response.IsError = false;
                // On success, ResultList is the initial list from GetInitialItemSerial, which
                // still includes scans dropped by the EPC cache check.
                response.ResultList = list;
                return response;
            });



            return response;
        }

        private static List<a_receiving> GetReceivingHeaders(IDbConnection connection, List<string> orderNos)
        {
            // Dapper maps once per joined row. Rows of the same header and detail are folded into
            // one object each, and each header is returned once.
            var headers = new List<a_receiving>();
            // Despite the parameter name, the values are matched against a_receiving.receivingid.
            // The inner joins drop any header with no detail, vendor or item master, while the
            // left join keeps details that have no receiving serial.
            return connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_vendor, a_item_master, a_receiving>(
                "select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid inner join a_vendor d on d.vendorid = a.vendorid inner join a_item_master e on e.itemmasterid = b.itemmasterid where a.receivingid in @Orders",
                (header, detail, serial, vendor, itemmaster) =>
                {
                    var knownHeader = headers.FirstOrDefault(h => h.ReceivingId == header.ReceivingId);
                    if (knownHeader == null)
                        headers.Add(header);
                    else
                        header = knownHeader;
                    header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                    var knownDetail = header.a_receiving_detail.FirstOrDefault(d => d.ReceivingDetailId == detail.ReceivingDetailId);
                    if (knownDetail == null)
                        header.a_receiving_detail.Add(detail);
                    else
                        detail = knownDetail;
                    // Vendor and item master are reassigned on every row. A serial is added only
                    // when the left join found one, so each detail's serial list is non-null
                    // afterward even when empty.
                    header.a_vendor = vendor;
                    detail.a_item_master = itemmaster;
                    detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                    if (serial != null)
                    {
                        detail.a_receiving_serial.Add(serial);
                    }

                    return header;
                },
                new { Orders = orderNos },
                splitOn: "ReceivingDetailId, ReceivingSerialId, VendorId, ItemMasterId").Distinct().ToList();
        }
    }
}
