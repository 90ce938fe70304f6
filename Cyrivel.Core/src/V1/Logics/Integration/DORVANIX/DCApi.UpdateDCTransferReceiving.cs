/*
 * Receives an inbound DC message for one storer warehouse and records its serials as received.
 * After validating the header, it takes one of two paths. With a CyrivelReferenceNumber it
 * receives a transfer delivery order at its destination warehouse and logs discrepancies for
 * serials that were unpicked or never arrived. Otherwise it receives the serials of the receiving
 * document named by ExternRDOKey. Both paths fetch all EPCs once, check each detail line, move
 * accepted serials to the warehouse staging bin and collect the changes, transactions and summary
 * keys in lists. Only when no line produced an error are these written in one new transaction with
 * Dapper Plus bulk operations, followed by recomputed bin, zone and warehouse summaries, all under
 * a semaphore held for the whole body.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.DC;
using Polly;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class DCApi
    {
        #region Transfer Receiving
        /// <summary>
        /// Returns a response whose responseDetail holds either one entry per problem found, or a
        /// single success or failure entry after saving. Exceptions raised inside the guarded body
        /// are caught and turned into a failure entry, so callers must inspect the Success flags
        /// rather than rely on exceptions. The logger receives both progress messages and exception
        /// logs.
        /// </summary>
        public async Task<JsonDetailedResponse> UpdateDCTransferReceiving(int compId, int userId, DorvanixDcInboundJson record, V2.Helpers.LogHelper logger)
        {
            // resp collects every entry of the call; an empty responseDetail at each checkpoint
            // below means all checks so far have passed.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            // This context serves the header lookups and the loaded entities whose navigation
            // properties, such as order details, serials, bins and zones, are read later while it
            // is open. In the transfer branch its connection also carries the bulk writes.
            using (var db = new CyrivelDataEntities())
            {
                // The semaphore is acquired before the try, so the finally releases it only when
                // this call actually holds it. Every early return below still passes through that
                // finally.
                await _semaphoreForUpdateDCTransferReceiving.WaitAsync();
                try
                {
                    // Catches any exception from validation or saving that no deeper handler deals
                    // with and turns it into a failure entry, so the method returns a response
                    // instead of throwing.
                    try
                    {
                        #region Validation
                        #region Json Payload
                        // A null payload is logged and answered at once, before any property of
                        // record is read.
                        if (record == null)
                        {
                            resp.responseDetail.Add(new DetailedResponseFormat() { Success = false, Message = "No data!" });
                            await logger.LogAsync(compId, "UpdateDCTransferReceiving", "No data!");
                            return resp;
                        }
                        // Both header fields are checked before returning, so a caller sees every
                        // missing field in one response, and processing stops before any database
                        // query.
                        if (string.IsNullOrEmpty(record.ExternRDOKey))
                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = "Error! ExternRDOKey cannot be empty!" });
                        if (string.IsNullOrEmpty(record.StorerKey))
                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = "Error! StorerKey cannot be empty!" });
                        if (resp.responseDetail.Count > 0)
                            return resp;
                        #endregion
                        // StorerKey selects the receiving warehouse. Every later lookup, staging
                        // bin, transaction and summary in this call is tied to this warehouse.
                        var existWarehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.Code.Equals(record.StorerKey, StringComparison.OrdinalIgnoreCase));
                        if (existWarehouse == null)
                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = "Error! Invalid StorerKey!" });
                        // An unknown storer and an empty Details list are reported together, and
                        // either one stops processing.
                        if (!record.Details.Any())
                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = "Error! Details is empty!" });
                        if (resp.responseDetail.Count > 0)
                            return resp;
                        #endregion
                        // A Cyrivel reference number selects inter-warehouse transfer receiving.
                        // Without one, the ExternRDOKey is treated as a purchase receipt
                        // reference.
                        if (!string.IsNullOrWhiteSpace(record.CyrivelReferenceNumber))
                        {
                            #region CERI TT370
                            #region Saving
                            // The delivery order must carry the reference number, belong to a
                            // transfer order and have this storer's warehouse as its destination.
                            // A matching reference on a non-transfer order or for another
                            // destination is reported as not found.
                            var existDO = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryRefNo == record.CyrivelReferenceNumber && s.a_order.IsTransfer && s.a_order.DestinationWarehouseId == existWarehouse.WarehouseId);
                            if (existDO == null)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = $"Error! Order [{record.CyrivelReferenceNumber}] not found!" });
                                return resp;
                            }
                            // A delivery order already marked received is rejected as a whole, so
                            // a second message for it receives nothing.
                            if (existDO.IsReceived)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = $"Error! Order [{record.ExternRDOKey}] is received!" });
                                return resp;
                            }
                            if (resp.responseDetail.Count > 0)
                                return resp;
                            // The bulk writes below go through the lookup context's own underlying
                            // connection, and this using disposes that connection when the
                            // transfer branch ends.
                            using (var connection = db.Database.Connection)
                            {
                                // Validation only fills these lists; nothing is written unless the
                                // whole message passes. They hold the serials to update, the
                                // origin and destination summary keys, the two kinds of serial
                                // transactions, picking serials created for unexpected EPCs, and
                                // discrepancy logs for delivery-order serials that were shipped
                                // but not received.
                                List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
                                List<SummaryModelSimple> dapperOriginBinSummaries = new List<SummaryModelSimple>();
                                List<SummaryModelSimple> dapperDestBinSummaries = new List<SummaryModelSimple>();
                                List<TransactionModel> dapperSerialTransactions = new List<TransactionModel>();
                                List<TransactionModel> dapperSerialTransactionsForDiscrepancyAutoIssuance = new List<TransactionModel>();
                                List<a_picking_serial> dapperInvalidPickingSerials = new List<a_picking_serial>();
                                List<a_discrepancy_log> dapperDiscrepancyLog = new List<a_discrepancy_log>();
                                // The staging bin of the storer's warehouse becomes the new bin of
                                // every received serial. It is also the bin whose summaries are
                                // recomputed as destination.
                                a_bin destReceivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(existWarehouse.WarehouseId);
                                // All EPCs of the message are fetched in one call and indexed by
                                // EncodedEPC. Only active serials that have an EncodedEPC are
                                // kept, and for a repeated EPC the first serial returned wins.
                                List<a_item_serial> stk = await GetItemSerialByEPC(record.Details.Select(s => s.EPC).ToList(), false, false);
                                var itemSerials = new Dictionary<string, a_item_serial>();
                                foreach (var s in stk)
                                {
                                    if (s != null && s.IsActive && !string.IsNullOrEmpty(s.EncodedEPC) && !itemSerials.ContainsKey(s.EncodedEPC))
                                    {
                                        itemSerials.Add(s.EncodedEPC, s);
                                    }
                                }
                                // The delivery order's details and their serials are read into
                                // lists once. existDOSerial is the flat set of every
                                // delivery-order serial across all details; it is searched for
                                // each line and again after the loop.
                                var order = existDO.a_order;
                                var existDODetail = existDO.a_delivery_order_detail.ToList();
                                var existDOSerial = existDODetail.SelectMany(s => s.a_delivery_order_serial).ToList();
                                int lineNo = 0;
                                foreach (GRNDetails item in record.Details)
                                {
                                    lineNo++;
                                    // In this branch valid_int only checks that ExternLineNo is
                                    // numeric; the matching below uses the raw string.
                                    int valid_int = 9999;
                                    if (string.IsNullOrEmpty(item.ExternLineNo))
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! ExternLineNo cannot be empty! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    else if (!int.TryParse(item.ExternLineNo, out valid_int))
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! Invalid ExternLineNo! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    // The line is matched against the order's details by
                                    // ExternLineNo text, not against the delivery-order details. A
                                    // missing match is recorded, but the EPC checks below still
                                    // run for that line, so one line can report several errors.
                                    var existDODetails = order.a_order_detail.FirstOrDefault(s => s.ExternLineNo == item.ExternLineNo);
                                    if (existDODetails == null)
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! ExternLineNo does not exist in specified DO! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    // The incoming EPC is upper-cased before the lookup, so it
                                    // matches only serials whose EncodedEPC is stored in upper
                                    // case. A line whose EPC matches no indexed serial is
                                    // reported as not found.
                                    if (!itemSerials.TryGetValue(item.EPC.ToUpper(), out a_item_serial existSerial))
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC not found! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    else
                                    {
                                        if (existSerial == null)
                                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC not found! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                        else
                                        {
                                            // The status is computed once from the serial's flags
                                            // before any of them are changed for this line, and it
                                            // drives the duplicate-receipt checks below.
                                            var existSerialStatus = GetItemSerialStatus(existSerial);

                                            if (!existSerial.IsActive)
                                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is deactivated! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                            else
                                            {
                                                // The picked and already-received checks apply only
                                                // when the serial's bin is already in the
                                                // destination warehouse. The same statuses elsewhere
                                                // fall through and are handled below, where stock
                                                // held in another warehouse is auto-issued from
                                                // there. continue skips the remaining checks for
                                                // this line.
                                                if (existSerialStatus == ItemSerialStatus.Picked && existSerial.a_bin.a_zone.WarehouseId == order.DestinationWarehouseId)
                                                {
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is picked for delivery! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                    continue;
                                                }
                                                else if ((existSerialStatus == ItemSerialStatus.Received || existSerialStatus == ItemSerialStatus.MissingFromStockTake) && existSerial.a_bin.a_zone.WarehouseId == order.DestinationWarehouseId)
                                                {
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC has already been received! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                    continue;
                                                }
                                                // Disposal and write-off states block receipt
                                                // wherever the serial is. They are tested in this
                                                // order, so a serial carrying several of these flags
                                                // reports the first match.
                                                if (existSerial.IsDisposalTransit)
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is being disposed in transit! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                else if (existSerial.IsDisposed)
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is disposed! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                else if (existSerial.IsWriteOffTransit)
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is being written off in transit! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                else if (existSerial.IsWriteOff)
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is written-off! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                else
                                                {
                                                    // The serial's item master must equal the order
                                                    // line's item master. The check is skipped when the
                                                    // line number matched no order detail, because that
                                                    // error is already recorded.
                                                    if (existDODetails != null && existSerial.ItemMasterId != existDODetails.ItemMasterId)
                                                    {
                                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC's article no. does not match with PO line's article no.! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                        continue;
                                                    }
                                                    // A serial counts as shipped on this delivery order
                                                    // only if an active picking serial on it points to
                                                    // the same EPC. This comparison uses item.EPC as
                                                    // sent, without the upper-casing applied for the
                                                    // dictionary lookup.
                                                    var existDOSerialLine = existDOSerial.Find(s => s.a_picking_serial.a_item_serial.EncodedEPC == item.EPC && s.a_picking_serial.IsActive);
                                                    // No matching delivery-order serial means the EPC
                                                    // arrived without being picked on this order. It is
                                                    // still received, but recorded as an invalid picked
                                                    // serial with a discrepancy log.
                                                    if (existDOSerialLine == null)
                                                    {
                                                        #region invalid picked serials
                                                        // The quantity is charged to the delivery-order
                                                        // detail that has the same item master and unit of
                                                        // measure as the serial.
                                                        var existDOSerialDetail = existDODetail.Find(s => s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId);
                                                        // ReceivedQty is raised before the limit check. For
                                                        // example, Qty 10 with ReceivedQty 10 and a serial
                                                        // Qty of 1 gives 11, and the line fails. This
                                                        // in-memory increment is never saved, because any
                                                        // error skips the write step.
                                                        existDOSerialDetail.ReceivedQty += existSerial.Qty;
                                                        if (existDOSerialDetail.ReceivedQty > existDOSerialDetail.Qty)
                                                        {
                                                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! The qty of EPC exceeds the allowed inbound order qty. (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                            continue;
                                                        }
                                                        // The new picking serial is attached to the first
                                                        // picking detail of the matched order detail.
                                                        var existPickingDetail = existDODetails.a_picking_detail.FirstOrDefault();
                                                        // One new picking serial carries a received
                                                        // delivery-order serial, which in turn carries a
                                                        // discrepancy log. The three rows are inserted as a
                                                        // chain so that generated ids pass from parent to
                                                        // child.
                                                        dapperInvalidPickingSerials.Add(new a_picking_serial
                                                        {
                                                            PickingDetailId = existPickingDetail.PickingDetailId,
                                                            ItemSerialId = existSerial.ItemSerialId,
                                                            Qty = existSerial.Qty,
                                                            ReceivingContainer = item.CartonId,
                                                            IsReceivedInvalid = true,
                                                            IsActive = true,
                                                            IsPicked = true,
                                                            IsIssuedDO = true,
                                                            IsIssued = true,
                                                            CreatedBy = userId,
                                                            CreatedDate = DateTime.Now,
                                                            PickedBy = userId,
                                                            PickedDate = DateTime.Now,
                                                            IssuedDOBy = userId,
                                                            IssuedDODate = DateTime.Now,
                                                            IssuedBy = userId,
                                                            IssuedDate = DateTime.Now,
                                                            a_delivery_order_serial = new List<a_delivery_order_serial>
                                                            {
                                                                new a_delivery_order_serial
                                                                {
                                                                    // PickingSerialId of this row is not known yet. The
                                                                    // picking-serial AfterAction on the bulk context
                                                                    // fills it in during insert.
                                                                    DeliveryOrderDetailId = existDOSerialDetail.DeliveryOrderDetailId,
                                                                    IsReceived = true,
                                                                    ReceivedBy = userId,
                                                                    ReceivedDate = DateTime.Now,
                                                                    a_discrepancy_log = new List<a_discrepancy_log>
                                                                    {
                                                                        new a_discrepancy_log
                                                                        {
                                                                            // Status is taken from the serial before the flag
                                                                            // changes below, so the log records the state in
                                                                            // which the EPC arrived.
                                                                            Operation = "Inbound",
                                                                            Description = "Item Received in Wrong Order",
                                                                            ItemSerialId = existSerial.ItemSerialId,
                                                                            ItemMasterId = (int)existSerial.ItemMasterId,
                                                                            Status = FormatHelper.GetEnumDescription(GetItemSerialStatus(existSerial)),
                                                                            OriginWarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                                                            IsActive = true,
                                                                            WarehouseId = (int)order.DestinationWarehouseId,
                                                                            CreatedBy = userId,
                                                                            CreatedDate = DateTime.Now,
                                                                            Remark = existDO.DeliveryRefNo
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        });
                                                        #endregion
                                                        // The serial's current bin is recorded as an origin
                                                        // summary key before BinId is changed, so that bin's
                                                        // counts are recomputed after the move. Each bin,
                                                        // item master and unit-of-measure triple is added
                                                        // only once.
                                                        if (dapperOriginBinSummaries.Find(s => s.BinDetail.BinId == existSerial.a_bin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                                                            dapperOriginBinSummaries.Add(new SummaryModelSimple
                                                            {
                                                                BinDetail = new BinDetailSimple { BinId = existSerial.a_bin.BinId, ZoneId = existSerial.a_bin.a_zone.ZoneId, WarehouseId = existSerial.a_bin.a_zone.WarehouseId },
                                                                ItemMasterId = (int)existSerial.ItemMasterId,
                                                                ItemUomId = (int)existSerial.ItemUomId
                                                            });
                                                        // A serial still sitting as received stock in
                                                        // another warehouse gets a negative
                                                        // DiscrepancyAutoIssuance transaction at that
                                                        // warehouse; this means it is not in transfer
                                                        // transit and not issued, sold or written off. For
                                                        // example, a serial of Qty 1 posts -1 there.
                                                        if (existSerial.a_bin.a_zone.WarehouseId != order.DestinationWarehouseId && !existSerial.IsTransferTransit && !existSerial.IsIssued && existSerial.IsReceived && !existSerial.IsSold && !existSerial.IsWriteOff)
                                                        {
                                                            dapperSerialTransactionsForDiscrepancyAutoIssuance.Add(new TransactionModel()
                                                            {
                                                                ItemSerialId = existSerial.ItemSerialId,
                                                                ItemMasterId = existSerial.ItemMasterId,
                                                                Qty = existSerial.Qty * -1,
                                                                WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                                                TransactionType = JsonDataClass.TransactionType.DiscrepancyAutoIssuance,
                                                                Remark = order.RefNo,
                                                                IsPickingSerial = true
                                                            });
                                                        }
                                                        // The serial is moved to the staging bin and its
                                                        // flags are reset to plain received stock. These
                                                        // changes stay in memory and are bulk-updated only
                                                        // if the whole message passes.
                                                        existSerial.BinId = destReceivingBin.BinId;
                                                        existSerial.IsReceived = true;
                                                        existSerial.IsIssued = false;
                                                        existSerial.IsTransferTransit = false;
                                                        existSerial.IsPicked = false;
                                                        existSerial.ReceivedBy = userId;
                                                        // An existing ReceivedDate is kept, while ReceivedBy
                                                        // is set to the current user in either case.
                                                        existSerial.ReceivedDate = existSerial.ReceivedDate == null ? DateTime.Now : existSerial.ReceivedDate;
                                                        existSerial.ReservedDatetime3 = DateTime.Now;
                                                        existSerial.IsSold = false;
                                                        existSerial.IsMissing = false;
                                                        dapperItemSerial.Add(existSerial);
                                                        // The staging bin is recorded once per item master
                                                        // and unit of measure as a destination summary key.
                                                        if (dapperDestBinSummaries.Find(s => s.BinDetail.BinId == destReceivingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                                                            dapperDestBinSummaries.Add(new SummaryModelSimple
                                                            {
                                                                BinDetail = new BinDetailSimple { BinId = destReceivingBin.BinId, ZoneId = destReceivingBin.a_zone.ZoneId, WarehouseId = destReceivingBin.a_zone.WarehouseId },
                                                                ItemMasterId = (int)existSerial.ItemMasterId,
                                                                ItemUomId = (int)existSerial.ItemUomId
                                                            });
                                                        // The positive TransferReceiving transaction is
                                                        // booked at the storer's warehouse with the delivery
                                                        // reference as its remark. On this path it carries
                                                        // no TransactionId.
                                                        dapperSerialTransactions.Add(new TransactionModel()
                                                        {
                                                            ItemSerialId = existSerial.ItemSerialId,
                                                            ItemMasterId = existSerial.ItemMasterId,
                                                            Qty = existSerial.Qty,
                                                            WarehouseId = existWarehouse.WarehouseId,
                                                            TransactionType = JsonDataClass.TransactionType.TransferReceiving,
                                                            Remark = existDO.DeliveryRefNo,
                                                            IsDeliveryOrderSerial = true
                                                        });
                                                    }
                                                    else
                                                    {
                                                        // An EPC whose delivery-order serial is already
                                                        // received is an error, and that error also blocks
                                                        // the whole message from being saved.
                                                        if (existDOSerialLine.IsReceived)
                                                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC already received! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                        else
                                                        {
                                                            // The existing delivery-order serial is marked
                                                            // received, and the receiving carton is stored on
                                                            // its picking serial as Container.
                                                            existDOSerialLine.IsReceived = true;
                                                            existDOSerialLine.ReceivedBy = userId;
                                                            existDOSerialLine.ReceivedDate = DateTime.Now;
                                                            existDOSerialLine.a_picking_serial.Container = item.CartonId;
                                                            // ReceivedQty on the serial's own delivery-order
                                                            // detail is raised before the check, as on the
                                                            // invalid path. Exceeding Qty records an error and
                                                            // skips the rest of the line.
                                                            existDOSerialLine.a_delivery_order_detail.ReceivedQty += existSerial.Qty;
                                                            if (existDOSerialLine.a_delivery_order_detail.ReceivedQty > existDOSerialLine.a_delivery_order_detail.Qty)
                                                            {
                                                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! The qty of EPC exceeds the allowed receiving order qty. (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                                continue;
                                                            }
                                                            // This follows the same auto-issuance rule as the
                                                            // invalid path, but here the transaction points at
                                                            // the existing picking serial through TransactionId.
                                                            if (existSerial.a_bin.a_zone.WarehouseId != order.DestinationWarehouseId && 
                                                                !existSerial.IsTransferTransit && !existSerial.IsIssued && existSerial.IsReceived && !existSerial.IsSold && !existSerial.IsWriteOff)
                                                            {
                                                                dapperSerialTransactionsForDiscrepancyAutoIssuance.Add(new TransactionModel()
                                                                {
                                                                    ItemSerialId = existSerial.ItemSerialId,
                                                                    ItemMasterId = existSerial.ItemMasterId,
                                                                    Qty = existSerial.Qty * -1,
                                                                    WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                                                    TransactionType = JsonDataClass.TransactionType.DiscrepancyAutoIssuance,
                                                                    TransactionId = existDOSerialLine.PickingSerialId,
                                                                    IsPickingSerial = true,
                                                                    Remark = order.RefNo
                                                                });
                                                            }
                                                            if (dapperOriginBinSummaries.Find(s => s.BinDetail.BinId == existSerial.a_bin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                                                                dapperOriginBinSummaries.Add(new SummaryModelSimple
                                                                {
                                                                    BinDetail = new BinDetailSimple { BinId = existSerial.a_bin.BinId, ZoneId = existSerial.a_bin.a_zone.ZoneId, WarehouseId = existSerial.a_bin.a_zone.WarehouseId },
                                                                    ItemMasterId = (int)existSerial.ItemMasterId,
                                                                    ItemUomId = (int)existSerial.ItemUomId
                                                                });
                                                            // The same move to the staging bin and the same flag
                                                            // reset as on the invalid path.
                                                            existSerial.BinId = destReceivingBin.BinId;
                                                            existSerial.IsReceived = true;
                                                            existSerial.IsIssued = false;
                                                            existSerial.IsTransferTransit = false;
                                                            existSerial.IsPicked = false;
                                                            // Here ReceivedBy and ReceivedDate are set together,
                                                            // and only when the serial has never been received.
                                                            if (existSerial.ReceivedDate == null)
                                                            {
                                                                existSerial.ReceivedBy = userId;
                                                                existSerial.ReceivedDate = DateTime.Now;
                                                            }
                                                            existSerial.ReservedDatetime3 = DateTime.Now;
                                                            existSerial.IsSold = false;
                                                            existSerial.IsMissing = false;
                                                            dapperItemSerial.Add(existSerial);
                                                            if (dapperDestBinSummaries.Find(s => s.BinDetail.BinId == destReceivingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                                                                dapperDestBinSummaries.Add(new SummaryModelSimple
                                                                {
                                                                    BinDetail = new BinDetailSimple { BinId = destReceivingBin.BinId, ZoneId = destReceivingBin.a_zone.ZoneId, WarehouseId = destReceivingBin.a_zone.WarehouseId },
                                                                    ItemMasterId = (int)existSerial.ItemMasterId,
                                                                    ItemUomId = (int)existSerial.ItemUomId
                                                                });
                                                            // The TransferReceiving transaction is linked to the
                                                            // existing delivery-order serial through its id.
                                                            dapperSerialTransactions.Add(new TransactionModel()
                                                            {
                                                                ItemSerialId = existSerial.ItemSerialId,
                                                                ItemMasterId = existSerial.ItemMasterId,
                                                                Qty = existSerial.Qty,
                                                                WarehouseId = existWarehouse.WarehouseId,
                                                                TransactionType = JsonDataClass.TransactionType.TransferReceiving,
                                                                TransactionId = existDOSerialLine.DeliveryOrderSerialId,
                                                                Remark = existDO.DeliveryRefNo,
                                                                IsDeliveryOrderSerial = true
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // Nothing is written unless every line passed. A single error
                                // entry leaves all in-memory changes unsaved, and the collected
                                // errors are returned.
                                if (resp.responseDetail.Count == 0)
                                {
                                    // Marking the delivery order received here makes any later
                                    // message for it fail the received check above.
                                    existDO.IsReceived = true;
                                    existDO.ReceivedBy = userId;
                                    existDO.ReceivedDate = DateTime.Now;
                                    // After the loop, any active delivery-order serial not yet
                                    // marked received was shipped but is absent from this message.
                                    // Each one gets exactly one discrepancy log, because the two
                                    // conditions below are exact complements of each other.
                                    foreach (var deliverySerial in existDOSerial.Where(s => !s.IsReceived && s.a_picking_serial.IsActive))
                                    {
                                        var serial = deliverySerial.a_picking_serial.a_item_serial;
                                        // A serial that is no longer in transfer transit, or is in
                                        // transit but now binned outside the origin warehouse, was
                                        // handled elsewhere. Only a log with a null Status is
                                        // written, and the serial itself is left unchanged.
                                        if (!serial.IsTransferTransit || (serial.IsTransferTransit && serial.a_bin.a_zone.WarehouseId != order.WarehouseId))
                                        {
                                            dapperDiscrepancyLog.Add(new a_discrepancy_log
                                            {
                                                DeliveryOrderSerialId = deliverySerial.DeliveryOrderSerialId,
                                                Operation = "Inbound",
                                                Description = "Item Processed Elsewhere",
                                                ItemSerialId = serial.ItemSerialId,
                                                ItemMasterId = (int)serial.ItemMasterId,
                                                Status = null,
                                                OriginWarehouseId = order.WarehouseId,
                                                IsActive = true,
                                                WarehouseId = (int)order.DestinationWarehouseId,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                Remark = existDO.DeliveryRefNo
                                            });
                                        }
                                        else if (serial.IsTransferTransit && serial.a_bin.a_zone.WarehouseId == order.WarehouseId)
                                        {
                                            // A serial still in transit and still binned in the
                                            // origin warehouse is flagged missing and added to the
                                            // serial update. Its log records the status computed
                                            // after that flag is set, together with its origin
                                            // warehouse.
                                            serial.IsMissing = true;
                                            dapperItemSerial.Add(serial);
                                            dapperDiscrepancyLog.Add(new a_discrepancy_log
                                            {
                                                DeliveryOrderSerialId = deliverySerial.DeliveryOrderSerialId,
                                                Operation = "Inbound",
                                                Description = "Item Not Received",
                                                ItemSerialId = serial.ItemSerialId,
                                                ItemMasterId = (int)serial.ItemMasterId,
                                                Status = FormatHelper.GetEnumDescription(GetItemSerialStatus(serial)),
                                                OriginWarehouseId = serial.a_bin.a_zone.WarehouseId,
                                                IsActive = true,
                                                WarehouseId = (int)order.DestinationWarehouseId,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                Remark = existDO.DeliveryRefNo
                                            });
                                        }
                                    }
                                    try
                                    {
                                        // The save runs with a five-minute timeout and
                                        // ReadCommitted isolation; exceeding the timeout aborts
                                        // the transaction.
                                        var options = new TransactionOptions()
                                        {
                                            Timeout = TimeSpan.FromMinutes(5),
                                            IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted // Default: Serializable
                                        };
                                        // RequiresNew starts a transaction independent of any
                                        // ambient one. Async flow is enabled so the ambient
                                        // transaction follows the awaits inside the scope. Leaving
                                        // the scope without Complete rolls the work back.
                                        using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
                                        {
                                            // Entity mappings apply to this context only. Identity
                                            // writes each generated key back into its entity after
                                            // an insert or merge, which the AfterAction handlers
                                            // below rely on.
                                            using (var context = new DapperPlusContext(connection))
                                            {
                                                // The discrepancy logs of new delivery-order serials
                                                // get their parent id from the delivery-order serial
                                                // AfterAction below once it has been generated.
                                                context.Entity<a_discrepancy_log>().Identity(log => log.DiscrepancyLogId);
                                                context.Entity<a_delivery_order_serial>().Identity(serial => serial.DeliveryOrderSerialId).Ignore(delSerial => delSerial.a_discrepancy_log).AfterAction((DapperPlusActionKind ActionType, a_delivery_order_serial delSerial) => {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        delSerial.a_discrepancy_log.ToList().ForEach(dscLog =>
                                                        {
                                                            dscLog.DeliveryOrderSerialId = delSerial.DeliveryOrderSerialId;
                                                        });
                                                    }
                                                });
                                                // Ignore keeps the child collection out of the
                                                // column mapping. AfterAction copies the new
                                                // PickingSerialId into the picking serial's
                                                // delivery-order serials, so the chained insert
                                                // writes them with the correct parent id.
                                                context.Entity<a_picking_serial>().Identity(pckSerial => pckSerial.PickingSerialId).Ignore(pckSerial => pckSerial.a_delivery_order_serial).AfterAction((DapperPlusActionKind ActionType, a_picking_serial pckSerial) => {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        pckSerial.a_delivery_order_serial.ToList().ForEach(dserial =>
                                                        {
                                                            dserial.PickingSerialId = pckSerial.PickingSerialId;
                                                            dserial.a_picking_serial = pckSerial;
                                                        });
                                                    }
                                                });
                                                // Summary and summary-log tables are mapped by class
                                                // name. Each summary's AfterAction copies its
                                                // generated id into its logs, so AlsoBulkMerge
                                                // writes the logs against the right summary.
                                                context.Entity<a_warehouse_summary_log>().Table(nameof(a_warehouse_summary_log)).Identity(x => x.WarehouseSummaryLogId);
                                                context.Entity<a_warehouse_summary>().Table(nameof(a_warehouse_summary)).Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                                                {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_warehouse_summary_log.ToList().ForEach(s =>
                                                        {
                                                            s.WarehouseSummaryId = x.WarehouseSummaryId;
                                                        });
                                                    }
                                                });
                                                context.Entity<a_zone_summary_log>().Table(nameof(a_zone_summary_log)).Identity(x => x.ZoneSummaryLogId);
                                                context.Entity<a_zone_summary>().Table(nameof(a_zone_summary)).Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((DapperPlusActionKind ActionType, a_zone_summary x) =>
                                                {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_zone_summary_log.ToList().ForEach(s =>
                                                        {
                                                            s.ZoneSummaryId = x.ZoneSummaryId;
                                                        });
                                                    }
                                                });
                                                context.Entity<a_bin_summary_log>().Table(nameof(a_bin_summary_log)).Identity(x => x.BinSummaryLogId);
                                                context.Entity<a_bin_summary>().Table(nameof(a_bin_summary)).Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((DapperPlusActionKind ActionType, a_bin_summary x) =>
                                                {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_bin_summary_log.ToList().ForEach(s =>
                                                        {
                                                            s.BinSummaryId = x.BinSummaryId;
                                                        });
                                                    }
                                                });
                                                // The delivery order's header, details and existing
                                                // serials are updated first. Then the invalid
                                                // picking-serial chain is inserted, then the
                                                // discrepancy logs, and finally the serial rows, all
                                                // through DapperExtensions.pipeline.
                                                DapperExtensions.pipeline.Execute(() =>
                                                {
                                                    context.BulkUpdate(existDO)
                                                        .ThenBulkUpdate(s => s.a_delivery_order_detail)
                                                        .ThenBulkUpdate(s => s.a_delivery_order_serial);
                                                    // The insert order of picking serial, then
                                                    // delivery-order serial, then discrepancy log
                                                    // matters: each level's AfterAction supplies the
                                                    // foreign key that the next level needs.
                                                    if (dapperInvalidPickingSerials.Count > 0)
                                                        context.BulkInsert(dapperInvalidPickingSerials)
                                                            .ThenBulkInsert(s => s.a_delivery_order_serial)
                                                            .ThenBulkInsert(s => s.a_discrepancy_log);
                                                    if (dapperDiscrepancyLog.Count > 0)
                                                        context.BulkInsert(dapperDiscrepancyLog);
                                                    context.BulkUpdate(dapperItemSerial);
                                                });
                                                // Each transaction batch gets its own 17-digit
                                                // timestamp string down to milliseconds.
                                                // Auto-issuances at the old warehouses are posted
                                                // before the receipts.
                                                if (dapperSerialTransactionsForDiscrepancyAutoIssuance.Count > 0)
                                                    InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForDiscrepancyAutoIssuance, userId, connection, context);
                                                if (dapperSerialTransactions.Count > 0)
                                                    InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions, userId, connection, context);
                                                // Summaries are recomputed after the serial rows are
                                                // written, so counts read through the same
                                                // connection reflect the moved serials. A failure
                                                // here logs the affected summary keys and is
                                                // rethrown, so the scope is never completed.
                                                try
                                                {
                                                    var destinationInventory = new InventorySummary();
                                                    // Bin summaries are counted for the recorded keys
                                                    // first, then zone summaries are built from bins and
                                                    // warehouse summaries from zones. That bin, zone,
                                                    // warehouse order has to be kept.
                                                    destinationInventory.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperDestBinSummaries, connection);
                                                    if (destinationInventory.BinSummaryList.Any())
                                                    {
                                                        context.BulkMerge(destinationInventory.BinSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                                    }
                                                    destinationInventory.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperDestBinSummaries, connection).ConfigureAwait(false);
                                                    if (destinationInventory.ZoneSummaryList.Any())
                                                    {
                                                        context.BulkMerge(destinationInventory.ZoneSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                                    }
                                                    destinationInventory.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperDestBinSummaries, connection).ConfigureAwait(false);
                                                    if (destinationInventory.WarehouseSummaryList.Any())
                                                    {
                                                        context.BulkMerge(destinationInventory.WarehouseSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                                    }
                                                    // The origin bins, where the serials came from, are
                                                    // recomputed the same way when any were recorded.
                                                    if (dapperOriginBinSummaries.Count > 0)
                                                    {
                                                        var originInventory = new InventorySummary();
                                                        originInventory.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperOriginBinSummaries, connection);
                                                        if (originInventory.BinSummaryList.Any())
                                                        {
                                                            context.BulkMerge(originInventory.BinSummaryList)
                                                            .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                                        }
                                                        originInventory.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperOriginBinSummaries, connection).ConfigureAwait(false);
                                                        if (originInventory.ZoneSummaryList.Any())
                                                        {
                                                            context.BulkMerge(originInventory.ZoneSummaryList)
                                                                .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                                        }
                                                        originInventory.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperOriginBinSummaries, connection).ConfigureAwait(false);
                                                        if (originInventory.WarehouseSummaryList.Any())
                                                        {
                                                            context.BulkMerge(originInventory.WarehouseSummaryList)
                                                                .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                                        }
                                                    }
                                                }
                                                catch (Exception exception)
                                                {
                                                    // Each non-empty key list is handed to the logger
                                                    // together with the exception before the exception
                                                    // propagates.
                                                    if (dapperDestBinSummaries.Any())
                                                    {
                                                        logger.LogUpdateSummaryException(exception, dapperDestBinSummaries);
                                                    }
                                                    if (dapperOriginBinSummaries.Any())
                                                    {
                                                        logger.LogUpdateSummaryException(exception, dapperOriginBinSummaries);
                                                    }
                                                    throw;
                                                }
                                            }
                                            // The success entry is added, and Complete is called,
                                            // only after all writes and summary merges have
                                            // finished without an exception.
                                            resp.responseDetail.Add(new DetailedResponseFormat() { Success = true, Message = $"RDO for document [{record.CyrivelReferenceNumber}] updated successfully!" });
                                            scope.Complete();
                                        }
                                        // Success is logged after the scope has been disposed, and
                                        // it is logged under the ExternRDOKey.
                                        await logger.LogAsync(compId, "UpdateDCTransferReceiving", "Dorvanix DC RDO Updated Successfully [" + record.ExternRDOKey + "]");
                                    }
                                    catch (Exception ex)
                                    {
                                        // A save failure is sent to the logger and to Serilog,
                                        // with the exception message and the destructured
                                        // exception attached. The caller gets a failure entry
                                        // instead of an exception.
                                        logger.ExceptionLog(compId, "UpdateDCTransferReceiving", ex);
                                        Serilog.Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                                        .ForContext("ExceptionMessage2", ex, true)
                                        .Error(ex, "RDO: {RefNo1} hit an exception error", record.CyrivelReferenceNumber);
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Success = false, Message = $"Error! RDO for document [{record.CyrivelReferenceNumber}] could not be updated!" });
                                    }
                                }
                            }
                            #endregion
                            #endregion
                        }
                        else
                        {
                            #region Saving
                            // The receiving document is found by an exact match of ReceivingRefNo
                            // against ExternRDOKey.
                            var existReceiving = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == record.ExternRDOKey);
                            if (existReceiving == null)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = $"Error! Order [{record.ExternRDOKey}] not found!" });
                                return resp;
                            }
                            // A receiving document that is already received or closed is rejected
                            // before any line is examined.
                            if (existReceiving.IsReceived || existReceiving.IsClosed)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = $"Error! Order ({record.ExternRDOKey}) already received/closed" });
                                return resp;
                            }
                            if (existReceiving.IsClosed)
                            {
                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = "Header", Success = false, Message = $"Error! Order ({record.ExternRDOKey}) already received/closed" });
                                return resp;
                            }
                            // This branch writes through the connection of a second, separate
                            // context, not the one used for the lookups.
                            using (var connection = new CyrivelDataEntities().Database.Connection)
                            {
                                // In this branch dapperDestBinSummaries collects the old bins of
                                // serials arriving from another warehouse, while
                                // dapperOriginBinSummaries collects the staging bin that serials
                                // move into.
                                List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
                                List<SummaryModelSimple> dapperDestBinSummaries = new List<SummaryModelSimple>();
                                List<SummaryModelSimple> dapperOriginBinSummaries = new List<SummaryModelSimple>();
                                List<TransactionModel> dapperSerialTransactions = new List<TransactionModel>();
                                List<TransactionModel> dapperSerialTransactionsForDiscrepancyAutoIssuance = new List<TransactionModel>();
                                // The staging bin of the storer's warehouse receives every serial
                                // of this document.
                                a_bin receivingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(existWarehouse.WarehouseId);
                                // EPCs are indexed as in the transfer branch: only active serials
                                // with an EncodedEPC are kept, and the first serial per EPC wins.
                                List<a_item_serial> stoS = await GetItemSerialByEPC(record.Details.Select(s => s.EPC).ToList(), false, false);
                                var itemSerials = new Dictionary<string, a_item_serial>();
                                foreach (var s in stoS)
                                {
                                    if (s != null && s.IsActive && !string.IsNullOrEmpty(s.EncodedEPC) && !itemSerials.ContainsKey(s.EncodedEPC))
                                    {
                                        itemSerials.Add(s.EncodedEPC, s);
                                    }
                                }

                                int lineNo = 0;
                                foreach (var item in record.Details)
                                {
                                    lineNo++;
                                    // The parsed number is what matching uses here. An empty
                                    // ExternLineNo skips TryParse and leaves valid_int at 9999,
                                    // while an unparsable value leaves it at 0 after TryParse.
                                    // Either value is still looked up as LineNo after the error
                                    // has been recorded.
                                    int valid_int = 9999;
                                    if (string.IsNullOrEmpty(item.ExternLineNo))
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! ExternLineNo cannot be empty! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    else if (!int.TryParse(item.ExternLineNo, out valid_int))
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! Invalid ExternLineNo! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    // The detail line is matched by its numeric LineNo. When none
                                    // matches, the EPC is not examined for this line.
                                    var existReceivingDetail = existReceiving.a_receiving_detail.FirstOrDefault(s => s.LineNo == valid_int);
                                    if (existReceivingDetail == null)
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! ExternLineNo does not exist in specified PO! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    else if (!itemSerials.TryGetValue(item.EPC.ToUpper(), out a_item_serial existSerial))
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC not found! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                    else
                                    {
                                        if (existSerial == null)
                                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC not found! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                        else
                                        {
                                            // The status reflects the serial as it was before this
                                            // line changes it.
                                            var existSerialStatus = GetItemSerialStatus(existSerial);

                                            // serialInCurWarehouse decides which statuses count as
                                            // duplicates. Received, picked or
                                            // missing-from-stock-take serials already in the
                                            // storer's warehouse are rejected, while the same
                                            // statuses elsewhere are accepted and auto-issued.
                                            var serialInCurWarehouse = existSerial.a_bin.a_zone.WarehouseId == existWarehouse.WarehouseId;
                                            // Disposal and write-off flags block the line wherever
                                            // the serial is binned; the first matching flag in
                                            // this order is the one reported.
                                            if (existSerial.IsDisposalTransit)
                                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is being disposed in transit! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                            else if (existSerial.IsDisposed)
                                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is disposed! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                            else if (existSerial.IsWriteOffTransit)
                                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is being written off in transit! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                            else if (existSerial.IsWriteOff)
                                                resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is written-off! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                            else
                                            {
                                                // The serial's item master must match the receiving
                                                // line's item master; a mismatch records an error
                                                // and skips the rest of the line.
                                                if (existReceivingDetail != null && existSerial.ItemMasterId != existReceivingDetail.ItemMasterId)
                                                {
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC's article no. does not match with PO line's article no.! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                    continue;
                                                }
                                                if (serialInCurWarehouse && existSerialStatus == ItemSerialStatus.Received)
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC already received! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                else if (serialInCurWarehouse && existSerialStatus == ItemSerialStatus.Picked)
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is picked for delivery! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                else if (serialInCurWarehouse && existSerialStatus == ItemSerialStatus.MissingFromStockTake)
                                                    resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC is missing from stock take! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                else
                                                {
                                                    // An active receiving serial with the same EPC on
                                                    // this line means the EPC was expected. The
                                                    // comparison uses item.EPC as sent, not upper-cased.
                                                    var existReceivingSerial = existReceivingDetail.a_receiving_serial.FirstOrDefault(s => s.a_item_serial.EncodedEPC == item.EPC && s.IsActive);
                                                    if (existReceivingSerial != null)
                                                    {
                                                        // An expected EPC that is already received is an
                                                        // error. Otherwise it is only marked received, and
                                                        // none of the discrepancy checks below are applied
                                                        // to it.
                                                        if (existReceivingSerial.IsReceived)
                                                            resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! EPC already received! (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                        else
                                                        {
                                                            existReceivingSerial.IsReceived = true;
                                                            existReceivingSerial.ReceivedBy = userId;
                                                            existReceivingSerial.ReceivedDate = DateTime.Now;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An unexpected EPC gets a new receiving serial that
                                                        // is already received. The carton id is kept in
                                                        // Remarks and the serial entity is attached.
                                                        var recServ = new a_receiving_serial
                                                        {
                                                            ReceivingDetailId = existReceivingDetail.ReceivingDetailId,
                                                            ItemSerialId = existSerial.ItemSerialId,
                                                            Qty = existSerial.Qty,
                                                            IsActive = true,
                                                            CreatedBy = userId,
                                                            CreatedDate = DateTime.Now,
                                                            IsReceived = true,
                                                            ReceivedBy = userId,
                                                            ReceivedDate = DateTime.Now,
                                                            Remarks = item.CartonId,
                                                            a_item_serial = existSerial
                                                        };
                                                        // When the serial is in the storer's warehouse, a
                                                        // status of missing in transit, in transit, issued
                                                        // or merely active flags the new receiving serial as
                                                        // a discrepancy.
                                                        if (serialInCurWarehouse)
                                                        {
                                                            if (existSerialStatus == ItemSerialStatus.MissingInTransit || existSerialStatus == ItemSerialStatus.InTransit || existSerialStatus == ItemSerialStatus.Issued || existSerialStatus == ItemSerialStatus.Active)
                                                                recServ.IsDiscrepancy = true;
                                                        }
                                                        else
                                                        {
                                                            // When the serial comes from another warehouse, any
                                                            // status other than Active is a discrepancy.
                                                            if (existSerialStatus != ItemSerialStatus.Active)
                                                                recServ.IsDiscrepancy = true;
                                                            // Received, picked or missing-from-stock-take stock
                                                            // held elsewhere is removed from there by a negative
                                                            // DiscrepancyAutoIssuance transaction; for example,
                                                            // Qty 2 posts -2 at its current warehouse. Its
                                                            // TransactionId is filled in after the receiving
                                                            // serial is merged.
                                                            if (existSerialStatus == ItemSerialStatus.Received || existSerialStatus == ItemSerialStatus.Picked || existSerialStatus == ItemSerialStatus.MissingFromStockTake)
                                                            {
                                                                dapperSerialTransactionsForDiscrepancyAutoIssuance.Add(new TransactionModel()
                                                                {
                                                                    ItemSerialId = existSerial.ItemSerialId,
                                                                    ItemMasterId = existSerial.ItemMasterId,
                                                                    Qty = existSerial.Qty * -1,
                                                                    WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                                                    TransactionType = JsonDataClass.TransactionType.DiscrepancyAutoIssuance,
                                                                    IsReceivingSerial = true,
                                                                    Remark = existReceiving.ReceivingRefNo
                                                                });
                                                            }    
                                                                
                                                            // The serial's current bin in the other warehouse is
                                                            // recorded once per item master and unit of measure,
                                                            // so that bin's counts are recomputed after the
                                                            // move.
                                                            if (!dapperDestBinSummaries.Exists(s => s.BinDetail.BinId == existSerial.a_bin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId))
                                                                dapperDestBinSummaries.Add(new SummaryModelSimple
                                                                {
                                                                    BinDetail = new BinDetailSimple { BinId = existSerial.a_bin.BinId, ZoneId = existSerial.a_bin.a_zone.ZoneId, WarehouseId = existSerial.a_bin.a_zone.WarehouseId },
                                                                    ItemMasterId = (int)existSerial.ItemMasterId,
                                                                    ItemUomId = (int)existSerial.ItemUomId
                                                                });
                                                        }
                                                        // Adding the new row to the detail's collection is
                                                        // what makes the bulk merge below insert it.
                                                        existReceivingDetail.a_receiving_serial.Add(recServ);
                                                    }

                                                    // Every accepted line, expected or not, moves the
                                                    // serial to the staging bin and resets it to
                                                    // received stock in memory.
                                                    existSerial.BinId = receivingBin.BinId;
                                                    existSerial.IsReceived = true;
                                                    existSerial.IsIssued = false;
                                                    existSerial.IsTransferTransit = false;
                                                    existSerial.IsPicked = false;
                                                    if (existSerial.ReceivedDate == null)
                                                    {
                                                        existSerial.ReceivedBy = userId;
                                                        existSerial.ReceivedDate = DateTime.Now;
                                                    }
                                                    existSerial.ReservedDatetime3 = DateTime.Now;
                                                    existSerial.IsSold = false;
                                                    existSerial.IsMissing = false;
                                                    dapperItemSerial.Add(existSerial);

                                                    // The staging bin is recorded once per item master
                                                    // and unit of measure so that its counts are
                                                    // recomputed.
                                                    if (!dapperOriginBinSummaries.Exists(s => s.BinDetail.BinId == receivingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId))
                                                        dapperOriginBinSummaries.Add(new SummaryModelSimple
                                                        {
                                                            BinDetail = new BinDetailSimple { BinId = receivingBin.BinId, ZoneId = receivingBin.a_zone.ZoneId, WarehouseId = receivingBin.a_zone.WarehouseId },
                                                            ItemMasterId = (int)existSerial.ItemMasterId,
                                                            ItemUomId = (int)existSerial.ItemUomId
                                                        });
                                                    // The positive Receiving transaction has no
                                                    // TransactionId yet; it is set from the merged
                                                    // receiving serial inside the bulk chain.
                                                    dapperSerialTransactions.Add(new TransactionModel()
                                                    {
                                                        ItemSerialId = existSerial.ItemSerialId,
                                                        ItemMasterId = existSerial.ItemMasterId,
                                                        Qty = existSerial.Qty,
                                                        WarehouseId = existWarehouse.WarehouseId,
                                                        TransactionType = JsonDataClass.TransactionType.Receiving,
                                                        Remark = existReceiving.ReceivingRefNo,
                                                        IsReceivingSerial = true
                                                    });
                                                    // GeneratedQty and ReceivedQty both grow by the
                                                    // serial's Qty. For example, Qty 5 with ReceivedQty
                                                    // 5 and a serial Qty of 1 gives 6 and an error.
                                                    // Unlike the other checks, the line is not skipped,
                                                    // but the error still prevents saving.
                                                    existReceivingDetail.GeneratedQty += existSerial.Qty;
                                                    existReceivingDetail.ReceivedQty += existSerial.Qty;
                                                    if (existReceivingDetail.ReceivedQty > existReceivingDetail.Qty)
                                                        resp.responseDetail.Add(new DetailedResponseFormat() { Identifier = $"Detail Line {lineNo}", Success = false, Message = $"Error! The qty of EPC exceeds the allowed inbound order qty. (EPC: {item.EPC}, Carton: {item.CartonId})" });
                                                    existReceivingDetail.UpdatedBy = userId;
                                                    existReceivingDetail.UpdatedDate = DateTime.Now;
                                                }
                                            }
                                        }
                                    }
                                }
                                // The document is marked received and generated only when no line
                                // has failed.
                                if (resp.responseDetail.Count == 0)
                                {
                                    existReceiving.IsReceived = true;
                                    existReceiving.ReceivedBy = userId;
                                    existReceiving.ReceivedDate = DateTime.Now;
                                    existReceiving.IsGenerated = true;
                                    existReceiving.GeneratedBy = userId;
                                    existReceiving.GeneratedDate = DateTime.Now;
                                    try
                                    {
                                        var options = new TransactionOptions()
                                        {
                                            Timeout = TimeSpan.FromMinutes(5),
                                            IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted // Default: Serializable
                                        };
                                        using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
                                        {
                                            using (var context = new DapperPlusContext(connection))
                                            {
                                                // Mapping ReceivingSerialId as the identity lets
                                                // newly inserted receiving serials carry their ids
                                                // into the ThenForEach below.
                                                context.Entity<a_receiving_serial>().Identity(s => s.ReceivingSerialId);
                                                context.Entity<a_warehouse_summary_log>().Table(nameof(a_warehouse_summary_log)).Identity(x => x.WarehouseSummaryLogId);
                                                context.Entity<a_warehouse_summary>().Table(nameof(a_warehouse_summary)).Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                                                {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_warehouse_summary_log.ToList().ForEach(s =>
                                                        {
                                                            s.WarehouseSummaryId = x.WarehouseSummaryId;
                                                        });
                                                    }
                                                });
                                                context.Entity<a_zone_summary_log>().Table(nameof(a_zone_summary_log)).Identity(x => x.ZoneSummaryLogId);
                                                context.Entity<a_zone_summary>().Table(nameof(a_zone_summary)).Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((DapperPlusActionKind ActionType, a_zone_summary x) =>
                                                {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_zone_summary_log.ToList().ForEach(s =>
                                                        {
                                                            s.ZoneSummaryId = x.ZoneSummaryId;
                                                        });
                                                    }
                                                });
                                                context.Entity<a_bin_summary_log>().Table(nameof(a_bin_summary_log)).Identity(x => x.BinSummaryLogId);
                                                context.Entity<a_bin_summary>().Table(nameof(a_bin_summary)).Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((DapperPlusActionKind ActionType, a_bin_summary x) =>
                                                {
                                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_bin_summary_log.ToList().ForEach(s =>
                                                        {
                                                            s.BinSummaryId = x.BinSummaryId;
                                                        });
                                                    }
                                                });
                                                // A failed attempt waits 500 ms times a random value
                                                // from 1 to 4, that is 500 to 2000 ms. It then
                                                // retries the whole write sequence inside the same
                                                // scope, and the last failure is rethrown.
                                                const int millisecondsDelay = 500;
                                                int retryCount = 3;
                                                while (retryCount > 0)//deadlock retry machanism
                                                {
                                                    try
                                                    {
                                                        // Header and details are updated, and receiving
                                                        // serials are merged, which inserts new ones and
                                                        // updates existing ones. Each merged serial's id is
                                                        // then copied into the first receipt and the first
                                                        // auto-issuance transaction with the same
                                                        // ItemSerialId.
                                                        context.BulkUpdate(existReceiving)
                                                            .ThenBulkUpdate(s => s.a_receiving_detail)
                                                            .ThenBulkMerge(s => s.a_receiving_serial)
                                                            .ThenForEach(receivingSerial => {
                                                                var serialTransaction = dapperSerialTransactions.Find(d => d.ItemSerialId == receivingSerial.ItemSerialId);
                                                                if (serialTransaction != null)
                                                                {
                                                                    serialTransaction.TransactionId = receivingSerial.ReceivingSerialId;
                                                                }
                                                                var autoIssuanceTransaction = dapperSerialTransactionsForDiscrepancyAutoIssuance.Find(d => d.ItemSerialId == receivingSerial.ItemSerialId);
                                                                if (autoIssuanceTransaction != null)
                                                                {
                                                                    autoIssuanceTransaction.TransactionId = receivingSerial.ReceivingSerialId;
                                                                }
                                                            });
                                                        // Serial rows are written after the receiving
                                                        // serials. Receipts and then auto-issuances are
                                                        // posted afterwards, each with its own timestamp.
                                                        context.BulkUpdate(dapperItemSerial);
                                                        InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions, userId, connection, context);
                                                        if (dapperSerialTransactionsForDiscrepancyAutoIssuance.Any())
                                                        {
                                                            InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForDiscrepancyAutoIssuance, userId, connection, context);
                                                        }
                                                        // Summaries are recomputed only after the serial
                                                        // rows are written: bins first, then zones, then
                                                        // warehouses, for the old bins first and then for
                                                        // the staging bin.
                                                        if (dapperDestBinSummaries.Count > 0)
                                                        {
                                                            var destinationInventory = new InventorySummary();
                                                            destinationInventory.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperDestBinSummaries, connection);
                                                            if (destinationInventory.BinSummaryList.Any())
                                                            {
                                                                context.BulkMerge(destinationInventory.BinSummaryList)
                                                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                                            }
                                                            destinationInventory.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperDestBinSummaries, connection).ConfigureAwait(false);
                                                            if (destinationInventory.ZoneSummaryList.Any())
                                                            {
                                                                context.BulkMerge(destinationInventory.ZoneSummaryList)
                                                                .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                                            }
                                                            destinationInventory.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperDestBinSummaries, connection).ConfigureAwait(false);
                                                            if (destinationInventory.WarehouseSummaryList.Any())
                                                            {
                                                                context.BulkMerge(destinationInventory.WarehouseSummaryList)
                                                                .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                                            }
                                                        }
                                                        if (dapperOriginBinSummaries.Any())
                                                        {
                                                            var originInventory = new InventorySummary();
                                                            originInventory.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperOriginBinSummaries, connection);
                                                            if (originInventory.BinSummaryList.Any())
                                                            {
                                                                context.BulkMerge(originInventory.BinSummaryList)
                                                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                                            }
                                                            originInventory.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperOriginBinSummaries, connection).ConfigureAwait(false);
                                                            if (originInventory.ZoneSummaryList.Any())
                                                            {
                                                                context.BulkMerge(originInventory.ZoneSummaryList)
                                                                    .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                                            }
                                                            originInventory.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperOriginBinSummaries, connection).ConfigureAwait(false);
                                                            if (originInventory.WarehouseSummaryList.Any())
                                                            {
                                                                context.BulkMerge(originInventory.WarehouseSummaryList)
                                                                    .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                                            }
                                                        }
                                                        // Setting the counter to zero ends the loop after a
                                                        // full successful pass.
                                                        retryCount = 0;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        retryCount -= 1;
                                                        if (retryCount > 0)
                                                        {
                                                            retryCount--;
                                                            var rng = new Random();
                                                            await Task.Delay(rng.Next(1, 5) * millisecondsDelay);
                                                        }
                                                        else
                                                        {
                                                            // When no retries remain, the exception leaves the
                                                            // scope without Complete, so the work rolls back,
                                                            // and the catch below handles it.
                                                            throw;
                                                        }
                                                    }
                                                }
                                            }
                                            // Success is reported, and the scope completed, only
                                            // after the loop has ended without an exception.
                                            resp.responseDetail.Add(new DetailedResponseFormat() { Success = true, Message = $"RDO for document [{record.ExternRDOKey}] updated successfully!" });
                                            scope.Complete();
                                        }
                                        await logger.LogAsync(compId, "UpdateDCTransferReceiving", "Dorvanix DC RDO Updated Successfully [" + record.ExternRDOKey + "]");
                                    }
                                    catch (Exception ex)
                                    {
                                        // A save failure is logged and turned into a failure entry
                                        // under the ExternRDOKey.
                                        logger.ExceptionLog(compId, "UpdateDCTransferReceiving", ex);
                                        Serilog.Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                                        .ForContext("ExceptionMessage2", ex, true)
                                        .Error(ex, "RDO: {RefNo1} hit an exception error", record.ExternRDOKey);
                                        resp.responseDetail.Add(new DetailedResponseFormat() { Success = false, Message = $"Error! RDO for document [{record.ExternRDOKey}] could not be updated!" });
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception not handled inside a branch, including one thrown during
                        // line validation, is logged to Serilog and to the logger, and is answered
                        // with a failure entry.
                        Serilog.Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                        .ForContext("ExceptionMessage2", ex, true)
                        .Error(ex, "RDO: {RefNo1} hit an exception error", record.ExternRDOKey);
                        resp.responseDetail.Add(new DetailedResponseFormat() { Success = false, Message = $"Error! RDO for document [{record.ExternRDOKey}] could not be updated!" });
                        await logger.LogAsync(compId, "UpdateDCTransferReceiving", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex));
                    }
                }
                finally
                {
                    // Releasing in the finally frees the semaphore on every return and exception
                    // path inside the try.
                    _semaphoreForUpdateDCTransferReceiving.Release();
                }
                // The response carries one of three things: the collected validation errors, a
                // success entry, or a failure entry.
                return resp;
            }
        }
        #endregion
    }
}
