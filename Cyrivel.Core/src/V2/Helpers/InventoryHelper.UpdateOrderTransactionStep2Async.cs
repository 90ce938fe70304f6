/*
 * Builds a change snapshot for one inventory document. The first non-null of a receiving, order,
 * picking or delivery order is turned into JSON: one entry for its header and one for each detail
 * line. That JSON is stored as JsonNewValue on the matching OrderTransactionDetailModel inside the
 * passed or newly created transaction model. Entries are matched by DetailId, with null used for
 * the header, and an entry that is missing is created with no old value. The local database
 * context is used only to look up vendor, customer, item master and unit-of-measure rows for
 * display codes. IsEdited is then set by comparing new and old JSON text, so old values must
 * already be on the entries when this is called.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using Newtonsoft.Json;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Only one document is processed: receiving wins over order, order over picking, and
        /// picking over delivery order. If all four are null, the model is returned unchanged, or a
        /// fresh empty one when orderTran is also null. Passing an existing orderTran lets this
        /// call refresh the new values of a snapshot whose old values were captured earlier.
        /// </summary>
        public static async Task<OrderTransactionModel> UpdateOrderTransactionStep2Async(
            OrderTransactionModel orderTran = null,
            a_receiving receiving = null,
            a_order order = null,
            a_picking picking = null,
            a_delivery_order deliveryOrder = null)
        {
            // The context lives for the whole call and is disposed on return; it is only queried
            // here, nothing is saved through it.
            using (var db = new CyrivelDataEntities())
            {
                // With no model passed, every entry created below starts with a null JsonOldValue,
                // so all of them come out flagged as edited.
                if (orderTran == null)
                    orderTran = new OrderTransactionModel();

                // Each branch fills this with only the rows its details reference, so the per-line
                // lookups below run in memory instead of querying once per line.
                List<a_item_master> itemMasterList;
                List<a_item_uom> itemUomList;
                OrderTransactionDetailModel docNoJson;
                // Despite its name, this holds the current line entry in every branch, not just
                // receiving.
                OrderTransactionDetailModel receivingDocItemJson;

                if (receiving != null)
                {
                    // A null VendorId skips the query, while a VendorId with no matching vendor
                    // leaves vendor null, which later yields a null Vendor code rather than "-".
                    a_vendor vendor = receiving.VendorId != null ? await db.a_vendor.FirstOrDefaultAsync(s => s.VendorId == receiving.VendorId) : null;
                    // The collected ids feed a Contains filter, which Entity Framework turns into
                    // a single IN query.
                    List<int> requiredItemMaster =
                        receiving.a_receiving_detail.Select(x => x.ItemMasterId).ToList();

                    // Every detail's ItemMasterId is expected to find a row here, because the Find
                    // results below are dereferenced without a null check.
                    itemMasterList = await db.a_item_master.Where(s => requiredItemMaster.Contains(s.ItemMasterId)).ToListAsync();

                    // Receiving lines may have no UOM, so only the ids that are present are
                    // gathered; lines without one get "-" below.
                    List<int> requiredItemUom =
                        receiving.a_receiving_detail.Where(x => x.ItemUomId.HasValue).Select(x => x.ItemUomId.Value).ToList();

                    itemUomList = await db.a_item_uom.Where(s => requiredItemUom.Contains(s.ItemUomId)).ToListAsync();

                    // TransactionId and OrderType are overwritten on every call, so a reused model
                    // takes the identity of whichever document is processed.
                    orderTran.TransactionId = receiving.ReceivingId;
                    orderTran.OrderType = JsonDataClass.OrderType.Receiving;

                    // grab (old) exist document related records, include deleted and inactive records, we need this record to track object changes for new created records
                    docNoJson =
                        orderTran.TransactionDetail.Find(x => x.DetailId == null);

                    // On the first call for this document, the header entry is created with no old
                    // value so that it counts as edited.
                    if (docNoJson == null)
                    {
                        docNoJson = new OrderTransactionDetailModel() { DetailId = null, JsonOldValue = null };
                        orderTran.TransactionDetail.Add(docNoJson);
                    }

                    // A null VendorId is stored as 0 with the code "-", so the header JSON always
                    // has both fields filled.
                    ReceivingJson newReceiving = new ReceivingJson()
                    {
                        RefNo = receiving.ReceivingRefNo,
                        DocType = receiving.DocType,
                        VendorId = receiving.VendorId == null ? 0 : receiving.VendorId.Value,
                        Vendor = receiving.VendorId != null ? vendor?.Code : "-",
                        Remark = receiving.Remark
                    };

                    docNoJson.JsonNewValue = JsonConvert.SerializeObject(newReceiving);

                    // SerializeObject of a non-null object does not return null, so in practice
                    // only a missing old value takes this branch.
                    if (docNoJson.JsonOldValue == null || docNoJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                    {
                        docNoJson.IsEdited = true;
                    }
                    else
                    {
                        // This is a plain ordinal string comparison, so any difference in the
                        // serialized text counts as an edit. Identical text clears a flag left
                        // over from an earlier call.
                        docNoJson.IsEdited = !docNoJson.JsonOldValue.Equals(docNoJson.JsonNewValue);
                    }

                    // grab (old) exist transaction (item) records by filter, include deleted and inactive records, we need this record to track object changes for new created records
                    foreach (a_receiving_detail detail in receiving.a_receiving_detail.Where(x => x.IsActive))
                    {
                        // Only active lines are snapshotted. Entries for lines that are now
                        // inactive or gone stay in TransactionDetail untouched, keeping whatever
                        // values and IsEdited they already had.
                        receivingDocItemJson =
                                orderTran.TransactionDetail.Find(x => x.DetailId == detail.ReceivingDetailId);

                        if (receivingDocItemJson == null)
                        {
                            receivingDocItemJson = new OrderTransactionDetailModel() { DetailId = detail.ReceivingDetailId, JsonOldValue = null };
                            orderTran.TransactionDetail.Add(receivingDocItemJson);
                        }

                        // CreatedDate goes through ToString, so its text follows the current
                        // culture, and a culture change between capturing the old value and this
                        // call changes the compared text.
                        ReceivingDetailJson newReceivingDetail = new ReceivingDetailJson()
                        {
                            ItemMasterId = detail.ItemMasterId,
                            Code = itemMasterList.Find(x => x.ItemMasterId == detail.ItemMasterId).Code,
                            Description = itemMasterList.Find(x => x.ItemMasterId == detail.ItemMasterId).Description,
                            ItemUomId = detail.ItemUomId,
                            ItemUOM = detail.ItemUomId != null ? itemUomList.Find(x => x.ItemUomId == detail.ItemUomId.Value).Code : "-",
                            BatchNo = detail.Batch,
                            OrderQty = detail.Qty,
                            GeneratedQty = detail.GeneratedQty,
                            ReceivedQty = detail.ReceivedQty,
                            CreatedDate = detail.CreatedDate.ToString()
                        };

                        receivingDocItemJson.JsonNewValue = JsonConvert.SerializeObject(newReceivingDetail);

                        if (receivingDocItemJson.JsonOldValue == null || receivingDocItemJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                        {
                            receivingDocItemJson.IsEdited = true;
                        }
                        else
                        {
                            receivingDocItemJson.IsEdited = !receivingDocItemJson.JsonOldValue.Equals(receivingDocItemJson.JsonNewValue);
                        }
                    }
                }
                else if (order != null)
                {
                    // Same null handling as the vendor: no CustomerId gives 0 and "-", while an
                    // unmatched one gives a null code.
                    a_customer customer = order.CustomerId != null ? await db.a_customer.FirstOrDefaultAsync(s => s.CustomerId == order.CustomerId) : null;
                    List<int> orderItemMaster =
                        order.a_order_detail.Select(x => x.ItemMasterId).ToList();

                    // Order lines always carry a UOM id, so unlike receiving there is no
                    // filtering, and every line's UOM is expected to resolve in the lookup below.
                    List<int> orderItemUom =
                        order.a_order_detail.Select(x => x.ItemUomId).ToList();

                    itemMasterList = await db.a_item_master.Where(s => orderItemMaster.Contains(s.ItemMasterId)).ToListAsync();
                    itemUomList = await db.a_item_uom.Where(s => orderItemUom.Contains(s.ItemUomId)).ToListAsync();

                    orderTran.TransactionId = order.OrderId;
                    // An order is recorded as Picking, while a picking document further down is
                    // recorded as PickingFromOrder.
                    orderTran.OrderType = JsonDataClass.OrderType.Picking;

                    docNoJson =
                        orderTran.TransactionDetail.Find(x => x.DetailId == null);

                    if (docNoJson == null)
                    {
                        docNoJson = new OrderTransactionDetailModel() { DetailId = null, JsonOldValue = null };
                        orderTran.TransactionDetail.Add(docNoJson);
                    }

                    ReservationJson newReserve = new ReservationJson()
                    {
                        RefNo = order.RefNo,
                        CustomerId = order.CustomerId == null ? 0 : order.CustomerId.Value,
                        Customer = order.CustomerId != null ? customer?.Code : "-",
                        Remark = order.Remark,
                        DocType = order.DocType,
                    };

                    docNoJson.JsonNewValue = JsonConvert.SerializeObject(newReserve);

                    if (docNoJson.JsonOldValue == null || docNoJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                    {
                        docNoJson.IsEdited = true;
                    }
                    else
                    {
                        docNoJson.IsEdited = !docNoJson.JsonOldValue.Equals(docNoJson.JsonNewValue);
                    }

                    // As with receiving, only active order lines get entries, keyed by
                    // OrderDetailId.
                    foreach (a_order_detail detail in order.a_order_detail.Where(x => x.IsActive))
                    {
                        receivingDocItemJson =
                                orderTran.TransactionDetail.Find(x => x.DetailId == detail.OrderDetailId);

                        if (receivingDocItemJson == null)
                        {
                            receivingDocItemJson = new OrderTransactionDetailModel() { DetailId = detail.OrderDetailId, JsonOldValue = null };
                            orderTran.TransactionDetail.Add(receivingDocItemJson);
                        }

                        // RemainingIssuanceQty is derived rather than read: for example, Qty 10
                        // with IssuedQty 4 gives 6.
                        ReservationDetailJson newReserveDetail = new ReservationDetailJson()
                        {
                            ItemMasterId = detail.ItemMasterId,
                            Code = itemMasterList.Find(x => x.ItemMasterId == detail.ItemMasterId).Code,
                            Description = itemMasterList.Find(x => x.ItemMasterId == detail.ItemMasterId).Description,
                            ItemUomId = detail.ItemUomId,
                            ItemUOM = itemUomList.Find(x => x.ItemUomId == detail.ItemUomId).Code,
                            OrderQty = detail.Qty,
                            PickedQty = detail.PickedQty,
                            IssuedDOQty = detail.IssuedDOQty,
                            IssuanceQty = detail.IssuedQty,
                            RemainingIssuanceQty = detail.Qty - detail.IssuedQty,
                        };

                        receivingDocItemJson.JsonNewValue = JsonConvert.SerializeObject(newReserveDetail);

                        if (receivingDocItemJson.JsonOldValue == null || receivingDocItemJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                        {
                            receivingDocItemJson.IsEdited = true;
                        }
                        else
                        {
                            receivingDocItemJson.IsEdited = !receivingDocItemJson.JsonOldValue.Equals(receivingDocItemJson.JsonNewValue);
                        }
                    }
                }
                else if (picking != null)
                {
                    // Picking lines have no item or UOM of their own, so both come from each
                    // line's parent order detail, which must be reachable through the navigation
                    // property.
                    List<int> pickItemMaster =
                        picking.a_picking_detail.Select(x => x.a_order_detail.ItemMasterId).ToList();

                    List<int> pickItemUom =
                        picking.a_picking_detail.Select(x => x.a_order_detail.ItemUomId).ToList();

                    itemMasterList = await db.a_item_master.Where(s => pickItemMaster.Contains(s.ItemMasterId)).ToListAsync();
                    itemUomList = await db.a_item_uom.Where(s => pickItemUom.Contains(s.ItemUomId)).ToListAsync();


                    orderTran.TransactionId = picking.PickingId;
                    // The picking's own id becomes the TransactionId, while its source order
                    // appears only inside the header JSON.
                    orderTran.OrderType = JsonDataClass.OrderType.PickingFromOrder;

                    docNoJson =
                       orderTran.TransactionDetail.Find(x => x.DetailId == null);

                    if (docNoJson == null)
                    {
                        docNoJson = new OrderTransactionDetailModel() { DetailId = null, JsonOldValue = null };
                        orderTran.TransactionDetail.Add(docNoJson);
                    }

                    // The header names the source order through picking.a_order, so that
                    // navigation must be present as well.
                    docNoJson.JsonNewValue = JsonConvert.SerializeObject(new PickingJson()
                    {
                        RefNo = picking.RefNo,
                        OrderId = picking.OrderId,
                        OrderNo = picking.a_order.RefNo
                    });

                    if (docNoJson.JsonOldValue == null || docNoJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                    {
                        docNoJson.IsEdited = true;
                    }
                    else
                    {
                        docNoJson.IsEdited = !docNoJson.JsonOldValue.Equals(docNoJson.JsonNewValue);
                    }

                    // Only active picking lines are snapshotted, keyed by PickingDetailId.
                    foreach (a_picking_detail detail in picking.a_picking_detail.Where(x => x.IsActive))
                    {
                        receivingDocItemJson =
                                orderTran.TransactionDetail.Find(x => x.DetailId == detail.PickingDetailId);

                        if (receivingDocItemJson == null)
                        {
                            receivingDocItemJson = new OrderTransactionDetailModel() { DetailId = detail.PickingDetailId, JsonOldValue = null };
                            orderTran.TransactionDetail.Add(receivingDocItemJson);
                        }

                        // OrderQty is the parent order line's quantity, while ToPickQty is this
                        // picking line's own Qty.
                        receivingDocItemJson.JsonNewValue = JsonConvert.SerializeObject(new PickingDetailJson()
                        {
                            ItemMasterId = detail.a_order_detail.ItemMasterId,
                            Code = itemMasterList.Find(x => x.ItemMasterId == detail.a_order_detail.ItemMasterId).Code,
                            Description = itemMasterList.Find(x => x.ItemMasterId == detail.a_order_detail.ItemMasterId).Description,
                            ItemUomId = detail.a_order_detail.ItemUomId,
                            ItemUOM = itemUomList.Find(x => x.ItemUomId == detail.a_order_detail.ItemUomId).Code,
                            OrderQty = detail.a_order_detail.Qty,
                            ToPickQty = detail.Qty,
                            PickedQty = detail.PickedQty
                        });


                        if (receivingDocItemJson.JsonOldValue == null || receivingDocItemJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                        {
                            receivingDocItemJson.IsEdited = true;
                        }
                        else
                        {
                            receivingDocItemJson.IsEdited = !receivingDocItemJson.JsonOldValue.Equals(receivingDocItemJson.JsonNewValue);
                        }
                    }
                }
                else if (deliveryOrder != null)
                {
                    // Item and UOM ids are gathered from the parent order's lines, not the
                    // delivery lines, so every delivered item should appear on that order.
                    List<int> deliveryItemMaster =
                        deliveryOrder.a_order.a_order_detail.Select(x => x.ItemMasterId).ToList();

                    List<int> deliveryItemUom =
                        deliveryOrder.a_order.a_order_detail.Select(x => x.ItemUomId).ToList();

                    itemMasterList = await db.a_item_master.Where(s => deliveryItemMaster.Contains(s.ItemMasterId)).ToListAsync();
                    itemUomList = await db.a_item_uom.Where(s => deliveryItemUom.Contains(s.ItemUomId)).ToListAsync();

                    // The header DocType comes from the parent order, because the delivery order's
                    // own fields used here are only its reference number and order id.
                    orderTran.TransactionId = deliveryOrder.DeliveryOrderId;
                    orderTran.OrderType = JsonDataClass.OrderType.DeliveryOrder;

                    docNoJson =
                     orderTran.TransactionDetail.Find(x => x.DetailId == null);

                    if (docNoJson == null)
                    {
                        docNoJson = new OrderTransactionDetailModel() { DetailId = null, JsonOldValue = null };
                        orderTran.TransactionDetail.Add(docNoJson);
                    }

                    docNoJson.JsonNewValue = JsonConvert.SerializeObject(new DeliveryJson()
                    {
                        RefNo = deliveryOrder.DeliveryRefNo,
                        OrderId = deliveryOrder.OrderId,
                        OrderNo = deliveryOrder.a_order.RefNo,
                        DocType = deliveryOrder.a_order.DocType
                    });

                    if (docNoJson.JsonOldValue == null || docNoJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                    {
                        docNoJson.IsEdited = true;
                    }
                    else
                    {
                        docNoJson.IsEdited = !docNoJson.JsonOldValue.Equals(docNoJson.JsonNewValue);
                    }

                    // Kept in a local because each delivery line looks up its UOM among the parent
                    // order's lines.
                    a_order orderInDo = deliveryOrder.a_order;

                    // Unlike the other branches there is no IsActive filter, so every delivery
                    // line gets an entry.
                    foreach (a_delivery_order_detail detail in deliveryOrder.a_delivery_order_detail)
                    {
                        receivingDocItemJson =
                                orderTran.TransactionDetail.Find(x => x.DetailId == detail.DeliveryOrderDetailId);

                        if (receivingDocItemJson == null)
                        {
                            receivingDocItemJson = new OrderTransactionDetailModel() { DetailId = detail.DeliveryOrderDetailId, JsonOldValue = null };
                            orderTran.TransactionDetail.Add(receivingDocItemJson);
                        }

                        // The UOM is taken from the first order line with the same ItemMasterId.
                        // If the order lists item 5 under UOM 2 and then under UOM 3, every
                        // delivery line for item 5 records UOM 2, whatever the delivery line
                        // itself referred to.
                        receivingDocItemJson.JsonNewValue = JsonConvert.SerializeObject(new DeliveryDetailJson()
                        {
                            ItemMasterId = detail.ItemMasterId,
                            Code = itemMasterList.Find(x => x.ItemMasterId == detail.ItemMasterId).Code,
                            Description = itemMasterList.Find(x => x.ItemMasterId == detail.ItemMasterId).Description,
                            ItemUomId = orderInDo.a_order_detail.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId)?.ItemUomId,
                            ItemUOM = itemUomList.Find(x => x.ItemUomId == orderInDo.a_order_detail.FirstOrDefault(y => y.ItemMasterId == detail.ItemMasterId)?.ItemUomId).Code,
                            Qty = detail.Qty
                        });

                        if (receivingDocItemJson.JsonOldValue == null || receivingDocItemJson.JsonNewValue == null) // if no old or new json value then is new record, dont need to compare. 
                        {
                            receivingDocItemJson.IsEdited = true;
                        }
                        else
                        {
                            receivingDocItemJson.IsEdited = !receivingDocItemJson.JsonOldValue.Equals(receivingDocItemJson.JsonNewValue);
                        }
                    }
                }

                // The same instance that was passed in is returned, mutated in place, or the one
                // created above, so a caller holding the passed model sees the changes even
                // without using the return value.
                return orderTran;
            }
        }
    }
}
