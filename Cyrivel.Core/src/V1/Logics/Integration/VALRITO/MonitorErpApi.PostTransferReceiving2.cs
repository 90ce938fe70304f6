/*
 * Reports the received serials of one delivery order to a remote ERP deliveries endpoint and, if
 * the call succeeds, marks the order and its detail rows as posted. Received serials are loaded
 * and grouped by customer order row. A part location is then resolved for each part through
 * GetValritoPartLocationId. A session id from GetMonitorSessionIdAsync authorises the JSON POST.
 * Every failure path returns a JsonDefaultResponse with Success false and a message, and database
 * changes are saved only after a successful HTTP status.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        /// <summary>
        /// Returns Success true only when the remote call succeeds and the posted flags are saved;
        /// otherwise the Message field carries the reason.
        /// </summary>
        public async Task<JsonDefaultResponse> PostTransferReceiving2(int compId, int userId, long deliveryOrderId)
        {
            var response = new JsonDefaultResponse();
            string userName = AclHelper.GetUserName(userId);
            var logHelper = new LogHelper
            {
                Controller = "MonitorErpApi",
                Username = userName,
                Action = "PostTransferReceiving2",
            };
            var db = new CyrivelDataEntities();

            try
            {
                var delivery = await db.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryOrderId == deliveryOrderId);

                // Get received delivery order serials
                var deliveryOrderDetails = await db.a_delivery_order_serial
                    .Where(s => s.a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrderId && s.IsReceived)
                    .Select(s => new
                    {
                        CustomerOrderRowId = s.a_picking_serial.a_picking_detail.a_order_detail.IntegrationKey,
                        Quantity = s.a_picking_serial.Qty,
                        ProductRecordId = s.a_picking_serial.a_item_serial.IntegrationKey,
                        PartId = s.a_picking_serial.a_picking_detail.a_item_master.IntegrationKey,
                        NewSerialNumber = s.a_picking_serial.a_item_serial.Serial
                    }).ToListAsync();

                // Builds one request line per customer order row, taking PartId from the first
                // serial in the group. For example, two serials on row 10 with Qty 1 and 2 become
                // one line with Quantity 3 that lists both serials.
                var deliveryOrderGrouping = deliveryOrderDetails.GroupBy(s => s.CustomerOrderRowId).Select(s => new
                {
                    CustomerOrderRowId = s.Key,
                    PartId = s.First().PartId,
                    Quantity = s.Sum(d => d.Quantity),
                    Serial = s.Where(d => d.CustomerOrderRowId == s.Key).ToList()
                }).ToList();

                // Get Textran PartLocationIds
                var partLocationIdList = new Dictionary<long, long>();
                // Lookups run one after another, and the first part without a location returns
                // early, before anything is sent or saved.
                foreach(long? partId in deliveryOrderGrouping.Select(s=>s.PartId))
                {
                    // Locations are resolved against the destination warehouse of the order behind
                    // this delivery.
                    long? partLocationId = await GetValritoPartLocationId(compId, userId, delivery.a_order.DestinationWarehouseId.Value, partId.Value);
                    if(partLocationId == null)
                    {
                        response.Success = false;
                        response.Message = $"Failed to get Textran PartLocationId for PartId({partId})";
                        return response;
                    }

                    // Keyed by part. Order rows that share a part share one entry.
                    partLocationIdList[partId.Value] = partLocationId.Value;
                }

                // Request Body
                var serials = deliveryOrderGrouping.Select(d => new
                {
                    CustomerOrderRowId = d.CustomerOrderRowId,
                    Quantity = d.Quantity,
                    IsFinalDelivery = false,
                    Serials = d.Serial.Select(serial => new
                    {
                        PartLocationId = partLocationIdList[d.PartId.Value],
                        serial.ProductRecordId,
                        serial.NewSerialNumber,
                        serial.Quantity
                    }).ToList()
                }).ToList();


                // Uses the named client registered as "MonitorErpApi".
                var httpClient = _httpClientFactory.CreateClient("MonitorErpApi");
                // Builds the URI from class-level settings. Because Port goes through int.Parse, a
                // non-numeric value throws and is handled by the catch block below.
                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{ReportDeliveriesEndpoint}",
                };

                // A blank or whitespace session id stops the method before any request is made.
                string monitorSessionId = await GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(monitorSessionId))
                {
                    response.Success = false;
                    response.Message = "Error occurred while getting the Monitor Session Id";
                    return response;
                }

                // The session id travels as a request header rather than in the body.
                httpClient.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                // The property names here become the JSON field names. deliverydate comes from the
                // delivery's CreatedDate, and DateTimeOffset applies an offset based on that
                // DateTime's Kind.
                var data = new
                {
                    deliverydate = new DateTimeOffset(delivery.CreatedDate),
                    appcrymove = delivery.DeliveryRefNo,
                    lines = serials
                };
                string json = JsonConvert.SerializeObject(data);
                // The request body is logged before sending, so it is recorded even if the call
                // fails.
                await logHelper.LogAsync(compId, "RequestBody", json);
                StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage httpResponseMessage = await httpClient.PostAsync(uriBuilder.Uri, content);
                // On a non-success status, the error is logged and the method returns without
                // setting any posted flags.
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    response.Success = false;
                    response.Message = $"Status Code: {httpResponseMessage.StatusCode} ({httpResponseMessage.ReasonPhrase})";
                    await logHelper.LogAsync(compId, "ResponseError", response.Message);
                    return response;
                }

                await logHelper.LogAsync(compId, "ResponseBody", json);

                // Update various fields and save
                delivery.IsPosted = true;
                delivery.PostedDate = DateTime.Now;
                delivery.PostedBy = userId;
                // Marks the header entity as modified so its new posted fields are written on
                // save.
                db.Entry(delivery).State = System.Data.Entity.EntityState.Modified;

                // Copies the detail collection into a list before iterating, so each row can be
                // flagged the same way as the header.
                foreach (var deliveryOrderDetail in delivery.a_delivery_order_detail.ToList())
                {
                    deliveryOrderDetail.IsPosted = true;
                    deliveryOrderDetail.PostedDate = DateTime.Now;
                    deliveryOrderDetail.PostedBy = userId;
                    db.Entry(deliveryOrderDetail).State = System.Data.Entity.EntityState.Modified;
                }

                // A single save commits the header and all detail rows together.
                await db.SaveChangesAsync();

                response.Success = true;
                return response;
            }
            catch (Exception ex)
            {
                // Any exception, whether from queries, parsing or the HTTP call, is turned into a
                // failed response with its message and logged as ExceptionError.
                response.Success = false;
                response.Message = ex.Message;
                await logHelper.LogAsync(compId, "ExceptionError", response.Message);
                return response;
            }
        }
    }
}
