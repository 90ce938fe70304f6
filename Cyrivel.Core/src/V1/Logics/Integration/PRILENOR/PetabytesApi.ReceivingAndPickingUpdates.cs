/*
 * Sends receiving and picking results from the database to a remote service and records them as
 * posted. Each method opens its own database context, loads the requested orders, and builds one
 * body entry per order with one detail per serial. It marks the order, its details and its serials
 * as posted, then sends all entries in a single PUT request. The request is signed with an MD5
 * hash of ApiKey and the first order's RefNo, and it uses the class's BaseUrI and endpoint values.
 * The posted marks reach the database only if the reply says success and lists no errors;
 * otherwise they are dropped when the context is disposed.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.PRILENOR;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
    public partial class PetabytesApi
    {
        /// <summary>
        /// Takes receiving reference numbers and looks each one up among active receiving rows. If
        /// any number has no match, the whole batch stops before any request is sent, and earlier
        /// orders in the list are neither sent nor saved. On that path Success is never assigned by
        /// this method.
        /// </summary>
        public async Task<JsonResponse<JsonPutReceivingOrderBody>> UpdateReceivingOrder(List<string> orderNos, LogHelper Logger, int compId, int userId, bool enableDebugMode, string username)
        {
            JsonResponse<JsonPutReceivingOrderBody> response = new();
            JsonPutReceivingOrderBody body = new();

            // A null or empty list skips the database entirely and falls through to the "Input
            // Order Ids is empty!" reply at the end.
            if (orderNos is not null && orderNos.Any())
            {
                using CyrivelDataEntities db = new();
                try
                {
                    body.Orders = new();
                    foreach (var order in orderNos)
                    {
                        // If several active rows share a reference number, only the first is used.
                        // A number repeated in orderNos adds one body entry per occurrence, all
                        // from the same record.
                        var receiving = db.a_receiving.FirstOrDefault(r => r.ReceivingRefNo == order && r.IsActive);
                        if (receiving is null)
                        {
                            response.Identifier = "";
                            response.Message = "Invalid Receiving Order Id.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }

                        // IntegrationKey.Value throws on a null key, and that exception ends in
                        // the catch with the general message.
                        ReceivingOrder data = new()
                        {
                            RefNo = receiving.ReceivingRefNo,
                            CollectionID = (int)receiving.IntegrationKey.Value,
                            Details = new(),
                        };

                        // The order, its lines and its serials are marked as posted in memory
                        // before the request is sent, and saved only once the service accepts it.
                        receiving.IsPosted = true;
                        receiving.PostedBy = userId;
                        receiving.PostedDate = DateTime.Now;

                        // Each serial of each detail becomes one Details entry. For example, a
                        // detail with three serials of which two are received gives two "Received"
                        // entries and one "Closed".
                        foreach (var detail in receiving.a_receiving_detail)
                        {
                            detail.IsPosted = true;
                            detail.PostedBy = userId;
                            detail.PostedDate = DateTime.Now;

                            foreach (var serial in detail.a_receiving_serial)
                            {
                                data.Details.Add(new()
                                {
                                    Serial = serial.a_item_serial.Serial,
                                    EPC = serial.a_item_serial.EncodedEPC,
                                    Status = serial.IsReceived ? "Received" : "Closed",
                                });

                                serial.IsPosted = true;
                                serial.PostedBy = userId;
                                serial.PostedDate = DateTime.Now;
                            }
                        }

                        body.Orders.Add(data);
                    }

                    // The same serialized string is both sent and put into the debug log, so the
                    // log shows exactly what went out.
                    string jsonBody = JsonConvert.SerializeObject(body);
                    // Only the first order's RefNo goes into the hash: for orders "R1" and "R2"
                    // the input is ApiKey + "R1". The result is used both as the bearer token and
                    // as the "sign" header.
                    string sign = UtilitiesHelper.ComputeMD5Hash(ApiKey + body.Orders.FirstOrDefault().RefNo);

                    RestRequest restRequest = new(BaseUrI + UpdateReceivingEndPoint + "?format=json", Method.Put);
                    restRequest.AddJsonBody(jsonBody);
                    // 180000 ms gives the service up to three minutes to answer.
                    RestClientOptions restClientOptions = new(BaseUrI)
                    {
                        MaxTimeout = 180000,
                        Authenticator = new JwtAuthenticator(sign)
                    };
                    RestClient restClient = new(restClientOptions);
                    // This header is set on the client, not on restRequest, so it is not in
                    // restRequest.Parameters.
                    restClient.AddDefaultHeader("sign", sign);

                    // The result is kept in a local of this call, and the branches below read it
                    // from there.
                    var restResponse = await restClient.ExecuteAsync(restRequest);
                    string requestType = "Outgoing";
                    string requestBy = "Cyrivel";
                    // Collects request details for the debug log. Headers lists only headers held
                    // in restRequest.Parameters. DefaultIfEmpty keeps Aggregate from throwing when
                    // there are no query parameters: none gives "", while a=1 and b=2 give
                    // "a=1&b=2". Duplicate header names would make ToDictionary throw into the
                    // catch.
                    var message = new
                    {
                        ClientIP = Logger.ClientIP?.ToString(),
                        restRequest.Method,
                        restRequest.Resource,
                        QueryString = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => current + "&" + next),
                        Headers = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                        Body = jsonBody
                    };

                    // IsSuccessful requires both a completed transport and a success HTTP status;
                    // anything else goes to the last branch.
                    if (restResponse.IsSuccessful)
                    {
                        string resContent = restResponse.Content;
                        // The case-insensitive option does not change dictionary keys, so the
                        // lookups below need "success", "errors" and "message" spelled exactly. A
                        // missing key throws KeyNotFoundException into the catch.
                        Dictionary<string, object> dict = JsonSerializer.Deserialize<Dictionary<string, object>>(resContent, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                        // GetBoolean throws unless the value is a JSON true or false, so a string
                        // such as "true" ends in the catch.
                        bool jsonSuccess = dict["success"] is JsonElement success ? success.GetBoolean() : false;
                        // Errors count only when "errors" is a non-empty object or array. A JSON
                        // null, {} or [] counts as no errors, so success true with errors [] is
                        // accepted.
                        bool jsonErrors = dict["errors"] is JsonElement errors ? ((errors.ValueKind == JsonValueKind.Object && errors.EnumerateObject().Any()) || (errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)) : false;
                        if (jsonSuccess && !jsonErrors)
                        {
                            if (enableDebugMode) Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", message, true).ForContext("Response", resContent, true).Information("[Outgoing] POST Receiving Orders To Petabytes");

                            // This is the only place the posted flags and dates set above are
                            // written to the database.
                            db.SaveChanges();
                            response.Success = true;
                            // A "message" holding a JSON null gives null, and a non-string value
                            // such as a number makes GetString throw into the catch.
                            response.Message = dict["message"] is JsonElement message1 ? message1.GetString() : null;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                        }
                        else
                        {
                            // Rejected replies are logged the same way as accepted ones, but
                            // nothing is saved.
                            if (enableDebugMode) Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", message, true).ForContext("Response", resContent, true).Information("[Outgoing] POST Receiving Orders To Petabytes");

                            response.Success = false;
                            response.Message = dict["message"] is JsonElement message2 ? message2.GetString() : null;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                        }
                    }
                    else
                    {
                        // On a transport or HTTP failure the content may be empty or not JSON.
                        // Deserialize then throws, and the catch answers with the general
                        // message.
                        string resContent = restResponse.Content;

                        Dictionary<string, object> dict = JsonSerializer.Deserialize<Dictionary<string, object>>(resContent, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                        // This line is reached only when the failure content parsed as a JSON
                        // object.
                        if (enableDebugMode) Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", message, true).ForContext("Response", resContent, true).Information("[Outgoing] POST Receiving Orders To Petabytes");

                        response.Success = false;
                        response.Message = dict["message"] is JsonElement message3 ? message3.GetString() : null;
                        Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                    }
                    // Every path through the try ends here with the reply's own message, or with
                    // null when it has none.
                    return response;
                }
                catch (Exception ex)
                {
                    response.Success = false;
                    // The full exception text, including the stack trace, goes into the log
                    // only; the returned message is general.
                    response.Message = "An error occurred while processing the request.";
                    // Concatenating ex calls its ToString, which is how the stack trace reaches
                    // the log.
                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);
                    return response;
                }
            }

            // Reached only for null or empty input. A missing order returns earlier from inside
            // the loop.
            response.Success = false;
            response.Message = "Input Order Ids is empty!";
            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
            return response;
        }

        /// <summary>
        /// Works like UpdateReceivingOrder, but the ids are primary keys read with Find and do not
        /// have to be active. Each entry's trip id comes from the linked a_order, and a serial's
        /// status is "Picked" or "Closed". A repeated id returns the same tracked entity each time,
        /// so that order is sent twice.
        /// </summary>
        public async Task<JsonResponse<JsonPutPickingOrderBody>> UpdatePickingOrder(List<int> orderIds, LogHelper Logger, int compId, int userId, bool enableDebugMode, string username)
        {
            JsonResponse<JsonPutPickingOrderBody> response = new();
            JsonPutPickingOrderBody body = new();

            if (orderIds is not null && orderIds.Any())
            {
                using CyrivelDataEntities db = new();
                try
                {
                    body.Orders = new();
                    foreach (var id in orderIds)
                    {
                        // Find returns an entity this context already tracks before asking the
                        // database.
                        var picking = db.a_picking.Find(id);
                        if (picking is null)
                        {
                            response.Identifier = "";
                            response.Message = "Invalid Picking Order Id.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }

                        // A null a_order or a null IntegrationKey throws, which ends in the catch
                        // with the general message.
                        PickingOrder data = new()
                        {
                            RefNo = picking.RefNo,
                            TripID = (int)picking.a_order.IntegrationKey.Value,
                            Details = new(),
                        };

                        picking.IsPosted = true;
                        picking.PostedBy = userId;
                        picking.PostedDate = DateTime.Now;

                        foreach (var detail in picking.a_picking_detail)
                        {
                            detail.IsPosted = true;
                            detail.PostedBy = userId;
                            detail.PostedDate = DateTime.Now;

                            foreach (var serial in detail.a_picking_serial)
                            {
                                // For example, a detail with one picked serial and one unpicked
                                // serial adds one "Picked" entry and one "Closed" entry.
                                data.Details.Add(new()
                                {
                                    Serial = serial.a_item_serial.Serial,
                                    EPC = serial.a_item_serial.EncodedEPC,
                                    Status = serial.IsPicked ? "Picked" : "Closed",
                                });

                                serial.IsPosted = true;
                                serial.PostedBy = userId;
                                serial.PostedDate = DateTime.Now;
                            }
                        }

                        body.Orders.Add(data);
                    }

                    string jsonBody = JsonConvert.SerializeObject(body);
                    // As in the receiving method, only the first picking's RefNo enters the
                    // signature.
                    string sign = UtilitiesHelper.ComputeMD5Hash(ApiKey + body.Orders.FirstOrDefault().RefNo);

                    RestRequest restRequest = new(BaseUrI + UpdatePickingEndPoint + "?format=json", Method.Put);
                    restRequest.AddJsonBody(jsonBody);
                    RestClientOptions restClientOptions = new(BaseUrI)
                    {
                        MaxTimeout = 180000,
                        Authenticator = new JwtAuthenticator(sign)
                    };
                    RestClient restClient = new(restClientOptions);
                    restClient.AddDefaultHeader("sign", sign);

                    // The awaited call is the only network step, and all entity changes before it
                    // exist only in memory.
                    var restResponse = await restClient.ExecuteAsync(restRequest);
                    string requestType = "Outgoing";
                    string requestBy = "Cyrivel";
                    var message = new
                    {
                        ClientIP = Logger.ClientIP?.ToString(),
                        restRequest.Method,
                        restRequest.Resource,
                        QueryString = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => current + "&" + next),
                        Headers = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                        Body = jsonBody
                    };

                    if (restResponse.IsSuccessful)
                    {
                        string resContent = restResponse.Content;
                        Dictionary<string, object> dict = JsonSerializer.Deserialize<Dictionary<string, object>>(resContent, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                        // A non-boolean "success" throws here, and an absent key throws on the
                        // lookup, both into the catch.
                        bool jsonSuccess = dict["success"] is JsonElement success ? success.GetBoolean() : false;
                        bool jsonErrors = dict["errors"] is JsonElement errors ? ((errors.ValueKind == JsonValueKind.Object && errors.EnumerateObject().Any()) || (errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)) : false;
                        if (jsonSuccess && !jsonErrors)
                        {
                            if (enableDebugMode) Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", message, true).ForContext("Response", resContent, true).Information("[Outgoing] POST Picking Orders To Petabytes");

                            // The posted marks on pickings, details and serials are persisted only
                            // on this path.
                            db.SaveChanges();
                            response.Success = true;
                            response.Message = dict["message"] is JsonElement message1 ? message1.GetString() : null;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                        }
                        else
                        {
                            if (enableDebugMode) Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", message, true).ForContext("Response", resContent, true).Information("[Outgoing] POST Picking Orders To Petabytes");

                            response.Success = false;
                            response.Message = dict["message"] is JsonElement message2 ? message2.GetString() : null;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                        }
                    }
                    else
                    {
                        // Empty or non-JSON failure content makes Deserialize throw, so the caller
                        // gets the general error message rather than the service's.
                        string resContent = restResponse.Content;
                        Dictionary<string, object> dict = JsonSerializer.Deserialize<Dictionary<string, object>>(resContent, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                        if (enableDebugMode) Log.ForContext("RequestType", requestType).ForContext("RequestBy", requestBy).ForContext("RequestUser", username).ForContext("RequestMessage", message, true).ForContext("Response", resContent, true).Information("[Outgoing] POST Picking Orders To Petabytes");

                        response.Success = false;
                        response.Message = dict["message"] is JsonElement message3 ? message3.GetString() : null;
                        Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                    }
                    return response;
                }
                catch (Exception ex)
                {
                    response.Success = false;
                    response.Message = "An error occurred while processing the request.";
                    // The returned message stays general, and the exception detail goes to the log
                    // only.
                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);
                    return response;
                }
            }

            // Same empty-input reply as the receiving method; a null or empty list never opens a
            // context.
            response.Success = false;
            response.Message = "Input Order Ids is empty!";
            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
            return response;
        }
    }
}
