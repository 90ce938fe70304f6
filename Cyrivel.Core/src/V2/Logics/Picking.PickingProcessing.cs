/*
 * Drives a picking order through its workflow, from starting it, through recording scanned
 * serials, to closing it. StartPicking marks the order in progress under the user and moves each
 * serial listed for its picking lines into the bin coded PK. ValidatePicking takes scanned serials
 * and moves them to brand staging bins. It then writes matching stock-in and stock-out entries,
 * recomputes stock balances and, for one warehouse, posts the scan to an external
 * outbound-scanning endpoint. SerialDetailUpdate copies per-serial picking statuses from a
 * request, CompletePicking advances an order already in Completed status to PickedToStaging, and
 * GetPickingBatchScanned reads back picked serials grouped by line and batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using static JsonDataClass.Enums;
using JsonDataClass.Document.Outbound;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Marks the order as started by userId, then relocates every serial returned by the
        /// picking-list lookup for each of its detail lines.
        /// </summary>
        public static void StartPicking(DbConnection connection, Int64 userId, Int64 pickOrderId)
        {
            // The order is loaded by PickingId; an unknown id throws before anything is written.
            var pckorder = DataAccess.a_picking.Where(connection, x => x.PickingId == pickOrderId).FirstOrDefault()
                ?? throw new Exception("no picking order data found");

            //update back
            Data.Model.a_picking pckorderupdate = new Data.Model.a_picking();
            // A separate a_picking object is sent to Update, carrying only the key, the picker,
            // the InProgress status and the start time.
            pckorderupdate.PickingId = pckorder.PickingId;
            pckorderupdate.PickById = userId;
            pckorderupdate.PickingStatusId = (int)Status.InProgress;
            pckorderupdate.StartTime = DateTime.Now;
            DataAccess.a_picking.Update(connection, pckorderupdate);

            // Iterates the details of the order as loaded before the update, so the serial moves
            // do not depend on the status change above.
            foreach (var sku in pckorder.a_picking_detail)
            {
                // Each detail's batches and serials come from the picking-list lookup for this
                // order and detail id, with its final argument passed as false.
                PickingList_SkuResponseModel model = PickingList.GetPickingListSku(connection, pickOrderId, sku.PickingDetailId,false);

                foreach (var batch in model.Rows)
                {
                    // Batches without serials are skipped, so only serial-tracked stock is moved
                    // here.
                    if (batch.Serials.Count > 0)
                    {
                        foreach (var serial in batch.Serials)
                        {
                            // Each serial is posted from its current bin code to the bin coded PK,
                            // one call per serial.
                            ItemSerial.MoveItemSerialBinV2(connection, new ItemSerialMovingListModel()
                            {
                                Action = (int)JsonDataClass.Enums.Transactions.UpdateStep.Post,
                                ItemSerialId = serial.ItemSerialId,
                                OriginBinCode = serial.BinCode,
                                DestinationBinCode = "PK"
                            }, null, null, null, null, null, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a scan of serials to the order named by RefNo. Serials move to staging, stock
        /// cards are written both ways, balances are recomputed, and a summary may be posted
        /// externally.
        /// </summary>
        public static async Task ValidatePicking(DbConnection connection, int compId, int userId, PickingProcessingJson requestBody)
        {
            // The order is resolved and checked from its RefNo; only the order itself is used
            // here.
            var (pckorder,_) = HardValidator.ValidatePickingOrder(connection, requestBody.RefNo, true);

            // The warehouse is needed for its EntityId, which every staging-bin lookup below
            // takes.
            var warehouse = DataAccess.a_warehouse.Where(connection, x => x.WarehouseId == requestBody.WarehouseId).FirstOrDefault()
                ?? throw new ApplicationException("no warehouse data found");

            // Despite its name, this lookup passes issuance true and receiving false; it supplies
            // the stock-out destination and one of the balance warehouses.
            var receivingStagingBin = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, item: null, fromDock: false, issuance: true, receiving: false);

            // This lookup passes issuance false and receiving true; it supplies the stock-out
            // summary bin and one of the balance warehouses.
            var issuanceStagingBin = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, item: null, fromDock: false, issuance: false, receiving: true);

            // Collects ItemSerialIds from every scanned batch, leaving out serials whose status is
            // already Packed.
            var queries = requestBody.BatchScanned.SelectMany(x => x.Serials).Where(x => x.PickingStatusId != TransactionSrc.PickingProcessStatus.Packed).Select(z => z.ItemSerialInFO.ItemSerialId).ToList();

            // Ids with no database row yield nothing here and are not reported, so result can be
            // smaller than the request.
            var result = DataAccess.a_item_serial.Where(connection, x => queries.Contains(x.ItemSerialId)).ToList();

            // Every loaded serial must appear among the order's picking serials, otherwise the
            // whole scan is refused before any update.
            if (result.Any(r => !pckorder.a_picking_detail.SelectMany(d => d.a_picking_serial).Any(s => s.ItemSerialId == r.ItemSerialId)))
                throw new ApplicationException("serial not found in picking order");

            // Bins are recorded now because the loop below overwrites BinId, and both transaction
            // lists need the original bin as OriginBin.
            var originBinIds = result.ToDictionary(x => x.ItemSerialId, x => x.BinId);

            // Each scanned serial is moved to its brand's staging bin and flagged received and
            // picked, and it is detached from any parent serial. The stock-in and stock-out lists
            // below take OriginBin from the bin recorded before this reassignment.
            result.ForEach(x =>
            {
                // The brand lookup uses receiving mode (fromDock false, issuance false, receiving
                // true), so serials of different brands can land in different bins.
                x.BinId = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, false, false, true).BinId;
                x.IsReceived = true;
                x.IsPicked = true;
                x.IsMissing = false;
                x.IsTransferTransit = false;
                x.IsIssued = false;
                x.IsSold = false;
                x.ParentSerialId = null;
            });

            // All changed serial rows are saved in one call before any stock-card entries are
            // built.
            DataAccess.a_item_serial.UpdateMany(connection, result);

            // TransactionId looks up the picking serial for each item serial. Every serial was
            // checked above to be on this order before the serial rows were updated.
            var stockInList = result.Select(x => new TransactionModel()
            {
                ItemSerialId = x.ItemSerialId,
                ItemMasterId = x.ItemMasterId.Value,
                TransactionId = pckorder.a_picking_detail
                  .SelectMany(d => d.a_picking_serial)
                  .FirstOrDefault(s => s.ItemSerialId == x.ItemSerialId).PickingSerialId,
                Qty = 1,
                IsPickingSerial = true,
                IsInventoryTransaction = true,
                TransactionType = TransactionType.Picked,

                //warehouse location
                WarehouseId = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId,
                OriginBin = originBinIds[x.ItemSerialId],
                DestinationBin = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).BinId,
                OriginZone = x.a_bin.ZoneId,
                DestinationZone = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).ZoneId,
                OriginWarehouse = x.a_bin.a_zone.WarehouseId,
                DestinationWarehouse = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, x.a_item_master.ItemBrandId, true, false, false).a_zone.WarehouseId,

                //trans id
                Remark = pckorder.RefNo
            }).ToList();

            // One summary row per UOM and item pair; the bin comes from the first serial's brand.
            // For example, three serials of one item in one UOM give one row.
            var stockInSummary = result
                .GroupBy(x => new { x.ItemUomId, x.ItemMasterId })
                .Select(y => new SummaryModelSimple
                {
                    BinDetail = new BinDetailSimple()
                    {
                        BinId = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, y.FirstOrDefault().a_item_master.ItemBrandId, false, false, true).BinId,
                        ZoneId = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, y.FirstOrDefault().a_item_master.ItemBrandId, false, false, true).ZoneId,
                        WarehouseId = StandardHelper.GetStagingLocationByBrand(connection, requestBody.WarehouseId, warehouse.EntityId, y.FirstOrDefault().a_item_master.ItemBrandId, false, false, true).a_zone.WarehouseId
                    },
                    ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                    ItemUomId = y.FirstOrDefault().ItemUomId.Value
                })
                .ToList();

            var stockOutList = result.Select(x => new TransactionModel()
            {
                ItemSerialId = x.ItemSerialId,
                ItemMasterId = x.ItemMasterId.Value,
                TransactionId = pckorder.a_picking_detail
                  .SelectMany(d => d.a_picking_serial)
                  .FirstOrDefault(s => s.ItemSerialId == x.ItemSerialId).PickingSerialId,
                Qty = x.Qty,
                IsPickingSerial = true,
                IsInventoryTransaction = true,
                TransactionType = TransactionType.Picked,

                //warehouse location
                WarehouseId = requestBody.WarehouseId,

                OriginBin = originBinIds[x.ItemSerialId],
                DestinationBin = receivingStagingBin.BinId,
                OriginZone = x.a_bin.ZoneId,
                DestinationZone = receivingStagingBin.ZoneId,
                OriginWarehouse = x.a_bin.a_zone.WarehouseId,
                DestinationWarehouse = receivingStagingBin.a_zone.WarehouseId,

                //trans id
                Remark = pckorder.RefNo
            }).ToList();

            var stockOutSummary = result
                .GroupBy(x => new { x.ItemUomId, x.ItemMasterId })
                .Select(y => new SummaryModelSimple
                {
                    BinDetail = new BinDetailSimple()
                    {
                        BinId = issuanceStagingBin.BinId,
                        ZoneId = issuanceStagingBin.ZoneId,
                        WarehouseId = issuanceStagingBin.a_zone.WarehouseId
                    },
                    ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                    ItemUomId = y.FirstOrDefault().ItemUomId.Value
                })
                .ToList();

            // Stock-in and stock-out are both recorded under the PickingProcess document with this
            // order's id and RefNo.
            StockCard.StockIn(connection, userId, requestBody.WarehouseId, stockInList, stockInSummary, TransactionSrc.Document.PickingProcess, pckorder.PickingId, pckorder.RefNo);
            StockCard.StockOut(connection, userId, requestBody.WarehouseId, stockOutList, stockOutSummary, TransactionSrc.Document.PickingProcess, pckorder.PickingId, pckorder.RefNo);
            // Process runs after both sides are recorded, and the balance recomputation waits
            // until after it.
            StockCard.Process(connection, userId);

            // Balances are recomputed for the order's warehouse and the warehouses of both staging
            // bins; duplicates in this list are passed as they are.
            await StockCard.ProcessStockBalance(connection, compId, userId, pckorder.a_warehouse.EntityId, new List<int?> { pckorder.WarehouseId, receivingStagingBin.a_zone.WarehouseId, issuanceStagingBin.a_zone.WarehouseId }, null, true, null);

            //send to SAP
            try
            {
                // Only scans for warehouse id 14 are posted externally; for all other warehouses
                // the method ends after the stock updates.
                if (requestBody.WarehouseId == 14)
                {
                    ExternalApiCaller caller = new ExternalApiCaller();

                    // One detail line per ItemMasterId, with ScannedQty counting its serials. For
                    // example, three serials of item A and one of item B give lines with 3 and 1.
                    JsonDataClass.Dorvanix.SAP.DorvanixOutboundScanningJson body = new JsonDataClass.Dorvanix.SAP.DorvanixOutboundScanningJson()
                    {
                        WarehouseId = requestBody.WarehouseId,
                        DocType = pckorder.DocType,
                        OrderNumber = pckorder.RefNo,
                        ScannedDate = DateTime.Now,
                        Details = result
                            .GroupBy(i => i.ItemMasterId)
                            .Select(x => new JsonDataClass.Dorvanix.SAP.DorvanixOutboundScanningDetailJson
                            {
                                OrderLineNumber = pckorder.a_picking_detail.FirstOrDefault(o => o.a_order_detail.ItemMasterId == x.Key).a_order_detail.LineNo.ToString(), //try reference picking detail
                                ScannedQty = x.Count(),
                                Sku = StandardHelper.GetItemMaster((int)x.Key).Code,
                                UOM = StandardHelper.GetItemUom((int)x.FirstOrDefault().ItemUomId).Code,
                                CartonID = requestBody.Remark
                            }).ToList()
                    };

                    // Any exception from building or posting this body is caught below and
                    // dropped, so the stock changes already written stay in place.
                    await caller.PostOutboundScanning(connection, compId, userId, body);
                }
            }
            catch { }
        }

        /// <summary>
        /// Closes the picking step for the order named by RefNo. It only moves an order that
        /// already has Completed status on to PickedToStaging.
        /// </summary>
        public static void CompletePicking(DbConnection connection, Int64 userId, PickingProcessingJson requestBody)
        {
            // An unknown RefNo throws a plain Exception, while a wrong status throws
            // ApplicationException.
            var pckorder = DataAccess.a_picking.Where(connection, x => x.RefNo == requestBody.RefNo).FirstOrDefault()
                ?? throw new Exception("no data found");

            if (pckorder.PickingStatusId != (int)Status.Completed)
                throw new ApplicationException("picking still on progress, please pick or contact operation manager");

            // The full loaded entity is updated, with only its status changed.
            pckorder.PickingStatusId = (int)JsonDataClass.Enums.Transactions.PickingAndPackingStatus.PickedToStaging;

            DataAccess.a_picking.Update(connection, pckorder);
        }

        /// <summary>
        /// Copies each scanned serial's PickingStatusId onto its database row and stamps
        /// LastSyncedDate, working batch by batch.
        /// </summary>
        public static void SerialDetailUpdate(DbConnection connection, Int64 userId, PickingProcessingJson? requestBody)
        {
            // The list is shared by all batches, so each UpdateMany call also includes rows
            // gathered from earlier batches.
            List<a_item_serial> serialList = new List<a_item_serial>();

            foreach (var item in requestBody.BatchScanned)
            {
                // Packed serials are left out of the lookup, so their rows are never loaded or
                // changed here.
                var queries = item.Serials.Where(x => x.PickingStatusId != TransactionSrc.PickingProcessStatus.Packed).Select(z => z.ItemSerialInFO.ItemSerialId).ToList();

                var dbLine = DataAccess.a_item_serial.Where(connection, x => queries.Contains(x.ItemSerialId)).ToList();

                // A batch whose serials have no database rows triggers no update call.
                if (dbLine.Any())
                {
                    var i = 0;
                    foreach (var serial in item.Serials)
                    {
                        try
                        {
                            // Serials from the request are paired with database rows by
                            // ItemSerialId. Request serials marked Packed are excluded from dbLine.
                            var itemSerial = dbLine.FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialInFO.ItemSerialId);

                            // Request serials without a loaded row, including Packed ones, are
                            // passed over.
                            if (itemSerial != null)
                            {
                                itemSerial.PickingStatusId = serial.PickingStatusId;

                                itemSerial.LastSyncedDate = DateTime.Now;
                                serialList.Add(itemSerial);
                            }

                            i++;
                        }
                        catch { throw; }
                    }

                    DataAccess.a_item_serial.UpdateMany(connection, serialList);
                }
            }
        }

        /// <summary>
        /// Returns the picked serials for the order RefNo, grouped first by detail SequenceNo and
        /// then by batch number and expiry date.
        /// </summary>
        public static List<PickingProcessingJson> GetPickingBatchScanned(DbConnection connection, Int64 compId, string refNo, string filter, bool hasInterfaceId = false,bool isIHUB=false)
        {
            // Validation runs first, so an order that fails the check throws before any query.
            var (pckorder, _) = HardValidator.ValidatePickingOrder(connection, refNo, true);

            // The item-serial query is scoped to serials whose bin's warehouse belongs to entity
            // compId and carries the raw batch-tracking SQL; it is used below as the id set to
            // match.
            var queries = DataAccess.a_item_serial.Where(connection,x=>x.a_bin.a_zone.a_warehouse.EntityId==compId)
                              .SQLQuery($@"SELECT s.PickingSerialId FROM a_order_batch_tracking t
                                            INNER JOIN a_document_serial s ON t.Id = s.TransId
                                            WHERE t.Type = @Type AND t.RefNo = @RefNo;");

            // Only picking serials flagged IsPicked whose ItemSerialId is in that set are read. A
            // missing batch number takes a fixed default, so serials without one group together.
            var subquery = DataAccess.a_picking_serial.Where(connection, x => queries.Contains(x.ItemSerialId) && x.IsPicked == true)
                                .Select(y => new 
                                { 
                                    y.PickingSerialId, 
                                    y.a_picking_detail.SequenceNo,
                                    ov = y.OverScannedQty,
                                    scannedqty = (int)y.Qty,
                                    origbinid=y.a_item_serial.BinId,
                                    batchno = y.BatchNo??"H0TBA",
                                    expdate = y.ExpiryDate,
                                    y.a_item_serial.ItemSerialId
                                }).ToList();

            // Results are grouped by the detail's SequenceNo, which is returned as
            // PickingDetailId. Each per-serial Qty is OverScannedQty where it is set, else Qty,
            // and those are added per batch. SerialScanned lists only the serials in that batch.
            return subquery.GroupBy(x => x.SequenceNo).Select(y => new PickingProcessingJson()
            {
                PickingDetailId = y.Key,
                BatchScanned = y.Select(s => new BatchScannedJsonModel()
                {
                    ItemBatchNo = s.batchno ?? null,
                    ExpiredDate = s.expdate ?? null,
                    Qty = s.ov.HasValue ? (int)s.ov.Value : s.scannedqty,
                    OrigBinId = s.origbinid
                }).GroupBy(x => new { x.ExpiredDate, x.ItemBatchNo }).Select(z => new BatchScannedJsonModel()
                {
                    ItemBatchNo = z.Key.ItemBatchNo,
                    ExpiredDate = z.Key.ExpiredDate,
                    Qty = z.Sum(y => y.Qty),
                    OrigBinId = z.FirstOrDefault().OrigBinId,
                    SerialScanned = y.Where(s => s.batchno == z.Key.ItemBatchNo && s.expdate == z.Key.ExpiredDate).Select(s => new SerialScannedModel()
                    {
                        ScannedId = 0,
                        ItemSerialId = s.ItemSerialId,
                        Remark = null,
                        ScannedQty = s.ov.HasValue ? (int)s.ov.Value : s.scannedqty
                    }).ToList()
                }).ToList()
            }).ToList();
        }       
    }
}
