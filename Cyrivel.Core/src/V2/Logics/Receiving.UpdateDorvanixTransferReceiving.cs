/*
 * Records the receipt of scanned serials against one delivery order. Inside a new transaction
 * scope it checks that the delivery order is still active and not yet received, and bulk-inserts
 * picking serials and delivery order serials for accepted invalid serials. It then marks the
 * already-issued serials as received, recounts each line's received quantity and rejects the
 * request if any line now exceeds its quantity. Any early return leaves the scope uncompleted, so
 * every write before it is rolled back. Only after the scope has committed, and only when
 * integration is requested, does it group the received serials by SKU and container and post them
 * through PostASNScanning on a fresh connection.
 */
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a failure response rather than throwing when the order is closed or
        /// over-received; compId is used only for the integration post at the end.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixTransferReceiving(JsonTransferReceivingPosting requestBody, int userId, string userName, string ipAddress, int compId)
        {
            // Define a new response object
            var resp = new JsonResponse();

            // List of all ItemSerialId from requestBody
            var requestSerialIdList = requestBody.OrderSerialList.Select(x => x.ItemSerialId).Concat(requestBody.AcceptedInvalidSerialList.Select(x => x.ItemSerialId)).ToList();

            // Need db connection to run as transaction scope for EF and Dapper
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // RequiresNew starts an independent transaction instead of joining an ambient one, and
            // async flow keeps the scope attached across the awaits below. The one-minute timeout
            // bounds how long the locks from these writes are held.
            using (var scope = new System.Transactions.TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Use Dapper.Plus to insert, update and delete
                using (var context = new DapperPlusContext(connection))
                {
                    // Auto update the primary key using insert result
                    context.Entity<a_discrepancy_log>().Identity(log => log.DiscrepancyLogId);

                    // Update foreign key when insert both entity together
                    context.Entity<a_delivery_order_serial>().Identity(serial => serial.DeliveryOrderSerialId)
                        .Ignore(delSerial => delSerial.a_discrepancy_log)
                        .AfterAction((aType, delSerial) =>
                        {
                            // After a delivery order serial is inserted or merged, its generated
                            // identity is copied into its child discrepancy logs so they carry the
                            // foreign key. The navigation list itself is ignored as a column.
                            if (aType == DapperPlusActionKind.Insert || aType == DapperPlusActionKind.Merge)
                            {
                                delSerial.a_discrepancy_log.ToList().ForEach(dscLog => dscLog.DeliveryOrderSerialId = delSerial.DeliveryOrderSerialId);
                            }
                        });

                    // Update foreign key when insert both entity together
                    context.Entity<a_picking_serial>().Identity(pckSerial => pckSerial.PickingSerialId)
                        .Ignore(pckSerial => pckSerial.a_delivery_order_serial)
                        .AfterAction((aType, pckSerial) =>
                        {
                            if (aType == DapperPlusActionKind.Insert || aType == DapperPlusActionKind.Merge)
                            {
                                // Copies each new PickingSerialId into its child delivery order
                                // serials before AlsoBulkInsert writes them, so the children are
                                // saved with the correct foreign key.
                                pckSerial.a_delivery_order_serial.ToList().ForEach(dserial => dserial.PickingSerialId = pckSerial.PickingSerialId);
                            }
                        });

                    // Get detail to generate picking serial & delivery order serial
                    var sql = @"
                                                    SELECT
	                                                    pdtl.PickingDetailId AS PickingDetailId,
                                                        ddtl.DeliveryOrderDetailId AS DeliveryOrderDetailId,
                                                        odtl.ItemMasterId AS ItemMasterId,
                                                        pck.WarehouseId AS WarehouseId
                                                    FROM a_delivery_order dord
                                                    INNER JOIN a_delivery_order_detail ddtl
	                                                    ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                    INNER JOIN a_order ord 
	                                                    ON dord.OrderId = ord.OrderId
                                                    INNER JOIN a_picking pck
	                                                    ON ord.OrderId = pck.OrderId
                                                    INNER JOIN a_picking_detail pdtl 
	                                                    ON pck.PickingId = pdtl.PickingId
                                                    INNER JOIN a_order_detail odtl 
	                                                    ON pdtl.OrderDetailId = odtl.OrderDetailId AND ddtl.ItemMasterId = odtl.ItemMasterId
                                                    WHERE dord.DeliveryOrderId = @OrderId AND dord.IsActive AND NOT dord.IsReceived
                        ";
                    // Returns one dynamic row per picking detail and delivery order detail pair
                    // that share an item. Only orders that are active and not yet received
                    // qualify, which is why the dynamic values are cast below.
                    var orderDetailList = await connection.QueryAsync(sql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

                    // An empty result means the order is inactive, already received or not found,
                    // so the method returns before any write happens.
                    if (!orderDetailList.Any())
                    {
                        resp.Success = false;
                        resp.Message = "Order has been closed or deactivated";
                        return resp;
                    }

                    // Generate the invalid serial here so that can run bulk insert
                    if (requestBody.AcceptedInvalidSerialList.Any())
                    {
                        // Collects the parent rows so they can all be written in one bulk insert
                        // with their children.
                        var newPickingSerialList = new List<a_picking_serial>();
                        // Add returns false for an entry that is already present, so the Where
                        // filter below lets each invalid serial through at most once across all
                        // rows. For example, if item X appears on two rows with two invalid
                        // serials, both serials attach to the first row and none attach to the
                        // second.
                        var handledInvalidSerials = new HashSet<object>();

                        // If an item appears on more than one row, each invalid serial for it is
                        // created only once, on the first matching row.
                        foreach (var orderDetail in orderDetailList)
                        {
                            // Because of the && short-circuit, an entry is added to the set only
                            // when its item matches this row, so entries for other items remain
                            // available for later rows.
                            foreach (var invalidSerial in requestBody.AcceptedInvalidSerialList.Where(x => x.ItemMasterId == (ulong)orderDetail.ItemMasterId && handledInvalidSerials.Add(x)))
                            {
                                // Each accepted invalid serial becomes a quantity-1 picking serial
                                // that is already flagged picked, issued and received-invalid. Its
                                // single child delivery order serial is already marked received,
                                // so the recount below includes it.
                                newPickingSerialList.Add(new a_picking_serial {
                                    PickingDetailId = (long)orderDetail.PickingDetailId,
                                    ItemSerialId = (long)invalidSerial.ItemSerialId,
                                    Qty = 1,
                                    IsReceivedInvalid = true,
                                    IsActive = true,
                                    IsPicked = true,
                                    IsIssuedDO = true,
                                    IsIssued = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PickedBy = userId,
                                    PickedDate = DateTime.Now,
                                    ReceivingContainer = requestBody.ContainerId,
                                    a_delivery_order_serial = new List<a_delivery_order_serial> { 
                                        new a_delivery_order_serial { DeliveryOrderDetailId = (long)orderDetail.DeliveryOrderDetailId, IsReceived = true, ReceivedBy = userId, ReceivedDate = DateTime.Now } 
                                    }
                                });
                            }
                        }

                        // Parents are inserted first so the AfterAction can fill their identities
                        // into the children, and only then are the children inserted.
                        context.BulkInsert(newPickingSerialList).AlsoBulkInsert(pckSerial => pckSerial.SelectMany(x => x.a_delivery_order_serial));
                    }

                    // Normal flow, picking serial and delivery order serial already generated from other process
                    sql = "UPDATE a_delivery_order_serial SET IsReceived = true, ReceivedBy = @User, ReceivedDate = @ReceivedDate WHERE DeliveryOrderSerialId IN @SerialId";
                    // OrderSerialId values are matched against DeliveryOrderSerialId, and Dapper
                    // expands the list into the IN clause. These serials were created by an
                    // earlier process, so only their received flags change here.
                    await connection.ExecuteAsync(sql, new { SerialId = requestBody.OrderSerialList.Select(x => x.OrderSerialId).ToList(), User = userId, ReceivedDate = DateTime.Now }).ConfigureAwait(false);

                    // Update in 1 statement
                    sql = @"
                                                            UPDATE
                                                                a_delivery_order_detail AS ddtl
                                                            INNER JOIN
                                                            (
                                                                SELECT
	                                                                ddtl.DeliveryOrderDetailId,
	                                                                COUNT(dserial.DeliveryOrderSerialId) AS ReceivedQty
                                                                FROM a_delivery_order_detail ddtl 
                                                                INNER JOIN a_delivery_order_serial dserial 
	                                                                ON ddtl.DeliveryOrderDetailId = dserial.DeliveryOrderDetailId
                                                                WHERE ddtl.DeliveryOrderId = @OrderId
	                                                                AND dserial.IsReceived
                                                                GROUP BY ddtl.DeliveryOrderDetailId
                                                            ) AS dsummary
                                                                ON ddtl.DeliveryOrderDetailId = dsummary.DeliveryOrderDetailId
                                                            SET ddtl.ReceivedQty = dsummary.ReceivedQty
                                                            WHERE ddtl.DeliveryOrderId = @OrderId
                        ";
                    // Recomputes ReceivedQty from scratch as the count of received serials per
                    // line, including rows just inserted and rows received in earlier sessions.
                    // For example, a line with 3 received serials gets 3. A line with no received
                    // serials finds no match in the inner join and keeps its existing value.
                    await connection.ExecuteAsync(sql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

                    // Check is some SKU is overly received
                    sql = "SELECT * FROM a_delivery_order_detail WHERE DeliveryOrderId = @OrderId AND ReceivedQty > Qty LIMIT 1";
                    // LIMIT 1 is used because only the existence of an over-received line matters.
                    var countSKU = await connection.QueryFirstOrDefaultAsync<a_delivery_order_detail>(sql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false);

                    // For example, a line with Qty 5 and a recount of 6 lands here. Returning
                    // disposes the scope without Complete, which rolls back the inserts and
                    // updates above.
                    if (countSKU != null) {
                        resp.Success = false;
                        resp.Message = "Pending qty of some SKU have been updated by other user, please clear all and scan again";
                        return resp;
                    }

                    // For Integration xMethod
                    if (requestBody.HasIntegration)
                    {
                        // Update container if there is container scanned
                        sql = "UPDATE a_picking_serial SET ReceivingContainer = @Container WHERE PickingSerialId IN @SerialId";
                        // Only the pre-existing serials need their container set here, because the
                        // invalid serials were inserted with ContainerId already in place.
                        await connection.ExecuteAsync(sql, new { SerialId = requestBody.OrderSerialList.Select(x => x.PickingSerialId).ToList(), Container = requestBody.ContainerId }).ConfigureAwait(false);

                        // Commit the current transaction before call the integration transaction
                        scope.Complete();
                    }
                    else
                    {
                        // Complete only marks the transaction for commit. The commit itself
                        // happens when the scope is disposed at the end of the using blocks.
                        scope.Complete();
                    }
                }
            }

            // Runs after the scope has been disposed, so the integration query sees committed data
            // and a failure here does not undo the receipt.
            if (requestBody.HasIntegration) // Has integration with method
            {
                // This connection sits outside any transaction scope of this method.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Write logic for receiving sku for ASN scanning
                    var integrateHeader = new DorvanixASNScanningJson
                    {
                        WarehouseId = requestBody.WarehouseId,
                        AsnNumber = requestBody.OrderNo,
                        ReceiptDate = DateTime.Now,
                    };

                    // Get picking serial first then unique sku
                    var sql = @"
                                                    SELECT
	                                                    MAX(odtl.IntegrationKey) AS LineNo,
                                                        sku.Code AS ItemMasterCode,
                                                        COUNT(dserial.DeliveryOrderSerialId) AS ScannedQty,
	                                                    pserial.ReceivingContainer AS Remark
                                                    FROM a_delivery_order_serial dserial
                                                    INNER JOIN a_picking_serial pserial 
	                                                    ON dserial.PickingSerialId = pserial.PickingSerialId
                                                    INNER JOIN a_picking_detail pdtl 
	                                                    ON pserial.PickingDetailId = pdtl.PickingDetailId
                                                    INNER JOIN a_order_detail odtl
	                                                    ON pdtl.OrderDetailId = odtl.OrderDetailId
                                                    INNER JOIN a_item_master sku
	                                                    ON odtl.ItemMasterId = sku.ItemMasterId
                                                    INNER JOIN a_delivery_order_detail ddtl
	                                                    ON dserial.DeliveryOrderDetailId = ddtl.DeliveryOrderDetailId
                                                    INNER JOIN a_delivery_order dord
	                                                    ON ddtl.DeliveryOrderId = dord.DeliveryOrderId
                                                    WHERE dord.DeliveryOrderId = @OrderId AND pserial.ItemSerialId IN @SerialId
                                                        AND pserial.IsActive AND pserial.IsPicked AND pserial.IsIssued
                                                        AND dserial.IsReceived
                                                    GROUP BY sku.Code, pserial.ReceivingContainer
                    ";
                    // requestSerialIdList holds both normal and accepted invalid serial ids. Rows
                    // are grouped by SKU code and container, and each group carries the largest
                    // IntegrationKey as LineNo. For example, three serials of SKU A in container
                    // C1 and one in C2 give two rows with quantities 3 and 1.
                    var skuList = await connection.QueryAsync<JsonSKU>(sql, new { OrderId = requestBody.OrderId, SerialId = requestSerialIdList }).ConfigureAwait(false);

                    foreach (var sku in skuList)
                    {
                        // The count is narrowed to int, the unit is fixed at EA, and the container
                        // is sent as CartonID.
                        var integrateDetail = new DorvanixASNScanningDetailJson
                        {
                            AsnLineNumber = sku.LineNo.ToString(),
                            Sku = sku.ItemMasterCode,
                            ReceiptQty = (int)sku.ScannedQty,
                            UOM = "EA",
                            CartonID = sku.Remark
                        };

                        // Each group becomes one detail line, so an SKU split across containers is
                        // posted as several lines.
                        integrateHeader.Details.Add(integrateDetail);
                    }

                    // Any exception from the post propagates to the caller even though the receipt
                    // has already been committed.
                    await PostASNScanning(connection, compId, userId, requestBody.OrderId, integrateHeader, true).ConfigureAwait(false);
                }
            }

            // Return response to UI
            resp.Success = true;
            // This is reached only when neither check returned early and, if integration was
            // requested, the post completed without throwing.
            return resp;
        }
    }
}
