/*
 * Reports the received goods of one delivery order as an arrival to the Monitor ERP and marks the
 * order as posted when the ERP accepts it. It reads the order's received serials, groups them by
 * purchase-order row, and looks up a part location for each part before building the request body.
 * It then gets a Monitor session id, posts the JSON to the report-arrival endpoint with that id in
 * a header, and logs the request and response. The order and its details are flagged as posted
 * only after a success status, and a single save writes the flags.
 */
using Cyrivel.Core.Helpers;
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
        /// Returns Success false with a Message on each early exit, on a non-success HTTP status
        /// and on any exception inside the try, and returns Success true only after the posted
        /// flags are saved.
        /// </summary>
        public async Task<JsonDefaultResponse> PostTransferReceiving(long deliveryOrderId, int compId, int userId)
        {
            var username = AclHelper.GetUserName(userId);
            var log = new LogHelper() { Controller = nameof(MonitorErpApi), Username = username, Action = nameof(PostTransferReceiving) };

            var ctx = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                var form = await ctx.a_delivery_order.FirstOrDefaultAsync(s => s.DeliveryOrderId == deliveryOrderId);
                // Only serials flagged IsReceived are sent, and each row flattens the picking
                // serial, item serial and item master data; PurchaseOrderRowId comes from the
                // order detail's IntegrationKey2.
                var deliverySerials = await ctx.a_delivery_order_serial
                    .Where(s => s.a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrderId && s.IsReceived)
                    .Select(s => new
                    {
                        PurchaseOrderRowId = s.a_picking_serial.a_picking_detail.a_order_detail.IntegrationKey2,
                        Quantity = s.a_picking_serial.Qty,
                        ProductRecordId = s.a_picking_serial.a_item_serial.IntegrationKey,
                        PartId = s.a_picking_serial.a_item_serial.a_item_master.IntegrationKey,
                        SerialNumber = s.a_picking_serial.a_item_serial.Serial,
                        BatchNumber = s.a_picking_serial.a_item_serial.Batch,
                        ChargeNumber = s.a_picking_serial.a_item_serial.ReservedString
                    })
                    .ToListAsync();
                // Serials are grouped by purchase-order row; for example, three serials on one row
                // with quantities 2, 3 and 5 give one item with Quantity 10, three ListSerials and
                // the PartId of the first serial.
                var itemDetails = deliverySerials
                    .GroupBy(s => s.PurchaseOrderRowId)
                    .Select(s => new
                    {
                        PurchaseOrderRowId = s.Key,
                        PartId = s.First().PartId,
                        Quantity = s.Sum(d => d.Quantity),
                        IsMatchWMSFlag = false,
                        ListSerials = s.Where(d => d.PurchaseOrderRowId == s.Key).ToList()
                    })
                    .ToList();
                // Maps a part id to its location id and must be filled before the mapping below,
                // which indexes it for every serial.
                var partLocationIdList = new Dictionary<long, long>();

                // Get the Valrito PartLocationId of each part
                foreach (var partId in itemDetails.Select(s => s.PartId))
                {
                    // Called once per grouped row, against the order's destination warehouse, so a
                    // part on two rows is looked up twice and the later result is kept.
                    var valritoPartLocationId = await GetValritoPartLocationId(compId, userId, form.a_order.DestinationWarehouseId.Value, partId.Value);

                    // A null or zero location counts as missing and stops the method before any
                    // request is sent or any flag is set.
                    if (valritoPartLocationId == null || valritoPartLocationId == 0)
                    {
                        response.Success = false;
                        response.Message = $"Failed to get Valrito PartLocationId for PartId({partId})";
                        return response;
                    }

                    // Keyed by part. Purchase-order rows that share a part share one entry.
                    partLocationIdList[partId.Value] = valritoPartLocationId.Value;
                }

                // Mapping to Monitor's object format
                var partDtos = itemDetails.Select(s => new
                {
                    PartId = s.PartId,
                    NumOfPackage = (decimal)s.ListSerials.Count,
                    IsMatchWMSFlag = s.IsMatchWMSFlag,
                    CargoList = s.ListSerials.Select(d => new
                    {
                        PartLocationId = partLocationIdList[d.PartId.Value],
                        Quantity = d.Quantity,
                        Serials = new[]
                        {
                            new
                            {
                                // Each cargo entry carries one serial, so NumOfPackage equals the
                                // number of serials on the row; batch goes to Serial2 and the
                                // reserved string to LotCode.
                                Serial1 = d.SerialNumber,
                                Serial2 = d.BatchNumber,
                                LotCode = d.ChargeNumber,
                                WhItemStockId = d.ProductRecordId,
                                Qty = d.Quantity
                            }
                        }.ToList()
                    }).ToList()
                }).ToList();

                var client = _httpClientFactory.CreateClient("MonitorErpApi");

                var url = new UriBuilder();
                url.Scheme = Scheme;
                url.Host = Host;
                // A Port that is not numeric throws here, and the catch block returns its message.
                url.Port = int.Parse(Port);
                url.Path = $"{LanguageCode}/{CompanyNumber}/{ReportArrivalEndpoint}";

                // A blank session id aborts the call, because the ERP request needs it in the
                // header added below.
                var monitorSessionId = await GetMonitorSessionIdAsync(compId);

                if (string.IsNullOrWhiteSpace(monitorSessionId))
                {
                    response.Success = false;
                    response.Message = $"Error occurred while getting the Monitor Session Id";
                    return response;
                }

                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                // When ReceivedDate is null the current local time is used, and the DateTimeOffset
                // takes the local offset.
                var @body = new
                {
                    ReportDatetime = new DateTimeOffset(form.ReceivedDate ?? DateTime.Now),
                    SelfReference = form.DeliveryRefNo,
                    KeepCargoList = partDtos
                };
                // Newtonsoft serializes the anonymous members under the names written here, so
                // renaming them changes the JSON the ERP receives.
                var jsonBody = JsonConvert.SerializeObject(@body);
                var data = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                var httpResponse = await client.PostAsync(url.Uri, data);

                // On failure the response body is logged with the sent JSON and returned in the
                // message, and nothing is written to the database.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    var responseBody = httpResponse.Content.ReadAsStringAsync().Result;
                    
                    Serilog.Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", new { Method = httpResponse.RequestMessage?.Method?.Method, RequestUri = httpResponse.RequestMessage?.RequestUri }, true)
                        .ForContext("ResponseBody", responseBody, destructureObjects: false)
                        .ForContext("RequestJsonBody", jsonBody)
                        .Error("[Outgoing] Post Report Arrival To Monitor ERP, Delivery Ref No: {DeliveryRefNo}, Status Code: {StatusCode}", form.DeliveryRefNo , httpResponse.StatusCode);

                    response.Success = false;
                    response.Message = $"Status Code: {httpResponse.StatusCode} ({httpResponse.ReasonPhrase}), Error Message: {responseBody}";
                    return response;
                }
                else
                {
                    Serilog.Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", new { Method = httpResponse.RequestMessage?.Method?.Method, RequestUri = httpResponse.RequestMessage?.RequestUri }, true)
                        .ForContext("ResponseBody", httpResponse.Content.ReadAsStringAsync().Result, destructureObjects: false)
                        .ForContext("RequestJsonBody", jsonBody)
                        .Information("[Outgoing] Post Report Arrival To Monitor ERP, Delivery Ref No: {DeliveryRefNo}, Status Code: {StatusCode}", form.DeliveryRefNo, httpResponse.StatusCode);

                    // The flags are set only after the ERP has accepted the report, so a failed
                    // post leaves IsPosted false on the order and its details.
                    form.IsPosted = true;
                    form.PostedDate = DateTime.Now;
                    form.PostedBy = userId;
                    ctx.Entry(form).State = EntityState.Modified;

                    // Every detail of the order is marked, including those without received
                    // serials.
                    var details = form.a_delivery_order_detail.ToList();

                    foreach (var d in details)
                    {
                        d.IsPosted = true;
                        d.PostedDate = DateTime.Now;
                        d.PostedBy = userId;
                        ctx.Entry(d).State = EntityState.Modified;
                    }

                    // One save writes the order and detail flags together.
                    await ctx.SaveChangesAsync();

                    response.Success = true;
                    return response;
                }
            }
            catch (Exception ex)
            {
                // The caller receives only the exception message; the full exception goes to the
                // error log.
                response.Success = false;
                response.Message = ex.Message;

                Serilog.Log.Error(ex, "[Outgoing] Post Report Arrival To Monitor ERP hit exception error.");

                return response;
            }
        }
    }
}
