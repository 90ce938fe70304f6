/*
 * Builds customer invoices, stock adjustments and supplier goods return notes from local records
 * and posts them as JSON to the remote service through the shared restClient. Each static method
 * opens its own CyrivelDataEntities context and loads one record by id. It maps that record and
 * its child rows into a request object, serializes it and POSTs it to an endpoint field of the
 * partial class. The invoice path first GETs the matching sales order from the same service and
 * copies its header and prices. After each POST, a request summary is written to Serilog when
 * debug mode is on, and the response body is deserialized and returned whatever the status code.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics;
using Serilog;
using Cyrivel.Data.Model;
using RestSharp;

namespace Cyrivel.Core.V1.Logics.Integration.OCEAN

{
    public partial class SmartApi
    {
        /// <summary>
        /// Sends one delivery order as a customer invoice, priced from the first sales order the
        /// service returns for the order's RefNo, and returns the service's parsed reply. userId
        /// and compId are not read in this method.
        /// </summary>
        public static async Task<JsonDataClass.Ocean.JsonOceanPostCreateCustomerInvoiceResponse> CreateCustomerInvoiceSimple(int userId, string username, int compId, bool enableDebugMode, 
            int DeliveryOrderId, Cyrivel.Core.Helpers.LogHelper Logger)
        {
            // Each call gets a fresh context, so FindAsync below reads from the database rather
            // than from an earlier call's cache.
            var db = new CyrivelDataEntities();

            var CI = new JsonDataClass.Ocean.CustomerInvoice();
            var CIMaster = new JsonDataClass.Ocean.JsonOceanGetCustomerInvoicesBody();

            var result = new JsonDataClass.Ocean.JsonOceanPostCreateCustomerInvoice();
            var resultObj = new JsonDataClass.Ocean.JsonOceanPostCreateCustomerInvoiceResponse();

            // Holds the remote sales orders; the local delivery order supplies only the
            // quantities, the item codes to match and the line numbers.
            JsonDataClass.Ocean.JsonOceanGetCustomerSalesOrdersBody soList = new JsonDataClass.Ocean.JsonOceanGetCustomerSalesOrdersBody();
            RestSharp.RestRequest restRequest;
            RestSharp.RestResponse response;

            try
            {
                // FindAsync looks up by primary key; a missing id yields null and skips all
                // mapping, but the request is still built and posted.
                var DO = await db.a_delivery_order.FindAsync(DeliveryOrderId);

                if (DO != null)
                {
                    // The order's RefNo is appended straight to the endpoint path, so the remote
                    // sales order must be keyed by the same reference. This call is synchronous,
                    // unlike the POST further down.
                    restRequest = new RestSharp.RestRequest(GetCustomerSalesOrdersSimpleEndPoint + DO.a_order.RefNo, RestSharp.Method.Get);
                    response = restClient.Execute(restRequest);

                    soList = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDataClass.Ocean.JsonOceanGetCustomerSalesOrdersBody>(response.Content);

                    // With no sales orders returned, the invoice keeps its default header and
                    // details and is posted in that form.
                    if (soList.SalesOrders.Any())
                    {
                        // The invoice id suffix is the stored posted count plus one, left-padded
                        // to numberFormat digits. For example, a null PostedCount gives 1, which
                        // pads to "001" at a width of 3, so DO "DO100" becomes "DO100001".
                        // PostedCount is not written back here, so a second call sees the same
                        // count and builds the same id.
                        var postedCount = (DO.PostedCount ?? 0) + 1;
                        var number = postedCount.ToString().PadLeft(numberFormat, '0');

                        // Only the first sales order is used, even if the lookup returns several.
                        var soMaster = soList.SalesOrders.FirstOrDefault().DocumentHeader;
                        var soDetails = soList.SalesOrders.FirstOrDefault().DocumentDetails;

                        // Header totals come from the sales order as a whole, not from the
                        // delivered quantities, so a partial delivery still carries the full order
                        // amounts.
                        CI.DocumentHeader.AcCusInvoiceMID = DO.DeliveryRefNo + number;
                        CI.DocumentHeader.AcCustomerID = soMaster.AcCustomerID;
                        CI.DocumentHeader.AcLocationID = soMaster.AcLocationID;
                        CI.DocumentHeader.DocumentDate = soMaster.DocumentDate;

                        CI.DocumentHeader.DocumentNetAmount = soMaster.DocumentNetAmount;
                        CI.DocumentHeader.DocumentCentBalance = soMaster.DocumentCentBalance;
                        CI.DocumentHeader.DocumentFinalAmount = soMaster.DocumentFinalAmount;
                        CI.DocumentHeader.DocumentRemark = soMaster.DocumentRemark;

                        // One invoice line is built per delivery detail that has a matching sales
                        // order line; delivery details with no match are dropped silently.
                        foreach (var detail in DO.a_delivery_order_detail)
                        {
                            // Lines are matched by stock id against the item master code. If the
                            // sales order lists the same code twice, only the first line is used.
                            var soDetail = soDetails.FirstOrDefault(x => x.AcStockID == detail.a_item_master.Code);

                            if(soDetail != null)
                            {
                                // The quantity is the delivered Qty, while unit price, gross,
                                // discount and total are copied unchanged from the sales order
                                // line. ItemNo is the LineNo of the active local order detail for
                                // the same item master.
                                var poDetailInvoice = new JsonDataClass.Ocean.AcCusInvoiceD
                                {
                                    AcCusInvoiceMID = DO.DeliveryRefNo + number,
                                    AcStockID = soDetail.AcStockID,
                                    AcStockUOMID = soDetail.AcStockUOMID,
                                    ItemNo = DO.a_order.a_order_detail.FirstOrDefault(x => x.IsActive == true && x.ItemMasterId == detail.ItemMasterId).LineNo,
                                    ItemQuantity = (double)detail.Qty,
                                    ItemUnitPrice = soDetail.ItemUnitPrice,
                                    ItemGrossTotal = soDetail.ItemGrossTotal,
                                    ItemDiscountAmount = soDetail.ItemDiscountAmount,
                                    ItemTotalPrice = soDetail.ItemTotalPrice,
                                    ItemRemark1 = soDetail.ItemRemark1,
                                    MatchIsActive = "N",
                                    MatchType = "",
                                    MatchDocumentNo = "",
                                    MatchItemNo = 0
                                };

                                // Lines are added in delivery-detail order, not sorted by ItemNo.
                                CI.DocumentDetails.Add(poDetailInvoice);
                            }                           
                        }

                        // specific getfreeitem
                        if (soDetails.Any(x => string.Equals(x.AcStockID, "voucher", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Every sales order line whose stock id equals "voucher", ignoring
                            // case, is added as an extra invoice line, regardless of what was
                            // delivered.
                            var freeItemToPosts = soDetails
                                .Where(x => string.Equals(x.AcStockID, "voucher", StringComparison.OrdinalIgnoreCase)).ToList();

                            // Voucher line numbers continue after the highest LineNo across all
                            // local order details, active or not. This keeps them from colliding
                            // with the numbers copied from the order above.
                            int itemNo = DO.a_order.a_order_detail.OrderByDescending(x=> x.LineNo).FirstOrDefault().LineNo;

                            // Add all free items...
                            foreach (var freeItemToPost in freeItemToPosts)
                            {
                                // For example, a highest LineNo of 4 and two voucher lines gives
                                // ItemNo 5 and 6.
                                itemNo = itemNo + 1; // increment

                                // Voucher lines keep the sales order's own quantity and prices,
                                // since there is no local delivery row for them.
                                var soDetailInvoice = new JsonDataClass.Ocean.AcCusInvoiceD
                                {
                                    AcCusInvoiceMID = DO.DeliveryRefNo + number,
                                    AcStockID = freeItemToPost.AcStockID,
                                    AcStockUOMID = freeItemToPost.AcStockUOMID,
                                    ItemNo = itemNo,
                                    ItemQuantity = (double)freeItemToPost.ItemQuantity,
                                    ItemUnitPrice = freeItemToPost.ItemUnitPrice,
                                    ItemGrossTotal = freeItemToPost.ItemGrossTotal,
                                    ItemDiscountAmount = freeItemToPost.ItemDiscountAmount,
                                    ItemTotalPrice = freeItemToPost.ItemTotalPrice,
                                    ItemRemark1 = freeItemToPost.ItemRemark1,
                                    MatchIsActive = "N",
                                    MatchType = "",
                                    MatchDocumentNo = "",
                                    MatchItemNo = 0
                                };

                                CI.DocumentDetails.Add(soDetailInvoice);
                            }
                        }

                    }

                }

                // This point is reached on every path, including a missing delivery order or an
                // empty sales order list, so the POST always happens.
                result.CustomerInvoice = CI;

                // The body is serialized here so the same string can be logged below as JsonBody.
                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(result);

                restRequest = new RestSharp.RestRequest(PostCreateCustomerInvoiceEndPoint + "?format=json", RestSharp.Method.Post);
                restRequest.AddJsonBody(jsonString);
                response = await restClient.ExecuteAsync(restRequest);

                var reqType = "Outgoing";
                var reqBy = "Smart";

                // This summary is only used for logging. DefaultIfEmpty("") lets Aggregate run
                // when there are no query-string parameters, where it would otherwise throw on an
                // empty sequence. One parameter gives "format=json", and two give "a=1&b=2".
                // ToDictionary throws if two headers share a name.
                var Message = new
                {
                    SourceIP = Logger.ClientIP?.ToString(),
                    RequestType = restRequest.Method,
                    Resource = restRequest.Resource,
                    Params = restRequest.Parameters.Where(s => s.Type == RestSharp.ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => current + "&" + next),
                    Headers = restRequest.Parameters.Where(s => s.Type == RestSharp.ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    JsonBody = jsonString,
                };

                // The request is logged before the status check, so with debug on, a successful
                // call writes two entries: this one and the one with the response.
                if (enableDebugMode == true)
                {
                    Log.ForContext("RequestType", reqType)
                       .ForContext("RequestBy", reqBy)
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", Message, destructureObjects: true)
                       .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                }

                // Both branches log the response body and deserialize it into the same type, so a
                // non-OK reply is returned to the caller as a normal result rather than raised.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    if (enableDebugMode == true)
                    {
                        Log.ForContext("RequestType", reqType)
                        .ForContext("RequestBy", reqBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", Message, destructureObjects: true)
                        .ForContext("Response", response.Content, destructureObjects: true)
                        .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                    }

                    resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDataClass.Ocean.JsonOceanPostCreateCustomerInvoiceResponse>(response.Content);
                    
                }
                else
                {
                    if (enableDebugMode == true)
                    {
                        Log.ForContext("RequestType", reqType)
                        .ForContext("RequestBy", reqBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", Message, destructureObjects: true)
                        .ForContext("Response", response.Content, destructureObjects: true)
                        .Information("[Outgoing] POST DO To Smart, DO Number: " + DO.DeliveryRefNo + "]");
                    }

                    resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDataClass.Ocean.JsonOceanPostCreateCustomerInvoiceResponse>(response.Content);
                }


            }

            catch (Exception)
            {
                // Rethrowing with a bare throw keeps the original stack trace; no cleanup or
                // translation is done here.
                throw;
            }

            return resultObj;

        }

        /// <summary>
        /// Sends one adjustment as a stock adjustment document and returns the parsed reply. It is
        /// mapped only when the adjustment is active, approved, not rejected and not cancelled.
        /// </summary>
        public static async Task<JsonDataClass.Ocean.JsonOceanPostCreateStockAdjustmentSimpleResponse> CreateStockAdjustmentSimple(int userId, string username, int compId, bool enableDebugMode,
            int AdjustmentId, Cyrivel.Core.Helpers.LogHelper Logger)
        {
            var db = new CyrivelDataEntities();

            var SA = new JsonDataClass.Ocean.StockAdjustmentSimple();

            var result = new JsonDataClass.Ocean.JsonOceanPostCreateStockAdjustmentSimple();
            var resultObj = new JsonDataClass.Ocean.JsonOceanPostCreateStockAdjustmentSimpleResponse();

            try
            {
                // A missing id or a failed status check leaves SA in its default state, and it is
                // still posted below.
                var Adjustment = await db.a_adjustment.FindAsync(AdjustmentId);

                // All four flags must match exactly. Since these are compared with == true and ==
                // false, a nullable flag holding null fails the check just like a wrong value.
                if (Adjustment != null && 
                    Adjustment.IsActive == true &&
                    Adjustment.IsApproved == true &&
                    Adjustment.IsRejected == false &&
                    Adjustment.IsCancelled == false)
                {
                    SA.DocumentHeader.AcStockAdjustmentMID = Adjustment.RefNo;
                    SA.DocumentHeader.AcLocationID = Adjustment.a_warehouse.Code;
                    // The document date is the time of sending, not the adjustment's own date; the
                    // created and updated dates travel separately in the fields below.
                    SA.DocumentHeader.DocumentDate = DateTime.Now;

                    // Stored user ids are turned into user names through AclHelper for the create
                    // and edit fields.
                    SA.DocumentHeader.CreateBy = Cyrivel.Core.Helpers.AclHelper.GetUserName(Adjustment.CreatedBy);
                    SA.DocumentHeader.CreateDate = Adjustment.CreatedDate;
                    SA.DocumentHeader.EditBy = Cyrivel.Core.Helpers.AclHelper.GetUserName(Adjustment.UpdatedBy);
                    SA.DocumentHeader.EditDate = Adjustment.UpdatedDate;
                    SA.DocumentHeader.Stamp = 0;


                    // Each serial row becomes its own detail line, with no grouping by item. Each
                    // line gets a new GUID as its id, so posting the same adjustment twice yields
                    // different detail ids. QtyToAdjust.Value throws if any row has a null
                    // quantity.
                    SA.DocumentDetails = Adjustment.a_adjustment_serial.Select(s => new JsonDataClass.Ocean.AcStockAdjustmentDSimple
                        {
                            AcStockAdjustmentDID = Guid.NewGuid().ToString(),
                            AcStockAdjustmentMID = Adjustment.RefNo,
                            ItemNo = s.LineNo,
                            AcStockID = s.a_item_serial.a_item_master.Code,
                            AcStockUOMID = s.a_item_serial.a_item_uom.Code,
                            ItemQuantity = s.QtyToAdjust.Value,
                            ItemRemark1 = s.Remark
                        }).ToList();
                }
                   

                // This runs whether or not the adjustment passed the checks above.
                result.StockAdjustment = SA;

                // As in the invoice method, the serialized string is reused as the logged
                // JsonBody.
                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(result);

                var restRequest = new RestSharp.RestRequest(PostCreateStockAdjustmentSimpleEndPoint + "?format=json", RestSharp.Method.Post);
                restRequest.AddJsonBody(jsonString);
                var response = await restClient.ExecuteAsync(restRequest);

                var reqType = "Outgoing";
                var reqBy = "Smart";

                var Message = new
                {
                    SourceIP = Logger.ClientIP?.ToString(),
                    RequestType = restRequest.Method,
                    Resource = restRequest.Resource,
                    Params = restRequest.Parameters.Where(s => s.Type == RestSharp.ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => current + "&" + next),
                    Headers = restRequest.Parameters.Where(s => s.Type == RestSharp.ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    JsonBody = jsonString,
                };

                if (enableDebugMode == true)
                {
                    Log.ForContext("RequestType", reqType)
                       .ForContext("RequestBy", reqBy)
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", Message, destructureObjects: true)
                       .Information("[Outgoing] POST Adjustment To Smart, Adjustment Number: " + Adjustment.RefNo + "]");
                }

                // The status code affects only which branch runs; both deserialize the body as the
                // return value.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    if (enableDebugMode == true)
                    {
                        Log.ForContext("RequestType", reqType)
                        .ForContext("RequestBy", reqBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", Message, destructureObjects: true)
                        .ForContext("Response", response.Content, destructureObjects: true)
                        .Information("[Outgoing] POST Adjustment To Smart, Adjustment Number: " + Adjustment.RefNo + "]");
                    }

                    resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDataClass.Ocean.JsonOceanPostCreateStockAdjustmentSimpleResponse>(response.Content);

                }
                else
                {
                    if (enableDebugMode == true)
                    {
                        Log.ForContext("RequestType", reqType)
                        .ForContext("RequestBy", reqBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", Message, destructureObjects: true)
                        .ForContext("Response", response.Content, destructureObjects: true)
                        .Information("[Outgoing] POST Adjustment To Smart, Adjustment Number: " + Adjustment.RefNo + "]");
                    }

                    resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDataClass.Ocean.JsonOceanPostCreateStockAdjustmentSimpleResponse>(response.Content);
                }


            }

            catch (Exception)
            {
                // Exceptions from the database, the HTTP call or deserialization reach the caller
                // unchanged.
                throw;
            }

            return resultObj;

        }

        /// <summary>
        /// Sends an adjustment as a supplier goods return note and returns the parsed reply. Only
        /// adjustments whose type code is "GoodsReturn" are mapped, and approval, rejection and
        /// cancellation flags are not checked here.
        /// </summary>
        public static async Task<JsonDataClass.Ocean.JsonOceanPostCreateSupplierGoodsReturnNoteSimpleResponse> CreateSupplierGoodsReturnNoteSimple(int userId, string username, int compId, bool enableDebugMode,
            int AdjustmentId, Cyrivel.Core.Helpers.LogHelper Logger)
        {
            var db = new CyrivelDataEntities();

            var GRN = new JsonDataClass.Ocean.SupplierGoodsReturnNoteSimple();

            var result = new JsonDataClass.Ocean.JsonOceanPostCreateSupplierGoodsReturnNoteSimple();
            var resultObj = new JsonDataClass.Ocean.JsonOceanPostCreateSupplierGoodsReturnNoteSimpleResponse();

            try
            {
                // This counter is captured by the lambda below and incremented as ToList
                // enumerates the groups, so line numbers run 1, 2, 3 and so on in group order.
                var ItemNo = 1;
                var Adjustment = await db.a_adjustment.FindAsync(AdjustmentId);

                // The type code is compared case-sensitively; any other type, or a missing
                // adjustment, posts the default GRN.
                if (Adjustment != null && Adjustment.a_adjustment_type.Code == "GoodsReturn")
                {
                    GRN.DocumentHeader.AcSupGoodsReturnNoteMID = Adjustment.RefNo;
                    // The supplier id and reference number are fixed values, and all amounts are
                    // zero, so the note carries only quantities.
                    GRN.DocumentHeader.AcSupplierID = "VENDOR-RETURN";
                    GRN.DocumentHeader.AcLocationID = Adjustment.a_warehouse.Code;
                    GRN.DocumentHeader.DocumentDate = DateTime.Now;
                    GRN.DocumentHeader.IsConsignmentINStockOnly = "N";
                    GRN.DocumentHeader.DocumentNetAmount = 0;
                    GRN.DocumentHeader.DocumentCentBalance = 0;
                    GRN.DocumentHeader.DocumentFinalAmount = 0;
                    GRN.DocumentHeader.RefDocumentNo = "0";

                    // Serial rows are grouped by item master and UOM, so the note has one line per
                    // item and unit. For example, serial rows for the same item in the same unit
                    // with quantities 2 and 3 become one line with quantity 5. Sum over nullable
                    // values skips nulls and returns 0 when all are null, so .Value does not throw
                    // here.
                    GRN.DocumentDetails = Adjustment.a_adjustment_serial
                      .GroupBy(x => new { x.a_item_serial.ItemMasterId, x.a_item_serial.ItemUomId })
                      .Select(s => new JsonDataClass.Ocean.AcSupGoodsReturnNoteDSimple
                      {
                          AcSupGoodsReturnNoteMID = Adjustment.RefNo,
                          ItemNo = ItemNo++,
                          AcStockID = s.FirstOrDefault().a_item_serial.a_item_master.Code,
                          AcStockUOMID = s.FirstOrDefault().a_item_serial.a_item_uom.Code,
                          ItemQuantity = s.Sum(x => x.QtyToAdjust).Value,
                          ItemUnitPrice = 0,
                          ItemGrossTotal = 0,
                          ItemDiscountAmount = 0,
                          ItemTotalPrice = 0,
                          ItemRemark1 = s.FirstOrDefault().a_item_serial.a_item_master.Remark
                      }).ToList();
                }


                // Reached for every adjustment, matched or not, so a request is always sent.
                result.SupplierGoodsReturnNote = GRN;

                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(result);

                var restRequest = new RestSharp.RestRequest(PostCreateSupplierGoodsReturnNoteSimpleEndPoint + "?format=json", RestSharp.Method.Post);
                restRequest.AddJsonBody(jsonString);
                var response = await restClient.ExecuteAsync(restRequest);

                var reqType = "Outgoing";
                var reqBy = "Smart";

                var Message = new
                {
                    SourceIP = Logger.ClientIP?.ToString(),
                    RequestType = restRequest.Method,
                    Resource = restRequest.Resource,
                    Params = restRequest.Parameters.Where(s => s.Type == RestSharp.ParameterType.QueryString).Select(s => $"{s.Name}={s.Value}").DefaultIfEmpty("").Aggregate((current, next) => current + "&" + next),
                    Headers = restRequest.Parameters.Where(s => s.Type == RestSharp.ParameterType.HttpHeader).ToDictionary(s => s.Name, s => s.Value?.ToString()),
                    JsonBody = jsonString,
                };

                // The log message text is the same as in the stock adjustment method, so the two
                // kinds of post are told apart only by the logged resource.
                if (enableDebugMode == true)
                {
                    Log.ForContext("RequestType", reqType)
                       .ForContext("RequestBy", reqBy)
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", Message, destructureObjects: true)
                       .Information("[Outgoing] POST Adjustment To Smart, Adjustment Number: " + Adjustment.RefNo + "]");
                }

                // As above, a non-OK body is deserialized and returned rather than treated as an
                // error.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    if (enableDebugMode == true)
                    {
                        Log.ForContext("RequestType", reqType)
                        .ForContext("RequestBy", reqBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", Message, destructureObjects: true)
                        .ForContext("Response", response.Content, destructureObjects: true)
                        .Information("[Outgoing] POST Adjustment To Smart, Adjustment Number: " + Adjustment.RefNo + "]");
                    }

                    resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDataClass.Ocean.JsonOceanPostCreateSupplierGoodsReturnNoteSimpleResponse>(response.Content);

                }
                else
                {
                    if (enableDebugMode == true)
                    {
                        Log.ForContext("RequestType", reqType)
                        .ForContext("RequestBy", reqBy)
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", Message, destructureObjects: true)
                        .ForContext("Response", response.Content, destructureObjects: true)
                        .Information("[Outgoing] POST Adjustment To Smart, Adjustment Number: " + Adjustment.RefNo + "]");
                    }

                    resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDataClass.Ocean.JsonOceanPostCreateSupplierGoodsReturnNoteSimpleResponse>(response.Content);
                }


            }

            catch (Exception)
            {
                // The bare rethrow keeps the stack trace; nothing here is logged or cleaned up.
                throw;
            }

            // Whatever the service returned is handed back, whether it reports success or failure.
            return resultObj;
        }

    }
}
