/*
 * Finishes a transfer-in receipt in three parts. One method turns delivery order serials into
 * inventory transactions and receiving-bin summaries, then writes them along with an activity log.
 * Another sends one confirmation per order through PelvilixAPI. A third bulk merges the receiving
 * header, its details, the item serials and the receiving serials. All three work on the shared
 * ReceivingCacheContext, whose request carries the connection, user and company.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Overwrites sfv.transactions but appends to sfv.summaries, so summaries and
        /// logDescription must already exist; the writes then run in the order transactions, bin
        /// summary, log.
        /// </summary>
        private static async Task UpdateTransactionNReceivingSummaryForTransferInAsync(List<a_delivery_order> orders, List<JsonItemSerial> nonDuplicateSerials, ReceivingCacheContext sfv, Func<a_delivery_order_serial, TransactionModel> toTransaction)
        {
            // Every serial of every order detail becomes a transaction through the toTransaction
            // callback, whether or not it is listed in nonDuplicateSerials.
            sfv.transactions = orders.SelectMany(x => x.a_delivery_order_detail.SelectMany(z => z.a_delivery_order_serial)).Select(serial => toTransaction(serial)).ToList();

            // With a null or empty nonDuplicateSerials no summary is added, but transactions are
            // still posted.
            if (nonDuplicateSerials != null && nonDuplicateSerials.Count > 0)
            {
                // The join keeps only serials whose DeliveryOrderSerialId is also in
                // nonDuplicateSerials. Quantities come from the picking serial and are grouped by
                // its bin and item, so two picked serials of qty 3 and 2 for one item in one bin
                // give a single summary of 5. Every summary is booked against the receiving bin.
                sfv.summaries.AddRange(orders.SelectMany(x => x.a_delivery_order_detail.SelectMany(z => z.a_delivery_order_serial)).Join(nonDuplicateSerials, d => d.DeliveryOrderSerialId, k => k.DeliveryOrderSerialId, (d, k) => d).Select(s => s.a_picking_serial).GroupBy(grp => new { grp.BinId, grp.ItemMasterId }).Select(g => new SummaryModel
                {
                    Bin = sfv.receivingBin,
                    ItemMasterId = g.First().ItemMasterId,
                    TotalQty = g.Sum(p => p.Qty)
                }).ToList());
            }

            if (sfv.transactions.Count > 0)
            {
                await InventoryHelper.UpdateSerialTransactionWithConnAsync(sfv.TransactionId, sfv.transactions, sfv.request.userId, sfv.request.userName, sfv.request.ipAddress, sfv.request.compId, TransactionType.ReceivingTransferIn);
            }

            // This runs under the same transaction-count condition as the step above, so it passes
            // whatever sfv.summaries holds, even when no summary was added here.
            if (sfv.transactions.Count > 0)
            {
                await InventoryHelper.UpdateBinSummaryWithConnAsync(sfv.summaries, sfv.request.compId);
            }

            if (sfv.logDescription.Count > 0)
            {
                await sfv.request.Logger.LogWithConnAsync(TransactionType.ReceivingTransferIn.ToString(), sfv.logDescription);
            }
        }

        /// <summary>
        /// Details take this order's entries from nonDuplicateSerials (OrderId matched against
        /// DeliveryOrderId) and group them by item, so serials of qty 2 and 3 for one item give one
        /// detail with quantity "5". The line number comes from the first order detail with that
        /// item, and the item code from the delivery order detail named by the group's first
        /// DetailId.
        /// </summary>
        private static async Task SendTransferInConfirmationToIntegrationAsync(List<a_delivery_order> orders, List<JsonItemSerial> nonDuplicateSerials, ReceivingCacheContext sfv)
        {
            // The try wraps the whole loop, so a failure on one order, such as an empty
            // destination warehouse or a failed detail lookup, is logged and the orders after it
            // are not sent.
            try
            {
                foreach (var order in orders)
                {
                    Cyrivel.Core.Models.Pelvilix.TransferInConfirmationModel confm = new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationModel
                    {
                        SUNO = StandardHelper.GetWarehouse(order.a_order.WarehouseId).Code,
                        WHLO = StandardHelper.GetWarehouse(order.a_order.DestinationWarehouseId.Value).Code,
                        RIDN = order.DeliveryRefNo,
                        MSGN = "",
                        TransferInConfirmationDetails = nonDuplicateSerials.Where(x => x.OrderId == order.DeliveryOrderId).GroupBy(x => x.ItemMasterId).Select(grp => new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationDetail
                        {
                            RIDI = order.ContainerNo,
                            DLIX = order.ContainerNo,
                            RIDL = order.a_order.a_order_detail.FirstOrDefault(x => x.ItemMasterId == grp.FirstOrDefault().ItemMasterId).LineNo.ToString(),
                            ITNO = order.a_delivery_order_detail.FirstOrDefault(x => x.DeliveryOrderDetailId == grp.FirstOrDefault().DetailId).a_item_master.Code,
                            RVQA = grp.Sum(d => (int)d.Qty).ToString(),
                            RPDT = DateTime.Now.ToString("yyyyMMdd")
                        }).ToList()
                    };

                    // The log write is not awaited, so the integration call starts without waiting
                    // for it.
                    _ = sfv.request.Logger.LogWithConnAsync(TransactionType.ReceivingTransferIn.ToString(), new List<string> { "VSFA transfer receiving integration initiated" });
                    await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.TransferInConfirmation(sfv.request.compId, sfv.request.userId, sfv.request.userName, confm, true, "VSFATransferReceiving", order.DeliveryOrderId);
                }

            }
            catch (Exception ex)
            {
                string msg = LogHelper.GetExceptionMessage(ex);
                _ = sfv.request.Logger.LogWithConnAsync(TransactionType.ReceivingTransferIn.ToString(), new List<string> { $"VSFA transfer receiving integration exception occured: {msg}" });
            }
        }

        /// <summary>
        /// Merges the cached receiving graph in one chain: the header, then its details, then the
        /// cached item serial list (the selector ignores its argument), then each item serial's
        /// receiving serials.
        /// </summary>
        private static async Task DapperBulkMergeReceivingAsync(ReceivingCacheContext cacheCtx)
        {
            var dapper_receiving_order = new Cyrivel.Data.Model.a_receiving(); dapper_receiving_order = cacheCtx.dapper_receiving_order;
            var dapper_item_serial = new List<Cyrivel.Data.Model.a_item_serial>(); dapper_item_serial = cacheCtx.dapper_item_serial;
            var context = cacheCtx.context;

            // This is registered before the merge so that each a_receiving_serial inserted or
            // merged in the chain adds its id to cacheCtx.rcvSerialIds.
            context.Entity<a_receiving_serial>().AfterAction((actionType, x) => TrackMergedReceivingSerial(cacheCtx.rcvSerialIds, actionType, x));

            await Task.Run(() =>
            {
                context.BulkMerge(dapper_receiving_order).ThenBulkMerge(y => y.a_receiving_detail).ThenBulkMerge(x => dapper_item_serial).ThenBulkMerge(z => z.a_receiving_serial);
            });
        }
    }
}
