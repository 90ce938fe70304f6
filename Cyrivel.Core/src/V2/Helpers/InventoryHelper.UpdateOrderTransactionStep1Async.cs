/*
 * Builds a snapshot of the current state of one inventory document (a receiving, an order, a
 * picking or a delivery order) as an OrderTransactionModel, with each value stored as JSON in
 * JsonOldValue. Only the first non-null argument is used, checked in the order receiving, order,
 * picking, deliveryOrder. Each branch does the same steps. It collects the item master and UOM ids
 * its detail lines refer to and loads them with two batched queries. It then adds one header
 * entry, whose DetailId is null, followed by one entry per detail line, each showing codes and
 * descriptions resolved from the loaded lists.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// All parameters are optional, but callers pass one document. If more than one is
        /// non-null, the later ones are ignored. If all are null, no branch runs and the model
        /// comes back with no header or detail entries added.
        /// </summary>
        public async static Task<OrderTransactionModel> UpdateOrderTransactionStep1Async(
            a_receiving receiving = null, 
            a_order order = null,
            a_picking picking = null,
            a_delivery_order deliveryOrder = null)
        {
            // The context is used only for the vendor, customer, item master and UOM lookups and
            // is disposed when the method returns. The passed entities' navigation properties
            // (detail collections, a_order, a_order_detail) are read directly, so they need to be
            // populated by the caller.
            using (var db = new CyrivelDataEntities())
            {
                // Start Building the UpdateOrder Transaction
                OrderTransactionModel orderTran = new OrderTransactionModel(); // Main Parent Header
                // The header and detail variables are assigned separately inside each branch,
                // which is why they are declared here without values.
                OrderTransactionDetailModel orderTranDetailHeader;
                List<OrderTransactionDetailModel> orderTranDetails;
                a_vendor vendor;
                a_customer customer;

                // The else-if chain fixes precedence: a receiving wins over an order, an order
                // over a picking, and a picking over a delivery order.
                if (receiving != null)
                {
                    // With no VendorId the lookup is skipped, and the header later shows "-" for
                    // Vendor and 0 for VendorId. If an id is set but no vendor row matches, Vendor
                    // ends up null rather than "-".
                    if (receiving.VendorId != null)
                        vendor = await db.a_vendor.FirstOrDefaultAsync(s => s.VendorId == receiving.VendorId);
                    else
                        vendor = null;

                    // The ids are gathered first so that all item masters are fetched in one
                    // query; Contains becomes an SQL IN list. Duplicate ids are harmless, because
                    // each row is returned once.
                    List<int> requiredItemMaster = receiving.a_receiving_detail.Select(x => x.ItemMasterId).ToList();
                    List<a_item_master> itemMasterList = await db.a_item_master
                        .Where(s => requiredItemMaster.Contains(s.ItemMasterId))
                        .ToListAsync();

                    // Only receiving lines with a UOM contribute ids here. Lines without one get
                    // "-" as ItemUOM below instead of a lookup.
                    List<int> requiredItemUom = receiving.a_receiving_detail.Where(x => x.ItemUomId.HasValue).Select(x => x.ItemUomId.Value).ToList();
                    List<a_item_uom> itemUomList = await db.a_item_uom
                        .Where(s => requiredItemUom.Contains(s.ItemUomId))
                        .ToListAsync();

                    // Set the Receiving HEADER into orderTran
                    orderTran.TransactionId = receiving.ReceivingId;
                    // OrderType records which JSON shape JsonOldValue holds: ReceivingJson and
                    // ReceivingDetailJson in this branch.
                    orderTran.OrderType = OrderType.Receiving;


                    // MAIN HEADER!!!!
                    orderTranDetailHeader = new OrderTransactionDetailModel()
                    {
                        DetailId = null,
                        JsonOldValue = JsonConvert.SerializeObject(new ReceivingJson()
                        {
                            RefNo = receiving.ReceivingRefNo,
                            DocType = receiving.DocType,
                            VendorId = receiving.VendorId ?? 0,
                            Vendor = receiving.VendorId != null ? vendor?.Code : "-",
                            Remark = receiving.Remark
                        })
                    };

                    // Receiving Details
                    orderTranDetails = new List<OrderTransactionDetailModel>();
                    // An empty detail collection leaves orderTranDetails as the empty list created
                    // above, so only the header is added.
                    if (receiving.a_receiving_detail.Count > 0)
                    {
                        // Each ItemMasterId is expected to be present in itemMasterList. If an id
                        // is absent, Find returns null and reading Code throws. The same holds for
                        // itemUomList when ItemUomId is set. CreatedDate uses the default ToString
                        // format of the current culture.
                        orderTranDetails = receiving.a_receiving_detail.Select(s => new OrderTransactionDetailModel()
                        {
                            DetailId = s.ReceivingDetailId,
                            JsonOldValue = JsonConvert.SerializeObject(new ReceivingDetailJson()
                            {
                                ItemMasterId = s.ItemMasterId,
                                Code = itemMasterList.Find(x => x.ItemMasterId == s.ItemMasterId).Code,
                                Description = itemMasterList.Find(x => x.ItemMasterId == s.ItemMasterId).Description,
                                ItemUomId = s.ItemUomId,
                                ItemUOM = s.ItemUomId != null ? itemUomList.Find(x => x.ItemUomId == s.ItemUomId).Code : "-",
                                BatchNo = s.Batch,
                                OrderQty = s.Qty,
                                GeneratedQty = s.GeneratedQty,
                                ReceivedQty = s.ReceivedQty,
                                CreatedDate = s.CreatedDate.ToString()
                            })
                        }).ToList();
                    }

                    // Add the Receiving HEADER into orderTran
                    orderTran.TransactionDetail.Add(orderTranDetailHeader);

                    // Add the Receiving details into orderTran
                    orderTran.TransactionDetail.AddRange(orderTranDetails);
                }
                else if (order != null)
                {
                    // As with the vendor, a null CustomerId skips the lookup and the header shows
                    // "-" and 0.
                    if (order.CustomerId != null)
                        customer = await db.a_customer.FirstOrDefaultAsync(s => s.CustomerId == order.CustomerId);
                    else
                        customer = null;

                    List<int> requiredItemMaster = order.a_order_detail.Select(x => x.ItemMasterId).ToList();
                    List<a_item_master> itemMasterList = await db.a_item_master
                        .Where(s => requiredItemMaster.Contains(s.ItemMasterId))
                        .ToListAsync();

                    // Order detail UOM ids are selected straight into a List<int> with no HasValue
                    // filter, so every order line is expected to carry a UOM. All of them are
                    // looked up.
                    List<int> requiredItemUom = order.a_order_detail.Select(x => x.ItemUomId).ToList();
                    List<a_item_uom> itemUomList = await db.a_item_uom
                        .Where(s => requiredItemUom.Contains(s.ItemUomId))
                        .ToListAsync();

                    // Set the Order HEADER into orderTran
                    orderTran.TransactionId = order.OrderId;
                    // Order entries serialize ReservationJson and ReservationDetailJson.
                    orderTran.OrderType = OrderType.Order;


                    // MAIN HEADER!!!!
                    orderTranDetailHeader = new OrderTransactionDetailModel()
                    {
                        DetailId = null,
                        JsonOldValue = JsonConvert.SerializeObject(new ReservationJson()
                        {
                            RefNo = order.RefNo,
                            CustomerId = order.CustomerId ?? 0,
                            Customer = order.CustomerId != null ? customer?.Code : "-",
                            Remark = order.Remark,
                            DocType = order.DocType
                        })
                    };

                    // Order Details
                    orderTranDetails = new List<OrderTransactionDetailModel>();
                    if (order.a_order_detail.Count > 0)
                    {
                        // RemainingIssuanceQty is derived, not stored: for Qty 10 and IssuedQty 4
                        // it is 10 - 4 = 6. PickedQty and IssuedDOQty are copied as they are.
                        orderTranDetails = order.a_order_detail.Select(s => new OrderTransactionDetailModel()
                        {
                            DetailId = s.OrderDetailId,
                            JsonOldValue = JsonConvert.SerializeObject(new ReservationDetailJson()
                            {
                                ItemMasterId = s.ItemMasterId,
                                Code = itemMasterList.Find(x => x.ItemMasterId == s.ItemMasterId).Code,
                                Description = itemMasterList.Find(x => x.ItemMasterId == s.ItemMasterId).Description,
                                ItemUomId = s.ItemUomId,
                                ItemUOM = itemUomList.Find(x => x.ItemUomId == s.ItemUomId).Code,
                                OrderQty = s.Qty,
                                PickedQty = s.PickedQty,
                                IssuedDOQty = s.IssuedDOQty,
                                IssuanceQty = s.IssuedQty,
                                RemainingIssuanceQty = s.Qty - s.IssuedQty
                            })
                        }).ToList();
                    }

                    // Add the Order HEADER into orderTran
                    orderTran.TransactionDetail.Add(orderTranDetailHeader);

                    // Add the Order details into orderTran
                    orderTran.TransactionDetail.AddRange(orderTranDetails);
                }
                else if (picking != null)
                {
                    // Picking lines hold no item or UOM of their own. Both ids come from the order
                    // detail each picking line points to, so a_order_detail must be set on every
                    // picking line.
                    List<int> requiredItemMaster = picking.a_picking_detail.Select(x => x.a_order_detail.ItemMasterId).ToList();
                    List<a_item_master> itemMasterList = await db.a_item_master
                        .Where(s => requiredItemMaster.Contains(s.ItemMasterId))
                        .ToListAsync();

                    List<int> requiredItemUom = picking.a_picking_detail.Select(x => x.a_order_detail.ItemUomId).ToList();
                    List<a_item_uom> itemUomList = await db.a_item_uom
                        .Where(s => requiredItemUom.Contains(s.ItemUomId))
                        .ToListAsync();

                    // Set the Picking HEADER into orderTran
                    orderTran.TransactionId = picking.PickingId;
                    // The picking header records only RefNo plus the parent order's id and RefNo.
                    // No customer lookup is done, and it reads picking.a_order.
                    orderTran.OrderType = OrderType.Picking;


                    // MAIN HEADER!!!!
                    orderTranDetailHeader = new OrderTransactionDetailModel()
                    {
                        DetailId = null,
                        JsonOldValue = JsonConvert.SerializeObject(new PickingJson()
                        {
                            RefNo = picking.RefNo,
                            OrderId = picking.OrderId,
                            OrderNo = picking.a_order.RefNo
                        })
                    };

                    // Picking Details
                    orderTranDetails = new List<OrderTransactionDetailModel>();
                    if (picking.a_picking_detail.Count > 0)
                    {
                        // OrderQty is the quantity on the linked order line, while ToPickQty and
                        // PickedQty come from the picking line itself. For example, an order line
                        // for 10 might have a picking line with ToPickQty 6.
                        orderTranDetails = picking.a_picking_detail.Select(s => new OrderTransactionDetailModel()
                        {
                            DetailId = s.PickingDetailId,
                            JsonOldValue = JsonConvert.SerializeObject(new PickingDetailJson()
                            {
                                ItemMasterId = s.a_order_detail.ItemMasterId,
                                Code = itemMasterList.Find(x => x.ItemMasterId == s.a_order_detail.ItemMasterId).Code,
                                Description = itemMasterList.Find(x => x.ItemMasterId == s.a_order_detail.ItemMasterId).Description,
                                ItemUomId = s.a_order_detail.ItemUomId,
                                ItemUOM = itemUomList.Find(x => x.ItemUomId == s.a_order_detail.ItemUomId).Code,
                                OrderQty = s.a_order_detail.Qty,
                                ToPickQty = s.Qty,
                                PickedQty = s.PickedQty
                            })
                        }).ToList();
                    }

                    // Add the Picking HEADER into orderTran
                    orderTran.TransactionDetail.Add(orderTranDetailHeader);

                    // Add the Picking details into orderTran
                    orderTran.TransactionDetail.AddRange(orderTranDetails);
                }
                else if (deliveryOrder != null)
                {
                    // The lookup ids are taken from the parent order's lines, not from the
                    // delivery order lines. A delivered item that is not on the order therefore
                    // finds no item master, and its Find in the details below returns null.
                    List<int> requiredItemMaster = deliveryOrder.a_order.a_order_detail.Select(x => x.ItemMasterId).ToList();
                    List<a_item_master> itemMasterList = await db.a_item_master
                        .Where(s => requiredItemMaster.Contains(s.ItemMasterId))
                        .ToListAsync();

                    List<int> requiredItemUom = deliveryOrder.a_order.a_order_detail.Select(x => x.ItemUomId).ToList();
                    List<a_item_uom> itemUomList = await db.a_item_uom
                        .Where(s => requiredItemUom.Contains(s.ItemUomId))
                        .ToListAsync();


                    // Set the DO HEADER into orderTran
                    orderTran.TransactionId = deliveryOrder.DeliveryOrderId;
                    // Delivery entries serialize DeliveryJson, whose DocType comes from the parent
                    // order, and DeliveryDetailJson.
                    orderTran.OrderType = OrderType.DeliveryOrder;


                    // MAIN HEADER!!!!
                    orderTranDetailHeader = new OrderTransactionDetailModel()
                    {
                        DetailId = null,
                        JsonOldValue = JsonConvert.SerializeObject(new DeliveryJson()
                        {
                            RefNo = deliveryOrder.DeliveryRefNo,
                            OrderId = deliveryOrder.OrderId,
                            OrderNo = deliveryOrder.a_order.RefNo,
                            DocType = deliveryOrder.a_order.DocType
                        })
                    };

                    // DeliveryOrder Details
                    orderTranDetails = new List<OrderTransactionDetailModel>();
                    // The parent order is held in a local so that the per-line lambdas below can
                    // match delivery lines against its order lines.
                    var orderInDo = deliveryOrder.a_order;
                    if (deliveryOrder.a_delivery_order_detail.Count > 0)
                    {
                        // Delivery lines carry no UOM. It is taken from the first order line with
                        // the same ItemMasterId, so if the order lists an item twice with
                        // different UOMs, the first line's UOM is used. When no order line
                        // matches, ItemUomId is null, no UOM in the list equals null, and reading
                        // Code on the Find result throws.
                        orderTranDetails = deliveryOrder.a_delivery_order_detail.Select(s => new OrderTransactionDetailModel()
                        {
                            DetailId = s.DeliveryOrderDetailId,
                            JsonOldValue = JsonConvert.SerializeObject(new DeliveryDetailJson()
                            {
                                ItemMasterId = s.ItemMasterId,
                                Code = itemMasterList.Find(x => x.ItemMasterId == s.ItemMasterId).Code,
                                Description = itemMasterList.Find(x => x.ItemMasterId == s.ItemMasterId).Description,
                                ItemUomId = orderInDo.a_order_detail.FirstOrDefault(x=>x.ItemMasterId == s.ItemMasterId)?.ItemUomId,
                                ItemUOM = itemUomList.Find(x => x.ItemUomId == orderInDo.a_order_detail.FirstOrDefault(y => y.ItemMasterId == s.ItemMasterId)?.ItemUomId).Code,
                                Qty = s.Qty
                            })
                        }).ToList();
                    }

                    // Add the DeliveryOrder HEADER into orderTran
                    orderTran.TransactionDetail.Add(orderTranDetailHeader);

                    // Add the DeliveryOrder details into orderTran
                    orderTran.TransactionDetail.AddRange(orderTranDetails);
                }

                // Each branch adds the header before its details, so for the single argument that
                // is used, TransactionDetail starts with the DetailId-null header followed by that
                // document's line entries.
                return orderTran;

            }

        }

    }
}
