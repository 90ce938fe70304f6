/*
 * Posts the inventory side of a branch-transfer picking and sends the transfer to the external
 * Pelvilix API. It also holds private helpers that test a serial's location and state and build
 * transaction records. TransferPickingSerialPosting flattens the picked serials into transaction
 * rows, log lines and negative bin-summary rows, then writes each non-empty set through the
 * helpers. TransferPickingIntegration loads the order lines with their item master and sends a
 * DO/DN adjustment request. For non-transfer orders it then fetches a DO number and emails a
 * notification. Both methods run inside Task.Run and hand back the task, and the integration logs
 * its failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;

namespace Cyrivel.Core.V2.Logics;

public static partial class Picking
{
    /// <summary>
    /// Callers must await the returned task to see any exception. summaries and logDescription
    /// belong to the caller and are appended to, never cleared, so anything already in them is also
    /// posted and logged. result must hold an entry for every picked serial, or the log lookup
    /// below throws on null.
    /// </summary>
    public static Task TransferPickingSerialPosting(a_order order, a_delivery_order deliveryorder, a_picking pckorder, List<a_item_serial> result, List<SummaryModel> summaries, List<string> logDescription, long transactionId, int companyId, int userId, string userName, string ipAddress, dynamic logger)
    {
        return Task.Run(async () =>
        {
            // Each picking serial becomes one row. Its TransactionId is the PickingSerialId, so
            // postings can be traced back to the picking line. The row type is BranchTransfer,
            // while OvernightBranchTransfer is passed to the helper as a separate argument.
            List<TransactionModel> transactions = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).Select(y => new TransactionModel()
            {
                ItemSerialId = y.ItemSerialId,
                ItemMasterId = y.a_picking_detail.a_order_detail.ItemMasterId,
                Qty = y.Qty,
                WarehouseId = y.a_picking_detail.a_picking.WarehouseId,
                TransactionId = y.PickingSerialId,
                TransactionType = TransactionType.BranchTransfer
            }).ToList();

            // Same flattening as above, kept as entities so the log text can read the serial's
            // quantity.
            var serials = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).ToList();

            Action<a_picking_serial> logAction = (y) =>
            {
                // Serial, SKU and UOM codes come from the matching entry in result, found by
                // ItemSerialId. The delivery, picking and shipment references are the same on
                // every line.
                logDescription.Add("Serial Transfer Picking [Serial: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).Serial + 
                                                                     "; Qty: " + y.Qty.ToString() + 
                                                                     "; SKU: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_master.Code + 
                                                                     "; UOM: " + result.FirstOrDefault(x => x.ItemSerialId == y.ItemSerialId).a_item_uom.Code + 
                                                                     "; Delivery Order: " + deliveryorder.DeliveryRefNo + 
                                                                     "; Picking Order: " + pckorder.RefNo + 
                                                                     "; Shipment Order: " + order.RefNo + "]");
            };

            serials.ForEach(logAction);

            // Groups the serials by bin and item and negates the summed quantity, because picking
            // removes stock from the bin. For example, two serials of one item in one bin with Qty
            // 1 and 3 give a single row with TotalQty -4. Every member of a group shares the
            // BinId, so taking the bin from the first member is consistent.
            summaries.AddRange(pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).GroupBy(x => new { x.a_item_serial.BinId, x.a_item_serial.ItemMasterId }).Select(s => new SummaryModel()
            {
                Bin = s.FirstOrDefault().a_item_serial.a_bin,
                ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                TotalQty = -s.Sum(a => a.Qty)
            }).ToList());

            // With no picked serials, no inventory transactions are written.
            if (transactions.Count != 0)
            {
                await InventoryHelper.UpdateSerialTransactionWithConnAsync(transactionId.ToString(), transactions, userId, userName, ipAddress, companyId, TransactionType.OvernightBranchTransfer);
            }

            // Checked on the whole list, so entries the caller added earlier are still posted even
            // when this picking adds none.
            if (summaries.Count != 0)
            {
                await InventoryHelper.UpdateBinSummaryWithConnAsync(summaries, companyId);
            }

            // logger is dynamic, so LogWithConnAsync is bound at run time. A missing method fails
            // only when this line runs. The three writes happen one after another, in this order.
            if (logDescription.Count != 0)
            {
                await logger.LogWithConnAsync(TransactionType.BranchTransfer.ToString(), logDescription);
            }
        });
    }

    /// <summary>
    /// pickingList is dynamic and must expose SubWarehouse.Code, DestinationSubWarehouse.Code and
    /// Warehouse.WarehouseId. Every exception is caught and logged below, so the returned task
    /// completes normally even when the integration fails.
    /// </summary>
    public static Task TransferPickingIntegration(a_order order, a_delivery_order deliveryorder, int companyId, int userId, string userName, DbConnection connection, dynamic pickingList, dynamic loggerV1)
    {
		return Task.Run(async () =>
        {
            try
            {
                loggerV1.Log(companyId, TransactionType.OvernightBranchTransfer.ToString(), "Transfer picking integration initiated", null);

                // Dapper multi-mapping splits each row at the ItemMasterId column and attaches the
                // item master to its order detail. The inner join drops any order line whose item
                // master row is missing.
                var orderdetails = connection.Query<a_order_detail, a_item_master, a_order_detail>(@"select * from a_order_detail a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.OrderId = @Order", (header, itemmaster) => 
                {
                    header.a_item_master = itemmaster;

                    return header;

                }, param: new { Order = order.OrderId }, splitOn: "ItemMasterId").ToList(); 

                // ToList never returns null, so this check comes down to whether at least one
                // joined line was found.
                if (orderdetails != null && orderdetails.Count() > 0)
                {

                    // RPDT is the server's local date as eight digits. Each line sends the same
                    // quantity as both ALQT and DLQT. If Qty holds a fraction, the (int) cast
                    // truncates it, so 2.7 is sent as "2".
                    var param = new Cyrivel.Core.Models.Pelvilix.DODNAdjustmentModel()
                    {
                        WHSL = pickingList.SubWarehouse.Code,
                        TWSL = pickingList.DestinationSubWarehouse.Code,
                        WHLO = StandardHelper.GetWarehouse(pickingList.Warehouse.WarehouseId).Code,
                        RPDT = DateTime.Now.ToString("yyyyMMdd"),
                        RORN = order.RefNo,
                        MSGN = "",
                        DODNAdjustmentDetails = orderdetails.Select(x => new Cyrivel.Core.Models.Pelvilix.DODNAdjustmentDetails()
                        {
                            ITNO = x.a_item_master.Code,
                            ALQT = ((int)x.Qty).ToString(),
                            DLQT = ((int)x.Qty).ToString(),
                            TRTP = "MVL"
                        }).ToList()
                    };

                    loggerV1.Log(companyId, TransactionType.OvernightBranchTransfer.ToString(), "M3 DODNRequest initiated", null);
                    // Awaited here, so the DO number step below runs only after this response
                    // arrives.
                    var response = await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.DODNRequest(companyId, userId, userName, param, true, "TransferIssuance", id: order.OrderId);
                    loggerV1.Log(companyId, TransactionType.OvernightBranchTransfer.ToString(), "M3 DODNRequest completed", null);

                    if (response.Success)
                    {
                        // Transfer orders stop after a successful adjustment. Only non-transfer
                        // orders go on to DO number retrieval and the email.
                        if (!order.IsTransfer)
                        {
                            var m3sales = new Cyrivel.Core.Models.Pelvilix.GetM3DOModel()
                            {
                                MGRORN = order.RefNo,
                                F_RORN = order.RefNo,
                                T_RORN = order.RefNo,
                                ANTZDOId = deliveryorder.DeliveryOrderId
                            };

                            // The three RefNo fields of m3sales all carry the same order
                            // reference, and ANTZDOId links the request to this delivery order.
                            var x3dorequest = await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.GetDONumber2(companyId, userId, userName, m3sales, true, "DONumberRetrieval", null);

                            if (x3dorequest.Success)
                            {
                                string notificationName = "Sublocation Transfer (New)";

                                // QueryFirstOrDefault returns null when no row matches. The email
                                // is sent only if the company has an active notification with this
                                // name.
                                var notificationId = connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new { Type = notificationName, compId = companyId });
                                if (notificationId != null)
                                {
                                    Helpers.EmailHelper.SendSubLocationTransferEmail(companyId, deliveryorder.DeliveryOrderId, notificationName);
                                }
                            }
                            else
                            {
                                loggerV1.Log(companyId, TransactionType.OvernightBranchTransfer.ToString(), "Transfer picking (vsfa to non-vsfa) DO number retrieval failed", null);

                                // Returning inside the lambda only ends the task; the failure is
                                // recorded only in the log line above.
                                return;
                            }
                        }
                    }
                    else
                    {
                        // A failed adjustment request skips DO retrieval and the email entirely.
                        loggerV1.Log(companyId, TransactionType.OvernightBranchTransfer.ToString(), "Transfer picking integration failed", null);

                        return;
                    }
                }
                else
                {
                    loggerV1.Log(companyId, TransactionType.OvernightBranchTransfer.ToString(), "M3 DODNRequest not initiated", null);
                }
            }
            catch (Exception ex)
            {
                // The exception is turned into text and logged, not rethrown.
                string exceptionMessage = LogHelper.GetExceptionMessage(ex);

                loggerV1.Log(companyId, TransactionType.OvernightBranchTransfer.ToString(), "Transfer picking integration exception occured: " + exceptionMessage, null);
            }
        });
    }

    #region utility methods
    /// <summary>
    /// itemMasterId is nullable, so with lifted equality a null argument matches only serials whose
    /// ItemMasterId is also null.
    /// </summary>
    private static bool IsItemInSubWarehouse(a_item_serial serial, int? itemMasterId, int subWarehouseId)
    {
        return serial.ItemMasterId == itemMasterId && serial.SubWarehouseId == subWarehouseId;
    }

    private static bool IsSerialInSubWarehouse(a_item_serial serial, a_item_serial pickedSerial, int subWarehouseId)
    {
        return serial.ItemSerialId == pickedSerial.ItemSerialId && serial.SubWarehouseId == subWarehouseId;
    }

    /// <summary>
    /// A serial matches a picking detail only when both its item and its unit of measure match the
    /// order line.
    /// </summary>
    private static bool IsOrderDetailItem(JsonItemSerial serial, a_picking_detail dtl)
    {
        return serial.ItemMasterId == dtl.a_order_detail.ItemMasterId && serial.ItemUomId == dtl.a_order_detail.ItemUomId;
    }

    /// <summary>
    /// Marks the new row as picked, issued and issued on the DO all at once. a_item_serial is null
    /// when result lacks the serial. DateTime.Now is read separately for each field, so the
    /// timestamps can differ slightly.
    /// </summary>
    private static a_picking_serial CreatePickingSerial(JsonItemSerial serial, a_picking_detail dtl, List<a_item_serial> result, int userId)
    {
        return new a_picking_serial()
        {
            ItemSerialId = serial.ItemSerialId,
            IsIssuedDO = true,
            IsIssued = true,
            Qty = serial.Qty,
            IsActive = true,
            IsPicked = true,
            PickedBy = userId,
            PickedDate = DateTime.Now,
            CreatedBy = userId,
            CreatedDate = DateTime.Now,
            a_picking_detail = dtl,
            a_item_serial = result.FirstOrDefault(v => v.ItemSerialId == serial.ItemSerialId),
            LastSyncedDate = DateTime.Now
        };
    }

    /// <summary>
    /// Compares entities through the serial's bin, zone and warehouse chain, so that navigation
    /// must be loaded.
    /// </summary>
    private static bool IsOtherEntitySerial(a_item_serial serial, a_warehouse warehouse)
    {
        return serial.a_bin.a_zone.a_warehouse.EntityId != warehouse.EntityId;
    }

    /// <summary>
    /// True only for a serial in the same entity that is unusable. That means missing while in
    /// transfer transit, or not in the available state (received, not issued, not sold, not in
    /// transit), or active but neither received nor in transit. For example, a serial that is
    /// received and not yet issued passes, but the same serial once issued is invalid.
    /// </summary>
    private static bool IsInvalidEntitySerial(a_item_serial serial, a_warehouse warehouse)
    {
        return serial.a_bin.a_zone.a_warehouse.EntityId == warehouse.EntityId
            && ((serial.IsMissing && serial.IsTransferTransit)
                || !(!serial.IsTransferTransit && !serial.IsIssued && serial.IsReceived && !serial.IsSold)
                || (serial.IsActive && !serial.IsReceived && !serial.IsTransferTransit));
    }

    /// <summary>
    /// Same as the entity check, but at warehouse level, read from the bin's zone.
    /// </summary>
    private static bool IsOtherWarehouseSerial(a_item_serial serial, int warehouseId)
    {
        return serial.a_bin.a_zone.WarehouseId != warehouseId;
    }

    /// <summary>
    /// Applies the same state rules as IsInvalidEntitySerial, limited to serials in the given
    /// warehouse.
    /// </summary>
    private static bool IsInvalidWarehouseSerial(a_item_serial serial, int warehouseId)
    {
        return serial.a_bin.a_zone.WarehouseId == warehouseId
            && ((serial.IsMissing && serial.IsTransferTransit)
                || !(!serial.IsTransferTransit && !serial.IsIssued && serial.IsReceived && !serial.IsSold)
                || (serial.IsActive && !serial.IsReceived && !serial.IsTransferTransit));
    }

    /// <summary>
    /// Runs a staging-bin lookup for each serial. Qty -1 records the unit leaving its origin bin.
    /// pckorder must already contain a picking serial for this item serial, or reading
    /// PickingSerialId throws on null.
    /// </summary>
    private static TransactionModel CreatePickingOutTransaction(a_item_serial serial, a_picking pckorder, DbConnection connection)
    {
        var stagingBin = StandardHelper.GetStagingBinLocation(serial.a_bin.a_zone.WarehouseId, connection, false, false, true);

        return new TransactionModel()
        {
            ItemSerialId = serial.ItemSerialId,
            ItemMasterId = serial.ItemMasterId.Value,
            TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId).PickingSerialId,
            Qty = -1,
            IsPickingSerial = true,
            IsInventoryTransaction = true,
            TransactionType = TransactionType.PickingOBD,
            WarehouseId = serial.a_bin.a_zone.WarehouseId,
            OriginBin = serial.BinId,
            DestinationBin = stagingBin.BinId,
            OriginZone = serial.a_bin.ZoneId,
            DestinationZone = stagingBin.ZoneId,
            OriginWarehouse = serial.a_bin.a_zone.WarehouseId,
            DestinationWarehouse = stagingBin.a_zone.WarehouseId,
            Remark = pckorder.RefNo
        };
    }

    /// <summary>
    /// The staging bin is chosen by warehouse, entity and the item's brand. WarehouseId is taken
    /// from that bin, not from the warehouseId argument. Qty +1 records the arrival in staging.
    /// </summary>
    private static TransactionModel CreateBrandStagingInTransaction(a_item_serial serial, a_picking pckorder, a_warehouse warehouse, int warehouseId, DbConnection connection)
    {
        var stagingBin = StandardHelper.GetStagingLocationByBrand(connection, warehouseId, warehouse.EntityId, serial.a_item_master.ItemBrandId, true, false, false);

        return new TransactionModel()
        {
            ItemSerialId = serial.ItemSerialId,
            ItemMasterId = serial.ItemMasterId.Value,
            TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId).PickingSerialId,
            Qty = 1,
            IsPickingSerial = true,
            IsInventoryTransaction = true,
            TransactionType = TransactionType.PickingStagingIn,
            WarehouseId = stagingBin.a_zone.WarehouseId,
            OriginBin = serial.BinId,
            DestinationBin = stagingBin.BinId,
            OriginZone = serial.a_bin.ZoneId,
            DestinationZone = stagingBin.ZoneId,
            OriginWarehouse = serial.a_bin.a_zone.WarehouseId,
            DestinationWarehouse = stagingBin.a_zone.WarehouseId,
            Remark = pckorder.RefNo
        };
    }

    /// <summary>
    /// The caller supplies the receiving staging bin, so no lookup happens here. WarehouseId is the
    /// passed value, while DestinationWarehouse comes from the bin's zone.
    /// </summary>
    private static TransactionModel CreateReceivingStagingInTransaction(a_item_serial serial, a_picking pckorder, a_bin receivingStagingBin, int warehouseId)
    {
        return new TransactionModel()
        {
            ItemSerialId = serial.ItemSerialId,
            ItemMasterId = serial.ItemMasterId.Value,
            TransactionId = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId).PickingSerialId,
            Qty = 1,
            IsPickingSerial = true,
            IsInventoryTransaction = true,
            TransactionType = TransactionType.PickingStagingIn,
            WarehouseId = warehouseId,
            OriginBin = serial.BinId,
            DestinationBin = receivingStagingBin.BinId,
            OriginZone = serial.a_bin.ZoneId,
            DestinationZone = receivingStagingBin.ZoneId,
            OriginWarehouse = serial.a_bin.a_zone.WarehouseId,
            DestinationWarehouse = receivingStagingBin.a_zone.WarehouseId,
            Remark = pckorder.RefNo
        };
    }
    #endregion
}
