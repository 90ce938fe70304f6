/*
 * Pulls customer orders from a remote order service over HTTP and turns one of them into local
 * reservation and picking records. GetMonitorOrders logs in for a session token, asks the orders
 * endpoint for orders since a cutoff or for ten orders, and deserializes the JSON reply into
 * OrdersToUpdate. CreateOrder fetches a single order, skips orders that are non-RFID, in history
 * or marked for removal, and maps its warehouse, customer and rows to local keys. It builds an
 * order with lines and a matching picking with lines, bulk-inserts them in one transaction, then
 * reads the saved order and picking back and records them through InventoryHelper. Both methods
 * log exceptions and swallow them, so callers get null or nothing instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RestSharp;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Data.Entity;
using Cyrivel.Data.Model;
using JsonDataClass;
using Z.Dapper.Plus;
using System.Transactions;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using System.Data.SqlClient;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        /// <summary>
        /// Returns null when login gives no token or when any step throws; otherwise it returns
        /// whatever the reply body deserializes to.
        /// </summary>
        public async Task<OrdersToUpdate> GetMonitorOrders(DateTime? cutoffDateTime)
        {
            try
            {
                var token = await GetMonitorSessionIdFromLoginApiAsync();

                // An empty or whitespace token ends the call with null before any HTTP request is
                // made.
                if (string.IsNullOrWhiteSpace(token)) return null;

                // GZip decompression lets ReadAsStringAsync return plain JSON when the server
                // compresses its reply.
                var handler = new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.GZip
                };

                var httpClient = new HttpClient(handler);
                httpClient.BaseAddress = new Uri($"{Scheme}://{Host}:{Port}");

                var urlBuilder_ = new UriBuilder($"{Scheme}://{Host}:{Port}" + "/api/orders/orders/");

                if (cutoffDateTime.HasValue)
                {
                    // The K specifier writes "Z" for a UTC value, an offset such as +02:00 for a
                    // local value, and nothing for an Unspecified kind, so the DateTimeKind of the
                    // argument decides what the server sees. The invariant culture keeps the
                    // separators fixed whatever the machine's locale.
                    var cutoffDate = cutoffDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffK", System.Globalization.CultureInfo.InvariantCulture);
                    // EscapeDataString percent-encodes the colons and any plus sign in the offset,
                    // which a query string would otherwise read as a space.
                    urlBuilder_.Query = "FromDateTime=" + Uri.EscapeDataString(cutoffDate);
                }
                else
                {
                    // Without a cutoff, the request asks for count=10 instead of a date filter.
                    urlBuilder_.Query = "count=10";
                }

                // The session id is sent in the "Token <id>" form on the client's default headers,
                // so it goes out with the GET below.
                httpClient.DefaultRequestHeaders.Add("Authorization", "Token " + token);

                var contentString = JsonSerializer.Serialize(new { company_id = 1 });
                var httpContent = new FormUrlEncodedContent(new Dictionary<string, string>() { 
                    { "company_id", 1.ToString() }
                });

                // The body is read whatever the status code is. A body that does not parse as
                // OrdersToUpdate makes Deserialize throw, and the catch turns that into a null
                // result.
                HttpResponseMessage message = await httpClient.GetAsync(urlBuilder_.ToString());
                var jsonRes = await message.Content.ReadAsStringAsync();

                var orderRes = JsonSerializer.Deserialize<OrdersToUpdate>(jsonRes);

                return orderRes;
            }
            catch (Exception err)
            {
                _logger.ExceptionLog(_compId, "GetMonitorOrders", err);
            }

            return null;
        }

        /// <summary>
        /// Nothing is returned. Each skip case (no order, a filtered type or state, an unknown
        /// warehouse) ends without a log entry, and only failures reach the catch.
        /// </summary>
        public async Task CreateOrder(long id)
        {
            try
            {
                a_order newOrder;
                a_picking newPicking;

                var customerOrder = await GetMonitorCustomerOrder(id, null);

                if (customerOrder != null)
                {
                    // Three filters: the order type description must differ from "Non-RFID Order",
                    // the status must not be History, and the life cycle state must not be
                    // RemovableCandidate.
                    if (customerOrder.OrderType.Description != "Non-RFID Order" && customerOrder.Status != (int)CustomerOrderStatus.History && customerOrder.LifeCycleState != (int)LifeCycleState.RemovableCandidate)
                    {
                        // The remote WarehouseId is matched by integration key; if no local
                        // warehouse matches, no records are created.
                        var warehouse = await GetWarehouseByIntegrationKey(customerOrder.WarehouseId);

                        if (warehouse != null)
                        {
                            //Create a new a_order data holder record
                            newOrder = new a_order()
                            {
                                CompanyId = _compId,
                                WarehouseId = warehouse.WarehouseId,
                                RefNo = customerOrder.OrderNumber,
                                DocType = "Auto",
                                IsActive = true,
                                CreatedBy = _userId,
                                CreatedDate = DateTime.Now,
                                IntegrationKey = customerOrder.Id
                            };

                            // The picking copies warehouse, RefNo and DocType from the order. Its
                            // OrderId is filled only after the order has been inserted and has its
                            // identity.
                            newPicking = new a_picking()
                            {
                                WarehouseId = newOrder.WarehouseId,
                                RefNo = newOrder.RefNo,
                                DocType = newOrder.DocType,
                                IsActive = true,
                                CreatedBy = _userId,
                                CreatedDate = DateTime.Now,
                            };

                            // CustomerId stays unset when the remote id is zero or negative, or
                            // when no local customer carries that integration key.
                            if (customerOrder.CustomerId > 0)
                            {
                                var customer = await GetCustomerByIntegrationKey(customerOrder.CustomerId);
                                if (customer != null)
                                {
                                    newOrder.CustomerId = customer.CustomerId;
                                }
                            }

                            // lineNo counts only the rows that are kept, so skipped history rows
                            // leave no gaps: rows Open, History, Open get LineNo 1 and 2.
                            int lineNo = 0;

                            foreach (var row in customerOrder.Rows)
                            {
                                if (row.Status == (int)CustomerOrderRowStatus.History)
                                    continue;

                                // The part code resolves the item master. The unit and conversion
                                // factor then resolve a UOM under that item's id.
                                var itemMaster = await GetItemMaster(row.Part);

                                var itemUom = await GetItemUom(itemMaster.ItemMasterId, row.Unit, row.ConversionFactor);

                                //Create a_order_detail holder record
                                lineNo = lineNo + 1;

                                // a_order_detail
                                var order_detail = new a_order_detail()
                                {
                                    LineNo = lineNo,
                                    ItemMasterId = itemMaster.ItemMasterId,
                                    ItemUomId = itemUom.ItemUomId,
                                    Qty = row.OrderedQuantity,
                                    ReservedQty = row.OrderedQuantity,
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now,
                                    IntegrationKey = row.Id
                                };

                                var pickingDetail = new a_picking_detail()
                                {
                                    Qty = row.OrderedQuantity,
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now
                                };

                                // Each picking detail hangs off its order detail, so the insert of
                                // the order lines goes on to write the picking lines.
                                order_detail.a_picking_detail.Add(pickingDetail);
                                newOrder.a_order_detail.Add(order_detail);
                            }

                            using (var db = new CyrivelDataEntities())
                            {
                                // Dapper Plus works on the context's own connection, so the bulk
                                // inserts and the later reads through db go to the same database.
                                using (var conn = db.Database.Connection)
                                {
                                    var options = new TransactionOptions
                                    {
                                        Timeout = TimeSpan.FromMinutes(5)
                                    };

                                    // Required joins an ambient transaction if one exists. The
                                    // async flow option lets the scope follow awaits, and the
                                    // five-minute timeout bounds the whole scope.
                                    using (var scope = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
                                    {
                                        var context = new DapperPlusContext(conn);
                                        // These identity mappings make Dapper Plus write the
                                        // generated keys back into the objects after insert. The
                                        // chained callbacks below read those keys.
                                        context.Entity<a_order>().Identity(s => s.OrderId);
                                        context.Entity<a_picking>().Identity(s => s.PickingId);
                                        context.Entity<a_order_detail>().Identity(s => s.OrderDetailId);
                                        V2.DeadlockResilience.DapperExtensions.pipeline.Execute(() =>
                                        {
                                            // The order is inserted first so the identity mapping
                                            // fills OrderId on newOrder; the picking and the order
                                            // lines then take that OrderId, and the picking lines
                                            // take their order line's OrderDetailId and the
                                            // PickingId. The reads below depend on these values.
                                            context.BulkInsert(newOrder)
                                                .AlsoBulkInsert(s =>
                                                {
                                                    // AlsoBulkInsert receives the inserted order as s,
                                                    // so the picking is written with the order's
                                                    // generated id.
                                                    newPicking.OrderId = s.OrderId;
                                                    return newPicking;
                                                })
                                                .ThenBulkInsert(s =>
                                                {
                                                    // ThenBulkInsert continues from the order, so its
                                                    // lines are stamped with the new OrderId before they
                                                    // are inserted.
                                                    foreach (var orderDetail in s.a_order_detail)
                                                    {
                                                        orderDetail.OrderId = s.OrderId;
                                                    }
                                                    return s.a_order_detail;
                                                })
                                                .ThenBulkInsert(s =>
                                                {
                                                    // Here s is each inserted order line. Its picking
                                                    // lines take its OrderDetailId and the PickingId,
                                                    // which the earlier AlsoBulkInsert step has already
                                                    // filled.
                                                    foreach (var pickingDetail in s.a_picking_detail)
                                                    {
                                                        pickingDetail.OrderDetailId = s.OrderDetailId;
                                                        pickingDetail.PickingId = newPicking.PickingId;
                                                    }
                                                    return s.a_picking_detail;
                                                });
                                        });

                                        // Complete commits when the scope is disposed. An
                                        // exception before this point rolls back all four inserts
                                        // and goes to the outer catch.
                                        scope.Complete();
                                    }

                                    var orderTrxItems = new List<OrderTransactionModel>();

                                    // The read happens after the scope has closed, and
                                    // AsNoTracking returns a fresh copy of the committed row
                                    // rather than the in-memory object.
                                    var orderJson = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == newOrder.OrderId);
                                    // Step1 builds one transaction item per record: the order goes
                                    // in the second argument, the picking in the third, and the
                                    // rest are null.
                                    var orderTrxItem = await InventoryHelper.UpdateOrderTransactionStep1Async(null, orderJson, null, null);
                                    orderTrxItems.Add(orderTrxItem);

                                    var pickingJson = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == newPicking.PickingId);
                                    var pickingTrxItem = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingJson, null);
                                    orderTrxItems.Add(pickingTrxItem);

                                    // Both items are always added above, so this upsert runs for
                                    // the order and the picking together.
                                    if (orderTrxItems.Any())
                                    {
                                        await InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTrxItems, _userId, _logger.Username, _logger.ClientIP, _compId, OperationType.Upsert);
                                    }

                                    var msg = $"Reservation Order & Picking Order ({newOrder.RefNo}) have been created successfully.";
                                    // The success message is logged only after the inserts and the
                                    // transaction records have both finished.
                                    await _logger.LogAsync(_compId, "CreateOrder", msg);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Exceptions from fetching, mapping, inserting or recording are logged and not
                // rethrown, so the caller cannot tell whether the order was created.
                _logger.ExceptionLog(_compId, "CreateOrder", err);
            }
        }
    }
}
