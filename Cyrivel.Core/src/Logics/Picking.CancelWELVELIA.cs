using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Z.Dapper.Plus;
using System.Data.Common;
using System.Transactions;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using RestSharp;
using Polly;
using static System.Net.Mime.MediaTypeNames;
using Serilog;
using System.Text.Json;
using JsonException = System.Text.Json.JsonException;
using HttpClient = System.Net.Http.HttpClient;

namespace Cyrivel.Core.Logics
{
    public partial class Picking
    {
        public static async Task<JsonDefaultResponse> CancelWELVELIA(List<ReservationOrderFormat> data, int userid, int compid)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
                // awaited queries below, so the reads and the final bulk merge run inside one
                // transaction.
                using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                    using (var context = new DapperPlusContext(connection))
                    {
                      // Marks PickingId as the database-generated key, which BulkMerge uses to
                      // match existing picking rows instead of inserting new ones.
                      context.Entity<a_picking>().Identity(picking => picking.PickingId);
                      // The a_picking navigation list is excluded from the column mapping; after
                      // an order is inserted or merged, the callback copies its OrderId onto each
                      // child picking so the chained picking merge carries the right foreign key.
                      context.Entity<a_order>().Identity(order => order.OrderId).Ignore(order => new { order.a_picking })
                        .AfterAction((actionKind, order) =>
                        {
                            if (actionKind == DapperPlusActionKind.Insert || actionKind == DapperPlusActionKind.Merge)
                            {
                                order.a_picking.ToList().ForEach(picking =>
                                {
                                    picking.OrderId = order.OrderId;
                                });
                            }
                        });

                        string sql = "SELECT * FROM a_order A INNER JOIN a_picking B ";
                        sql += "ON A.OrderId = B.OrderId ";
                        // Dapper expands each IN @list parameter into one SQL parameter per list
                        // element.
                        sql += "WHERE A.PORefNo IN @integrationKey AND A.ShipRemark IN @orderType";

                        // splitOn "PickingId" maps columns up to PickingId into a_order and the
                        // rest into a_picking. Each joined row yields its own order object holding
                        // a one-item picking list.
                        List<a_order> orders = (await connection.QueryAsync<a_order, a_picking, a_order>(sql,
                        (order, picking) =>
                        {
                        order.a_picking = new List<a_picking>();

                            order.a_picking.Add(picking);
                            return order;
                        }, new
                        {
                            integrationKey = data.Select(x => x.IntegrationKey).ToList().Distinct().ToList(),
                            orderType = data.Select(x => x.ShipRemark.ToString()).ToList().Distinct().ToList(),
                        }, splitOn: "PickingId"))
                                .GroupBy(order => order.OrderId)
                                .Select(x =>
                                {
                                    // Rows are regrouped by OrderId. An order with two pickings
                                    // arrives as two rows; the first order object is kept and
                                    // given both pickings, one taken from each row's single-item
                                    // list.
                                    var firstOrder = x.First();
                                    firstOrder.a_picking = x.Select(order => order.a_picking.Single()).ToList();
                                    return firstOrder;
                                }).ToList();

                         
                        var orderIds = orders.Select(x => x.OrderId).ToList();
                        // IssuedQty from these details decides below whether an order may still be
                        // cancelled.
                        List<a_order_detail> orderDetails = (await connection.QueryAsync<a_order_detail>(
                            "SELECT * FROM a_order_detail WHERE OrderId IN @orderIds", new { orderIds })).ToList();

                        List<a_order> updateOrder = new List<a_order>();
                        foreach (ReservationOrderFormat order in data)
                        {
                            // Matching uses PORefNo against the integration key's string form;
                            // when several loaded orders share a PORefNo, only the first is
                            // considered.
                            var existOrder = orders.FirstOrDefault(x => x.PORefNo == order.IntegrationKey.ToString());
                        if (existOrder != null)
                            {
                                // The order is cancelled only when nothing has been issued; an
                                // order with no detail rows sums to 0 and qualifies. A duplicate
                                // entry in data skips on its second pass because the order is
                                // already inactive and cancelled.
                                if (orderDetails.Where(x => x.OrderId == existOrder.OrderId).Select(x => x.IssuedQty).Sum() <= 0 && existOrder.IsActive == true && existOrder.IsCancelled == false)
                                {
                                    existOrder.IsActive = false;
                                    // Only the first picking belonging to the order receives the
                                    // inactive and cancelled flags; any further pickings keep
                                    // their values.
                                    existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).IsActive = false;
                                    existOrder.IsCancelled = true;
                                    existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).IsCancelled = true;
                                    existOrder.CancelledBy = userid;
                                    existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).CancelledBy = userid;
                                    existOrder.CancelledDate = DateTime.Now;
                                    existOrder.a_picking.FirstOrDefault(x => x.OrderId == existOrder.OrderId).CancelledDate = DateTime.Now;
                                    updateOrder.Add(existOrder);

                                }
                        }
                        }

                        // Orders are merged first, then their pickings, so the AfterAction
                        // callback has set OrderId on each picking before the picking rows are
                        // written.
                        context.BulkMerge(updateOrder).AlsoBulkMerge(order => order.a_picking.ToList());

                        // Without Complete, disposing the scope rolls back the merge. Success is
                        // set only when the whole method runs to this point.
                        scope.Complete();
                        response.Success = true;
                    }
                }

            return response;
        }
    }
}
