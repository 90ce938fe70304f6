/*
 * Builds a stock-take document from a completed stock count and posts it as JSON to the external
 * Smart endpoint through the class's shared restClient, then returns the parsed reply. The method
 * loads the count, maps its header and each completed line into a StockTakeSimple, wraps that in
 * the request object and serializes it. When debug mode is on, the outgoing request and the
 * response are written to Serilog with the same context properties. Success and failure replies
 * are both deserialized into the same response type. If no count matches the id, no call is made
 * and a fresh, empty response object is returned.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.Ocean;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.OCEAN
{
    public partial class SmartApi
    {
        public static async Task<JsonOceanPostCreateStockTakeSimpleResponse> CreateStockTakeSimple(int userId, string username, int compId, bool enableDebugMode, int StockCountId, LogHelper Logger)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            StockTakeSimple ST = new StockTakeSimple();
            JsonOceanPostCreateStockTakeSimple result = new JsonOceanPostCreateStockTakeSimple();
            JsonOceanPostCreateStockTakeSimpleResponse resp = new JsonOceanPostCreateStockTakeSimpleResponse();

            try
            {
                // FindAsync looks up by primary key; a null result skips the whole block and
                // leaves resp as the empty object created above.
                var StockCount = await db.a_stock_count.FindAsync(StockCountId);
                if (StockCount != null)
                {
                    // To create document header
                    ST.DocumentHeader.AcStockTakeMID = StockCount.RefNo;
                    // The warehouse is reached through a navigation property; if it is missing,
                    // the access throws and the catch below rethrows it to the caller.
                    ST.DocumentHeader.AcLocationID = StockCount.a_warehouse.Code;
                    ST.DocumentHeader.DocumentDate = StockCount.CompletedDate;
                    ST.DocumentHeader.CreateDate = DateTime.Now;
                    // Both CreateBy and EditBy come from the count's creator, and both dates are
                    // the current local time, not the count's own dates.
                    ST.DocumentHeader.CreateBy = AclHelper.GetUserName(StockCount.CreatedBy);
                    ST.DocumentHeader.EditDate = DateTime.Now;
                    ST.DocumentHeader.EditBy = AclHelper.GetUserName(StockCount.CreatedBy);
                    ST.DocumentHeader.Stamp = 0;

                    // Create document detail list
                    int ItemNo = 1;
                    // ItemNo is captured by the lambda and incremented as the List constructor
                    // enumerates the query, so lines are numbered 1, 2, 3 in the order of
                    // a_stock_count_complete. Each line gets a new GUID, and if CountedQty holds a
                    // fraction the int cast truncates it, so 2.7 is sent as 2.
                    ST.DocumentDetails = new List<AcStockTakeDSimple>(
                        StockCount.a_stock_count_complete.Select(s => new AcStockTakeDSimple()
                        {
                            AcStockTakeDID = Guid.NewGuid().ToString(),
                            AcStockTakeMID = StockCount.RefNo,
                            ItemNo = ItemNo++,
                            AcStockID = s.a_item_master.Code,
                            AcStockUOMID = s.a_item_uom.Code,
                            ItemQuantityNew = (int)s.CountedQty,
                            ItemRemark1 = StockCount.Remark
                        })
                    );

                    // Build the final object
                    result.StockTake = ST;

                    // To convert Stock Count data to Json string
                    string jsonString = JsonConvert.SerializeObject(result);

                    // POST data to OCEAN Smart
                    var restRequest = new RestRequest($"{PostCreateStockTakeSimpleEndPoint}?format=json", Method.Post);
                    // The already serialized jsonString is sent, and the same string is kept as
                    // RawBody in the log message below.
                    restRequest.AddJsonBody(jsonString);
                    // RestSharp's ExecuteAsync reports HTTP error statuses through the response
                    // rather than throwing, which is why IsSuccessful is checked afterwards.
                    var response = await restClient.ExecuteAsync(restRequest);

                    string reqDirection = "Outgoing";
                    string reqSystem = "Smart";
                    // QueryString joins query parameters as name=value pairs with "&", e.g.
                    // "a=1&b=2". DefaultIfEmpty("") gives Aggregate one element when there are
                    // none, since Aggregate without a seed throws on an empty sequence.
                    // ToDictionary throws if two body parameters share a name.
                    var reqMessage = new
                    {
                        IP = Logger.ClientIP?.ToString(),
                        Method = restRequest.Method,
                        Path = restRequest.Resource,
                        QueryString = restRequest.Parameters
                                .Where(s => s.Type == ParameterType.QueryString)
                                .Select(s => $"{s.Name}={s.Value}")
                                .DefaultIfEmpty("")
                                .Aggregate((current, next) => current + "&" + next),
                        Body = restRequest.Parameters
                               .Where(s => s.Type == ParameterType.RequestBody)
                               .ToDictionary(s => s.Name, s => s.Value?.ToString()),
                        RawBody = jsonString
                    };

                    // This log entry is written after the request has already been sent, so it
                    // records what went out, not an intent.
                    if (enableDebugMode)
                    {
                        // Log HTTP request that going to send
                        Log.Logger
                         .ForContext("RequestType", reqDirection)
                         .ForContext("RequestBy", reqSystem)
                         .ForContext("RequestUser", username)
                         .ForContext("RequestMessage", reqMessage, true)
                         .Information("[" + reqDirection + "] POST Stock Count To " + reqSystem + ", Stock Count Number: " + StockCount.RefNo + "]");
                    }

                    // IsSuccessful requires a completed call with a 2xx status.
                    if (response.IsSuccessful)
                    {
                        if (enableDebugMode)
                        {
                            // Log HTTP response that receive even in success, bcz this response is return from external API
                            Log.Logger
                            .ForContext("RequestType", reqDirection)
                            .ForContext("RequestBy", reqSystem)
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", reqMessage, true)
                            .ForContext("Response", response.Content, true)
                            .Information("[" + reqDirection + "] POST Stock Count To " + reqSystem + ", Stock Count Number: " + StockCount.RefNo + "]");
                        }

                        // Convert Json string response back to json object
                        resp = JsonConvert.DeserializeObject<JsonOceanPostCreateStockTakeSimpleResponse>(response.Content);

                        // Return immediately
                        return resp;
                    }
                    else
                    {
                        // With no response content, as after a transport failure, deserialization
                        // throws instead of returning a value, and the exception reaches the
                        // caller.
                        if (enableDebugMode)
                        {
                            // Log HTTP response that receive if request failed, bcz this response is return from external API
                            Log.Logger
                            .ForContext("RequestType", reqDirection)
                            .ForContext("RequestBy", reqSystem)
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", reqMessage, true)
                            .ForContext("Response", response.Content, true)
                            .Information("[" + reqDirection + "] POST Stock Count To " + reqSystem + ", Stock Count Number: " + StockCount.RefNo + "]");
                        }

                        // Convert Json string response back to json object
                        resp = JsonConvert.DeserializeObject<JsonOceanPostCreateStockTakeSimpleResponse>(response.Content);
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows with the original stack trace; nothing is handled or
                // logged here.
                throw;
            }

            // Reached when the count was not found or the post failed; in the latter case resp
            // holds the server's parsed error reply.
            return resp;
        }
    }
}
