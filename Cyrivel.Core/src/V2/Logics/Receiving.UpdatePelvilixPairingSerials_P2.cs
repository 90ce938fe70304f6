/*
 * Receives a batch of scanned serials against PO/ASN receiving details, and writes item serials,
 * invalid scans, stock transactions and summaries over one shared connection. It loads the
 * existing item serials that match the scans or the item masters of RFID scans. Non-RFID scans are
 * folded in by serial text and RFID scans by encoded EPC, and each new RFID tag's quantity also
 * rolls into a tray-level serial named after its item-master code. After a bulk merge it reloads
 * the receiving headers, recomputes each detail's received quantity and marks complete headers.
 * Invalid scans, GRN transactions, the integration confirmation and completion emails follow, and
 * later stages read flags (IsDuplicate, IsReceived) that earlier stages set in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.Entity;
using Dapper;
using Cyrivel.Data.Model;
using JsonDataClass;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using System.Threading.Tasks;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.Models.Pelvilix;
using Newtonsoft.Json.Linq;
using Z.Dapper.Plus;
using InvalidItem = Cyrivel.Core.Models.Pelvilix.InvalidItem;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a failed response when no item-serial result was produced or when no receiving
        /// header matches the scanned detail ids. Otherwise it returns success with the RFID-length
        /// serials of every merged item serial. The reservation release, the item-serial merge and
        /// the invalid-scan merge each commit in their own transaction, so a later failure does not
        /// roll back an earlier one.
        /// </summary>
        public static async Task<JsonBatchResponse> UpdatePelvilixPairingSerials_P2(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = nameof(UpdatePelvilixPairingSerials),
                CompId = compId
            };
            var rfidSerials = new List<JsonItemSerial>();
            // Loaded up front only for its EnableIntegration flag, which decides near the end
            // whether a confirmation is pushed.
            var company = StandardHelper.GetCompany(compId);

            // Every query, transaction, bulk merge and background task below uses this one
            // connection, so it must stay open until the awaited Task.Run blocks finish inside the
            // using.
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                #region Logic
                DapperExtensions.pipeline.Execute(() => conn.Open());
                // A 17-character timestamp down to milliseconds that tags every invalid-scan row
                // written by this call, so they can be grouped as one transaction.
                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Stored as text and parsed back with DateTime.Parse wherever a received date is
                // set. The default ToString has no fractional seconds, so all records in the batch
                // share one received time truncated to the whole second.
                var rcvDate = DateTime.Now.ToString();
                var logDescription = new List<string>();
                var rcvSerialIds = new List<long>();
                List<a_receiving> rcv_header = null;
                var dapper_item_serial = new List<a_item_serial>();
                var dapper_invalid_scan = new List<a_invalid_scan>();
                var transactions = new List<TransactionModel>();
                var summary = new List<SummaryModel>();
                // Dapper Plus mappings registered on this context apply to every BulkMerge issued
                // through it below.
                var context = new DapperPlusContext(conn);

                // After item serials are inserted or merged, the generated ItemSerialId is copied
                // into each attached receiving serial. Receiving serials built before their parent
                // had a key then point at the stored row.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId);
                    }
                });
                // Each receiving serial processed by the context appends its generated key here,
                // in processing order.
                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId).AfterAction((ActionType, x) =>
                {
                    //Setting serial Id for internal usage
                    rcvSerialIds.Add(x.ReceivingSerialId);
                });

                var pipeline = DapperExtensions.pipeline;
                IEnumerable<a_item_serial> result = null;
                var receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(receivingList.Warehouse.WarehouseId, true);
                var warehouse = StandardHelper.GetWarehouse(receivingList.Warehouse.WarehouseId);
                // IsRfid is a plain bool (it is used directly in a conditional below), so every
                // scan lands in exactly one of these two lists.
                rfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid == true).ToList();
                var serials = receivingList.ItemSerialList.Where(x => x.IsRfid == false).ToList();

                pipeline.Execute(() =>
                {
                    // result and dapper_item_serial become the same list instance, so the fetched
                    // rows are also the set later bulk-merged. The second clause pulls in every
                    // serial of an RFID scan's item master, which is how the tray serial whose
                    // Serial equals the item-master code is found further down. Dapper expands
                    // each list parameter into an IN clause.
                    result = dapper_item_serial = context.Connection.Query<a_item_serial>("select * from a_item_serial where (Serial in @Serials or EncodedEPC in @Serials) or ItemMasterId in (select ItemMasterId from a_item_master where Code in @Itemmasters)",
                        new
                        {
                            Serials = receivingList.ItemSerialList.Select(x =>
                            {
                                return x.IsRfid ? x.EpcNo : x.SerialNo;
                            }),
                            Itemmasters = receivingList.ItemSerialList.Where(x => x.IsRfid).Select(x => x.ItemMasterCode)
                        }).ToList();
                });

                if (result != null)
                {
                    // Collapses rows to one object per ItemSerialId, keeping the first row's
                    // instance. That instance is the same object held in dapper_item_serial, so
                    // edits made through listedGroup show up in what gets merged.
                    var grouped = result.GroupBy(x => { return x.ItemSerialId; }).Select(g =>
                    {
                        var outmost = g.First();
                        if (outmost.a_receiving_serial.Any())
                        {
                            // Each row in the group is expected to carry exactly one receiving
                            // serial, since Single throws otherwise. Duplicates are then dropped
                            // by ReceivingSerialId.
                            outmost.a_receiving_serial = g.Select(p => { return p.a_receiving_serial.Single(); }).GroupBy(a => { return a.ReceivingSerialId; })
                                .Select(v => { return v.First(); }).ToList();
                        }

                        return outmost;
                    });
                    // Materialized once here, before any new serials are appended, so listedGroup
                    // holds only rows that already existed in the database.
                    var listedGroup = grouped.ToList();

                    if (serials != null && serials.Count > 0)
                    {
                        foreach (var serial in serials)
                        {
                            // Non-RFID scans match an existing item serial by serial text alone,
                            // first match winning, and ItemMasterId is not compared here.
                            var itemSerial = listedGroup.FirstOrDefault(x => x.Serial == serial.SerialNo);
                            //for exist serial
                            var receivingSerial = new a_receiving_serial();
                            if (itemSerial != null)
                            {
                                // The scanned quantity is added to the stock quantity, so an
                                // existing serial at 5 scanned with 2 becomes 7.
                                itemSerial.Qty += serial.Qty;

                                // A scan for a detail this serial was already received against
                                // accumulates on that receiving record instead of creating a
                                // second one.
                                receivingSerial = itemSerial.a_receiving_serial.FirstOrDefault(x => x.ReceivingDetailId == serial.DetailId);

                                if (receivingSerial != null)
                                {
                                    receivingSerial.Qty += serial.Qty;
                                    receivingSerial.a_item_serial = itemSerial;
                                    // Re-stamps the existing receiving record with this batch's
                                    // received time.
                                    receivingSerial.ReceivedDate = DateTime.Parse(rcvDate);
                                    // Removing and re-adding moves the record to the end of the
                                    // collection without changing which records it holds.
                                    itemSerial.a_receiving_serial.Remove(receivingSerial);
                                    itemSerial.a_receiving_serial.Add(receivingSerial);
                                }
                                else
                                {
                                    // First receipt of an existing serial against this detail.
                                    // ItemSerialId can be set directly because the parent already
                                    // has a key.
                                    receivingSerial = new a_receiving_serial
                                    {
                                        ReceivingDetailId = serial.DetailId,
                                        ItemSerialId = itemSerial.ItemSerialId,
                                        Qty = serial.Qty,
                                        IsActive = true,
                                        IsPrinted = true,
                                        IsReceived = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivedDate = DateTime.Parse(rcvDate),
                                        ReceivedBy = userId,
                                        a_item_serial = itemSerial,
                                        LastSyncedDate = DateTime.Now
                                    };
                                }
                                //Add receiving data
                                itemSerial.a_receiving_serial.Add(receivingSerial);
                            }
                            else
                            {
                                // Searches the working list, which by now also holds serials
                                // created earlier in this batch. Two scans of the same new serial,
                                // each with qty 1, therefore yield one item serial with Qty 2 and
                                // two receiving records.
                                itemSerial = dapper_item_serial.FirstOrDefault(x => x.Serial == serial.SerialNo);

                                if (itemSerial == null)
                                {
                                    //Add Item serials and receiving serials
                                    itemSerial = new a_item_serial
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
                                        UpdatedDate = DateTime.Now,
                                        SubWarehouseId = warehouse.a_sub_warehouse.FirstOrDefault(x => x.Code == "M1APRV") == null ? (int?)null : warehouse.a_sub_warehouse.FirstOrDefault(x => x.Code == "M1APRV").SubWarehouseId
                                    };
                                }
                                else
                                {
                                    // A serial already created earlier in this batch accumulates
                                    // the new scan's quantity.
                                    itemSerial.Qty += serial.Qty;
                                }


                                //for new serial data
                                receivingSerial = new a_receiving_serial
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
                                    a_item_serial = itemSerial,
                                    LastSyncedDate = DateTime.Now
                                };

                                // No ItemSerialId is set on this record; for a new parent it is
                                // filled in by the AfterAction hook once the merge assigns the
                                // key.
                                itemSerial.a_receiving_serial.Add(receivingSerial);
                            }
                            // Each object is added once. The bulk merge keys on
                            // Serial plus ItemMasterId.
                            if (!dapper_item_serial.Contains(itemSerial))
                                dapper_item_serial.Add(itemSerial);
                        }
                    }

                    //rfid serials
                    if (rfidSerials != null && rfidSerials.Count > 0)
                    {
                        // Clears the reservation on the previous item serials of RFID scans, but
                        // only where their order assignment is not yet picked. This commits on its
                        // own before any RFID serial is merged.
                        using (var tran = conn.BeginTransaction())
                        {
                            pipeline.Execute(() =>
                            {
                                conn.Execute(@"update a_item_serial set ReservedFlag = 0, ReservedDate = null where ItemSerialId in 
                                    (SELECT ItemSerialId FROM a_order_assignment where IsPicked = 0 and ItemSerialId in @Ids)", new
                                {
                                    Ids = rfidSerials.Select(x => x.OldItemSerialId)
                                }, tran);
                            });

                            tran.Commit();
                        }

                        foreach (var serial in rfidSerials)
                        {
                            // RFID scans match only serials that existed before this call, by
                            // encoded EPC.
                            var itemSerial = listedGroup.FirstOrDefault(s => s.EncodedEPC == serial.EpcNo);

                            if (itemSerial == null)
                            {
                                // A new tag takes its EPC as both Serial and EncodedEPC and is
                                // created already reserved.
                                itemSerial = new a_item_serial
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
                                    UpdatedDate = DateTime.Now,
                                    SubWarehouseId = warehouse.a_sub_warehouse.FirstOrDefault(x => x.Code == "M1APRV") == null ? (int?)null : warehouse.a_sub_warehouse.FirstOrDefault(x => x.Code == "M1APRV").SubWarehouseId,
                                    ReservedFlag = true
                                };

                                var recSerial = new a_receiving_serial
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
                                    a_item_serial = itemSerial,
                                    LastSyncedDate = DateTime.Now
                                };

                                // rfid serial to tray serial which does not exist in the dapper_item_serial
                                var masterSerial =
                                    listedGroup.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);

                                if (masterSerial != null)
                                {
                                    // The tray row came from the database and is already in the
                                    // working list, so the remove and re-add only moves it to the
                                    // end.
                                    masterSerial.Qty += serial.Qty;
                                    dapper_item_serial.Remove(masterSerial);
                                    dapper_item_serial.Add(masterSerial);
                                }
                                else
                                {
                                    // Picks up a tray serial created for an earlier tag of the
                                    // same item master in this batch.
                                    masterSerial =
                                        dapper_item_serial.FirstOrDefault(x => x.Serial == serial.ItemMasterCode);

                                    if (masterSerial == null)
                                    {
                                        masterSerial = new a_item_serial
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
                                            UpdatedDate = DateTime.Now,
                                            SubWarehouseId = warehouse.a_sub_warehouse.FirstOrDefault(x =>
                                                x.Code == "M1APRV") == null
                                                ? (int?) null
                                                : warehouse.a_sub_warehouse.FirstOrDefault(x =>
                                                        x.Code == "M1APRV")
                                                    .SubWarehouseId
                                        };
                                        // Added straight away so later tags of the same item
                                        // master find it by serial and accumulate onto it.
                                        dapper_item_serial.Add(masterSerial);
                                    }
                                    else
                                    {
                                        masterSerial.Qty += serial.Qty;
                                        dapper_item_serial.Remove(masterSerial);
                                        dapper_item_serial.Add(masterSerial);
                                    }
                                }

                                itemSerial.a_receiving_serial.Add(recSerial);
                            }
                            else
                            {
                                // A tag that already exists is flagged as a duplicate, which later
                                // keeps it out of the GRN transactions. Only its regrade stamp
                                // changes: its quantity stays the same and it gets no receiving
                                // record.
                                serial.IsDuplicate = true;
                                itemSerial.RegradedBy = userId;
                                itemSerial.RegradedDate = DateTime.Now;
                            }

                            // For a tag found in listedGroup this is already true, because those
                            // objects are the fetched rows themselves.
                            if (!dapper_item_serial.Contains(itemSerial))
                                dapper_item_serial.Add(itemSerial);
                        }
                    }

                    // Runs for every row in the working list, including fetched rows that were
                    // matched only through their item master and left otherwise unchanged.
                    dapper_item_serial.ForEach(x => { x.Barcode = ItemSerialHelper.BarcodeCreator(x); ItemSerialHelper.AppendAdditionalInfo(x); });

                    using (var tran = conn.BeginTransaction())
                    {
                        pipeline.Execute(() =>
                        {
                            // Rows are matched on Serial plus ItemMasterId and take their values
                            // from the projection below. UpdatedDate is stamped at merge time
                            // rather than taken from the entity.
                            context.BulkMerge(dapper_item_serial, config =>
                            {
                                config.ColumnPrimaryKeyExpression = x => new { x.Serial, x.ItemMasterId };
                                config.ColumnInputExpression = x =>
                                    new
                                    {
                                        x.Qty,
                                        x.BinId,
                                        x.SubWarehouseId,
                                        UpdatedDate = DateTime.Now,
                                        x.RegradedDate,
                                        x.RegradedBy,
                                        x.Barcode
                                    };
                                // Streaming batch size for this merge; the invalid-scan merge
                                // later uses 5000.
                                config.MergeStreamingCompleteAddBatchSize = 10000;
                            });
                        });

                        tran.Commit();
                    }

                    #region Header processing

                    #region existing data retrieval
                    // Reloads the receiving headers owning any scanned detail id, duplicates
                    // included, after the item serials are stored.
                    pipeline.Execute(() =>
                    {
                        rcv_header = context.Connection.Query<a_receiving>(@"select * from a_receiving where ReceivingId in 
                            (select ReceivingId from a_receiving_detail where ReceivingDetailId in @Details)",
                            new
                            {
                                Details = receivingList.ItemSerialList.Select(d => d.DetailId).ToList()
                            }).ToList();
                    });

                    #endregion

                    // At this point item serials and reservation releases are already committed,
                    // so the "not found" branch does not undo them.
                    if (rcv_header != null && rcv_header.Count > 0)
                    {
                        // Collapses rows to one header per ReceivingId and one detail per
                        // ReceivingDetailId. Each row is expected to carry exactly one detail and,
                        // where serials exist, exactly one receiving serial.
                        var groupedHeaderOutMost = rcv_header.GroupBy(x => { return x.ReceivingId; }).Select(g =>
                        {
                            var outmost = g.First();
                            outmost.a_receiving_detail = g.Select(p => { return p.a_receiving_detail.Single(); }).ToList().GroupBy(v => { return (v).ReceivingDetailId; }).Select(v =>
                            {
                                var detail = v.First();
                                if (detail.a_receiving_serial.Any())
                                {
                                    detail.a_receiving_serial = v.Select(b => { return b.a_receiving_serial.Single(); }).ToList();
                                }
                                return detail;
                            }).ToList();

                            return outmost;
                        });

                        var orders = groupedHeaderOutMost.ToList();

                        foreach (var order in orders)
                        {
                            // Received quantity is the sum, over the header's receiving serials
                            // for the detail, of each serial's Qty less the RefundQty of its
                            // return lines whose return order is cancelled. Serials of 3 and 2
                            // with one such refund of 1 give 4.
                            order.a_receiving_detail.ToList().ForEach(d => { d.ReceivedQty = order.a_receiving_serial.Where(s => s.ReceivingDetailId == d.ReceivingDetailId).Sum(s => s.Qty - s.a_item_serial.a_return_serial.Sum(r => r.a_return_order.IsCancelled ? r.RefundQty : 0)); });

                            // A header completes only when every detail is met or exceeded: Qty 10
                            // with ReceivedQty 10 gives 0, and 12 gives -2, both counting as
                            // received.
                            if (order.a_receiving_detail.All(x => x.Qty - x.ReceivedQty <= 0))
                            {
                                //for master header
                                order.IsReceived = true;
                                // These flags are set on objects that are also elements of
                                // rcv_header, so the integration step below sees them.
                                order.IsGenerated = true;
                                order.ReceivedBy = userId;
                                order.ReceivedDate = DateTime.Now;
                                logDescription.Add("PO/ASN Receiving: [" + order.ReceivingRefNo + "] received by " + userName + "!");
                            }
                        }

                        #endregion

                        // The inner join keeps only non-duplicate scans whose DetailId belongs to
                        // a loaded header and attaches that header's ReceivingId as OrderId.
                        // Detail ids are unique after grouping, so each scan yields at most one
                        // entry.
                        var nonDuplicateSerials = receivingList.ItemSerialList.Where(x => !x.IsDuplicate).Join(orders.SelectMany(d => d.a_receiving_detail).ToList(), serial => serial.DetailId,
                            detail => detail.ReceivingDetailId, (serial, detail) => new JsonItemSerial
                            {
                                SerialNo = serial.SerialNo,
                                EpcNo = serial.EpcNo,
                                OrderId = detail.ReceivingId,
                                ItemMasterId = serial.ItemMasterId,
                                ItemUomId = serial.ItemUomId,
                                Qty = serial.Qty,
                                DetailId = serial.DetailId
                            }).ToList();

                        //Saving invalid scan list
                        if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count > 0)
                        {
                            // Loads the item masters for the distinct SKUs among the wrong scans,
                            // to fill ItemMasterId and descriptions.
                            var itemmaster =
                                conn.Query<a_item_master>("select * from a_item_master where Code in @Codes", new { Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode) }).ToList();

                            foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                            {
                                if (!wrongserial.IsRfid)
                                {

                                    // A non-RFID wrong scan of Qty 3 yields three identical
                                    // invalid-scan rows, and Qty 0 yields none.
                                    for (var i = 0; i < wrongserial.Qty; i++)
                                    {
                                        dapper_invalid_scan.Add(new a_invalid_scan
                                        {
                                            TranId = TransactionId,
                                            TranType = "Normal Receiving",
                                            WarehouseId = orders.FirstOrDefault().WarehouseId,
                                            ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? (int?)null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                            ItemMasterCode = wrongserial.ItemMasterCode,
                                            Serial = wrongserial.EpcNo,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivingId = orders.FirstOrDefault().ReceivingId,
                                            IsNotified = false,
                                        });
                                    }
                                }
                                else
                                {
                                    // An RFID wrong scan yields one row whatever its quantity.
                                    dapper_invalid_scan.Add(new a_invalid_scan
                                    {
                                        TranId = TransactionId,
                                        TranType = "Normal Receiving",
                                        WarehouseId = orders.FirstOrDefault().WarehouseId,
                                        ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode) == null ? (int?)null : itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode).ItemMasterId,
                                        ItemMasterCode = wrongserial.ItemMasterCode,
                                        Serial = wrongserial.EpcNo,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        ReceivingId = orders.FirstOrDefault().ReceivingId,
                                        IsNotified = false,
                                    });
                                }
                            }

                            //Send notification
                            List<InvalidScanModel> invalidscans = new List<InvalidScanModel>();
                            // One notification for the first loaded header, listing each distinct
                            // SKU with its summed quantity and "Invalid SKU" as the description
                            // when the code matches no item master.
                            invalidscans.Add(new InvalidScanModel
                            {
                                OrderId = orders.FirstOrDefault().ReceivingId,
                                Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new InvalidItem
                                {
                                    SKU = d.FirstOrDefault().ItemMasterCode,
                                    Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                                    Qty = (int)d.Sum(f => f.Qty),
                                    ScannedDate = DateTime.Now
                                }).ToList()
                            });

                            // The email goes out before the invalid-scan rows are merged below.
                            EmailHelper.SendInvalidScanEmail(compId, true, invalidscans);
                        }

                        #region system log
                        // This merge also runs when there were no wrong scans, with an empty list.
                        using (var tran = conn.BeginTransaction())
                        {
                            pipeline.Execute(() =>
                            {
                                context.BulkMerge(dapper_invalid_scan, config =>
                                {
                                    config.MergeStreamingCompleteAddBatchSize = 5000;
                                });
                            });
                            tran.Commit();
                        }
                        #endregion

                        #region response processing

                        // This runs on a worker thread and is awaited before the using block
                        // disposes the connection.
                        await Task.Run(() =>
                        {
                            // One GRN transaction per non-duplicate scan. The casts throw if a
                            // scan carries no ItemMasterId or ItemUomId.
                            transactions.AddRange(nonDuplicateSerials.Select(x => new TransactionModel
                            {
                                transId = x.OrderId,
                                itemMasterId = (int)x.ItemMasterId,
                                tranTypeCode = "GRN",
                                qty = x.Qty,
                                uomId = (int)x.ItemUomId,
                                userId = userId,
                                tranDate = DateTime.Now
                            }));

                            transactions.ForEach(x =>
                             {
                                 // Each transaction gets a summary line at the staging bin, with
                                 // the sub-warehouse resolved through
                                 // ApplicationConstants.VAL_APRV_SUBWHS_CODE or null if absent.
                                 summary.Add(new SummaryModel { itemMasterId = x.itemMasterId, qty = x.qty, warehouseId = receivingList.Warehouse.WarehouseId, UOMId = x.uomId, binId = receivingBin.BinId, subWarehouseId = warehouse.a_sub_warehouse.FirstOrDefault(y => y.Code == ApplicationConstants.VAL_APRV_SUBWHS_CODE) == null ? (int?)null : warehouse.a_sub_warehouse.FirstOrDefault(y => y.Code == ApplicationConstants.VAL_APRV_SUBWHS_CODE).SubWarehouseId });
                             });

                            // Both saves run on the shared connection, summaries first.
                            conn.SaveSummary(summary);
                            conn.SaveTransaction(transactions);
                        });

                        if (company.EnableIntegration)
                        {
                            await Task.Run(() =>
                            {
                                // rcv_header holds the same header objects updated above, so this
                                // sees headers completed in this call as well as any already
                                // marked received. Only the first one is confirmed.
                                if (rcv_header.Where(x => x.IsReceived).Any())
                                {
                                    //a push to erp
                                    var reference = new ReceivingRefModel
                                    {
                                        Id = rcv_header.Where(x => x.IsReceived).FirstOrDefault().RefId,
                                        RefType = rcv_header.Where(x => x.IsReceived).FirstOrDefault().RefType,
                                        Remarks = rcv_header.Where(x => x.IsReceived).FirstOrDefault().ReceivingRefNo
                                    };
                                    // The shared connection is passed through, so the confirmation
                                    // also completes before the using block ends.
                                    Receiving.SendingConfirmationLogic(compId, ApplicationConstants.PELVILIX_CLIENT, reference, receivingList.SyncSerial, receivingList.RoNo, conn);
                                }
                            });
                        }
                        #endregion

                        // Only merged serials of 24 or more characters are returned for sync,
                        // whether or not this batch touched them.
                        var serialList = dapper_item_serial.Where(x => x.Serial.Length >= 24).Select(stockSerialOrderHelper.RfidSerialModelGenerator).ToList();

                        foreach (var rcv in orders)
                        {
                            if (rcv.IsReceived)
                            {
                                var notificationType = "PO/ASN (Completed)";
                                // The completion email goes out only when the company has an
                                // active notification of this name, and the lookup is repeated for
                                // each completed header.
                                dynamic ntype = conn.QueryFirstOrDefault(
                                    "select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive",
                                    new { Type = notificationType, compId });
                                if (ntype != null)
                                {
                                    EmailHelper.SendPOASNReceivingEmail(compId, rcv.ReceivingId, notificationType);
                                }
                            }
                        }

                        resp.Success = true;
                        resp.SyncSerial = serialList;
                        // Success is reported even if some scans were dropped by the detail join
                        // above.
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        // Reached when no receiving header owns any scanned detail id.
                        resp.Message = "Order/orders not found!";
                    }
                }
                else
                {
                    resp.Success = false;
                    // Reached only if the serial lookup never assigned result.
                    resp.Message = "Serials not found!";
                }

                #endregion
                return resp;
            }
        }
    }
}
