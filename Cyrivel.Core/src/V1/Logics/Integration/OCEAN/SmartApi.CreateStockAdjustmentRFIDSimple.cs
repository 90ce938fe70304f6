using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using JsonDataClass.Ocean;

namespace Cyrivel.Core.V1.Logics.Integration.OCEAN
{
    public partial class SmartApi
    {
        /// <summary>
        /// Id is the primary key of the record selected by the flags. userId is written as PostedBy
        /// when posting succeeds, while username only tags log entries. The method returns the
        /// service's deserialized reply and lets any exception from the lookups, the queries or the
        /// HTTP call reach the caller.
        /// </summary>
        public static async Task<JsonOceanPostCreateStockAdjustmentRFIDSimpleResponse> CreateStockAdjustmentRFIDSimple(int userId, string username, int compId, bool enableDebugMode, int Id, LogHelper Logger, bool IsDisposal = false, bool IsWriteOff = false, bool IsAdjustment = false, bool IsReceive = false, bool IsDelivery = false, bool IsTransferReceiving = false, bool IsTransferIssuance = false, bool IsStockCount = false)
        {
            // One context serves the whole call, so the entity lookups below and the Dapper
            // queries run through its connection against the same database.
            var db = new CyrivelDataEntities();
            // ST is the payload each branch fills; it is wrapped in the outer request object only
            // after the branch chain finishes.
            var ST = new StockAdjustmentRFIDPOSTSimple();
            var JsonCSOJsonPostItemMaster = new JsonOceanPostCreateStockAdjustmentRFIDSimple();
            var JsonCSOJsonPostItemMasterResponse = new JsonOceanPostCreateStockAdjustmentRFIDSimpleResponse();
            try
            {
                var conn = db.Database.Connection;
                var ItemNo = 1;
                // Message text for the log entries; a branch overwrites it with its own record
                // reference.
                var information = "";
                // Declared outside the branches because the handling after the HTTP call reads
                // these two records again to update their posted state; when another branch runs
                // they stay new, unsaved entities.
                var Receiving = new a_receiving();
                var TransferReceiving = new a_delivery_order();

                if (IsReceive)
                {
                    // FindAsync returns null when no row has this key, which the next check guards
                    // against.
                    Receiving = await db.a_receiving.FindAsync(new object[] { Id });
                    if (Receiving != null && Receiving.IsActive)
                    {
                        // PostedCount is nullable: a record never posted gets 1, otherwise the
                        // stored count plus one. For example a stored count of 2 yields 3, and the
                        // same value is written back after a successful post.
                        var PostCount = (Receiving.PostedCount is null) ? 1 : Receiving.PostedCount + 1;

                        // PadLeft pads to the width held in the class member numberFormat and
                        // leaves longer strings unchanged. With a width of 3, a count of 3 becomes
                        // "003", so reference RO10 gives document ID RO10003, and each repost of
                        // the same receiving gets a distinct ID.
                        var suffix = PostCount.ToString().PadLeft(numberFormat, '0');
                        ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = Receiving.ReceivingRefNo + suffix;
                        ST.DocumentHeader.AcLocationID = Receiving.a_warehouse.Code;
                        ST.DocumentHeader.DocumentDate = Receiving.CreatedDate;
                        // The type ID is sent as a literal; receiving uses NEW, while the other
                        // branches use AVAILABLE or NOT_AVAILABLE.
                        ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = "NEW";
                        // Creator and editor both resolve from the record's creator, not the
                        // calling user. The two timestamps are the time of this call, while
                        // DocumentDate keeps the record's creation date.
                        ST.DocumentHeader.CreateBy = AclHelper.GetUserName(Receiving.CreatedBy);
                        ST.DocumentHeader.CreateDate = DateTime.Now;
                        ST.DocumentHeader.EditBy = AclHelper.GetUserName(Receiving.CreatedBy);
                        ST.DocumentHeader.EditDate = DateTime.Now;
                        ST.DocumentHeader.Stamp = 0;

                        // Groups the received, not yet posted serials of the given receiving
                        // details by item and unit. SUM gives the quantity and GROUP_CONCAT joins
                        // the serial numbers with commas. For example, three serials of one item
                        // and unit with Qty 1 each give SumQty 3 and Serials "S1,S2,S3". The !
                        // operator and GROUP_CONCAT are MySQL syntax.
                        var query = @"SELECT SUM(serial.Qty) AS SumQty, 
                                                       GROUP_CONCAT(itemserial.Serial) AS Serials,
                                                       master.Remark AS Remark, 
                                                       master.Code AS Sku, 
                                                       uom.Code AS Uom 
                                                FROM a_receiving_serial serial
                                                INNER JOIN a_receiving_detail detail ON detail.ReceivingDetailId = serial.ReceivingDetailId
                                                INNER JOIN a_item_serial itemserial ON serial.ItemSerialId = itemserial.ItemSerialId 
                                                INNER JOIN a_item_master master ON master.ItemMasterId = itemserial.ItemMasterId
                                                INNER JOIN a_item_uom uom ON uom.ItemUomId = itemserial.ItemUomId
                                                WHERE serial.ReceivingDetailId IN @id AND serial.IsReceived AND !serial.IsPosted GROUP BY master.ItemMasterId, uom.ItemUomId";

                        // Dapper expands the list parameter into the IN clause, one value per
                        // receiving detail, and an empty list matches no rows. The first ToList
                        // buffers all rows before the projection runs.
                        ST.DocumentDetails = conn.Query<dynamic>(query, new { id = Receiving.a_receiving_detail.Select(x => x.ReceivingDetailId).ToList() }).ToList().Select(n =>
                        {
                            // The dynamic cast converts the SUM result to double at runtime, and
                            // Split on commas turns the GROUP_CONCAT string back into one entry
                            // per serial.
                            var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                            {
                                ItemNo = ItemNo++,
                                AcStockID = n.Sku,
                                AcStockUOMID = n.Uom,
                                ItemQuantity = (double)n.SumQty,
                                ItemRemark1 = n.Remark,
                                RFIDSerialNumbers = ((string)n.Serials).Split(',').ToList(),
                            };
                            return stock;

                        }).ToList();

                        // Set only when the record passed the check above; otherwise the log text
                        // stays empty.
                        information = "[Outgoing] POST Receiving Serials To Smart, RO Number: " + Receiving.ReceivingRefNo + "]";

                    }
                }
                else if (IsTransferReceiving)
                {
                    // Stored in the outer TransferReceiving variable, unlike the other delivery
                    // order branches, because the success path marks this order posted.
                    TransferReceiving = await db.a_delivery_order.FindAsync(new object[] { Id });
                    if (TransferReceiving != null && TransferReceiving.IsActive && TransferReceiving.IsTransfer)
                    {
                        // Same post count rule as for receiving, taken from the delivery order's
                        // own PostedCount.
                        var PostCount = (TransferReceiving.PostedCount is null) ? 1 : TransferReceiving.PostedCount + 1;

                        var suffix = PostCount.ToString().PadLeft(numberFormat, '0');
                        ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = TransferReceiving.DeliveryRefNo + suffix;
                        // Location comes from the order's a_warehouse, whereas transfer issuance
                        // below uses a_warehouse1, so the two postings of one transfer carry
                        // different location codes.
                        ST.DocumentHeader.AcLocationID = TransferReceiving.a_order.a_warehouse.Code;
                        ST.DocumentHeader.DocumentDate = TransferReceiving.CreatedDate;
                        ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = "AVAILABLE";
                        ST.DocumentHeader.CreateBy = AclHelper.GetUserName(TransferReceiving.CreatedBy);
                        ST.DocumentHeader.CreateDate = DateTime.Now;
                        ST.DocumentHeader.EditBy = AclHelper.GetUserName(TransferReceiving.CreatedBy);
                        ST.DocumentHeader.EditDate = DateTime.Now;
                        ST.DocumentHeader.Stamp = 0;

                        // Selects the serials of this transfer order that are received, neither
                        // picked nor issued, and whose delivery order serial row is not yet
                        // posted. It reaches the item serial through the picking serial, then sums
                        // and joins them per item and unit.
                        var query = @"SELECT mtr.Code AS Sku, 
                                                       uom.Code AS Uom, 
                                                       SUM(itemsrl.Qty) AS SumQty, 
                                                       mtr.Remark AS Remark, 
                                                       GROUP_CONCAT(itemsrl.Serial) AS Serials
                                                FROM a_delivery_order ord
                                                INNER JOIN a_delivery_order_detail dtl ON dtl.DeliveryOrderId = ord.DeliveryOrderId
                                                INNER JOIN a_delivery_order_serial srl ON srl.DeliveryOrderDetailId = dtl.DeliveryOrderDetailId
                                                INNER JOIN a_picking_serial pcksrl ON pcksrl.PickingSerialId = srl.PickingSerialId
                                                INNER JOIN a_item_serial itemsrl ON itemsrl.ItemSerialId = pcksrl.ItemSerialId
                                                INNER JOIN a_item_master mtr ON mtr.ItemMasterId = itemsrl.ItemMasterId
                                                INNER JOIN a_item_uom uom ON uom.ItemUomId = itemsrl.itemuomid
                                                WHERE ord.DeliveryOrderId = @id AND ord.IsTransfer AND itemsrl.IsReceived AND !itemsrl.IsIssued AND !itemsrl.IsPicked AND !srl.IsPosted 
                                                GROUP BY itemsrl.ItemMasterId, itemsrl.ItemUomId";

                        // The single order key is bound as a scalar parameter, unlike the list
                        // used for receiving.
                        ST.DocumentDetails = conn.Query<dynamic>(query, new { id = TransferReceiving.DeliveryOrderId }).ToList().Select(n =>
                        {
                            var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                            {
                                ItemNo = ItemNo++,
                                AcStockID = n.Sku,
                                AcStockUOMID = n.Uom,
                                ItemQuantity = (double)n.SumQty,
                                ItemRemark1 = n.Remark,
                                RFIDSerialNumbers = ((string)n.Serials).Split(',').ToList(),
                            };
                            return stock;

                        }).ToList();

                        information = "[Outgoing] POST Transfer Receiving Delivery order Serials To Smart, DO Number: " + TransferReceiving.DeliveryRefNo + "]";

                    }
                }
                else if (IsTransferIssuance)
                {
                    // Kept local because transfer issuance never updates posted state after the
                    // call.
                    var TransferIssuance = await db.a_delivery_order.FindAsync(new object[] { Id });
                    if (TransferIssuance != null && TransferIssuance.IsActive && TransferIssuance.IsTransfer)
                    {
                        // The suffix is always built from 1, so every post of the same issuance
                        // carries the same document ID.
                        var suffix = 1.ToString().PadLeft(numberFormat, '0');
                        ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = TransferIssuance.DeliveryRefNo + suffix;
                        // Location is the order's a_warehouse1, the same field the delivery branch
                        // uses.
                        ST.DocumentHeader.AcLocationID = TransferIssuance.a_order.a_warehouse1.Code;
                        ST.DocumentHeader.DocumentDate = TransferIssuance.CreatedDate;
                        ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = "NOT_AVAILABLE";
                        ST.DocumentHeader.CreateBy = AclHelper.GetUserName(TransferIssuance.CreatedBy);
                        ST.DocumentHeader.CreateDate = DateTime.Now;
                        ST.DocumentHeader.EditBy = AclHelper.GetUserName(TransferIssuance.CreatedBy);
                        ST.DocumentHeader.EditDate = DateTime.Now;
                        ST.DocumentHeader.Stamp = 0;

                        // Takes serials that are both picked and issued, with no posted filter.
                        // Every issued serial of the order is therefore included each time this
                        // branch runs.
                        var query = @"SELECT mtr.Code AS Sku, 
                                                       uom.Code AS Uom, 
                                                       SUM(itemsrl.Qty) AS SumQty, 
                                                       mtr.Remark AS Remark, 
                                                       GROUP_CONCAT(itemsrl.Serial) AS Serials
                                                FROM a_delivery_order ord
                                                INNER JOIN a_delivery_order_detail dtl ON dtl.DeliveryOrderId = ord.DeliveryOrderId
                                                INNER JOIN a_delivery_order_serial srl ON srl.DeliveryOrderDetailId = dtl.DeliveryOrderDetailId
                                                INNER JOIN a_picking_serial pcksrl ON pcksrl.PickingSerialId = srl.PickingSerialId
                                                INNER JOIN a_item_serial itemsrl ON itemsrl.ItemSerialId = pcksrl.ItemSerialId
                                                INNER JOIN a_item_master mtr ON mtr.ItemMasterId = itemsrl.ItemMasterId
                                                INNER JOIN a_item_uom uom ON uom.ItemUomId = itemsrl.itemuomid
                                                WHERE ord.DeliveryOrderId = @id AND ord.IsTransfer AND itemsrl.IsPicked AND itemsrl.IsIssued 
                                                GROUP BY itemsrl.ItemMasterId, itemsrl.ItemUomId";

                        ST.DocumentDetails = conn.Query<dynamic>(query, new { id = TransferIssuance.DeliveryOrderId }).ToList().Select(n =>
                        {
                            var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                            {
                                ItemNo = ItemNo++,
                                AcStockID = n.Sku,
                                AcStockUOMID = n.Uom,
                                ItemQuantity = (double)n.SumQty,
                                ItemRemark1 = n.Remark,
                                RFIDSerialNumbers = ((string)n.Serials).Split(',').ToList(),
                            };
                            return stock;

                        }).ToList();

                        information = "[Outgoing] POST Transfer Issuance Delivery Order Serials To Smart, DO Number: " + TransferIssuance.DeliveryRefNo + "]";

                    }
                }
                else if (IsDelivery)
                {
                    // Any active delivery order passes this check, but the query's !ord.IsTransfer
                    // condition means a transfer order found here yields no detail rows.
                    var Deliver = await db.a_delivery_order.FindAsync(new object[] { Id });
                    if (Deliver != null && Deliver.IsActive)
                    {
                        var suffix = 1.ToString().PadLeft(numberFormat, '0');
                        ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = Deliver.DeliveryRefNo + suffix;
                        ST.DocumentHeader.AcLocationID = Deliver.a_order.a_warehouse1.Code;
                        ST.DocumentHeader.DocumentDate = Deliver.CreatedDate;
                        ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = "NOT_AVAILABLE";
                        ST.DocumentHeader.CreateBy = AclHelper.GetUserName(Deliver.CreatedBy);
                        ST.DocumentHeader.CreateDate = DateTime.Now;
                        ST.DocumentHeader.EditBy = AclHelper.GetUserName(Deliver.CreatedBy);
                        ST.DocumentHeader.EditDate = DateTime.Now;
                        ST.DocumentHeader.Stamp = 0;

                        // Same shape as the issuance query, except that it requires a non-transfer
                        // order.
                        var query = @"SELECT mtr.Code AS Sku, 
                                                       uom.Code AS Uom, 
                                                       SUM(itemsrl.Qty) AS SumQty, 
                                                       mtr.Remark AS Remark, 
                                                       GROUP_CONCAT(itemsrl.Serial) AS Serials
                                                FROM a_delivery_order ord
                                                INNER JOIN a_delivery_order_detail dtl ON dtl.DeliveryOrderId = ord.DeliveryOrderId
                                                INNER JOIN a_delivery_order_serial srl ON srl.DeliveryOrderDetailId = dtl.DeliveryOrderDetailId
                                                INNER JOIN a_picking_serial pcksrl ON pcksrl.PickingSerialId = srl.PickingSerialId
                                                INNER JOIN a_item_serial itemsrl ON itemsrl.ItemSerialId = pcksrl.ItemSerialId
                                                INNER JOIN a_item_master mtr ON mtr.ItemMasterId = itemsrl.ItemMasterId
                                                INNER JOIN a_item_uom uom ON uom.ItemUomId = itemsrl.itemuomid
                                                WHERE ord.DeliveryOrderId = @id AND !ord.IsTransfer AND itemsrl.IsPicked AND itemsrl.IsIssued 
                                                GROUP BY itemsrl.ItemMasterId, itemsrl.ItemUomId";

                        ST.DocumentDetails = conn.Query<dynamic>(query, new { id = Deliver.DeliveryOrderId }).ToList().Select(n =>
                        {
                            var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                            {
                                ItemNo = ItemNo++,
                                AcStockID = n.Sku,
                                AcStockUOMID = n.Uom,
                                ItemQuantity = (double)n.SumQty,
                                ItemRemark1 = n.Remark,
                                RFIDSerialNumbers = ((string)n.Serials).Split(',').ToList(),
                            };
                            return stock;

                        }).ToList();

                        information = "[Outgoing] POST Delivery Order Serials To Smart, DO Number: " + Deliver.DeliveryRefNo + "]";

                    }
                }
                else if (IsDisposal)
                {
                    // FindAsync returns null for an unknown key; the log text below is set
                    // whenever the disposal exists, even when the approval check does not fill ST.
                    var Disposal = await db.a_disposal.FindAsync(new object[] { Id });
                    if (Disposal != null)
                    {
                        // Only an active, approved, not rejected and not cancelled disposal fills
                        // the header and details.
                        if (Disposal.IsActive && Disposal.IsApproved && !Disposal.IsRejected && !Disposal.IsCancelled)
                        {
                            // RefNo is used as is, without a post count suffix.
                            ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = Disposal.RefNo;
                            ST.DocumentHeader.AcLocationID = Disposal.a_warehouse.Code;
                            ST.DocumentHeader.DocumentDate = Disposal.CreatedDate;
                            ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = "NOT_AVAILABLE";
                            ST.DocumentHeader.CreateBy = AclHelper.GetUserName(Disposal.CreatedBy);
                            ST.DocumentHeader.CreateDate = DateTime.Now;
                            ST.DocumentHeader.EditBy = AclHelper.GetUserName(Disposal.CreatedBy);
                            ST.DocumentHeader.EditDate = DateTime.Now;
                            ST.DocumentHeader.Stamp = 0;

                            // Built in memory from navigation collections instead of SQL. Active
                            // disposal serials are mapped to their item serials, then grouped by
                            // item master and unit. FirstOrDefault of each group is never null
                            // because GroupBy yields no empty groups; it supplies the codes and
                            // remark. Qty is summed, and the Serial values form the list directly,
                            // so no comma splitting is needed.
                            ST.DocumentDetails = Disposal.a_disposal_serial.Where(s => s.IsActive).Select(x => x.a_item_serial).ToList().GroupBy(v => new { v.ItemMasterId, v.ItemUomId }).Select(n =>
                            {
                                var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                                {
                                    ItemNo = ItemNo++,
                                    AcStockID = n.FirstOrDefault().a_item_master.Code,
                                    AcStockUOMID = n.FirstOrDefault().a_item_uom.Code,
                                    ItemQuantity = (double)n.Sum(x => x.Qty),
                                    ItemRemark1 = n.FirstOrDefault().a_item_master.Remark,
                                    RFIDSerialNumbers = n.Select(x => x.Serial).ToList(),
                                };
                                return stock;

                            }).ToList();
                        }

                        information = "[Outgoing] POST Disposal Serials To Smart, Disposal Number: " + Disposal.RefNo + "]";

                    }
                }
                else if (IsWriteOff)
                {
                    var WriteOff = await db.a_write_off.FindAsync(new object[] { Id });
                    if (WriteOff != null)
                    {
                        if (WriteOff.IsActive && WriteOff.IsApproved && !WriteOff.IsRejected && !WriteOff.IsCancelled)
                        {
                            ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = WriteOff.RefNo;
                            ST.DocumentHeader.AcLocationID = WriteOff.a_warehouse.Code;
                            ST.DocumentHeader.DocumentDate = WriteOff.CreatedDate;
                            ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = "NOT_AVAILABLE";
                            ST.DocumentHeader.CreateBy = AclHelper.GetUserName(WriteOff.CreatedBy);
                            ST.DocumentHeader.CreateDate = DateTime.Now;
                            ST.DocumentHeader.EditBy = AclHelper.GetUserName(WriteOff.CreatedBy);
                            ST.DocumentHeader.EditDate = DateTime.Now;
                            ST.DocumentHeader.Stamp = 0;

                            // Same grouping as disposal, over the write-off's active serial rows.
                            ST.DocumentDetails = WriteOff.a_write_off_serial.Where(s => s.IsActive).Select(x => x.a_item_serial).ToList().GroupBy(v => new { v.ItemMasterId, v.ItemUomId }).Select(n =>
                            {
                                var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                                {
                                    ItemNo = ItemNo++,
                                    AcStockID = n.FirstOrDefault().a_item_master.Code,
                                    AcStockUOMID = n.FirstOrDefault().a_item_uom.Code,
                                    ItemQuantity = (double)n.Sum(x => x.Qty),
                                    ItemRemark1 = n.FirstOrDefault().a_item_master.Remark,
                                    RFIDSerialNumbers = n.Select(x => x.Serial).ToList(),
                                };
                                return stock;

                            }).ToList();
                        }

                        information = "[Outgoing] POST Write Off Serials To Smart, Write Off Number: " + WriteOff.RefNo + "]";

                    }
                }
                else if (IsAdjustment)
                {
                    var Adjustment = await db.a_adjustment.FindAsync(new object[] { Id });
                    if (Adjustment != null)
                    {
                        if (Adjustment.IsActive && Adjustment.IsApproved && !Adjustment.IsRejected && !Adjustment.IsCancelled)
                        {
                            ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = Adjustment.RefNo;
                            ST.DocumentHeader.AcLocationID = Adjustment.a_warehouse.Code;
                            ST.DocumentHeader.DocumentDate = Adjustment.CreatedDate;
                            // Direction comes from the adjustment type: IsAdjustIn sends
                            // AVAILABLE, otherwise NOT_AVAILABLE.
                            ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = Adjustment.a_adjustment_type.IsAdjustIn ? "AVAILABLE" : "NOT_AVAILABLE";
                            ST.DocumentHeader.CreateBy = AclHelper.GetUserName(Adjustment.CreatedBy);
                            ST.DocumentHeader.CreateDate = DateTime.Now;
                            ST.DocumentHeader.EditBy = AclHelper.GetUserName(Adjustment.CreatedBy);
                            ST.DocumentHeader.EditDate = DateTime.Now;
                            ST.DocumentHeader.Stamp = 0;

                            // Groups the active adjustment serial rows themselves by their item
                            // serial's master and unit, so the quantity is the summed QtyToAdjust
                            // rather than the item serial's Qty. For example, rows adjusting 1 and
                            // 2 of the same item and unit give 3.
                            ST.DocumentDetails = Adjustment.a_adjustment_serial.Where(s => s.IsActive).GroupBy(v => new { v.a_item_serial.ItemMasterId, v.a_item_serial.ItemUomId }).Select(n =>
                            {
                                var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                                {
                                    ItemNo = ItemNo++,
                                    AcStockID = n.FirstOrDefault().a_item_serial.a_item_master.Code,
                                    AcStockUOMID = n.FirstOrDefault().a_item_serial.a_item_uom.Code,
                                    ItemQuantity = (double)n.Sum(x => x.QtyToAdjust),
                                    ItemRemark1 = n.FirstOrDefault().a_item_serial.a_item_master.Remark,
                                    RFIDSerialNumbers = n.Select(x => x.a_item_serial.Serial).ToList(),
                                };
                                return stock;

                            }).ToList();
                        }

                        // Set whenever the adjustment exists, independent of the approval check
                        // above.
                        information = "[Outgoing] POST Adjustment Serials To Smart, Adjustment Number: " + Adjustment.RefNo + "]";

                    }

                }
                else if (IsStockCount)
                {
                    var StockCount = await db.a_stock_count.FindAsync(new object[] { Id });
                    // Only an active, completed stock count is posted.
                    if (StockCount != null && StockCount.IsActive && StockCount.IsCompleted)
                    {
                        ST.DocumentHeader.AcRFIDCyrivelStockAdjustmentMID = StockCount.RefNo;
                        ST.DocumentHeader.AcLocationID = StockCount.a_warehouse.Code;
                        ST.DocumentHeader.DocumentDate = StockCount.CreatedDate;
                        ST.DocumentHeader.DefaultAcRFIDCyrivelStockAdjustmentTypeID = "AVAILABLE";
                        ST.DocumentHeader.CreateBy = AclHelper.GetUserName(StockCount.CreatedBy);
                        ST.DocumentHeader.CreateDate = DateTime.Now;
                        ST.DocumentHeader.EditBy = AclHelper.GetUserName(StockCount.CreatedBy);
                        ST.DocumentHeader.EditDate = DateTime.Now;
                        ST.DocumentHeader.Stamp = 0;

                        // Sums SystemQty over the counted detail rows of this stock count, per
                        // item and unit. The item master and unit are LEFT JOINed, so serials
                        // lacking them still produce a row, with null Sku and Uom.
                        var query = @"SELECT master.Code AS Sku, uom.Code AS Uom, 
                                                       SUM(detail.SystemQty) AS SumQty, 
                                                       master.Remark, 
                                                       GROUP_CONCAT(serial.Serial) AS Serials
                                                FROM a_stock_count_complete_detail detail
                                                INNER JOIN a_stock_count_complete complete ON complete.StockCountCompleteId = detail.StockCountCompleteId
                                                INNER JOIN a_stock_count header ON header.StockCountId = complete.StockCountId
                                                INNER JOIN a_item_serial serial ON serial.itemserialid = detail.ItemSerialId
                                                LEFT JOIN a_item_master master ON master.ItemMasterId = serial.ItemMasterId
                                                LEFT JOIN a_item_uom uom ON uom.ItemUomId = serial.ItemUomId
                                                WHERE header.StockCountId = @id AND detail.IsCounted GROUP BY master.ItemMasterId, uom.ItemUomId";

                        ST.DocumentDetails = conn.Query<dynamic>(query, new { id = StockCount.StockCountId }).ToList().Select(n =>
                        {
                            var stock = new AcRFIDCyrivelStockAdjustmentDPOSTSimple
                            {
                                ItemNo = ItemNo++,
                                AcStockID = n.Sku,
                                AcStockUOMID = n.Uom,
                                ItemQuantity = (double)n.SumQty,
                                ItemRemark1 = n.Remark,
                                RFIDSerialNumbers = ((string)n.Serials).Split(',').ToList(),
                            };
                            return stock;

                        }).ToList();

                        information = "[Outgoing] POST Completed Stock Count Serials To Smart, Stock Count Number: " + StockCount.RefNo + "]";

                    }
                }

                // Wraps ST in the request envelope and serializes it once; the same string is both
                // the HTTP body and the logged Body.
                JsonCSOJsonPostItemMaster.StockAdjustment = ST;
                var jsonString = JsonConvert.SerializeObject(JsonCSOJsonPostItemMaster);
                // restClient is a shared member of the partial class; restRequest and response
                // are locals of this call.
                var restRequest = new RestRequest(PostCreateStockAdjustmentRFIDSimpleEndPoint + "?format=json", Method.Post).AddJsonBody(jsonString);
                // The outcome is read from response.IsSuccessful below; both branches also
                // deserialize the response body.
                var response = await restClient.ExecuteAsync(restRequest);

                // Tags attached to every log entry of this call.
                var requestType = "Outgoing";
                var requestBy = "Smart";
                // Snapshot of the outgoing request for logging. QueryString joins query parameters
                // as name=value with &, so a=1 and b=2 give "a=1&b=2". DefaultIfEmpty makes it an
                // empty string when there are none, since Aggregate without a seed throws on an
                // empty sequence. Headers uses ToDictionary, which throws if a header name appears
                // twice.
                var requestMsg = new
                {
                    ClientIp = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    Uri = restRequest.Resource,
                    QueryString = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => current + "&" + next),
                    Headers = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    Body = jsonString
                };

                // The request is logged before the outcome is known; each branch below logs it
                // again together with the response body.
                if (enableDebugMode)
                {
                    Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMsg, destructureObjects: true).Information(information);
                }
                if (response.IsSuccessful)
                {
                    // Insert log for response
                    if (enableDebugMode)
                    {
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMsg, destructureObjects: true).ForContext("Response", response.Content, destructureObjects: true).Information(information);
                    }

