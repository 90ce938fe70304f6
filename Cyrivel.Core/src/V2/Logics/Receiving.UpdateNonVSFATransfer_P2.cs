/*
 * Receives a batch of scanned serials against one transfer receiving order and books them into the
 * warehouse's staging bin. Existing item serials and the order's lines and links are loaded first.
 * Each scan is then matched or created as an a_item_serial that carries its a_receiving_serial
 * children, and RFID scans also adjust a per-SKU aggregate record. The serials are merged before
 * their links, because the AfterAction hooks on the shared context copy generated serial ids onto
 * the child links during that first merge. Afterwards lines and orders are marked complete where
 * quantities allow, wrong scans are stored and e-mailed, and notification, integration and
 * completion e-mails run last without changing the response.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using MySql.Data.MySqlClient;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Web;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.Models;
using System.Data;
using RestSharp;
using System.Threading.Tasks;
using LogHelper = Cyrivel.Core.V2.Helpers.LogHelper;
using IntegrationHelper = Cyrivel.Core.V2.Helpers.IntegrationHelper;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Receives one transfer (DO/DN) into the warehouse staging bin. It merges item serials and
        /// their receiving links, closes fully received lines and orders, records wrong scans, then
        /// sends notifications. Returns Success=false only when the serial lookup or the order
        /// lookup yields null.
        /// </summary>
        public async static Task<JsonBatchResponse> UpdateNonVSFATransfer_P2(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            // Stays as constructed until one of the three outcome branches at the end sets Success
            // and Message. SyncSerial is set only on the success branch.
            JsonBatchResponse resp = new JsonBatchResponse();
            // Used only by the catch around the completion e-mails near the end; no other step in
            // this method logs through it.
            LogHelper _logger = new LogHelper() { Controller = "Receiving", ClientIP = ipAddress, Username = userName, Action = "UpdateNonVSFATransfer", CompId = compId };
            // Read later only for its EnableIntegration flag, which decides whether integration is
            // told about the received orders.
            var company = StandardHelper.GetCompany(compId);

            // One connection carries every raw query, every transaction and every bulk operation
            // in the method, including the short-lived contexts built on it for the link merge. It
            // is disposed when the method returns.
            using (MySqlConnection conn = GetConnection())
            {
                // The shared context on which the item-serial merge and the final invalid-scan
                // insert run, and on which the identity and AfterAction settings below are
                // declared.
                using (var context = new DapperPlusContext(conn))
                {
                    //START of UPDATE RECEIVING
                    #region START Update Receiving
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        // Opening inside the retry pipeline lets a transient failure on open be
                        // retried like the queries.
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }
                    });

                    // Millisecond timestamp that groups every invalid-scan row written by this
                    // call under one TranId.
                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // Kept as a culture-formatted string and parsed back for each row. Every
                    // ReceivedDate in this call therefore shares one value truncated to whole
                    // seconds, unlike CreatedDate, which keeps the live clock.
                    string rcvDate = DateTime.Now.ToString();
                    // Collects one line for each order closed in this call. The list is handed to
                    // integration together with the order ids.
                    List<string> logDescription = new List<string>();
                    // Batch of serials to merge, each holding its new or updated links as
                    // children. It holds scanned serials and per-SKU aggregate records alike, and
                    // one object can be added to it more than once.
                    List<a_item_serial> dapper_item_serial = new List<a_item_serial>();
                    // Filled only after the serial merge, by flattening the children of the merged
                    // serials.
                    List<a_receiving_serial> dapper_receiving_serial = new List<a_receiving_serial>();
                    List<TransactionModel> transactions = new List<TransactionModel>();
                    List<SummaryModel> summary = new List<SummaryModel>();
                    // Filled from WrongSerialList after the orders are closed. Its rows are
                    // written in the transaction near the end.
                    List<a_invalid_scan> dapper_invalid_scan = new List<a_invalid_scan>();
                    List<long> rcvSerialIds = new List<long>();
                    // Left null unless the lookup lambda assigns it. Null is the only value that
                    // ends the call with "Serials not found".
                    List<a_item_serial> result = null;

                    // After Dapper Plus inserts or updates an item serial, its generated
                    // ItemSerialId is copied onto each child receiving serial. New receiving rows
                    // can only reference their parent once the parent has been merged.
                    context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_receiving_serial.ToList().ForEach(s =>
                            {
                                // New links are created without an ItemSerialId. A serial inserted
                                // with id 5012 passes 5012 to each of its links here, before the
                                // links are merged on their own.
                                s.ItemSerialId = x.ItemSerialId;
                            });
                        }
                    });

                    // Captures the identity of every receiving serial Dapper Plus inserts, so the
                    // new link rows can be identified afterwards.
                    context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId).AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert)
                        {
                            rcvSerialIds.Add(x.ReceivingSerialId);
                        }
                    });

                    //get ReceivingBin
                    a_bin receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(receivingList.Warehouse.WarehouseId, true);
                    // The sub-warehouse may be absent. Every later use goes through subwh?. or a
                    // null check, so new serials then get a null SubWarehouseId.
                    var subwh = StandardHelper.GetSubWarehouse("M1APRV", receivingList.Warehouse.WarehouseId, conn);

                    // Entries flagged IsInvalid take neither path. Wrong scans are handled
                    // separately through WrongSerialList.
                    var rfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid && !x.IsInvalid).ToList();
                    var nonRfidSerials = receivingList.ItemSerialList.Where(x => !x.IsRfid && !x.IsInvalid).ToList();
                    // Loads the item serials that the scans may refer to. A serial can come back
                    // on several rows, one per link, which the fold by ItemSerialId further down
                    // collapses.
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        result = GetReceivingItemSerials(receivingList, conn);
                    });

                    // A null result means the serial lookup did not complete. An empty list still
                    // proceeds and simply matches nothing.
                    if (result != null) // success SP execute
                    {
                        // rcv_header keeps one header object per query row. orders holds those
                        // rows folded into one header per ReceivingId.
                        List<a_receiving> rcv_header = null;
                        List<a_receiving> orders = null;

                        DapperExtensions.pipeline.Execute(() =>
                        {
                            // The inner join drops an order with no lines entirely, while the left
                            // join keeps lines with no links yet and gives them a null serial.
                            // With two lines, the first linked to three serials and the second to
                            // none, the query returns four rows. Only an active order whose
                            // ReceivingId equals DoDnId is read.
                            rcv_header = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(@"select * from a_receiving a inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId left join a_receiving_serial c on c.ReceivingDetailId = b.ReceivingDetailId where a.ReceivingId = @Id and a.IsActive",
                                (header, detail, serial) =>
                                {
                                    // Dapper builds fresh objects for every row, so each header
                                    // here ends up with exactly one detail and each detail with at
                                    // most one link. The folding below relies on that shape.
                                    header.a_receiving_detail.Add(detail);
                                    if (serial != null)
                                        detail.a_receiving_serial.Add(serial);
                                    return header;
                                }, new { Id = receivingList.DoDnId }, splitOn: "ReceivingDetailId, ReceivingSerialId", commandTimeout: GlobalVar.connectionTimeOut).ToList();
                        });

                        // A null here means the query lambda never assigned the list. An empty
                        // list, as for an inactive order or one without lines, still takes the
                        // success path, with no orders.
                        if (rcv_header != null)
                        {
                            // Query rows for one ReceivingId are folded into a single header. Each
                            // row must carry exactly one detail, because Single() throws on zero
                            // or several. When a detail already has serials, each row must
                            // likewise carry exactly one serial.
                            orders = rcv_header.GroupBy(x => x.ReceivingId)
                                  .Select(g =>
                                  {
                                      // The first row's header object stands for the order; the
                                      // header objects of the other rows only lend their detail.
                                      var header = g.First();
                                      header.a_receiving_detail = g

                                          .Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId)
                                          .Select(v =>
                                          {
                                              var a = v.First();
                                              // A line whose only row came with a null link keeps
                                              // its empty list, because Single() on that empty
                                              // list would throw.
                                              if (a.a_receiving_serial.Count != 0)
                                              {
                                                  a.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                              }
                                              return a;
                                          }).ToList();
                                      return header;
                                  }).ToList();
                        }

                        //Exclude Invalid Serial/sku to check again
                        List<a_item_serial> checkedSerials = result.GroupBy(x => x.ItemSerialId).Select(g =>
                        {
                            var b = g.First();
                            // Same guard as for the order lines: a serial without links keeps its
                            // empty list.
                            if (b.a_receiving_serial.Count != 0)
                            {
                                b.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).GroupBy(a => a.ReceivingSerialId).Select(v => v.First()).ToList();
                            }
                            return b;
                        }).ToList();

                        // Each non-RFID entry is matched, increased and linked to its line. None
                        // of them touch the per-SKU aggregate records that RFID scans maintain.
                        if (nonRfidSerials != null && nonRfidSerials.Count != 0) // List of serials
                        {
                            foreach (var serial in nonRfidSerials)
                            {
                                // A non-RFID serial matches an existing record only when serial,
                                // item master and UOM all agree. The same serial text under
                                // another item or UOM becomes a new record.
                                a_item_serial dbitem_serial = checkedSerials.FirstOrDefault(x => x.Serial == serial.SerialNo && x.ItemMasterId == serial.ItemMasterId && x.ItemUomId == serial.ItemUomId);

                                // Placeholder only; each branch below replaces it with a found or
                                // a new link.
                                a_receiving_serial dbrcv_serial = new a_receiving_serial();

                                if (dbitem_serial != null)
                                {
                                    //check if batch serial is for scan-out & scan-in at the same time. check input serial and serialsFromDatabase[serialSearch] ## SerialNo
                                    dbitem_serial.Qty += serial.Qty;
                                    // The link is reused only for the same receiving line. Another
                                    // line on the same serial gets its own link row.
                                    dbrcv_serial = dbitem_serial.a_receiving_serial.FirstOrDefault(x => x.ReceivingDetailId == serial.DetailId);
                                    // Both the serial and its link for this line grow by the
                                    // scanned quantity. A serial of Qty 4 linked to this line with
                                    // Qty 4, scanned with Qty 2, ends with 6 on both.
                                    if (dbrcv_serial != null)
                                    {
                                        dbrcv_serial.Qty += serial.Qty;

                                        dbrcv_serial.a_item_serial = dbitem_serial;
                                        dbrcv_serial.ReceivedDate = DateTime.Parse(rcvDate);
                                        // Remove then Add moves the link to the end of the list.
                                        // The shared Add after this branch appends it once more,
                                        // and the grouping by ReceivingSerialId before the merge
                                        // reduces those copies to one.
                                        dbitem_serial.a_receiving_serial.Remove(dbrcv_serial);
                                        dbitem_serial.a_receiving_serial.Add(dbrcv_serial);
                                    }
                                    else
                                    {
                                        // A link for another line of the same serial. ItemSerialId
                                        // is set directly because the serial already has its id.
                                        dbrcv_serial = new a_receiving_serial
                                        {
                                            ReceivingDetailId = serial.DetailId,
                                            ItemSerialId = dbitem_serial.ItemSerialId,
                                            Qty = serial.Qty,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedDate = DateTime.Parse(rcvDate),
                                            ReceivedBy = userId,
                                            a_item_serial = dbitem_serial,
                                            LastSyncedDate = DateTime.Now
                                        };
                                    }
                                    // Runs for both the updated and the new link, which is how an
                                    // updated link comes to be listed twice.
                                    dbitem_serial.a_receiving_serial.Add(dbrcv_serial);
                                }
                                else
                                {
                                    // An unknown non-RFID serial is created directly in the
                                    // staging bin as received. It has no ItemSerialId yet; that is
                                    // filled in on merge through the AfterAction above.
                                    a_item_serial its = new a_item_serial
                                    {
                                        Serial = serial.SerialNo,
                                        EncodedEPC = serial.SerialNo,
                                        Qty = serial.Qty,
                                        IsReceived = true,
                                        ReceivedBy = userId,
                                        ReceivedDate = DateTime.Parse(rcvDate),
                                        BinId = receivingBin.BinId,
                                        ItemMasterId = serial.ItemMasterId,
                                        ItemUomId = serial.ItemUomId,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        SubWarehouseId = subwh?.SubWarehouseId,
                                        UpdatedDate = DateTime.Now
                                    };
                                    // The new serial starts with PrintedCount 0 and, unlike a new
                                    // EPC serial below, leaves ReservedFlag unset.
                                    dbitem_serial = its;

                                    // This link has no ItemSerialId. It points at the new serial
                                    // through a_item_serial, and the id is copied in by the
                                    // AfterAction once the serial is inserted.
                                    dbrcv_serial = new a_receiving_serial
                                    {
                                        ReceivingDetailId = serial.DetailId,
                                        Qty = serial.Qty,
                                        IsActive = true,
                                        IsPrinted = true,
                                        IsReceived = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivedDate = DateTime.Parse(rcvDate),
                                        ReceivedBy = userId,
                                        a_item_serial = dbitem_serial,
                                        LastSyncedDate = DateTime.Now
                                    };
                                    dbitem_serial.a_receiving_serial.Add(dbrcv_serial);
                                }
                                // Queued whether found or new. A serial that appears in two scan
                                // entries is found twice and queued twice, with both quantities
                                // already added to the same object.
                                dapper_item_serial.Add(dbitem_serial);
                            }
                        }

                        // After replacement, RFID scans come in two kinds: those with a non-zero
                        // ItemSerialId and those known only by EpcNo. Both kinds can also feed a
                        // per-SKU aggregate record whose Serial is the item master code.
                        if (rfidSerials != null && rfidSerials.Count != 0) // generated sn
                        {
                            #region replace generated serial number & check if existing epc
                            // Replacement runs and commits in its own transaction before the loop,
                            // because the loop branches on each entry's ItemSerialId and SerialNo
                            // as they stand after this step.
                            using (var transaction = conn.BeginTransaction())
                            {
                                DapperExtensions.pipeline.Execute(() =>
                                {
                                    if (rfidSerials.Count != 0)
                                    {
                                        // Runs on the connection inside the transaction opened
                                        // above, so its changes are committed by the Commit that
                                        // follows.
                                        ReplacingRfidSerials(rfidSerials, 10, conn, transaction);

                                    }
                                });
                                // If the pipeline throws, Commit is not reached and disposing the
                                // transaction rolls the replacement back.
                                transaction.Commit();
                            }
                            #endregion
                            foreach (var serial in rfidSerials)
                            {
                                // A non-zero ItemSerialId marks a serial already on record,
                                // matched by serial text alone. A record already sitting in the
                                // staging bin is left untouched and gets no new link.
                                if (serial.ItemSerialId != 0)
                                {
                                    a_item_serial dbitem_serial = checkedSerials.FirstOrDefault(x => x.Serial == serial.SerialNo);

                                    // Moving a serial into the staging bin clears picked/issued
                                    // state and reserves it. This puts it back into received stock
                                    // for this order.
                                    if (dbitem_serial != null && dbitem_serial.BinId != receivingBin.BinId)
                                    {
                                        dbitem_serial.BinId = receivingBin.BinId;
                                        dbitem_serial.IsPicked = false;
                                        dbitem_serial.IsIssued = false;
                                        dbitem_serial.ReceivedDate = DateTime.Parse(rcvDate);
                                        dbitem_serial.ReservedFlag = true;
                                        dbitem_serial.SubWarehouseId = subwh?.SubWarehouseId;

                                        // The link carries the serial's id directly and sits among
                                        // the serial's children, so it is merged with the link
                                        // batch later.
                                        a_receiving_serial dbrcv_serial = new a_receiving_serial
                                        {
                                            ReceivingDetailId = serial.DetailId,
                                            ItemSerialId = dbitem_serial.ItemSerialId,
                                            Qty = serial.Qty,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedDate = DateTime.Parse(rcvDate),
                                            ReceivedBy = userId,
                                            a_item_serial = dbitem_serial,
                                            LastSyncedDate = DateTime.Now
                                        };

                                        dbitem_serial.a_receiving_serial.Add(dbrcv_serial);
                                        // The moved serial is queued before its aggregate is
                                        // adjusted.
                                        dapper_item_serial.Add(dbitem_serial);

                                        ///start of aggregate
                                        dbitem_serial = checkedSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                        // The aggregate is a per-SKU quantity record whose Serial
                                        // is the item master code, matched here by that text
                                        // alone. Each serial moved into the bin adds its scanned
                                        // Qty to it, so an aggregate at 10 becomes 11 for a tag of
                                        // Qty 1.
                                        if (dbitem_serial != null)
                                        {
                                            dbitem_serial.Qty += serial.Qty;
                                            // List.Remove drops only the first occurrence and does
                                            // nothing when the object is absent. Remove then Add
                                            // therefore leaves the aggregate queued at the end
                                            // without adding a further copy.
                                            dapper_item_serial.Remove(dbitem_serial);
                                            dapper_item_serial.Add(dbitem_serial);
                                        }
                                        else
                                        {
                                            // An aggregate created earlier in this call is not in
                                            // checkedSerials, so the batch itself is searched.
                                            // Three tags of one SKU with Qty 1 each and no
                                            // aggregate on record give one new aggregate of Qty 1,
                                            // raised to 3 by the next two tags.
                                            dbitem_serial = dapper_item_serial.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                            if (dbitem_serial == null)
                                            {
                                                a_item_serial its = new a_item_serial
                                                {
                                                    Serial = serial.ItemMasterCode,
                                                    EncodedEPC = serial.ItemMasterCode,
                                                    Qty = serial.Qty,
                                                    IsReceived = true,
                                                    ReceivedBy = userId,
                                                    ReceivedDate = DateTime.Parse(rcvDate),
                                                    BinId = receivingBin.BinId,
                                                    ItemMasterId = serial.ItemMasterId,
                                                    ItemUomId = serial.ItemUomId,
                                                    CreatedBy = userId,
                                                    CreatedDate = DateTime.Now,
                                                    PrintedCount = 0,
                                                    IsActive = true,
                                                    SubWarehouseId = subwh?.SubWarehouseId,
                                                    UpdatedDate = DateTime.Now
                                                };
                                                // The new aggregate is received into the staging bin
                                                // but, unlike the tag serials, is not reserved.
                                                dbitem_serial = its;
                                                dapper_item_serial.Add(dbitem_serial);
                                            }
                                            else
                                            {
                                                dbitem_serial.Qty += serial.Qty;
                                                dapper_item_serial.Remove(dbitem_serial);
                                                dapper_item_serial.Add(dbitem_serial);
                                            }
                                        }
                                        ///end of aggregate
                                    }
                                }
                                else
                                {
                                    // A zero ItemSerialId means the tag is identified only by its
                                    // EPC, so the lookup goes by EpcNo.
                                    a_item_serial newSerial = checkedSerials.FirstOrDefault(x => x.Serial == serial.EpcNo);

                                    // An EPC not on record produces a new reserved serial, a link
                                    // to this line and an aggregate update.
                                    if (newSerial == null)
                                    {
                                        a_item_serial sbm = new a_item_serial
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
                                            CreatedDate = DateTime.Now,
                                            PrintedCount = 0,
                                            IsActive = true,
                                            SubWarehouseId = subwh?.SubWarehouseId,
                                            UpdatedDate = DateTime.Now
                                        };
                                        // A brand-new EPC serial is reserved at creation, the same
                                        // way as an existing serial moved into the bin.
                                        sbm.ReservedFlag = true;
                                        newSerial = sbm; // push epc number to referece inside foreach
                                        // This link has no ItemSerialId yet. It gets the new
                                        // serial's id from the AfterAction during the serial
                                        // merge.
                                        a_receiving_serial dbrcv_serial = new a_receiving_serial
                                        {
                                            ReceivingDetailId = serial.DetailId,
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

                                        ///start of aggregate
                                        var aggregateSerial = checkedSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                        // Same aggregate handling as for a moved serial: matched
                                        // by the item master code text alone, first among loaded
                                        // records, then in the batch.
                                        if (aggregateSerial != null)
                                        {
                                            // A loaded aggregate of Qty 10 becomes 11 with a tag
                                            // of Qty 1.
                                            aggregateSerial.Qty += serial.Qty;
                                            dapper_item_serial.Remove(aggregateSerial);
                                            dapper_item_serial.Add(aggregateSerial);
                                        }
                                        else
                                        {
                                            aggregateSerial = dapper_item_serial.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                            if (aggregateSerial == null)
                                            {
                                                a_item_serial srl = new a_item_serial
                                                {
                                                    Serial = serial.ItemMasterCode,
                                                    EncodedEPC = serial.ItemMasterCode,
                                                    Qty = serial.Qty,
                                                    IsReceived = true,
                                                    ReceivedBy = userId,
                                                    ReceivedDate = DateTime.Parse(rcvDate),
                                                    BinId = receivingBin.BinId,
                                                    ItemMasterId = serial.ItemMasterId,
                                                    ItemUomId = serial.ItemUomId,
                                                    CreatedBy = userId,
                                                    CreatedDate = DateTime.Now,
                                                    PrintedCount = 0,
                                                    IsActive = true,
                                                    SubWarehouseId = subwh?.SubWarehouseId,
                                                    UpdatedDate = DateTime.Now
                                                };
                                                aggregateSerial = srl;
                                                dapper_item_serial.Add(aggregateSerial);
                                            }
                                            else
                                            {
                                                aggregateSerial.Qty += serial.Qty;
                                                dapper_item_serial.Remove(aggregateSerial);
                                                dapper_item_serial.Add(aggregateSerial);
                                            }
                                        }
                                        ///end of aggregate

                                        newSerial.a_receiving_serial.Add(dbrcv_serial);
                                        // The new tag serial is queued once here; its link was
                                        // already placed among its children just above.
                                        dapper_item_serial.Add(newSerial);
                                    }
                                    else if (orders.SelectMany(x => x.a_receiving_detail).SelectMany(d => d.a_receiving_serial).Count() == 0 ||
                                            orders.SelectMany(x => x.a_receiving_detail).SelectMany(d => d.a_receiving_serial).FirstOrDefault(s => s.ItemSerialId == newSerial.ItemSerialId) == null)
                                    {
                                        // Not added yet by rfid serial
                                        newSerial.BinId = receivingBin.BinId;
                                        newSerial.IsPicked = false;
                                        newSerial.IsIssued = false;
                                        newSerial.ReceivedDate = DateTime.Parse(rcvDate);
                                        newSerial.ReservedFlag = true;
                                        newSerial.SubWarehouseId = subwh?.SubWarehouseId;
                                        // The serial already exists, so the link gets its
                                        // ItemSerialId at once instead of waiting for the
                                        // AfterAction.
                                        a_receiving_serial dbrcv_serial = new a_receiving_serial
                                        {
                                            ReceivingDetailId = serial.DetailId,
                                            Qty = serial.Qty,
                                            IsActive = true,
                                            IsPrinted = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedDate = DateTime.Parse(rcvDate),
                                            ReceivedBy = userId,
                                            ItemSerialId = newSerial.ItemSerialId,
                                            LastSyncedDate = DateTime.Now
                                        };

                                        newSerial.a_receiving_serial.Add(dbrcv_serial);
                                        // Queued with the bin move and the new link, and the merge
                                        // writes both.
                                        dapper_item_serial.Add(newSerial);

                                        ///start of aggregate
                                        var existSerial = subwh != null ?
                                            checkedSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.ItemMasterId == serial.ItemMasterId && x.ItemUomId == serial.ItemUomId &&
                                                x.BinId == newSerial.BinId && x.SubWarehouseId == subwh.SubWarehouseId && x.RegradedFlag != true) :
                                            checkedSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.ItemMasterId == serial.ItemMasterId && x.ItemUomId == serial.ItemUomId &&
                                                x.BinId == newSerial.BinId && x.RegradedFlag != true);

                                        if (existSerial != null)
                                        {
                                            // A matching aggregate at 7 becomes 9 for a tag of Qty
                                            // 2.
                                            existSerial.Qty += serial.Qty;
                                            dapper_item_serial.Remove(existSerial);
                                            dapper_item_serial.Add(existSerial);
                                        }
                                        else
                                        {
                                            // The same filter is applied to the batch, so an
                                            // aggregate created by an earlier tag in this call is
                                            // increased instead of created again.
                                            existSerial = subwh != null ?
                                                dapper_item_serial.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.ItemMasterId == serial.ItemMasterId && x.ItemUomId == serial.ItemUomId &&
                                                    x.BinId == newSerial.BinId && x.SubWarehouseId == subwh.SubWarehouseId && x.RegradedFlag != true) :
                                                dapper_item_serial.FirstOrDefault(x => x.Serial == serial.ItemMasterCode && x.ItemMasterId == serial.ItemMasterId && x.ItemUomId == serial.ItemUomId &&
                                                    x.BinId == newSerial.BinId && x.RegradedFlag != true);

                                            // With no matching aggregate anywhere, a new one
                                            // starts in the staging bin with this tag's Qty.
                                            if (existSerial == null)
                                            {
                                                a_item_serial srl = new a_item_serial
                                                {
                                                    Serial = serial.ItemMasterCode,
                                                    EncodedEPC = serial.ItemMasterCode,
                                                    Qty = serial.Qty,
                                                    IsReceived = true,
                                                    ReceivedBy = userId,
                                                    ReceivedDate = DateTime.Parse(rcvDate),
                                                    BinId = receivingBin.BinId,
                                                    ItemMasterId = serial.ItemMasterId,
                                                    ItemUomId = serial.ItemUomId,
                                                    CreatedBy = userId,
                                                    CreatedDate = DateTime.Now,
                                                    PrintedCount = 0,
                                                    IsActive = true,
                                                    SubWarehouseId = subwh?.SubWarehouseId,
                                                    UpdatedDate = DateTime.Now
                                                };
                                                existSerial = srl;
                                                dapper_item_serial.Add(existSerial);
                                            }
                                            else
                                            {
                                                existSerial.Qty += serial.Qty;
                                                dapper_item_serial.Remove(existSerial);
                                                dapper_item_serial.Add(existSerial);
                                            }
                                        }
                                        ///end of aggregate
                                    }
                                    else if (orders.SelectMany(x => x.a_receiving_detail).SelectMany(d => d.a_receiving_serial).FirstOrDefault(s => s.ItemSerialId == newSerial.ItemSerialId) != null)
                                    {
                                        serial.IsDuplicate = true;
                                        newSerial.RegradedBy = userId;
                                        newSerial.RegradedDate = DateTime.Now;
                                    }
                                }
                            }
                        }

                        // Drops repeated link objects with the same ReceivingSerialId before the
                        // merge, so each persisted link appears once per serial.
                        dapper_item_serial.ForEach(x =>
                        {
                            // Applies to every queued serial, scanned or aggregate.
                            if (x.a_receiving_serial.Count() != 0)
                            {
                                x.a_receiving_serial = x.a_receiving_serial.GroupBy(a => a.ReceivingSerialId).Select(v => v.First()).ToList();
                            }
                        });

                        // Serials and their child links are merged in one transaction. Either the
                        // whole batch lands or none of it does.
                        using (var transaction = context.Connection.BeginTransaction())
                        {
                            // BulkMerge on the context runs in the transaction assigned here. The
                            // same context is given another transaction near the end.
                            context.Transaction = transaction;
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                // Merge inserts new serials and updates loaded ones. Generated
                                // keys reach the child links through the AfterAction configured
                                // above.
                                context.BulkMerge(dapper_item_serial);
                            });
                            // Once this commits, the serials and their ids are final, and the
                            // links below are merged apart from this transaction.
                            transaction.Commit();
                        }

                        // Links are merged on a separate context after that commit and with no
                        // transaction of their own, so a failure here leaves the committed serial
                        // changes in place.
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            using (var ctx2 = new DapperPlusContext(conn))
                            {
                                // By this point the AfterAction has given each new link its
                                // parent's ItemSerialId, so the flattened list can be merged as it
                                // is. Distinct removes repeated entries by the type's equality.
                                dapper_receiving_serial = dapper_item_serial.SelectMany(x => x.a_receiving_serial).Distinct().ToList();
                                ctx2.BulkMerge(dapper_receiving_serial);
                            }
                        });

                        DapperExtensions.pipeline.Execute(() =>
                        {
                            using (var ctx2 = new DapperPlusContext(conn))
                            {
                                ctx2.BulkInsert(dapper_invalid_scan);
                            }
                        });

                        if (rcv_header != null)
                        {
                            // The orders are rebuilt from the same header objects loaded earlier,
                            // so any line changes made during the loop are reflected here.
                            orders = rcv_header.GroupBy(x => x.ReceivingId)
                                  .Select(g =>
                                  {
                                      var header = g.First();
                                      header.a_receiving_detail = g
                                          .Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId)
                                          .Select(v =>
                                          {
                                              var a = v.First();
                                              if (a.a_receiving_serial.Count != 0)
                                              {
                                                  a.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                              }
                                              return a;
                                          }).ToList();
                                      return header;
                                  }).ToList();

                            #region update FlowNo
                            orders.ForEach(order =>
                            {
                                // ReceivedQty is used as loaded by the query at the start; nothing
                                // in this method changes it.
                                order.a_receiving_detail.ToList().ForEach(rcv_lines =>
                                {
                                    // A line counts as complete when Qty - ReceivedQty <= 0.
                                    // Over-receipt also counts. FlowNo starts at 1 when null and
                                    // otherwise increments. With Qty 10 and ReceivedQty 10, a null
                                    // FlowNo becomes 1 and a FlowNo of 1 becomes 2.
                                    if ((rcv_lines.Qty - rcv_lines.ReceivedQty) <= 0)
                                    {
                                        if (rcv_lines.FlowNo == null) { rcv_lines.FlowNo = 1; }
                                        else
                                        {
                                            rcv_lines.FlowNo += 1;
                                        }
                                    }
                                });
                                // The order is closed only when every line is complete. All() is
                                // true for an order with no lines, so such an order is also marked
                                // received.
                                if (order.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0))
                                {
                                    // ReceivedDate here is the live clock, not the shared rcvDate
                                    // used for the serials and links.
                                    order.IsReceived = true;
                                    order.IsGenerated = true;
                                    order.ReceivedBy = userId;
                                    order.ReceivedDate = DateTime.Now;
                                    // This text is what integration receives for the order.
                                    logDescription.Add($"DO/DN Receiving: [{order.ReceivingRefNo}] received by {userName}!");
                                }
                            });
                            #endregion
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                // Dapper runs the update once for each line in the list. Every
                                // complete line is written, including lines already complete
                                // before this call, so such a line's FlowNo rises by one on each
                                // call that loads it: 2 becomes 3.
                                conn.Execute(@"update a_receiving_detail set FlowNo = @FlowNo where ReceivingDetailId = @ReceivingDetailId",
                                    orders.SelectMany(o => o.a_receiving_detail).Where(x => (x.Qty - x.ReceivedQty) <= 0).ToList(), commandTimeout: GlobalVar.connectionTimeOut);
                                // Writes the header fields for each order whose IsReceived is true
                                // after the loop, whether it was set just now or was loaded that
                                // way.
                                conn.Execute(@"update a_receiving set IsReceived = @IsReceived, IsGenerated = @IsGenerated, ReceivedBy = @ReceivedBy, ReceivedDate = @ReceivedDate where ReceivingId = @ReceivingId",
                                    orders.Where(o => o.IsReceived).ToList(), commandTimeout: GlobalVar.connectionTimeOut);
                            });
                            // Flat list of all loaded lines, used to map each scan's DetailId to
                            // its order. The scans joined against it are filtered only on
                            // IsDuplicate, not on IsInvalid.
                            var allLines = orders.SelectMany(d => d.a_receiving_detail).ToList();
                            // Only non-duplicate scans whose DetailId matches a line on the loaded
                            // orders survive this join. Their OrderId decides which orders are
                            // passed to integration and e-mailed.
                            var nonDuplicateSerials = receivingList.ItemSerialList.Where(x => !x.IsDuplicate).Join(allLines, serial => serial.DetailId, detail => detail.ReceivingDetailId, (serial, detail) => new JsonItemSerial()
                            {
                                SerialNo = serial.SerialNo,
                                EpcNo = serial.EpcNo,
                                OrderId = detail.ReceivingId,
                                ItemMasterId = serial.ItemMasterId,
                                Qty = serial.Qty,
                                DetailId = serial.DetailId
                            }).ToList();

                            //Save Invalid Scan
                            if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count != 0)
                            {
                                // Item masters are fetched once for the distinct codes of all
                                // wrong scans and reused for both the rows and the e-mail.
                                var itemmaster = conn.Query<a_item_master>(@"select * from a_item_master where Code in @Codes",
                                    new { Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }).ToList();
                                // Iterates a copy of the list. A code with no item master leaves
                                // ItemMasterId null on its rows and shows as "Invalid SKU" in the
                                // e-mail. Every row takes its warehouse and ReceivingId from the
                                // first loaded order and shares this call's TranId.
                                foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                                {
                                    if (!wrongserial.IsRfid) //Summary
                                    {
                                        // A non-RFID wrong scan is a summary count, expanded to
                                        // one row per unit. Qty 3 gives three rows; Qty 0 or less
                                        // gives none. An RFID wrong scan is always a single row.
                                        for (int i = 0; i < wrongserial.Qty; i++)
                                        {
                                            // Each unit row stores the scan's EpcNo as Serial,
                                            // even for a summary scan.
                                            dapper_invalid_scan.Add(new a_invalid_scan
                                            {
                                                TranId = TransactionId,
                                                TranType = "Non-VSFA Receiving",
                                                WarehouseId = orders.FirstOrDefault().WarehouseId,
                                                ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode)?.ItemMasterId,
                                                ItemMasterCode = wrongserial.ItemMasterCode,
                                                Serial = wrongserial.EpcNo,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                ReceivingId = orders.FirstOrDefault().ReceivingId,
                                                IsNotified = false
                                            });
                                        }
                                    }
                                    else //RFID
                                    {
                                        // Same fields as a summary row, written once.
                                        dapper_invalid_scan.Add(new a_invalid_scan
                                        {
                                            TranId = TransactionId,
                                            TranType = "Non-VSFA Receiving",
                                            WarehouseId = orders.FirstOrDefault().WarehouseId,
                                            ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode)?.ItemMasterId,
                                            ItemMasterCode = wrongserial.ItemMasterCode,
                                            Serial = wrongserial.EpcNo,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivingId = orders.FirstOrDefault().ReceivingId,
                                            IsNotified = false
                                        });
                                    }
                                }

                                // One e-mail model covers all wrong scans and is attached to the
                                // first loaded order.
                                List<InvalidScanModel> email = new List<InvalidScanModel>();
                                // The e-mail groups wrong scans by SKU and sums their quantities.
                                // Scans of 2 and 3 for one code are reported as 5.
                                email.Add(new InvalidScanModel()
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

                                // The e-mail goes out before the invalid-scan rows are written
                                // below, so it is sent even if that insert then fails.
                                EmailHelper.SendInvalidScanEmail(compId, true, email);
                            }

                            // Writes the invalid-scan rows built above in their own transaction on
                            // the shared context.
                            using (var transaction = conn.BeginTransaction())
                            {
                                // The shared context gets this new transaction so that its
                                // BulkInsert runs inside it; the earlier merge transaction is
                                // already committed.
                                context.Transaction = transaction;
                                DapperExtensions.pipeline.Execute(() =>
                                {
                                    context.BulkInsert(dapper_invalid_scan);
                                });
                                // Commits the wrong-scan rows. If the insert throws, Commit is
                                // skipped and the rows are rolled back when the transaction is
                                // disposed.
                                transaction.Commit();
                            }

                            // Fire-and-forget. The response does not wait for the notification,
                            // and any failure in it is not seen here.
                            Task.Run(async () => { await Notification_Service.SendMessageAsync(1, null, EventModel.receivingTask, userId); });
                            // Distinct order ids of the scans that survived the join. A call whose
                            // scans were all duplicates yields none, so no order ids go to
                            // integration and no completion e-mails are sent.
                            IEnumerable<long> orderids = nonDuplicateSerials.Select(x => x.OrderId).Distinct();
                            // Integration is told about changes only when the company has it
                            // enabled. It receives the order ids and the "received" log lines, and
                            // it also runs without being awaited.
                            if (company.EnableIntegration)
                            {
                                // The lambda awaits nothing, so whatever the helper returns is not
                                // observed here.
                                Task.Run(async () => { IntegrationHelper.UpdateInstantRegChanges(compId, orderids, logDescription); });
                            }

                            // Only serials of at least 24 characters are resolved to a parent SKU,
                            // and the result is returned as SyncSerial.
                            var parentskus = dapper_item_serial
                                .Where(x => x.Serial.Length >= 24)
                                .Select(x => compId.GetParentSku(x)).ToList();


                            // Completion e-mails run last and are isolated. A failure is logged
                            // and does not change the success response, since the data is already
                            // committed.
                            try
                            {
                                // Each id comes from allLines, so the lookup below finds it among
                                // the loaded orders.
                                foreach (var orderid in orderids)
                                {
                                    a_receiving order = orders.FirstOrDefault(x => x.ReceivingId == orderid);

                                    // An e-mail is sent only for orders closed in this call that
                                    // also have an active "Transfer In (Completed)" notification
                                    // set up for the company.
                                    if (order.IsReceived)
                                    {
                                        var eventAction = "Transfer In (Completed)";
                                        // The notification is looked up once for each closed
                                        // order. QueryFirstOrDefault without a type returns null
                                        // when no active row matches.
                                        var notificationId = conn.QueryFirstOrDefault(@"select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive",
                                            new { Type = eventAction, compId = compId });
                                        if (notificationId != null)
                                        {
                                            // Sends the completion e-mail for this order under the
                                            // same event name.
                                            EmailHelper.SendDODNReceivingEmail(compId, order.ReceivingId, eventAction);
                                        }
                                    }

                                }
                            }
                            catch (Exception e)
                            {
                                // Logs the exception under the
                                // NotificationCheckingCompleteReceving type; the log call is not
                                // awaited.
                                _logger.LogWithConnAsync(TransactionType.NotificationCheckingCompleteReceving.ToString(), new List<string>() { LogHelper.GetExceptionMessage(e) });
                            }


                            // Success is reported once the writes above have run. Notification,
                            // integration and e-mail outcomes do not affect it.
                            resp.Success = true;
                            resp.Message = "Serials have done receiving";
                            // Carries the parent SKUs resolved for the long serials above.
                            resp.SyncSerial = parentskus;
                        }
                        else
                        {
                            // Reached when the order query lambda never assigned rcv_header. The
                            // serial and link merges above have already been committed by then.
                            resp.Success = false;
                            resp.Message = "Order/orders not found";
                        }
                    }
                    else
                    {
                        // No merge or insert has run on this path; only the connection open and
                        // the lookups have.
                        resp.Success = false;
                        resp.Message = "Serials not found";
                    }
                    #endregion END Update Receiving
                    //END of UPDATE RECEIVING
                    return resp;
                }
            }
        }
    }
}
