/*
 * Registers scanned UHF serials against one open "Migration" receiving order of a warehouse and
 * reports which EPC rows were stored. RegisterSerial_Dev first loads existing item serials, item
 * masters and the open migration order, then walks the scanned list and builds in memory the
 * touched receiving detail lines, one item serial per EPC, and one running total row per item
 * master code. All of this is written by two stored procedures inside one transaction on a single
 * shared connection. On success the EPC rows are mapped with assignSerial into the response, and
 * the local apipost is then started without being awaited. apipost uses its own connection to
 * build a receive-order model from the open receiving orders.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Z.Dapper.Plus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
#nullable enable

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        #region UHF FUNCTIONS


        /// <summary>
        /// Returns a JsonBatchResponse whose Success is true only when at least one scanned serial
        /// was accepted and both stored procedures ran and the transaction committed. Exceptions
        /// are not caught here and reach the caller after the connection is disposed.
        /// </summary>
        public static JsonBatchResponse RegisterSerial_Dev(int compId, int userId, string userName, string ipAddress, JsonItemSerialList serialList)
        {
            JsonBatchResponse _batchRes = new JsonBatchResponse();
            // Logger context for this call. It is built but not used further in this method.
            LogHelper? logger = new LogHelper() { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "RegisterSerial", CompId = compId };

            var companyMaster = StandardHelper.GetCompany(compId);
            // One connection is shared by every query, the transaction and the Dapper Plus context
            // below. It is disposed in the finally block, so it must not outlive this method.
            var connection = new CyrivelDataEntities().Database.Connection;

            try
            {
                // The connection is opened explicitly before the transaction so that
                // BeginTransaction later runs on an open connection.
                DapperExtensions.pipeline.Execute(() => { connection.Open(); });

                // The Dapper Plus context wraps the same connection, so the entity mappings below
                // apply to that connection.
                var context = new DapperPlusContext(connection);
                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                DateTime today = DateTime.Today;
                List<string> logDescription = new List<string>();
                a_receiving dapper_receiving_order = new a_receiving();
                List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<SummaryModel> summaries = new List<SummaryModel>();
                List<long> rcvSerialIds = new List<long>();
                List<a_item_serial>? result = null;

                // After an insert or merge of a receiving header, the generated ReceivingId is
                // copied into each of its detail lines, so children can be saved after their
                // parent.
                context.Entity<a_receiving>().Identity(x => x.ReceivingId).AfterAction((ActionKind, x) => { if (ActionKind == DapperPlusActionKind.Insert || ActionKind == DapperPlusActionKind.Merge) { x.a_receiving_detail.ToList().ForEach(s => { s.ReceivingId = x.ReceivingId; }); } });
                // Each generated ReceivingSerialId is collected in rcvSerialIds as receiving
                // serial rows are inserted or merged.
                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId).AfterAction((ActionKind, x) => { if (ActionKind == DapperPlusActionKind.Insert || ActionKind == DapperPlusActionKind.Merge) { rcvSerialIds.Add(x.ReceivingSerialId); } });
                // Same propagation one level down: a detail's new ReceivingDetailId is pushed into
                // its receiving serial rows.
                context.Entity<a_receiving_detail>().Identity(x => x.ReceivingDetailId).AfterAction((ActionKind, x) => { if (ActionKind == DapperPlusActionKind.Insert || ActionKind == DapperPlusActionKind.Merge) { x.a_receiving_serial.ToList().ForEach(s => { s.ReceivingDetailId = x.ReceivingDetailId; }); } });
                // A new ItemSerialId is pushed into the receiving serial rows that link to that
                // item serial.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction((ActionKind, x) => { if (ActionKind == DapperPlusActionKind.Insert || ActionKind == DapperPlusActionKind.Merge) { x.a_receiving_serial.ToList().ForEach(s => { s.ItemSerialId = x.ItemSerialId; }); } });

                // Every item serial row created below gets the BinId of this warehouse's staging
                // bin.
                var receivingBin = StandardHelper.GetStagingBinLocation(serialList.Warehouse.WarehouseId, true, false, false);

                DapperExtensions.pipeline.Execute(() =>
                {
                    // Serial numbers are deduplicated before the IN list is built. The
                    // case-sensitive collation makes "AB1" and "ab1" different codes, and only
                    // rows with Qty > 0 count as already registered.
                    result = connection.Query<a_item_serial>
                              (@"SELECT * from a_item_serial WHERE Qty > 0 AND Code COLLATE Latin1_General_CS_AS IN @Codes", new { Codes = serialList.ItemSerialList.GroupBy(x => x.SerialNo).Select(d => d.FirstOrDefault().SerialNo), CompanyId = compId }).ToList();
                });

                // The rest of the flow runs only when the lookup produced a list, even an empty
                // one, so new serials are registered only inside this branch.
                if (result != null)
                {

                    #region Cache Db data

                    // Item masters are loaded once for the distinct codes in the scan and then
                    // searched in memory for each serial.
                    var itemmaster = connection.Query<a_item_master>("select * from a_item_master where Code in @Codes", new { Codes = serialList.ItemSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }).ToList();
                    var querySql = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where doctype = 'Migration' and a.IsClosed = 0 and warehouseid = @Warehouse";
                    // Dapper multi-mapping returns one header object per joined row, each carrying
                    // exactly one detail and at most one serial. splitOn tells Dapper where the
                    // detail and serial columns begin.
                    List<a_receiving> headerList = connection.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(querySql, (header, detail, serial) =>
                    {
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);

                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                        // The left join yields a null serial for details with no serials, so those
                        // details keep an empty serial list.
                        if (serial is not null)
                            detail.a_receiving_serial.Add(serial);

                        return header;
                    }
                    , new { Warehouse = serialList.Warehouse.WarehouseId }, splitOn: "ReceivingDetailId, ReceivingSerialId").ToList();

                    a_receiving? orderHeader = null;

                    if (headerList != null && headerList.Count > 0)
                    {
                        // Collapses the flattened rows. Rows (H1,D1,S1), (H1,D1,S2) and
                        // (H1,D2,null) become H1 with D1[S1,S2] and D2[]. Only the first header
                        // found is used as the migration order.
                        orderHeader = (headerList.GroupBy(x => x.ReceivingId)
                                    .Select(g => { var header = g.First();
                                        header.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId)
                                                                                .Select(v => { var detail = v.First();
                                                                                    // A detail whose first row had no serial keeps its
                                                                                    // empty list. Otherwise the list is rebuilt from one
                                                                                    // serial per row of that detail.
                                                                                    if (detail.a_receiving_serial.Any())
                                                                                        detail.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();

                                                                                    return detail; }).ToList();
                                        return header; })).FirstOrDefault();
                    }
                    else
                    {
                        // With no open migration order, a new header is created. Its reference
                        // number uses the count of all a_receiving rows, so 57 existing rows give
                        // "Migration 57".
                        var existingOrd = connection.ExecuteScalar<int>(@"select count(receivingid) from a_receiving");
                        orderHeader = new a_receiving
                        {
                            ReceivingRefNo = "Migration " + existingOrd,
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

                    // Existing detail count seeds LineNo. With 3 existing lines, the next two new
                    // lines get LineNo 4 and 5.
                    var itemDetails1 = orderHeader.a_receiving_detail.Count;
                    // Keeps every known detail, old and new, for matching, while the header's own
                    // list below is reset.
                    var dapper_order_item_details = orderHeader.a_receiving_detail.ToList();
                    dapper_receiving_order = orderHeader;
                    // From here on the header carries only the detail lines touched by this scan,
                    // which is what USP_InsertReceiving receives.
                    dapper_receiving_order.a_receiving_detail = new List<a_receiving_detail>();

                    #endregion

                    foreach (var serial in serialList.ItemSerialList.ToList())
                    {
                        // Serials whose item master code was not loaded are skipped and logged
                        // instead of being stored.
                        if (itemmaster.Any(x => x.Code == serial.ItemMasterCode))
                        {
                            // A serial counts as already registered when an existing row's Serial
                            // equals its EpcNo, ignoring case.
                            if (result.FirstOrDefault(x => x.Serial.ToLower() == serial.EpcNo.ToLower()) == null)
                            {
                                #region Update Receiving Detail

                                // A detail line is matched on both the item master and that item's
                                // default unit of measure.
                                a_receiving_detail? detail = dapper_order_item_details.FirstOrDefault(x =>
                                x.ItemMasterId == itemmaster.FirstOrDefault(y => y.Code == serial.ItemMasterCode).ItemMasterId && x.ItemUomId == itemmaster.FirstOrDefault(y => y.Code == serial.ItemMasterCode).ItemUomDefaultId);

                                if (detail == null)
                                {
                                    // Each accepted serial adds 1 to ReceivedQty and GeneratedQty
                                    // whatever its own Qty. A serial with Qty 5 still adds 1 to
                                    // its detail line, while its item serial row gets Qty 5.
                                    detail = new a_receiving_detail
                                    {
                                        ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                        ItemUomId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemUomDefaultId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        IsActive = true,
                                        LineNo = ++itemDetails1,
                                        ReceivedQty = 1,
                                        GeneratedQty = 1,
                                        UpdatedDate = DateTime.Now,
                                        UpdatedBy = userId,
                                    };
                                    // A new line goes into both lists, so a later serial of the
                                    // same item finds it and increments it instead of creating a
                                    // second line.
                                    dapper_receiving_order.a_receiving_detail.Add(detail);
                                    dapper_order_item_details.Add(detail);

                                }
                                else 
                                {
                                    a_receiving_detail? ar = dapper_receiving_order.a_receiving_detail.FirstOrDefault(x => x == detail);
                                    // Not yet touched in this scan: increment and add it to the
                                    // header's list once.
                                    if (ar == null)
                                    {
                                        detail.GeneratedQty += 1;
                                        detail.ReceivedQty += 1;
                                        dapper_receiving_order.a_receiving_detail.Add(detail);
                                    }
                                    else
                                    {
                                        // Already in the header's list, so it is incremented and
                                        // moved to the end of that list.
                                        ar.GeneratedQty += 1;
                                        ar.ReceivedQty += 1;
                                        dapper_receiving_order.a_receiving_detail.Remove(ar);
                                        dapper_receiving_order.a_receiving_detail.Add(ar);
                                    }
                                }
                                #endregion

                                #region Update Receiving Serial
                                // One item serial per scanned EPC. Serial and EncodedEPC both hold
                                // the EpcNo.
                                a_item_serial itemSerial = new a_item_serial
                                {
                                    Serial = serial.EpcNo,
                                    EncodedEPC = serial.EpcNo,
                                    Qty = serial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                    ItemUomId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemUomDefaultId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                };

                                // Link row joining the new item serial to its detail line. It is
                                // marked printed and received straight away.
                                var receivingSerial = new a_receiving_serial
                                {
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = itemSerial.ReceivedDate,
                                    ReceivedBy = userId,
                                    a_item_serial = itemSerial,
                                    a_receiving_detail = detail,
                                    LastSyncedDate = DateTime.Now,
                                };
                                // The link is added to both sides, so the item serial and the
                                // detail line each reference the same receiving serial row.
                                itemSerial.a_receiving_serial.Add(receivingSerial);
                                detail.a_receiving_serial.Add(itemSerial.a_receiving_serial.FirstOrDefault());

                                // Looks in the preloaded rows with the same case-insensitive EPC
                                // comparison used at the registered check.
                                var existing = result.FirstOrDefault(x => x.Serial.ToLower() == serial.EpcNo.ToLower());
                                if (existing != null)
                                {
                                    existing.Qty += serial.Qty;
                                    dapper_item_serial.Remove(existing);
                                    dapper_item_serial.Add(existing);
                                }
                                else
                                {
                                    // Otherwise one total row per item master code is kept in
                                    // dapper_item_serial, with that code as its Serial. Two EPCs
                                    // of item X with Qty 1 each give one X row with Qty 2 plus two
                                    // EPC rows.
                                    existing = dapper_item_serial.FirstOrDefault(x => x.Serial.ToLower() == serial.ItemMasterCode.ToLower());
                                    if (existing == null)
                                    {
                                        existing = new a_item_serial
                                        {
                                            Serial = serial.ItemMasterCode,
                                            EncodedEPC = serial.ItemMasterCode,
                                            Qty = serial.Qty,
                                            IsReceived = true,
                                            ReceivedBy = userId,
                                            ReceivedDate = DateTime.Now,
                                            BinId = receivingBin.BinId,
                                            ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemMasterId,
                                            ItemUomId = itemmaster.FirstOrDefault(x => x.Code == serial.ItemMasterCode).ItemUomDefaultId,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            PrintedCount = 0,
                                            IsActive = true,
                                            a_bin = receivingBin,
                                            UpdatedDate = DateTime.Now,
                                        };
                                        dapper_item_serial.Add(existing);
                                    }
                                    else
                                    {
                                        // Adds this serial's quantity and moves the total row to
                                        // the end of the list, after the EPC rows added so far.
                                        existing.Qty += serial.Qty;
                                        dapper_item_serial.Remove(existing);
                                        dapper_item_serial.Add(existing);
                                    }
                                }
                                // The EPC row is added after its item's total row has been created
                                // or updated.
                                dapper_item_serial.Add(itemSerial);
                                #endregion
                            }
                            else
                            {
                                // Rejected duplicates are logged by SerialNo, though the check
                                // above compared EpcNo.
                                logDescription.Add("Serial: [" + serial.SerialNo + "] already registered!");
                            }
                        }
                        else
                        {
                            logDescription.Add("Item Master: [" + serial.ItemMasterCode + "] not found!");
                        }
                    }
                    // Nothing is written when every scanned row was either unknown or already
                    // registered.
                    if (dapper_item_serial.Count > 0)
                    {
                        // Both procedures run in one transaction. If either throws, disposing the
                        // uncommitted transaction rolls back both writes.
                        using (DbTransaction trans = connection.BeginTransaction())
                        {
                            // commandTimeout is in seconds, so each procedure may run for up to
                            // one hour.
                            DapperExtensions.pipeline.Execute(() =>  { connection.Execute("USP_InsertReceiving", new { heads = dapper_receiving_order }, transaction: trans, commandTimeout: 3600, commandType: CommandType.StoredProcedure); });
                            // The list passed to USP_InsertSerial_UHF holds both the EPC rows and
                            // the per-item total rows.
                            DapperExtensions.pipeline.Execute(() => { connection.Execute("USP_InsertSerial_UHF", new { tbl = dapper_item_serial.ToList() }, transaction: trans, commandTimeout: 3600, commandType: CommandType.StoredProcedure); });
                            trans.Commit();
                        }
                        // Only rows whose Serial has at least 24 characters are returned. A total
                        // row, whose Serial is the item code, is included only if that code is
                        // that long.
                        List<JsonSyncItemSerialPelvilix> retSerials = dapper_item_serial.Where(x => x.Serial.Length >= 24).Select(x => assignSerial(x)).ToList();
                        _batchRes.Success = true;
                        _batchRes.Message = "Serials succesfully registered";
                        _batchRes.SyncSerial = retSerials;
                        // apipost runs in the background without being awaited, so its exceptions
                        // never reach this response. It may still be running after the finally
                        // block disposes the outer connection.
                        Task.Run(() => apipost());
                    }
                    else
                    {
                        // This message is also returned when every scanned row was rejected for an
                        // unknown item master.
                        _batchRes.Success = false;
                        _batchRes.Message = "Scanned serials already registered";
                    }

                }
                else
                {
                    _batchRes.Success = false;
                    _batchRes.Message = "Serials not found";
                }



                // Local function that captures userName and dapper_item_serial. Its own connection
                // variable hides the outer one, which may already be disposed.
                async Task apipost()
                {
                    using var connection = new CyrivelDataEntities().Database.Connection;

                    // Active detail lines of open, active receiving orders with no DocStatus. They
                    // are ordered so that FirstOrDefault below picks the lowest ReceivingId.
                    var existingOrder = connection.Query<a_receiving_detail>(@"SELECT * FROM a_receiving_detail ad INNER JOIN a_receiving ar ON ad.ReceivingId = ar.ReceivingId  WHERE ar.DocStatus is NULL AND ar.IsClosed=0 AND ar.IsActive = 1 AND ad.IsActive = 1 ORDER BY ad.ReceivingId, ad.LineNo, ad.ReceivingDetailId").ToList();
                    var existingItems = connection.Query<a_item_master>(@"SELECT * FROM a_item_master ORDER BY Code");
                    // Every serial with nonzero quantity is loaded once and filtered by item
                    // master per detail in the loop.
                    var itemserials = connection.Query<a_item_serial>(@"SELECT * FROM a_item_serial WHERE qty<>0").ToList();
                    var entityId = StandardHelper.GetEntityTypeId(EntityTypes.SERIAL_NO, connection);

                    JsonReceiveOrderModel r = new JsonReceiveOrderModel();
                    r.TransactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    r.TransactionDate = System.DateTime.Now.ToString("yyyy-MM-dd");
                    r.UserId = userName;
                    r.Branch = new JsonLocation();
                    r.Groups = new List<string>();
                    r.ItemSerialList = new List<JsonReceiveItemSerial>();
                    r.DocNo = "";
                    var pendingTETrans = new JsonLocation();
                    if (existingOrder != null)
                    {
                        // The model takes its type, id, bin and reference from the first open
                        // order.
                        r.Type = existingOrder.FirstOrDefault().DocType;
                        var orderDetails = connection.Query<a_receiving_detail_vw>(@"SELECT * FROM a_receiving_detail_vw WHERE ReceivingId = @rId", new { rId = existingOrder.FirstOrDefault().ReceivingId }).ToList();

                        var resreceiving = new string[] { "JOB", "JOBRV", "ADJ" };
                        // For JOB, JOBRV and ADJ the reference text comes from the view's
                        // ReferenceList, falling back to the type name when that is null.
                        if (resreceiving.Contains(r.Type))
                        {

                            r.ReceivingRefNo = r.Type + ": " + (orderDetails.FirstOrDefault().ReferenceList == null ? r.Type : orderDetails.FirstOrDefault().ReferenceList);

                            var tag = orderDetails.FirstOrDefault().Tag;

                            if (!String.IsNullOrEmpty(tag))
                            {
                                // A Tag starting with "{" is read as a JsonTransRef object. Any
                                // other Tag is read as a JSON string array, whose first entry
                                // becomes DocNo. For example, ["G1","G2"] gives Groups G1 and G2
                                // and DocNo "G1".
                                if (tag.First().ToString() == "{")
                                {
                                    var json = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonTransRef>(orderDetails.FirstOrDefault().Tag);
                                    r.DocNo += json.ReferenceList;
                                }
                                else
                                {
                                    r.Groups = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(orderDetails.FirstOrDefault().Tag);
                                    if (r.Groups.Count() > 0)
                                        r.DocNo += r.Groups.FirstOrDefault();
                                }
                            }
                        }
                        else
                            r.ReceivingRefNo = r.Type + ": " + (existingOrder.FirstOrDefault().ReceivingRefNo == null ? r.Type : orderDetails.FirstOrDefault().ReferenceList);

                        var loc = connection.Query<a_bin_vw>(@"SELECT * FROM a_bin_vw WHERE BinId = @BinId", new { BinId = existingOrder.FirstOrDefault().BinId }).FirstOrDefault();
                        r.Id = existingOrder.FirstOrDefault().ReceivingId;
                        // With type "JOB", ReferenceList "R1" and order ReceivingRefNo "RCV-9",
                        // the reference becomes "JOB: R1 (RCV-9)".
                        r.ReceivingRefNo += " (" + existingOrder.FirstOrDefault().ReceivingRefNo + ")";

                        // Branch.Id is the order's bin, and the LOCATED check below compares
                        // transaction bins against it.
                        r.Branch = new JsonLocation()
                        {
                            Id = existingOrder.FirstOrDefault().BinId,

                            BranchId = Convert.ToInt32(orderDetails.FirstOrDefault().ReferenceId),

                            Code = (loc == null ? null : loc.Code),
                        };
                        // Each view row is handled by its Status. Only LOCATED and INCOMPLETE add
                        // serials, and every other status is ignored.
                        foreach (var item in orderDetails)
                        {
                            var addSerial = new List<JsonReceiveItemSerial>();
                            var epcList = new List<string>();

                            // The detail is read only when a joined serial has currentqty > 0.
                            // Otherwise the row is skipped.
                            var rsql = @"select b.receivingdetailid,b.receivingid,itemmasterid,itemuomid,generatedqty from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where currentqty > 0 and b.receivingdetailid = @detailid";
                            var receiving_detail = connection.Query<a_receiving_detail>(rsql, new { detailid = item.ReceivingDetailId }).FirstOrDefault();
                            if (receiving_detail == null)
                                continue;
                            var itemSerials = itemserials.Where(x => x.ItemMasterId == receiving_detail.ItemMasterId).Select(x => x.Serial).ToList();
                            var generatedqty = 0M;
                            if (receiving_detail.GeneratedQty == null)
                                generatedqty = Convert.ToDecimal(receiving_detail.GeneratedQty);
                            else
                                generatedqty = (decimal)receiving_detail.GeneratedQty;

                            var rds = @"select * from a_receiving_serial where ReceivingDetailId = @ReceivingDetailId";
                            var rcvSerial = connection.Query<a_receiving_serial>(rds, new { ReceivingDetailId = receiving_detail.ReceivingDetailId }).Select(x => x.ItemSerialId);
                            // The view row's ItemCode is passed as the serial to look up, and only
                            // the first match is used below.
                            var serial = connection.Query<a_item_serial_vw>("EXEC USP_SelectAllSerial @Serial", new { Serial = item.ItemCode });
                            var detailsOrd = connection.Query<a_receiving_detail>("SELECT * FROM a_receiving_detail WHERE ReceivingDetailId = @ReceivingDetailId", new { ReceivingDetailId = item.ReceivingDetailId }).FirstOrDefault();

                            switch (item.Status)
                            {
                                case "LOCATED":
                                    if (serial.FirstOrDefault() != null)
                                    {
                                        // Transactions of either of the two posting ids whose
                                        // ReferenceId equals this detail's ReceivingDetailId, for
                                        // the same item master.
                                        var _trans = connection.Query<a_trans_detail_vw>(@"SELECT TransDetailId,h.TransPostingId,ItemMasterId,h.BinId FROM a_trans_header_vw h INNER JOIN a_trans_detail_vw d ON h.TransHeaderId = d.TransHeaderId WHERE d.ReferenceType = 'THIRD' AND d.ReferenceId = @ReceivingId AND (TransPostingId = '2CB75415-F4BD-E611-8144-0CC47A59EE38' OR TransPostingId = '0D3A2829-F4BD-E611-8144-0CC47A59EE38') AND d.ItemMasterId = @ItemMasterId", new { ReceivingId = item.ReceivingDetailId, ItemMasterId = detailsOrd.ItemMasterId }).ToList();
                                        bool reqLoc = true;
                                        foreach (var trans in _trans)
                                        {
                                            var transList = connection.Query<a_trans_detail_vw>(@"SELECT TransDetailId,h.TransPostingId,ItemMasterId,h.BinId FROM a_trans_header_vw h INNER JOIN a_trans_detail_vw d ON h.TransHeaderId = d.TransHeaderId WHERE d.ReferenceType = 'SERIAL' AND d.ReferenceId = @ReceivingId AND h.TransPostingId = @transPostingId AND d.ItemMasterId = @ItemMasterId", new { ReceivingId = serial.FirstOrDefault().ItemSerialId, transPostingId = trans.TransPostingId, ItemMasterId = trans.ItemMasterId }).ToList();

                                            foreach (var transSerial in transList)
                                            {
                                                // The serial counts as located only when both the
                                                // detail-level and serial-level transactions sit on
                                                // the order's bin. A single such pair clears reqLoc.
                                                if (trans.BinId == r.Branch.Id && transSerial.BinId == r.Branch.Id)
                                                {
                                                    reqLoc = false;
                                                }
                                            }
                                        }

                                        // A serial not located at the order's bin is added once,
                                        // with the detail's GeneratedQty as its quantity (0 when
                                        // null).
                                        if (reqLoc)
                                        {
                                            var soloSerial = new JsonReceiveItemSerial();
                                            soloSerial.ItemMasterCode = existingItems.FirstOrDefault(x => x.ItemMasterId == detailsOrd.ItemMasterId)?.Tag;
                                            soloSerial.Quantity = detailsOrd.GeneratedQty == null ? 0 : Convert.ToDecimal(detailsOrd.GeneratedQty);
                                            soloSerial.ItemSerial = item.ItemCode;

                                            r.ItemSerialList.Add(soloSerial);
                                        }
                                    }
                                    break;
                                case "INCOMPLETE":

                                    // Every nonzero serial of the detail's item master is added,
                                    // and each one carries the detail's full generated quantity.
                                    foreach (var sItem in itemSerials)
                                    {
                                        epcList.Add(sItem);
                                        addSerial.Add(AssignItemSerial(sItem, receiving_detail.ItemMasterId, receiving_detail.ItemUomId, generatedqty));
                                    }

                                    r.ItemSerialList.AddRange(addSerial);
                                    break;
                            }
                        }
                    }
                    // Here the filter keeps rows of exactly 24 characters, which is narrower than
                    // the at-least-24 filter used for the response.
                    var retSerials = dapper_item_serial.Where(x => x.Serial.Length == 24).Select(x => x).ToList();
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        connection.Execute(
                            @"
DECLARE @Sql NVARCHAR(MAX)='';
DECLARE @crlf NVARCHAR(2)=CHAR(13)+CHAR(10);

EXEC sp_executesql @Sql;
",
                            new { ItemSerialList = retSerials }
                        ); 
                    });
                }
            }
            finally
            {
                // Runs on success and on exceptions alike, closing the shared connection.
                connection?.Dispose();
            }
            return _batchRes;

            JsonSyncItemSerialPelvilix assignSerial(a_item_serial d)
            {
                // ClientTempId carries the row's ItemSerialId and ServerTempId is always 0.
                return new JsonSyncItemSerialPelvilix
                {
                    ClientTempId = d.ItemSerialId,
                    EpcNo = d.Serial,
                    ItemMasterCode = d.Code,
                    Qty = d.Qty,
                    ServerTempId = 0
                };
            }
        }
        #endregion

    }
}
