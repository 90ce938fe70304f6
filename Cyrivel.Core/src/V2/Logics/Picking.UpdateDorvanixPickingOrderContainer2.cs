/*
 * Reassigns scanned item serials to a target picking or container and then recomputes picked and
 * issued quantities. One joined query loads the active picking serials whose ItemSerialId is in
 * the request, together with their picking, order, order detail and delivery order rows, and the
 * flat rows are regrouped into one object graph per picking. Serials outside the target are
 * deactivated and replaced by new active serials on the target detail for the same item, each
 * linked to a delivery order serial. Quantities are summed from the graph, and everything is bulk
 * merged inside one ambient transaction.
 */
using Cyrivel.Data.Model;
using JsonDataClass.Dorvanix.V2;
using Z.Dapper.Plus;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Models;
using System.Transactions;
using Cyrivel.Data;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// requestBody.OrderId is compared against PickingId, not against an order id. The only
        /// return value is true, so failures surface as exceptions, and any exception thrown before
        /// scope.Complete rolls the transaction back when the scope is disposed.
        /// </summary>
        public static async Task<bool> UpdateDorvanixPickingOrderContainer2(
         JsonCartonAmendPosting requestBody, int userId, string userName, string ipAddress, int compId)
        {
            TransactionOptions txo = new TransactionOptions
            {
                Timeout = System.TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };
            // Async flow is enabled so the ambient transaction follows the awaited query below
            // onto its continuation. The Dapper query runs with transaction: null and relies on
            // this ambient transaction. The one-minute timeout aborts the transaction if the whole
            // update runs longer.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, txo, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // After Dapper Plus inserts or merges a picking serial and reads back its
                        // identity, the new PickingSerialId is copied onto each of its delivery
                        // order serials. This lets the later ThenBulkMerge of
                        // a_delivery_order_serial write the right foreign key for the swap serials
                        // created below.
                        context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_delivery_order_serial.ToList().ForEach(s =>
                                {
                                    s.PickingSerialId = x.PickingSerialId;
                                });
                            }
                        });

                        // The delivery order detail join is keyed only on the delivery order, so
                        // each picking serial row repeats once per delivery detail of its order,
                        // and the regrouping below removes those repeats. Serials that are no
                        // longer active are not loaded at all.
                        string sql = @"
                                        SELECT 
                                            * 
                                        FROM a_picking pck
                                        INNER JOIN a_picking_detail pckdetail 
                                            ON pckdetail.PickingId = pck.PickingId
                                        INNER JOIN a_order rsv 
                                            ON rsv.OrderId = pck.OrderId
                                        INNER JOIN a_order_detail rsvdetail
                                            ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                        INNER JOIN a_picking_serial pckserial
                                            ON pckserial.PickingDetailId = pckdetail.PickingDetailId
                                        INNER JOIN a_delivery_order dlvry
                                            ON dlvry.OrderId = rsv.OrderId
                                        INNER JOIN a_delivery_order_detail dlvrydetail
                                            ON dlvrydetail.DeliveryOrderId = dlvry.DeliveryOrderId
                                        WHERE
                                            pckserial.ItemSerialId in @Serials
                                            AND pckserial.IsActive
                        ";

                        // These types must stay in the column order of the joins and the splitOn
                        // list, because Dapper cuts each row into objects at PickingDetailId,
                        // OrderId, OrderDetailId, PickingSerialId, DeliveryOrderId and
                        // DeliveryOrderDetailId in turn.
                        Type[] types = new Type[] { typeof(a_picking), typeof(a_picking_detail), typeof(a_order), typeof(a_order_detail), typeof(a_picking_serial), typeof(a_delivery_order), typeof(a_delivery_order_detail) };

                        // Dapper builds fresh objects for each row. So every returned picking
                        // holds a one-element detail list, every detail one serial, every order
                        // one delivery order, and every delivery order one detail. The Single
                        // calls in the grouping below rely on that.
                        List<a_picking> pickings = (await connection.QueryAsync<a_picking>(sql, types, (objects) =>
                        {
                            a_picking picking = (a_picking)objects[0];
                            a_picking_detail detail = (a_picking_detail)objects[1];
                            a_order order = (a_order)objects[2];
                            a_order_detail orderdetail = (a_order_detail)objects[3];
                            a_picking_serial pickingSerial = (a_picking_serial)objects[4];
                            a_delivery_order delivery = (a_delivery_order)objects[5];
                            a_delivery_order_detail deliveryDetail = (a_delivery_order_detail)objects[6];

                            a_picking pickingEntry = picking;
                            {
                                pickingEntry.a_picking_detail = pickingEntry.a_picking_detail ?? new List<a_picking_detail>();
                                pickingEntry.a_picking_detail.Add(detail);
                                detail.a_picking = picking;
                                picking.a_order = order;
                                orderdetail.a_order = order;
                                detail.a_order_detail = orderdetail;

                                detail.a_picking_serial = detail.a_picking_serial ?? new List<a_picking_serial>();
                                pickingSerial.a_picking_detail = detail;
                                detail.a_picking_serial.Add(pickingSerial);

                                order.a_delivery_order = order.a_delivery_order ?? new List<a_delivery_order>();
                                order.a_delivery_order.Add(delivery);

                                delivery.a_delivery_order_detail = delivery.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                                deliveryDetail.a_delivery_order = delivery;
                                delivery.a_delivery_order_detail.Add(deliveryDetail);
                            } ;
                            // The row's own picking is returned, so the list holds one entry per
                            // joined row rather than one per picking.
                            return pickingEntry;
                        },
                            new
                            {
                                Serials = requestBody.NewEpcDetails.Select(s => s.ItemSerialId)
                            }, transaction: null, buffered: true, splitOn: "PickingDetailId, OrderId, OrderDetailId, PickingSerialId, DeliveryOrderId, DeliveryOrderDetailId").ConfigureAwait(false)).ToList();

                        if (pickings != null)
                        {
                            // Rows are folded back into one picking per PickingId, keeping the
                            // first row's picking object. For example, three rows for picking 5
                            // become one picking whose details and delivery orders are gathered
                            // from all three rows.
                            pickings = pickings.GroupBy(x => x.PickingId).Select(g =>
                            {
                                var first = g.First();
                                // Each row's single detail is collected and deduplicated by
                                // PickingDetailId, keeping the first instance. That detail's
                                // serial list is then rebuilt from every row for the same detail
                                // and deduplicated by PickingSerialId, which drops the repeats
                                // caused by the delivery detail join.
                                first.a_picking_detail = g.Select(p => p.a_picking_detail.Single()).ToList().GroupBy(a => a.PickingDetailId).Select(v =>
                                {
                                    var firstDetail = v.First();
                                    if (firstDetail.a_picking_serial.Count() > 0)
                                    {
                                        firstDetail.a_picking_serial = v.Select(b => b.a_picking_serial.Single()).GroupBy(b => b.PickingSerialId).Select(b => b.First()).ToList();
                                    }
                                    return firstDetail;
                                }).ToList();

                                // Delivery orders are rebuilt the same way, one per
                                // DeliveryOrderId with distinct DeliveryOrderDetailId entries, and
                                // attached to the first row's order.
                                first.a_order.a_delivery_order = g.Select(p => p.a_order.a_delivery_order.Single()).ToList().GroupBy(a => a.DeliveryOrderId).Select(v =>
                                {
                                    var firstDelivery = v.First();
                                    firstDelivery.a_delivery_order_detail = v.Select(b => b.a_delivery_order_detail.Single()).GroupBy(b => b.DeliveryOrderDetailId).Select(b => b.First()).ToList();
                                    return firstDelivery;
                                }).ToList();
                                return first;
                            }).ToList();

                            // Remove old container serials.
                            IEnumerable<a_picking_serial> oldSerials = null;
                            // With no ContainerId, the target is the picking whose PickingId
                            // equals requestBody.OrderId, and serials in other pickings count as
                            // old. With a ContainerId, any serial whose Container differs counts
                            // as old, including a serial with a null Container.
                            if (string.IsNullOrEmpty(requestBody.ContainerId))
                            {
                                oldSerials = pickings.SelectMany(x => x.a_picking_detail).SelectMany(d => d.a_picking_serial).Where(s => s.a_picking_detail.PickingId != requestBody.OrderId);
                            }
                            else
                            {
                                oldSerials = pickings.SelectMany(x => x.a_picking_detail).SelectMany(d => d.a_picking_serial).Where(s => s.Container != requestBody.ContainerId);
                            }

                            if (oldSerials != null)
                            {
                                // ToList takes a snapshot because the loop adds swap serials to
                                // the same detail lists. Enumerating the lazy query while those
                                // lists change would throw InvalidOperationException.
                                foreach (a_picking_serial serial in oldSerials.ToList())
                                {
                                    IEnumerable<a_picking_serial> oldSerialsWithSameId;
                                    // The target set is the loaded serials already in the target
                                    // picking or container. A detail is taken from that set only
                                    // when its order detail has the same ItemMasterId as the old
                                    // serial's.
                                    if (string.IsNullOrEmpty(requestBody.ContainerId))
                                    {
                                        oldSerialsWithSameId = pickings.SelectMany(x => x.a_picking_detail).SelectMany(d => d.a_picking_serial).Where(s => s.a_picking_detail.PickingId == requestBody.OrderId);
                                    }
                                    else
                                    {
                                        oldSerialsWithSameId = pickings.SelectMany(x => x.a_picking_detail).SelectMany(d => d.a_picking_serial).Where(s => s.Container == requestBody.ContainerId);
                                    }

                                    // For example, with ContainerId X, serial A in container X and
                                    // serial B of the same item in container Y: B is old, and A's
                                    // detail becomes swapdetail. B is then deactivated, and a new
                                    // serial with B's ItemSerialId is added to A's detail with
                                    // Container X.
                                    a_picking_detail swapdetail = oldSerialsWithSameId.Select(x => x.a_picking_detail).FirstOrDefault(d => d.a_order_detail.ItemMasterId == serial.a_picking_detail.a_order_detail.ItemMasterId);
                                    // If no target detail carries the same item, the old serial is
                                    // left active and unchanged.
                                    if (swapdetail == null)
                                    {
                                        continue;
                                    }

                                    serial.IsActive = false;
                                    serial.DeactivatedBy = userId;
                                    serial.DeactivatedDate = DateTime.Now;

                                    // The delivery detail is looked up in the delivery order of
                                    // swapdetail's order, matching on ItemMasterId, so the new
                                    // delivery order serial points at the line for that item.
                                    var dodetail = pickings.SelectMany(x => x.a_order.a_delivery_order).FirstOrDefault(d => d.OrderId == swapdetail.a_picking.OrderId).a_delivery_order_detail.FirstOrDefault(dd => dd.ItemMasterId == swapdetail.a_order_detail.ItemMasterId);

                                    // The new serial has no PickingSerialId until it is merged,
                                    // and the AfterAction above then passes that id to its
                                    // delivery order serial. It takes over the old serial's
                                    // ItemSerialId and Qty and is marked picked and issued.
                                    a_picking_serial swapfield = new a_picking_serial()
                                    {
                                        ItemSerialId = serial.ItemSerialId,
                                        IsIssuedDO = true,
                                        Qty = serial.Qty,
                                        IsActive = true,
                                        IsPicked = true,
                                        PickedBy = userId,
                                        PickedDate = DateTime.Now,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        PickingDetailId = swapdetail.PickingDetailId,
                                        LastSyncedDate = DateTime.Now,
                                        Container = string.IsNullOrEmpty(requestBody.ContainerId) ? null : requestBody.ContainerId
                                    };

                                    swapfield.a_delivery_order_serial.Add(new a_delivery_order_serial()
                                    {
                                        a_picking_serial = swapfield,
                                        DeliveryOrderDetailId = dodetail.DeliveryOrderDetailId,
                                        LastSyncedDate = DateTime.Now
                                    });

                                    // The swap serial is attached to the detail with swapdetail's
                                    // PickingDetailId inside the picking whose PickingId equals
                                    // requestBody.OrderId, so it is merged with that picking's
                                    // details.
                                    pickings.FirstOrDefault(x => x.PickingId == requestBody.OrderId)
                                     .a_picking_detail.FirstOrDefault(d => d.PickingDetailId == swapdetail.PickingDetailId)
                                     .a_picking_serial.Add(swapfield);
                                }

                                foreach (a_picking order in pickings.ToList())
                                {
                                    foreach (a_picking_detail detail in order.a_picking_detail.ToList())
                                    {
                                        // Totals count only the serials in the graph, meaning
                                        // those loaded by the query plus the swap serials, and
                                        // deactivated serials drop out. For example, two active
                                        // picked serials of Qty 1 plus one deactivated serial of
                                        // Qty 1 give a total of 2.
                                        decimal totalPickingSerialQty = detail.a_picking_serial.Where(x => x.IsPicked == true && x.IsActive == true).Sum(s => s.Qty);

                                        // issued qty
                                        detail.PickedQty = totalPickingSerialQty;
                                        detail.IssuedDOQty = totalPickingSerialQty;
                                        detail.a_order_detail.PickedQty = totalPickingSerialQty;
                                        detail.a_order_detail.IssuedDOQty = totalPickingSerialQty;

                                        // The same total becomes the Qty of the delivery order
                                        // detail with this detail's ItemMasterId, reached through
                                        // the picking and order the detail is linked to.
                                        detail.a_picking.a_order.a_delivery_order.FirstOrDefault(o => o.OrderId == detail.a_picking.OrderId).a_delivery_order_detail.FirstOrDefault(d => d.ItemMasterId == detail.a_order_detail.ItemMasterId).Qty = totalPickingSerialQty;
                                    }
                                }

                                // The merge runs pickings, then details, then serials, then
                                // delivery order serials, so each child row is written after the
                                // identity it refers to has been set. Order details, orders and
                                // delivery order details are merged as separate lists.
                                context.BulkMerge(pickings)
                         .ThenBulkMerge(order => order.SelectMany(x => x.a_picking_detail))
                         .ThenBulkMerge(detail => detail.SelectMany(x => x.a_picking_serial))
                         .ThenBulkMerge(ps => ps.SelectMany(x => x.a_delivery_order_serial))
                         .BulkMerge(pickings.SelectMany(x => x.a_picking_detail).Select(d => d.a_order_detail))  // dont wana insert order properties
                         .AlsoBulkMerge(x => x.a_order, x => x.a_order.a_delivery_order.SelectMany(d => d.a_delivery_order_detail));

                                // This line is reached only after every merge succeeds. If it is
                                // never called, disposing the scope rolls back every change made
                                // above.
                                scope.Complete();
                            }
                        }
                    }
                }
            }
            return true;
        }
    }
}