                    // Only receiving and transfer receiving record posting state. The flag is
                    // checked again because Receiving holds a new, blank entity when another
                    // branch ran.
                    if (IsReceive && Receiving != null && Receiving.IsActive)
                    {
                        // Recomputed from the same unchanged PostedCount used before the call, so
                        // the stored count matches the suffix just sent.
                        var PostCount = (Receiving.PostedCount is null) ? 1 : Receiving.PostedCount + 1;

                        // now() takes the database server's time, while the header timestamps used
                        // the application's DateTime.Now.
                        var updateQuery = "UPDATE a_receiving SET PostedCount = @count, IsPosted = true, PostedDate = now(), PostedBy = @user WHERE ReceivingId = @id";
                        await conn.ExecuteAsync(updateQuery, new
                        {
                            count = PostCount,
                            user = userId,
                            id = Receiving.ReceivingId
                        }).ConfigureAwait(false);

                        // Uses the same detail list and filter as the earlier select, so the
                        // serials just sent are marked posted and the next post of this receiving
                        // excludes them. Rows changed in between are the exception.
                        var updateDetailQuery = "UPDATE a_receiving_serial SET IsPosted = true, PostedDate = now(), PostedBy = @user WHERE ReceivingDetailId IN @id AND IsReceived AND !IsPosted";
                        await conn.ExecuteAsync(updateDetailQuery, new
                        {
                            user = userId,
                            id = Receiving.a_receiving_detail.Select(x => x.ReceivingDetailId).ToList()
                        }).ConfigureAwait(false);
                    }

