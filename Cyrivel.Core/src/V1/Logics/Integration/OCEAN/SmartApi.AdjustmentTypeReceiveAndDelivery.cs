/*
 * Pulls stock adjustment types from a remote REST service and upserts them into the local
 * a_adjustment_type table, and pushes local receiving and delivery-order records to the same
 * service as goods receive notes and customer delivery orders. GetSmartEditedAdjustmentType runs a
 * GET, deserializes the list and calls UpdateAdjustmentType once per entry, each call with its own
 * database context. The two Create methods load a record by ID, map it and its detail lines into a
 * request body, POST it, and return the deserialized response body whatever the HTTP status. All
 * three use the class's static restClient and endpoint fields, and when enableDebugMode is set
 * they write the request and response to Serilog as structured properties.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass.Ocean;
using Newtonsoft.Json;
using RestSharp;
using System.Net;
using System.Data.Entity;
using System.Data.Entity.Validation;
using Serilog;

namespace Cyrivel.Core.V1.Logics.Integration.OCEAN
{
    public partial class SmartApi
    {
        /// <summary>
        /// Returns Success true only when RestSharp reports the GET as successful. In both branches
        /// Message holds the ResponseStatus enum name, not the body. Entries are upserted one at a
        /// time in list order. Each is saved in its own context, so an exception on one entry stops
        /// the remaining entries and reaches the caller, while earlier entries stay saved.
        /// </summary>
        public static async Task<JsonResponse> GetSmartEditedAdjustmentType(int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {

            JsonOceanGetAdjustmentTypeBody AdjustmentTypes = new JsonOceanGetAdjustmentTypeBody();
            JsonResponse resp = new JsonResponse();

            // No method is given, so RestSharp sends GET. It runs through the synchronous Execute,
            // unlike the POSTs below.
            var restRequest = new RestRequest(GetAdjustmentTypeEndPoint+"?format=json");
            var response = restClient.Execute(restRequest);

            string incomingRequestType = "Incoming";
            string requestBy = "Cyrivel";
            // The object is built before the body is read, so DeseriliazeBody holds the empty
            // instance created above, not the list assigned later. RequestParam joins header
            // parameters as name=value with '&', so headers A=1 and B=2 give "A=1&B=2".
            // DefaultIfEmpty("") gives "" instead of letting Aggregate throw on an empty sequence.
            // RequestBody maps body parameters by name, and ToDictionary throws if two share a
            // name.
            var IncomingRequestMessage = new
            {
                ClientIp = Logger.ClientIP?.ToString(),
                RequestMethod = restRequest.Method,
                RequestEndpoint = restRequest.Resource,
                RequestParam = restRequest.Parameters
                        .Where(s => s.Type == ParameterType.HttpHeader)
                        .Select(s => $"{s.Name}={s.Value}")
                        .DefaultIfEmpty("")
                        .Aggregate((current, next) => $"{current}&{next}"),
                RequestBody = restRequest.Parameters
                        .Where(s => s.Type == ParameterType.RequestBody)
                        .ToDictionary(s => s.Name, s => s.Value?.ToString()),
                DeseriliazeBody = AdjustmentTypes
            };


            // IsSuccessful needs both a completed transport and a 2xx status code. Anything else
            // takes the else branch and writes nothing to the database.
            if (response.IsSuccessful)
            {
                var content = response.Content;
                AdjustmentTypes = JsonConvert.DeserializeObject<JsonOceanGetAdjustmentTypeBody>(content);

                if (enableDebugMode)
                {

                    // Passing true to ForContext destructures the anonymous object and the content
                    // into structured properties instead of logging their ToString text.
                    Serilog.Log
                        .ForContext("RequestType", incomingRequestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", IncomingRequestMessage, true)
                        .ForContext("Response", content, true)
                        .Information("[Incoming] Get AdjustmentType From Smart");
                }

                // Each upsert is awaited before the next starts, so database work for one company
                // runs strictly in sequence.
                foreach (AdjustmentType Adjustment in AdjustmentTypes.StockAdjustmentTypes)
                {
                    await UpdateAdjustmentType(userId, compId, Adjustment, Logger);
                }

                resp.Success = true;
                // Message is the RestSharp status name, for example "Completed", and the same text
                // goes to the LogHelper under "OceanSmartApiAccess".
                resp.Message = response.ResponseStatus.ToString();
                Logger.Log(compId, "OceanSmartApiAccess", resp.Message);
            }
            else
            {
                // On failure the body is only used for the debug log. The caller sees only Success
                // false and the status name.
                var content = response.Content;

                if (enableDebugMode)
                {

                    Serilog.Log
                        .ForContext("RequestType", incomingRequestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", IncomingRequestMessage, true)
                        .ForContext("Response", content, true)
                        .Information("[Incoming] Get AdjustmentType From Smart");
                }

                resp.Success = false;
                resp.Message = response.ResponseStatus.ToString();
                Logger.Log(compId, "OceanSmartApiAccess", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Upserts on Code equal to AcStockAdjustmentTypeID and takes the first matching row.
        /// compId is used only for logging, so the lookup is not scoped by company. IsAdjustIn is
        /// true only for exactly "+"; "-", null or any other value gives false.
        /// </summary>
        private static async Task UpdateAdjustmentType(int userId, int compId, AdjustmentType Adjustment, LogHelper logger)
        {
            // A fresh context per entry keeps tracked entities from carrying over between entries.
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                a_adjustment_type existAdjustmentType = await db.a_adjustment_type.FirstOrDefaultAsync(s=>s.Code == Adjustment.AcStockAdjustmentTypeID);

                if (existAdjustmentType==null)
                {
                    // New rows start active and get only the Created fields. Updated fields stay
                    // unset until a later update.
                    existAdjustmentType = new a_adjustment_type();
                    existAdjustmentType.Code = Adjustment.AcStockAdjustmentTypeID;
                    existAdjustmentType.Description = Adjustment.AcStockAdjustmentTypeDesc;
                    existAdjustmentType.IsAdjustIn = Adjustment.PlusMinus=="+"?true:false;
                    existAdjustmentType.IsActive = true;
                    existAdjustmentType.CreatedBy = userId; 
                    // DateTime.Now records local server time, not UTC.
                    existAdjustmentType.CreatedDate = DateTime.Now;
                    
                    db.a_adjustment_type.Add(existAdjustmentType);

                    await db.SaveChangesAsync();

                    logger.Log(compId, "OceanSmartApiAccess", "AdjustmentType[" + existAdjustmentType.Code + "] successfully created!");
                }
                else
                {
                    // Updates leave IsActive and the Created fields untouched. A row deactivated
                    // locally stays inactive even though the remote service still returns it.
                    existAdjustmentType.Code = Adjustment.AcStockAdjustmentTypeID;
                    existAdjustmentType.Description = Adjustment.AcStockAdjustmentTypeDesc;
                    existAdjustmentType.IsAdjustIn = Adjustment.PlusMinus == "+" ? true : false;
                    existAdjustmentType.UpdatedBy = userId;
                    existAdjustmentType.UpdatedDate = DateTime.Now;

                    // Marking the entry Modified makes the save write every mapped column, not
                    // only the ones that changed. The entity is already tracked from the query
                    // above.
                    db.Entry(existAdjustmentType).State = EntityState.Modified;

                    await db.SaveChangesAsync();

                    logger.Log(compId, "OceanSmartApiAccess", "AdjustmentType[" + existAdjustmentType.Code + "] successfully updated!");
                }


            }
        }


        /// <summary>
        /// Builds a goods receive note from the a_receiving row with ReceivingId. All amounts and
        /// prices are sent as 0. Only codes, quantities, line numbers and remarks come from local
        /// data. If the row is missing or IsActive is not true, the note stays as freshly
        /// constructed and is still serialized and posted. PostedCount is read here but never
        /// incremented.
        /// </summary>
        public static async Task<JsonOceanPostCreateSupplierGoodsReceiveNoteSimpleResponse> CreateSupplierGoodsReceiveNoteSimple(int userId, string username, int compId, bool enableDebugMode, int ReceivingId, LogHelper Logger)
        {
            // The context stays open for the whole method because vendor, warehouse, detail, item
            // and UOM data are read through Receiving's navigation properties while mapping.
            CyrivelDataEntities db = new CyrivelDataEntities();
            SupplierGoodsReceiveNoteSimple GRN = new SupplierGoodsReceiveNoteSimple();
            JsonOceanPostCreateSupplierGoodsReceiveNoteSimple result = new JsonOceanPostCreateSupplierGoodsReceiveNoteSimple();
            JsonOceanPostCreateSupplierGoodsReceiveNoteSimpleResponse resp = new JsonOceanPostCreateSupplierGoodsReceiveNoteSimpleResponse();

            try
            {
                a_receiving Receiving = await db.a_receiving.FindAsync(ReceivingId);
                if (Receiving!=null&&Receiving.IsActive==true)
                {
                    // A null PostedCount gives sequence 1, and otherwise PostedCount + 1, so
                    // PostedCount 4 gives 5. PadLeft widens to numberFormat characters but never
                    // truncates: with width 3, 5 becomes "005" and 1000 stays "1000".
                    int? seqNo = Receiving.PostedCount == null ? 1 : Receiving.PostedCount == null ? null : Receiving.PostedCount + 1;
                    string lastSeq = seqNo.ToString().PadLeft(numberFormat, '0');

                    // The header ID is the ref number plus the padded sequence, so each repost
                    // sends a distinct document ID. For example, "RCV10" and "003" give
                    // "RCV10003". The detail lines below carry the same ID.
                    GRN.DocumentHeader.AcSupGoodsReceiveNoteMID = Receiving.ReceivingRefNo + lastSeq;
                    GRN.DocumentHeader.AcSupplierID = Receiving.a_vendor.Code;
                    GRN.DocumentHeader.AcLocationID = Receiving.a_warehouse.Code;
                    // The document date is the moment of posting, not a date stored on the
                    // receiving.
                    GRN.DocumentHeader.DocumentDate = DateTime.Now;
                    GRN.DocumentHeader.SupplierDONumber = "";
                    GRN.DocumentHeader.IsConsignmentINStockOnly= "N";
                    GRN.DocumentHeader.DocumentNetAmount= 0;
                    GRN.DocumentHeader.DocumentCentBalance= 0;
                    GRN.DocumentHeader.DocumentFinalAmount= 0;
                    GRN.DocumentHeader.RefDocumentNo= 0;
                    GRN.DocumentHeader.DocumentRemark="";
                    GRN.DocumentHeader.ExtraRemark1 = "";
                    GRN.DocumentHeader.ExtraRemark2 = "";
                    GRN.DocumentHeader.ExtraRemark3 = "";
                    GRN.DocumentHeader.ExtraRemark4 = "";

                    // Every a_receiving_detail row becomes a line with no IsActive filter, and
                    // ItemNo is copied from LineNo. ToList runs the projection now, while the
                    // context is still open.
                    GRN.DocumentDetails = Receiving.a_receiving_detail.Select(s => new AcSupGoodsReceiveNoteDSimple
                    {
                        AcSupGoodsReceiveNoteMID = Receiving.ReceivingRefNo + lastSeq,
                        ItemNo = s.LineNo,
                        AcStockID = s.a_item_master.Code,
                        AcStockUOMID = s.a_item_uom.Code,
                        ItemQuantity = (double)s.Qty,
                        ItemUnitPrice = 0,
                        ItemGrossTotal = 0,
                        ItemDiscountAmount = 0,
                        ItemTotalPrice = 0,
                        ItemRemark1 = s.Remark

                    }).ToList();


                }

                // This assignment runs even when no receiving was found, so an empty note can be
                // sent.
                result.SupplierGoodsReceiveNote = GRN;
                // The serialized string is both the request body and the JsonData field of the
                // debug log, so the log shows exactly what was sent.
                string jsonString = JsonConvert.SerializeObject(result);

                var restRequest = new RestRequest(PostCreateSupplierGoodsReceiveNoteSimpleEndPoint + "?format=json", Method.Post);
                restRequest.AddJsonBody(jsonString);

                // Unlike the adjustment-type GET, this POST is awaited through ExecuteAsync.
                var response = await restClient.ExecuteAsync(restRequest);

                string incomingRequestType = "Outgoing";
                string requestBy = "Smart";
                var IncomingRequestMessage = new
                {
                    ClientIp = Logger.ClientIP?.ToString(),
                    RequestMethod = restRequest.Method,
                    RequestEndpoint = restRequest.Resource,
                    RequestParam = restRequest.Parameters
                            .Where(s => s.Type == ParameterType.HttpHeader)
                            .Select(s => $"{s.Name}={s.Value}")
                            .DefaultIfEmpty("")
                            .Aggregate((current, next) => $"{current}&{next}"),
                    RequestBody = restRequest.Parameters
                            .Where(s => s.Type == ParameterType.RequestBody)
                            .ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    JsonData=jsonString
                };

                // In debug mode each POST produces two entries: this one has the request only, and
                // one of the branches below adds the response.
                if (enableDebugMode)
                {

                    Serilog.Log
                        .ForContext("RequestType", incomingRequestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", IncomingRequestMessage, true)
                        .Information("[Outgoing] POST RO To Smart, RO Number: " + Receiving.ReceivingRefNo + "]");
                }


                // Only status 200 counts as OK, so a 201 takes the else branch. Both branches
                // deserialize the body the same way, so callers must read the returned object to
                // tell whether the service accepted the note.
                if (response.StatusCode==HttpStatusCode.OK)
                {

                    if (enableDebugMode)
                    {

                        Serilog.Log
                            .ForContext("RequestType", incomingRequestType)
                            .ForContext("RequestBy", requestBy)
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", IncomingRequestMessage, true)
                            .ForContext("Response", response.Content, true)
                            .Information("[Outgoing] POST RO To Smart, RO Number: " + Receiving.ReceivingRefNo + "]");
                    }

                    // An empty body makes DeserializeObject return null, and that null replaces
                    // the empty response created above. A body that is not valid JSON throws, and
                    // the catch below rethrows it.
                    resp = JsonConvert.DeserializeObject<JsonOceanPostCreateSupplierGoodsReceiveNoteSimpleResponse>(response.Content);


                }
                else
                {
                    if (enableDebugMode)
                    {

                        Serilog.Log
                            .ForContext("RequestType", incomingRequestType)
                            .ForContext("RequestBy", requestBy)
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", IncomingRequestMessage, true)
                            .ForContext("Response", response.Content, true)
                            .Information("[Outgoing] POST RO To Smart, RO Number: " + Receiving.ReceivingRefNo + "]");
                    }

                    resp = JsonConvert.DeserializeObject<JsonOceanPostCreateSupplierGoodsReceiveNoteSimpleResponse>(response.Content);

                }

            }
            catch (Exception)
            {

                // A bare throw keeps the original stack trace, so callers see the underlying
                // RestSharp, JSON or database exception.
                throw;
            }
            return resp;
        }


        /// <summary>
        /// Builds a customer delivery order from the a_delivery_order row with DeliveryOrderId.
        /// First it fetches the linked sales order from the remote service by the local order's
        /// RefNo. The header's customer, location, dates and amounts come from the first returned
        /// sales order. Each line takes its prices from the first remote line with the same stock
        /// code and its quantity from the local delivery detail. Local lines with no matching stock
        /// code are dropped. If the delivery order is missing or no sales order comes back, an
        /// empty order is still posted.
        /// </summary>
        public static async Task<JsonOceanPostCreateCustomerDeliveryOrderSimpleResponse> CreateCustomerDeliveryOrders(int userId, string username, int compId, bool enableDebugMode, int DeliveryOrderId, LogHelper Logger)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            CustomerDeliveryOrderSimple CD = new CustomerDeliveryOrderSimple();
            JsonOceanPostCreateCustomerDeliveryOrderSimple result = new JsonOceanPostCreateCustomerDeliveryOrderSimple();
            JsonOceanPostCreateCustomerDeliveryOrderSimpleResponse resp = new JsonOceanPostCreateCustomerDeliveryOrderSimpleResponse();
            JsonOceanGetCustomerSalesOrdersBody SO = new JsonOceanGetCustomerSalesOrdersBody();
            RestRequest restRequest;
            RestResponse response;

            try
            {

                a_delivery_order DO = await db.a_delivery_order.FindAsync(DeliveryOrderId);

                if (DO!=null)
                {

                    // RefNo is appended directly to the endpoint with no "?format=json", unlike
                    // the other requests. The call is synchronous, and the body is deserialized
                    // without checking the status code.
                    restRequest = new RestRequest(GetCustomerSalesOrdersSimpleEndPoint + DO.a_order.RefNo);
                    response = restClient.Execute(restRequest);

                    SO = JsonConvert.DeserializeObject<JsonOceanGetCustomerSalesOrdersBody>(response.Content);

                    
                    if (SO.SalesOrders.Any())
                    {
                        // The sequence is worked out as in the goods receive note: null gives 1,
                        // and otherwise PostedCount + 1, padded to numberFormat. For example,
                        // DeliveryRefNo "DO55" with sequence "002" gives the ID "DO55002".
                        int? seqNo = DO.PostedCount == null ? 1 : DO.PostedCount == null ? null : DO.PostedCount + 1;
                        string lastSeq = seqNo.ToString().PadLeft(numberFormat, '0');

                        // Only the first sales order is used, even if the service returns several.
                        var RefSO = SO.SalesOrders.FirstOrDefault().DocumentHeader;
                        var RefSOD = SO.SalesOrders.FirstOrDefault().DocumentDetails;

                        CD.DocumentHeader.AcCusDeliveryOrderMID = DO.DeliveryRefNo + lastSeq;
                        CD.DocumentHeader.AcCustomerID = RefSO.AcCustomerID;
                        CD.DocumentHeader.AcLocationID = RefSO.AcLocationID;
                        // The dates come from the sales order, not from the time of posting as in
                        // the goods receive note.
                        CD.DocumentHeader.DocumentDate = RefSO.DocumentDate;
                        CD.DocumentHeader.DeliveryDate = RefSO.DeliveryDate;
                        // The header totals are copied from the sales order as they are, not
                        // worked out again from delivered quantities, so a partial delivery still
                        // carries the full order amounts.
                        CD.DocumentHeader.DocumentNetAmount = RefSO.DocumentNetAmount;
                        CD.DocumentHeader.DocumentCentBalance = RefSO.DocumentCentBalance;
                        CD.DocumentHeader.DocumentFinalAmount = RefSO.DocumentFinalAmount;

                        
                        foreach (var detail in DO.a_delivery_order_detail)
                        {
                            // The match is on stock code only. If the sales order has two lines
                            // with the same code, the first one supplies prices for every local
                            // line of that item.
                            AcCusSalesOrderD RefDetail = RefSOD.FirstOrDefault(x => x.AcStockID == detail.a_item_master.Code);
                            if (RefDetail!=null)
                            {
                                // ItemNo comes from the first active local order detail with the
                                // same ItemMasterId, so one must exist, or reading LineNo on null
                                // throws. The Match fields are set to "N", empty and 0, so no link
                                // to a matched document is sent. ItemGrossTotal and ItemTotalPrice
                                // are the sales order line's values, not scaled by the delivered
                                // quantity.
                                AcCusDeliveryOrderDSimple CDD = new AcCusDeliveryOrderDSimple()
                                {
                                    AcCusDeliveryOrderMID = DO.DeliveryRefNo + lastSeq,
                                    ItemNo = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == detail.ItemMasterId).LineNo,
                                    AcStockID = RefDetail.AcStockID,
                                    AcStockUOMID = RefDetail.AcStockUOMID,
                                    ItemUnitPrice = RefDetail.ItemUnitPrice,
                                    ItemQuantity = (double)detail.Qty,
                                    ItemGrossTotal = RefDetail.ItemGrossTotal,
                                    ItemDiscountAmount = RefDetail.ItemDiscountAmount,
                                    ItemTotalPrice= RefDetail.ItemTotalPrice,
                                    ItemRemark1= RefDetail.ItemRemark1,
                                    MatchIsActive = "N",
                                    MatchType = "",
                                    MatchDocumentNo = "",
                                    MatchItemNo = 0
                                };

                                CD.DocumentDetails.Add(CDD);
                            }
                        }

                    }

                }

                // This assignment runs even when the delivery order or sales order was not found,
                // so an empty order is posted.
                result.CustomerDeliveryOrder = CD;
                string jsonString = JsonConvert.SerializeObject(result);

                restRequest = new RestRequest(PostCreateCustomerDeliveryOrderSimpleEndPoint + "?format=json", Method.Post);
                restRequest.AddJsonBody(jsonString);

                // The earlier response variable is reused for the POST result.
                response = await restClient.ExecuteAsync(restRequest);

                string incomingRequestType = "Outgoing";
                string requestBy = "Smart";
                var IncomingRequestMessage = new
                {
                    ClientIp = Logger.ClientIP?.ToString(),
                    RequestMethod = restRequest.Method,
                    RequestEndpoint = restRequest.Resource,
                    RequestParam = restRequest.Parameters
                            .Where(s => s.Type == ParameterType.HttpHeader)
                            .Select(s => $"{s.Name}={s.Value}")
                            .DefaultIfEmpty("")
                            .Aggregate((current, next) => $"{current}&{next}"),
                    RequestBody = restRequest.Parameters
                            .Where(s => s.Type == ParameterType.RequestBody)
                            .ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    JsonData = jsonString
                };

                // As with the receive note, debug mode writes one entry before the status check
                // and a second one with the response.
                if (enableDebugMode)
                {

                    Serilog.Log
                        .ForContext("RequestType", incomingRequestType)
                        .ForContext("RequestBy", requestBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", IncomingRequestMessage, true)
                        .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                }


                // As with the receive note, both branches deserialize the body the same way, so
                // the returned object is the only signal of acceptance, and it is null when the
                // body is empty.
                if (response.StatusCode == HttpStatusCode.OK)
                {

                    if (enableDebugMode)
                    {

                        Serilog.Log
                            .ForContext("RequestType", incomingRequestType)
                            .ForContext("RequestBy", requestBy)
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", IncomingRequestMessage, true)
                            .ForContext("Response", response.Content, true)
                            .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                    }

                    resp = JsonConvert.DeserializeObject<JsonOceanPostCreateCustomerDeliveryOrderSimpleResponse>(response.Content);


                }
                else
                {
                    if (enableDebugMode)
                    {

                        Serilog.Log
                            .ForContext("RequestType", incomingRequestType)
                            .ForContext("RequestBy", requestBy)
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", IncomingRequestMessage, true)
                            .ForContext("Response", response.Content, true)
                            .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                    }

                    resp = JsonConvert.DeserializeObject<JsonOceanPostCreateCustomerDeliveryOrderSimpleResponse>(response.Content);

                }

            }
            catch (Exception)
            {

                // A bare throw rethrows the original exception, with its stack trace, from the
                // lookup, either call or the JSON parsing.
                throw;
            }
            return resp;
        }


    }
}
