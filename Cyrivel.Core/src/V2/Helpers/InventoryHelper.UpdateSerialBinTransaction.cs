/*
 * Records a serial's move between bins as a detail row under a header row shared by matching
 * movements, maps a fill percentage to a color name, and finds the receiving or delivery reference
 * behind a header. UpdateSerialBinTransaction either adds to a matching header's totals or creates
 * a new header, and in both cases adds a detail row pointing to the header.
 * GetTransactionReference reads those detail rows back and follows their receiving or
 * delivery-order links to a reference number. DefineSpaceColor uses no stored data.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Linq;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Records one serial's movement between bins as a detail row under a grouped header. The
        /// method returns nothing, and failures are rethrown to the caller. In the new-header branch
        /// the header and detail saves share one database transaction, so a failure after the header
        /// save rolls the header back.
        /// </summary>
        public static void UpdateSerialBinTransaction(string TransactionId, string TranType, long SerialId, int PackageQty, int? OriginBinId, int? DestinationBinId,
      decimal Qty, int TransactionWarehouseId, int UserId, string Remark, TransactionType transactType, long? id, long? OriginSerialId = null, long? ParentSerialId = null)
        {
            // Each call creates its own context, so the rows read and saved here are not shared
            // with any context the caller holds.
            var context = new CyrivelDataEntities();
            try
            {
                // Find looks up the serial by primary key; when no serial has that id, nothing is
                // read or written and the method returns quietly.
                var serial = context.a_item_serial.Find(SerialId);
                if (serial != null)
                {
                    // A header is reused only when all seven fields match, including the serial's
                    // item master and the user. The same TransactionId therefore gets separate
                    // headers for different items, bin pairs or users.
                    var transaction = context.a_item_tran.FirstOrDefault(s => s.TransactionId == TransactionId
                    && s.TranType == TranType
                    && s.ItemMasterId == serial.ItemMasterId
                    && s.OriginBinId == OriginBinId
                    && s.DestinationBinId == DestinationBinId
                    && s.TransactionWarehouseId == TransactionWarehouseId
                    && s.TransactionBy == UserId);

                    // For an existing header the totals grow by this call's amounts: a header at
                    // TotalPackages 3 and TotalQty 12.5, given PackageQty 2 and Qty 5, becomes 5
                    // and 17.5.
                    if (transaction != null)
                    {
                        transaction.TotalPackages += PackageQty;
                        transaction.TotalQty += Qty;
                        // Marking the entry Modified makes SaveChanges write all of the header's
                        // columns, not only the two totals.
                        context.Entry(transaction).State = System.Data.Entity.EntityState.Modified;
                        // Only the column for the given transactType receives id; the others stay
                        // null. Receiving_Putaway and Receiving_Direct_Put_Away both fill
                        // ReceivingSerialId. Disposal, Write_Off, Discrepancy and Qc_Order cast id
                        // to int, so a null id throws there, and the catch below rethrows it.
                        var detail = new a_item_tran_detail
                        {
                            ItemTranId = transaction.ItemTranId,
                            ItemSerialId = serial.ItemSerialId,
                            Package = PackageQty,
                            Qty = Qty,
                            ReceivingSerialId = transactType == TransactionType.Receiving_Putaway || transactType == TransactionType.Receiving_Direct_Put_Away ? id : null,
                            PickingSerialId = transactType == TransactionType.Picking ? id : null,
                            PackingSerialId = transactType == TransactionType.Packing ? id : null,
                            DeliveryOrderSerialId = transactType == TransactionType.Delivery_Order ? id : null,
                            StockCountEntryId = transactType == TransactionType.StockCount ? id : null,
                            DisposalSerialId = transactType == TransactionType.Disposal ? (int)id : null,
                            WriteOffSerialId = transactType == TransactionType.Write_Off ? (int)id : null,
                            DiscrepancySerialId = transactType == TransactionType.Discrepancy ? (int)id : null,
                            QcOrderSerialId = transactType == TransactionType.Qc_Order ? (int)id : null,
                            OriginSerialId = OriginSerialId,
                            ParentSerialId = ParentSerialId,
                        };
                        context.a_item_tran_detail.Add(detail);
                        // A single SaveChanges writes the header update and the detail insert
                        // together, so this branch needs no explicit transaction.
                        context.SaveChanges();
                    }
                    else
                    {
                        // Reading ItemMasterId.Value throws when the serial has no item master,
                        // before anything is saved. TransactionDate is the server's local time.
                        var newTransaction = new a_item_tran
                        {
                            TransactionId = TransactionId,
                            TranType = TranType,
                            ItemMasterId = serial.ItemMasterId.Value,
                            OriginBinId = OriginBinId,
                            DestinationBinId = DestinationBinId,
                            TotalPackages = PackageQty,
                            TotalQty = Qty,
                            TransactionWarehouseId = TransactionWarehouseId,
                            TransactionBy = UserId,
                            TransactionDate = DateTime.Now,
                            Remark = Remark
                        };
                        // This branch calls SaveChanges twice, so the explicit transaction is what
                        // keeps the header and its first detail together.
                        using (var dbTransaction = context.Database.BeginTransaction())
                        {
                            transaction = newTransaction;
                            context.a_item_tran.Add(transaction);
                            // The header is saved first so that ItemTranId holds its stored key
                            // before that key is copied into the detail.
                            context.SaveChanges();

                            var detail = new a_item_tran_detail
                            {
                                ItemTranId = transaction.ItemTranId,
                                ItemSerialId = serial.ItemSerialId,
                                Package = PackageQty,
                                Qty = Qty,
                                ReceivingSerialId = transactType == TransactionType.Receiving_Putaway || transactType == TransactionType.Receiving_Direct_Put_Away ? id : null,
                                PickingSerialId = transactType == TransactionType.Picking ? id : null,
                                PackingSerialId = transactType == TransactionType.Packing ? id : null,
                                DeliveryOrderSerialId = transactType == TransactionType.Delivery_Order ? id : null,
                                StockCountEntryId = transactType == TransactionType.StockCount ? id : null,
                                DisposalSerialId = transactType == TransactionType.Disposal ? (int)id : null,
                                WriteOffSerialId = transactType == TransactionType.Write_Off ? (int)id : null,
                                DiscrepancySerialId = transactType == TransactionType.Discrepancy ? (int)id : null,
                                QcOrderSerialId = transactType == TransactionType.Qc_Order ? (int)id : null,
                                OriginSerialId = OriginSerialId,
                                ParentSerialId = ParentSerialId,
                            };

                            context.a_item_tran_detail.Add(detail);
                            context.SaveChanges();
                            // If an exception leaves this block before Commit, disposing the
                            // transaction rolls back the header insert as well.
                            dbTransaction.Commit();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows the original exception with its stack trace unchanged.
                throw;
            }
        }

        public static string DefineSpaceColor(decimal percentage)
        {
            var color = "Maroon";
            // Every band uses a strict greater-than test, so a boundary value falls into the band
            // below it. 95 gives "Red" and 95.5 gives "FireBrick". Values above 100 still give
            // "FireBrick", and zero or any negative value reaches the final else and gives
            // "White".
            if (percentage > 95)
            {
                //95% - 100%
                color = "FireBrick";
            }
            else if (percentage > 90)
            {
                //90% - 95%
                color = "Red";
            }
            else if (percentage > 85)
            {
                //85% - 90%
                color = "IndianRed";
            }
            else if (percentage > 80)
            {
                //80% - 85%
                color = "OrangeRed";
            }
            else if (percentage > 75)
            {
                //75% - 80%
                color = "Tomato";
            }
            else if (percentage > 70)
            {
                //70% - 75%
                color = "Orange";
            }
            else if (percentage > 65)
            {
                //65% - 70%
                color = "Yellow";
            }
            else if (percentage > 60)
            {
                //60% - 65%
                color = "YellowGreen";
            }
            else if (percentage > 50)
            {
                //50% - 60%
                color = "SpringGreen";
            }
            else if (percentage > 40)
            {
                //40% - 50%
                color = "PaleGreen";
            }
            else if (percentage > 30)
            {
                //30% - 40%
                color = "DodgerBlue";
            }
            else if (percentage > 20)
            {
                //20% - 30%
                color = "DeepSkyBlue";
            }
            else if (percentage > 10)
            {
                //10% - 20%
                color = "LightSkyBlue";
            }
            else if (percentage > 0)
            {
                //0% - 10%
                color = "AliceBlue";
            }
            else
            {
                // 0%
                color = "White";
            }

            return color;
        }

        /// <summary>
        /// Returns the reference number of the receiving or delivery order that one of the header's
        /// detail rows links to, or an empty string when no detail row links to either.
        /// </summary>
        public static string GetTransactionReference(long ItemTranId)
        {
            var context = new CyrivelDataEntities();
            string TransactionReference = "";
            // Only detail rows with a receiving or delivery-order serial qualify. Without an
            // ordering, if several qualify, the row used is whichever one the database returns
            // first.
            var history = context.a_item_tran_detail.FirstOrDefault(s => s.ItemTranId == ItemTranId && (s.ReceivingSerialId.HasValue || s.DeliveryOrderSerialId.HasValue));
            if (history != null)
            {
                // A row that holds both ids is read as a receiving, because the receiving check
                // comes first.
                if (history.ReceivingSerialId.HasValue)
                {
                    // Walks from the receiving serial through its receiving detail to the
                    // receiving header's reference number. Appending to the empty starting string
                    // is the same as assigning it.
                    TransactionReference += history.a_receiving_serial.a_receiving_detail.a_receiving.ReceivingRefNo;
                }
                else if (history.DeliveryOrderSerialId.HasValue)
                {
                    // Walks the delivery-order chain the same way, from the serial through the
                    // detail to the delivery order's reference number.
                    TransactionReference += history.a_delivery_order_serial.a_delivery_order_detail.a_delivery_order.DeliveryRefNo;
                }
            }
            // When no qualifying row exists, neither branch runs and the empty starting value is
            // returned.
            return TransactionReference;
        }
    }
}
