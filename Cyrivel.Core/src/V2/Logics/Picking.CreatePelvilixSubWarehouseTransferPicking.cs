/*
 * Moves scanned item serials from one sub-warehouse to another and records the move as an order
 * that is already picked, issued and received, saved in a single database transaction. The scanned
 * serial numbers are loaded with their item masters. Each scanned quantity is taken off its source
 * row and added to a matching or newly created row in the destination sub-warehouse. An order with
 * its details, picking, picking serials and delivery order is then built in memory as one object
 * graph. Dapper Plus mappings copy each generated parent key onto its children, and the order and
 * adjusted serial rows are written together. After commit, an order arrival notice is posted in
 * the background, and companies with integration enabled also sync the transfer through
 * PelvilixFunctionHelper and log the outcome.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using MySql.Data.MySqlClient;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Returns a JsonBatchResponse whose Success is true both when the transfer is saved and
        /// when the else branch reports no serials. No try/catch surrounds the database work here,
        /// so an exception from the query or the writes leaves this method instead of becoming a
        /// failed response.
        /// </summary>
        public static JsonBatchResponse CreatePelvilixSubWarehouseTransferPicking(int userId, int compId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            int local_userId = userId;
            int local_compId = compId;
            string local_ipAddress = ipAddress;
            string local_userName = userName;

            JsonBatchResponse j = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "Picking",
                ClientIP = local_ipAddress,
                Username = local_userName,
                Action = "CreatePelvilixSubWarehouseTransferPicking",
                CompId = local_compId
            };
            Cyrivel.Core.Helpers.LogHelper LoggerV1 = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Picking",
                ClientIP = local_ipAddress,
                Username = local_userName,
                Action = "CreatePelvilixSubWarehouseTransferPicking"
            };
            // Only EnableIntegration and Code of this company record are read, and only by the
            // background sync at the end.
            var scompany = StandardHelper.GetCompany(local_compId);
            // The connection belongs to this EF context and is disposed with the using block. The
            // Dapper query and the Dapper Plus writes both run on it.
            var ctx = new CyrivelDataEntities();
            using (DbConnection connection = ctx.Database.Connection)
            {
                DapperExtensions.pipeline.Execute(() =>
                {
                    // Opening goes through the same DapperExtensions pipeline that wraps the query
                    // and the writes below.
                    connection.Open();
                });

                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                List<String> logDescription = new List<string>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<SummaryModel> summaries = new List<SummaryModel>();
                List<a_item_serial> result = null;
                // Each mapping below marks the entity's identity column. After that entity is
                // inserted or merged, it copies the newly generated key into the foreign key of
                // the child objects held in its collections.
                Z.Dapper.Plus.DapperPlusContext context = new DapperPlusContext(connection);
                // For example, once a picking serial is inserted and receives PickingSerialId 41,
                // every delivery order serial in its collection is given PickingSerialId 41.
                context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_delivery_order_serial.ToList().ForEach(s => s.PickingSerialId = x.PickingSerialId);
                    }
                });
                context.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_delivery_order_serial.ToList().ForEach(s => s.DeliveryOrderDetailId = x.DeliveryOrderDetailId);
                    }
                });
                context.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_delivery_order_detail.ToList().ForEach(s => s.DeliveryOrderId = x.DeliveryOrderId);
                    }
                });
                context.Entity<a_picking_detail>().Identity(x => x.PickingDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_picking_serial.ToList().ForEach(s => s.PickingDetailId = x.PickingDetailId);
                    }
                });
                context.Entity<a_order_detail>().Identity(x => x.OrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_picking_detail.ToList().ForEach(s => s.OrderDetailId = x.OrderDetailId);
                    }
                });
                context.Entity<a_picking>().Identity(x => x.PickingId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_picking_detail.ToList().ForEach(s => s.PickingId = x.PickingId);
                    }
                });
                // The order is the root of the graph, and its new OrderId is copied onto its
                // pickings, order details and delivery orders. The picking and delivery order read
                // order.OrderId before the insert has produced it, so this copy supplies their
                // real value.
                context.Entity<a_order>().Identity(x => x.OrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                    {
                        x.a_picking.ToList().ForEach(s => s.OrderId = x.OrderId);
                        x.a_order_detail.ToList().ForEach(s => s.OrderId = x.OrderId);
                        x.a_delivery_order.ToList().ForEach(s => s.OrderId = x.OrderId);
                    }
                });
                DapperExtensions.pipeline.Execute(() =>
                {
                    // The distinct serial numbers are passed as a list, which Dapper expands into
                    // the IN clause; scans of A, A and B query for A and B only. Each joined row
                    // is split at ItemMasterId, and the item master part is attached to its serial
                    // row so the TrackByRFID check can read it.
                    result = connection.Query<a_item_serial, a_item_master, a_item_serial>("select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.Serial in @Serial", (s, m) => { s.a_item_master = m; return s; }, new { Serial = pickingList.ItemSerialList.Select(x => x.SerialNo).Distinct().ToList() }, splitOn: "ItemMasterId").ToList();
                });
                if (result != null)
                {
                    // This one copy of the scanned list drives the stock moves, the grouping into
                    // order details, the picking serials and the sync request.
                    var serials = pickingList.ItemSerialList.ToList();
                    foreach (var srl in serials)
                    {
                        // The first fetched row carrying the scanned serial number decides the
                        // branch through its item master's TrackByRFID flag.
                        var serial = result.FirstOrDefault(x => x.Serial == srl.SerialNo);
                        // RFID-tracked items are matched on EncodedEPC, other items on Serial; both
                        // are adjusted by the scanned quantity (the source row may be the scanned
                        // row itself).
                        if (serial.a_item_master.TrackByRFID.Value)
                        {
                            // Only a scanned row whose Serial has 24 or more characters is itself
                            // relabelled into the destination sub-warehouse. If that same row is
                            // then picked as the source, the destination lookup can match it too.
                            // With Qty 5 and a scan of 5, Qty drops to 0 and returns to 5, so the
                            // row moves whole.
                            if (serial.Serial.Length >= 24)
                            {
                                serial.UpdatedDate = DateTime.Now;
                                serial.SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId;
                            }
                            var oriItemMasterSerial = result.FirstOrDefault(x => x.EncodedEPC == serial.EncodedEPC);
                            if (oriItemMasterSerial != null)
                            {
                                oriItemMasterSerial.Qty = oriItemMasterSerial.Qty - srl.Qty;
                                // Removing and re-adding keeps the row in result for BulkMerge but
                                // puts it at the end. A destination row re-added or created
                                // afterwards then sits after it, so later lookups by the same
                                // serial reach this source row before that destination row.
                                result.Remove(oriItemMasterSerial);
                                result.Add(oriItemMasterSerial);
                                // A row with the same EPC and bin in the destination sub-warehouse
                                // receives the moved quantity. If none is found, a new received row
                                // is created there.
                                var toItemMasterSerial = result.FirstOrDefault(x => x.EncodedEPC == serial.EncodedEPC && x.BinId == oriItemMasterSerial.BinId && x.SubWarehouseId == pickingList.DestinationSubWarehouse.WarehouseId);
                                if (toItemMasterSerial != null)
                                {
                                    toItemMasterSerial.Qty = toItemMasterSerial.Qty + srl.Qty;
                                    result.Remove(toItemMasterSerial);
                                    result.Add(toItemMasterSerial);
                                }
                                else
                                {
                                    // The new destination row holds only the scanned quantity,
                                    // keeps the source bin, and takes its EncodedEPC from the
                                    // source Serial. Because it joins result, BulkMerge writes it,
                                    // and a later scan with the same EPC and bin adds to it
                                    // instead of creating another row.
                                    result.Add(new a_item_serial()
                                    {
                                        Serial = oriItemMasterSerial.Serial,
                                        EncodedEPC = oriItemMasterSerial.Serial,
                                        Qty = srl.Qty,
                                        IsReceived = true,
                                        ReceivedBy = local_userId,
                                        ReceivedDate = DateTime.Now,
                                        BinId = oriItemMasterSerial.BinId,
                                        ItemMasterId = oriItemMasterSerial.ItemMasterId,
                                        ItemUomId = oriItemMasterSerial.ItemUomId,
                                        CreatedBy = local_userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        UpdatedDate = DateTime.Now,
                                        SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId,
                                    });
                                }
                            }
                        }
                        else
                        {
                            // For serial-tracked items the source is the first row with the same
                            // Serial, normally the scanned row itself.
                            var oriItemMasterSerial = result.FirstOrDefault(x => x.Serial == serial.Serial);
                            if (oriItemMasterSerial != null)
                            {
                                oriItemMasterSerial.Qty = oriItemMasterSerial.Qty - srl.Qty;
                                result.Remove(oriItemMasterSerial);
                                result.Add(oriItemMasterSerial);
                                // The destination row must share the source's Serial and bin and
                                // already be in the destination sub-warehouse. The bin does not
                                // change in the move.
                                var toItemMasterSerial = result.FirstOrDefault(x => x.Serial == oriItemMasterSerial.Serial && x.BinId == oriItemMasterSerial.BinId && x.SubWarehouseId == pickingList.DestinationSubWarehouse.WarehouseId);
                                if (toItemMasterSerial != null)
                                {
                                    toItemMasterSerial.Qty = toItemMasterSerial.Qty + srl.Qty;
                                    result.Remove(toItemMasterSerial);
                                    result.Add(toItemMasterSerial);
                                }
                                else
                                {
                                    // Worked example: a source row with Qty 10 and scans of 2 then
                                    // 3. The first scan leaves 8 and creates this row with Qty 2
                                    // in the destination. The second leaves 5 and finds the new
                                    // row, raising it to 5.
                                    result.Add(new a_item_serial()
                                    {
                                        Serial = oriItemMasterSerial.Serial,
                                        EncodedEPC = oriItemMasterSerial.Serial,
                                        Qty = srl.Qty,
                                        IsReceived = true,
                                        ReceivedBy = local_userId,
                                        ReceivedDate = DateTime.Now,
                                        BinId = oriItemMasterSerial.BinId,
                                        ItemMasterId = oriItemMasterSerial.ItemMasterId,
                                        ItemUomId = oriItemMasterSerial.ItemUomId,
                                        CreatedBy = local_userId,
                                        CreatedDate = DateTime.Now,
                                        PrintedCount = 0,
                                        IsActive = true,
                                        UpdatedDate = DateTime.Now,
                                        SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId,
                                    });
                                }
                            }
                        }
                    }

                    // This one reference number is shared by the order, the picking, the delivery
                    // order's DeliveryRefNo, and the DoNo of the sync and removal calls.
                    var RefNo = StandardHelper.GetOrderNumber(true, false, false);
                    // The order is created already approved, picked, DO-issued and issued, with
                    // IsReserved false. It takes its source from pickingList.SubWarehouse and its
                    // destination from DestinationSubWarehouse.
                    var order = new a_order()
                    {
                        RefNo = RefNo,
                        CompanyId = local_compId,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        IsTransfer = false,
                        IsLoan = false,
                        IsApproved = true,
                        IsRejected = false,
                        SubWarehouseId = pickingList.SubWarehouse.WarehouseId,
                        DestinationSubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId,
                        DocType = "DODN",
                        IsActive = true,
                        IsReserved = false,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsCancelled = false,
                        CreatedBy = local_userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = local_userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = local_userId,
                        IssuedDate = DateTime.Now,
                        UpdatedBy = local_userId,
                        UpdatedDate = DateTime.Now,
                    };
                    // OrderId here is the order's value before insert; the a_order mapping
                    // replaces it once the order's key is generated.
                    var pckorder = new a_picking()
                    {
                        RefNo = RefNo,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        DocType = "DODN",
                        IsActive = true,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsClosed = false,
                        IsCancelled = false,
                        CreatedBy = local_userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = local_userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = local_userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order.OrderId,
                        UpdatedBy = local_userId,
                        UpdatedDate = DateTime.Now,
                    };
                    // The delivery is recorded as issued and received but not put away. IsTransfer
                    // mirrors the order's false value.
                    var deliveryorder = new a_delivery_order()
                    {
                        DeliveryRefNo = RefNo,
                        IsTransfer = order.IsTransfer,
                        IsActive = true,
                        IsIssued = true,
                        IsReceived = true,
                        IsPutaway = false,
                        IsLoan = false,
                        IsReturn = false,
                        IsClosed = false,
                        CreatedBy = local_userId,
                        CreatedDate = DateTime.Now,
                        IssuedBy = local_userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order.OrderId,
                        SyncUpdatedDate = DateTime.Now,
                    };
                    // Builds one order detail per distinct ItemMasterId and ItemUomId pair among
                    // the scanned entries, in order of first appearance. The second argument gives
                    // each group's one-based position.
                    var ods = serials.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((x, i) =>
                    {
                        return CreatePickingOrderFromItemSerial(local_compId, local_userId, x, i + 1); ;
                    }).ToList();

                    foreach (var d in ods)
                    {
                        // Each order detail gets exactly one picking detail that copies its
                        // quantities and points to both the detail and the picking. The picking's
                        // own detail collection is filled after the serial loop.
                        d.a_picking_detail.Add(new a_picking_detail()
                        {
                            Qty = d.Qty,
                            PickedQty = d.PickedQty,
                            IssuedDOQty = d.IssuedDOQty,
                            IssuedQty = d.IssuedQty,
                            IsActive = true,
                            CreatedBy = local_userId,
                            CreatedDate = DateTime.Now,
                            a_order_detail = d,
                            a_picking = pckorder,
                            UpdatedDate = DateTime.Now,
                            UpdatedBy = local_userId,
                        });
                    }

                    // Since each order detail received one picking detail, this list holds one
                    // picking detail per order detail, in the same order.
                    List<a_picking_detail> picking_details = ods.SelectMany(x => x.a_picking_detail).Distinct().ToList();
                    foreach (var dtl in picking_details)
                    {
                        // Each picking serial copies the fields of a scanned entry whose
                        // ItemMasterId matches the detail's order detail.
                        var pcking_serials = serials.Where(x => x.ItemMasterId == dtl.a_order_detail.ItemMasterId).Select(x => new a_picking_serial()
                        {
                            SerialNo = x.SerialNo,
                            SerialEncode = x.SerialEncode,
                            ItemMasterId = x.ItemMasterId,
                            DocQty = x.DocQty,
                            Qty = x.Qty,
                            CountedQty = x.CountedQty,
                            ReceivedQty = x.ReceivedQty,
                            BinId = x.BinId,
                            ItemUomId = x.ItemUomId,
                            BrandId = x.BrandId,
                            BrandName = x.BrandName,
                            ModelId = x.ModelId,
                            ModelName = x.ModelName,
                            a_picking_detail = dtl,
                        }).ToList();
                        foreach (var pcking_serial in pcking_serials.ToList())
                        {
                            // Each picking serial gets exactly one delivery order serial, marked
                            // received and linked back to it. Its PickingSerialId is filled from
                            // the a_picking_serial mapping after insert.
                            pcking_serial.a_delivery_order_serial.Add(new a_delivery_order_serial()
                            {
                                a_picking_serial = pcking_serial,
                                LastSyncedDate = DateTime.Now,
                                IsReceived = true,
                            });
                        }
                        dtl.a_picking_serial = pcking_serials.ToList();
                    }
                    pckorder.a_picking_detail = picking_details.ToList();

                    // Collects every delivery order serial under the picking so they can be shared
                    // out among delivery order details.
                    List<a_delivery_order_serial> delivery_order_serials = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial.SelectMany(v => v.a_delivery_order_serial)).ToList();
                    // One delivery order detail is built per order detail, in the same order as
                    // ods. ReceivedQty equals Qty, so the full quantity is recorded as received.
                    List<a_delivery_order_detail> delivery_order_details = ods.Select(x => new a_delivery_order_detail
                    {
                        ItemMasterId = x.ItemMasterId,
                        Qty = x.Qty,
                        ReceivedQty = x.Qty,                        
                        SyncUpdatedDate = DateTime.Now,
                    }).ToList();
                    // The pairing relies on position: IndexOf returns the delivery detail's index,
                    // which is also the index of the order detail it was built from. Reordering or
                    // filtering either list alone would pair the wrong details.
                    foreach (var dtl in delivery_order_details)
                    {
                        // Delivery serials are grouped under a delivery detail by walking back to
                        // their own order detail (item and UOM).
                        dtl.a_delivery_order_serial = delivery_order_serials.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail == ods[delivery_order_details.IndexOf(dtl)]).ToList();
                    }
                    deliveryorder.a_delivery_order_detail = delivery_order_details.ToList();

                    // Hanging the picking, details and delivery order off the order makes it the
                    // single root passed to Insert, where key propagation starts.
                    order.a_order_detail = ods;
                    order.a_picking.Add(pckorder);
                    order.a_delivery_order.Add(deliveryorder);
                    // The transaction is committed only after both Insert and BulkMerge return. If
                    // either throws, Commit is skipped and disposing the uncommitted transaction
                    // rolls it back.
                    using (DbTransaction trans = connection.BeginTransaction())
                    {
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            context.Insert(order);
                            // Merging updates the adjusted source and destination rows by key and
                            // writes the destination rows created in the loop.
                            context.BulkMerge(result);
                        });
                        trans.Commit();
                    }
                    // Success is set only after commit. The background tasks below run separately
                    // and never change this response.
                    j.Success = true;
                    j.Message = "Successfully picked for transfer";


                    // The notice is posted without being awaited, and its response is not read, so
                    // a failure here never reaches the caller. It runs after commit, so the
                    // OrderId sent is the generated one.
                    Task.Run(async () =>
                    {
                        var jsonPost = new JsonOrderArrivalNotice { OrderId = order.OrderId, RefNo = order.RefNo, DocType = order.DocType, WarehouseId = order.WarehouseId, SubWarehouseId = order.SubWarehouseId, DestinationSubWarehouseId = order.DestinationSubWarehouseId };
                        var service = new APIService(Logger);
                        var response = await service.PostAsync<dynamic, JsonDataClass.HHT.JsonResponse>(jsonPost, "api/realtime/order-arrival-notice", true);
                    });
                    if (scompany.EnableIntegration)
                    {
                        Task.Run(async () =>
                        {
                            // This request gathers the sync outcome; it is logged whatever happens
                            // and also triggers an alert when not successful.
                            var logRequest = new JsonAPILogRequest
                            {
                                CompanyCode = scompany.Code,
                                APICode = $"Cyrivel.Core.V2.Logics.Picking.CreatePelvilixSubWarehouseTransferPicking",
                                Username = local_userName,
                                IPAddress = local_ipAddress,
                            };
                            try
                            {
                                // Request "T" lists one detail per scanned entry. The quantity and
                                // serial are taken from that entry's ItemMasterSerial, not from
                                // its scanned Qty.
                                var syncData = new PelvilixPickingOrderRequest
                                {
                                    CurrentWarehouse = pickingList.Warehouse.WarehouseCode,
                                    DoNo = RefNo,
                                    Request = "T",
                                    SHIP_TO_BIN_B = pickingList.Warehouse.WarehouseCode,
                                    SourceBin = pickingList.SourceBin.BinCode,
                                    TargetBin = pickingList.DestinationSubWarehouse.WarehouseCode,
                                    Remark = "",
                                    Details = serials.Select(x => new PelvilixPickingOrderDetailRequest
                                    {
                                        ArticleNo = x.ItemCode,
                                        Qty = x.ItemMasterSerial.Qty,
                                        ValSeries = x.ItemMasterSerial.Serial,                                        
                                    })
                                };
                                var isPelvilixSubWarehouseTransferPickingSync = false;
                                var errorMessage = "";
                                var syncJsonResponse = PelvilixFunctionHelper.CreatePelvilixSubWarehouseTransferPicking(syncData);
                                // The result is read as status|message. For example, "Yes|Created"
                                // splits into two parts and counts as success because "y" or "yes"
                                // is accepted in any case. A result without '|' has one part and
                                // leaves the flag false.
                                if (syncJsonResponse.Success)
                                {
                                    var syncFnResult = syncJsonResponse.Result.Split('|');
                                    if (syncFnResult.Length > 1)
                                    {
                                        if (syncFnResult[0].ToLower() == "y" || syncFnResult[0].ToLower() == "yes")
                                        {
                                            isPelvilixSubWarehouseTransferPickingSync = true;
                                        }
                                        else
                                        {
                                            // A non-yes status keeps its message as the error and
                                            // removes the picking order with this RefNo. If the
                                            // removal answers yes, the flag is also set, so the
                                            // update call still runs in that case.
                                            errorMessage = syncFnResult[1];
                                            var jsonDeleteResponse = PelvilixFunctionHelper.RemovePelvilixPickingOrder(RefNo);
                                            if (jsonDeleteResponse.Success)
                                            {
                                                var jsonDeleteResult = jsonDeleteResponse.Result.Split('|');
                                                if (jsonDeleteResult.Length > 1)
                                                {
                                                    if (jsonDeleteResult[0].ToLower() == "y" || jsonDeleteResult[0].ToLower() == "yes")
                                                    {
                                                        isPelvilixSubWarehouseTransferPickingSync = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                if (isPelvilixSubWarehouseTransferPickingSync)
                                {
                                    // The update is sent only when the flag is set. It carries the
                                    // source bin, the source sub-warehouse code as WhTo and the
                                    // destination bin.
                                    var jsonUpdateResponse = PelvilixFunctionHelper.UpdatePelvilixPickingOrder(new PelvilixPickingOrderRequest
                                    {
                                        CurrentWarehouse = pickingList.Warehouse.WarehouseCode,
                                        DoNo = RefNo,
                                        LocationFrom = pickingList.SourceBin.BinCode,
                                        WhTo = pickingList.SubWarehouse.WarehouseCode,
                                        LocFrom = pickingList.SourceBin.BinCode,
                                        LocTo = pickingList.DestinationBin.BinCode,
                                        Remark = "",
                                        UserId = local_userName,
                                    });
                                    if (jsonUpdateResponse.Success)
                                    {
                                        var jsonResults = jsonUpdateResponse.Result.Split('|');
                                        if (jsonResults.Length > 1)
                                        {
                                            // This step accepts only "Y" in any case, not "yes".
                                            // If the update call fails or returns any other
                                            // status, IsSuccess is left as the log request was
                                            // created.
                                            if (jsonResults[0].ToUpper() == "Y")
                                            {
                                                logRequest.IsSuccess = true;
                                                if (jsonResults.Length > 1)
                                                {
                                                    logRequest.Message = jsonResults[1];
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The error message is empty when the create call itself was
                                    // not successful or its result had a single part. Only this
                                    // path sets IsAlert.
                                    logRequest.IsSuccess = false;
                                    logRequest.Message = errorMessage;
                                    logRequest.IsAlert = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                logRequest.IsSuccess = false;
                                // Joins the exception message, the inner exception message and the
                                // stack trace with " | " separators. A missing part interpolates
                                // as nothing.
                                logRequest.Message = $"{ex.Message}{(ex.InnerException != null ? " | Inner Exception: " + ex.InnerException.Message : null)}{(ex.StackTrace != null ? " | Stack Trace: " + ex.StackTrace : null)}";
                            }
                            // Any unsuccessful outcome, whether from the parsing paths or the
                            // catch, sends an alert. The request is then logged in every case,
                            // successes included.
                            if (!logRequest.IsSuccess)
                            {
                                await AlertHelper.NotifyV1(logRequest);
                            }
                            await APILogHelper.Log(logRequest);
                        });
                    }
                }
                else
                {
                    // This branch writes nothing and creates no order, yet still reports Success
                    // true with its own message.
                    j.Success = true;
                    j.Message = "Serials not found";
                }
                return j;
            }
        }
    }
}
