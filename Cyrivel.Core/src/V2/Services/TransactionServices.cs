/*
 * Turns order transactions into history rows through Entity Framework, all in one context and one
 * SaveChanges. Each transaction becomes an a_order_tran header with a collection of
 * a_order_tran_detail rows. The header and its details get a reference id column only when
 * OrderType is one of the types the method checks for. A detail's CreatedBy and CreatedDate are
 * read only from the first detail of each transaction.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Core.V2.Services
{
    /// <summary>
    /// Stateless: each call opens and disposes its own data context, so instances hold nothing
    /// between calls.
    /// </summary>
    public class TransactionServices
    {
        /// <summary>
        /// Writes the order history of a run: one a_order_tran row for each order transaction,
        /// keyed on the order of its OrderType (an unset OrderType is a receiving order), with one
        /// a_order_tran_detail row for each line (its old and new values). The action type of the
        /// line names the transaction; the user and date are the line's, else the run's user and
        /// now.
        /// </summary>
        public void AddHistoryTransaction(List<OrderTransactionModel> orderTransactions)
        {
            // A null or empty list returns before any context is opened, so nothing is written.
            if (orderTransactions == null || orderTransactions.Count == 0)
                return;

            // This is the fallback user for headers whose first detail has no CreatedBy. It takes
            // the first non-null CreatedBy across all details of all transactions, in list order.
            // For example, CreatedBy values null, 7 and 9 give 7. If every value is null, it falls
            // back to 0.
            var transactionBy = orderTransactions.SelectMany(x => x.TransactionDetail).Select(x => x.CreatedBy).FirstOrDefault(x => x.HasValue) ?? 0;
            using (var db = new CyrivelDataEntities())
            {
                // Every transaction gets its own header, so duplicate entries in the list produce
                // duplicate history rows.
                foreach (var tran in orderTransactions)
                {
                    // Both receiving order types fill the receiving columns (ReceivingId and
                    // ReceivingDetailId). An OrderType not matched in the initializer below leaves
                    // every reference column null.
                    var isReceiving = tran.OrderType == OrderType.Receiving || tran.OrderType == OrderType.ReceivingOrder;
                    // If there are no details, TranType is null and the user is the fallback
                    // above. The date is now, and the header is saved with no detail rows.
                    var firstDetail = tran.TransactionDetail.FirstOrDefault();
                    var order_tran = new a_order_tran()
                    {
                        TranType = firstDetail != null ? firstDetail.ActionType : null,
                        ReceivingId = isReceiving ? tran.TransactionId : null,
                        OrderId = tran.OrderType == OrderType.PurchaseOrder ? tran.TransactionId : null,
                        PickingId = tran.OrderType == OrderType.Picking ? tran.TransactionId : null,
                        DeliveryOrderId = tran.OrderType == OrderType.DeliveryOrder ? tran.TransactionId : null,
                        DiscrepancyId = tran.OrderType == OrderType.Discrepancy ? (int?)tran.TransactionId : null,
                        AdjustmentId = tran.OrderType == OrderType.Adjustment ? tran.TransactionId : null,
                        MiscId = tran.OrderType == OrderType.Miscellaneous ? tran.TransactionId : null,
                        TransactionBy = firstDetail != null && firstDetail.CreatedBy.HasValue ? firstDetail.CreatedBy.Value : transactionBy,
                        TransactionDate = firstDetail != null && firstDetail.CreatedDate.HasValue ? firstDetail.CreatedDate.Value : DateTime.Now,
                        a_order_tran_detail = tran.TransactionDetail.Select(x => new a_order_tran_detail
                        {
                            ReceivingDetailId = isReceiving ? x.DetailId : null,
                            OrderDetailId = tran.OrderType == OrderType.PurchaseOrder ? x.DetailId : null,
                            PickingDetailId = tran.OrderType == OrderType.Picking ? x.DetailId : null,
                            DeliveryOrderDetailId = tran.OrderType == OrderType.DeliveryOrder ? x.DetailId : null,
                            DiscrepancyDetailId = tran.OrderType == OrderType.Discrepancy ? (int?)x.DetailId : null,
                            AdjustmentSerialId = tran.OrderType == OrderType.Adjustment ? x.DetailId : null,
                            MiscDetailId = tran.OrderType == OrderType.Miscellaneous ? x.DetailId : null,
                            JsonOldValue = x.JsonOldValue,
                            JsonNewValue = x.JsonNewValue,
                            IsEdited = x.IsEdited,
                        }).ToList()
                    };
                    // Adding the header also adds the detail rows attached through its navigation
                    // collection. They are inserted with it and take its key.
                    db.a_order_tran.Add(order_tran);
                }
                // All headers and details are saved in this single call, after the loop. If it
                // fails, none of them are written.
                db.SaveChanges();
            }
        }
    }
}
