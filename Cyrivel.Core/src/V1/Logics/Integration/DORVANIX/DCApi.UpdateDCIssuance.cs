/*
 * Checks an outbound issuance message for one order. When every check passes, it records the
 * scanned serials as picked and issued against the order's active picking and its delivery order.
 * The header is checked first: storer warehouse, order, picking, delivery order and details. Each
 * detail line is then matched to an item serial, and the loop builds picking and delivery-order
 * serial rows, moves serials to the issuance staging bin, and queues inventory transactions and
 * bin keys in local lists. Any error is collected and blocks every write. Otherwise the graph,
 * serials, transactions and summaries are bulk-written in one transaction scope. For some
 * destinations a second scope then receives the same serials at the destination.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.DC;
using JsonDataClass.Dorvanix.SAP;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using TransactionScope = System.Transactions.TransactionScope;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class DCApi
    {

        /// <summary>
        /// Returns a response whose responseDetail holds either every validation error found, or
        /// one success entry, possibly followed by an error from the second phase. userId is
        /// stamped on every flag it sets, and compId selects the system parameter and the log
        /// target.
        /// </summary>
        public async Task<JsonDetailedResponse> UpdateDCIssuance(int compId, int userId, DorvanixDcOutboundJson record, Cyrivel.Core.V2.Helpers.LogHelper logger)
        {
            // Handles the header lookups. The entities it returns, and their navigation
            // collections (pickings, details, picking serials), are the objects that are changed
            // in memory and later bulk-written over a separate connection.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDetailedResponse resp = new JsonDetailedResponse();
            // This instance starts with a null Message. The gates after the header checks and
            // after the detail loop treat a non-null Message, like any entry in responseDetail, as
            // failure. When nothing fails, the success path fills in this same instance.
            JsonDataClass.DetailedResponseFormat new_response = new JsonDataClass.DetailedResponseFormat();

            // The wait comes before the try, so the finally block releases only a slot that was
            // actually taken. Every return inside the try, including the early ones, passes
            // through that finally.
            await _semaphoreForUpdateDCIssuance.WaitAsync();

            try
            {
                // A null record is the only early exit that also writes to the logger. It returns
                // before any lookup, so the semaphore is held only briefly.
                if (record is null)
                {
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = "No data!";
                    resp.responseDetail.Add(new_response);

                    // The "No data!" message is logged under the method name, like the success and
                    // exception messages further down.
                    await logger.LogAsync(compId, "UpdateDCIssuance", new_response.Message);

                    return resp;
                }

                // A missing ExternPOKey or StorerKey returns at once with a single error and no
                // Identifier, because both values are needed by the order and warehouse lookups
                // that follow.
                if (string.IsNullOrEmpty(record.ExternPOKey))
                {
                    new_response.Success = false;
                    new_response.Message = "Error! ExternPOKey cannot be empty!";
                    resp.responseDetail.Add(new_response);

                    return resp;
                }

                if (string.IsNullOrEmpty(record.StorerKey))
                {
                    new_response.Success = false;
                    new_response.Message = "Error! StorerKey cannot be empty!";
                    resp.responseDetail.Add(new_response);

                    return resp;
                }

                //COMPANY
                var existWarehouse = await db.a_warehouse.FirstOrDefaultAsync(s =>
                    s.Code.Equals(record.StorerKey, StringComparison.OrdinalIgnoreCase));
                // The storer key is matched to a warehouse Code without regard to case. That
                // warehouse scopes the order lookup, the brand-map query, the issuance staging bin
                // and the source-side transactions.
                if (existWarehouse == null)
                {
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Identifier = "Header";
                    new_response.Success = false;
                    new_response.Message = "Error! Invalid StorerKey!";
                    resp.responseDetail.Add(new_response);
                }
                // Stops when the storer key did not resolve, since every later query needs the
                // warehouse id.
                if (resp.responseDetail.Count > 0 || new_response.Message is not null) return resp;

                //ORDER
                var existOrder = await db.a_order
                    .Where(s => s.RefNo == record.ExternPOKey && s.WarehouseId == existWarehouse.WarehouseId)
                    .FirstOrDefaultAsync();

                // The order must have RefNo equal to ExternPOKey inside the resolved warehouse. An
                // order with the same RefNo in a different warehouse is reported as not found.
                if (existOrder == null)
                {
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Identifier = "Header";
                    new_response.Success = false;
                    new_response.Message = $"Error! Order [{record.ExternPOKey}] not found!";
                    resp.responseDetail.Add(new_response);

                    return resp;
                }

                // An order already flagged IsIssued is rejected, so a repeated message for the
                // same order returns an error instead of issuing twice.
                if (existOrder.IsIssued)
                {
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Identifier = "Header";
                    new_response.Success = false;
                    new_response.Message = $"Error! Order [{record.ExternPOKey}] already issued out!";
                    resp.responseDetail.Add(new_response);

                    return resp;
                }

                // Only the first active picking is used. Its details receive the scanned serials,
                // and its flags and Remark are set on success.
                var existPickingOrder = existOrder.a_picking.FirstOrDefault(s => s.IsActive);
                if (existPickingOrder == null)
                {
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Identifier = "Header";
                    new_response.Success = false;
                    new_response.Message = $"Error! Picking Order for Order [{record.ExternPOKey}] not found!";
                    resp.responseDetail.Add(new_response);
                }

                // The first delivery order of the order, with no activity filter, is the one whose
                // details and serials are written and which is read back in the second phase.
                var existDO = existOrder.a_delivery_order.FirstOrDefault();
                if (existDO == null)
                {
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Identifier = "Header";
                    new_response.Success = false;
                    new_response.Message = $"Error! Delivery Order for Order [{record.ExternPOKey}] not found!";
                    resp.responseDetail.Add(new_response);
                }

                // The picking, delivery order and details checks add their errors without
                // returning. A caller therefore sees all of these header problems from one call
                // before the gate below stops processing.
                if (!record.Details.Any())
                {
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Identifier = "Header";
                    new_response.Success = false;
                    new_response.Message = $"Error! Details is empty!";
                    resp.responseDetail.Add(new_response);
                }

                // Gate: any header error ends the call here, before serial lookups, the brand
                // query or any write.
                if (resp.responseDetail.Count > 0 || new_response.Message is not null) return resp;


                // Issuance staging bin of the storer warehouse. Every accepted serial is moved
                // into it, after its previous bin has been queued for a summary recount.
                var issuanceStagingBin = await Cyrivel.Core.V2.Helpers.StandardHelper.GetStagingBinLocationWithConnAsync(existWarehouse.WarehouseId);

                // Defaults for an order with no destination warehouse. With the code flag false
                // and tracking true, the receiving phase after the commit is never entered.
                var isDestZalora = false;
                var isDestTrackInventory = true;
                a_bin destReceivingStagingBin = null;

                if (existOrder.DestinationWarehouseId != null)
                {
                    // Reads a company-level system parameter as a string, with a fallback passed
                    // in, and compares it with the destination warehouse code. A match sets the
                    // flag that turns on destination receiving with RDC transactions.
                    var custOutb = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(compId,
                                                     SystemParameter.EZLINK_INTEGRATION_ENABLED_PORTALS, "4205");

                    if (Cyrivel.Core.V2.Helpers.StandardHelper.GetWarehouseCode(existOrder.DestinationWarehouseId.Value) == custOutb)
                    {
                        isDestZalora = true;
                    }

                    // Whether the destination tracks inventory decides, after the issuance commit,
                    // whether the serials are received straight into the destination.
                    var destWarehouse = await db.a_warehouse.FindAsync(existOrder.DestinationWarehouseId);
                    isDestTrackInventory = destWarehouse.IsTrackInventory;

                    // Looks up the destination's receiving staging bin, with onlyActive false,
                    // even if the second phase ends up not running. The second phase places
                    // serials in this bin, and its zone's warehouse is used for destination
                    // summaries and transactions.
                    destReceivingStagingBin = await Cyrivel.Core.V2.Helpers.StandardHelper.GetStagingBinLocationWithConnAsync(existOrder.DestinationWarehouseId.Value, onlyActive: false, isReceiving: true, isIssuance: false, isStocktake: false);
                }

                // Create list to store the serial numbers
                List<TransactionModel> dapperSerialTransactionsForPicking, dapperSerialTransactionsDiscrepancyAutoIssuance, dapperSerialTransactionsForDiscrepancyAutoReceiving, dapperSerialTransactionsForIssuance;
                // The connection of a second context instance carries the brand query, the bulk
                // writes of both phases, the delivery-order read-back and the summary recounts. It
                // is disposed when this block ends, after the second phase.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // These lists are only filled during the detail loop and only written after
                    // it. Nothing is saved per detail, which is what lets one bad line cancel the
                    // whole message.
                    List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
                    List<SummaryModelSimple> dapperBinSummaries = new List<SummaryModelSimple>();
                    dapperSerialTransactionsDiscrepancyAutoIssuance = new List<TransactionModel>();
                    // Four transaction lists, one per kind: auto-issuance at the origin,
                    // auto-receiving into the order's side, picking, and issuance. Each is linked
                    // to saved row ids during the bulk write.
                    dapperSerialTransactionsForDiscrepancyAutoReceiving = new List<TransactionModel>();
                    dapperSerialTransactionsForPicking = new List<TransactionModel>();
                    dapperSerialTransactionsForIssuance = new List<TransactionModel>();

                    // All detail EPCs are resolved in one call, before the loop, so each detail
                    // only needs a dictionary lookup.
                    var itemSerials = await GetItemSerialByEPC(record.Details.Select(s => s.EPC).ToList(), true, true);
                    Dictionary<string, a_item_serial> serialDict = new Dictionary<string, a_item_serial>();
                    foreach (var itemSerial in itemSerials)
                    {
                        // Only active serials with a non-empty EncodedEPC are kept, and for a
                        // repeated EncodedEPC the first one returned wins. Lookups upper-case the
                        // incoming EPC, so a key matches only when the stored EncodedEPC is
                        // upper-case.
                        if (itemSerial is not null && itemSerial.IsActive && !string.IsNullOrEmpty(itemSerial.EncodedEPC) && !serialDict.ContainsKey(itemSerial.EncodedEPC))
                        {
                            serialDict.Add(itemSerial.EncodedEPC, itemSerial);
                        }
                    }

                    // Brand-to-warehouse maps for every warehouse under the storer warehouse's
                    // entity. ECOM orders route auto-receiving and issuance transactions to the
                    // warehouse mapped to the serial's item brand.
                    var sql = "select wbm.* from a_warehouse_brand_map wbm inner join a_warehouse w on w.WarehouseId = wbm.WarehouseId where w.EntityId = @EntityId;";
                    var brandWarehouses = (await connection
                        .QueryAsync<a_warehouse_brand_map>(sql, new { existWarehouse.EntityId })).ToList();

                    var detailLineNo = 0;
                    foreach (var item in record.Details)
                    {
                        detailLineNo++;

                        // valid_int keeps 9999 when ExternLineNo is empty, and int.TryParse sets
                        // it to 0 when the text is not a number. The order-line lookup still runs
                        // with that value, so it also reports a missing line unless the order has
                        // a line with that number.
                        int valid_int = 9999;
                        if (string.IsNullOrEmpty(item.ExternLineNo))
                        {
                            new_response = new JsonDataClass.DetailedResponseFormat();
                            new_response.Identifier = $"Detail Line {detailLineNo}";
                            new_response.Success = false;
                            new_response.Message = $"Error! ExternLineNo cannot be empty! (EPC: {item.EPC}, Carton: {item.CartonId})";
                            resp.responseDetail.Add(new_response);
                        }
                        else if (!int.TryParse(item.ExternLineNo, out valid_int))
                        {
                            new_response = new JsonDataClass.DetailedResponseFormat();
                            new_response.Identifier = $"Detail Line {detailLineNo}";
                            new_response.Success = false;
                            new_response.Message = $"Error! Invalid ExternLineNo! (EPC: {item.EPC}, Carton: {item.CartonId})";
                            resp.responseDetail.Add(new_response);
                        }

                        //ORDER DETAIL
                        var existOrderDetail = existOrder.a_order_detail.FirstOrDefault(s => s.LineNo == valid_int);
                        // The order line is matched on LineNo. From here on, errors are recorded
                        // per detail and the loop moves on, so one call reports every bad detail.
                        if (existOrderDetail == null)
                        {
                            new_response = new JsonDataClass.DetailedResponseFormat();
                            new_response.Identifier = $"Detail Line {detailLineNo}";
                            new_response.Success = false;
                            new_response.Message = $"Error! ExternLineNo does not exist in specified order! (EPC: {item.EPC}, Carton: {item.CartonId})";
                            resp.responseDetail.Add(new_response);
                        }
                        else
                        {
                            // The line's active picking detail receives the new or reused picking
                            // serial. The delivery-order detail is matched by item master, so
                            // order lines sharing an item resolve to the same delivery-order
                            // detail.
                            var existPickingDetail = existOrderDetail.a_picking_detail.FirstOrDefault(s => s.IsActive);
                            var existDODetail = existDO.a_delivery_order_detail.FirstOrDefault(s => s.ItemMasterId == existOrderDetail.ItemMasterId);

                            // An empty CartonId records an error but does not skip the detail. The
                            // carton value is stored as the new picking serial's Container.
                            if (string.IsNullOrEmpty(item.CartonId))
                            {
                                new_response = new JsonDataClass.DetailedResponseFormat();
                                new_response.Identifier = $"Detail Line {detailLineNo}";
                                new_response.Success = false;
                                new_response.Message = $"Error! CartonId cannot be empty! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                resp.responseDetail.Add(new_response);
                            }

                            //ITEM SERIAL
                            if (serialDict.TryGetValue(item.EPC.ToUpper(), out var existSerial))
                            {
                                if (existSerial == null)
                                {
                                    new_response = new JsonDataClass.DetailedResponseFormat();
                                    new_response.Identifier = $"Detail Line {detailLineNo}";
                                    new_response.Success = false;
                                    new_response.Message = $"Error! EPC not found! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                    resp.responseDetail.Add(new_response);
                                }
                                else
                                {
                                    // The computed status chooses which discrepancy transactions
                                    // are queued for out-of-scope serials, and it is stored as
                                    // text in the discrepancy log.
                                    var status = GetItemSerialStatus(existSerial);

                                    // ECOM orders accept a serial in any warehouse of the same
                                    // entity as the order's a_warehouse1. Other document types
                                    // require the serial's bin to be in the order's own warehouse.
                                    // The result chooses between the plain and discrepancy paths
                                    // below.
                                    var isSerialInCompanyWarehouse = existOrder.DocType == DocType.ECOM.ToString()
                                        ? existSerial.a_bin.a_zone.a_warehouse.EntityId == existOrder.a_warehouse1.EntityId
                                        : existSerial.a_bin.a_zone.WarehouseId == existOrder.WarehouseId;

                                    // A serial already picked inside that scope is rejected, while
                                    // a picked serial outside it goes through as a discrepancy.
                                    // Every rejection in this chain uses continue, so the detail
                                    // adds no picking row, transaction or serial change.
                                    if (existSerial.IsPicked && isSerialInCompanyWarehouse)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = $"Detail Line {detailLineNo}";
                                        new_response.Success = false;
                                        new_response.Message = $"Error! EPC is picked for delivery! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                        resp.responseDetail.Add(new_response);

                                        continue;
                                    }

                                    if (!existSerial.IsActive)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = $"Detail Line {detailLineNo}";
                                        new_response.Success = false;
                                        new_response.Message = $"Error! EPC is deactivated! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                        resp.responseDetail.Add(new_response);

                                        continue;
                                    }

                                    // Disposal and write-off states block issuance of the serial,
                                    // whether they are still in transit or final.
                                    if (existSerial.IsDisposalTransit)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = $"Detail Line {detailLineNo}";
                                        new_response.Success = false;
                                        new_response.Message = $"Error! EPC is being disposed in transit! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                        resp.responseDetail.Add(new_response);

                                        continue;
                                    }

                                    if (existSerial.IsDisposed)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = $"Detail Line {detailLineNo}";
                                        new_response.Success = false;
                                        new_response.Message = $"Error! EPC is disposed! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                        resp.responseDetail.Add(new_response);

                                        continue;
                                    }

                                    if (existSerial.IsWriteOffTransit)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = $"Detail Line {detailLineNo}";
                                        new_response.Success = false;
                                        new_response.Message = $"Error! EPC is being written off in transit! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                        resp.responseDetail.Add(new_response);

                                        continue;
                                    }

                                    if (existSerial.IsWriteOff)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = $"Detail Line {detailLineNo}";
                                        new_response.Success = false;
                                        new_response.Message = $"Error! EPC is written-off! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                        resp.responseDetail.Add(new_response);

                                        continue;
                                    }

                                    //EPC's article no. vs OrderDetail's article no.
                                    if (existOrderDetail is not null)
                                    {
                                        // The serial's item master must equal the order line's
                                        // item master, so a serial of a different article is
                                        // rejected for this line.
                                        if (existSerial.ItemMasterId != existOrderDetail.ItemMasterId)
                                        {
                                            new_response = new JsonDataClass.DetailedResponseFormat();
                                            new_response.Identifier = $"Detail Line {detailLineNo}";
                                            new_response.Success = false;
                                            new_response.Message = $"Error! EPC's article no. does not match with PO line's article no.! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                            resp.responseDetail.Add(new_response);

                                            continue;
                                        }
                                    }

                                    //EXIST IN ITEM SERIAL
                                    var existItemSerial = existPickingDetail.a_picking_serial
                                        .FirstOrDefault(s => s.a_item_serial.EncodedEPC == item.EPC && s.IsActive);

                                    // An active picking serial on this picking detail with the
                                    // same EncodedEPC is reused rather than duplicated. If it is
                                    // already issued, that is an error. Otherwise all three of its
                                    // stages are stamped at once, because this message stands for
                                    // pick, delivery-order issue and issue in one step.
                                    if (existItemSerial is not null)
                                    {
                                        if (existItemSerial.IsIssued)
                                        {
                                            new_response = new JsonDataClass.DetailedResponseFormat();
                                            new_response.Identifier = $"Detail Line {detailLineNo}";
                                            new_response.Success = false;
                                            new_response.Message = $"Error! EPC already issued! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                            resp.responseDetail.Add(new_response);
                                        }
                                        else
                                        {
                                            // The reused row keeps its existing delivery-order
                                            // serial; only its flags, users and times change.
                                            existItemSerial.IsPicked = true;
                                            existItemSerial.PickedBy = userId;
                                            existItemSerial.PickedDate = DateTime.Now;
                                            existItemSerial.IsIssuedDO = true;
                                            existItemSerial.IssuedDOBy = userId;
                                            existItemSerial.IssuedDODate = DateTime.Now;

                                            existItemSerial.IsIssued = true;
                                            existItemSerial.IssuedBy = userId;
                                            existItemSerial.IssuedDate = DateTime.Now;
                                        }
                                    }
                                    else
                                    {
                                        //some EPC already Issued, Sold or Missing, throw discrepany but need to let them go through
                                        if (existSerial.IsIssued || existSerial.IsSold || existSerial.IsMissing || existSerial.IsTransferTransit || (!isSerialInCompanyWarehouse && (existSerial.IsReceived || existSerial.IsPicked)) || (!existSerial.IsReceived || !isSerialInCompanyWarehouse))
                                        {
                                            // The discrepancy path runs when the serial is issued,
                                            // sold, missing, in transfer transit, not received, or
                                            // outside the order's scope. Only a received, in-scope
                                            // serial with none of those flags takes the plain
                                            // path. Here the new picking serial is flagged
                                            // IsPickedInvalid and carries a delivery-order serial
                                            // with one discrepancy log.
                                            existPickingDetail.a_picking_serial.Add(new a_picking_serial
                                            {
                                                PickingDetailId = existPickingDetail.PickingDetailId,
                                                ItemSerialId = existSerial.ItemSerialId,
                                                Qty = existSerial.Qty,
                                                IsPickedInvalid = true,
                                                Container = item.CartonId,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                IsPicked = true,
                                                PickedBy = userId,
                                                PickedDate = DateTime.Now,
                                                IsIssuedDO = true,
                                                IssuedDOBy = userId,
                                                IssuedDODate = DateTime.Now,
                                                IsIssued = true,
                                                IssuedBy = userId,
                                                IssuedDate = DateTime.Now,
                                                a_item_serial = existSerial,
                                                a_delivery_order_serial = new List<a_delivery_order_serial>()
                                            {
                                                new a_delivery_order_serial()
                                                {
                                                    // Links the new delivery-order serial to the detail
                                                    // matched by item master. Its PickingSerialId is
                                                    // filled in during the bulk merge by the AfterAction
                                                    // hook configured before the write.
                                                    DeliveryOrderDetailId = existDODetail.DeliveryOrderDetailId,
                                                    a_discrepancy_log = new List<a_discrepancy_log>()
                                                    {
                                                        new a_discrepancy_log()
                                                        {
                                                            // The log records the serial's current warehouse as
                                                            // origin and the order warehouse as WarehouseId, so
                                                            // both sides of the discrepancy are kept. Remark
                                                            // holds the delivery reference as it stands while
                                                            // the loop runs.
                                                            Operation = "Outbound", Description = "Invalid Item Outbound", ItemSerialId = existSerial.ItemSerialId,
                                                            ItemMasterId = existSerial.ItemMasterId.Value, Status = status.ToString(),
                                                            OriginWarehouseId = existSerial.a_bin.a_zone.WarehouseId, IsActive = true, WarehouseId = existOrder.WarehouseId,
                                                            CreatedBy = userId, CreatedDate = DateTime.Now, Remark = existDO.DeliveryRefNo
                                                        }
                                                    }
                                                }
                                            }
                                            });

                                            //Create disrepancy transaction to return all the stocks to origin for invalid item so that no overselling could happen
                                            if (!isSerialInCompanyWarehouse)
                                            {
                                                // For an out-of-scope serial whose status is Picked,
                                                // Received or MissingFromStockTake, a negative SHP
                                                // transaction takes the quantity out of its current
                                                // warehouse, and that bin is queued for a recount.
                                                // For example, a serial of Qty 1 received in another
                                                // warehouse posts -1 there.
                                                if (status == ItemSerialStatus.Picked || status == ItemSerialStatus.Received || status == ItemSerialStatus.MissingFromStockTake)
                                                {
                                                    dapperSerialTransactionsDiscrepancyAutoIssuance.Add(new TransactionModel()
                                                    {
                                                        ItemSerialId = existSerial.ItemSerialId,
                                                        ItemMasterId = existSerial.ItemMasterId,
                                                        Qty = -existSerial.Qty,
                                                        WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                                        TransactionType = TransactionType.SHP,
                                                        Remark = existPickingOrder.RefNo,
                                                        IsPickingSerial = true
                                                    });

                                                    // Each bin, item and UOM triple is added once. Later
                                                    // serials from the same bin share the entry, because
                                                    // the recount works per key, not per serial.
                                                    if (dapperBinSummaries.Find(s => s.BinDetail.BinId == existSerial.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                                                    {
                                                        dapperBinSummaries.Add(new SummaryModelSimple()
                                                        {
                                                            BinDetail = new BinDetailSimple()
                                                            {
                                                                BinId = existSerial.BinId,
                                                                ZoneId = existSerial.a_bin.ZoneId,
                                                                WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                                            },
                                                            ItemMasterId = existSerial.ItemMasterId.Value,
                                                            ItemUomId = existSerial.ItemUomId.Value
                                                        });
                                                    }
                                                }
                                            }
                                            // An auto-receiving IPT with positive quantity is
                                            // queued unless the serial is in scope and missing
                                            // from stock take. With the negative SHP above, an
                                            // out-of-scope serial leaves its origin before the
                                            // picking and issuance transactions act on the order's
                                            // side.
                                            if (!isSerialInCompanyWarehouse || status != ItemSerialStatus.MissingFromStockTake)
                                            {
                                                if (existOrder.DocType == DocType.ECOM.ToString())
                                                {
                                                    // ECOM orders receive into the warehouse mapped to
                                                    // the item's brand. With no map, nothing is queued
                                                    // for this serial.
                                                    var ecomBrandMap = brandWarehouses.Find(s => s.ItemBrandId == existSerial.a_item_master.ItemBrandId);
                                                    if (ecomBrandMap != null)
                                                    {
                                                        dapperSerialTransactionsForDiscrepancyAutoReceiving.Add(new TransactionModel()
                                                        {
                                                            ItemSerialId = existSerial.ItemSerialId,
                                                            ItemMasterId = existSerial.ItemMasterId,
                                                            Qty = existSerial.Qty,
                                                            WarehouseId = ecomBrandMap.WarehouseId,
                                                            TransactionType = TransactionType.IPT,
                                                            Remark = existOrder.RefNo,
                                                            IsPickingSerial = true
                                                        });
                                                    }
                                                }
                                                else
                                                {
                                                    // Other document types receive into the storer
                                                    // warehouse, the same warehouse their picking and
                                                    // issuance transactions use.
                                                    dapperSerialTransactionsForDiscrepancyAutoReceiving.Add(new TransactionModel()
                                                    {
                                                        ItemSerialId = existSerial.ItemSerialId,
                                                        ItemMasterId = existSerial.ItemMasterId,
                                                        Qty = existSerial.Qty,
                                                        WarehouseId = existWarehouse.WarehouseId,
                                                        TransactionType = TransactionType.IPT,
                                                        Remark = existOrder.RefNo,
                                                        IsPickingSerial = true
                                                    });
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Plain path: the new picking serial is created
                                            // already picked, issued to DO and issued, with one
                                            // delivery-order serial under the matched detail and
                                            // no discrepancy log.
                                            existPickingDetail.a_picking_serial.Add(new a_picking_serial
                                            {
                                                PickingDetailId = existPickingDetail.PickingDetailId,
                                                ItemSerialId = existSerial.ItemSerialId,
                                                Qty = existSerial.Qty,
                                                Container = item.CartonId,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                IsPicked = true,
                                                PickedBy = userId,
                                                PickedDate = DateTime.Now,
                                                IsIssuedDO = true,
                                                IssuedDOBy = userId,
                                                IssuedDODate = DateTime.Now,
                                                IsIssued = true,
                                                IssuedBy = userId,
                                                IssuedDate = DateTime.Now,
                                                a_item_serial = existSerial,
                                                //Added DO Serial
                                                a_delivery_order_serial = new List<a_delivery_order_serial>()
                                            {
                                                new a_delivery_order_serial()
                                                {
                                                    DeliveryOrderDetailId = existDODetail.DeliveryOrderDetailId
                                                }
                                            }
                                            });
                                        }
                                    }

                                    // Non-ECOM orders get a positive PCK transaction in the storer
                                    // warehouse for each accepted serial, on either path. ECOM
                                    // orders skip picking transactions entirely.
                                    if (existOrder.DocType != DocType.ECOM.ToString())
                                    {
                                        dapperSerialTransactionsForPicking.Add(new TransactionModel
                                        {
                                            ItemSerialId = existSerial.ItemSerialId,
                                            ItemMasterId = existSerial.ItemMasterId,
                                            Qty = existSerial.Qty,
                                            WarehouseId = existWarehouse.WarehouseId,
                                            TransactionType = TransactionType.PCK,
                                            Remark = existOrder.RefNo,
                                            IsPickingSerial = true
                                        });
                                    }

                                    // Totals are recomputed from the whole collection after each
                                    // serial rather than incremented, so reused and new rows each
                                    // count once. With three active picking serials of Qty 1, all
                                    // issued, PickedQty, IssuedDOQty and IssuedQty are all 3.
                                    existPickingDetail.UpdatedBy = userId;
                                    existPickingDetail.UpdatedDate = DateTime.Now;
                                    existPickingDetail.PickedQty = existPickingDetail.a_picking_serial
                                        .Where(s => s.IsActive && s.IsPicked).Sum(s => s.Qty);
                                    existPickingDetail.IssuedDOQty = existPickingDetail.a_picking_serial
                                        .Where(s => s.IsActive && s.IsIssuedDO).Sum(s => s.Qty);
                                    existPickingDetail.IssuedQty = existPickingDetail.a_picking_serial
                                        .Where(s => s.IsActive && s.IsIssued).Sum(s => s.Qty);

                                    // The delivery-order detail quantity is set to the picking
                                    // detail's issued total and is overwritten for every serial of
                                    // the line. It is written by its own bulk update after the
                                    // main chain.
                                    existDODetail.Qty = existPickingDetail.IssuedQty;

                                    // Order-line totals sum every active picking detail of the
                                    // line, not only the one in the picking used here.
                                    existOrderDetail.PickedQty = existOrderDetail.a_picking_detail
                                        .Where(s => s.IsActive).Sum(s => s.PickedQty);
                                    existOrderDetail.IssuedDOQty = existOrderDetail.a_picking_detail
                                        .Where(s => s.IsActive).Sum(s => s.IssuedDOQty);
                                    existOrderDetail.IssuedQty = existOrderDetail.a_picking_detail
                                        .Where(s => s.IsActive).Sum(s => s.IssuedQty);

                                    //qty exceed denied
                                    if (existOrderDetail.IssuedQty > existOrderDetail.Qty)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = $"Detail Line {detailLineNo}";
                                        new_response.Success = false;
                                        new_response.Message = $"Error! The qty of EPC exceeds the allowed outbound order qty. (EPC: {item.EPC}, Carton: {item.CartonId})";
                                        resp.responseDetail.Add(new_response);

                                        continue;
                                    }

                                    //DO BIN
                                    if (dapperBinSummaries.Find(s => s.BinDetail.BinId == existSerial.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                                    {
                                        dapperBinSummaries.Add(new SummaryModelSimple()
                                        {
                                            BinDetail = new BinDetailSimple()
                                            {
                                                BinId = existSerial.BinId,
                                                ZoneId = existSerial.a_bin.ZoneId,
                                                WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                            },
                                            ItemMasterId = existSerial.ItemMasterId.Value,
                                            ItemUomId = existSerial.ItemUomId.Value
                                        });
                                    }

                                    //UPDATE ITEM SERIAL
                                    existSerial.BinId = issuanceStagingBin.BinId;

                                    // RPO orders reset the serial to an active state with every
                                    // status flag false, ReservedFlag2 cleared and no parent.
                                    // Other document types mark it picked, issued and received.
                                    // Both branches clear the parent and set UpdatedDate.
                                    if (existOrder.DocType.Equals(DocType.RPO.ToString(), System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        existSerial.IsActive = true;
                                        existSerial.IsPicked = false;
                                        existSerial.IsIssued = false;
                                        existSerial.IsSold = false;
                                        existSerial.IsMissing = false;
                                        existSerial.IsReceived = false;
                                        existSerial.IsTransferTransit = false;
                                        existSerial.ReservedFlag2 = false;
                                        existSerial.ParentSerialId = null;
                                        existSerial.UpdatedDate = DateTime.Now;
                                    }
                                    else
                                    {
                                        existSerial.IsPicked = true;
                                        existSerial.IsIssued = true;
                                        existSerial.IsSold = false;
                                        existSerial.IsMissing = false;
                                        existSerial.IsReceived = true;
                                        existSerial.IsTransferTransit = false;
                                        existSerial.ParentSerialId = null;
                                        existSerial.UpdatedDate = DateTime.Now;
                                    }

                                    // Transfer orders override the received flag whichever branch
                                    // ran above, leaving the serial in transfer transit and not
                                    // received.
                                    if (existOrder.IsTransfer)
                                    {
                                        existSerial.IsReceived = false;
                                        existSerial.IsTransferTransit = true;
                                    }

                                    // The serial is only collected here; all collected serials are
                                    // bulk-updated in one call after the loop.
                                    dapperItemSerial.Add(existSerial);

                                    // Issuance transactions carry the negative quantity. ECOM
                                    // orders post them to the brand-mapped warehouse and skip the
                                    // serial when no map exists; other orders post them to the
                                    // storer warehouse. TransactionId is filled later from the
                                    // saved delivery-order serial.
                                    if (existOrder.DocType == DocType.ECOM.ToString())
                                    {
                                        var ecomBrandMap = brandWarehouses.Find(s => s.ItemBrandId == existSerial.a_item_master.ItemBrandId);
                                        if (ecomBrandMap != null)
                                        {
                                            dapperSerialTransactionsForIssuance.Add(new TransactionModel
                                            {
                                                ItemSerialId = existSerial.ItemSerialId,
                                                ItemMasterId = existSerial.ItemMasterId,
                                                Qty = -existSerial.Qty,
                                                WarehouseId = ecomBrandMap.WarehouseId,
                                                TransactionType = TransactionType.ISS,
                                                Remark = existDO.DeliveryRefNo,
                                                IsDeliveryOrderSerial = true
                                            });
                                        }
                                    }
                                    else
                                    {
                                        dapperSerialTransactionsForIssuance.Add(new TransactionModel
                                        {
                                            ItemSerialId = existSerial.ItemSerialId,
                                            ItemMasterId = existSerial.ItemMasterId,
                                            Qty = -existSerial.Qty,
                                            WarehouseId = existWarehouse.WarehouseId,
                                            TransactionType = TransactionType.ISS,
                                            Remark = existDO.DeliveryRefNo,
                                            IsDeliveryOrderSerial = true
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // Reached when no active serial with that EncodedEPC was found,
                                // including EPCs whose serial is inactive, because the dictionary
                                // holds only active ones.
                                new_response = new JsonDataClass.DetailedResponseFormat();
                                new_response.Identifier = $"Detail Line {detailLineNo}";
                                new_response.Success = false;
                                new_response.Message = $"Error! EPC not found! (EPC: {item.EPC}, Carton: {item.CartonId})";
                                resp.responseDetail.Add(new_response);
                            }
                        }
                    }

                    // All-or-nothing gate: a single detail error, or any message set, skips every
                    // write, and the response then lists every error found in the loop.
                    if (resp.responseDetail.Count == 0 && new_response.Message is null)
                    {
                        // Order, picking and delivery order are flagged together, so after the
                        // commit the whole document reads as picked, issued to DO and issued by
                        // this user.
                        existOrder.IsIssued = true;
                        existOrder.IssuedBy = userId;
                        existOrder.IssuedDate = DateTime.Now;
                        existOrder.IsPicked = true;
                        existOrder.PickedBy = userId;
                        existOrder.PickedDate = DateTime.Now;
                        existOrder.IsIssuedDO = true;
                        existOrder.IssuedDOBy = userId;
                        existOrder.IssuedDODate = DateTime.Now;

                        existPickingOrder.IsIssued = true;
                        existPickingOrder.IssuedBy = userId;
                        existPickingOrder.IssuedDate = DateTime.Now;
                        existPickingOrder.IsPicked = true;
                        existPickingOrder.PickedBy = userId;
                        existPickingOrder.PickedDate = DateTime.Now;
                        existPickingOrder.IsIssuedDO = true;
                        existPickingOrder.IssuedDOBy = userId;
                        existPickingOrder.IssuedDODate = DateTime.Now;

                        // The delivery order is also set active, whatever its previous state, when
                        // it is issued.
                        existDO.IsActive = true;
                        existDO.IsIssued = true;
                        existDO.IssuedBy = userId;
                        existDO.IssuedDate = DateTime.Now;

                        // For STO orders, a non-empty DONumber replaces the delivery reference
                        // before it is copied onto the picking and the queued issuance
                        // transactions.
                        if (!string.IsNullOrEmpty(record.DONumber) && existOrder.DocType == DocType.STO.ToString())
                        {
                            existDO.DeliveryRefNo = record.DONumber;
                        }

                        existPickingOrder.Remark = existDO.DeliveryRefNo;
                        // Issuance transactions were built with the earlier reference, so they are
                        // rewritten here to match the value saved on the delivery order.
                        foreach (var issuanceTransaction in dapperSerialTransactionsForIssuance)
                        {
                            issuanceTransaction.Remark = existDO.DeliveryRefNo;
                        }

                        try
                        {
                            // A five-minute timeout and read-committed isolation cover the whole
                            // first save, retries included. The second scope reuses these options.
                            TransactionOptions transactionOptions = new TransactionOptions
                            {
                                Timeout = TimeSpan.FromMinutes(5),
                                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
                            };

                            // RequiresNew keeps this work out of any surrounding transaction.
                            // Async flow lets the scope stay current across the awaits inside it.
                            using (var scope = new TransactionScope (TransactionScopeOption.RequiresNew, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                            {
                                // The mappings below give Dapper Plus each entity's identity
                                // column and tell it to skip the child navigation. AfterAction
                                // then copies the generated parent id into the children, so the
                                // following ThenBulkMerge inserts them with a valid foreign key.
                                using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                                {
                                    // After a delivery-order serial is inserted or merged, its new
                                    // DeliveryOrderSerialId is copied into each attached
                                    // discrepancy log.
                                    context.Entity<a_delivery_order_serial>()
                                        .Identity(serial => serial.DeliveryOrderSerialId)
                                        .Ignore(delSerial => delSerial.a_discrepancy_log)
                                        .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_delivery_order_serial delSerial) =>
                                        {
                                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                            {
                                                delSerial.a_discrepancy_log.ToList().ForEach(dscLog => {
                                                    dscLog.DeliveryOrderSerialId = delSerial.DeliveryOrderSerialId;
                                                });
                                            }
                                        });
                                    // After a picking serial is inserted or merged, its
                                    // PickingSerialId and the object itself are set on each of its
                                    // delivery-order serials. The later ForEach reads the
                                    // ItemSerialId through that back-reference.
                                    context.Entity<a_picking_serial>()
                                        .Identity(pckSerial => pckSerial.PickingSerialId)
                                        .Ignore(pckSerial => pckSerial.a_delivery_order_serial)
                                        .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_picking_serial pckSerial) =>
                                        {
                                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                            {
                                                pckSerial.a_delivery_order_serial.ToList().ForEach(dserial =>
                                                {
                                                    dserial.PickingSerialId = pckSerial.PickingSerialId;
                                                    dserial.a_picking_serial = pckSerial;
                                                });
                                            }
                                        });
                                    // Bin, zone and warehouse summaries are mapped the same way,
                                    // each handing its generated id to its log rows before those
                                    // are merged.
                                    context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                                    context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId)
                                        .Ignore(x => x.a_warehouse_summary_log).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                                        {
                                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                            {
                                                x.a_warehouse_summary_log.ToList()
                                                    .ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                                            }
                                        });
                                    context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                                    context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId)
                                        .Ignore(x => x.a_zone_summary_log).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) =>
                                        {
                                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                            {
                                                x.a_zone_summary_log.ToList()
                                                    .ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                                            }
                                        });
                                    context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                                    context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId)
                                        .Ignore(x => x.a_bin_summary_log).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x) =>
                                        {
                                            if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                            {
                                                x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                                            }
                                        });

                                    // Up to three attempts. Each failure lowers the counter and,
                                    // while attempts remain, waits 500, 1000, 1500 or 2000 ms at
                                    // random, since Random.Next(1, 5) yields 1 to 4. The third
                                    // failure is rethrown, leaving the scope incomplete.
                                    var retryCount = 3;
                                    while (retryCount > 0)
                                    {
                                        try
                                        {
                                            // Updates the order, its details and delivery orders,
                                            // then the pickings and their details. Picking serials
                                            // are merged so new rows are inserted and reused rows
                                            // updated, followed by delivery-order serials and
                                            // discrepancy logs.
                                            context.BulkUpdate(existOrder)
                                                .AlsoBulkUpdate(s => s.a_order_detail).AlsoBulkUpdate(s => s.a_delivery_order)
                                                .ThenBulkUpdate(s => s.a_picking)
                                                .ThenBulkUpdate(s => s.a_picking_detail)
                                                .ThenBulkMerge(s => s.a_picking_serial)
                                                .ThenForEach((a_picking_serial s) => {
                                                    // Once picking serials are saved, queued picking and
                                                    // discrepancy transactions for the same item serial
                                                    // take the PickingSerialId as TransactionId. Find
                                                    // returns the first match in each list.
                                                    var pickingDetail = dapperSerialTransactionsForPicking.Find(d => d.ItemSerialId == s.ItemSerialId);
                                                    if (pickingDetail != null)
                                                    {
                                                        pickingDetail.TransactionId = s.PickingSerialId;
                                                        pickingDetail.IsPickingSerial = true;
                                                    }

                                                    var discrepancyAutoIssuanceDetail = dapperSerialTransactionsDiscrepancyAutoIssuance.Find(d => d.ItemSerialId == s.ItemSerialId);
                                                    if (discrepancyAutoIssuanceDetail != null)
                                                    {
                                                        discrepancyAutoIssuanceDetail.TransactionId = s.PickingSerialId;
                                                        discrepancyAutoIssuanceDetail.IsPickingSerial = true;
                                                    }

                                                    var discrepancyAutoReceivingDetail = dapperSerialTransactionsForDiscrepancyAutoReceiving.Find(d => d.ItemSerialId == s.ItemSerialId);
                                                    if (discrepancyAutoReceivingDetail != null)
                                                    {
                                                        discrepancyAutoReceivingDetail.TransactionId = s.PickingSerialId;
                                                        discrepancyAutoReceivingDetail.IsPickingSerial = true;
                                                    }
                                                })
                                                .ThenBulkMerge(s => s.a_delivery_order_serial)
                                                .ThenForEach((a_delivery_order_serial s) => {
                                                    // Issuance transactions are linked through the
                                                    // picking serial's ItemSerialId, via the
                                                    // back-reference set in the hook, and take the saved
                                                    // DeliveryOrderSerialId.
                                                    var transactionDetail = dapperSerialTransactionsForIssuance.Find(d => d.ItemSerialId == s.a_picking_serial.ItemSerialId);
                                                    if (transactionDetail != null)
                                                    {
                                                        transactionDetail.TransactionId = s.DeliveryOrderSerialId;
                                                        transactionDetail.IsDeliveryOrderSerial = true;
                                                    }
                                                })
                                                .ThenBulkMerge(s => s.a_discrepancy_log);
                                            // Delivery-order details are written separately,
                                            // carrying the Qty set from the picking totals during
                                            // the loop.
                                            context.BulkUpdate(existDO.a_delivery_order_detail);
                                            if (dapperItemSerial.Count > 0)
                                            {
                                                // The collected serials carry their new staging bin
                                                // and flags.
                                                context.BulkUpdate(dapperItemSerial);
                                            }
                                            // Transaction batches run in a fixed order:
                                            // auto-receiving, auto-issuance, picking, then
                                            // issuance. Each call gets its own timestamp string
                                            // down to milliseconds in yyyyMMddHHmmssfff form.
                                            if (dapperSerialTransactionsForDiscrepancyAutoReceiving.Count > 0)
                                            {
                                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForDiscrepancyAutoReceiving, userId, connection, context);
                                            }
                                            if (dapperSerialTransactionsDiscrepancyAutoIssuance.Count > 0)
                                            {
                                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsDiscrepancyAutoIssuance, userId, connection, context);
                                            }
                                            if (dapperSerialTransactionsForPicking.Count > 0)
                                            {
                                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForPicking, userId, connection, context);
                                            }
                                            if (dapperSerialTransactionsForIssuance.Count > 0)
                                            {
                                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForIssuance, userId, connection, context);
                                            }
                                            // Summaries are recounted only for the queued bin
                                            // keys. Bin summaries come from serial counts, then
                                            // zone and warehouse summaries are derived from the
                                            // same keys, each merged with its log rows.
                                            if (dapperBinSummaries.Count > 0)
                                            {
                                                var inventorySumary = new InventorySummary()
                                                {
                                                    BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, connection).ConfigureAwait(false)
                                                };
                                                if (inventorySumary.BinSummaryList.Any())
                                                {
                                                    context.BulkMerge(inventorySumary.BinSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                                }

                                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                                if (inventorySumary.ZoneSummaryList.Any())
                                                {
                                                    context.BulkMerge(inventorySumary.ZoneSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                                }

                                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                                if (inventorySumary.WarehouseSummaryList.Any())
                                                {
                                                    context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                                }
                                            }

                                            // Success sets the counter to zero, which ends the
                                            // loop.
                                            retryCount = 0;
                                        }
                                        catch (Exception)
                                        {
                                            // The prefix decrement means the delay runs after the
                                            // first and second failures only.
                                            if (--retryCount > 0)
                                            {
                                                var delayInMilliseconds = 500;
                                                await Task.Delay(new Random().Next(1, 5) * delayInMilliseconds);
                                            }
                                            else
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }

                                // Completing commits the scope. An exception thrown before this
                                // point disposes the scope uncompleted and rolls back every bulk
                                // write in it.
                                scope.Complete();
                            }

                            // The success entry is added before the second phase. A failure there
                            // appends an error entry after it, so the response can hold both.
                            new_response.Success = true;
                            new_response.Message = $"Issuance for document [{record.ExternPOKey}] updated successfully!";
                            resp.responseDetail.Add(new_response);
                            await logger.LogAsync(compId, "UpdateDCIssuance", $"Dorvanix DC Issuance Updated Successfully [{record.ExternPOKey}]");
                            // Second phase, in its own transaction after the first commit. It runs
                            // when the destination matches the configured code or does not track
                            // inventory, and receives the issued serials into the destination's
                            // receiving staging bin.
                            if (isDestZalora || !isDestTrackInventory)
                            {
                                List<a_item_serial> dapperZaloraItemSerials = new List<a_item_serial>();
                                List<SummaryModelSimple> dapperZaloraBinSummaries = new List<SummaryModelSimple>();
                                List<TransactionModel> dapperZaloraSerialTransactions = new List<TransactionModel>();

                                // Retrieve the related outbound delivery order data with detial and serial
                                sql = @"
                                        SELECT * FROM a_delivery_order d 
                                        INNER JOIN a_delivery_order_detail dd ON dd.DeliveryOrderId = d.DeliveryOrderId
                                        INNER JOIN a_delivery_order_serial ds ON ds.DeliveryOrderDetailId = dd.DeliveryOrderDetailId
                                        INNER JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId
                                        WHERE d.DeliveryOrderId = @DeliveryOrderId;";

                                // The query returns one row per delivery-order serial, so these
                                // dictionaries rebuild a single graph. With two details of three
                                // serials each, six rows map onto one delivery order holding two
                                // details and six serials, and FirstOrDefault takes that shared
                                // object.
                                Dictionary<long, a_delivery_order> deliveryDictionary = new Dictionary<long, a_delivery_order>();
                                Dictionary<long, a_delivery_order_detail> deliveryDetialDictionary = new Dictionary<long, a_delivery_order_detail>();
                                var delivery = (await connection.QueryAsync<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>(
                                    sql: sql,
                                    map: (d, dd, ds, ps) =>
                                    {
                                        if (deliveryDictionary.TryGetValue(d.DeliveryOrderId, out var existingDelivery))
                                        {
                                            d = existingDelivery;
                                        }
                                        else
                                        {
                                            deliveryDictionary.Add(d.DeliveryOrderId, d);
                                        }

                                        if (deliveryDetialDictionary.TryGetValue(dd.DeliveryOrderDetailId, out var deliveryDetail))
                                        {
                                            dd = deliveryDetail;
                                        }
                                        else
                                        {
                                            deliveryDetialDictionary.Add(dd.DeliveryOrderDetailId, dd);
                                        }

                                        // Each serial and detail is attached only once, so a row
                                        // seen again adds nothing.
                                        if (!dd.a_delivery_order_serial.Any(s => s.DeliveryOrderSerialId == ds.DeliveryOrderSerialId))
                                        {
                                            ds.a_picking_serial = ps;
                                            dd.a_delivery_order_serial.Add(ds);
                                        }

                                        if (!d.a_delivery_order_detail.Any(s => s.DeliveryOrderDetailId == dd.DeliveryOrderDetailId))
                                        {
                                            d.a_delivery_order_detail.Add(dd);
                                        }
                                        return d;
                                    },
                                    param: new { DeliveryOrderId = existDO.DeliveryOrderId },
                                    splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId"
                                )).FirstOrDefault();
                                // The inner joins give no rows, and a null result, when the
                                // delivery order has no serials linked to picking serials. The
                                // phase then writes nothing.
                                if (delivery is not null)
                                {
                                    // The whole delivery order is marked received before the
                                    // per-serial loop.
                                    delivery.IsReceived = true;
                                    var deliverySerials = delivery.a_delivery_order_detail.SelectMany(s => s.a_delivery_order_serial);
                                    // Delivery-order serials are indexed by item serial id; if an
                                    // item serial appears twice, the first is kept.
                                    Dictionary<long, a_delivery_order_serial> deliverySerialDict = new Dictionary<long, a_delivery_order_serial>();
                                    foreach (var doSerial in deliverySerials)
                                    {
                                        if (doSerial is not null && doSerial.a_picking_serial is not null && deliverySerialDict.ContainsKey(doSerial.a_picking_serial.ItemSerialId) == false)
                                        {
                                            deliverySerialDict.Add(doSerial.a_picking_serial.ItemSerialId, doSerial);
                                        }
                                    }

                                    // Serials are read again after the commit, with other flag
                                    // arguments than before, so this phase starts from their saved
                                    // state.
                                    var reloadedSerials = await GetItemSerialByEPC(record.Details.Select(s => s.EPC).ToList(), false, false);
                                    Dictionary<string, a_item_serial> serialDict2 = new Dictionary<string, a_item_serial>();
                                    foreach (var itemSerial in reloadedSerials)
                                    {
                                        if (itemSerial is not null && itemSerial.IsActive && !string.IsNullOrEmpty(itemSerial.EncodedEPC) && !serialDict2.ContainsKey(itemSerial.EncodedEPC))
                                        {
                                            serialDict2.Add(itemSerial.EncodedEPC, itemSerial);
                                        }
                                    }

                                    foreach (var item in record.Details)
                                    {
                                        //ITEM SERIAL
                                        if (serialDict2.TryGetValue(item.EPC.ToUpper(), out var existSerial))
                                        {
                                            if (existSerial != null)
                                            {
                                                // Each serial moves to the destination receiving
                                                // staging bin and loses its issued, transit and
                                                // picked flags. It counts as received, except at an
                                                // untracked destination that does not match the
                                                // code, where it stays active but not received.
                                                existSerial.BinId = destReceivingStagingBin.BinId;
                                                existSerial.IsReceived = true;
                                                if (!isDestTrackInventory && !isDestZalora)
                                                {
                                                    existSerial.IsReceived = false;
                                                    existSerial.IsActive = true;
                                                }
                                                existSerial.IsIssued = false;
                                                existSerial.IsTransferTransit = false;
                                                existSerial.IsPicked = false;
                                                // An existing received date and user are kept; only
                                                // a serial never received before gets them now.
                                                if (!existSerial.ReceivedDate.HasValue)
                                                {
                                                    existSerial.ReceivedBy = userId;
                                                    existSerial.ReceivedDate = DateTime.Now;
                                                }

                                                dapperZaloraItemSerials.Add(existSerial);

                                                // The delivery-order serial for the same item serial
                                                // is marked received with the current user and time.
                                                if (deliverySerialDict.TryGetValue(existSerial.ItemSerialId, out var deliverySerial) && deliverySerial != null)
                                                {
                                                    deliverySerial.IsReceived = true;
                                                    deliverySerial.ReceivedDate = DateTime.Now;
                                                    deliverySerial.ReceivedBy = userId;
                                                }

                                                // With no delivery-order serial found, the compared
                                                // id is null, no detail matches and ReceivedQty
                                                // stays unchanged. Otherwise the detail's received
                                                // quantity grows by the serial's Qty, for example
                                                // from 2 to 3 for Qty 1.
                                                var existDODetail = delivery.a_delivery_order_detail.FirstOrDefault(s => s.DeliveryOrderDetailId == deliverySerial?.DeliveryOrderDetailId);
                                                if (existDODetail != null)
                                                {
                                                    existDODetail.ReceivedQty += existSerial.Qty;
                                                }

                                                //BIN
                                                if (existSerial.IsReceived && dapperZaloraBinSummaries.Find(s => s.BinDetail.BinId == destReceivingStagingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                                                {
                                                    dapperZaloraBinSummaries.Add(new SummaryModelSimple()
                                                    {
                                                        BinDetail = new BinDetailSimple()
                                                        {
                                                            BinId = destReceivingStagingBin.BinId,
                                                            ZoneId = destReceivingStagingBin.ZoneId,
                                                            WarehouseId = destReceivingStagingBin.a_zone.WarehouseId,
                                                        },
                                                        ItemMasterId = existSerial.ItemMasterId.Value,
                                                        ItemUomId = existSerial.ItemUomId.Value
                                                    });
                                                }

                                                // RDC transactions go only to a destination that
                                                // matches the configured code. They carry a positive
                                                // quantity in the staging bin's warehouse, with the
                                                // delivery-order serial as TransactionId.
                                                if (isDestZalora && deliverySerial != null)
                                                {
                                                    dapperZaloraSerialTransactions.Add(new TransactionModel
                                                    {
                                                        ItemSerialId = existSerial.ItemSerialId,
                                                        ItemMasterId = existSerial.ItemMasterId,
                                                        Qty = existSerial.Qty,
                                                        WarehouseId = destReceivingStagingBin.a_zone.WarehouseId,
                                                        TransactionType = TransactionType.RDC,
                                                        TransactionId = deliverySerial.DeliveryOrderSerialId,
                                                        Remark = existDO.DeliveryRefNo,
                                                        IsDeliveryOrderSerial = true
                                                    });
                                                }
                                            }
                                        }
                                    }

                                    // A separate RequiresNew scope with the same options, so the
                                    // issuance committed above stays saved whatever happens here.
                                    using (var scop = new TransactionScope (TransactionScopeOption.RequiresNew, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                                    {
                                        using (var context2 = new Z.Dapper.Plus.DapperPlusContext(connection))
                                        {
                                            // The same identity and log mappings as in the first
                                            // phase, set again because this is a new Dapper Plus
                                            // context.
                                            context2.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                                            context2.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId)
                                                .Ignore(x => x.a_warehouse_summary_log).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                                                {
                                                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_warehouse_summary_log.ToList()
                                                            .ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                                                    }
                                                });
                                            context2.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                                            context2.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId)
                                                .Ignore(x => x.a_zone_summary_log).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) =>
                                                {
                                                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_zone_summary_log.ToList()
                                                            .ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                                                    }
                                                });
                                            context2.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                                            context2.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId)
                                                .Ignore(x => x.a_bin_summary_log).AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x) =>
                                                {
                                                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                                    {
                                                        x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                                                    }
                                                });

                                            // Writes the delivery order with its details and
                                            // serials, the moved serials and any RDC transactions
                                            // through the pipeline helper, before the summaries
                                            // are recounted.
                                            DapperExtensions.pipeline.Execute(() =>
                                            {
                                                context2.BulkUpdate(delivery)
                                                    .ThenBulkUpdate(s => s.a_delivery_order_detail)
                                                    .ThenBulkUpdate(s => s.a_delivery_order_serial);
                                                if (dapperZaloraItemSerials.Count > 0)
                                                {
                                                    context2.BulkUpdate(dapperZaloraItemSerials);
                                                }
                                                // UPDATE SERIAL TRANSACTION
                                                if (dapperZaloraSerialTransactions.Count > 0)
                                                {
                                                    InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperZaloraSerialTransactions, userId, connection, context2);
                                                }
                                            });

                                            // Recounts summaries for the destination bin keys in
                                            // the same bin, zone, warehouse order as the first
                                            // phase. The helpers are called even when the key list
                                            // is empty.
                                            try
                                            {
                                                var inventorySumary = new InventorySummary()
                                                {
                                                    BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperZaloraBinSummaries, connection).ConfigureAwait(false)
                                                };
                                                if (inventorySumary.BinSummaryList.Any())
                                                {
                                                    context2.BulkMerge(inventorySumary.BinSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                                }

                                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperZaloraBinSummaries, connection)
                                                    .ConfigureAwait(false);
                                                if (inventorySumary.ZoneSummaryList.Any())
                                                {
                                                    context2.BulkMerge(inventorySumary.ZoneSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                                }

                                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperZaloraBinSummaries, connection)
                                                    .ConfigureAwait(false);
                                                if (inventorySumary.WarehouseSummaryList.Any())
                                                {
                                                    context2.BulkMerge(inventorySumary.WarehouseSummaryList)
                                                        .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // On failure, the bin keys are logged with the
                                                // exception when there are any. The exception is
                                                // then rethrown so this scope rolls back and the
                                                // catch below reports it.
                                                if (dapperZaloraBinSummaries.Any())
                                                {
                                                    logger.LogUpdateSummaryException(ex, dapperZaloraBinSummaries);
                                                }

                                                throw;
                                            }
                                        }

                                        // Commits the destination receiving; only reached when the
                                        // writes and recounts above all succeeded.
                                        scop.Complete();
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure in either save phase is logged to the company logger and
                            // to Serilog, with the exception message as properties. An error entry
                            // is then added and the method still returns normally.
                            logger.ExceptionLog(compId, "UpdateDCIssuance", e);
                            Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(e))
                                .ForContext("ExceptionMessage2", e, true)
                                .Error(e, "Issuance: {RefNo1} hit an exception error", record.ExternPOKey);

                            new_response = new JsonDataClass.DetailedResponseFormat();
                            new_response.Identifier = "Header";
                            new_response.Success = false;
                            new_response.Message = $"Error! Issuance for document [{record.ExternPOKey}] could not be updated!";
                            resp.responseDetail.Add(new_response);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown during the lookups or the detail loop land here and produce a
                // header error plus a log line; nothing has been written yet at that stage.
                Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(e))
                    .ForContext("ExceptionMessage2", e, true)
                    .Error(e, "Issuance: {RefNo1} hit an exception error", record.ExternPOKey);

                new_response = new JsonDataClass.DetailedResponseFormat();
                new_response.Identifier = "Header";
                new_response.Success = false;
                new_response.Message = $"Error! Issuance for document [{record?.ExternPOKey}] could not be updated!";
                resp.responseDetail.Add(new_response);
                await logger.LogAsync(compId, "UpdateDCIssuance", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(e));
            }
            finally
            {
                // Releases the slot taken before the try, on every return path and after any
                // exception.
                _semaphoreForUpdateDCIssuance.Release();
            }

            // Reached after either catch, and on the success and save-failure paths, which fall
            // through to here.
            return resp;
        }
    }
}
