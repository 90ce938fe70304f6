/*
 * Applies a stock quantity adjustment, in or out, to a batch of item serials inside one database
 * transaction. The serials must be active and belong to the company; each is loaded with its bin
 * and zone before new quantities are worked out. It then either inserts a new completed adjustment
 * header or merges into one found by SearchAdjustmentQuery, attaching one adjustment serial row,
 * plus an optional image, for each matched request entry. It writes the new serial quantities,
 * records inventory transactions and bin summaries, commits, publishes a notification, and finally
 * starts an integration post that is not awaited. Any exception on the main path is caught and
 * returned as an unsuccessful JsonBatchResponse rather than thrown.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client.Http;
using Cyrivel.Core.Services;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns Success true once the transaction has committed and the notification is
        /// published, while the integration post may still be running. compId scopes both the
        /// serial lookup and the header that is written.
        /// </summary>
        public static async Task<JsonBatchResponse> AdjustAsync(JsonItemSerialList adjustmentList, int userId, string userName, string ipAddress, int compId)
        {
            try
            {
                // Dapper Plus runs this handler after each insert or merge of an a_adjustment,
                // copying the generated AdjustmentId into its child serial rows so the chained
                // ThenBulkInsert writes them with the right foreign key. It has to be registered
                // before the bulk calls below.
                DapperPlusManager.Entity<a_adjustment>().AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_adjustment_serial.ToList().ForEach(s => s.AdjustmentId = x.AdjustmentId);
                    }
                });

                // Does the same one level down, handing each inserted or merged adjustment
                // serial's generated AdjustmentSerialId to its image rows.
                DapperPlusManager.Entity<a_adjustment_serial>().AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_adjustment_serial_image.ToList().ForEach(s => s.AdjustmentSerialId = x.AdjustmentSerialId);
                    }
                });

                // Everything up to the commit shares this one transaction; an early return or
                // exception leaves the using blocks to dispose it uncommitted.
                using (var conn = ConnHelper.GetConnection())
                using (var tran = await conn.BeginTransactionAsync())
                {
                    // A null or zero VersionChange becomes 1 before it is copied onto the header
                    // and onto every updated serial.
                    if (adjustmentList.VersionChange == null || adjustmentList.VersionChange == 0) { adjustmentList.VersionChange = 1; }

                    // Loads only the requested serials that belong to compId and are active, so
                    // unknown, inactive or other-company ids drop out of every later step. splitOn
                    // cuts each row at the BinId and ZoneId columns to fill a_item_serial, a_bin
                    // and a_zone in turn.
                    var itemserials = (await conn.QueryAsync<a_item_serial, a_bin, a_zone, a_item_serial>($@"
                        {ItemSerialNoBinQueryV2}
                        INNER JOIN dbo.a_bin c
                        INNER JOIN dbo.a_zone d
                        ON d.ZoneId = c.ZoneId
                        ON c.BinId = a.BinId
                        WHERE a.ItemSerialId IN @ids
                        AND a.CompId = @compId
                        AND a.IsActive = 1",
                        param: new
                        {
                            ids = adjustmentList.ItemSerials.Select(x => x.ItemSerialId).ToArray(),
                            compId
                        }, transaction: tran, commandTimeout: 999999999,
                        map: (header, bin, zone) =>
                        {
                            // Links the three mapped objects so later code can reach a serial's
                            // warehouse through a_bin.a_zone.WarehouseId.
                            header.a_bin = bin;
                            bin.a_zone = zone;

                            return header;
                        }, splitOn: "BinId, ZoneId")).ToList();

                    // Inner join: a requested serial with no loaded row is dropped, and a serial
                    // requested twice yields two entries.
                    var adjs = (from i in adjustmentList.ItemSerials
                                join a in itemserials
                                on i.ItemSerialId equals a.ItemSerialId
                                select new JsonItemSerial
                                {
                                    // Qty is the projected quantity from the request's Qty: added
                                    // for adjust-in, subtracted and clamped at zero for
                                    // adjust-out. For a stored 10 and a requested 4, in gives 14
                                    // and out gives 6; a requested 12 out gives 0. AdjustedQty,
                                    // Reason and Image are carried over unchanged.
                                    ItemSerialId = a.ItemSerialId,
                                    ItemMasterId = a.ItemMasterId,
                                    ItemUomId = a.ItemUomId,
                                    BinId = a.BinId,
                                    Qty = adjustmentList.Type.IsAdjustIn ? a.Qty + i.Qty : a.Qty - i.Qty <= 0 ? 0 : a.Qty - i.Qty,
                                    AdjustedQty = i.AdjustedQty,
                                    Reason = i.Reason,
                                    Image = i.Image
                                }).ToList();

                    // cleansing
                    var adjsgroupedserials = adjs.GroupBy(grp => grp.ItemSerialId).Select(grp => new JsonItemSerial { ItemSerialId = grp.FirstOrDefault().ItemSerialId, AdjustedQty = grp.Sum(d => d.AdjustedQty) }).ToList();

                    // approved serial(s) adjusted with current user
                    var approvedSerials = adjs.Where(y => adjsgroupedserials.Select(z => z.ItemSerialId).Contains(y.ItemSerialId)).Select(itemserial => new a_adjustment_serial
                    {
                        ItemSerialId = itemserial.ItemSerialId,
                        OriginalQty = itemserials.FirstOrDefault(x => x.ItemSerialId == itemserial.ItemSerialId).Qty,
                        NewQty = !adjustmentList.Type.IsAdjustIn ? itemserial.Qty <= 0 ? 0 : itemserial.Qty : itemserial.Qty,
                        ApprovedBy = userId,
                        IsRelayed = false,
                        ApprovedDate = DateTime.Now,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now,
                        IsActive = true,
                        rowguid = Guid.NewGuid(),
                        a_adjustment_serial_image = itemserial.Image == null ? new List<a_adjustment_serial_image>() : new List<a_adjustment_serial_image>
                        {
                            new a_adjustment_serial_image
                            {
                                x = itemserial.Image.X,
                                y = itemserial.Image.Y,
                                width = itemserial.Image.Width,
                                height = itemserial.Image.Height,
                                filepath = itemserial.Image.FilePath,
                                rotate = itemserial.Image.Rotate,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                UpdatedBy = userId,
                                UpdatedDate = DateTime.Now,
                                IsActive = true,
                                rowguid = Guid.NewGuid(),
                            }
                        }
                    }).ToList();

                    // Stays empty unless the new-header branch fills it; the merge branch replaces
                    // it with the found header so later steps use whichever header was written.
                    a_adjustment adjust = new a_adjustment();

                    // The direction, together with COMPLETED status and the ADJUST and STOCK_TAKE
                    // keys, forms the search criteria; whether result is empty decides between
                    // inserting a new header and merging into an existing one.
                    var type = adjustmentList.Type.IsAdjustIn ? AdjustmentType.ADJUST_IN : AdjustmentType.ADJUST_OUT;
                    var result = conn.Query<a_adjustment>(SearchAdjustmentQuery, new { type, stats = StatusType.COMPLETED, keyone = AdjustmentType.ADJUST, keytwo = AdjustmentType.STOCK_TAKE }, tran).ToList();

                    // A caller-supplied AdjustmentDate is used for the new header and its
                    // reference; otherwise the current time is used.
                    var adjustmentDate = adjustmentList.AdjustmentDate ?? DateTime.Now;

                    if (result.Count == 0)
                    {
                        // Counts existing ADJUST headers for today's date and year to seed the
                        // running number, using the current clock even when adjustmentDate came
                        // from the caller. A null list aborts with a rollback and a failed
                        // response.
                        var refno = await conn.GetList<a_adjustment>(new { AdjustmentDate = DateTime.Now.Date.ToString("yyyy-MM-dd"), RefNoType = AdjustmentType.ADJUST, year = DateTime.Now.Year }, tran);
                        if (refno == null) { tran.Rollback(); return new JsonBatchResponse { Message = "Serial exceed", Success = false }; }
                        
                        var reference = refno.Count();
                        // Builds CustomerCode followed by the year, then month, day, and 'ADJ-'
                        // plus the converted count, giving the shape CC{yyyy}-{MM}-{dd}-ADJ-{ref};
                        // the else branch splits this shape back apart on '-'.
                        var referenceno = string.Format("{4}{0}-{1}-{2}-{3}", adjustmentDate.Year, adjustmentDate.ToString("MM"), adjustmentDate.ToString("dd"), "ADJ-" + CommonHelper.ConvertToReference(reference), adjustmentList.CustomerCode);

                        adjust.AdjustmentDate = adjustmentDate;
                        adjust.CreatedBy = userId;
                        adjust.RefNo = referenceno;
                        adjust.CompId = compId;
                        // WarehouseId is taken from the first loaded serial's zone, so the whole
                        // batch is recorded against that one warehouse; with no loaded serials
                        // FirstOrDefault gives null and the outer catch returns the resulting
                        // exception message.
                        adjust.WarehouseId = itemserials.FirstOrDefault().a_bin.a_zone.WarehouseId;
                        adjust.CreatedDate = DateTime.Now;
                        adjust.VersionChange = adjustmentList.VersionChange;
                        adjust.Status = StatusType.COMPLETED;
                        adjust.ApprovedBy = userId;
                        adjust.ApprovedDate = DateTime.Now;
                        adjust.Type = !adjustmentList.Type.IsAdjustIn ? AdjustmentType.ADJUST_OUT : AdjustmentType.ADJUST_IN;
                        adjust.IsRelayed = false;

                        // Returns before any write; the transaction is disposed without commit.
                        if (adjsgroupedserials.Count == 0) { return new JsonBatchResponse { Message = "No adjustment data", Success = false }; }

                        // attach approved serial(s) adjusted to adjustment
                        adjust.a_adjustment_serial = approvedSerials;

                        // insert approved serial(s) adjustmeny
                        tran.BulkInsert(adjust).ThenBulkInsert(x => x.a_adjustment_serial).ThenBulkInsert(x => x.a_adjustment_serial_image);
                    }
                    else
                    {
                        // The first matching header is reused. Splitting its RefNo on '-' gives
                        // the code plus year at index 0, month and day at 1 and 2, 'ADJ' at 3 and
                        // the running number at 4.
                        var currentAdjustment = result.FirstOrDefault();
                        // An empty number segment gives 0, which triggers a recount below;
                        // otherwise the stored number is kept.
                        var reference = (int)currentAdjustment.RefNo.Split('-')[4].Length != 0 ? Convert.ToInt32(currentAdjustment.RefNo.Split('-')[4]) : 0;

                        if (reference == 0)
                        {
                            // Recounts ADJUST headers for the year read from the last four
                            // characters of segment 0, with no date filter this time.
                            var refno = await conn.GetList<a_adjustment>(new { RefNoType = AdjustmentType.ADJUST, year = Convert.ToInt32(currentAdjustment.RefNo.Split('-')[0].Substring(currentAdjustment.RefNo.Split('-')[0].Length - 4)) }, tran);
                            if (refno == null) { tran.Rollback(); return new JsonBatchResponse { Message = "Serial exceed", Success = false }; }

                            reference = refno.Count();
                        }

                        // Rebuilds the reference with the stored year, month and day but the
                        // current request's CustomerCode, so the prefix can change while the date
                        // part is kept.
                        var referenceno = string.Format("{4}{0}-{1}-{2}-{3}", Convert.ToInt32(currentAdjustment.RefNo.Split('-')[0].Substring(currentAdjustment.RefNo.Split('-')[0].Length - 4)), currentAdjustment.RefNo.Split('-')[1], currentAdjustment.RefNo.Split('-')[2], "ADJ-" + CommonHelper.ConvertToReference(reference), adjustmentList.CustomerCode);

                        currentAdjustment.CreatedBy = userId;
                        currentAdjustment.RefNo = referenceno;
                        currentAdjustment.CompId = compId;
                        currentAdjustment.WarehouseId = itemserials.FirstOrDefault().a_bin.a_zone.WarehouseId;
                        currentAdjustment.CreatedDate = DateTime.Now;
                        currentAdjustment.VersionChange = adjustmentList.VersionChange;
                        currentAdjustment.ApprovedBy = userId;
                        currentAdjustment.ApprovedDate = DateTime.Now;
                        currentAdjustment.Type = !adjustmentList.Type.IsAdjustIn ? AdjustmentType.ADJUST_OUT : AdjustmentType.ADJUST_IN;
                        currentAdjustment.IsRelayed = false;

                        if (adjsgroupedserials.Count == 0) { return new JsonBatchResponse { Message = "No adjustment data", Success = false }; }

                        // attach approved serial(s) adjusted to adjustment
                        currentAdjustment.a_adjustment_serial = approvedSerials;

                        // insert approved serial(s) adjustmeny
                        tran.BulkMerge(currentAdjustment).ThenBulkInsert(x => x.a_adjustment_serial).ThenBulkInsert(x => x.a_adjustment_serial_image);

                        // From here on adjust refers to the merged header, whose
                        // a_adjustment_serial list drives the serial update and the summary.
                        adjust = currentAdjustment;
                    }

                    // insert into serials
                    var serials = (from itemserial in itemserials
                                   join adjserial in adjust.a_adjustment_serial
                                   on itemserial.ItemSerialId equals adjserial.ItemSerialId
                                   select new a_item_serial
                                   {
                                       // Joins loaded serials with the attached adjustment
                                       // serials. Qty is recomputed from the stored quantity and
                                       // the summed AdjustedQty for that serial, clamped at zero
                                       // for adjust-out, so a serial listed twice with 3 and 2
                                       // against a stored 10 ends at 5 out or 15 in.
                                       ItemSerialId = adjserial.ItemSerialId,
                                       Serial = itemserial.Serial,
                                       EncodedEPC = itemserial.EncodedEPC,
                                       Qty = adjustmentList.Type.IsAdjustIn
                                           ? itemserial.Qty + adjsgroupedserials.FirstOrDefault(f => f.ItemSerialId == itemserial.ItemSerialId).AdjustedQty
                                           : itemserial.Qty - adjsgroupedserials.FirstOrDefault(f => f.ItemSerialId == itemserial.ItemSerialId).AdjustedQty <= 0
                                               ? 0
                                               : itemserial.Qty - adjsgroupedserials.FirstOrDefault(f => f.ItemSerialId == itemserial.ItemSerialId).AdjustedQty,
                                       IsReceived = true,
                                       ReceivedBy = userId,
                                       ReceivedDate = DateTime.Now,
                                       BinId = itemserial.BinId,
                                       ItemMasterId = itemserial.ItemMasterId,
                                       ItemUomId = itemserial.ItemUomId,
                                       CreatedBy = itemserial.CreatedBy,
                                       CreatedDate = itemserial.CreatedDate,
                                       PrintedCount = 0,
                                       IsActive = true

                                   }).ToList();

                    // A serial requested twice appears here once per matching pair, but every copy
                    // carries the same Qty, so keeping the first per ItemSerialId loses nothing.
                    var serialsgroupedserials = serials.GroupBy(grp => grp.ItemSerialId).Select(grp => new a_item_serial { ItemSerialId = grp.FirstOrDefault().ItemSerialId, Qty = grp.FirstOrDefault().Qty }).ToList();

                    // bulk update items -> cleanse duplicates items
                    tran.BulkUpdate(serialsgroupedserials.Select(itemserial =>
                    {
                        // Each update row carries only the key, the new Qty, VersionChange and the
                        // received and modified stamps, and resets IsVerified to false.
                        var itemSerial = new a_item_serial
                        {
                            ReceivedBy = userId,
                            ReceivedDate = DateTime.Now,
                            IsVerified = false,
                            IsReceived = true,
                            Qty = itemserial.Qty,
                            ModifiedBy = userId,
                            ModifiedDate = DateTime.Now,
                            VersionChange = adjustmentList.VersionChange,
                            ItemSerialId = itemserial.ItemSerialId
                        };

                        return itemSerial;
                    }).ToList());

                    // process summary
                    await Task.Run(async () =>
                    {
                        // Runs and is awaited before commit. transactionOut records each loaded
                        // serial with its quantity as read before the adjustment, along with its
                        // origin bin, zone and warehouse.
                        var transactionOut = itemserials.Select(y => new TransactionModel { ItemSerialId = y.ItemSerialId, ItemMasterId = y.ItemMasterId, Qty = y.Qty, WarehouseId = y.a_bin.a_zone.WarehouseId, OriginBin = y.a_bin.BinId, OriginWarehouse = y.a_bin.a_zone.WarehouseId, OriginZone = y.a_bin.ZoneId, TransactionType = TransactionType.APPROVEDADJUSTMENT }).ToList();

                        // transactionIn holds the change for each serial as NewQty minus
                        // OriginalQty, negative for adjust-out; an original 10 and a new 7 give
                        // -3.
                        var transactionIn = (from itemserial in itemserials
                                             join adjserial in adjust.a_adjustment_serial
                                             on itemserial.ItemSerialId equals adjserial.ItemSerialId
                                             select new a_item_serial
                                             {
                                                 ItemMasterId = itemserial.ItemMasterId,
                                                 Qty = (decimal)adjserial.NewQty - (decimal)adjserial.OriginalQty,
                                                 BinId = itemserial.BinId,
                                                 a_bin = itemserial.a_bin
                                             }).ToList();

                        // Groups the changes by bin and item and sums them, so two serials of one
                        // item in one bin adjusted by -3 and +5 produce a single summary of +2.
                        var summary = transactionIn.GroupBy(x => new { bin = x.BinId, item = x.ItemMasterId }).Select(s => new SummaryModel { Bin = s.FirstOrDefault().a_bin, ItemMasterId = s.FirstOrDefault().ItemMasterId, TotalQty = s.Sum(a => a.Qty) }).ToList();

                        // The transaction log is keyed by the current time to the millisecond, and
                        // each helper is skipped when its list is empty.
                        if (transactionOut.Count > 0)
                            await InventoryHelper.UpdateSerialTransactionWithConnAsync(DateTime.Now.ToString("yyyyMMddHHmmssfff"), transactionOut, userId, userName, ipAddress, compId, TransactionType.APPROVEDADJUSTMENT);

                        if (summary.Count > 0)
                            await InventoryHelper.UpdateBinSummaryWithConnAsync(summary, compId);
                    });

                    // Commit happens only after the summary work completes; the publish and
                    // integration below run outside the transaction.
                    tran.Commit();

                    // Notifies listeners for this company once the changes are committed.
                    await PublisherServices.PublishTypeAsync(new MessageBodyModel { compId = compId, message = 0 });

                    // Integrate after commit...
                    var integrationModel = await conn.QueryFirstOrDefaultAsync<IntegrationModel>(IntegrationQueryWithTypeAndKey, new { typecategory = 8, typekey = TransactionType.ADJUSTMENT_IN });

                    /// Check if integration model is null -> no integration attached
                    if (integrationModel != null)
                    {
                        // The integration record is looked up with typecategory 8 and the
                        // ADJUSTMENT_IN key for both directions; when one exists, the committed
                        // header becomes its payload.
                        integrationModel.Data = adjust;
                        // StartNew with an async lambda is not awaited, so the response below
                        // returns without waiting for the post; the try/catch inside is the only
                        // handler for failures there.
                        await Task.Factory.StartNew(async () =>
                        {
                            try
                            {
                                LoggerV1.Log(compId, TransactionType.APPROVEDADJUSTMENT.ToString(), "Adjustment integration initiated", null);
                                var resModel = await Cyrivel.Core.Helpers.IntegrationHelper.PostDataAsync(integrationModel);
                                // A 'No integration' reply is skipped without logging; any other
                                // reply logs success or failure together with the reference
                                // number.
                                if (resModel.Message == "No integration") { }
                                else
                                {
                                    //log
                                    if (resModel.Success)
                                    {
                                        LoggerV1.Log(compId, "API Integration", "Adjustment Ref No: [" + adjust.RefNo + "] successfully integrated.", null);
                                    }
                                    else
                                    {
                                        LoggerV1.Log(compId, "API Integration", "Failed to integrate Adjustment Ref No: [" + adjust.RefNo + "].", null);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the post are logged with the company and
                                // transaction type and never reach the caller.
                                var exception = LogHelper.GetExceptionMessage(ex);
                                LoggerV1.Log(compId, TransactionType.APPROVEDADJUSTMENT.ToString(), "Adjustment integration exception occured: " + exception, null);
                            }
                        });
                    }
                }

                // Reached after commit even if the integration is still running or later fails.
                return new JsonBatchResponse { Message = string.Format("Adjusted successfully"), Success = true };
            }
            catch (Exception ex)
            {
                // Any exception on the main path, including failed queries or bulk writes, becomes
                // a failed response carrying the exception text; if it was thrown before commit,
                // the transaction is disposed uncommitted.
                return new JsonBatchResponse { Message = LogHelper.GetExceptionMessage(ex), Success = false };
            }
        }
    }
}
