/*
 * Looks up each given delivery reference among active delivery orders and builds one request body
 * listing every order's reference, trip id and picked serials, then sends it with a PUT to the
 * external delivery update endpoint. As the body is built, the order, its details and its serials
 * are marked posted on the tracked database context. Those marks are saved only when the reply is
 * 2xx, reports success and carries no errors; otherwise the context is disposed unsaved. The
 * request is signed with an MD5 hash of the API key plus the first order's reference. Every
 * outcome is written into a JsonResponse and the company log, and debug mode also records the
 * request and reply through Serilog.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Serilog;
using JsonDataClass.PRILENOR;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
    public partial class PetabytesApi
    {
        /// <summary>
        /// Sends all listed delivery orders in one batch. A reference that has no active delivery
        /// order ends the whole call before anything is sent or saved, with only Identifier and
        /// Message set on the result.
        /// </summary>
        public async Task<JsonResponse<JsonPutDeliveryOrderBody>> PostDispatchDeliveryOrders(List<string> orderNos, LogHelper Logger, int compId, int userId, bool enableDebugMode, string username)
        {
            // Built up by every branch below; the early return and the final return both hand back
            // this same object.
            var jsonResponse = new JsonResponse<JsonPutDeliveryOrderBody>();

            try
            {
                var jsonPutDeliveryOrderBody = new JsonPutDeliveryOrderBody();
                jsonPutDeliveryOrderBody.Orders = new List<DeliveryOrder>();

                // The context stays open across the HTTP call so the posted flags set during the
                // loop remain pending until the single SaveChanges on success; disposing it
                // without saving discards them.
                using (var entity = new CyrivelDataEntities())
                {
                    if (orderNos != null)
                    {
                        foreach (var order in orderNos)
                        {
                            // If the database holds several active rows with this reference, only
                            // the first is used; a reference repeated in orderNos adds the same
                            // order to the body twice.
                            var deliveryOrder = entity.a_delivery_order.FirstOrDefault(r => r.DeliveryRefNo == order && r.IsActive == true);

                            if (deliveryOrder == null)
                            {
                                jsonResponse.Identifier = "";
                                jsonResponse.Message = "Invalid Delivery Order Id.";
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", jsonResponse.Message);

                                return jsonResponse;
                            }

                            // If the order's IntegrationKey has no value, reading Value throws and
                            // the catch block returns the generic error message.
                            var jsonDeliveryOrderPut = new DeliveryOrder()
                            {
                                RefNo = deliveryOrder.a_order.RefNo,
                                TripID = (int)deliveryOrder.a_order.IntegrationKey.Value,
                                Details = new List<DeliveryOrderDetail>()
                            };

                            // These posted flags are set on the tracked entities before the
                            // request is sent, and saved only once the service accepts it.
                            deliveryOrder.IsPosted = true;
                            deliveryOrder.PostedBy = userId;
                            deliveryOrder.PostedDate = DateTime.Now;

                            // Details are flagged even when they have no serials, and the body
                            // gets one entry per serial rather than per detail: details with 3 and
                            // 2 serials give 5 entries.
                            foreach (var deliveryOrderDetail in deliveryOrder.a_delivery_order_detail)
                            {
                                deliveryOrderDetail.IsPosted = true;
                                deliveryOrderDetail.PostedBy = userId;
                                deliveryOrderDetail.PostedDate = DateTime.Now;

                                foreach (var deliveryOrderSerial in deliveryOrderDetail.a_delivery_order_serial)
                                {
                                    // Status is filled from the picking serial's Container value.
                                    jsonDeliveryOrderPut.Details.Add(new DeliveryOrderDetail()
                                    {
                                        Serial = deliveryOrderSerial.a_picking_serial.a_item_serial.Serial,
                                        EPC = deliveryOrderSerial.a_picking_serial.a_item_serial.EncodedEPC,
                                        Status = deliveryOrderSerial.a_picking_serial.Container,
                                    });

                                    deliveryOrderSerial.IsPosted = true;
                                    deliveryOrderSerial.PostedBy = userId;
                                    deliveryOrderSerial.PostedDate = DateTime.Now;
                                }
                            }

                            jsonPutDeliveryOrderBody.Orders.Add(jsonDeliveryOrderPut);
                        }

                        string json = JsonConvert.SerializeObject(jsonPutDeliveryOrderBody);

                        // The signature covers only the first order's RefNo, not the body: for
                        // orders A and B it is the hash of ApiKey followed by A's RefNo. A
                        // non-null but empty orderNos leaves Orders empty, so FirstOrDefault
                        // yields null, reading RefNo throws, and the catch answers with the
                        // generic message.
                        var signature = UtilitiesHelper.ComputeMD5Hash(ApiKey + jsonPutDeliveryOrderBody.Orders.FirstOrDefault().RefNo);

                        // The resource is the full URL with BaseUrI already prepended and the json
                        // format query appended; this same string is what the debug log records as
                        // ApiUri.
                        var restRequest = new RestRequest($"{BaseUrI}{UpdateDeliveryEndPoint}?format=json", Method.Put);
                        restRequest.AddJsonBody(json);

                        // MaxTimeout is in milliseconds, so the call may wait up to three minutes.
                        var restClientOptions = new RestClientOptions(BaseUrI)
                        {
                            MaxTimeout = 180000,
                            Authenticator = new JwtAuthenticator(signature)
                        };

                        var restClient = new RestClient(restClientOptions);
                        // The same signature travels twice: once as the token set by the
                        // JwtAuthenticator and once in the sign header.
                        restClient.AddDefaultHeader("sign", signature);
                        var response = await restClient.ExecuteAsync(restRequest);

                        string direction = "Outgoing";
                        string by = "Cyrivel";
                        // Built only for the debug log entries below. Query parameters are joined
                        // with &, so a=1 and b=2 give a=1&b=2; DefaultIfEmpty supplies an empty
                        // string so Aggregate does not throw when there are none. Any
                        // Authorization header value is masked as ***.
                        var requestMessage = new
                        {
                            UserIp = Logger.ClientIP?.ToString(),
                            Method = restRequest.Method,
                            ApiUri = restRequest.Resource,
                            QueryParameter = restRequest.Parameters
                                                        .Where(s => s.Type == ParameterType.QueryString)
                                                        .Select(s => $"{s.Name}={s.Value}")
                                                        .DefaultIfEmpty("")
                                                        .Aggregate((current, next) => $"{current}&{next}"),
                            HeaderParameter = restRequest.Parameters
                                                        .Where(s => s.Type == ParameterType.HttpHeader)
                                                        .ToDictionary(s => s.Name, s => s.Name == "Authorization" ? "***" : s.Value?.ToString()),
                            RequestBody = json
                        };

                        // IsSuccessful means the call completed with a 2xx status; any other
                        // outcome goes to the else branch further down.
                        if (response.IsSuccessful)
                        {
                            var responseContent = response.Content;
                            // Values come back as JsonElement. The indexers below throw
                            // KeyNotFoundException when a key is missing, and null or non-JSON
                            // content makes Deserialize throw; both cases end in the catch block.
                            var jsonResponses = JsonSerializer.Deserialize<Dictionary<string, object>>(responseContent, new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                            // GetBoolean throws if success is present but is not a JSON boolean.
                            var success = jsonResponses["success"] is JsonElement successElement ? successElement.GetBoolean() : false;
                            // Only a non-empty object or array counts as errors; null, a string,
                            // {} or [] all count as no errors.
                            var hasErrors = jsonResponses["errors"] is JsonElement errorsElement
                                            && ((errorsElement.ValueKind == JsonValueKind.Object && errorsElement.EnumerateObject().Any()) ||
                                                (errorsElement.ValueKind == JsonValueKind.Array && errorsElement.GetArrayLength() > 0));

                            // Only success with no errors saves the posted flags; success with
                            // errors and plain failure both report Success false and leave the
                            // database untouched.
                            if (success)
                            {
                                if (!hasErrors)
                                {
                                    if (enableDebugMode == true)
                                    {
                                        Log.ForContext("RequestType", direction)
                                           .ForContext("RequestBy", by)
                                           .ForContext("RequestUser", username)
                                           .ForContext("RequestMessage", requestMessage, true)
                                           .ForContext("Response", responseContent, true)
                                           .Information($"[{direction}] POST Delivery Orders To Petabytes");
                                    }

                                    // Runs only after the service has accepted the batch. If
                                    // saving fails here, the remote side already holds the data
                                    // while the local flags stay unsaved, and the catch block
                                    // reports the generic message.
                                    entity.SaveChanges();
                                    jsonResponse.Success = true;
                                    // GetString gives null for a JSON null message and throws for
                                    // a non-string one.
                                    jsonResponse.Message = jsonResponses["message"] is JsonElement messageElement ? messageElement.GetString() : null;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", jsonResponse.Message);
                                }
                                else
                                {
                                    if (enableDebugMode == true)
                                    {
                                        Log.ForContext("RequestType", direction)
                                           .ForContext("RequestBy", by)
                                           .ForContext("RequestUser", username)
                                           .ForContext("RequestMessage", requestMessage, true)
                                           .ForContext("Response", responseContent, true)
                                           .Information($"[{direction}] POST Delivery Orders To Petabytes");
                                    }

                                    // Nothing is saved here, so the disposed context drops the
                                    // posted flags and these orders can be sent again.
                                    jsonResponse.Success = false;
                                    jsonResponse.Message = jsonResponses["message"] is JsonElement messageElement ? messageElement.GetString() : null;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", jsonResponse.Message);
                                }
                            }
                            else
                            {
                                if (enableDebugMode == true)
                                {
                                    Log.ForContext("RequestType", direction)
                                       .ForContext("RequestBy", by)
                                       .ForContext("RequestUser", username)
                                       .ForContext("RequestMessage", requestMessage, true)
                                       .ForContext("Response", responseContent, true)
                                       .Information($"[{direction}] POST Delivery Orders To Petabytes");
                                }

                                jsonResponse.Success = false;
                                jsonResponse.Message = jsonResponses["message"] is JsonElement messageElement ? messageElement.GetString() : null;
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", jsonResponse.Message);
                            }
                        }
                        else
                        {
                            // Even on a non-2xx status the body must be a JSON object with a
                            // message key; an empty, HTML or otherwise non-JSON body makes the
                            // parse or the lookup throw, which ends in the catch block.
                            var responseContent = response.Content;
                            var jsonResponseBody = JsonSerializer.Deserialize<Dictionary<string, object>>(responseContent, new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                            if (enableDebugMode == true)
                            {
                                Log.ForContext("RequestType", direction)
                                   .ForContext("RequestBy", by)
                                   .ForContext("RequestUser", username)
                                   .ForContext("RequestMessage", requestMessage, true)
                                   .ForContext("Response", responseContent, true)
                                   .Information($"[{direction}] POST Delivery Order To Petabytes");
                            }

                            jsonResponse.Success = false;
                            jsonResponse.Message = jsonResponseBody["message"] is JsonElement messageElement ? messageElement.GetString() : null;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", jsonResponse.Message);
                        }
                    }
                    else
                    {
                        // Reached only for a null list; an empty list follows the path described
                        // at the signature step.
                        jsonResponse.Success = false;
                        jsonResponse.Message = "Input Order Ids is empty!";
                        Logger.Log(compId, "PrilenorPetabytesApiAccess", jsonResponse.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the database lookups, the HTTP call, reply parsing and
                // SaveChanges alike, so the caller always receives a result object rather than an
                // exception.
                jsonResponse.Success = false;
                // The full exception text, stack trace included, goes into the log only.
                jsonResponse.Message = "An error occurred while processing the request.";
                Logger.Log(compId, "PrilenorPetabytesApiAccess", $"An error occurred while processing the request, {ex}");
            }

            // On the success path Success is true and Message holds the service's own message
            // text.
            return jsonResponse;
        }
    }
}
