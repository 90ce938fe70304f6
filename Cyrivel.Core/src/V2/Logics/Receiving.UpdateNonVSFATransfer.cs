/*
 * Receives a transfer of scanned stock against one receiving order, all inside a single
 * transaction scope that commits only at the end. Scans are split into RFID and non-RFID lists and
 * matched against stored item serials. The matches become new or updated item serial records, each
 * linked to a receiving serial row for its order detail, and all are bulk-merged together. The
 * order is then reloaded so each detail's received quantity can be summed from its linked rows.
 * The order is marked received when no detail is short. Invalid scans, serial transactions, bin
 * summaries, logs and emails follow, and the method returns the merged records whose serial is
 * long enough to be an EPC.
 */
using Cyrivel.Core.Models;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.Entity;
using System.Transactions;
using Z.Dapper.Plus;
using System.Threading.Tasks;
using static Cyrivel.Core.Helpers.StandardHelper;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        #region Pelvilix Non-VSFA Transfer

        public static List<JsonSyncItemSerialPelvilix> UpdateNonVSFATransfer(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            // The five-minute timeout covers the whole scope, including the bulk merges and helper
            // calls made before Complete.
            TransactionOptions transactionOption = new TransactionOptions();
            transactionOption.Timeout = TimeSpan.FromMinutes(5);
            // This logger gathers the lines in logDescription and writes them once near the end,
            // under the save transaction type.
            var Logger = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateNonVSFATransfer",
                CompId = compId
            };

            var LoggerV1 = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateNonVSFATransfer"
            };
            // Required joins an ambient transaction if one exists. Any exception before
            // transaction.Complete() lets the scope dispose uncommitted, which rolls back the
            // merges and updates.
            using (TransactionScope transaction = new TransactionScope(TransactionScopeOption.Required, transactionOption))
            {
                // The Dapper queries and the Dapper Plus bulk calls all run on the Entity
                // Framework context's underlying connection, so they share the transaction scope.
                using (var antzdbentity = new CyrivelDataEntities())
                using (var connection = antzdbentity.Database.Connection)
                {
                    // Timestamp down to milliseconds, used as TranId on invalid-scan rows and
                    // passed to UpdateSerialTransaction.
                    var datenowString = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    var logDescription = new List<string>();
                    // Filled in Step 4 from a query on the order, then reduced to the single order
                    // that is updated.
                    var receivingOrders = new List<a_receiving>();
                    // Accumulates every item serial to be bulk-merged, whether loaded from the
                    // database or created here. Each carries its receiving serial children in
                    // a_receiving_serial.
                    var insertSerials = new List<a_item_serial>();
                    var transactionModels = new List<TransactionModel>();
                    var summaryModels = new List<SummaryModel>();
                    var wrongSerials = new List<a_invalid_scan>();
                    // Filled by the AfterAction callback during the bulk merge with the identities
                    // of receiving serial rows. Read afterwards to build transaction records.
                    var rcvSerialIds = new List<long>();

                    // Registers identity handling for receiving serial rows. The callback closes
                    // over this call's rcvSerialIds, so it must be set up before the bulk merge
                    // for the ids to be captured.
                    DapperPlusManager.Entity<a_receiving_serial>(null).Identity(x => x.ReceivingSerialId).AfterAction((action, x) =>
                    {
                        if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                        {
                            // After an insert or merge, ReceivingSerialId holds the database
                            // identity. Collecting it here is the only way the later transaction
                            // records get their TransactionId.
                            rcvSerialIds.Add(x.ReceivingSerialId);
                        }
                    });
                    // Item serials are merged without their child collection. After each insert or
                    // merge, the callback copies the new ItemSerialId into every child receiving
                    // serial, so the chained child merge writes the correct foreign key.
                    DapperPlusManager.Entity<a_item_serial>(null).Identity(x => x.ItemSerialId).Ignore(x => x.a_receiving_serial).AfterAction((action, x) =>
                    {
                        if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                        {
                            // New serials start with ItemSerialId 0 on their children. Without
                            // this copy, the child rows would be merged pointing at no item
                            // serial.
                            x.a_receiving_serial.ToList().ForEach(s =>
                            {
                                s.ItemSerialId = x.ItemSerialId;
                            });
                        }
                    });


                    var company = GetCompany(compId);
                    // Every new or moved serial in this method is placed in this staging bin of
                    // the receiving warehouse.
                    var receivingBin = GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);

                    if (company.EnableDebugMode)
                    {
                        // Debug mode records the full incoming payload as JSON in the log
                        // description.
                        logDescription.Add($"Pelvilix Incoming Non-VSFA Transfer Receiving {JsonConvert.SerializeObject(receivingList)}");
                    }
                
                    /* Step 1 - Comparing SKU and update TrackByRfid flag in item master */

                    var rfid = receivingList.ItemSerialList.Where(x => x.IsRfid).ToList();
                    // The two lists take different paths. Non-RFID serials accumulate quantity on
                    // one record per serial number, while RFID scans move or create individual
                    // tagged records and also add to a per-item master record.
                    var nonRfid = receivingList.ItemSerialList.Where(x => !x.IsRfid).ToList();

                    /* Step 2 - Get Existing Item Serial List */

                    #region Get Item Serial

                    string readSql = @" select * from a_item_serial a
                                        inner join a_bin b on a.BinId = b.BinId
                                        inner join a_zone c on b.ZoneId = c.ZoneId
                                        inner join a_warehouse d on c.warehouseid = d.warehouseid
                                        inner join a_entity e on d.entityid = e.entityid
                                        inner join a_entity_group f on e.entitygroupid = f.entitygroupid
                                        left join a_receiving_serial g on g.ItemSerialId = a.ItemSerialId
                                        where a.Serial in @Serials";

                    // Matches stored serials only on Serial. The left join yields one row per
                    // linked receiving serial, so one item serial can come back several times. The
                    // map attaches that row's single link, if any, to a fresh header object.
                    var serialItemsList = (from header in connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group,
                                   a_receiving_serial, a_item_serial>(readSql,
                                   (header, bin, zone, warehouse, entity, entitygroup, rcvserial) =>
                                   {
                                       // The bin, zone, warehouse, entity and group chain is
                                       // rebuilt from the split columns, so each header carries
                                       // its location.
                                       header.a_bin = bin;
                                       if(rcvserial != null)
                                       {
                                           // A serial with no receiving link gets a null rcvserial
                                           // from the left join, and then nothing is added.
                                           header.a_receiving_serial = header.a_receiving_serial ?? new List<a_receiving_serial>();
                                           header.a_receiving_serial.Add(rcvserial);
                                       }
                                       bin.a_zone = zone;
                                       zone.a_warehouse = warehouse;
                                       warehouse.a_entity = entity;
                                       entity.a_entity_group = entitygroup;


                                       return header;
                                   },
                                   new
                                   {
                                       WarehouseId = receivingList.Warehouse.WarehouseId,
                                       Serials = receivingList.ItemSerialList.Select(x => x.SerialNo),
                                   }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ReceivingSerialId")
                                           select header).ToList().
                                            GroupBy(x => x.ItemSerialId).Select(g =>
                                            {
                                                // Rows are grouped by ItemSerialId and the first
                                                // header object is kept as the representative
                                                // record.
                                                var first = g.First();
                                                if (first.a_receiving_serial.Count > 0)
                                                {
                                                    // Each row in a group with links carries exactly one
                                                    // link, so Single gathers them. Grouping by
                                                    // ReceivingSerialId keeps one copy of each; for
                                                    // example, two rows for links 7 and 9 give a list of
                                                    // two.
                                                    first.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).GroupBy(a => a.ReceivingSerialId).Select(v => v.First()).ToList();
                                                }
                                                return first;

                                            }).ToList();



                    #endregion

                    /* Step 3 Update Item Serial */

                    #region Update Item Serial
                    #region Update Admin serial
                    if (nonRfid != null && nonRfid.Count > 0)
                    {
                        // Two scans of one serial for detail 5, with quantities 1 and 2, give one
                        // record with Qty 3 and one receiving row with Qty 3. The second scan
                        // finds the first scan's record in insertSerials.
                        foreach (var serial in nonRfid)
                        {
                            // The stored record is checked first, then records already created
                            // earlier in this loop, so repeated serial numbers keep accumulating
                            // on the same object.
                            var existingItems = serialItemsList.FirstOrDefault(x => x.Serial == serial.SerialNo) ?? insertSerials.FirstOrDefault(x => x.Serial == serial.SerialNo);
                            var existingRcv = new a_receiving_serial();
                            if (existingItems != null)
                            {
                                // Quantity is added, not replaced, so a stored serial grows by the
                                // scanned amount.
                                existingItems.Qty += serial.Qty;

                                // At most one receiving row per order detail is reused. A scan for
                                // another detail gets its own row.
                                existingRcv = existingItems.a_receiving_serial.FirstOrDefault(x => x.ReceivingDetailId == serial.DetailId);
                                if (existingRcv != null)
                                {
                                    // The link quantity grows with the serial's quantity, and Step
                                    // 4 sums these link quantities into ReceivedQty.
                                    existingRcv.Qty += serial.Qty;

                                    // Setting the navigation marks this link as touched here. Only
                                    // links with a_item_serial set are considered when transaction
                                    // records are built after the merge.
                                    existingRcv.a_item_serial = existingItems;
                                    // Remove then Add keeps the link in the collection once,
                                    // placed at the end.
                                    existingItems.a_receiving_serial.Remove(existingRcv);
                                    existingItems.a_receiving_serial.Add(existingRcv);
                                }
                                else
                                {
                                    // The ReceivedDate is copied from the stored serial rather
                                    // than taken from the current time.
                                    existingRcv = new a_receiving_serial()
                                    {
                                        ReceivingDetailId = serial.DetailId,
                                        ItemSerialId = existingItems.ItemSerialId,
                                        Qty = serial.Qty,
                                        IsActive = true,
                                        IsPrinted = true,
                                        IsReceived = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivedDate = existingItems.ReceivedDate,
                                        ReceivedBy = userId,
                                        a_item_serial = existingItems
                                    };
                                }
                                // This adds the newly built link. A reused link is already in the
                                // collection, so the check stops a second copy.
                                if (!existingItems.a_receiving_serial.Contains(existingRcv))
                                {
                                    existingItems.a_receiving_serial.Add(existingRcv);
                                }
                            }
                            else
                            {
                                // An unseen serial becomes a new record in the staging bin.
                                // EncodedEPC is set to the serial number itself.
                                existingItems = new a_item_serial()
                                {
                                    Serial = serial.SerialNo,
                                    EncodedEPC = serial.SerialNo,
                                    Qty = serial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = serial.ItemMasterId,
                                    ItemUomId = serial.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true
                                };
                                // ItemSerialId is left at 0 here and filled in by the item serial
                                // AfterAction callback during the merge.
                                existingRcv = new a_receiving_serial()
                                {
                                    ReceivingDetailId = serial.DetailId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = existingItems.ReceivedDate,
                                    ReceivedBy = userId,
                                    a_item_serial = existingItems
                                };
                                existingItems.a_receiving_serial.Add(existingRcv);
                            }

                            // Every non-RFID scan adds its record here once, so one serial
                            // scanned twice still appears once in the list.
                            if (!insertSerials.Contains(existingItems))
                            {
                                insertSerials.Add(existingItems);
                            }
                        }
                    }
                    #endregion

                    #region Update Rfid Serial

                    if (rfid != null && rfid.Count > 0)
                    {
                        // Every item master code scanned by RFID is flagged TrackByRfid before any
                        // serial is processed.
                        connection.Execute("update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0", new
                        {
                            Masters = rfid.Select(x => x.ItemMasterCode).ToList()
                        });

                        foreach (var serial in rfid)
                        {
                            // A nonzero ItemSerialId means the scan refers to a known record. Zero
                            // means a new tag to be created from its EPC.
                            if (serial.ItemSerialId != 0)
                            {
                                // The lookup uses only records loaded in Step 2, so an id not
                                // found there counts as a duplicate below.
                                var existingItems = serialItemsList.FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId);
                                // A tag already in the staging bin, or one that was not found, is
                                // not received again.
                                if (existingItems != null && existingItems.BinId != receivingBin.BinId)
                                {
                                    existingItems.BinId = receivingBin.BinId;
                                    // Moving the tag into the receiving bin clears its picked and
                                    // issued flags so it counts as stock again.
                                    existingItems.IsPicked = false;
                                    existingItems.IsIssued = false;
                                    existingItems.ReceivedDate = DateTime.Now;



                                    var receivingSerial = new a_receiving_serial()
                                    {
                                        ReceivingDetailId = serial.DetailId,
                                        ItemSerialId = existingItems.ItemSerialId,
                                        Qty = serial.Qty,
                                        IsActive = true,
                                        IsPrinted = true,
                                        IsReceived = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivedDate = existingItems.ReceivedDate,
                                        ReceivedBy = userId,
                                        a_item_serial = existingItems
                                    };


                                    existingItems.a_receiving_serial.Add(receivingSerial);

                                    // This adds without a Contains check, unlike the non-RFID
                                    // path.
                                    insertSerials.Add(existingItems);

                                    #region Update admin id if its originally an admin id

                                    // A record whose Serial equals the item master code holds the
                                    // untagged quantity for that item. Each received RFID tag adds
                                    // its quantity there as well.
                                    var masterSerial = serialItemsList.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                    if (masterSerial != null)
                                    {

                                        masterSerial.Qty += serial.Qty;
                                        // Remove then Add puts the stored record into the merge
                                        // list once, whether or not an earlier scan had already
                                        // added it.
                                        insertSerials.Remove(masterSerial);
                                        insertSerials.Add(masterSerial);
                                    }
                                    else
                                    {
                                        // When no stored record exists, one made by an earlier
                                        // RFID scan in this loop is reused. Three tags of Qty 1
                                        // for the same item then give a single master record with
                                        // Qty 3.
                                        masterSerial = insertSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                        if (masterSerial == null)
                                        {
                                            masterSerial = new a_item_serial();
                                            masterSerial.Serial = serial.ItemMasterCode;
                                            masterSerial.EncodedEPC = serial.ItemMasterCode;
                                            masterSerial.Qty = serial.Qty;
                                            masterSerial.IsReceived = true;
                                            masterSerial.ReceivedBy = userId;
                                            masterSerial.ReceivedDate = DateTime.Now;
                                            masterSerial.BinId = receivingBin.BinId;
                                            masterSerial.ItemMasterId = serial.ItemMasterId;
                                            masterSerial.ItemUomId = serial.ItemUomId;
                                            masterSerial.CreatedBy = userId;
                                            masterSerial.CreatedDate = DateTime.Now;
                                            masterSerial.PrintedCount = 0;
                                            masterSerial.IsActive = true;

                                            insertSerials.Add(masterSerial);
                                        }
                                        else
                                        {
                                            masterSerial.Qty += serial.Qty;
                                            insertSerials.Remove(masterSerial);
                                            insertSerials.Add(masterSerial);
                                        }
                                    }

                                    #endregion
                                }
                                else
                                {
                                    // The flag keeps this scan out of the bin summary and the
                                    // admin transactions later on.
                                    serial.IsDuplicate = true;
                                    if (existingItems != null)
                                    {
                                        // Only the regrade stamp is set. The record is not added
                                        // to insertSerials, so this change is not merged.
                                        existingItems.RegradedBy = userId;
                                        existingItems.RegradedDate = DateTime.Now;
                                    }
                                }
                            }
                            else
                            {
                                // A new tag becomes its own serial record, with the EPC as both
                                // Serial and EncodedEPC.
                                var existingStock = new a_item_serial()
                                {
                                    Serial = serial.EpcNo,
                                    EncodedEPC = serial.EpcNo,
                                    Qty = serial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = serial.ItemMasterId,
                                    ItemUomId = serial.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true
                                };
                                var receivingSerial = new a_receiving_serial()
                                {
                                    ReceivingDetailId = serial.DetailId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = DateTime.Now,
                                    ReceivedBy = userId,
                                    a_item_serial = existingStock
                                };
                                existingStock.a_receiving_serial.Add(receivingSerial);
                                // The new record and its link are merged together, and the link
                                // receives the new ItemSerialId through the callback.
                                insertSerials.Add(existingStock);
                                #region Update admin id 
                                // Same master-record update as for moved tags: the tag's quantity
                                // is added to the record keyed by the item master code.
                                var masterSerial = serialItemsList.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                if (masterSerial != null)
                                {

                                    masterSerial.Qty += serial.Qty;
                                    insertSerials.Remove(masterSerial);
                                    insertSerials.Add(masterSerial);
                                }
                                else
                                {
                                    masterSerial = insertSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);
                                    if (masterSerial == null)
                                    {
                                        masterSerial = new a_item_serial();
                                        masterSerial.Serial = serial.ItemMasterCode;
                                        masterSerial.EncodedEPC = serial.ItemMasterCode;
                                        masterSerial.Qty = serial.Qty;
                                        masterSerial.IsReceived = true;
                                        masterSerial.ReceivedBy = userId;
                                        masterSerial.ReceivedDate = DateTime.Now;
                                        masterSerial.BinId = receivingBin.BinId;
                                        masterSerial.ItemMasterId = serial.ItemMasterId;
                                        masterSerial.ItemUomId = serial.ItemUomId;
                                        masterSerial.CreatedBy = userId;
                                        masterSerial.CreatedDate = DateTime.Now;
                                        masterSerial.PrintedCount = 0;
                                        masterSerial.IsActive = true;

                                        insertSerials.Add(masterSerial);
                                    }
                                    else
                                    {
                                        masterSerial.Qty += serial.Qty;
                                        insertSerials.Remove(masterSerial);
                                        insertSerials.Add(masterSerial);
                                    }
                                }

                                #endregion
                            }
                        }

                    }

                    #endregion
                    insertSerials.ForEach(x =>
                    {
                    });

                    // Merges item serials first, inserting those with id 0 and updating the rest,
                    // then merges all their receiving serial links. The callbacks set the child
                    // foreign keys in between and collect the resulting link ids.
                    connection.BulkMerge(insertSerials).AlsoBulkMerge(x => x.Select(a => a.a_receiving_serial).ToList());
                    #endregion

                    /* Step 4 - update Receiving Outbound and Receiving Detail master Qty */

                    #region Update Receiving Order and Receiving Detail Serial Qty

                    string sql = @" select * from a_receiving a 
                                        inner join a_receiving_detail b on a.receivingid = b.receivingid 
                                        left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid 
                                        inner join a_vendor d on d.vendorid = a.vendorid 
                                        inner join a_item_master e on e.itemmasterid = b.itemmasterid
                                        where a.receivingid = @OrderId";

                    // This runs after the merge on the same connection, so the rows come back with
                    // the links just written. Each row holds one detail and at most one link;
                    // vendor and item master are inner joins.
                    receivingOrders = (from header in connection.Query<a_receiving, a_receiving_detail,
                                       a_receiving_serial, a_vendor, a_item_master, a_receiving>(sql,
                                       (header, detail, serial, vendor, itemmaster) =>
                                       {
                                           // Each row returns a new header, so the header's detail
                                           // list holds only that row's detail until the grouping
                                           // below.
                                           header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                           header.a_receiving_detail.Add(detail);
                                           header.a_vendor = vendor;
                                           detail.a_item_master = itemmaster;
                                           detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();

                                           if (serial != null)
                                           {
                                               detail.a_receiving_serial.Add(serial);
                                           }

                                           return header;
                                       }, new { OrderId = receivingList.OrderId },
                                               splitOn: "ReceivingDetailId, ReceivingSerialId, VendorId, ItemMasterId")
                                       select header).ToList().GroupBy(x => x.ReceivingId).Select(g =>
                                       {
                                           var rs = g.First();
                                           // Rows are grouped first by order and then by detail.
                                           // Each row contributes its single detail and, where
                                           // present, its single link, giving each detail its full
                                           // list of links.
                                           rs.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                               .GroupBy(a => a.ReceivingDetailId).Select(v => {
                                                   var a = v.First();
                                                   if (a.a_receiving_serial.Count > 0)
                                                   {
                                                       a.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                                   }
                                                   return a;
                                               }).ToList();

                                           return rs;
                                       }).ToList();

                    var order = receivingOrders.FirstOrDefault();

                    // A detail with links of Qty 4 and 6 gets ReceivedQty 10. A detail with no
                    // links gets 0.
                    order.a_receiving_detail.ToList().ForEach(x => x.ReceivedQty = x.a_receiving_serial.Sum(s => s.Qty));

                    // The order is received only when every detail has Qty minus ReceivedQty at or
                    // below zero. For example, Qty 10 with 10 received passes, while 9 received
                    // does not.
                    if (order.a_receiving_detail.All(x => (x.Qty - x.ReceivedQty) <= 0))
                    {
                        order.IsReceived = true;
                        order.IsGenerated = true;
                        order.ReceivedBy = userId;
                        order.ReceivedDate = DateTime.Now;

                        logDescription.Add($"Receiving order [{order.ReceivingRefNo}] received by {userName}!");
                    }

                    #endregion

                    // Only RFID scans can be marked duplicate above, so every non-RFID scan stays
                    // in this list.
                    var nonDuplicateSerials = receivingList.ItemSerialList.Where(x => !x.IsDuplicate).ToList();

                    if (nonDuplicateSerials != null && nonDuplicateSerials.Count > 0)
                    {
                        // One summary per item master. For example, scans of Qty 2 and 3 for item
                        // 12 give TotalReceivingQty 5 in the receiving warehouse.
                        summaryModels = nonDuplicateSerials.GroupBy(x => new { x.ItemMasterId }).Select(x => new SummaryModel
                        {
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            ItemMasterId = x.FirstOrDefault().ItemMasterId,
                            ItemCode = x.FirstOrDefault().ItemMasterCode,
                            TotalReceivingQty = x.Sum(y => y.Qty),
                        }).ToList();
                    }

                    // Links loaded in Step 2 and left untouched keep a null a_item_serial, so they
                    // are excluded even if the merge reported their ids.
                    var serials = insertSerials.SelectMany(x => x.a_receiving_serial.Where(d => d.a_item_serial != null)).ToList();
                    if (rcvSerialIds != null && rcvSerialIds.Count > 0)
                    {
                        // Distinct stops the same link id from producing two transaction records
                        // if the merge reported it more than once.
                        foreach (var id in rcvSerialIds.Distinct().ToList())
                        {
                            var serial = serials.FirstOrDefault(x => x.ReceivingSerialId == id);
                            if (serial != null)
                            {
                                // Each link gets one transaction, with the link's own quantity and
                                // the link id as TransactionId.
                                transactionModels.Add(new TransactionModel
                                {
                                    ItemSerialId = serial.ItemSerialId,
                                    ItemMasterId = serial.a_item_serial.ItemMasterId,
                                    Qty = serial.Qty,
                                    WarehouseId = receivingList.Warehouse.WarehouseId,
                                    TransactionId = id,
                                    TransactionType = TransactionType.PelvilixIncomingNonVsfaTransferSave
                                });
                            }

                        }
                    }


                    // Admin scans are non-RFID scans flagged IsAdmin. Their transaction uses the
                    // record's accumulated Qty rather than the scanned quantity.
                    var adminSerials = receivingList.ItemSerialList.Where(x => !x.IsRfid && x.IsAdmin && !x.IsDuplicate).ToList();

                    if (adminSerials != null)
                    {
                        foreach (var adminSerial in adminSerials)
                        {
                            // The record is taken from insertSerials after the merge, so its
                            // ItemSerialId holds the database identity.
                            var adminCheckSerial = insertSerials.FirstOrDefault(x => x.Serial == adminSerial.SerialNo);

                            if (adminCheckSerial != null)
                            {
                                transactionModels.Add(new TransactionModel
                                {
                                    ItemSerialId = adminCheckSerial.ItemSerialId,
                                    ItemMasterId = adminCheckSerial.ItemMasterId,
                                    Qty = adminCheckSerial.Qty,
                                    WarehouseId = receivingList.Warehouse.WarehouseId,
                                    TransactionType = TransactionType.PelvilixIncomingNonVsfaTransferAdminSave
                                });
                            }
                        }
                    }

                    /* Step 5 - log wrong serial into a_invalid_scan */

                    #region Invalid Scan

                    if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count > 0)
                    {
                        // Item masters are loaded once for all distinct codes in the wrong-scan
                        // list. Both the invalid-scan rows and the email description are taken
                        // from them.
                        var itemmaster = connection.Query<a_item_master>("select * from a_item_master where Code in @Codes", new
                        {
                            Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode)
                        }).ToList();


                        foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                        {
                            // One row per wrong scan, keyed to this order and warehouse.
                            // ItemMasterId is null when the code matches no item master.
                            wrongSerials.Add(new a_invalid_scan
                            {
                                TranId = datenowString,
                                TranType = "Non-VSFA Receiving",
                                WarehouseId = order.WarehouseId,
                                ReceivingId = order.ReceivingId,
                                ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode)?.ItemMasterId,
                                ItemMasterCode = wrongserial.ItemMasterCode,
                                Serial = wrongserial.EpcNo,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                IsNotified = false
                            });
                        }

                        var listing = new List<InvalidScanModel>();
                        // The email lists one line per item master code with the summed quantity
                        // cast to int. Unknown codes get the description "Invalid SKU".
                        listing.Add(new InvalidScanModel
                        {
                            OrderId = order.ReceivingId,
                            Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new InvalidItem
                            {
                                SKU = d.FirstOrDefault().ItemMasterCode,
                                Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                                Qty = (int)d.Sum(f => f.Qty),
                                ScannedDate = DateTime.Now
                            }).ToList()
                        });

                        // The email is sent before transaction.Complete(), so it does not wait for
                        // the commit.
                        EmailHelper.SendInvalidScanEmail(compId, true, listing);
                    }

                    // The order and its details always get the recomputed ReceivedQty and received
                    // flags. The invalid-scan rows are inserted only when there are any.
                    if (wrongSerials.Count == 0)
                    {
                        connection.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail);
                    }
                    else
                    {
                        connection.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail).BulkInsert(wrongSerials);
                    }
                    #endregion
                    
                    // Called with the same timestamp string used as TranId on the invalid-scan
                    // rows, and with both the link transactions and the admin transactions.
                    InventoryHelper.UpdateSerialTransaction(datenowString, transactionModels, userId);

                    #region Update Bin Summary

                    // The summary is empty when every scan was a duplicate, and then the bin
                    // summary update is skipped.
                    if (summaryModels.Count > 0)
                    {
                        InventoryHelper.UpdateBinSummary(summaryModels, compId);
                    }

                    #endregion

                    Logger.Log(TransactionType.PelvilixIncomingNonVsfaTransferSave.ToString(), logDescription);

                    if (company.EnableIntegration)
                    {
                        // The integration update is started on the thread pool and not awaited, so
                        // this method returns without waiting for it.
                        Task.Run(() => SageUpdateAllocated(userName, compId));
                    }
                    
                    // Only records whose Serial has at least 24 characters are returned, each with
                    // its own quantity and the order's reference number and date.
                    var returnSerials = insertSerials.Where(x => x.Serial.Length >= 24).Select(x => new JsonSyncItemSerialPelvilix
                    {
                        Code = x.ItemMaster.Code,
                        Description = x.ItemMaster.Description,
                        WarehouseCode = order.Warehouse != null ? order.Warehouse.Code : receivingList.Warehouse.Code,
                        DocNo = order.ReceivingRefNo,
                        DocDate = order.ReceivingDate,
                        Qty = x.Qty,
                        EPC = x.Serial,
                        IsNew = false,
                        IsUpdate = false,
                        IsDeleted = false,
                        CompanyCode = company.Code,
                        CompanyName = company.Description
                    }).ToList();

                    // The completion email goes out only when the order became fully received in
                    // this call and the company has an active "Transfer In (Completed)"
                    // notification.
                    if (order.IsReceived)
                    {
                        var type = "Transfer In (Completed)";
                        var notificationId = connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new
                        {
                            Type = type,
                            compId = compId
                        });

                        if (notificationId != null)
                        {
                            EmailHelper.SendDODNReceivingEmail(compId, order.ReceivingId, type);
                        }
                    }
                    // Commits everything written above. Returning without reaching this line rolls
                    // the scope back.
                    transaction.Complete();
                    return returnSerials;
                }

            }
        }

        #endregion
    }
}
