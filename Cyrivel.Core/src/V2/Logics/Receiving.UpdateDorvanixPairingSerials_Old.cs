/*
 * Pairs scanned serials with the detail lines of one receiving order and puts them in a staging
 * bin. If a staging bin exists and none of the scanned EPCs is already active, it creates an item
 * serial and a linked receiving serial for each scan. It then reloads the order with all its
 * serials, recomputes each active detail's GeneratedQty and bulk-updates the order. Last, it
 * records one pairing transaction per new serial and writes a log. All database work shares one
 * TransactionScope, so it commits only when the success path reaches Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Transactions;
using System.Data;
using Newtonsoft.Json;
using Cyrivel.Data.Model;
using JsonDataClass;
using Dapper;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Needs receivingList.Warehouse, ItemSerialList and OrderId to be set. Each outcome,
        /// whether bin missing, serial already active or paired, is reported through Success and
        /// Message on the returned JsonBatchResponse rather than by throwing.
        /// </summary>
        public static JsonBatchResponse UpdateDorvanixPairingSerials_Old(int compId, int userId, string userName, string ipAddress, JsonDataClass.JsonItemSerialList receivingList)
        {
            // The scope below uses this five-minute limit instead of the default transaction
            // timeout, which gives the bulk merge, the reload and the bulk update room to finish.
            TransactionOptions _transOpt = new TransactionOptions();
            _transOpt.Timeout = TimeSpan.FromMinutes(5);
            // This logger carries CompId and writes the per-serial pairing messages at the end.
            // The second logger below is used only for the debug dump of the request.
            LogHelper v2LogHelper = new LogHelper()
            {
                Controller = nameof(Receiving),
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDorvanixPairingSerials",
                CompId = compId
            };
            Cyrivel.Core.Helpers.LogHelper logHelper = new Core.Helpers.LogHelper()
            {
                Controller = nameof(Receiving),
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateDorvanixPairingSerials"
            };
            // Required joins an ambient transaction if one exists. Any return or exception before
            // Complete disposes the scope without committing.
            using (TransactionScope transScope = new TransactionScope(TransactionScopeOption.Required, _transOpt))
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // Timestamp to the millisecond, 17 digits, used as the batch key when the
                    // serial transactions are written.
                    string newBatch = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    DateTime CurrentDate = DateTime.Today;
                    List<string> systemLogDetails = new List<string>();
                    List<a_receiving> receivings = new List<a_receiving>();
                    List<a_item_serial> itemSerials = new List<a_item_serial>();
                    List<a_receiving_serial> receivingSerials = new List<a_receiving_serial>();
                    List<TransactionModel> transactions = new List<TransactionModel>();
                    List<a_system_log> sysLogs = new List<a_system_log>();
                    JsonBatchResponse response = new JsonBatchResponse();

                    // Dapper Plus mappings are global, so these registrations are re-applied on
                    // every call. Identity makes the merge write the generated ReceivingSerialId
                    // back into each entity, and TransactionId later reads it.
                    DapperPlusManager.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
                    // Ignoring the navigation keeps it out of the column mapping. After the item
                    // serials are inserted or merged, AfterAction copies each generated
                    // ItemSerialId into its child receiving serials, so the ThenBulkMerge that
                    // follows writes the correct foreign key.
                    DapperPlusManager.Entity<a_item_serial>()
                   .Identity(x => x.ItemSerialId)
                   .Ignore(x => x.a_receiving_serial)
                   .AfterAction((ActionType, x) =>
                   {
                       if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                       {
                           x.a_receiving_serial.ToList().ForEach(s => s.ItemSerialId = x.ItemSerialId);
                       }
                   });

                    // A null result means no staging bin for the warehouse, and the method then
                    // takes the "Receiving bin not found" branch with nothing written.
                    var stagingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);
                    // With debug mode on, the whole incoming request is serialized into the log
                    // before any checks run.
                    if (StandardHelper.GetCompany(compId).EnableDebugMode)
                    {
                        logHelper.Log(compId, TransactionType.ItemReceiving.ToString(), "Dorvanix Incoming Pairing " + JsonConvert.SerializeObject(receivingList), null);
                    }

                    if (stagingBin != null)
                    {
                        // Lookup is by EncodedEPC on active rows only. A rescanned tag found here
                        // refuses the whole scan, as the current pairing does, so no second
                        // active item serial row is merged for it.
                        var existingSerials = conn.Query<a_item_serial>("select * from a_item_serial a where a.EncodedEPC in @Serials and IsActive", new { Serials = receivingList.ItemSerialList.Select(x => x.SerialNo) }, null, true).ToList();
                        // Returning here leaves the scope without Complete, and nothing has been
                        // written yet.
                        if (existingSerials.Count > 0)
                        {
                            response.Success = false;
                            response.Message = "Some of the scanned serials are active";
                            return response;
                        }
                            // Each scanned entry gives one item serial and one receiving serial.
                            // Both take their Qty from the scan, and the scanned SerialNo fills
                            // both Serial and EncodedEPC.
                            foreach (var serial in receivingList.ItemSerialList)
                            {
                                var mod = new a_item_serial()
                                {
                                    Serial = serial.SerialNo,
                                    EncodedEPC = serial.SerialNo,
                                    Qty = serial.Qty,
                                    BinId = stagingBin.BinId,
                                    ItemMasterId = serial.ItemMasterId,
                                    ItemUomId = serial.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true

                                };

                                // Links the new serial to the scanned DetailId and marks it
                                // printed. The a_item_serial reference ties it to its parent in
                                // memory.
                                var receivingSerial = new a_receiving_serial()
                                {
                                    ReceivingDetailId = serial.DetailId,
                                    Qty = serial.Qty,
                                    IsActive = true,
                                    IsPrinted = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    a_item_serial = mod               
                                };
                                // The child must be in the parent's collection for the SelectMany
                                // in the chained merge to find it.
                                mod.a_receiving_serial.Add(receivingSerial);
                                itemSerials.Add(mod);
                            }
                        

                            // The parent merge runs first so that AfterAction can set ItemSerialId
                            // on the children before they are merged.
                            conn.BulkMerge(itemSerials)             //create the item_serial
                                .ThenBulkMerge(x => x                //create the receivind_serial 
                                .SelectMany(a => a.a_receiving_serial).ToList()); 


                            // Runs on the same connection inside the scope, so the rows just
                            // merged are included. Only active details are joined, while the left
                            // join brings in every serial, active or not. Dapper builds a new
                            // header and detail per row, split at ReceivingDetailId and
                            // ReceivingSerialId, so each result row holds one detail and at most
                            // one serial.
                            var dbOrder = conn.Query<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>(@"select * from a_receiving a 
                                                                                                    inner join a_receiving_detail b on a.receivingid = b.receivingid 
                                                                                                    left join a_receiving_serial c on c.receivingdetailid = b.receivingdetailid where a.receivingid = @OrderId and b.IsActive", (header, detail, serial) =>
                            {
                                header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                header.a_receiving_detail.Add(detail);
                                if (serial != null)
                                {
                                    detail.a_receiving_serial = detail.a_receiving_serial ?? new List<a_receiving_serial>();
                                    detail.a_receiving_serial.Add(serial);

                                }
                                return header;
                            },
                             new { OrderId = receivingList.OrderId },
                            null, true, "ReceivingDetailId, ReceivingSerialId").ToList();

                            // pivot the list
                            var order = dbOrder.GroupBy(x => x.ReceivingId).Select(g =>
                            {
                                // Folds the per-row objects back into one header. For example,
                                // detail 7 with serials 11 and 12 arrives as two rows; the first
                                // detail object is kept and its serial list becomes [11, 12].
                                var hdr = g.First();
                                hdr.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single()).GroupBy(a => a.ReceivingDetailId).Select(v =>
                                {
                                    var dtl = v.First();
                                    // A detail whose first row had no serial has no matching
                                    // left-join rows, so its serial list is left as mapped.
                                    if (dtl.a_receiving_serial.Count > 0)
                                    {
                                        dtl.a_receiving_serial = v.Select(b => b.a_receiving_serial.Single()).ToList();
                                    }
                                    return dtl;
                                }).ToList();
                                return hdr;
                            }).FirstOrDefault();

                            // If no active detail matched OrderId, order is null here and the
                            // exception rolls back the merges.
                            order.a_receiving_detail.ToList().ForEach(x =>
                            {
                                // Only active serials count, including the ones just paired. For
                                // example, active quantities 5 and 3 plus an inactive 2 give
                                // GeneratedQty 8.
                                x.GeneratedQty = x.a_receiving_serial.Where(b => b.IsActive).Sum(s => s.Qty);
                            });

                            //update summary
                           var summaries = itemSerials.GroupBy(x => new { stagingBin.BinId, ItemMasterId = x.ItemMasterId }).ToList()
                            .Select(s => new SummaryModel
                            {
                                Bin = stagingBin,
                                ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                TotalQty = s.Sum(a => a.Qty)
                            }).ToList();

                            // update Receiving
                            conn.BulkUpdate(order)
                                .AlsoBulkUpdate(x => x.a_receiving_detail);


                            // update System Transaction
                            var tempSerials = itemSerials.Select(x => x.a_receiving_serial.FirstOrDefault()).ToList();
                            // One transaction per new receiving serial. ItemMasterId is looked up
                            // from the reloaded detail with the same ReceivingDetailId, so a
                            // scanned DetailId that is not an active detail of this order fails
                            // here. The origin fields come from the staging bin and its zone.
                            var newTransactions = tempSerials.Select(y => new TransactionModel
                            {
                                ItemSerialId = y.ItemSerialId,
                                ItemMasterId = order.a_receiving_detail.FirstOrDefault(x => x.ReceivingDetailId == y.ReceivingDetailId).ItemMasterId,
                                Qty = y.Qty,
                                WarehouseId = receivingList.Warehouse.WarehouseId,
                                OriginBin = stagingBin.BinId,
                                OriginZone = stagingBin.ZoneId,
                                OriginWarehouse = stagingBin.a_zone.WarehouseId,
                                TransactionId = y.ReceivingSerialId,
                                TransactionType = TransactionType.ItemPairing
                            }).ToList();

                            // One log line per scanned serial, each naming the order's
                            // ReceivingRefNo.
                            systemLogDetails = itemSerials.Select(x => "Serial [" + x.Serial + "] Order [" + order.ReceivingRefNo + "] paired by " + userName + "!").ToList();

                            // The list was empty until now, so only this call's transactions are
                            // passed on.
                            transactions.AddRange(newTransactions);

                            // Everything runs inside the 5-minute TransactionScope. An exception
                            // before scope.Complete would roll back the merges; Complete is called
                            // once all writes have succeeded.
                            InventoryHelper.UpdateSerialTransaction(newBatch, transactions, userId);

                            v2LogHelper.Log(TransactionType.ItemPairing.ToString(), systemLogDetails);

                            // Commit happens only after the transactions and logs have been
                            // written without error.
                            transScope.Complete();

                            response.Success = true;
                            response.Message = "Scanned serials paired successfully";
                    }
                    else
                    {
                        // No staging bin, so nothing was written and the scope ends without
                        // committing.
                        response.Success = false;
                        response.Message = "Receiving bin not found";
                    }
                    // Returns the result of the paired or bin-missing path. The active-serial
                    // refusal has already returned above.
                    return response;
                }
            }
        }
    }
}
