/*
 * Sends delivery-order events to an external LMS over HTTP and records in the database that they
 * were sent. PostDOCreation loads a delivery order with its order, customer, warehouse and picking
 * data, builds a DOHeader payload that includes pallet serials, posts it, and on success marks the
 * header, details and serials as posted with PostedCount 1. PostDOIssuance then posts only the
 * reference number, requires the order to be issued and already at the creation stage, and raises
 * the header and serials to PostedCount 2. Both methods share the "ApsLmsApi" named client and
 * static endpoint paths and log each outgoing call with Serilog. On a non-success status they
 * store the payload through WriteApiRetry and leave the posted flags unchanged, and exceptions
 * become failure responses.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.APS
{
    public class ApsLmsCaller
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public ApsLmsCaller()
        {
            // The factory is read from the shared provider once, at construction. Each post then
            // creates the "ApsLmsApi" named client from it.
            _httpClientFactory = Services.HttpClientFactoryProvider.HttpClientFactory;
        }

        /// <summary>
        /// Newtonsoft serializes this with the property names as written, so renaming a property
        /// changes the JSON field the LMS receives.
        /// </summary>
        public class DOHeader
        {
            public string DORefNo { get; set; }
            public string DocType { get; set; }
            public string RefNo { get; set; }
            public string CreatedDate { get; set; }
            public string PORefNo { get; set; }
            public string CustomerName { get; set; }
            public string CustomerCode { get; set; }
            public string DeliveryAddress { get; set; }
            /// <summary>
            /// Holds the Serial strings of the parent serials of the picked items. It is an empty
            /// array, not null, when no picked serial has a parent.
            /// </summary>
            public string[] Pallet { get; set; }
            public string WarehouseCode { get; set; }
            /// <summary>
            /// Has one entry per picking list, with RouteId taken from that picking list's Remark.
            /// </summary>
            public List<DORoute> RouteDetails { get; set; }
        }

        public class DORoute
        {
            public string RouteId { get; set; }
            public List<DORouteDetail> Details { get; set; }
        }

        public class DORouteDetail
        {
            public string ItemCode { get; set; }
            public string ItemDescription { get; set; }
            public string UOM { get; set; }
            /// <summary>
            /// Filled from IssuedDOQty through an explicit int cast.
            /// </summary>
            public int Qty { get; set; }
        }

        /// <summary>
        /// Static, so it is shared by every instance and must be set before PostDOCreation runs. It
        /// replaces the path of the client's BaseAddress.
        /// </summary>
        public static string DOCreationEndpoint { get; set; }

        /// <summary>
        /// Success is returned only after both the HTTP post and the database update complete. The
        /// guards run in order (not found, cancelled, already posted) and each returns before any
        /// HTTP call is made.
        /// </summary>
        public async Task<JsonSimpleResponse> PostDOCreation(int compId, int userId, string refNo)
        {
            var username = AclHelper.GetUserName(userId);

            var logger = new LogHelper()
            {
                Controller = "ApsLmsCaller",
                Username = username,
                Action = "PostDOCreation"
            };

            try
            {
                a_delivery_order delivery;

                using (var dummy = new CyrivelDataEntities())
                {
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        // The service supplies the navigation data used below: a_order, the
                        // details and their serials. The connection opened beside it serves only
                        // the pallet query and the bulk update.
                        delivery = await DeliveryOrderService.GetDeliveryOrderByRefNoAsync(refNo, true);

                        if (delivery == null)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order not found"
                            };
                        }

                        if (delivery.IsCancelled)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order is cancelled"
                            };
                        }

                        if (delivery.IsPosted)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order already posted"
                            };
                        }

                        var customerId = delivery.a_order.CustomerId;
                        // If the order has no CustomerId, .Value throws. The catch block then
                        // turns that into a failure response.
                        var customer = await CustomerService.GetCustomerByIdAsync(customerId.Value);
                        var warehouse = await WarehouseService.GetWarehouseByIdAsync(delivery.a_order.WarehouseId);

                        var client = _httpClientFactory.CreateClient("ApsLmsApi");

                        // The UriBuilder keeps the scheme, host and port of BaseAddress and swaps
                        // in the endpoint path. A client without a BaseAddress makes this
                        // constructor throw, which also ends in the catch block.
                        var uriBuilder = new UriBuilder(client.BaseAddress)
                        {
                            Path = DOCreationEndpoint
                        };

                        // Query Pallet ID

                        var pickings = await PickingService.GetPickingListByPickingSerialIdsAsync(
                                delivery.a_delivery_order_detail
                                    .SelectMany(s => s.a_delivery_order_serial)
                                    .Select(s => s.PickingSerialId.Value)
                                    .ToArray());

                        // Walks picking lists, then details, then serials, and keeps the distinct
                        // parent ids. For example, three picked serials whose parents are 10, 10
                        // and 12 give [10, 12], so two pallet serials are queried.
                        var parentSerialIds = pickings
                                .SelectMany(s => s.a_picking_detail)
                                .SelectMany(s => s.a_picking_serial)
                                .Where(s => s.a_item_serial.ParentSerialId != null)
                                .Select(s => s.a_item_serial.ParentSerialId.Value)
                                .Distinct()
                                .ToArray();

                        string[] arrPallet = new string[] { };

                        // Dapper expands @Ids into one parameter per id. With no parents the query
                        // is skipped and Pallet keeps its empty array.
                        if (parentSerialIds.Any())
                        {
                            var queryPallet = @"SELECT Serial FROM a_item_serial WHERE ItemSerialId IN @Ids;";

                            arrPallet = (await connection.QueryAsync<string>(queryPallet, new { Ids = parentSerialIds })).ToArray();
                        }

                        // CreatedDate is sent as year-month-day with no time part. DeliveryAddress
                        // carries only the customer's first address line.
                        var data = new DOHeader()
                        {
                            DORefNo = delivery.DeliveryRefNo,
                            DocType = delivery.a_order.DocType,
                            RefNo = delivery.a_order.RefNo,
                            CreatedDate = delivery.CreatedDate.ToString("yyyy-MM-dd"),
                            PORefNo = delivery.a_order.PORefNo,
                            CustomerCode = customer.Code,
                            CustomerName = customer.Description,
                            DeliveryAddress = customer.AddressLine1,
                            Pallet = arrPallet,
                            WarehouseCode = warehouse.Code,
                            RouteDetails = pickings.Select(s => new DORoute()
                            {
                                RouteId = s.Remark,
                                Details = s.a_picking_detail.Select(d => new DORouteDetail()
                                {
                                    ItemCode = d.a_order_detail.a_item_master.Code,
                                    ItemDescription = d.a_order_detail.a_item_master.Description,
                                    UOM = d.a_order_detail.a_item_uom.Code,
                                    Qty = (int)d.IssuedDOQty
                                }).ToList()
                            }).ToList()
                        };

                        string jsonBody = JsonConvert.SerializeObject(data);

                        var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                        var responseMessage = await client.PostAsync(uriBuilder.Uri, content);

                        // On a non-success status nothing in the database is changed. The order
                        // stays unposted, so a later call passes the IsPosted guard again.
                        if (!responseMessage.IsSuccessStatusCode)
                        {
                            Log.ForContext("RequestType", "Outgoing")
                                .ForContext("RequestBy", "Cyrivel")
                                .ForContext("RequestUser", username)
                                .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                                .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                                .ForContext("JsonBody", jsonBody)
                                .Error("[Outgoing] Post DO Creation to LMS, Ref No {DeliveryRefNo}, Status Code: {StatusCode}",
                                    delivery.DeliveryRefNo, responseMessage.StatusCode);

                            var errorMsg = $"Post DO Creation to LMS failed, Ref No {delivery.DeliveryRefNo}, Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                            await logger.LogAsync(compId, "ResponseError", errorMsg);

                            // Stores the DOHeader object itself, which WriteApiRetry serializes to
                            // the same JSON that was sent.
                            WriteApiRetry(data, username, errorMsg, nameof(PostDOCreation));

                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = errorMsg
                            };
                        }

                        var responseJson = await responseMessage.Content.ReadAsStringAsync();

                        Log.ForContext("RequestType", "Outgoing")
                            .ForContext("RequestBy", "Cyrivel")
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                            .ForContext("ResponseBody", responseJson, destructureObjects: true)
                            .ForContext("JsonBody", jsonBody)
                            .Information("[Outgoing] Post DO Creation to LMS, Ref No {DeliveryRefNo}, Status Code: {StatusCode}",
                                delivery.DeliveryRefNo, responseMessage.StatusCode);

                        // One timestamp is shared so that the header, every detail and every
                        // serial show the same PostedDate.
                        var now = DateTime.Now;

                        delivery.IsPosted = true;
                        delivery.PostedBy = userId;
                        delivery.PostedDate = now;
                        // PostedCount is set to 1 rather than incremented. PostDOIssuance reads
                        // the value 2 as the issuance stage.
                        delivery.PostedCount = 1;

                        foreach (var detail in delivery.a_delivery_order_detail)
                        {
                            detail.IsPosted = true;
                            detail.PostedBy = userId;
                            detail.PostedDate = now;
                            detail.PostedCount = 1;

                            foreach (var serial in detail.a_delivery_order_serial)
                            {
                                serial.IsPosted = true;
                                serial.PostedBy = userId;
                                serial.PostedDate = now;
                                serial.PostedCount = 1;
                            }
                        }

                        // update status (as posted)

                        DapperExtensions.pipeline.Execute(() =>
                        {
                            // The ThenBulkUpdate chain writes the header, then each header's
                            // details, then each detail's serials, which are the three levels
                            // flagged above. It runs inside the pipeline's Execute.
                            connection.BulkUpdate(delivery)
                                .ThenBulkUpdate(new Func<a_delivery_order, ICollection<a_delivery_order_detail>>[]
                                {
                                    s => s.a_delivery_order_detail,
                                })
                                .ThenBulkUpdate(new Func<a_delivery_order_detail, ICollection<a_delivery_order_serial>>[]
                                {
                                    s => s.a_delivery_order_serial,
                                });
                        });

                        // An exception thrown by the bulk update reaches the catch block after the
                        // LMS call has already succeeded, and the response then reports failure.
                        await logger.LogAsync(compId, nameof(PostDOCreation), "Post DO Creation to LMS successful, Ref No " + delivery.DeliveryRefNo);

                        return new JsonSimpleResponse()
                        {
                            success = true
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // This path only calls ExceptionLog, while PostDOIssuance also writes the
                // extracted message with LogAsync.
                logger.ExceptionLog(compId, nameof(PostDOCreation), ex);

                var errorMessage = LogHelper.GetExceptionMessage(ex);

                return new JsonSimpleResponse()
                {
                    success = false,
                    message = errorMessage
                };
            }
        }

        /// <summary>
        /// Static and shared like DOCreationEndpoint. It must be set before PostDOIssuance runs.
        /// </summary>
        public static string DOIssuanceEndpoint { get; set; }

        /// <summary>
        /// An id above zero takes priority; refNo is used only when id is zero or below. The guards
        /// run in order: not found, cancelled, not issued, creation not posted, issuance already
        /// posted.
        /// </summary>
        public async Task<JsonSimpleResponse> PostDOIssuance(int compId, int userId, long id, string refNo = "")
        {
            var username = AclHelper.GetUserName(userId);

            var logger = new LogHelper()
            {
                Controller = "ApsLmsCaller",
                Username = username,
                Action = "PostDOIssuance"
            };

            string jsonBody;

            try
            {
                // The header is read with plain Dapper, without navigation collections. Its
                // serials are fetched separately, and only after the post succeeds.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    var delivery = new a_delivery_order();

                    // With id zero or below, the header is loaded by refNo instead. Only when
                    // neither is given do no checks run and delivery stays a blank entity.
                    if (id > 0 || !string.IsNullOrEmpty(refNo))
                    {
                        var queryHeader = id > 0 ? @"SELECT * FROM a_delivery_order WHERE DeliveryOrderId = @Id;" : @"SELECT * FROM a_delivery_order WHERE DeliveryRefNo = @RefNo;";

                        // Both parameters are always passed; the chosen query uses only the one it
                        // names.
                        delivery = await connection.QueryFirstOrDefaultAsync<a_delivery_order>(queryHeader, new { Id = id, RefNo = refNo });

                        if (delivery == null)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order not found"
                            };
                        }

                        if (delivery.IsCancelled)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order is cancelled"
                            };
                        }

                        if (!delivery.IsIssued)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order not yet issued"
                            };
                        }

                        if (!delivery.IsPosted)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order Creation not yet post"
                            };
                        }

                        // PostedCount records the stage. 1 means the creation has been sent and 2
                        // means the issuance has been sent. This guard and the one above it only
                        // run when an id or a refNo is given.
                        if (delivery.IsPosted && delivery.PostedCount == 2)
                        {
                            return new JsonSimpleResponse()
                            {
                                success = false,
                                message = "Delivery Order Issuance already posted"
                            };
                        }
                    }

                    var client = _httpClientFactory.CreateClient("ApsLmsApi");

                    var uriBuilder = new UriBuilder(client.BaseAddress)
                    {
                        Path = DOIssuanceEndpoint
                    };

                    // The anonymous object serializes to a single DORefNo field. With id 7, the
                    // loaded header's DeliveryRefNo is sent; with id 0 and refNo "X", "X" is sent
                    // as given.
                    var data = new
                    {
                        DORefNo = id > 0 ? delivery.DeliveryRefNo : refNo,
                    };

                    jsonBody = JsonConvert.SerializeObject(data);

                    var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    var responseMessage = await client.PostAsync(uriBuilder.Uri, content);

                    // As in PostDOCreation, a failed call leaves every posted flag as it was, so
                    // the PostedCount 2 guard will not block a later attempt.
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        Log.ForContext("RequestType", "Outgoing")
                            .ForContext("RequestBy", "Cyrivel")
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                            .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                            .ForContext("JsonBody", jsonBody)
                            .Error("[Outgoing] Post DO Issuance to LMS, Ref No {DeliveryRefNo}, Status Code: {StatusCode}",
                                delivery.DeliveryRefNo, responseMessage.StatusCode);

                        var errorMsg = $"Post DO Issuance to LMS failed, Ref No {delivery.DeliveryRefNo}, Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                        await logger.LogAsync(compId, "ResponseError", errorMsg);

                        // The retry record holds only the anonymous DORefNo object.
                        WriteApiRetry(data, username, errorMsg, nameof(PostDOIssuance));

                        return new JsonSimpleResponse()
                        {
                            success = false,
                            message = errorMsg
                        };
                    }

                    var responseJson = await responseMessage.Content.ReadAsStringAsync();

                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseJson, destructureObjects: true)
                        .ForContext("JsonBody", jsonBody)
                        .Information("[Outgoing] Post DO Issuance to LMS, Ref No {DeliveryRefNo}, Status Code: {StatusCode}",
                            delivery.DeliveryRefNo, responseMessage.StatusCode);

                    // Serials are selected by the same key that loaded the header. An id goes
                    // through the detail's DeliveryOrderId, and a refNo goes through the detail's
                    // DeliveryRefNo column.
                    var deliveryOrderSerials = new List<a_delivery_order_serial>();

                    if (id > 0)
                    {
                        var queryDetail = @"
                        SELECT dos.* FROM a_delivery_order_serial dos
                        INNER JOIN a_delivery_order_detail dod ON dod.DeliveryOrderDetailId = dos.DeliveryOrderDetailId
                        WHERE dod.DeliveryOrderId = @Id
                    ";

                        deliveryOrderSerials = (await connection.QueryAsync<a_delivery_order_serial>(queryDetail, new { Id = id })).ToList();
                    }
                    else
                    {
                        var queryDetail = @"
                        SELECT dos.* FROM a_delivery_order_serial dos
                        INNER JOIN a_delivery_order_detail dod ON dod.DeliveryOrderDetailId = dos.DeliveryOrderDetailId
                        WHERE dod.DeliveryRefNo = @RefNo
                    ";

                        deliveryOrderSerials = (await connection.QueryAsync<a_delivery_order_serial>(queryDetail, new { RefNo = refNo })).ToList();
                    }

                    // Only the header and serials are stamped at this stage; the detail rows keep
                    // their PostedCount from creation.
                    var now = DateTime.Now;

                    delivery.IsPosted = true;
                    delivery.PostedBy = userId;
                    delivery.PostedDate = now;
                    // This value is what the earlier guard checks to reject a second issuance.
                    delivery.PostedCount = 2;

                    foreach (var serial in deliveryOrderSerials)
                    {
                        serial.IsPosted = true;
                        serial.PostedBy = userId;
                        serial.PostedDate = now;
                        serial.PostedCount = 2;
                    }

                    // The header update runs first, then the serial list. This call is not wrapped
                    // in the pipeline Execute used by PostDOCreation.
                    connection.BulkUpdate(delivery)
                        .BulkUpdate(deliveryOrderSerials);

                    await logger.LogAsync(compId, nameof(PostDOIssuance), "Post DO Issuance to LMS successful, Ref No " + delivery.DeliveryRefNo);

                    return new JsonSimpleResponse()
                    {
                        success = true
                    };
                }
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, nameof(PostDOIssuance), ex);

                var errorMessage = LogHelper.GetExceptionMessage(ex);

                // The exception is recorded twice: the full exception through ExceptionLog, and
                // the extracted message through LogAsync.
                await logger.LogAsync(compId, nameof(PostDOIssuance), errorMessage);

                return new JsonSimpleResponse()
                {
                    success = false,
                    message = errorMessage
                };
            }
        }

        /// <summary>
        /// Saves a failed request as an a_api_retry row. Callers here pass tranType as their own
        /// name, so TranType and Action both end up as the calling method's name. If tranType is
        /// null, CallerMemberName fills memberName and that name is used for both.
        /// </summary>
        private static void WriteApiRetry(object model, string user, string errorMessage = "", string tranType = null, [CallerMemberName] string memberName = "")
        {
            // The model is serialized before the context opens, so a serialization error throws
            // before any database work.
            var json = JsonConvert.SerializeObject(model);

            using (var db = new CyrivelDataEntities())
            {
                // Remove linebreaks
                errorMessage = Regex.Replace(errorMessage, @"\s+", " ");

                var item = new a_api_retry()
                {
                    TranType = tranType ?? memberName,
                    Action = memberName,
                    Description = errorMessage,
                    Data = json,
                    CreatedBy = user,
                    CreatedDate = DateTime.Now
                };

                db.a_api_retry.Add(item);

                // SaveChanges is synchronous, so the async caller blocks here until the row is
                // written. An exception from it propagates to the caller's catch block.
                db.SaveChanges();
            }
        }
    }
}
