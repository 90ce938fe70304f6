/*
 * Refreshes the stored change records for picking and sales orders after items are picked, then
 * recalculates inventory summaries for the affected items and bins. One connection carries every
 * query. First the picking headers and details named in the list are loaded, and each matching
 * transaction detail gets its current row serialized as its new value and flagged when it differs
 * from the old value. The sales orders behind those pickings go through the same steps, and the
 * whole transaction list is saved. Summaries are then built for each item in its source bin and in
 * the issuance bin, even when the transaction step failed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class PickingController : ControllerBase
    {
        /// <summary>
        /// Log entries from this controller are tagged with the "Picking" controller name.
        /// </summary>
        private readonly Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper { Controller = "Picking" };

        /// <summary>
        /// The transaction models in orderTran are changed in place: JsonNewValue and IsEdited are
        /// set on their detail entries before they are saved. issuanceBin is used only for the
        /// item-wide summaries.
        /// </summary>
        private async Task OrderAndSummaryWorkAsync(a_bin issuanceBin, JsonItemSerialList pickingList, List<OrderTransactionModel> orderTran, int userId, string userName, string ipAddress, int compId)
        {
            // All the Dapper queries below share this connection, and it is disposed when the
            // using block ends.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                try
                {
                    #region Update Order Transactions Pickings
                    var pickingSql = "select * from a_picking a inner join a_picking_detail b on a.pickingid = b.pickingid where a.pickingid in @Orders";

                    // Dapper multi-mapping returns one header object for each joined row, and each
                    // holds a single detail. A picking with three detail lines comes back as three
                    // separate header objects, so they are merged below.
                    var pickings = connection.Query<a_picking, a_picking_detail, a_picking>(pickingSql, (header, detail) =>
                    {
                        header.a_picking_detail = header.a_picking_detail ?? new List<a_picking_detail>();
                        header.a_picking_detail.Add(detail);
                        return header;
                    }, new { Orders = pickingList.ItemSerialList.Select(x => x.OrderId) }, splitOn: "PickingDetailId").ToList();
                    if (pickings != null)
                    {
                        // The rows are merged per PickingId. Example: picking 5 comes back as two
                        // rows holding details 10 and 11, which become one header with details
                        // [10, 11]. Grouping on PickingDetailId keeps one copy of any detail that
                        // is repeated.
                        var orders = pickings.GroupBy(x => x.PickingId).Select(g =>
                        {
                            var groupedOrder = g.First();
                            groupedOrder.a_picking_detail = g.Select(p => p.a_picking_detail.Single())
                                                                    .GroupBy(a => a.PickingDetailId).Select(v =>
                                                                    {
                                                                        return v.First();
                                                                    }).ToList();
                            return groupedOrder;
                        }).ToList();
                        if (orders.Count > 0)
                        {
                            foreach (var order in orders)
                            {
                                // A picking matches a transaction entry whose TransactionId equals
                                // its PickingId and whose type is OrderType.ASN. Pickings with no
                                // such entry are left unchanged.
                                var pickingTran = orderTran.Where(x => x.TransactionId == order.PickingId && x.OrderType == OrderType.ASN).FirstOrDefault();
                                if (pickingTran != null)
                                {
                                    foreach (var detail in order.a_picking_detail.ToList())
                                    {
                                        var orderTranDetail = pickingTran.TransactionDetail.Where(x => x.DetailId == detail.PickingDetailId).FirstOrDefault();
                                        if (orderTranDetail != null)
                                        {
                                            orderTranDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                            // IsEdited compares the freshly serialized row with
                                            // the snapshot taken earlier as a string, so any
                                            // difference in a serialized field marks the detail as
                                            // edited.
                                            orderTranDetail.IsEdited = !orderTranDetail.JsonOldValue.Equals(orderTranDetail.JsonNewValue);
                                        }
                                    }
                                }
                            }
                        }
                        // The sales orders are loaded by the OrderId carried on each picking
                        // header, so one sales order can appear more than once in the IN list.
                        var orderSql = "select * from a_order a inner join a_order_detail b on a.orderid = b.orderid where a.orderid in @Orders";

                        var salesOrderRows = connection.Query<a_order, a_order_detail, a_order>(orderSql, (header, detail) =>
                        {
                            header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                            header.a_order_detail.Add(detail);
                            return header;
                        }, new { Orders = pickings.Select(x => x.OrderId) }, splitOn: "OrderDetailId").ToList();
                        if (salesOrderRows != null)
                        {
                            // This merge works the same way as the picking merge above, keyed on
                            // OrderId and OrderDetailId.
                            var salesOrders = salesOrderRows.GroupBy(x => x.OrderId).Select(g =>
                            {
                                var groupedSalesOrder = g.First();
                                groupedSalesOrder.a_order_detail = g.Select(p => p.a_order_detail.Single())
                                                                        .GroupBy(a => a.OrderDetailId).Select(v =>
                                                                        {
                                                                            return v.First();
                                                                        }).ToList();
                                return groupedSalesOrder;
                            }).ToList();
                            if (salesOrders.Count > 0)
                            {
                                foreach (var order in salesOrders)
                                {
                                    // A sales order matches only a transaction entry of type
                                    // OrderType.SO with the same id.
                                    var salesTran = orderTran.Where(x => x.TransactionId == order.OrderId && x.OrderType == OrderType.SO).FirstOrDefault();
                                    if (salesTran != null)
                                    {
                                        foreach (var detail in order.a_order_detail.ToList())
                                        {
                                            var orderTranDetail = salesTran.TransactionDetail.Where(x => x.DetailId == detail.OrderDetailId).FirstOrDefault();
                                            if (orderTranDetail != null)
                                            {
                                                orderTranDetail.JsonNewValue = JsonConvert.SerializeObject(detail);
                                                orderTranDetail.IsEdited = !orderTranDetail.JsonOldValue.Equals(orderTranDetail.JsonNewValue);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The save runs only when there are transaction entries, and it covers all
                        // of them, including entries that matched no loaded row.
                        if (orderTran.Count > 0)
                        {
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, userId, userName, ipAddress, compId, OperationType.PickingList);
                        }
                    }
                    #endregion Update Order Transactions Pickings
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so the summary update below still
                    // runs after a failure while loading or saving.
                    Logger.Log(compId, "Discrepancy Putaway", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex), null);
                }

                #region Update Summary
                var summaries = new List<SummaryModel>();
                // The bins are loaded together with their zones, so each summary's Bin carries its
                // a_zone.
                var _BinSql = "select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds";
                var bins = connection.Query<a_bin, a_zone, a_bin>(_BinSql, (bin, zone) =>
                                {
                                    bin.a_zone = zone;
                                    return bin;
                                },
                                new
                                {
                                    BinIds = pickingList.ItemSerialList.Select(x => x.BinId),
                                },
                                splitOn: "ZoneId").ToList();
                // One summary is built for each distinct item and source bin pair. Example: item A
                // picked twice from bin 1 and once from bin 2 gives (A, 1) and (A, 2). Bin is null
                // when the bin id was not found in the query.
                summaries.AddRange(pickingList.ItemSerialList.GroupBy(a => new { a.ItemMasterId, a.BinId }).Select(f =>
                                new SummaryModel
                                {
                                    Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId),
                                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                                }).ToList());
                // One summary is added for each distinct item, all against issuanceBin. In the
                // example above this adds a single (A, issuance bin) entry.
                summaries.AddRange(pickingList.ItemSerialList.GroupBy(a => new { a.ItemMasterId }).Select(f =>
                                        new SummaryModel
                                        {
                                            Bin = issuanceBin,
                                            ItemMasterId = f.FirstOrDefault().ItemMasterId,
                                        }).ToList());
                if (summaries != null && summaries.Count > 0)
                {
                    InventoryHelper.UpdateSummary2(summaries, compId);
                }
                #endregion Update Summary
            }
        }
    }
}