                    if (IsTransferReceiving && TransferReceiving != null && TransferReceiving.IsActive)
                    {
                        var PostCount = (TransferReceiving.PostedCount is null) ? 1 : TransferReceiving.PostedCount + 1;

                        // The IsTransfer condition repeats the branch check, so a non-transfer
                        // order is never updated here.
                        var updateQuery = "UPDATE a_delivery_order SET PostedCount = @count, IsPosted = true, PostedDate = now(), PostedBy = @user WHERE DeliveryOrderId = @id AND IsTransfer";
                        await conn.ExecuteAsync(updateQuery, new
                        {
                            count = PostCount,
                            user = userId,
                            id = TransferReceiving.DeliveryOrderId
                        }).ConfigureAwait(false);

                        // Marks the delivery order serial rows of this transfer that are still
                        // unposted and whose item serial is received and neither picked nor
                        // issued. This is how the transfer receiving query leaves them out on the
                        // next post.
                        var updateDetailQuery = @"UPDATE a_delivery_order_serial serial 
                                                    INNER JOIN a_picking_serial pckserial ON pckserial.PickingSerialId = serial.PickingSerialId
                                                    INNER JOIN a_item_serial itemsrl ON itemsrl.ItemSerialId = serial.ItemSerialId
                                                    INNER JOIN a_delivery_order_detail detail ON detail.DeliveryOrderDetailId = serial.DeliveryOrderDetailId
                                                    INNER JOIN a_delivery_order ord ON ord.DeliveryOrderId = detail.DeliveryOrderId
                                                    SET serial.IsPosted = true, serial.PostedDate = now(), serial.PostedBy = @user 
                                                    WHERE ord.DeliveryOrderId = @id AND ord.IsTransfer AND serial.IsPosted = false AND itemsrl.IsReceived AND itemsrl.IsPicked = false AND itemsrl.IsIssued = false";

                        await conn.ExecuteAsync(updateDetailQuery, new
                        {
                            user = userId,
                            id = TransferReceiving.DeliveryOrderId
                        }).ConfigureAwait(false);
                    }
                    // The reply body is deserialized into the returned type; the caller inspects
                    // the service's own fields to learn the result.
                    JsonCSOJsonPostItemMasterResponse = JsonConvert.DeserializeObject<JsonOceanPostCreateStockAdjustmentRFIDSimpleResponse>(response.Content);
                }
                else
                {
                    // On failure nothing is marked posted; the response is logged only in debug
                    // mode and its body is still deserialized and returned.
                    if (enableDebugMode)
                    {
                        Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", requestMsg, destructureObjects: true).ForContext("Response", response.Content, destructureObjects: true).Information(information);
                    }

                    JsonCSOJsonPostItemMasterResponse = JsonConvert.DeserializeObject<JsonOceanPostCreateStockAdjustmentRFIDSimpleResponse>(response.Content);
                }
            }
            catch (Exception)
            {
                // Rethrows the same exception with its original stack trace.
                throw;
            }

            // Reached only when no exception occurred; both outcomes above replaced the initial
            // empty response object.
            return JsonCSOJsonPostItemMasterResponse;
        }
    }
}
