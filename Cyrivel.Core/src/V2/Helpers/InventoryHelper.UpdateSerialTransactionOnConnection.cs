/*
 * Records a batch of serial-number movements as inventory transaction rows. Serials are grouped
 * into one header per item master under a shared transaction id, each serial becomes a detail row
 * linked back to the document it came from, and all rows are written with one Dapper Plus bulk
 * insert. UpdateSerialTransaction first configures the context mapping so that the identity
 * generated for each header is copied onto its details after the header insert, which lets the
 * chained detail insert carry the foreign key. The header list built in the loop is the only state
 * shared between iterations, and looking a serial up in it decides whether the serial starts a new
 * header or adds to an existing one.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// The string TransactionId is the shared key written to every header, while each serial's
        /// own numeric TransactionId is what ends up in the detail link columns; userId is stamped
        /// on each header as TransactionBy.
        /// </summary>
        public static void UpdateSerialTransaction(string TransactionId, IEnumerable<TransactionModel> serials, int userId, DbConnection connection, DapperPlusContext context)
        {
            // Identity on ItemTranId lets the insert read back generated keys, and ignoring the
            // detail collection keeps it from being mapped as a column of a_item_tran. This
            // mapping must be registered before the BulkInsert at the end, since the after-action
            // it adds is what links details to headers.
            context.Entity<a_item_tran>()
                .Table("a_item_tran")
                .Identity(x => x.ItemTranId)
                .Ignore(x => x.a_item_tran_detail)
            .AfterAction((ActionKind, x) =>
            {
                // Only inserts and merges produce a new ItemTranId, so only then is the key copied
                // into each detail, before AlsoBulkInsert writes them.
                if (ActionKind == DapperPlusActionKind.Insert || ActionKind == DapperPlusActionKind.Merge)
                {
                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                }
            });

            LogHelper logHelper = new LogHelper();

            try
            {
                // Despite the name, this holds headers, one per item master, each owning the
                // detail rows built for it.
                List<a_item_tran> dtlList = new List<a_item_tran>();
                // The connection is opened only when it is not already open, and a null connection
                // skips this step; it is left open afterwards, so closing it stays with the
                // caller.
                if (connection != null && connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }


                foreach (var item in serials)
                {
                    // Every header is created with the same TransactionId parameter, so the match
                    // effectively keys on ItemMasterId alone. Example: serials for item 5 with qty
                    // 1, item 5 with qty 2 and item 7 with qty 1 give two headers: item 5 with
                    // TotalQty 3 and two details, and item 7 with TotalQty 1 and one detail. The
                    // search is linear over the list built so far.
                    var serialTran = dtlList.FirstOrDefault(s => s.TransactionId == TransactionId && s.ItemMasterId == item.ItemMasterId);

                    if (serialTran != null)
                    {
                        // Only the quantity accumulates here; the header's other fields keep the
                        // values taken from the first serial of this item master.
                        serialTran.TotalQty += item.Qty;

                        //add serial detail
                        a_item_tran_detail dtl = new a_item_tran_detail()
                        {
                            ItemSerialId = item.ItemSerialId,
                            Qty = item.Qty
                        };

                        // With a TransactionId of zero or less, the detail keeps only serial and
                        // quantity, and no link column is set.
                        if (item.TransactionId > 0)
                        {
                            // Explicit flags take precedence over TransactionType. If any flag is
                            // true, each link column gets TransactionId only when its own flag is
                            // true and null otherwise, and the type is ignored. Example:
                            // IsPickingSerial true with type PackingList sets PickingSerialId and
                            // leaves PackingSerialId null. Several true flags set several columns
                            // to the same id.
                            if (item.IsReceivingSerial == true ||
                                item.IsPickingSerial == true ||
                                item.IsPackingSerial == true ||
                                item.IsDeliveryOrderSerial == true ||
                                item.IsStockCountEntry == true ||
                                item.IsDisposalSerial == true ||
                                item.IsWriteOffSerial == true ||
                                item.IsDiscrepancySerial == true ||
                                item.IsQcOrderSerial == true ||
                                item.IsAdjustmentSerial == true)
                            {
                                dtl.ReceivingSerialId = item.IsReceivingSerial == true ? item.TransactionId : null;
                                dtl.PickingSerialId = item.IsPickingSerial == true ? item.TransactionId : null;
                                dtl.PackingSerialId = item.IsPackingSerial == true ? item.TransactionId : null;
                                dtl.DeliveryOrderSerialId = item.IsDeliveryOrderSerial == true ? item.TransactionId : null;
                                dtl.StockCountEntryId = item.IsStockCountEntry == true ? item.TransactionId : null;
                                dtl.DisposalSerialId = item.IsDisposalSerial == true ? (int?)item.TransactionId : null;
                                dtl.WriteOffSerialId = item.IsWriteOffSerial == true ? (int?)item.TransactionId : null;
                                dtl.DiscrepancySerialId = item.IsDiscrepancySerial == true ? (int?)item.TransactionId : null;
                                dtl.QcOrderSerialId = item.IsQcOrderSerial == true ? (int?)item.TransactionId : null;
                                dtl.AdjustmentSerialId = item.IsAdjustmentSerial == true ? item.TransactionId : null;
                            }
                            else
                            {
                                //by types
                                dtl.ReceivingSerialId = (item.TransactionType == TransactionType.InventoryReceiveConsignment ||
                                                        item.TransactionType == TransactionType.SupplierReturn ||
                                                         item.TransactionType == TransactionType.UnPickPickingList ||
                                                         item.TransactionType == TransactionType.RevertedPicking ||
                                                         item.TransactionType == TransactionType.PickToVoid) ? item.TransactionId : null;

                                // No type name appears in more than one of these lists. The
                                // receiving column above also covers supplier returns, unpicks,
                                // reverted picks and pick voids, and a type found in none of the
                                // lists leaves every link column null.
                                dtl.PickingSerialId = (item.TransactionType == TransactionType.InventoryPicking ||
                                                         item.TransactionType == TransactionType.InventoryPickConsignment) ? item.TransactionId : null;

                                dtl.PackingSerialId = (item.TransactionType == TransactionType.PackingList) ? item.TransactionId : null;

                                // Customer returns and both directions of multi-warehouse transfer
                                // share the delivery order column with delivery orders.
                                dtl.DeliveryOrderSerialId = (item.TransactionType == TransactionType.DeliveryOrder ||
                                                            item.TransactionType == TransactionType.CustomerReturn ||
                                                             item.TransactionType == TransactionType.MultiTransferOut ||
                                                             item.TransactionType == TransactionType.MultiTransferIn) ? item.TransactionId : null;

                                dtl.StockCountEntryId = item.TransactionType == TransactionType.StockCountEntry ? item.TransactionId : null;

                                dtl.DisposalSerialId = (item.TransactionType == TransactionType.DisposalPost || item.TransactionType == TransactionType.DisposalVoid) ? (int?)item.TransactionId : null;

                                dtl.WriteOffSerialId = (item.TransactionType == TransactionType.WriteOffPost || item.TransactionType == TransactionType.WriteOffVoid) ? (int?)item.TransactionId : null;

                                dtl.DiscrepancySerialId = (item.TransactionType == TransactionType.DiscrepancyPost) ? (int?)item.TransactionId : null;

                                dtl.QcOrderSerialId = (item.TransactionType == TransactionType.QcOrderPost) ? (int?)item.TransactionId : null;

                                // Both adjustment directions fill the same column, so the detail
                                // itself does not record which direction applied.
                                dtl.AdjustmentSerialId = (item.TransactionType == TransactionType.AdjustmentPlus || item.TransactionType == TransactionType.AdjustmentMinus) ? item.TransactionId : null;
                            }
                        }

                        // The detail joins the existing header's collection, so it is inserted
                        // with that header and receives its ItemTranId.
                        serialTran.a_item_tran_detail.Add(dtl);
                    }
                    else
                    {
                        //add header
                        a_item_tran hdr = new a_item_tran()
                        {
                            TransactionId = TransactionId,
                            TranType = item.TransactionType.ToString(),
                            IsInventoryTransaction = true
                        };

                        // Warehouse, type, remark and the location fields below come from the
                        // first serial seen for this item master.
                        hdr.ItemMasterId = (int)item.ItemMasterId;
                        hdr.TotalQty = item.Qty;
                        hdr.TransactionWarehouseId = item.WarehouseId;
                        hdr.TransactionBy = userId;
                        // Local time is taken when each header is created, so headers in one batch
                        // can differ slightly.
                        hdr.TransactionDate = DateTime.Now;
                        // The conditional yields the value unchanged, with null staying null; the
                        // zone and bin lines below behave the same way.
                        hdr.OriginWarehouseId = item.OriginWarehouse.HasValue == false ? null : item.OriginWarehouse;
                        hdr.DestinationWarehouseId = item.DestinationWarehouse.HasValue == false ? null : item.DestinationWarehouse;
                        hdr.OriginZoneId = item.OriginZone.HasValue == false ? null : item.OriginZone;
                        hdr.DestinationZoneId = item.DestinationZone.HasValue == false ? null : item.DestinationZone;
                        hdr.OriginBinId = item.OriginBin.HasValue == false ? null : item.OriginBin;
                        hdr.DestinationBinId = item.DestinationBin.HasValue == false ? null : item.DestinationBin;
                        hdr.Remark = item.Remark;

                        // Picking headers are marked as not inventory transactions. These are the
                        // same two types that fill PickingSerialId in the type mapping.
                        if (item.TransactionType == TransactionType.InventoryPicking ||
                            item.TransactionType == TransactionType.InventoryPickConsignment)
                        {
                            hdr.IsInventoryTransaction = false;
                        }

                        //add serial detail
                        a_item_tran_detail dtl = new a_item_tran_detail()
                        {
                            ItemSerialId = item.ItemSerialId,
                            Qty = item.Qty
                        };

                        // These are the same linking rules as for an existing header above. The
                        // two blocks are duplicated, so a change to one must be made to the other,
                        // or details will link differently depending on whether they started a
                        // header.
                        if (item.TransactionId > 0)
                        {
                            if (item.IsReceivingSerial == true ||
                                item.IsPickingSerial == true ||
                                item.IsPackingSerial == true ||
                                item.IsDeliveryOrderSerial == true ||
                                item.IsStockCountEntry == true ||
                                item.IsDisposalSerial == true ||
                                item.IsWriteOffSerial == true ||
                                item.IsDiscrepancySerial == true ||
                                item.IsQcOrderSerial == true ||
                                item.IsAdjustmentSerial == true)
                            {
                                dtl.ReceivingSerialId = item.IsReceivingSerial == true ? item.TransactionId : null;
                                dtl.PickingSerialId = item.IsPickingSerial == true ? item.TransactionId : null;
                                dtl.PackingSerialId = item.IsPackingSerial == true ? item.TransactionId : null;
                                dtl.DeliveryOrderSerialId = item.IsDeliveryOrderSerial == true ? item.TransactionId : null;
                                dtl.StockCountEntryId = item.IsStockCountEntry == true ? item.TransactionId : null;
                                dtl.DisposalSerialId = item.IsDisposalSerial == true ? (int?)item.TransactionId : null;
                                dtl.WriteOffSerialId = item.IsWriteOffSerial == true ? (int?)item.TransactionId : null;
                                dtl.DiscrepancySerialId = item.IsDiscrepancySerial == true ? (int?)item.TransactionId : null;
                                dtl.QcOrderSerialId = item.IsQcOrderSerial == true ? (int?)item.TransactionId : null;
                                dtl.AdjustmentSerialId = item.IsAdjustmentSerial == true ? item.TransactionId : null;
                            }
                            else
                            {
                                //by types
                                dtl.ReceivingSerialId = (item.TransactionType == TransactionType.InventoryReceiveConsignment ||
                                                        item.TransactionType == TransactionType.SupplierReturn ||
                                                        item.TransactionType == TransactionType.UnPickPickingList ||
                                                        item.TransactionType == TransactionType.RevertedPicking ||
                                                        item.TransactionType == TransactionType.PickToVoid) ? item.TransactionId : null;

                                dtl.PickingSerialId = (item.TransactionType == TransactionType.InventoryPicking ||
                                                         item.TransactionType == TransactionType.InventoryPickConsignment) ? item.TransactionId : null;

                                dtl.PackingSerialId = (item.TransactionType == TransactionType.PackingList) ? item.TransactionId : null;

                                dtl.DeliveryOrderSerialId = (item.TransactionType == TransactionType.DeliveryOrder ||
                                                            item.TransactionType == TransactionType.CustomerReturn ||
                                                            item.TransactionType == TransactionType.MultiTransferOut ||
                                                            item.TransactionType == TransactionType.MultiTransferIn) ? item.TransactionId : null;

                                dtl.StockCountEntryId = item.TransactionType == TransactionType.StockCountEntry ? item.TransactionId : null;

                                dtl.DisposalSerialId = (item.TransactionType == TransactionType.DisposalPost || item.TransactionType == TransactionType.DisposalVoid) ? (int?)item.TransactionId : null;

                                dtl.WriteOffSerialId = (item.TransactionType == TransactionType.WriteOffPost || item.TransactionType == TransactionType.WriteOffVoid) ? (int?)item.TransactionId : null;

                                dtl.DiscrepancySerialId = (item.TransactionType == TransactionType.DiscrepancyPost) ? (int?)item.TransactionId : null;

                                dtl.QcOrderSerialId = (item.TransactionType == TransactionType.QcOrderPost) ? (int?)item.TransactionId : null;

                                dtl.AdjustmentSerialId = (item.TransactionType == TransactionType.AdjustmentPlus || item.TransactionType == TransactionType.AdjustmentMinus) ? item.TransactionId : null;
                            }
                        }

                        // The header is added to the list after its first detail, so later serials
                        // of the same item master find it in the lookup.
                        hdr.a_item_tran_detail.Add(dtl);
                        dtlList.Add(hdr);
                    }
                }

                // One call writes all headers, then every detail through the chained insert; the
                // after-action registered at the top runs between the two and supplies each
                // detail's ItemTranId. Nothing is written until the loop has built the whole
                // batch, so an exception inside the loop writes no rows.
                context.BulkInsert(dtlList).AlsoBulkInsert(s => s.a_item_tran_detail);

            }
            catch (Exception)
            {
                // The exception is rethrown as is, keeping its original stack trace.
                throw;
            }
        }
    }
}
