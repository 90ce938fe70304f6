/*
 * Builds three stock documents from a stored delivery order and posts each one as JSON to a remote
 * Smart endpoint through the class-level restClient: a stock transit, a stock transfer whose lines
 * point back at that transit, and a stock receive. Each method loads the delivery order through
 * its own data context. It then maps the header from the order's warehouses and dates, and maps
 * each delivery line to a detail line using the matching active order line. After the call it logs
 * request and response through Serilog. It deserializes the response body into the method's
 * response type whether or not the call succeeded, so callers must read the returned object to
 * learn what the remote side reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JsonDataClass;
using JsonDataClass.Obj;
using JsonDataClass.Ocean;
using MongoDB.Driver.Core.Connections;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models;
using System.Data;
using System.Net.Mail;



namespace Cyrivel.Core.V1.Logics.Integration.OCEAN
{
    public partial class SmartApi
    {

        /// <summary>
        /// Produces the transit document for a transfer order. The HTTP call is made even when the
        /// delivery order is missing or is not a transfer; in that case the posted payload carries
        /// the StockTransitSimple exactly as constructed below.
        /// </summary>
        public static async Task<JsonOceanPostCreateStockTransitSimpleResponse> CreateStockTransitSimple(int userId, string username, int compId, bool enableDebugMode, int DeliveryOrderId, LogHelper Logger)
        {
            // Each call uses its own data context, so the lookups below share no tracked entities
            // with other calls.
            var db = new CyrivelDataEntities();
            // DocumentHeader is written to directly below, so the constructor must supply a
            // non-null header object.
            StockTransitSimple ST = new StockTransitSimple();

            JsonOceanPostCreateStockTransitSimple jsonOceanPostCreateStockTransitSimple = new JsonOceanPostCreateStockTransitSimple();
            JsonOceanPostCreateStockTransitSimpleResponse jsonOceanPostCreateStockTransitSimpleResponse = new JsonOceanPostCreateStockTransitSimpleResponse();
            try
            {
                // FindAsync looks up by primary key, so DeliveryOrderId must be the delivery
                // order's key; an unknown id gives null and skips all mapping.
                a_delivery_order DO = await db.a_delivery_order.FindAsync(DeliveryOrderId);
                if (DO != null)
                {
                    // Sequence suffix: the digit 1 left-padded with zeros to SmartApi.numberFormat
                    // characters. With a width of 3 it becomes "001", so a DeliveryRefNo of
                    // "DO100" yields the document ID "DO100001"; a width of 1 or less leaves "1".
                    var sequenceNo = 1.ToString().PadLeft(SmartApi.numberFormat, '0');
                    //DO Transfer
                    if (DO.a_order.IsTransfer == true)
                    {
                        // The same ID is repeated on every detail line and is what
                        // CreateStockTransferSimple puts in MatchDocumentNo, so both methods must
                        // build it the same way.
                        ST.DocumentHeader.AcStockTransitMID = DO.DeliveryRefNo + sequenceNo;
                        ST.DocumentHeader.DocumentDate = DO.IssuedDate;
                        // Source and destination codes come from the order's WarehouseId and
                        // DestinationWarehouseId. Each runs the same query twice, once to test for
                        // a match and once to read Code, and falls back to an empty string when no
                        // warehouse matches.
                        ST.DocumentHeader.AcLocationIDFrom = db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.WarehouseId) != null ? db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.WarehouseId).Code : "";
                        ST.DocumentHeader.AcLocationIDTo = db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.DestinationWarehouseId) != null ? db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.DestinationWarehouseId).Code : "";
                        // Every transit header uses the fixed location code "TRS" rather than a
                        // stored warehouse.
                        ST.DocumentHeader.AcLocationIDTransit = "TRS";
                        ST.DocumentHeader.IsOutstanding = "N";
                        // Creator and editor names are both resolved from the delivery order's
                        // CreatedBy user, so the editor name does not depend on who triggers this
                        // post.
                        ST.DocumentHeader.CreateBy = AclHelper.GetUserName(DO.CreatedBy);
                        // CreateDate carries the delivery order's own creation time, while
                        // EditDate is the moment of posting; the transfer and receive methods use
                        // the current time for both.
                        ST.DocumentHeader.CreateDate = DO.CreatedDate;
                        ST.DocumentHeader.EditBy = AclHelper.GetUserName(DO.CreatedBy);
                        ST.DocumentHeader.EditDate = DateTime.Now;
                        ST.DocumentHeader.Stamp = 0;

                        // One transit line per delivery line. Each needs an active order line with
                        // the same ItemMasterId, because the first such line's LineNo and UOM code
                        // are read without a null check. If an item appears on several active
                        // order lines, only the first one's number and unit are used.
                        // AcStockTransitDID is a fresh GUID string, so posting the same order
                        // twice yields different line IDs.
                        ST.DocumentDetails = DO.a_delivery_order_detail.Select(s => new AcStockTransitDSimple()
                        {
                            AcStockTransitDID = Guid.NewGuid().ToString(),
                            AcStockTransitMID = DO.DeliveryRefNo + sequenceNo,
                            ItemNo = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).LineNo,
                            AcStockID = s.a_item_master.Code,
                            AcStockUOMID = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).a_item_uom.Code,
                            ItemQuantity = s.Qty,
                            ItemRemark1 = s.Remarks,
                        }).ToList();
                    }
                }
                // Assigned outside the delivery order check, so the wrapper holds ST whether or
                // not it was filled.
                jsonOceanPostCreateStockTransitSimple.StockTransit = ST;

                // The serialized string is used both as the request body and as RequestBody in the
                // logged snapshot.
                var jsonString = JsonConvert.SerializeObject(jsonOceanPostCreateStockTransitSimple);
                // The format flag is appended to the endpoint path as part of the resource string,
                // not added as a RestSharp parameter.
                var restRequest = new RestSharp.RestRequest(PostCreateStockTransitSimpleEndPoint + "?format=json", RestSharp.Method.Post);
                restRequest.AddJsonBody(jsonString);
                // By default, ExecuteAsync reports HTTP and transport failures on the response
                // object instead of throwing. That is why both branches below read
                // response.Content.
                var response = await restClient.ExecuteAsync(restRequest);

                string RequestType = "Outgoing";
                string RequestBy = "Smart";

                // Snapshot of the request for structured logging. QueryParamater joins
                // query-string parameters as name=value with "&", so a=1 and b=2 give "a=1&b=2".
                // DefaultIfEmpty("") is needed because Aggregate without a seed throws on an empty
                // sequence. Headers becomes a name-to-value dictionary, which throws if two
                // headers share a name.
                var RequestMessage = new
                {
                    ClientIP = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    Url = restRequest.Resource,
                    QueryParamater = restRequest.Parameters
                                                .Where(s => s.Type == ParameterType.QueryString)
                                                .Select(s => String.Format("{0}={1}", s.Name, s.Value))
                                                .DefaultIfEmpty("")
                                                .Aggregate((current, next) => current + "&" + next),
                    Headers = restRequest.Parameters
                                          .Where(s => s.Type == ParameterType.HttpHeader)
                                          .ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    RequestBody = jsonString
                };

                // Debug mode only adds a request-only entry before the outcome entry; the outcome
                // entries below are written in either mode.
                if (enableDebugMode)
                {
                    Log.ForContext("RequestType", RequestType)
                                                       .ForContext("RequestBy", RequestBy)
                                                       .ForContext("RequestUser", username)
                                                       .ForContext("RequestMessage", RequestMessage, true)
                                                       .Information("[Outgoing] POST DO To Smart, DO Number: " + DO?.DeliveryRefNo + "]");
                }

                // Both branches log the same message with the response body attached and
                // deserialize that body into the same type. A failed call therefore still returns
                // whatever the server's error body maps to.
                if (response.IsSuccessful)
                {
                    Log.ForContext("RequestType", RequestType)
                                                       .ForContext("RequestBy", RequestBy)
                                                       .ForContext("RequestUser", username)
                                                       .ForContext("RequestMessage", RequestMessage, true)
                                                       .ForContext("Response", response.Content, true)
                                                       .Information("[Outgoing] POST DO To Smart, DO Number: " + DO?.DeliveryRefNo + "]");
                    jsonOceanPostCreateStockTransitSimpleResponse = JsonConvert.DeserializeObject<JsonOceanPostCreateStockTransitSimpleResponse>(response.Content);
                }
                else
                {
                    Log.ForContext("RequestType", RequestType)
                                                       .ForContext("RequestBy", RequestBy)
                                                       .ForContext("RequestUser", username)
                                                       .ForContext("RequestMessage", RequestMessage, true)
                                                       .ForContext("Response", response.Content, true)
                                                       .Information("[Outgoing] POST DO To Smart, DO Number: " + DO?.DeliveryRefNo + "]");
                    jsonOceanPostCreateStockTransitSimpleResponse = JsonConvert.DeserializeObject<JsonOceanPostCreateStockTransitSimpleResponse>(response.Content);
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so the response object is returned only
                // when nothing above throws.
                throw;
            }
            return jsonOceanPostCreateStockTransitSimpleResponse;


        }

        /// <summary>
        /// Builds the stock transfer for a delivery order and links each line back to the transit
        /// document. Unlike the transit and receive methods, the whole build, post and log sequence
        /// runs only when the delivery order exists; otherwise no request is sent and the empty
        /// response object is returned. It does not test IsTransfer or IsActive.
        /// </summary>
        public static async Task<JsonOceanPostCreateStockTransferSimpleResponse> CreateStockTransferSimple(int userId, string username, int compId, bool enableDebugMode, int DeliveryOrderId, LogHelper Logger)
        {
            var db = new CyrivelDataEntities();
            StockTransferSimple ST = new StockTransferSimple();

            JsonOceanPostCreateStockTransferSimple jsonOceanPostCreateStockTransferSimple = new JsonOceanPostCreateStockTransferSimple();
            JsonOceanPostCreateStockTransferSimpleResponse resp = new JsonOceanPostCreateStockTransferSimpleResponse();
            try
            {
                a_delivery_order DO = await db.a_delivery_order.FindAsync(DeliveryOrderId);
                if (DO != null)
                {
                    // Same suffix rule as CreateStockTransitSimple, so AcStockTransferMID equals
                    // the transit document ID for the same delivery order, for example "DO100001"
                    // with a width of 3.
                    var sequenceNo = 1.ToString().PadLeft(SmartApi.numberFormat, '0');
                    ST.DocumentHeader.AcStockTransferMID = DO.DeliveryRefNo + sequenceNo;
                    // Location lookup identical to the transit header: empty string when the
                    // order's warehouse or destination warehouse id matches no row.
                    ST.DocumentHeader.AcLocationIDFrom = db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.WarehouseId) != null ? db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.WarehouseId).Code : "";
                    ST.DocumentHeader.AcLocationIDTo = db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.DestinationWarehouseId) != null ? db.a_warehouse.FirstOrDefault(s => s.WarehouseId == DO.a_order.DestinationWarehouseId).Code : "";
                    // Optional header fields are sent as explicit empty strings.
                    ST.DocumentHeader.AcVehicleID = "";
                    ST.DocumentHeader.AcDriverID = "";
                    ST.DocumentHeader.RefDocumentNo = "";
                    ST.DocumentHeader.DocumentRemark = "";
                    ST.DocumentHeader.ExtraRemark1 = "";
                    ST.DocumentHeader.ExtraRemark2 = "";
                    ST.DocumentHeader.ExtraRemark3 = "";
                    ST.DocumentHeader.ExtraRemark4 = "";
                    ST.DocumentHeader.DocumentDate = DO.IssuedDate;
                    // CreateDate is the posting time here, not the delivery order's creation time
                    // as in the transit header.
                    ST.DocumentHeader.CreateDate = DateTime.Now;
                    ST.DocumentHeader.CreateBy = AclHelper.GetUserName(DO.CreatedBy);
                    ST.DocumentHeader.EditDate = DateTime.Now;
                    ST.DocumentHeader.EditBy = AclHelper.GetUserName(DO.CreatedBy);
                    ST.DocumentHeader.Stamp = 0;

                    // One transfer line per delivery line, with the same precondition that an
                    // active order line exists for each item. AcStockID is read from that order
                    // line's item, which is the delivery line's item because the lookup matches
                    // ItemMasterId. The detail ID is left empty and Qty is cast to double. The
                    // Match fields tie each line to the transit document: MatchDocumentNo is the
                    // transit ID, and MatchItemNo repeats the order line number used as the
                    // transit line's ItemNo.
                    ST.DocumentDetails = DO.a_delivery_order_detail.Select(s => new AcStockTransferDSimple()
                    {
                        AcStockTransferDID = "",
                        AcStockTransferMID = DO.DeliveryRefNo + sequenceNo,
                        ItemNo = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).LineNo,
                        AcStockID = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).a_item_master.Code,
                        AcStockUOMID = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).a_item_uom.Code,
                        ItemQuantity = (double)s.Qty,
                        ItemRemark1 = s.Remarks,
                        MatchDocumentNo = DO.DeliveryRefNo + sequenceNo,
                        MatchType = "Stock Transit",
                        MatchIsActive = 'Y',
                        MatchItemNo = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).LineNo
                    }).ToList();

                    jsonOceanPostCreateStockTransferSimple.StockTransfer = ST;

                    var jsonString = JsonConvert.SerializeObject(jsonOceanPostCreateStockTransferSimple);
                    var restRequest = new RestSharp.RestRequest(PostCreateStockTransferSimpleEndPoint + "?format=json", RestSharp.Method.Post);
                    restRequest.AddJsonBody(jsonString);
                    var response = await restClient.ExecuteAsync(restRequest);

                    string RequestType = "Outgoing";
                    string RequestBy = "Smart";

                    var RequestMessage = new
                    {
                        ClientIP = Logger.ClientIP?.ToString(),
                        Method = restRequest.Method,
                        Url = restRequest.Resource,
                        QueryParamater = restRequest.Parameters
                                                    .Where(s => s.Type == ParameterType.QueryString)
                                                    .Select(s => String.Format("{0}={1}", s.Name, s.Value))
                                                    .DefaultIfEmpty("")
                                                    .Aggregate((current, next) => current + "&" + next),
                        Headers = restRequest.Parameters
                                              .Where(s => s.Type == ParameterType.HttpHeader)
                                              .ToDictionary(s => s.Name, s => s.Value?.ToString()),
                        RequestBody = jsonString
                    };

                    // In this method every log entry depends on enableDebugMode, so with debug off
                    // a call writes no log entry of its own.
                    if (enableDebugMode)
                    {
                        Log.ForContext("RequestType", RequestType)
                                                           .ForContext("RequestBy", RequestBy)
                                                           .ForContext("RequestUser", username)
                                                           .ForContext("RequestMessage", RequestMessage, true)
                                                           .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                    }

                    // Success and failure both deserialize response.Content into the transfer
                    // response type; only the debug log differs, and it differs only by branch.
                    if (response.IsSuccessful)
                    {
                        if (enableDebugMode)
                        {
                            Log.ForContext("RequestType", RequestType)
                                                               .ForContext("RequestBy", RequestBy)
                                                               .ForContext("RequestUser", username)
                                                               .ForContext("RequestMessage", RequestMessage, true)
                                                               .ForContext("Response", response.Content, true)
                                                               .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                        }


                        resp = JsonConvert.DeserializeObject<JsonOceanPostCreateStockTransferSimpleResponse>(response.Content);
                    }
                    else
                    {
                        if (enableDebugMode)
                        {
                            Log.ForContext("RequestType", RequestType)
                                                               .ForContext("RequestBy", RequestBy)
                                                               .ForContext("RequestUser", username)
                                                               .ForContext("RequestMessage", RequestMessage, true)
                                                               .ForContext("Response", response.Content, true)
                                                               .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                        }

                        resp = JsonConvert.DeserializeObject<JsonOceanPostCreateStockTransferSimpleResponse>(response.Content);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            // Still holds the empty response object when the delivery order was not found.
            return resp;


        }
        /// <summary>
        /// Posts a stock receive for an active transfer delivery order. When the delivery order
        /// fails the check below, the StockReceiveSimple as constructed is still serialized and
        /// posted.
        /// </summary>
        public static async Task<JsonOceanPostCreateStockReceiveSimpleResponse> CreateStockReceiveSimple(int userId, string username, int compId, bool enableDebugMode, int deliveryOrderId, LogHelper Logger)
        {
            var db = new CyrivelDataEntities();
            StockReceiveSimple SR = new StockReceiveSimple();

            JsonOceanPostCreateStockReceiveSimple jsonOceanPostCreateStockReceiveSimple = new JsonOceanPostCreateStockReceiveSimple();
            JsonOceanPostCreateStockReceiveSimpleResponse jsonOceanPostCreateStockReceiveSimpleResponse = new JsonOceanPostCreateStockReceiveSimpleResponse();
            try
            {
                a_delivery_order DO = await db.a_delivery_order.FindAsync(deliveryOrderId);
                // The short-circuit && reads DO.a_order only after DO is known to be non-null. All
                // three conditions must hold for any field to be mapped.
                if (DO != null && DO.a_order.IsTransfer == true && DO.IsActive == true)
                {
                    // The receive document ID is DeliveryRefNo with no sequence suffix, unlike the
                    // transit and transfer IDs.
                    SR.DocumentHeader.AcStockReceiveMID = DO.DeliveryRefNo;
                    // Location is read through the order's warehouse navigation with no fallback,
                    // so that warehouse must be present.
                    SR.DocumentHeader.AcLocationID = DO.a_order.a_warehouse.Code;
                    // Uses ReceivedDate rather than IssuedDate, which the other two documents use.
                    SR.DocumentHeader.DocumentDate = DO.ReceivedDate;
                    // Every receive document is sent with the fixed receive type "ADD".
                    SR.DocumentHeader.AcStockReceiveTypeID = "ADD";
                    SR.DocumentHeader.CreateBy = AclHelper.GetUserName(DO.CreatedBy);
                    SR.DocumentHeader.CreateDate = DateTime.Now;
                    SR.DocumentHeader.EditBy = AclHelper.GetUserName(DO.CreatedBy);
                    SR.DocumentHeader.EditDate = DateTime.Now;
                    SR.DocumentHeader.Stamp = 0;

                    // Same line mapping as the transit detail: a new GUID per line, with ItemNo
                    // and the UOM code taken from the first active order line for the same item,
                    // which must exist.
                    SR.DocumentDetails = DO.a_delivery_order_detail.Select(s => new AcStockReceiveDSimple()
                    {
                        AcStockReceiveDID = Guid.NewGuid().ToString(),
                        AcStockReceiveMID = DO.DeliveryRefNo,
                        AcStockID = s.a_item_master.Code,
                        AcStockUOMID = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).a_item_uom.Code,
                        ItemQuantity = s.Qty,
                        ItemNo = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == s.ItemMasterId).LineNo,
                        ItemRemark1 = s.Remarks,
                    }).ToList();
                }
                // Assigned outside the condition, so the wrapper holds SR whether or not it was
                // filled.
                jsonOceanPostCreateStockReceiveSimple.StockReceive = SR;

                var jsonString = JsonConvert.SerializeObject(jsonOceanPostCreateStockReceiveSimple);
                var restRequest = new RestSharp.RestRequest(PostCreateStockReceiveSimpleEndPoint + "?format=json", RestSharp.Method.Post);
                restRequest.AddJsonBody(jsonString);
                var response = await restClient.ExecuteAsync(restRequest);

                string RequestType = "Outgoing";
                string RequestBy = "Smart";

                var RequestMessage = new
                {
                    ClientIP = Logger.ClientIP?.ToString(),
                    Method = restRequest.Method,
                    Url = restRequest.Resource,
                    QueryParamater = restRequest.Parameters
                                                .Where(s => s.Type == ParameterType.QueryString)
                                                .Select(s => String.Format("{0}={1}", s.Name, s.Value))
                                                .DefaultIfEmpty("")
                                                .Aggregate((current, next) => current + "&" + next),
                    Headers = restRequest.Parameters
                                          .Where(s => s.Type == ParameterType.HttpHeader)
                                          .ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    RequestBody = jsonString
                };

                // As in the transit method, debug mode adds a request-only entry and the outcome
                // entries below are written either way.
                if (enableDebugMode)
                {
                    Log.ForContext("RequestType", RequestType)
                                                       .ForContext("RequestBy", RequestBy)
                                                       .ForContext("RequestUser", username)
                                                       .ForContext("RequestMessage", RequestMessage, true)
                                                       .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                }

                // Both branches log with the response attached and deserialize the body into the
                // receive response type, so a failed call returns the server's error body as
                // mapped to that type.
                if (response.IsSuccessful)
                {
                    Log.ForContext("RequestType", RequestType)
                                                       .ForContext("RequestBy", RequestBy)
                                                       .ForContext("RequestUser", username)
                                                       .ForContext("RequestMessage", RequestMessage, true)
                                                       .ForContext("Response", response.Content, true)
                                                       .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                    jsonOceanPostCreateStockReceiveSimpleResponse = JsonConvert.DeserializeObject<JsonOceanPostCreateStockReceiveSimpleResponse>(response.Content);
                }
                else
                {
                    Log.ForContext("RequestType", RequestType)
                                                       .ForContext("RequestBy", RequestBy)
                                                       .ForContext("RequestUser", username)
                                                       .ForContext("RequestMessage", RequestMessage, true)
                                                       .ForContext("Response", response.Content, true)
                                                       .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                    jsonOceanPostCreateStockReceiveSimpleResponse = JsonConvert.DeserializeObject<JsonOceanPostCreateStockReceiveSimpleResponse>(response.Content);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return jsonOceanPostCreateStockReceiveSimpleResponse;


        }
    }
}
