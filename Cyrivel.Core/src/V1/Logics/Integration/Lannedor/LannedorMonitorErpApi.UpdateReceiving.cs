/*
 * Brings an open receiving and its detail lines into line with the purchase order that
 * GetMonitorPurchaseOrder returns, then saves the result. The header is skipped when the order is
 * "Non-RFID Order", and is closed instead when the order is in history. Otherwise the vendor is
 * re-pointed, lines whose order rows are gone are deactivated, and active rows are added or
 * updated. Header and details are then written with Dapper Plus bulk operations inside a
 * transaction scope. Order-transaction step 1 is computed from the stored receiving before the
 * write and step 2 from a re-read afterwards, and both feed InventoryHelper.
 */
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;


namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        #region Update Receiving

        /// <summary>
        /// Mutates existReceiving in place, including VendorId and its a_receiving_detail
        /// collection, before persisting it; id is only forwarded to GetMonitorPurchaseOrder.
        /// </summary>
        public async Task UpdateReceiving(long id, a_receiving existReceiving)
        {
            // Every exception is logged and swallowed, so callers cannot tell a failed sync from a
            // skipped one.
            try
            {
                // Only receivings that are not cancelled, closed or received are synced; any other
                // state returns without a write or log entry.
                if (existReceiving.IsCancelled == false && existReceiving.IsClosed == false && existReceiving.IsReceived == false)
                {
                    var purchaseOrder = await GetMonitorPurchaseOrder(id, existReceiving);
                    // A null order leaves the receiving untouched and writes no log.
                    if (purchaseOrder != null)
                    {
                        if (purchaseOrder.OrderType.Description == "Non-RFID Order")
                            return;

                        // A history order closes the receiving and returns before any detail sync.
                        if (purchaseOrder.Status == (int)PurchaseOrderStatus.History)
                        {
                            await CloseReceiving(existReceiving);
                            return;
                        }

                        // Requires a_vendor to be loaded; if no vendor matches the key, the
                        // current VendorId is kept.
                        if (existReceiving.a_vendor.IntegrationKey != purchaseOrder.BusinessContactId)
                        {
                            var vendor = await GetVendorByIntegrationKey(purchaseOrder.BusinessContactId);
                            if (vendor != null)
                            {
                                existReceiving.VendorId = vendor.VendorId;
                            }
                        }

                        // A detail with a null IntegrationKey is looked up as 0, so it counts as
                        // missing unless an order row has Id 0.
                        var purchaseOrderRowIds = new HashSet<long>(purchaseOrder.Rows.Select(s => s.Id));
                        //Step 1: Deactivate details no longer in the purchase order that have nothing generated or received
                        foreach (var existDetail in existReceiving.a_receiving_detail.Where(w => !purchaseOrderRowIds.Contains(w.IntegrationKey ?? 0)).ToList())
                        {
                            // Lines with anything generated or received stay active even after
                            // their order row disappears.
                            if (existDetail.GeneratedQty == 0 && existDetail.ReceivedQty == 0)
                            {
                                existDetail.IsActive = false;
                                existDetail.DeactivatedBy = _userId;
                                existDetail.DeactivatedDate = DateTime.Now;
                            }
                        }

                        int lineNo = existReceiving.a_receiving_detail.Select(s => s.LineNo).DefaultIfEmpty(0).Max();

                        foreach (var purchaseOrderDetail in purchaseOrder.Rows)
                        {
                            // History rows are neither added nor updated, and because their Id is
                            // still in the set, their existing lines are not deactivated either.
                            if (purchaseOrderDetail.RowStatus != (int)PurchaseOrderRowStatus.History)
                            {
                                var itemMaster = await GetItemMaster(purchaseOrderDetail.Part);
                                var itemUom = await GetItemUom(itemMaster.ItemMasterId, purchaseOrderDetail.Unit, purchaseOrderDetail.ConversionFactor);
                                // Matching ignores IsActive, so an inactive line with this key is
                                // updated but not reactivated.
                                var receivingDetail = existReceiving.a_receiving_detail.FirstOrDefault(f => f.IntegrationKey == purchaseOrderDetail.Id);
                                if (receivingDetail == null)
                                {
                                    lineNo++;

                                    existReceiving.a_receiving_detail.Add(new a_receiving_detail()
                                    {
                                        LineNo = lineNo,
                                        ReceivingId = existReceiving.ReceivingId,
                                        ItemMasterId = itemMaster.ItemMasterId,
                                        ItemUomId = itemUom.ItemUomId,
                                        Qty = purchaseOrderDetail.OrderedQuantity,
                                        IsActive = true,
                                        CreatedBy = _userId,
                                        CreatedDate = DateTime.Now,
                                        IntegrationKey = purchaseOrderDetail.Id,
                                        CtnNumber = purchaseOrder.OurReferenceName,
                                    });
                                }
                                else
                                {
                                    // Quantity and reference follow the order even when quantities
                                    // were already generated.
                                    receivingDetail.Qty = purchaseOrderDetail.OrderedQuantity;
                                    receivingDetail.CtnNumber = purchaseOrder.OurReferenceName;
                                    receivingDetail.UpdatedBy = _userId;
                                    receivingDetail.UpdatedDate = DateTime.Now;
                                    //Item master or uom is changed only while nothing has been generated yet
                                    if (receivingDetail.ItemMasterId != itemMaster.ItemMasterId
                                        || receivingDetail.ItemUomId != itemUom.ItemUomId)
                                    {
                                        // For example, a line with GeneratedQty 3 keeps its old
                                        // item and unit while its Qty still changes.
                                        if (receivingDetail.GeneratedQty == 0)
                                        {
                                            receivingDetail.ItemMasterId = itemMaster.ItemMasterId;
                                            receivingDetail.ItemUomId = itemUom.ItemUomId;
                                        }
                                    }
                                }
                            }
                        }

                        existReceiving.UpdatedBy = _userId;
                        existReceiving.UpdatedDate = DateTime.Now;

                        // A fresh context whose connection is reused by Dapper Plus below; both
                        // are disposed at the end of this block.
                        using var dbContext = new CyrivelDataEntities();
                        using var conn = dbContext.Database.Connection;

                        var orderTransactionModels = new List<OrderTransactionModel>();
                        // Untracked read of the stored state before the save, so step 1 sees the
                        // old values.
                        var receiving = await dbContext.a_receiving.AsNoTracking().FirstOrDefaultAsync(s => s.ReceivingId == existReceiving.ReceivingId);

                        var orderTransactionModel = await InventoryHelper.UpdateOrderTransactionStep1Async(receiving);

                        var options = new TransactionOptions()
                        {
                            Timeout = TimeSpan.FromMinutes(5)
                        };
                        // Async flow lets the scope follow the awaits, and the timeout is five
                        // minutes; without Complete the writes roll back.
                        using (var tx = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
                        {
                            var context = new DapperPlusContext(conn);
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                context.BulkUpdate(existReceiving, options => options.ExcludeDefaultColumns());

                                // Lines that carry an IntegrationKey are merged on that key first,
                                // then the whole collection is merged on ReceivingDetailId.
                                context.BulkMerge(existReceiving.a_receiving_detail.Where(w => w.IntegrationKey != null).ToList(), config =>
                                {
                                    config.ColumnPrimaryKeyExpression = p => p.IntegrationKey;
                                    config.ExcludeDefaultColumns();
                                });
                                
                                context.BulkMerge(existReceiving.a_receiving_detail, config =>
                                {
                                    config.ColumnPrimaryKeyExpression = p => p.ReceivingDetailId;
                                    config.ExcludeDefaultColumns();
                                });
                            });

                            // Commits only if every bulk call inside the pipeline finished without
                            // throwing.
                            tx.Complete();
                        }

                        // Re-read after the commit so step 2 compares against the saved values.
                        var updatedReceiving = await dbContext.a_receiving.AsNoTracking().FirstOrDefaultAsync(s => s.ReceivingId == existReceiving.ReceivingId);
                        orderTransactionModel = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTransactionModel, updatedReceiving);
                        orderTransactionModels.Add(orderTransactionModel);

                        // Update Order Transaction
                        if (orderTransactionModels.Any())
                        {
                            // Passes the logger's user name and client IP along with the
                            // order-transaction models.
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTransactionModels, _userId, _logger.Username, _logger.ClientIP, _compId, OperationType.Update);
                        }

                        // Reached only when every step above succeeded.
                        await _logger.LogAsync(_compId, nameof(UpdateReceiving), $"Receiving Order ({existReceiving.ReceivingRefNo}) has been updated successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, nameof(UpdateReceiving), ex);
            }
        }
        #endregion
    }
}
