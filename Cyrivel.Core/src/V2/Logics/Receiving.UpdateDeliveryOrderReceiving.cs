/*
 * Receives a batch of delivery order serials into the staging bin of the incoming warehouse and
 * rolls the receipt up to their orders. One joined query loads each requested serial with its
 * picking serial, item serial, bin and zone. The serial and item serial flags are set, the item
 * serial is moved to the staging bin, and both are bulk-written. Every affected order is then
 * reloaded with all its lines and serials, line received quantities are recomputed, and fully
 * received orders are closed. Serial transactions and item summaries are written next, and each
 * order is posted to the ERP in the background when integration is on.
 */
using Cyrivel.Core.V1.Logics.Integration.VALRITO;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        public static void UpdateDeliveryOrderReceiving(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            // Every query and bulk write below shares this one connection, which is disposed when
            // the method ends.
            using (var cn = new CyrivelDataEntities().Database.Connection)
            {
                // A 17-digit timestamp down to milliseconds, passed only to
                // UpdateSerialTransaction together with this batch's transactions.
                var code = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                List<string> logDescription = new List<string>();

                var company = StandardHelper.GetCompany(compId);
                // The flags are passed as given; the zone of this bin is read later for the
                // destination warehouse.
                var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId, true, false, false);

                //Log incoming data 
                if (company.EnableDebugMode)
                {
                    logDescription.Add("Incoming data " + JsonConvert.SerializeObject(receivingList));
                }

                // With no staging bin the method changes nothing and returns without an error.
                if (receivingBin != null)
                {
                    //Update Delivery Order Serial
                    var deliveryOrderSerialQuery = @" select * from a_delivery_order_serial a 
                        
                        inner join a_delivery_order_detail b
                        on a.DeliveryOrderDetailId = b.DeliveryOrderDetailId
                        inner join a_delivery_order c
                        on c.DeliveryOrderId = b.DeliveryOrderId
                        inner join a_picking_serial d
                        on d.PickingSerialId = a.PickingSerialId
                        inner join a_item_serial e
                        on e.ItemSerialId = d.ItemSerialId
                        inner join a_bin f
                        on f.BinId = e.BinId
                        inner join a_zone g
                        on g.ZoneId = f.ZoneId
                        where a.DeliveryOrderSerialId in @Serials";

                    // Inner joins drop any requested serial whose picking serial, item serial, bin
                    // or zone row is missing, and ids that match nothing are simply absent, so
                    // later steps act only on rows found here.
                    var deliveryOrderSerials = cn.Query<a_delivery_order_serial, a_delivery_order_detail, a_delivery_order, a_picking_serial, a_item_serial, a_bin, a_zone, a_delivery_order_serial>(deliveryOrderSerialQuery, (header, dtl, order, pckserial, serial, bin, zone) => {
                        // Linking the objects lets later steps reach from a serial to its order
                        // and to its current bin and zone.
                        header.a_delivery_order_detail = dtl;
                        dtl.a_delivery_order = order;
                        header.a_picking_serial = pckserial;
                        pckserial.a_item_serial = serial;
                        serial.a_bin = bin;
                        bin.a_zone = zone;
                        return header;
                    }, new
                    {
                        Serials = receivingList.ItemSerialList.Select(x => x.DeliveryOrderSerialId)
                    }, splitOn: "DeliveryOrderDetailId, DeliveryOrderId, PickingSerialId, ItemSerialId, BinId, ZoneId").ToList();

                    if (deliveryOrderSerials != null)
                    {
                         //Update serial as received
                        deliveryOrderSerials.ForEach(x => {
                            x.IsReceived = true;
                            x.ReceivedBy = userId;
                            x.ReceivedDate = DateTime.Now;

                            // The item serial loses its picked, issued and in-transit states and
                            // now sits in the staging bin.
                            x.a_picking_serial.a_item_serial.IsPicked = false;
                            x.a_picking_serial.a_item_serial.IsReceived = true;
                            x.a_picking_serial.a_item_serial.IsIssued = false;
                            x.a_picking_serial.a_item_serial.IsTransferTransit = false;
                            x.a_picking_serial.a_item_serial.BinId = receivingBin.BinId;

                            logDescription.Add($"Serial Received[Serial: {x.a_picking_serial.a_item_serial.Serial}; Qty: {x.a_picking_serial.Qty}; Delivery Order: {x.a_delivery_order_detail.a_delivery_order.DeliveryRefNo}]");
                        });

                        // Serials are updated first, and then their item serials are merged
                        // through the same chain.
                        cn.BulkUpdate(deliveryOrderSerials).AlsoBulkMerge(deliveryOrderSerials.Select(x=>x.a_picking_serial.a_item_serial));

                        //Update Delivery Order
                        var deliveryOrderQuery = @"select * from a_delivery_order a 
                        inner join a_delivery_order_detail b
                        on a.DeliveryOrderId = b.DeliveryOrderId 
                        left join (a_delivery_order_serial c
                        inner join a_picking_serial d
                        on d.PickingSerialId = c.PickingSerialId)
                        on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId
                        where a.DeliveryOrderId in @Orders";

                        // Dapper yields one row per serial (one row with no serial for a line that
                        // has none yet), so each order header and detail is a separate object holding
                        // a single child; the grouping below folds them back into one order with its
                        // details and serials.
                        var deliveryOrders = cn.Query<a_delivery_order, a_delivery_order_detail, a_delivery_order_serial, a_picking_serial, a_delivery_order>(deliveryOrderQuery, (header, dtl, serial, pckserial) => {
                            // A header, detail and serial appear once per row, so each list starts
                            // empty and gets the single child of that row.
                            header.a_delivery_order_detail = header.a_delivery_order_detail ?? new List<a_delivery_order_detail>();
                            header.a_delivery_order_detail.Add(dtl);
                            dtl.a_delivery_order_serial = dtl.a_delivery_order_serial ?? new List<a_delivery_order_serial>();
                            if (serial != null)
                            {
                                dtl.a_delivery_order_serial.Add(serial);
                                serial.a_picking_serial = pckserial;
                            }
                            return header;
                        }, new
                        {
                            Orders = deliveryOrderSerials.Select(x => x.a_delivery_order_detail.DeliveryOrderId).Distinct()
                        }, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId").ToList().GroupBy(x => x.DeliveryOrderId).Select(g =>
                        {
                            // The first row's header is kept, and its detail list is replaced by
                            // the merged lines.
                            var data = g.First();
                            // Single is valid because each mapped row added exactly one detail, and
                            // one serial unless its line has none.
                            data.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                            {
                                // Example: a line with serials S1 and S2 comes back in two rows;
                                // the first detail object is kept and its list becomes [S1, S2]. A
                                // line with no serial appears once with an empty list, which stays
                                // empty.
                                var detail = v.First();
                                if (detail.a_delivery_order_serial.Count > 0)
                                {
                                    detail.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).ToList();
                                }
                                return detail;
                            }).ToList();
                            return data;
                        }).ToList();

                        List<SummaryModel> summary;
                        List<TransactionModel> transactions;

                        foreach (var item in deliveryOrders)
                        {
                            item.a_delivery_order_detail.ToList().ForEach(x =>
                            {
                                // Counts every received serial on the line, including those
                                // received earlier. The serials from this batch were written
                                // above, so they are included. Example: received serials of qty 3
                                // and 2 plus an unreceived one of qty 5 give ReceivedQty 5. A line
                                // with no serials sums to 0.
                                x.ReceivedQty = x.a_delivery_order_serial.Where(a => a.IsReceived).Sum(s => s.a_picking_serial.Qty);
                            });

                            // An order closes only when no line still owes quantity. Example: Qty
                            // 10 and ReceivedQty 10 give 0, which passes, but a line with Qty 4
                            // and no serials keeps the order open.
                            if (item.a_delivery_order_detail.All(x => (x.Qty - x.ReceivedQty) <= 0))
                            {
                                item.IsReceived = true;
                                item.ReceivedBy = userId;
                                item.ReceivedDate = DateTime.Now;

                                logDescription.Add($"Delivery order [{item.DeliveryRefNo}] received by {userName}!");
                            }
                        }

                        // Summary totals come from the quantities in the request, grouped by item
                        // master, and not from the serials loaded from the database.
                        summary = receivingList.ItemSerialList.GroupBy(x => new
                        {
                            x.ItemMasterId,
                        }).Select(s => new SummaryModel
                        {
                            Bin = receivingBin,
                            ItemMasterId = s.FirstOrDefault().ItemMasterId,
                            TotalQty = s.Sum(a => a.Qty)
                        }).ToList();

                        // One transaction per loaded serial. The origin bin, zone and warehouse
                        // come from the bin object loaded before the move, because only BinId was
                        // changed, so they describe where the serial was before it was received.
                        // TransactionId is the delivery order serial id.
                        transactions = deliveryOrderSerials.Select(y => new TransactionModel
                        {
                            ItemSerialId = y.a_picking_serial.ItemSerialId,
                            ItemMasterId = y.a_picking_serial.a_item_serial.ItemMasterId,
                            Qty = y.a_picking_serial.Qty,
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            OriginWarehouse = y.a_picking_serial.a_item_serial.a_bin.a_zone.WarehouseId,
                            DestinationWarehouse = receivingBin.a_zone.WarehouseId,
                            OriginBin = y.a_picking_serial.a_item_serial.a_bin.BinId,
                            DestinationBin = receivingBin.BinId,
                            OriginZone = y.a_picking_serial.a_item_serial.a_bin.ZoneId,
                            DestinationZone = receivingBin.ZoneId,
                            TransactionId = y.DeliveryOrderSerialId
                        }).ToList();

                        // Writes the recomputed ReceivedQty of every line and the received flag of
                        // each closed order.
                        cn.BulkMerge(deliveryOrders).AlsoBulkMerge(deliveryOrders.Select(x=>x.a_delivery_order_detail));

                        //Transaction
                        InventoryHelper.UpdateSerialTransaction(code, transactions, userId);

                        //Summary
                        InventoryHelper.UpdateSummary2(summary, compId);

                        //Send to erp
                        if (company.EnableIntegration)
                        {
                            // The task is not awaited, so the method returns before the posts
                            // finish and their exceptions never reach the caller. Every reloaded
                            // order is posted, whether or not it was closed above.
                            System.Threading.Tasks.Task.Run(async () => 
                            {
                                var erp = new MonitorErpApi();
                                foreach (var item in deliveryOrders)
                                {
                                    await erp.PostTransferReceiving(item.DeliveryOrderId, compId, userId);
                                }
                            });
                        }
                    }
                }
            }
        }
    }
}
