/*
 * Sends a batch of active write-off records to the Petabytes write-off endpoint as one signed JSON
 * post, and marks them posted locally only when the remote side accepts it. PostWriteOffOrders
 * loads each id from the database context and builds one WriteOffOrder per record, with a detail
 * line per linked item serial. It sets the posted flags on the tracked entities as it goes. It
 * then signs and posts the request with RestSharp, reads success, errors and message from the
 * reply, and calls SaveChanges only for a successful reply with no errors. Each outcome is logged
 * through the given LogHelper, with a fuller Serilog entry in debug mode.
 */
using JsonDataClass.PRILENOR;
using LicenseManager;
using Newtonsoft.Json;
using Cyrivel.Data.Model;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
    public partial class PetabytesApi
    {
        public async System.Threading.Tasks.Task<JsonResponse<JsonPostWriteOffBody>> PostWriteOffOrders(List<int> orderIds, LogHelper Logger, int compId, int userId, bool enableDebugMode, string username)
        {
            var postBody = new JsonPostWriteOffBody();
            var result = new JsonResponse<JsonPostWriteOffBody>();
            // Only null is rejected here. An empty list goes on and builds no orders, so the
            // signing step reads RefNo from FirstOrDefault's null result and the exception ends in
            // the catch with the general message.
            if (orderIds != null)
            {
                // The context lives for the whole call, so the flags set in the loop stay tracked
                // until SaveChanges runs, or are dropped when the context is disposed.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    try
                    {
                        postBody.Orders = new List<WriteOffOrder>();

                        foreach (var id in orderIds)
                        {
                            // Inactive records are treated the same as missing ones.
                            var invOutOrder = db.a_write_off.FirstOrDefault(s => s.WriteOffId == id && s.IsActive);
                            // One bad id aborts the whole batch before any request is sent, and
                            // flags already set on earlier records are never saved. Success is not
                            // assigned on this path, so it keeps whatever value the new
                            // JsonResponse starts with.
                            if (invOutOrder == null)
                            {
                                result.Identifier = "";
                                result.Message = "Invalid Write Off Id.";
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", result.Message);
                                return result;
                            }

                            var orderLine = new WriteOffOrder()
                            {
                                RefNo = invOutOrder.RefNo,
                                DocType = "Write Off",
                                Details = new List<WriteOffOrderDetail>()
                            };

                            // These posted flags are set on tracked entities and saved only once
                            // Petabytes accepts the post.
                            invOutOrder.IsPosted = true;
                            invOutOrder.PostedBy = userId;
                            invOutOrder.PostedDate = DateTime.Now;

                            // Each serial link becomes one detail line carrying the item's serial
                            // and encoded EPC. A write-off with no serials is still posted, with
                            // an empty Details list.
                            foreach (var serial in invOutOrder.a_write_off_serial)
                            {
                                orderLine.Details.Add(new WriteOffOrderDetail()
                                {
                                    Serial = serial.a_item_serial.Serial,
                                    EPC = serial.a_item_serial.EncodedEPC
                                });
                            }
                            postBody.Orders.Add(orderLine);
                        }
                        var body = JsonConvert.SerializeObject(postBody);
                        // The signature covers the API key and only the first order's RefNo, so
                        // for ids [5, 9] only record 5's reference takes part. The same hash
                        // serves as the bearer token through JwtAuthenticator and as the sign
                        // header.
                        var signOrderContent = UtilitiesHelper.ComputeMD5Hash(ApiKey + postBody.Orders.FirstOrDefault().RefNo);
                        var restRequest = new RestRequest($"{BaseUrI}{UpdateWriteOffEndPoint}?format=json", Method.Post);
                        restRequest.AddJsonBody(body);
                        // MaxTimeout is in milliseconds, so 180000 allows three minutes.
                        var restClientOptions = new RestClientOptions(BaseUrI)
                        {
                            MaxTimeout = 180000,
                            Authenticator = new JwtAuthenticator(signOrderContent)
                        };
                        var restClient = new RestClient(restClientOptions);
                        restClient.AddDefaultHeader("sign", signOrderContent);
                        var response = await restClient.ExecuteAsync(restRequest);

                        string method = "Outgoing";
                        string environment = "Cyrivel";

                        // This is built once and used only by the debug logs. DefaultIfEmpty keeps
                        // Aggregate from throwing when there are no query-string parameters,
                        // giving ""; parameters a=1 and b=2 give "a=1&b=2". ToDictionary throws if
                        // two header parameters share a name.
                        var requestMessage = new { UserIp = Logger.ClientIP?.ToString(), Method = restRequest.Method, ApiUri = restRequest.Resource, QueryParameter = restRequest.Parameters.Where(s => s.Type == ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => $"{current}&{next}"), HeaderParameter = restRequest.Parameters.Where(s => s.Type == ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()), RequestBody = body };
                        if (response.IsSuccessful)
                        {
                            var jsonObject = response.Content;

                            // Each value comes back as a JsonElement, which the pattern checks
                            // below rely on. A reply lacking a "success", "errors" or "message"
                            // key makes the dictionary indexer throw, and the catch turns that
                            // into a failed result.
                            var jsonResponse = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonObject, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            // GetBoolean throws unless the value is JSON true or false.
                            bool isSuccess = jsonResponse["success"] is System.Text.Json.JsonElement successElement && successElement.GetBoolean();

                            // Errors count only when non-empty: {"a":1} or [1] set the flag, while
                            // null, {} and [] do not.
                            bool isErrors = jsonResponse["errors"] is System.Text.Json.JsonElement jsonElement && ((jsonElement.ValueKind == System.Text.Json.JsonValueKind.Object && jsonElement.EnumerateObject().Any()) || (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Array && jsonElement.GetArrayLength() > 0));
                            if (isSuccess)
                            {
                                if (!isErrors)
                                {
                                    if (enableDebugMode)
                                    {
                                        Serilog.Log.ForContext("RequestType", method).ForContext("RequestBy", environment).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", jsonObject, true).Information("[Outgoing] POST Write Off Orders To Petabytes");
                                    }

                                    // This is reached only for success true with no errors, and it
                                    // is the single point where the posted flags are written.
                                    db.SaveChanges();
                                    result.Success = true;
                                    // GetString gives null for a JSON null message and throws for
                                    // a non-string value.
                                    result.Message = jsonResponse["message"] is System.Text.Json.JsonElement messageElement ? messageElement.GetString() : null;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", result.Message);
                                }
                                else
                                {
                                    if (enableDebugMode)
                                    {
                                        Serilog.Log.ForContext("RequestType", method).ForContext("RequestBy", environment).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", jsonObject, true).Information("[Outgoing] POST Write Off Orders To Petabytes");
                                    }

                                    // Success true with errors still counts as a failure.
                                    // SaveChanges is skipped, so the flags are lost when the
                                    // context is disposed.
                                    result.Success = false;
                                    result.Message = jsonResponse["message"] is System.Text.Json.JsonElement messageElement ? messageElement.GetString() : null;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", result.Message);
                                }
                            }
                            else
                            {
                                if (enableDebugMode)
                                {
                                    Serilog.Log.ForContext("RequestType", method).ForContext("RequestBy", environment).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", jsonObject, true).Information("[Outgoing] POST Write Off Orders To Petabytes");
                                }

                                result.Success = false;
                                result.Message = jsonResponse["message"] is System.Text.Json.JsonElement messageElement ? messageElement.GetString() : null;
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", result.Message);
                            }
                        }
                        else
                        {
                            // For a failed HTTP status the body is still parsed. A null or
                            // non-JSON body makes Deserialize throw, and the catch reports the
                            // general message.
                            var jsonObject = response.Content;
                            var jsonResponse = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(jsonObject, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            if (enableDebugMode)
                            {
                                Serilog.Log.ForContext("RequestType", method).ForContext("RequestBy", environment).ForContext("RequestUser", username).ForContext("RequestMessage", requestMessage, true).ForContext("Response", jsonObject, true).Information("[Outgoing] POST Write Off Orders To Petabytes]");
                            }

                            result.Success = false;
                            result.Message = jsonResponse["message"] is System.Text.Json.JsonElement messageElement ? messageElement.GetString() : null;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", result.Message);
                        }
                        // Every path that reaches the request without an exception returns here,
                        // with Success and Message set by the branch taken.
                        return result;
                    }
                    catch (Exception ex)
                    {
                        result.Success = false;
                        // The full exception text, stack trace included, goes into the log only;
                        // the returned message is general.
                        result.Message = "An error occurred while processing the request.";
                        Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);
                        return result;
                    }
                }
            }
            else
            {
                result.Success = false;
                result.Message = "Input Serial Ids is empty!";
                Logger.Log(compId, "PrilenorPetabytesApiAccess", result.Message);
                return result;
            }
        }
    }
}
