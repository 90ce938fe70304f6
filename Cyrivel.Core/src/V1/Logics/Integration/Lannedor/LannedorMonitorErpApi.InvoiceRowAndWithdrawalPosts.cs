/*
 * Sends warehouse data from this system to the ERP over HTTP and loads local records by their ERP
 * integration key. Each public method builds its endpoint URI from the shared Scheme, Host, Port,
 * LanguageCode and CompanyNumber settings. It authenticates with MonitorSessionId in the
 * _authKeyName header, and on a 401 it calls RefreshMonitorSessionIdAsync and retries exactly
 * once. Outcomes are returned in a JsonSimpleResponse rather than thrown: every exception is
 * caught, logged through _logger and turned into a failed response. The private loaders use Dapper
 * batched queries to read a header row and its child rows in one round trip, returning null when
 * the row is missing or a query fails.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        #region One-Way Api

        /// <summary>
        /// Posts each remark as its own invoice row for customerOrderInvoiceId, one request per
        /// remark, in list order. The first failed remark ends the method with a failure holding
        /// its status and body, and remarks already posted by then are not undone. deliveryRefNo is
        /// only used in log text. With an empty list no request is sent and success is never set,
        /// yet the summary log entry is still written.
        /// </summary>
        public async Task<JsonSimpleResponse> PostAddCustomerOrderInvoiceRow(string deliveryRefNo, long customerOrderInvoiceId, List<string> remarks)
        {
            var db = new CyrivelDataEntities();
            DbConnection openCon = db.Database.Connection;
            JsonSimpleResponse response = new JsonSimpleResponse();
            try
            {
                try
                {
                    var client = _httpClientFactory.CreateClient(HttpClientName);
                    // Built once and reused for every remark. int.Parse throws on a non-numeric
                    // Port, and the outer catch turns that into a failed response carrying the
                    // exception message.
                    var uriBuilder = new UriBuilder
                    {
                        Scheme = Scheme,
                        Host = Host,
                        Port = int.Parse(Port),
                        Path = $"{LanguageCode}/{CompanyNumber}/{AddCustomerOrderInvoiceRowEndpoint}"
                    };

                    foreach (var remark in remarks)
                    {
                        // Each remark gets its own serialized payload for the same invoice id, and
                        // the JSON string is kept so the retry can resend identical content.
                        var param = new AddCustomerOrderInvoiceRow(customerOrderInvoiceId, 4, remark);
                        string jsonBody = JsonConvert.SerializeObject(param);
                        var request = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                        {
                            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                        };

                        request.Headers.Add(_authKeyName, MonitorSessionId);

                        var result = await client.SendAsync(request);

                        // Only a 401 triggers a session refresh. A new HttpRequestMessage is built
                        // because HttpClient refuses to send a request message that has already
                        // been sent. A second 401 falls through to the failure branch below.
                        if (result.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            //Refresh SessionId and try again
                            await RefreshMonitorSessionIdAsync();

                            request = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                            {
                                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                            };

                            request.Headers.Add(_authKeyName, MonitorSessionId);

                            result = await client.SendAsync(request);
                        }

                        // Failure logs the request method, URI, JSON body and response body at
                        // Error level, then returns at once, so later remarks in the list are
                        // never sent.
                        if (!result.IsSuccessStatusCode)
                        {
                            var responseBody = result.Content.ReadAsStringAsync().Result;

                            Log.ForContext("RequestType", "Outgoing")
                                .ForContext("RequestBy", "Cyrivel")
                                .ForContext("RequestUser", _logger.Username)
                                .ForContext("RequestMessage", new { Method = result.RequestMessage?.Method?.Method, RequestUri = result.RequestMessage?.RequestUri }, destructureObjects: true)
                                .ForContext("ResponseBody", responseBody)
                                .ForContext("RequestJsonBody", jsonBody, destructureObjects: true)
                                .Error("[Outgoing] Add Customer Order Invoice Row To Monitor ERP, Status Code: {StatusCode}, Delivery Ref No: {RefNo1}",
                                    result.StatusCode,
                                    deliveryRefNo);

                            response.success = false;
                            response.message = $"Status Code: {result.StatusCode}, Error Message: {responseBody}";
                            return response;
                        }

                        var resBody = result.Content.ReadAsStringAsync().Result;

                        Log.ForContext("RequestType", "Outgoing")
                            .ForContext("RequestBy", "Cyrivel")
                            .ForContext("RequestUser", _logger.Username)
                            .ForContext("RequestMessage", new { Method = result.RequestMessage?.Method?.Method, RequestUri = result.RequestMessage?.RequestUri }, destructureObjects: true)
                            .ForContext("ResponseBody", resBody)
                            .ForContext("RequestJsonBody", jsonBody, destructureObjects: true)
                            .Information("[Outgoing] Add Customer Order Invoice Row To Monitor ERP, Status Code: {StatusCode}, Delivery Ref No: {RefNo1}",
                                result.StatusCode,
                                deliveryRefNo);

                        // Set after each successful remark, so it stays true only when the loop
                        // finishes without returning early.
                        response.success = true;
                    }
                    
                    // Summary entry written once, after every remark has been accepted.
                    await _logger.LogAsync(_compId, "PostAddCustomerOrderInvoiceRow", $"Add Customer Order Invoice Row for Delivery Order ({deliveryRefNo}) have been posted successfully.");
                    return response;
                }
                catch (Exception ex)
                {
                    // Network, parsing and serialization errors all end here, so callers only ever
                    // see a response and never an exception.
                    response.success = false;
                    response.message = ex.Message;
                    _logger.ExceptionLog(_compId, "PostAddCustomerOrderInvoiceRow", ex);
                    return response;
                }
            }
            finally
            {
                // The connection is disposed whichever path returns.
                openCon?.Dispose();
            }
        }
        
        /// <summary>
        /// Posts an adjust-out adjustment to the ERP as unplanned withdrawals, one request per
        /// part. It first loads the adjustment, its serials and its type, and checks that each
        /// exists and that the type is adjust-out. It then resolves the reason code and groups the
        /// pending active serials by part. For each part it picks a location with enough balance,
        /// posts, and marks that part's serials posted in memory. Finally it saves the adjustment
        /// and all serials in one transaction and reports any skipped or failed parts in the
        /// message.
        /// </summary>
        public async Task<JsonSimpleResponse> PostUnplannedWithdrawalStockMovement(long adjustmentId)
        {
            var db = new CyrivelDataEntities();
            DbConnection openCon = db.Database.Connection;
            JsonSimpleResponse response = new JsonSimpleResponse();
            try
            {
                try
                {
                    // The three result sets must be read in the order of the SELECTs: adjustment,
                    // its serials, then its type joined through AdjustmentTypeId.
                    var multi = await openCon.QueryMultipleAsync(@"SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId;
                                                                         SELECT * FROM a_adjustment_serial WHERE AdjustmentId = @AdjustmentId;
                                                                         SELECT b.* FROM a_adjustment a INNER JOIN a_adjustment_type b ON b.AdjustmentTypeId = a.AdjustmentTypeId WHERE a.AdjustmentId = @AdjustmentId;",
                        new { AdjustmentId = adjustmentId });

                    // A missing adjustment returns before the other result sets are read.
                    var adjustment = await multi.ReadFirstOrDefaultAsync<a_adjustment>();
                    if (adjustment == null)
                    {
                        response.success = false;
                        response.message = "Adjustment not found.";
                        return response;
                    }

                    // These buffered serial objects are the ones later flagged as posted and
                    // bulk-saved, so the flags must be set on this list and not on copies.
                    adjustment.a_adjustment_serial = (await multi.ReadAsync<a_adjustment_serial>(true)).AsList();
                    var adjustmentType = await multi.ReadFirstOrDefaultAsync<a_adjustment_type>();
                    if (adjustmentType == null)
                    {
                        response.success = false;
                        response.message = "Adjustment type not found.";
                        return response;
                    }

                    // Only adjust-out types may become withdrawals; adjust-in types are refused
                    // before any ERP call.
                    if (adjustmentType.IsAdjustIn)
                    {
                        response.success = false;
                        response.message = "Wrong Adjustment Type. Please use adjust out type.";
                        return response;
                    }

                    // A type without an IntegrationKey is matched to the ERP reason code by its
                    // Code. The found Id is stored and the type row is saved at once, outside the
                    // later transaction, so later calls for the same type skip this lookup.
                    if (!adjustmentType.IntegrationKey.HasValue)
                    {
                        var monitorUnplannedStockMovementReasonCode = await GetMonitorUnplannedStockMovementReasonCode(adjustmentType.Code);
                        if (monitorUnplannedStockMovementReasonCode == null)
                        {
                            response.success = false;
                            response.message = "Unable to get unplanned stock movement reason code from Monitor ERP. Please ensure both system is using same code.";
                            return response;
                        }
                        
                        adjustmentType.IntegrationKey = monitorUnplannedStockMovementReasonCode.Id;
                        openCon.BulkUpdate(adjustmentType);
                    }

                    // Enumerable.All returns true for an empty list, so an adjustment with no
                    // serial rows is reported as already posted. Inactive serials are not
                    // counted, so it is posted once every active serial is.
                    if (adjustment.a_adjustment_serial.All(s => !s.IsActive || s.IsPosted))
                    {
                        response.success = false;
                        response.message = "Adjustment already posted before.";
                        return response;
                    }

                    // The warehouse's IntegrationKey serves as the ERP warehouse id, both for the
                    // location lookup and in the payload.
                    var warehouse = await openCon.QueryFirstOrDefaultAsync<a_warehouse>("SELECT * FROM a_warehouse WHERE WarehouseId = @WarehouseId;", new { WarehouseId = adjustment.WarehouseId });
                    if (warehouse == null)
                    {
                        response.success = false;
                        response.message = "Warehouse not found.";
                        return response;
                    }

                    var client = _httpClientFactory.CreateClient(HttpClientName);
                    var uriBuilder = new UriBuilder
                    {
                        Scheme = Scheme,
                        Host = Host,
                        Port = int.Parse(Port),
                        Path = $"{LanguageCode}/{CompanyNumber}/{UnplannedWithdrawalStockMovementEndpoint}"
                    };

                    // Only serials that are not yet posted are selected, so a rerun after a
                    // partial post sends only the remaining quantities. Only active serials are
                    // selected.
                    var sql = @"
                SELECT 
                    ads.AdjustmentSerialId,
                    ads.QtyToAdjust AS Quantity,
                    im.IntegrationKey AS PartId,
                    im.Code AS Sku
                FROM a_adjustment_serial ads
                INNER JOIN a_item_serial its ON its.ItemSerialId = ads.ItemSerialId
                INNER JOIN a_item_master im ON im.ItemMasterId = its.ItemMasterId
                WHERE ads.AdjustmentId = @AdjustmentId AND ads.IsActive AND !ads.IsPosted;";

                    //Group by Part Id
                    var itemList = (await openCon.QueryAsync<AdjustmentSerialsWithPartId>(sql, new { AdjustmentId = adjustmentId })).GroupBy(s => s.PartId).ToList();

                    // Collects one line per part that was skipped or failed. partialPosted records
                    // whether at least one part was accepted, so the final message can say so.
                    StringBuilder errorStringBuilder = new StringBuilder();
                    bool partialPosted = false;

                    // A part with no location or too little balance is skipped and the loop goes
                    // on; an HTTP failure stops the loop for all remaining parts.
                    foreach (var group in itemList)
                    {
                        var partId = group.Key;
                        //Get part Location
                        var partLocations = await GetMonitorPartLocation(partId, warehouse.IntegrationKey.Value);

                        // No location for this part in the warehouse: the part is skipped, and its
                        // serials stay unposted for a later run.
                        if (!partLocations.Any())
                        {
                            errorStringBuilder.AppendLine($"Part Location for SKU ({group.First().Sku}) not found in Monitor ERP.");
                            continue;
                        }

                        // All pending serials of one part are summed into a single request. For
                        // example, serials of 2, 3 and 5 for the same PartId give one withdrawal
                        // of 10.
                        var quantity = group.Sum(s => s.Quantity);
                        long foundPartLocationId = 0;

                        // Takes the first location, in returned order, whose Balance covers the
                        // whole quantity; the quantity is never split across locations. With
                        // balances 4, 12 and 20 and a quantity of 10, the second location is
                        // chosen.
                        foreach (var location in partLocations)
                        {
                            if (location.Balance >= quantity)
                            {
                                foundPartLocationId = location.Id;
                                break;
                            }
                        }

                        // Zero here means no single location could cover the quantity, so the part
                        // is skipped with an insufficient-balance message.
                        if (foundPartLocationId == 0)
                        {
                            errorStringBuilder.AppendLine($"Insufficient inventory balance for SKU ({group.First().Sku}) to withdraw in Monitor ERP.");
                            continue;
                        }

                        // The reason code comes from the adjustment type key resolved above, and
                        // the comment text joins RefNo and Remark with a colon.
                        var param = new UnplannedWithdrawalStockMovement
                        {
                            PartId = group.Key,
                            PartLocationKey = new PartLocationInfoKey
                            {
                                PartLocationId = foundPartLocationId
                            },
                            WarehouseId = warehouse.IntegrationKey.Value,
                            Quantity = quantity,
                            Reason = new SetReason
                            {
                                ReasonCodeId = adjustmentType.IntegrationKey.Value,
                                Comment = new SetComment
                                {
                                    Text = $"{adjustment.RefNo}:{adjustment.Remark}"
                                }
                            }
                        };

                        string jsonBody = JsonConvert.SerializeObject(param);
                        var request = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                        {
                            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                        };

                        request.Headers.Add(_authKeyName, MonitorSessionId);

                        var result = await client.SendAsync(request);

                        // Same single refresh-and-retry on 401 as for invoice rows, with a freshly
                        // built request message.
                        if (result.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            //Refresh SessionId and try again
                            await RefreshMonitorSessionIdAsync();

                            request = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                            {
                                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                            };

                            request.Headers.Add(_authKeyName, MonitorSessionId);

                            result = await client.SendAsync(request);
                        }

                        // Stopping here still reaches the database save further down, so serial
                        // flags set for groups posted earlier in this call are written.
                        if (!result.IsSuccessStatusCode)
                        {
                            // The Error entry logs the payload object rather than the JSON string,
                            // together with the response body and the adjustment RefNo.
                            var responseBody = result.Content.ReadAsStringAsync().Result;

                            Log.ForContext("RequestType", "Outgoing")
                                .ForContext("RequestBy", "Cyrivel")
                                .ForContext("RequestUser", _logger.Username)
                                .ForContext("RequestMessage", new { Method = result.RequestMessage?.Method?.Method, RequestUri = result.RequestMessage?.RequestUri }, destructureObjects: true)
                                .ForContext("ResponseBody", responseBody)
                                .ForContext("RequestJsonBody", param, destructureObjects: true)
                                .Error("[Outgoing] Post Unplanned Withdrawal Stock Movement To Monitor ERP, Status Code: {StatusCode}, Adjustment Ref No: {RefNo1}",
                                    result.StatusCode,
                                    adjustment.RefNo);

                            errorStringBuilder.AppendLine($"Status Code: {result.StatusCode}, Error Message: {responseBody}");
                            break;
                        }

                        var resBody = result.Content.ReadAsStringAsync().Result;

                        Log.ForContext("RequestType", "Outgoing")
                            .ForContext("RequestBy", "Cyrivel")
                            .ForContext("RequestUser", _logger.Username)
                            .ForContext("RequestMessage", new { Method = result.RequestMessage?.Method?.Method, RequestUri = result.RequestMessage?.RequestUri }, destructureObjects: true)
                            .ForContext("ResponseBody", resBody)
                            .ForContext("RequestJsonBody", param, destructureObjects: true)
                            .Information("[Outgoing] Post Unplanned Withdrawal Stock Movement To Monitor ERP, Status Code: {StatusCode}, Adjustment Ref No: {RefNo1}",
                                result.StatusCode,
                                adjustment.RefNo);

                        // Set only after the ERP accepts this part, so the closing message can
                        // note a partial post.
                        partialPosted = true;
                        //Mark each serial as posted
                        foreach (var item in group)
                        {
                            // Matches by AdjustmentSerialId against the in-memory list loaded
                            // earlier, so these changes are the ones the bulk update writes.
                            // PostedDate uses local time and PostedBy uses _userId.
                            var adjustmentSerial = adjustment.a_adjustment_serial.FirstOrDefault(s => s.AdjustmentSerialId == item.AdjustmentSerialId);
                            if (adjustmentSerial != null)
                            {
                                adjustmentSerial.IsPosted = true;
                                adjustmentSerial.PostedDate = System.DateTime.Now;
                                adjustmentSerial.PostedBy = _userId;
                            }
                        }
                    }

                    // The header is marked posted only when every active serial is posted,
                    // counting serials posted in earlier calls as well as in this one.
                    if (adjustment.a_adjustment_serial.Where(s => s.IsActive).All(s => s.IsPosted))
                    {
                        adjustment.IsPosted = true;
                        adjustment.PostedDate = DateTime.Now;
                        adjustment.PostedBy = _userId;
                    }

                    // The five-minute timeout applies to the transaction that saves the adjustment
                    // together with its serials.
                    TransactionOptions transactionOptions = new TransactionOptions
                    {
                        Timeout = TimeSpan.FromMinutes(5)
                    };
                    // If the bulk update throws, Complete is not reached and the scope rolls back
                    // on dispose. ERP requests already sent in this call are not affected by that
                    // rollback.
                    using (TransactionScope transaction = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // Updates the adjustment row and then every serial in its
                        // a_adjustment_serial list, not only those changed in this call.
                        new DapperPlusContext(openCon).BulkUpdate(adjustment)
                            .ThenBulkUpdate(s => s.a_adjustment_serial)
                            ;
                        transaction.Complete();
                    }

                    // Any collected message makes the whole call a failure, even when some parts
                    // were accepted and saved as posted.
                    if (errorStringBuilder.Length > 0)
                    {
                        if (partialPosted)
                        {
                            errorStringBuilder.AppendLine();
                            errorStringBuilder.AppendLine($"Partial SKU has been posted successfully.");
                        }

                        await _logger.LogAsync(_compId, "PostUnplannedWithdrawalStockMovement",
                        $"Unplanned Withdrawal Stock Movement for Adjustment ({adjustment.RefNo}) were partially posted successfully.");
                        
                        response.success = false;
                        response.message = errorStringBuilder.ToString();
                    }
                    else
                    {
                        // Success is reported only when every grouped part was posted with no skip
                        // or failure.
                        await _logger.LogAsync(_compId, "PostUnplannedWithdrawalStockMovement",
                            $"Unplanned Withdrawal Stock Movement for Adjustment ({adjustment.RefNo}) have been posted successfully.");

                        response.success = true;
                    }
                    
                    return response;
                }
                catch (Exception ex)
                {
                    // An exception thrown inside the part loop skips the save above, so posted
                    // flags set earlier in that call are not written.
                    response.success = false;
                    response.message = ex.Message;
                    _logger.ExceptionLog(_compId, "PostUnplannedWithdrawalStockMovement", ex);
                    return response;
                }
            }
            finally
            {
                openCon?.Dispose();
            }
        }
        #endregion

        #region Common Function
        /// <summary>
        /// Finds a receiving by its ERP key and attaches its detail rows and vendor. A missing row
        /// and a failed query both return null, so callers cannot tell them apart.
        /// </summary>
        private async Task<a_receiving> GetReceivingByIntegrationKey(long id)
        {
            try
            {
                // The using block disposes the connection on both the return and the exception
                // paths.
                using (DbConnection openCon = new CyrivelDataEntities().Database.Connection)
                {
                    var receiving = await openCon.QueryFirstOrDefaultAsync<a_receiving>("SELECT * FROM a_receiving WHERE IntegrationKey = @IntegrationKey;", new { IntegrationKey = id });
                    if (receiving == null) return null;
                    // Details and vendor come back in one batch, and must be read in the order of
                    // the SELECTs.
                    var multi = await openCon.QueryMultipleAsync(@"SELECT * FROM a_receiving_detail WHERE ReceivingId = @ReceivingId;
                                                                         SELECT * FROM a_vendor WHERE VendorId = @VendorId",
                        new { receiving.ReceivingId, receiving.VendorId });
                    receiving.a_receiving_detail = (await multi.ReadAsync<a_receiving_detail>(true)).AsList();
                    // Null when no vendor row matches VendorId.
                    receiving.a_vendor = await multi.ReadFirstOrDefaultAsync<a_vendor>();
                    return receiving;
                }
            }
            catch (Exception e)
            {
                _logger.ExceptionLog(_compId, "GetReceivingByIntegrationKey", e);
                return null;
            }
        }

        /// <summary>
        /// Finds an order by its ERP key and attaches its details, customer, pickings and each
        /// picking's detail rows. It returns null when the order is missing or any query fails.
        /// </summary>
        private async Task<a_order> GetOrderByIntegrationKey(long id)
        {
            try
            {
                using (DbConnection openCon = new CyrivelDataEntities().Database.Connection)
                {
                    var order = await openCon.QueryFirstOrDefaultAsync<a_order>("SELECT * FROM a_order WHERE IntegrationKey = @IntegrationKey;", new { IntegrationKey = id });
                    if (order == null) return null;
                    // The four result sets must be read in the order of the SELECTs. Picking
                    // details are fetched for the whole order through a join, rather than with one
                    // query per picking.
                    var multi = await openCon.QueryMultipleAsync(@"SELECT * FROM a_order_detail WHERE OrderId = @OrderId;
                                                                         SELECT * FROM a_customer WHERE CustomerId = @CustomerId;
                                                                         SELECT * FROM a_picking WHERE OrderId = @OrderId;
                                                                         SELECT pd.* FROM a_picking_detail pd INNER JOIN a_picking p ON p.PickingId = pd.PickingId WHERE p.OrderId = @OrderId;",
                        new { order.OrderId, order.CustomerId });
                    order.a_order_detail = (await multi.ReadAsync<a_order_detail>(true)).AsList();
                    order.a_customer = await multi.ReadFirstOrDefaultAsync<a_customer>();
                    order.a_picking = (await multi.ReadAsync<a_picking>(true)).AsList();
                    var pickingDetails = (await multi.ReadAsync<a_picking_detail>(true)).AsList();
                    // Groups the picking details by PickingId so each picking takes its rows with
                    // one lookup. For example, detail rows for pickings 7, 7 and 9 give {7: two
                    // rows, 9: one row}, and a picking 8 with none gets an empty list rather than
                    // null.
                    var pickingDetailDict = pickingDetails.GroupBy(pd => pd.PickingId)
                        .ToDictionary(g => g.Key, g => g.ToList());
                    foreach (var p in order.a_picking)
                    {
                        if (pickingDetailDict.TryGetValue(p.PickingId, out var dList))
                            p.a_picking_detail = dList;
                        else
                            p.a_picking_detail = new List<a_picking_detail>();
                    }

                    return order;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and null is returned, the same result as for an order
                // that was not found.
                _logger.ExceptionLog(_compId, "GetOrderByIntegrationKey", e);
                return null;
            }
        }
        #endregion
    }
}
