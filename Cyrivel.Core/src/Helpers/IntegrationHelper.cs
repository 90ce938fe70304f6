/*
 * Routes a stock transaction to an external system according to the company's code, builds that
 * system's request from database records, and returns one ResponseModel. For the "garvonia"
 * company, the branch fills the item list inside the caller's IntegrationModel and hands the model
 * to an OracleNetSuiteAPI method. For the "pelvilix" company, it builds request models from
 * receiving, delivery, adjustment, stock count or order records and awaits PelvilixAPI calls. Some
 * Pelvilix branches chain two calls, or loop over calls and stop at the first failure. One
 * database context stays open across all the awaits, and any exception is logged and turned into a
 * failed response.
 */
using Cyrivel.Core.Logics.Integration.GARVONIA;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Holds one static entry point and no state, so calls share nothing except the database they
    /// read.
    /// </summary>
    public class IntegrationHelper
    {
        /// <summary>
        /// Picks a branch from the company code and then from model.TransactionType, and returns
        /// whichever response the branch last assigned. A transaction type with no branch under a
        /// known company returns the freshly constructed ResponseModel unchanged. The method adds
        /// entries to collections on the passed model, so the caller sees those additions
        /// afterwards.
        /// </summary>
        public static async Task<ResponseModel> PostDataAsync(IntegrationModel model)
        {
            // This runs before the try block, so a failure while resolving the user name reaches
            // the caller as an exception rather than as a failed response.
            var username = AclHelper.GetUserName(model.UserId);
            // The logger is used only in the catch block, to record the exception message against
            // the company.
            var lh = new LogHelper
            {
                Controller = "IntegrationHelper",
                Username = username,
                Action = "PostDataAsync"
            };
            var response = new ResponseModel();

            try
            {
                // The context stays open until every awaited external call has finished, because
                // the request models read navigation properties from loaded entities while they
                // are being built.
                using (var db = new CyrivelDataEntities())
                {
                    // An unknown CompId makes Find return null, and reading Code then throws; the
                    // catch block turns that into Success = false with the exception message.
                    var compCode = db.a_company.Find(model.CompId).Code;
                    // The comparison lowercases the stored code, so "GARVONIA" or "Garvonia" also
                    // takes this branch.
                    if (compCode.ToLower() == "garvonia")
                    {
                        if (model.TransactionType == TransactionType.PurchaseOrder)
                        {
                            // Purchase order receipts and transfer-in receipts both post as item
                            // receipts, passing the model exactly as the caller supplied it.
                            response = OracleNetSuiteAPI.PostItemReceipt(model);
                        }
                        else if (model.TransactionType == TransactionType.TransferIn)
                        {
                            response = OracleNetSuiteAPI.PostItemReceipt(model);
                        }
                        else if (model.TransactionType == TransactionType.TransferOut)
                        {
                            // Transfer-out posts the caller's fulfilment model as given; unlike
                            // the sales order branch, no items are added here.
                            response = OracleNetSuiteAPI.PostItemFulfillment(model);
                        }
                        else if (model.TransactionType == TransactionType.SalesOrder)
                        {
                            // Selects the active lines of the order whose RefNo equals the
                            // fulfilment's soid and on which nothing has been picked yet; lines
                            // with any picked quantity are left out.
                            var details = db.a_order_detail.Where(s => s.a_order.RefNo == model.ItemFullfillmentModel.soid && s.IsActive && s.PickedQty == 0).ToList();
                            foreach (var detail in details)
                            {
                                var l = new ItemDetailsModel();
                                l.item_id = detail.a_item_master.Code;
                                // Each unpicked order line is sent as one item with the line's
                                // ordered quantity.
                                l.qty = detail.Qty;
                                // The location comes from the order's a_warehouse1 relation, not
                                // from a_warehouse.
                                l.location = detail.a_order.a_warehouse1.Code;
                                // Items are appended to whatever list the caller already placed on
                                // the model, not to a new list.
                                model.ItemFullfillmentModel.items.Add(l);
                            }
                            response = OracleNetSuiteAPI.PostItemFulfillment(model);
                        }
                        else if (model.TransactionType == TransactionType.Disposal)
                        {
                            // If the warehouse id is not found, wh is null, and the later reads of
                            // wh.Code throw into the catch block.
                            var wh = db.a_warehouse.Find(model.WarehouseId);

                            // Serials are merged into one running total per item master, so the
                            // external system gets one line per SKU instead of one per serial.
                            var skus = new List<SKUwithQty>();

                            foreach (var serial in model.DisposalSerials)
                            {
                                // Example: serials of item 7 disposing 2 and 3, plus a serial of
                                // item 9 disposing 1, give totals of 7 → 5 and 9 → 1.
                                var sku = skus.FirstOrDefault(s => s.ItemMasterId == serial.a_item_serial.ItemMasterId);
                                if (sku == null)
                                {
                                    // A serial with a null ItemMasterId or DisposeQty throws on
                                    // .Value, and the catch block reports the exception message.
                                    sku = new SKUwithQty
                                    {
                                        ItemMasterId = serial.a_item_serial.ItemMasterId.Value,
                                        Qty = serial.DisposeQty.Value
                                    };
                                    skus.Add(sku);
                                }
                                else
                                {
                                    sku.Qty += serial.DisposeQty.Value;
                                }
                            }

                            foreach (var sku in skus)
                            {
                                var d = new ItemDetailsModel();
                                // Each aggregated SKU is looked up once more to get its item code.
                                d.item_id = db.a_item_master.Find(sku.ItemMasterId).Code;
                                d.location = wh.Code;
                                // The total is negated because disposal removes stock; the totals
                                // 5 and 1 from the example above are sent as −5 and −1.
                                d.adjust_qty = -sku.Qty;
                                model.InventoryAdjsModel.items.Add(d);
                            }
                            // The subsidiary is the code of the warehouse's entity, shared by
                            // every line of the adjustment.
                            model.InventoryAdjsModel.subsidiary = wh.a_entity.Code;

                            response = OracleNetSuiteAPI.PostItemAdjustment(model);
                        }
                        else if (model.TransactionType == TransactionType.WriteOff)
                        {
                            var wh = db.a_warehouse.Find(model.WarehouseId);

                            var skus = new List<SKUwithQty>();

                            // Same aggregation as the disposal branch, except that each serial
                            // contributes its whole recorded Qty rather than a separate quantity
                            // to remove.
                            foreach (var serial in model.WriteOffSerials)
                            {
                                var sku = skus.FirstOrDefault(s => s.ItemMasterId == serial.a_item_serial.ItemMasterId);
                                if (sku == null)
                                {
                                    sku = new SKUwithQty
                                    {
                                        ItemMasterId = serial.a_item_serial.ItemMasterId.Value,
                                        Qty = serial.a_item_serial.Qty
                                    };
                                    skus.Add(sku);
                                }
                                else
                                {
                                    sku.Qty += serial.a_item_serial.Qty;
                                }
                            }

                            foreach (var sku in skus)
                            {
                                var d = new ItemDetailsModel();
                                d.item_id = db.a_item_master.Find(sku.ItemMasterId).Code;
                                d.location = wh.Code;
                                d.adjust_qty = -sku.Qty;
                                model.InventoryAdjsModel.items.Add(d);
                            }
                            // Write-offs post through the same item adjustment call as disposals;
                            // only the source of the quantities differs.
                            model.InventoryAdjsModel.subsidiary = wh.a_entity.Code;

                            response = OracleNetSuiteAPI.PostItemAdjustment(model);
                        }
                    }
                    else if (compCode.ToLower() == "pelvilix")
                    {
                        // Each Pelvilix branch copies only Success and Message from the external
                        // result into the response.
                        if(model.TransactionType == TransactionType.Adjustment)
                        {
                            // A missing adjustment leaves this null, and the property reads that
                            // follow throw into the catch block.
                            var adjustment = db.a_adjustment.FirstOrDefault(s => s.AdjustmentId == model.AdjustmentId);

                            // WHLO and CUNO both receive the warehouse code, and RPDT is the
                            // current local date as yyyyMMdd.
                            SyncInventoryAdjustmentModel adjustmentModel = new SyncInventoryAdjustmentModel()
                            {
                                WHSL = adjustment.a_sub_warehouse.Code,
                                WHLO = adjustment.a_warehouse.Code,
                                CUNO = adjustment.a_warehouse.Code,
                                RORN = adjustment.RefNo,
                                RPDT = DateTime.Now.ToString("yyyyMMdd"),
                            };

                            // One transaction type, taken from the adjustment's type, applies to
                            // every detail line, so the direction of the change is not taken from
                            // the sign of each line.
                            var adjustType = adjustment.a_adjustment_type.Code;

                            // Only active serials not yet posted are included, grouped by item
                            // code, and each group totals NewQty − OriginalQty. Example: one
                            // serial from 10 to 7 (−3) and another from 5 to 6 (+1) give −2.
                            foreach (var skuAdjust in adjustment.a_adjustment_serial.Where(s => s.IsActive && !s.IsPosted).GroupBy(s => s.a_item_serial.a_item_master.Code).Select(s => new { SKU = s.FirstOrDefault().a_item_serial.a_item_master.Code, AdjustQty = s.Sum(d => d.NewQty - d.OriginalQty) }).ToList())
                            {
                                var detail = new SyncInventoryAdjustmentDetail
                                {
                                    ITNO = skuAdjust.SKU,
                                    ALQT = skuAdjust.AdjustQty?.ToString("#").Replace("-", ""),
                                    TRTP = adjustType,
                                    DLQT = skuAdjust.AdjustQty?.ToString("#").Replace("-", "")
                                };
                                adjustmentModel.SyncInventoryAdjustmentDetails.Add(detail);
                            }

                            // The final argument names the source record so the Pelvilix call can
                            // relate its result back to this adjustment.
                            var q = await PelvilixAPI.SyncInventoryAdjustment(model.CompId, model.UserId, username, adjustmentModel, true, "Adjustment", adjustment.AdjustmentId);
                            response.Success = q.Success;
                            response.Message = q.Message;
                        }
                        else if(model.TransactionType == TransactionType.StockCount)
                        {
                            // A missing stock count leaves count null, and reading its warehouse
                            // throws into the catch block.
                            var count = db.a_stock_count.FirstOrDefault(s => s.StockCountId == model.StockCountId);
                            // This query is deferred: it runs at the grouping loop below, and by
                            // then lines with no adjustment or with zero adjustment are already
                            // excluded.
                            var skus = db.a_stock_count_complete_detail.Where(s => s.a_stock_count_complete.StockCountId == model.StockCountId && s.AdjustQty.HasValue && s.AdjustQty.Value != 0);
                            // The sub-warehouse comes from model.SubWarehouseId, not from the
                            // stock count record.
                            var subWarehouse = db.a_sub_warehouse.FirstOrDefault(s => s.SubWarehouseId == model.SubWarehouseId);
                            SyncInventoryAdjustmentModel adjustmentModel = new SyncInventoryAdjustmentModel()
                            {
                                WHSL = subWarehouse.Code,
                                WHLO = count.a_warehouse.Code,
                                CUNO = count.a_warehouse.Code,
                                RORN = count.RefNo,
                                RPDT = DateTime.Now.ToString("yyyyMMdd")
                            };
                            // Lines are totalled per item code, and totals that cancel to zero are
                            // dropped after materialising. Example: +3 and −3 on the same SKU give
                            // 0, so no line is sent for that SKU.
                            foreach (var skuAdjust in skus.GroupBy(s => s.a_item_serial.a_item_master.Code).Select(s => new { SKU = s.FirstOrDefault().a_item_serial.a_item_master.Code, AdjustQty = s.Sum(d => d.AdjustQty) }).ToList().Where(s => s.AdjustQty != 0))
                            {
                                var detail = new SyncInventoryAdjustmentDetail
                                {
                                    ITNO = skuAdjust.SKU,
                                    ALQT = skuAdjust.AdjustQty?.ToString("#").Replace("-", ""),
                                    TRTP = skuAdjust.AdjustQty > 0 ? "STI" : "STO",
                                    DLQT = skuAdjust.AdjustQty?.ToString("#").Replace("-", "")
                                };
                                adjustmentModel.SyncInventoryAdjustmentDetails.Add(detail);
                            }
                            var q = await PelvilixAPI.SyncInventoryAdjustment(model.CompId, model.UserId, username, adjustmentModel, true, "StockCountAdjustment", count.StockCountId);
                            response.Success = q.Success;
                            response.Message = q.Message;
                        }
                        else if(model.TransactionType == TransactionType.POCloseWithChargeToOrigianlReceving)
                        {
                            // If the receiving record is not found, no call is made and the
                            // default response is returned.
                            var doc = db.a_receiving.FirstOrDefault(s => s.ReceivingId == model.ReceivingId);
                            if (doc != null)
                            {
                                // Receivings whose DocType equals the configured transfer doc type
                                // are confirmed and short-closed; every other receiving is closed
                                // per purchase order instead.
                                if (doc.DocType == AclHelper.GetPelvilixReceivingSysParameter("PelvilixTransferReceivingDocType", model.CompId))
                                {
                                    // Only active lines with quantity still outstanding are used;
                                    // if none remain, no call is made and the default response is
                                    // returned.
                                    var details = doc.a_receiving_detail.Where(s => s.IsActive && s.Qty - s.ReceivedQty > 0).ToList();
                                    if (details.Count > 0)
                                    {
                                        //Confirmation
                                        var confirmation = new TransferInConfirmationModel()
                                        {
                                            SUNO = doc.a_vendor.Code,
                                            WHLO = StandardHelper.GetWarehouse(doc.WarehouseId).Code,
                                            RIDN = doc.ReceivingRefNo,
                                            MSGN = "",
                                            TransferInConfirmationDetails = details.Select(s => new TransferInConfirmationDetail()
                                            {
                                                RIDI = s.SupplierRefNo,
                                                DLIX = s.SupplierRefNo,
                                                RIDL = s.LineNo.ToString(),
                                                ITNO = s.a_item_master.Code,
                                                RVQA = (s.Qty - s.ReceivedQty).ToString("#"),
                                                RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                            }).ToList()
                                        };

                                        // The confirmation sends the outstanding quantity Qty −
                                        // ReceivedQty of each line, so receiving 6 of 10 sends
                                        // "4".
                                        var q = await PelvilixAPI.TransferInConfirmation(model.CompId, model.UserId, username, confirmation, true, "NonVSFAReceiving", doc.ReceivingId, true);
                                        // The close request is sent only after a successful
                                        // confirmation, and it uses the same outstanding
                                        // quantities.
                                        if (q.Success)
                                        {
                                            //Close
                                            var shortClose = new DODNAdjustmentModel()
                                            {
                                                WHSL = "M1APRV",
                                                CUNO = doc.a_vendor.Code,
                                                WHLO = StandardHelper.GetWarehouse(doc.WarehouseId).Code,
                                                RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                                RORN = doc.ReceivingRefNo,
                                                MSGN = "",
                                                DODNAdjustmentDetails = details.Select(s => new DODNAdjustmentDetails()
                                                {
                                                    ITNO = s.a_item_master.Code,
                                                    ALQT = (s.Qty - s.ReceivedQty).ToString("#"),
                                                    DLQT = (s.Qty - s.ReceivedQty).ToString("#"),
                                                    TRTP = "ST3",
                                                }).ToList()
                                            };

                                            // On this path the close result alone decides the
                                            // response, since the confirmation succeeded.
                                            var q2 = await PelvilixAPI.DODNRequest(model.CompId, model.UserId, username, shortClose, true, "ShortCloseNonVSFAReceiving", doc.ReceivingId, true);
                                            response.Success = q2.Success;
                                            response.Message = q2.Message;
                                        }
                                        else
                                        {
                                            // On a failed confirmation, the confirmation's message
                                            // is returned and no close is sent.
                                            response.Success = false;
                                            response.Message = q.Message;
                                        }
                                    }
                                }
                                else
                                {
                                    // Each distinct SupplierRefNo among the active lines is
                                    // treated as one purchase order number and closed once, even
                                    // when it appears on several lines.
                                    var batches = doc.a_receiving_detail.Where(s => s.IsActive).Select(s => s.SupplierRefNo).Distinct().ToList();

                                    foreach (var batch in batches)
                                    {
                                        var poClose = new POCloseModel()
                                        {
                                            PUNO = batch
                                        };

                                        // All close calls carry the same receiving id, so a batch
                                        // is identified only by its PUNO.
                                        var q = await PelvilixAPI.POClose(model.CompId, model.UserId, username, poClose, true, "ClosePOASNReceiving", doc.ReceivingId);
                                        response.Success = q.Success;
                                        response.Message = q.Message;
                                        // The loop stops at the first failed close and returns
                                        // that failure; earlier successful closes are not undone.
                                        // With no active lines, the default response is returned.
                                        if (!response.Success)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else if(model.TransactionType == TransactionType.TransferInVSFAConfirmationDNAdjustment)
                        {
                            // If the delivery order is not found, nothing is sent and the default
                            // response is returned.
                            var doc = db.a_delivery_order.FirstOrDefault(s => s.DeliveryOrderId == model.DeliveryOrderId);
                            if(doc != null)
                            {
                                // Unlike the receiving branch, no IsActive filter is applied here;
                                // every line with quantity still to receive takes part.
                                var details = doc.a_delivery_order_detail.Where(s => s.Qty - s.ReceivedQty > 0).ToList();
                                if (details.Count > 0)
                                {
                                    // The order's source warehouse is sent as SUNO and its
                                    // destination as WHLO; a null DestinationWarehouseId throws on
                                    // .Value.
                                    var confirmation = new TransferInConfirmationModel()
                                    {
                                        SUNO = StandardHelper.GetWarehouse(doc.a_order.WarehouseId).Code,
                                        WHLO = StandardHelper.GetWarehouse(doc.a_order.DestinationWarehouseId.Value).Code,
                                        RIDN = doc.DeliveryRefNo,
                                        MSGN = "",
                                        TransferInConfirmationDetails = details.Select(s => new TransferInConfirmationDetail()
                                        {
                                            RIDI = doc.ContainerNo,
                                            DLIX = doc.ContainerNo,
                                            RIDL = s.a_delivery_order.a_order.a_order_detail.FirstOrDefault(d => d.ItemMasterId == s.ItemMasterId).LineNo.ToString(),
                                            ITNO = s.a_item_master.Code,
                                            RVQA = (s.Qty - s.ReceivedQty).ToString("#"),
                                            RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                        }).ToList()
                                    };
                                    var q = await PelvilixAPI.TransferInConfirmation(model.CompId, model.UserId, username, confirmation, true, "VSFATransferReceiving", doc.DeliveryOrderId, true);
                                    response.Success = q.Success;
                                    response.Message = q.Message;

                                    // The short-close is sent only after the confirmation
                                    // succeeds; on failure the confirmation's response is
                                    // returned and no close is attempted.
                                    if (q.Success)
                                    {
                                        // The close mirrors the confirmation: the same lines, the
                                        // same outstanding quantities, and the same warehouse
                                        // pair, sent as CUNO and WHLO.
                                        var shortClose = new DODNAdjustmentModel()
                                        {
                                            WHSL = "M1APRV",
                                            CUNO = StandardHelper.GetWarehouse(doc.a_order.WarehouseId).Code,
                                            WHLO = StandardHelper.GetWarehouse(doc.a_order.DestinationWarehouseId.Value).Code,
                                            RPDT = DateTime.Now.ToString("yyyyMMdd"),
                                            RORN = doc.DeliveryRefNo,
                                            MSGN = "",
                                            DODNAdjustmentDetails = details.Select(s => new DODNAdjustmentDetails()
                                            {
                                                ITNO = s.a_item_master.Code,
                                                ALQT = (s.Qty - s.ReceivedQty).ToString("#"),
                                                DLQT = (s.Qty - s.ReceivedQty).ToString("#"),
                                                TRTP = "ST3",
                                            }).ToList()
                                        };

                                        var q2 = await PelvilixAPI.DODNRequest(model.CompId, model.UserId, username, shortClose, true, "ShortCloseTransferOrder", doc.DeliveryOrderId, true);
                                        response.Success = q2.Success;
                                        response.Message = q2.Message;
                                    }
                                }
                            }
                        }
                        else if(model.TransactionType == TransactionType.SOCloseWithShipmentAdjustment)
                        {
                            // A missing order makes the loop below throw into the catch block.
                            var order = db.a_order.FirstOrDefault(s => s.OrderId == model.OrderId);
                            // One shipment adjustment is sent per order line, including inactive
                            // ones, stopping at the first failure, whose result is returned;
                            // otherwise the last call's result is returned. An order with no
                            // lines leaves the default response.
                            foreach (var detail in order.a_order_detail.ToList())
                            {
                                var shipment = new SyncShipmentModel()
                                {
                                    WHLO = StandardHelper.GetWarehouse(order.WarehouseId).Code,
                                    RIDN = order.RefNo,
                                    ITNO = detail.a_item_master.Code,
                                    PLSX = detail.Remark.Split(';')[0].Trim(),
                                    RIDL = detail.LineNo.ToString(),
                                    QTYP = ((int)detail.Qty).ToString(),
                                    RIDI = detail.Remark.Split(';')[1].Trim(),
                                    OEND = "1",
                                };
                                // Every call is tagged with the order id rather than the line, so
                                // lines are told apart only by RIDL and ITNO.
                                var q = await PelvilixAPI.SyncShipmentAdjustment(model.CompId, model.UserId, username, shipment, true, "ClosePickPack", order.OrderId);
                                response.Success = q.Success;
                                response.Message = q.Message;
                                if (!response.Success)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any company code other than the two handled above returns this failure
                        // without calling any external system.
                        response.Success = false;
                        response.Message = "No integration";
                    }
                }
            }
            catch (Exception ex) { response.Success = false; response.Message = ex.Message; lh.Log(model.CompId, "PostDataAsync", ex.Message, null); }

            // The response is returned whether it was filled by a branch, left at its defaults, or
            // set by the catch block.
            return response;
        }
    }
}
