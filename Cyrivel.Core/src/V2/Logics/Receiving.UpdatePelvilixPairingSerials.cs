/*
 * Records a batch of scanned serials against a receiving order and returns the received serials
 * for syncing. Non-RFID scans are matched by serial number and RFID scans by encoded EPC. Each
 * matched scan either raises an existing item serial's quantity or creates a new one in the
 * warehouse staging bin, with a receiving serial row linking it to the order detail. After the
 * item serials and their children are bulk-merged, the order is reloaded and its detail quantities
 * are recomputed; it is marked received once every detail is covered. All database work runs in
 * one transaction scope, and invalid scans, transaction records and notification emails are
 * produced along the way.
 */
using System;
using System.Linq;
using Cyrivel.Data.Model;
using System.Collections.Generic;
using Newtonsoft.Json;
using Cyrivel.Core.V2.Models;
using JsonDataClass;
using System.Data.Entity;
using System.Transactions;
using Z.Dapper.Plus;
using Dapper;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        #region PELVILIX

        public static List<JsonSyncItemSerialPelvilix> UpdatePelvilixPairingSerials(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            // A five-minute timeout gives the whole receiving batch room to finish; the scope
            // commits only when Complete is reached at the end.
            var txnOption = new TransactionOptions()
            {
                Timeout = System.TimeSpan.FromMinutes(5)
            };

            // This logger receives the collected log lines once the order update is done.
            var LoggerV1 = new Cyrivel.Core.V2.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePelvilixPairingSerials",
                CompId = compId
            };
            var LoggerV2 = new Cyrivel.Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdatePelvilixPairingSerials"
            };
            using (var txnScope = new TransactionScope(TransactionScopeOption.Required, txnOption))
            {
                // The connection is opened inside the scope, so every Dapper and bulk call below
                // runs in the same ambient transaction.
                using (var cnn = new CyrivelDataEntities().Database.Connection)
                {

                    #region PARAMS

                    // The lists below collect the work for one call: the item serials to merge,
                    // the invalid scans to insert and the serial transactions to record.
                    var logs = new List<string>();
                    var summaries = new List<SummaryModel>();
                    var transactions = new List<TransactionModel>();
                    var extraSerials = new List<a_item_serial>();
                    var invalidScanList = new List<a_invalid_scan>();
                    var rcvSerialIds = new List<long>();

                    // A 17-digit timestamp down to milliseconds serves as the shared transaction
                    // id for the invalid scans and the serial transaction update.
                    var now = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    #endregion

                    // After each insert or merge, the identity generated for a receiving serial is
                    // captured into rcvSerialIds. Those ids later select which rows become
                    // variance-scan transactions.
                    DapperPlusManager.Entity<a_receiving_serial>()
                        .Identity(x => x.ReceivingSerialId)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                rcvSerialIds.Add(x.ReceivingSerialId);
                            }
                        });

                    // The navigation collection is ignored so that it is not mapped as a column.
                    // After an item serial is inserted or merged, its new ItemSerialId is copied
                    // to its child receiving serials so that the chained child merge writes the
                    // correct foreign key.
                    DapperPlusManager.Entity<a_item_serial>()
                        .Identity(x => x.ItemSerialId)
                        .Ignore(x => x.a_receiving_serial)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_receiving_serial.ToList().ForEach(s =>
                                {
                                    s.ItemSerialId = x.ItemSerialId;
                                });
                            }
                        });

                    // The company flags decide whether debug logging runs and whether the
                    // integration block further down runs.
                    var company = StandardHelper.GetCompany(compId);
                    // New item serials are placed in this staging bin of the receiving warehouse.
                    var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);

                    if (company.EnableDebugMode)
                        logs.Add("Pelvilix Incoming PO/ASN Receiving " + JsonConvert.SerializeObject(receivingList));

                    // The two lists are processed separately: non-RFID scans are matched on
                    // Serial, RFID scans on EncodedEPC.
                    var rfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid).ToList();
                    var nonRfidSerials = receivingList.ItemSerialList.Where(x => !x.IsRfid).ToList();

                    //get existing serials in the warehouse
                    var existingSerials = cnn.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_receiving_serial, a_item_serial>(@"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid left join a_receiving_serial g on g.ItemSerialId = a.ItemSerialId where d.WarehouseId = @WarehouseId and ( a.Serial in @Serials or a.Serial in @ItemMasterCode )", (header, bin, zone, warehouse, entity, entitygroup, rcvserial) =>
                    {
                        // The join yields one row per item serial and receiving serial pair; the
                        // left join gives a null rcvserial when the item serial has no receiving
                        // rows.
                        header.a_bin = bin;
                        if (rcvserial != null)
                        {
                            // The collection may be null after mapping, so it is created before
                            // the first receiving serial is added.
                            header.a_receiving_serial = header.a_receiving_serial ?? new List<a_receiving_serial>();
                            header.a_receiving_serial.Add(rcvserial);
                        }
                        bin.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entitygroup;
                        return header;
                    }, new
                    {
                        WarehouseId = receivingList.Warehouse.WarehouseId,
                        Serials = receivingList.ItemSerialList.Select(x => x.SerialNo),
                        ItemMasterCode = receivingList.ItemSerialList.Select(x => x.ItemMasterCode)
                    }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ReceivingSerialId").ToList().GroupBy(x => x.ItemSerialId)
                        .Select(g =>
                        {
                            // The rows are grouped by ItemSerialId to collapse them into one item
                            // serial, and its receiving serials are de-duplicated by id. For
                            // example, an item serial with two receiving rows comes back as two
                            // rows and becomes one item serial holding both.
                            var groupedResult = g.First();
                            if (groupedResult.a_receiving_serial.Count > 0)
                                groupedResult.a_receiving_serial = g.Select(p => p.a_receiving_serial.Single()).ToList()
                                    .GroupBy(a => a.ReceivingSerialId)
                                    .Select(v => v.First())
                                    .ToList();
                            return groupedResult;
                        }).ToList();

                    #region EXTRA RECEIVING

                    // Repeated scans of the same serial in one batch accumulate in extraSerials
                    // instead of creating a second item serial.
                    if (nonRfidSerials != null && nonRfidSerials.Count > 0)
                    {
                        foreach (var serial in nonRfidSerials)
                        {
                            #region SCANS/SERIALS

                            //update or insert serial
                            var currentSerial = existingSerials.FirstOrDefault(x => x.Serial == serial.SerialNo);
                            var rcvSerial = new a_receiving_serial();

                            // The serial already exists in this warehouse, so its quantity grows.
                            // For example, an existing quantity of 3 plus a scan of 2 becomes 5.
                            if (currentSerial != null)
                            {
                                //update
                                currentSerial.Qty += serial.Qty;

                                //update or insert receiving serial
                                rcvSerial = currentSerial.a_receiving_serial.FirstOrDefault(x => x.ReceivingDetailId == serial.DetailId);
                                // A receiving serial for this order detail already exists, so its
                                // quantity grows and it is re-attached to the collection.
                                if (rcvSerial != null)
                                {
                                    rcvSerial.Qty += serial.Qty;
                                    rcvSerial.a_item_serial = currentSerial;
                                    currentSerial.a_receiving_serial.Remove(rcvSerial);
                                    currentSerial.a_receiving_serial.Add(rcvSerial);
                                }
                                else
                                {
                                    // There is no receiving serial yet for this detail, so a new
                                    // one is linked to the existing ItemSerialId.
                                    rcvSerial = new a_receiving_serial
                                    {
                                        ReceivingDetailId = serial.DetailId,
                                        ItemSerialId = currentSerial.ItemSerialId,
                                        Qty = serial.Qty,
                                        IsActive = true,
                                        IsPrinted = true,
                                        IsReceived = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivedDate = currentSerial.ReceivedDate,
                                        ReceivedBy = userId,
                                        a_item_serial = currentSerial
                                    };
                                }
                                // The Contains check keeps the receiving serial from being added
                                // twice to the same item serial.
                                if (!currentSerial.a_receiving_serial.Contains(rcvSerial))
                                    currentSerial.a_receiving_serial.Add(rcvSerial);
                            }
                            else
                            {
                                // A serial not in the database may still have been created earlier
                                // in this batch; in that case only its quantity is increased.
                                currentSerial = extraSerials.FirstOrDefault(x => x.Serial == serial.SerialNo);

                                if (currentSerial == null)
                                {
                                    currentSerial = new a_item_serial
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
                                }
                                else
                                {
                                    currentSerial.Qty += serial.Qty;
                                }

                                // Every scan of a new serial adds its own receiving serial row
                                // with that scan's quantity, linked through the navigation
                                // property. Its ItemSerialId is filled in by the after-merge
                                // callback.
                                rcvSerial = new a_receiving_serial
                                {
                                    ReceivingDetailId = serial.DetailId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = currentSerial.ReceivedDate,
                                    ReceivedBy = userId,
                                    a_item_serial = currentSerial
                                };

                                currentSerial.a_receiving_serial.Add(rcvSerial);
                            }
                            // Each item serial appears at most once in extraSerials, however many
                            // scans touched it.
                            if (!extraSerials.Contains(currentSerial))
                                extraSerials.Add(currentSerial);
                            #endregion
                        }
                    }

                    if (rfidSerials != null && rfidSerials.Count > 0)
                    {
                        // Every item master with at least one RFID scan is flagged as RFID-tracked
                        // before its scans are processed.
                        cnn.Execute("update a_item_master set TrackByRfid = b'1', UpdatedDate = now() where Code in @Masters and ItemMasterId > 0", new
                        {
                            Masters = rfidSerials.Select(x => x.ItemMasterCode).ToList()
                        });

                        foreach (var serial in rfidSerials)
                        {
                            // An EPC already handled in this batch is flagged as a duplicate and
                            // skipped, so no second item serial or receiving row is created for
                            // it.
                            if (extraSerials.Any(s => s.EncodedEPC == serial.EpcNo))
                            {
                                serial.IsDuplicate = true;
                                continue;
                            }
                            // RFID scans are matched against existing serials by encoded EPC
                            // rather than by serial number.
                            var currentSerial = existingSerials.FirstOrDefault(s => s.EncodedEPC == serial.EpcNo);

                            if (currentSerial == null)
                            {
                                // A new EPC becomes its own item serial, with Serial and
                                // EncodedEPC both set to the EPC.
                                currentSerial = new a_item_serial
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

                                // This receiving serial links the new EPC serial to the order
                                // detail.
                                var rcvSerial = new a_receiving_serial
                                {
                                    ReceivingDetailId = serial.DetailId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    IsReceived = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReceivedDate = currentSerial.ReceivedDate,
                                    ReceivedBy = userId,
                                    a_item_serial = currentSerial
                                };

                                //item master serial
                                var masterSerial = existingSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);

                                // Calling Remove before Add keeps one entry for the master serial
                                // in extraSerials. For example, three new EPC scans of Qty 1 for
                                // the same code raise an existing master serial by 3.
                                if (masterSerial != null)
                                {
                                    masterSerial.Qty += serial.Qty;
                                    extraSerials.Remove(masterSerial);
                                    extraSerials.Add(masterSerial);
                                }
                                else
                                {
                                    masterSerial = extraSerials.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);

                                    // The master serial is created in the staging bin with this
                                    // scan's quantity; it gets no receiving serial row of its own.
                                    if (masterSerial == null)
                                    {
                                        masterSerial = new a_item_serial
                                        {
                                            Serial = serial.ItemMasterCode,
                                            EncodedEPC = serial.ItemMasterCode,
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
                                        extraSerials.Add(masterSerial);
                                    }
                                    else
                                    {
                                        masterSerial.Qty += serial.Qty;
                                        extraSerials.Remove(masterSerial);
                                        extraSerials.Add(masterSerial);
                                    }
                                }

                                // Only the EPC serial carries the receiving serial row for the
                                // order detail.
                                currentSerial.a_receiving_serial.Add(rcvSerial);
                            }
                            else
                            {
                                //already received, mark as regraded
                                serial.IsDuplicate = true;
                                // An EPC already in the warehouse is counted as a duplicate and
                                // stamped as regraded, not received again. It is still merged so
                                // that the regrade fields are saved.
                                currentSerial.RegradedBy = userId;
                                currentSerial.RegradedDate = DateTime.Now;
                            }
                            // Both new and regraded EPC serials go into extraSerials; the
                            // duplicate check above keeps any EPC from being added twice.
                            extraSerials.Add(currentSerial);
                        }
                    }
                    #endregion

                    //insert extra serials
                    cnn.BulkMerge(extraSerials).ThenBulkMerge(x => x.SelectMany(a => a.a_receiving_serial).ToList());
                    // Ids are also read from the in-memory receiving serials after the merge.
                    // Together with the callback this can produce repeated ids, which are removed
                    // later with Distinct.
                    rcvSerialIds.AddRange(extraSerials.SelectMany(a => a.a_receiving_serial).Select(r => r.ReceivingSerialId));

                    #region ORDER UPDATE AND RECEIVING LOG PELVILIX

                    // The order is loaded after the merge, so the receiving serials written above
                    // are part of its detail totals.
                    var order = cnn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_vendor, a_item_master, a_receiving>($@"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid inner join a_vendor d on d.vendorid = a.vendorid inner join a_item_master e on e.itemmasterid = b.itemmasterid where a.receivingid = @OrderId", (header, detail, serial, vendor, itemmaster) =>
                    {
                        // One row comes back per detail and serial pair; each row's header holds a
                        // single detail, and the grouping below merges them.
                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                        header.a_receiving_detail.Add(detail);
                        header.a_vendor = vendor;

                        detail.a_item_master = itemmaster;

                        // The serial list is always created, even when the left join finds no
                        // serial, so the Sum below sees an empty list instead of null.
                        detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                        if (serial != null)
                            detail.a_receiving_serial.Add(serial);
                        return header;
                    }, new
                    {
                        OrderId = receivingList.OrderId
                    }, splitOn: "ReceivingDetailId, ReceivingSerialId, VendorId, ItemMasterId").ToList().GroupBy(x => x.ReceivingId)
                        .Select(g =>
                        {
                            var groupedResult = g.First();
                            // Details are grouped by ReceivingDetailId, and the single serial from
                            // each row is gathered onto the first instance of that detail.
                            groupedResult.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(x => x.ReceivingDetailId)
                                            .Select(v =>
                                            {
                                                var resultValue = v.First();

                                                if (resultValue.a_receiving_serial.Count > 0)
                                                    resultValue.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                                return resultValue;
                                            }

                                            ).ToList();
                            return groupedResult;
                        })
                        .FirstOrDefault();

                    // ReceivedQty is recomputed from all of a detail's receiving serials, not
                    // added to. For example, serials of 4 and 6 give 10.
                    order.a_receiving_detail.ToList().ForEach(x =>
                    {
                        x.ReceivedQty = x.a_receiving_serial.Sum(s => s.Qty);
                    });

                    // The order is received only when no detail has quantity left. For example, a
                    // detail Qty of 10 with a ReceivedQty of 10 gives 0; over-receipt gives a
                    // negative value and still passes.
                    if (order.a_receiving_detail.All(x => x.Qty - x.ReceivedQty <= 0))
                    {
                        order.IsReceived = true;
                        order.IsGenerated = true;
                        order.ReceivedBy = userId;
                        order.ReceivedDate = DateTime.Now;
                        logs.Add("Receiving order [" + order.ReceivingRefNo + "] received by " + userName + "!");
                    }

                    //add log
                    var nonDuplicateSerials = receivingList.ItemSerialList.Where(x => !x.IsDuplicate).ToList();
                    if (nonDuplicateSerials != null && nonDuplicateSerials.Count > 0)
                    {
                        // The summary is built only when at least one scan is not a duplicate, but
                        // it groups every scan by item master and sums the scanned quantity.
                        summaries = receivingList.ItemSerialList.GroupBy(x => new
                        {
                            ItemMasterId = x.ItemMasterId
                        }).Select(g => new SummaryModel
                        {
                            ItemCode = g.FirstOrDefault().ItemMasterCode,
                            Qty = Convert.ToInt32(g.Sum(f => f.Qty)),
                            UOM = g.FirstOrDefault().UOM
                        }).ToList();
                    }

                    //foreach of the created receiving serial, add into transaction Summary
                    var rcvSerials = extraSerials.SelectMany(x => x.a_receiving_serial).Where(d => d.a_item_serial != null && !d.a_item_serial.RegradedDate.HasValue).ToList();

                    if (rcvSerialIds != null && rcvSerialIds.Count > 0)
                    {
                        // Distinct removes ids captured both by the callback and by the read after
                        // the merge; an id with no matching receiving serial adds no transaction.
                        foreach (var id in rcvSerialIds.Distinct().ToList())
                        {
                            var rcvSerial = rcvSerials.FirstOrDefault(x => x.ReceivingSerialId == id);

                            if (rcvSerial != null)
                            {
                                transactions.Add(new TransactionModel
                                {
                                    ItemSerialId = rcvSerial.ItemSerialId,
                                    ItemMasterId = rcvSerial.a_item_serial.ItemMasterId,
                                    Qty = rcvSerial.Qty,
                                    WarehouseId = receivingList.Warehouse.WarehouseId,
                                    TransactionId = id,
                                    TransactionType = TransactionType.ReceivingVarianceScan
                                });
                            }
                        }
                    }

                    // Admin scans add a second kind of transaction carrying the item serial's full
                    // quantity after this batch, not only the scanned amount. For example, 5 plus
                    // a scan of 2 records 7.
                    var adminSerials = receivingList.ItemSerialList.Where(w => !w.IsRfid && w.IsAdmin).ToList();
                    if (adminSerials != null)
                    {
                        foreach (var adminSerial in adminSerials)
                        {
                            var curSerial = extraSerials.FirstOrDefault(x => x.Serial == adminSerial.SerialNo);

                            if (curSerial != null)
                            {
                                transactions.Add(new TransactionModel
                                {
                                    ItemSerialId = curSerial.ItemSerialId,
                                    ItemMasterId = curSerial.ItemMasterId,
                                    Qty = curSerial.Qty,
                                    WarehouseId = receivingList.Warehouse.WarehouseId,
                                    TransactionType = TransactionType.ReceivingAdminScan
                                });
                            }
                        }
                    }

                    //get wrong serils
                    //add log
                    if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count > 0)
                    {
                        // Item masters are loaded once for all distinct codes in the wrong serial
                        // list. A code that is not found leaves ItemMasterId null and shows as
                        // "Invalid SKU" in the email.
                        var itemmaster = cnn.Query<a_item_master>("select * from a_item_master where Code in @Codes", new
                        {
                            Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode)
                        }).ToList();

                        //prepare a_invalid_scan

                        foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                        {
                            // Each wrong scan becomes an invalid-scan row tied to the order and
                            // warehouse, with the shared timestamp as its TranId.
                            invalidScanList.Add(new a_invalid_scan
                            {
                                TranId = now,
                                TranType = "Normal Receiving",
                                WarehouseId = order.WarehouseId,
                                ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode)?.ItemMasterId,
                                ItemMasterCode = wrongserial.ItemMasterCode,
                                Serial = wrongserial.EpcNo,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                ReceivingId = order.ReceivingId,
                                IsNotified = false
                            });
                        }

                        // One email model is built for the order, with the wrong scans grouped by
                        // code and their quantities summed.
                        var invalidItems = new List<Cyrivel.Core.Models.Pelvilix.InvalidScanModel>();
                        invalidItems.Add(new Cyrivel.Core.Models.Pelvilix.InvalidScanModel()
                        {
                            OrderId = order.ReceivingId,
                            Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new Cyrivel.Core.Models.Pelvilix.InvalidItem
                            {
                                SKU = d.FirstOrDefault().ItemMasterCode,
                                Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                                Qty = (int)d.Sum(f => f.Qty),
                                ScannedDate = DateTime.Now
                            }).ToList()
                        });
                        EmailHelper.SendInvalidScanEmail(compId, true, invalidItems);
                    }

                    // The order header and its recomputed details are always written back; the
                    // invalid-scan rows are inserted in the same chain only when there are any.
                    if (invalidScanList.Count == 0)
                    {

                        //bulk updates
                        cnn.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail);
                    }
                    else
                    {
                        //bulk updates
                        cnn.BulkUpdate(order).AlsoBulkUpdate(x => x.a_receiving_detail).BulkInsert(invalidScanList);
                    }


                    //update transaction
                    InventoryHelper.UpdateSerialTransaction(now, transactions, userId);

                    // Log lines from debug mode and order completion are written under the
                    // variance-scan type.
                    LoggerV1.Log(TransactionType.ReceivingVarianceScan.ToString(), logs);
                    #endregion

                    #region RECEIVING OUTBONUND BACKGROUND SYNC RECEIVING

                    if (company.EnableIntegration)
                    {
                        // This work runs on a separate task, so the response does not wait for it.
                        // Any exception is caught and written to the console so it does not
                        // surface to the caller.
                        Task.Run(async () =>
                        {
                            try
                            {
                                var extScans = new JsonItemSerialList();
                                var extSerials = new List<JsonItemSerial>();

                                //prepare for receiving outbound
                                foreach (var serial in receivingList.ItemSerialList.ToArray())
                                {
                                    // A scan is picked only when a serial with its number was
                                    // processed in this batch and was not regraded.
                                    var matchSerial = extraSerials.FirstOrDefault(x => x.Serial == serial.SerialNo && !x.RegradedDate.HasValue);

                                    if (matchSerial != null)
                                    {
                                        extSerials.Add(serial);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                        });
                    }

                    #endregion

                    #region PREPOST UPDATE

                    // Only serials at least 24 characters long are returned, each reported as
                    // Completed with the current time.
                    var finalSerials = extraSerials.Where(x => x.Serial.Length >= 24).Select(x => new JsonSyncItemSerialPelvilix
                    {
                        WarehouseId = receivingList.Warehouse.WarehouseId,
                        Serial = x.Serial,
                        Qty = x.Qty,
                        Status = "Completed",
                        TransactionTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    }).ToList();

                    // A completion email is sent only when the order became fully received and the
                    // company has an active notification with this name.
                    if (order.IsReceived)
                    {
                        var changeType = "PO/ASN (Completed)";
                        var notifyType = cnn.QueryFirstOrDefault($"select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new
                        {
                            Type = changeType,
                            compId = compId
                        });

                        if (notifyType != null)
                        {
                            EmailHelper.SendPOASNReceivingEmail(compId, order.ReceivingId, changeType);
                        }
                    }

                    #endregion

                    // Completing the scope commits every write above; an exception before this
                    // line leaves the scope uncompleted, and its work rolls back.
                    txnScope.Complete();

                    // The list returned is the filtered set built above, not the full set of
                    // merged serials.
                    return finalSerials;
                }
            }
        }

        #endregion
    }
}
