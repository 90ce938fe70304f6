using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.PRILENOR;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DeliveryOrder = JsonDataClass.PRILENOR.DeliveryOrder;

namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
    using Cyrivel.Core.Helpers;
    using JsonDataClass.PRILENOR;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;

    public partial class PetabytesApi
    {
        #region Delivery Order

        /// <summary>
        /// Creates one delivery order per entry in items.Orders. Every entry is handled inside a
        /// single database transaction, so a failed check on any entry rolls back the orders
        /// already saved for earlier entries in the same request. An empty Orders list still
        /// commits and reports success.
        /// </summary>
        public static async Task<JsonResponse<JsonPostDeliveryOrderBody>> CreateDeliveryOrder(JsonPostDeliveryOrderBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            JsonResponse<JsonPostDeliveryOrderBody> response = new JsonResponse<JsonPostDeliveryOrderBody>();

            if (items != null)
            {
                using (var context = new CyrivelDataEntities())
                {
                    // SaveChanges is called several times below so that generated ids become
                    // available, but nothing is committed until transaction.Commit after the loop.
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        try
                        {
                            foreach (var item in items.Orders)
                            {
                                if (string.IsNullOrEmpty(item.RefNo))
                                {
                                    // Each failed check rolls back the whole request and returns
                                    // at once. Later entries are never examined.
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = "";
                                    response.Message = "Reference Number is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                if (item.TripID <= 0)
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Trip ID is missing or invalid.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                if (string.IsNullOrEmpty(item.EntityCode))
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Entity Code is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                if (string.IsNullOrEmpty(item.WarehouseCode))
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Warehouse Code is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                var warehouse = context.a_warehouse.FirstOrDefault(s => s.Code == item.WarehouseCode && s.IsActive == true);
                                if (warehouse == null)
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Warehouse is invalid.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                // Only an order that is active, already picked and whose
                                // IntegrationKey equals the TripID can receive a delivery order.
                                var order = context.a_order.FirstOrDefault(s => s.RefNo == item.RefNo && s.IntegrationKey == item.TripID && s.IsPicked == true && s.IsActive == true);
                                if (order == null)
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Invalid Reference Number or Trip Id for " + item.RefNo;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                // Any existing delivery order on the order blocks a new one. The
                                // navigation is read without filters, so this includes inactive or
                                // cancelled delivery orders.
                                var check_is_picked = order.a_delivery_order.FirstOrDefault();
                                if (check_is_picked != null)
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Delivery Order for " + item.RefNo + " already exist!";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                var prefix_delivery = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DELIVERY_PREFIX_REF_NO, null, null, null, null);
                                var suffix_delivery = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DELIVERY_SUFFIX_REF_NO, null, null, null, null);
                                DateTime current_date = DateTime.Now;
                                // Every 'c' or 'C' in the suffix parameter sets the width of the
                                // monthly counter, and the suffix without those letters becomes
                                // the DateTime format. For example, prefix "DO" with suffix
                                // "yyMMcccc" gives a counter width of 4 and the format "yyMM". The
                                // 12th delivery order of the month then ends in "0012", right
                                // after the two-digit year and month.
                                int count_str = suffix_delivery.ToLower().Count(s => s == 'c');
                                suffix_delivery = Regex.Replace(suffix_delivery, @"[Cc]", string.Empty);
                                string date = current_date.ToString(suffix_delivery);
                                // The count covers every delivery order created this month,
                                // whatever its active or cancelled state. It runs inside the open
                                // transaction, so orders saved earlier in this request are counted
                                // too, and two entries in one request get consecutive numbers.
                                int monthly_count = context.a_delivery_order.Where(s => s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month).Count() + 1;
                                // PadLeft never truncates. A count wider than the number of 'c'
                                // letters is kept in full, and with no 'c' at all the number is
                                // not padded.
                                string monthly_padded = monthly_count.ToString().PadLeft(count_str, '0');
                                string doRefNo = prefix_delivery + date + monthly_padded;

                                var _delivery_order = new a_delivery_order
                                {
                                    OrderId = order.OrderId,
                                    DeliveryRefNo = doRefNo,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now
                                };

                                context.a_delivery_order.Add(_delivery_order);
                                // This save is needed here so that DeliveryOrderId is generated
                                // before the detail rows below reference it.
                                context.SaveChanges();

                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Delivery Order[" + _delivery_order.DeliveryRefNo + "] successfully created!", null);

                                var picking = context.a_picking.FirstOrDefault(s => s.OrderId == order.OrderId && s.IsActive == true);
                                // picking is used without a null check. The order is required to
                                // have an active picking row.
                                if (picking.Transporter != item.Transporter)
                                {
                                    picking.Transporter = item.Transporter;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Transporter for Order[" + order.RefNo + "] updated!", null);
                                }
                                picking.IsIssuedDO = true;
                                picking.UpdatedBy = userId;
                                picking.UpdatedDate = DateTime.Now;
                                picking.IssuedDOBy = userId;
                                picking.IssuedDODate = DateTime.Now;

                                order.IsIssuedDO = true;
                                order.UpdatedBy = userId;
                                order.UpdatedDate = DateTime.Now;
                                order.IssuedDOBy = userId;
                                order.IssuedDODate = DateTime.Now;

                                context.SaveChanges();

                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Picking Order[" + picking.RefNo + "] is issued!", null);

                                foreach (var picking_detail in picking.a_picking_detail)
                                {
                                    // The issued quantity on both the picking detail and the order
                                    // detail is taken from PickedQty. The delivery order detail
                                    // below takes its Qty from the order detail's Qty instead.
                                    picking_detail.IssuedDOQty = picking_detail.PickedQty;
                                    picking_detail.UpdatedBy = userId;
                                    picking_detail.UpdatedDate = DateTime.Now;

                                    picking_detail.a_order_detail.IssuedDOQty = picking_detail.PickedQty;
                                    picking_detail.a_order_detail.UpdatedBy = userId;
                                    picking_detail.a_order_detail.UpdatedDate = DateTime.Now;

                                    a_delivery_order_detail _delivery_order_detail = new a_delivery_order_detail
                                    {
                                        DeliveryOrderId = _delivery_order.DeliveryOrderId,
                                        ItemMasterId = picking_detail.a_order_detail.ItemMasterId,
                                        ItemUomId = picking_detail.a_order_detail.ItemUomId,
                                        Qty = picking_detail.a_order_detail.Qty
                                    };

                                    context.a_delivery_order_detail.Add(_delivery_order_detail);
                                    // This save is needed here so that DeliveryOrderDetailId
                                    // exists before the serial rows below reference it.
                                    context.SaveChanges();

                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "IssuedDOQty for Picking Order Detail[" + picking.RefNo + "] updated!", null);
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Delivery Order Detail[" + _delivery_order.DeliveryRefNo + "] successfully created!", null);

                                    foreach (var serial in picking_detail.a_picking_serial)
                                    {
                                        a_delivery_order_serial _delivery_order_serial = new a_delivery_order_serial
                                        {
                                            DeliveryOrderDetailId = _delivery_order_detail.DeliveryOrderDetailId,
                                            PickingSerialId = serial.PickingSerialId,
                                        };

                                        // Each picked serial is set to "Active" and flagged as
                                        // issued on the delivery order.
                                        serial.Container = "Active";
                                        serial.IsIssuedDO = true;

                                        context.a_delivery_order_serial.Add(_delivery_order_serial);

                                        context.SaveChanges();

                                        Logger.Log(compId, "PrilenorPetabytesApiAccess", "Delivery Order Serial[" + _delivery_order.DeliveryRefNo + "] successfully created!", null);
                                    }
                                }
                            }

                            transaction.Commit();
                            response.Success = true;
                            response.Message = "Delivery Order created successfully.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                            return response;
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            response.Success = false;
                            // The full exception text, including the stack trace, goes into the
                            // log only; the caller gets a general Message.
                            response.Message = "An error occurred while processing the request.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex?.ToString(), null);
                            return response;
                        }
                    }
                }
            }
            else
            {
                response.Success = false;
                response.Message = "Input Json Body is empty!";
                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                return response;
            }
        }

        /// <summary>
        /// Cancels the active delivery order that matches each entry's RefNo and TripID. All
        /// entries share one transaction, so any refusal rolls back cancellations already made for
        /// earlier entries.
        /// </summary>
        public static async Task<JsonResponse<JsonDeleteDeliveryOrderBody>> CancelDeliveryOrder(JsonDeleteDeliveryOrderBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            JsonResponse<JsonDeleteDeliveryOrderBody> response = new JsonResponse<JsonDeleteDeliveryOrderBody>();

            if (items != null)
            {
                using (var context = new CyrivelDataEntities())
                {
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        try
                        {
                            foreach (var item in items.Orders)
                            {
                                if (string.IsNullOrEmpty(item.RefNo))
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = "";
                                    response.Message = "Reference Number is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                if (item.TripID <= 0)
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Trip ID is missing or invalid.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                var delivery_order = context.a_delivery_order.FirstOrDefault(r => r.a_order.RefNo == item.RefNo && r.a_order.IntegrationKey == item.TripID && r.IsActive == true);

                                if (delivery_order != null)
                                {
                                    // Cancellation is allowed only while the delivery order is
                                    // neither issued nor closed, and only if none of its serials
                                    // has an item serial already marked IsIssued. Every other case
                                    // falls through to the refusal below.
                                    if (delivery_order.IsIssued == false && delivery_order.IsClosed == false)
                                    {
                                        var serials = delivery_order.a_delivery_order_detail.SelectMany(d => d.a_delivery_order_serial).Where(s => s.a_picking_serial.a_item_serial.IsIssued);

                                        if (!serials.Any())
                                        {
                                            delivery_order.IsActive = false;
                                            delivery_order.IsCancelled = true;
                                            delivery_order.CancelledBy = userId;
                                            delivery_order.CancelledDate = DateTime.Now;

                                            context.SaveChanges();

                                            response.Success = true;
                                            response.Message = "Delivery Order[" + item.RefNo + "] successfully cancelled.";
                                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                            // continue skips the rollback that follows. The
                                            // cancellation stays pending until the commit after
                                            // the loop.
                                            continue;
                                        }
                                    }

                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Delivery Order already issued or closed, cant cancel";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }
                                else
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "No matching delivery order with trip id found.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }
                            }

                            transaction.Commit();
                            response.Success = true;
                            response.Message = "Delivery Orders cancelled successfully.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                            return response;
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            response.Success = false;
                            response.Message = "An error occurred while processing the request.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex?.ToString(), null);
                            return response;
                        }
                    }
                }
            }
            else
            {
                response.Success = false;
                response.Message = "Input Json Body is empty!";
                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                return response;
            }
        }

        // Older version of PostDispatchDeliveryOrders (PetabytesApi.PostDispatchDeliveryOrders.cs); it needs tables this model lacks.
#if OTHER_MODEL_VERSION
        /// <summary>
        /// Sends the serials of each listed order to the external service as one delivery order,
        /// then marks the matching local delivery order as proceeded. It returns null, not a
        /// response object, when no order numbers are given.
        /// </summary>
        public static async Task<JsonResponse<JsonPutDeliveryOrderBody>> UpdatePetabytesDeliverySerial(
    List<string> orderNos,
    int userId,
    string username,
    int compId,
    bool enableDebugMode,
    LogHelper Logger)
        {
            if (orderNos == null || orderNos.Count == 0)
            {
                Logger.Log(compId, "DebugLogAccess", "UpdatePetabytesDeliverySerial - Order numbers are missing!", null);
                return null;
            }

            var response = new JsonResponse<JsonPutDeliveryOrderBody>();

            try
            {
                using (var context = new CyrivelDataEntities())
                {
                    // Only active item serials whose picking belongs to one of the listed order
                    // RefNos are selected. Orders without such serials produce no request.
                    var serials = context.a_item_serial
                        .Where(s => orderNos.Contains(s.a_picking_serial.a_picking.a_order.RefNo) && s.IsActive)
                        .ToList();

                    // Serials are grouped by order, so one HTTP post is made per order.
                    var result = from s in serials
                                 group s by s.a_picking_serial.a_picking.a_order;

                    foreach (var group in result)
                    {
                        dynamic dync = new ExpandoObject();
                        dync.compId = compId;
                        dync.cloudId = StandardHelper.GetSystemParameter<int>(compId, SystemParameter.CLOUD_CREDENTIAL_KEY, null, null, null, null);
                        dync.expiry = StandardHelper.GetSystemParameter<double>(compId, SystemParameter.CLOUD_EXPIRY_TIME, null, null, null, null);

                        // A random value is appended to the key string, so the barcode and its
                        // encrypted form differ on every call, even for the same company settings.
                        Random random = new Random();
                        int randomValue = random.Next();

                        dync.keyString = dync.compId + "+" + dync.cloudId + "|" + dync.expiry + randomValue;

                        string barcode = FIAPI.GenerateBarcode(dync.keyString);
                        var encrypted_barcode = StandardHelper.Encrypt(barcode);

                        // FirstOrDefault is dereferenced directly here, so each grouped order is
                        // expected to have a delivery order. A DeliveryId of 0 skips the post for
                        // this order only, and the loop goes on.
                        if (group.Key.a_delivery_order.FirstOrDefault().DeliveryId == 0)
                        {
                            // The response is shared across groups, so a later successful group
                            // overwrites this failure. The returned result reflects the last group
                            // processed.
                            response.Success = false;
                            response.Message = "No matching Delivery Order found, check with Petabytes";
                            continue;
                        }

                        using (var httpClient = new HttpClient() { BaseAddress = new Uri(StandardConstant.PETABYTES_API_URL) })
                        {
                            // The JSON body is built by string concatenation, with values inserted
                            // without escaping. It opens the body, then the DO array with a single
                            // entry for this order, then its Serial array.
                            string jsonbody = "{\n\"Response\": {\n\"Body\": {\n\"i_barcode\": \"" + encrypted_barcode + "\",\n\"customer\": \"" + StandardConstant.CUSTOMER_SOLDAFEN + "\",\n\"DO\": [\n{\n\"delivery_id\": " + group.Key.a_delivery_order.FirstOrDefault()?.DeliveryId + ",\n\"Serial\":[ \n";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "Sending Payload: " + jsonbody, null);

                            var serialDetails = group.Select(v => new { v.ItemSerialId, v.Serial, v.EncodedEPC });
                            foreach (var serialDetail in serialDetails)
                            {
                                jsonbody += "{\n \"serial_no\": \"" + serialDetail.Serial + "\",\n \"epc_code\": \"" + serialDetail.EncodedEPC + "\"\n},";
                            }
                            // The comma after the last serial object is removed so the array is
                            // valid JSON. With no serials, only an empty array remains.
                            jsonbody = jsonbody.TrimEnd(',');

                            jsonbody += "]}\n]}}}";
                            // The call blocks on .Result inside this async method. The status code
                            // is only logged, and the code below runs whatever the status is.
                            HttpResponseMessage postResponse = httpClient.PostAsync("ems/civ/v5/DO/add", new StringContent(jsonbody, Encoding.UTF8, "application/json")).Result;

                            var postContent = postResponse.Content.ReadAsStringAsync();
                            dynamic respnse = JsonConvert.DeserializeObject(postContent.Result);
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "Response StatusCode: " + postResponse.StatusCode + ", Content: " + postResponse.Content.ReadAsStringAsync().Result, null);

                            try
                            {
                                // The local delivery order is found by the DeliveryRefNo the
                                // service returns. If that field is missing or the body is not the
                                // expected JSON, the inner catch logs the error and moves to the
                                // next group.
                                string _doRefNo = respnse.Response.Body.DeliveryRefNo;
                                // Only active, uncancelled delivery orders whose first detail has
                                // at least one serial are updated.
                                var entities = context.a_delivery_order.Where(w => w.IsActive == true && w.IsCancelled == false && w.DeliveryRefNo == _doRefNo && w.a_delivery_order_detail.Count > 0 && w.a_delivery_order_detail.FirstOrDefault().a_delivery_order_serial.Count > 0).ToList();

                                foreach (var entity in entities)
                                {
                                    entity.a_order.IsProceedToPetabytes = true;
                                    entity.a_order.UpdatedBy = userId;
                                    entity.a_order.UpdatedDate = DateTime.Now;

                                    foreach (var entity_detail in entity.a_delivery_order_detail)
                                    {
                                        foreach (var entity_serial in entity_detail.a_delivery_order_serial)
                                        {
                                            var entity_item_serial = entity_serial.a_picking_serial.a_item_serial;
                                            // The item serial is marked as proceeded to the
                                            // service. The order itself is flagged through
                                            // IsProceedToPetabytes above.
                                            entity_item_serial.Container = StandardConstant.SERIAL_PROCEED_TO_PETABYTES;
                                            entity_item_serial.UpdatedDate = DateTime.Now;
                                        }
                                    }
                                }

                                context.SaveChanges();
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "- Create DO Response - DO ENTITIES COUNT : [" + entities.Count + "] -", null);

                                response.Success = true;
                                response.Message = StandardConstant.SERIAL_PROCEED_TO_PETABYTES;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error : [" + ex?.ToString() + "]", null);
                                response.Success = false;
                                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                                continue;
                            }
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error: " + ex?.ToString(), null);
                response.Success = false;
                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                return response;
            }
        }
#endif
        #endregion Delivery Order

        #region Update Serial Status

        /// <summary>
        /// Applies status updates for serials of the active delivery order matching each entry's
        /// RefNo and TripID. All entries share one transaction, so one invalid serial or status
        /// rolls back every update in the request.
        /// </summary>
        public static async Task<JsonResponse<JsonPostSerialBody>> UpdateSerialStatus(JsonPostSerialBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            JsonResponse<JsonPostSerialBody> response = new JsonResponse<JsonPostSerialBody>();

            if (items != null)
            {
                using (var context = new CyrivelDataEntities())
                {
                    using (var transaction = context.Database.BeginTransaction())
                    {
                        try
                        {
                            foreach (var item in items.Orders)
                            {
                                if (string.IsNullOrEmpty(item.RefNo))
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = "";
                                    response.Message = "Reference Number is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                if (item.TripID <= 0)
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Trip ID is missing or invalid.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }

                                var delivery_order = context.a_delivery_order.FirstOrDefault(r => r.a_order.RefNo == item.RefNo && r.a_order.IntegrationKey == item.TripID && r.IsActive == true);

                                if (delivery_order != null)
                                {
                                    foreach (var detail in item.Details)
                                    {
                                        // The serial is matched by its serial number among this
                                        // delivery order's serials only. The same number on
                                        // another delivery order does not match.
                                        var serial = delivery_order.a_delivery_order_detail.SelectMany(d => d.a_delivery_order_serial)
                                                                                           .FirstOrDefault(s => s.a_picking_serial.a_item_serial.Serial == detail.Serial);

                                        if (serial == null)
                                        {
                                            transaction.Rollback();
                                            response.Success = false;
                                            response.Identifier = item.RefNo + ", " + detail.Serial;
                                            response.Message = "Invalid Serial";
                                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                            return response;
                                        }

                                        // A status that is null or the literal text "null" leaves
                                        // the serial unchanged. It is not treated as an error.
                                        if (detail.Status != null && detail.Status != "null")
                                        {
                                            // Only these four statuses are accepted, and the
                                            // status text is stored as-is in the picking serial's
                                            // Container. Any other value rolls back the whole
                                            // request.
                                            switch (detail.Status)
                                            {
                                                case "Delivered":
                                                case "Damaged":
                                                case "Rescheduled":
                                                case "Cancelled":

                                                    serial.a_picking_serial.Container = detail.Status;
                                                    serial.LoanBy = userId;
                                                    serial.LoanDate = DateTime.Now;

                                                    break;

                                                default:

                                                    transaction.Rollback();
                                                    response.Success = false;
                                                    response.Identifier = item.RefNo + ", " + detail.Serial;
                                                    response.Message = "Invalid Serial Status";
                                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                                    return response;
                                            }

                                            // The save happens inside the transaction and is still
                                            // rolled back if a later entry fails.
                                            context.SaveChanges();

                                            response.Success = true;
                                            response.Message = "Delivery Order Serial[" + detail.Serial + "] status successfully updated.";
                                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                        }
                                    }
                                }
                                else
                                {
                                    transaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "No matching delivery order found.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                                    return response;
                                }
                            }

                            transaction.Commit();
                            response.Success = true;
                            response.Message = "Delivery Order Serials updated successfully.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                            return response;
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            response.Success = false;
                            response.Message = "An error occurred while processing the request.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex?.ToString(), null);
                            return response;
                        }
                    }
                }
            }
            else
            {
                response.Success = false;
                response.Message = "Input Json Body is empty!";
                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                return response;
            }
        }

        // Older versions of Return and Disposal (PetabytesApi.ReturnAndDisposal.cs) and PostWriteOffOrders (PetabytesApi.PostWriteOffOrders.cs); they need tables this model lacks.
#if OTHER_MODEL_VERSION
        /// <summary>
        /// Sends returned serials to the service, one post per return order, then flags the
        /// affected return orders as proceeded. An empty or null id list returns an empty response
        /// without Success being set.
        /// </summary>
        public static async Task<JsonResponse<JsonPostReturnBody>> UpdatePetabytesReturnStatus(
    List<long> serialIds,
    int userId,
    string username,
    int compId,
    bool enableDebugMode,
    LogHelper Logger)
        {
            if (serialIds == null || serialIds.Count == 0)
            {
                var result = new JsonResponse<JsonPostReturnBody>();
                Logger.Log(compId, "DebugLogAccess", "UpdatePetabytesReturnStatus - Serial id are missing!", null);
                return result;
            }

            var response = new JsonResponse<JsonPostReturnBody>();

            try
            {
                using (var context = new CyrivelDataEntities())
                {
                    // Ids not present in a_item_serial are dropped. If none remain, an empty
                    // response is returned and no request is sent.
                    var validSerials = context.a_item_serial
                        .Where(w => serialIds.Contains(w.ItemSerialId))
                        .Select(w => w.ItemSerialId)
                        .ToList();

                    if (validSerials.Count == 0)
                    {
                        Logger.Log(compId, "DebugLogAccess", "UpdatePetabytesReturnStatus - No SerialId exist!", null);
                        return response;
                    }

                    // Only return serials whose item serial is still in the return container are
                    // picked up.
                    var entities = context.a_return_order_serial
                        .Where(r => validSerials.Contains(r.a_picking_serial.ItemSerialId)
                                 && r.a_picking_serial.a_item_serial.Container == StandardConstant.SERIAL_RETURN)
                        .ToList();
                    // This takes the first company row in the table, without filtering by compId.
                    // Its value is not used in the return request body below.
                    var encrypted_company_reg_no = StandardHelper.Encrypt(context.a_company.FirstOrDefault().RegNo);

                    var result = from r in entities
                                 group r by r.a_return_order_detail.a_return_order;

                    foreach (var group in result)
                    {
                        dynamic dync = new ExpandoObject();
                        dync.compId = compId;
                        dync.cloudId = StandardHelper.GetSystemParameter<int>(compId, SystemParameter.CLOUD_CREDENTIAL_KEY, null, null, null, null);
                        dync.expiry = StandardHelper.GetSystemParameter<double>(compId, SystemParameter.CLOUD_EXPIRY_TIME, null, null, null, null);

                        // Unlike the delivery request, no random value is appended here. The key
                        // string depends only on the company id and its two system parameters, for
                        // example "5+12|30".
                        dync.keyString = $"{dync.compId}+{dync.cloudId}|{dync.expiry}";

                        string barcode = FIAPI.GenerateBarcode(dync.keyString);
                        var encrypted_barcode = StandardHelper.Encrypt(barcode);

                        using (var httpClient = new HttpClient() { BaseAddress = new Uri(StandardConstant.PETABYTES_API_URL) })
                        {
                            string jsonbody = $"{{\n" +
                                              $"\"Response\":\n" +
                                              $"{{\n" +
                                              $"\"Body\":\n" +
                                              $"{{\n" +
                                              $"\"i_barcode\":\"{encrypted_barcode}\",\n" +
                                              $"\"customer\":\"{StandardConstant.CUSTOMER_SOLDAFEN}\",\n" +
                                              $"\"epc\":[\n";

                            // The serials sent come from each return order detail's serial list,
                            // not only from the filtered return serials above. Entries without an
                            // item serial are skipped.
                            var serialDetails = group
                                .SelectMany(rr => rr.a_return_order_detail.a_return_order_detail_serial
                                    .Where(serial => serial.a_delivery_order_serial.a_picking_serial.a_item_serial != null)
                                    .Select(serial => new
                                    {
                                        serial.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial,
                                        serial.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                        serial.a_delivery_order_serial.a_picking_serial.Container,
                                        DateString = serial.a_delivery_order_serial.a_picking_serial.Container == StandardConstant.SERIAL_ACTIVE && serial.a_delivery_order_serial.a_picking_serial.a_picking_serial_confirmation.FirstOrDefault() != null
                                                     ? serial.a_delivery_order_serial.a_picking_serial.a_picking_serial_confirmation.FirstOrDefault().DeliveredDate.ToString("yyyy-MM-dd HH:mm:ss")
                                                     : serial.EntryDate.ToString("yyyy-MM-dd HH:mm:ss")
                                    })
                                );

                            foreach (var serialDetail in serialDetails)
                            {
                                jsonbody += $"{{\n" +
                                            $"\"serial_no\":\"{serialDetail.Serial}\",\n" +
                                            $"\"epc_code\":\"{serialDetail.EncodedEPC}\",\n" +
                                            $"\"customer\": \"{StandardConstant.CUSTOMER_SOLDAFEN}\",\n" +
                                            $"\"return_status\":\"{serialDetail.Container}\",\n" +
                                            $"\"status_timestamp\":\"{serialDetail.DateString}\"\n}},";
                            }
                            jsonbody = jsonbody.TrimEnd(',');

                            // This closes the epc array, Body, Response and the outer object.
                            jsonbody += $"]}}}}}}";

                            // The HTTP status is logged. If the service rejects the request, the
                            // return orders are not flagged as proceeded for this group.
                            HttpResponseMessage postResponse = httpClient.PostAsync("ems/common/epc/update/rejects",
                                new StringContent(jsonbody, Encoding.UTF8, "application/json")).Result;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "Response StatusCode: " + postResponse.StatusCode + ", Content: " + postResponse.Content.ReadAsStringAsync().Result, null);
                            if (!postResponse.IsSuccessStatusCode)
                            {
                                response.Success = false;
                                response.Message = "Response StatusCode: " + postResponse.StatusCode;
                                continue;
                            }

                            try
                            {
                                // A return order is matched only through the first serial of its
                                // first detail. Return orders whose other serials are in serialIds
                                // but whose first one is not are not flagged.
                                var return_orders = context.a_return_order.Where(w => serialIds.Contains(w.a_return_order_detail.FirstOrDefault().a_return_order_detail_serial.FirstOrDefault().a_delivery_order_serial.a_picking_serial.ItemSerialId)
                                                                        && w.IsActive == true && w.IsCancelled == false
                                                                        && w.a_return_order_detail.Count > 0 && w.a_return_order_detail.FirstOrDefault().a_return_order_detail_serial.Count > 0).ToList();
                                foreach (var entity in return_orders)
                                {
                                    entity.IsProceedToPetabytes = true;
                                    entity.UpdatedBy = userId;
                                    entity.UpdatedDate = DateTime.Now;
                                }

                                context.SaveChanges();
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "- Create RO Response - RO ENTITIES COUNT : [" + return_orders.Count + "] -", null);

                                response.Success = true;
                                response.Message = StandardConstant.SERIAL_PROCEED_TO_PETABYTES;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error : [" + ex?.ToString() + "]", null);
                                response.Success = false;
                                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                                continue;
                            }
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error : [" + ex?.ToString() + "]", null);
                response.Success = false;
                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                return response;
            }
        }

        /// <summary>
        /// Sends disposed serials of the given disposal orders, one post per disposal order, then
        /// flags those orders and their picking serials as proceeded.
        /// </summary>
        public static async Task<JsonResponse<JsonPostDisposalBody>> UpdatePetabytesDisposalSerial(
    List<int> orderIds,
    int userId,
    string username,
    int compId,
    bool enableDebugMode,
    LogHelper Logger)
        {
            if (orderIds == null || orderIds.Count == 0)
            {
                var result = new JsonResponse<JsonPostDisposalBody>();
                Logger.Log(compId, "DebugLogAccess", "UpdatePetabytesDisposalSerial - Serial Id of Order are missing!", null);
                return result;
            }

            var response = new JsonResponse<JsonPostDisposalBody>();

            try
            {
                using (var context = new CyrivelDataEntities())
                {
                    // Only serials whose item serial is active, scanned, issued and in the
                    // disposed container are sent.
                    var entities = context.a_disposal_order_serial
                        .Where(w => orderIds.Contains(w.a_disposal_order_detail.a_disposal_order.OrderId)
                                 && w.a_picking_serial.a_item_serial.IsActive == true
                                 && w.a_picking_serial.a_item_serial.IsScan == true
                                 && w.a_picking_serial.a_item_serial.IsIssued == true
                                 && w.a_picking_serial.a_item_serial.Container == StandardConstant.SERIAL_DISPOSED).ToList();

                    var encrypted_company_reg_no = StandardHelper.Encrypt(context.a_company.FirstOrDefault().RegNo);

                    var result = from r in entities
                                 group r by r.a_disposal_order_detail.a_disposal_order;

                    foreach (var group in result)
                    {
                        dynamic dync = new ExpandoObject();
                        dync.compId = compId;
                        dync.cloudId = StandardHelper.GetSystemParameter<int>(compId, SystemParameter.CLOUD_CREDENTIAL_KEY, null, null, null, null);
                        dync.expiry = StandardHelper.GetSystemParameter<double>(compId, SystemParameter.CLOUD_EXPIRY_TIME, null, null, null, null);

                        dync.keyString = $"{dync.compId}+{dync.cloudId}|{dync.expiry}";

                        string barcode = FIAPI.GenerateBarcode(dync.keyString);
                        var encrypted_barcode = StandardHelper.Encrypt(barcode);

                        using (var httpClient = new HttpClient() { BaseAddress = new Uri(StandardConstant.PETABYTES_API_URL) })
                        {
                            string jsonbody = $"{{\n" +
                                              $"\"Response\":\n" +
                                              $"{{\n" +
                                              $"\"Body\":\n" +
                                              $"{{\n" +
                                              $"\"i_barcode\":\"{encrypted_barcode}\",\n" +
                                              $"\"customer\":\"{StandardConstant.CUSTOMER_SOLDAFEN}\",\n" +
                                              $"\"epc\":[\n";

                            foreach (var val in group)
                            {
                                // The per-serial "customer" field carries the encrypted company
                                // registration number, while the header "customer" carries the
                                // fixed customer constant.
                                jsonbody += $"{{\n" +
                                            $"\"serial_no\":\"" + val.a_picking_serial?.a_item_serial.Serial + "\",\n" +
                                            $"\"epc_code\":\"" + val.a_picking_serial?.a_item_serial.EncodedEPC + "\",\n" +
                                            $"\"customer\": \"" + encrypted_company_reg_no + "\",\n" +
                                            $"\"return_status\":\"" + val.a_picking_serial?.a_item_serial.Container + "\",\n" +
                                            $"\"status_timestamp\":\"" + val.EntryDate.ToString("yyyy-MM-dd HH:mm:ss") + "\"\n},";
                            }

                            jsonbody = jsonbody.TrimEnd(',');

                            jsonbody += $"]}}}}}}";

                            // The status code is logged. The flagging below runs only when it
                            // indicates success.
                            HttpResponseMessage postResponse = httpClient.PostAsync("ems/civ/v5/Rejects/epc/update/disposal",
                                new StringContent(jsonbody, Encoding.UTF8, "application/json")).Result;

                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "Response StatusCode: " + postResponse.StatusCode + ", Content: " + postResponse.Content.ReadAsStringAsync().Result, null);
                            if (!postResponse.IsSuccessStatusCode)
                            {
                                response.Success = false;
                                response.Message = "Response StatusCode: " + postResponse.StatusCode;
                                continue;
                            }

                            try
                            {
                                // Every listed disposal order that has serials is flagged,
                                // including serials filtered out of the request above. Because
                                // this runs once per group, orders are re-flagged for each group.
                                var disposal_orders = context.a_disposal_order.Where(w => orderIds.Contains(w.OrderId) && w.a_disposal_order_serial.Count > 0).ToList();
                                foreach (var entity in disposal_orders)
                                {
                                    entity.IsProceedToPetabytes = true;
                                    entity.UpdatedBy = userId;
                                    entity.UpdatedDate = DateTime.Now;

                                    foreach (var entity_serial in entity.a_disposal_order_serial)
                                    {
                                        entity_serial.a_picking_serial.ProceedToPetabytes = true;
                                        entity_serial.a_picking_serial.ProceedToPetabytesBy = userId;
                                        entity_serial.a_picking_serial.ProceedToPetabytesDate = DateTime.Now;
                                    }
                                }

                                context.SaveChanges();
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "- Create DO Response - DO ENTITIES COUNT : [" + disposal_orders.Count + "] -", null);

                                response.Success = true;
                                response.Message = StandardConstant.SERIAL_PROCEED_TO_PETABYTES;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error : [" + ex?.ToString() + "]", null);
                                response.Success = false;
                                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                                continue;
                            }
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error : [" + ex?.ToString() + "]", null);
                response.Success = false;
                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                return response;
            }
        }

        /// <summary>
        /// Same flow as the disposal sender, but for write-off orders, the write-off container and
        /// the write-off endpoint.
        /// </summary>
        public static async Task<JsonResponse<JsonPostWriteOffBody>> UpdatePetabytesWriteOffSerial(
    List<int> orderIds,
    int userId,
    string username,
    int compId,
    bool enableDebugMode,
    LogHelper Logger)
        {
            if (orderIds == null || orderIds.Count == 0)
            {
                var result = new JsonResponse<JsonPostWriteOffBody>();

                Logger.Log(compId, "DebugLogAccess", "UpdatePetabytesWriteOffSerial - Serial Id of Order are missing!", null);

                return result;
            }

            var response = new JsonResponse<JsonPostWriteOffBody>();

            try
            {
                using (var context = new CyrivelDataEntities())
                {
                    // Only serials whose item serial is active, scanned, issued and in the
                    // write-off container are sent.
                    var entities = context.a_write_off_order_serial
                        .Where(w => orderIds.Contains(w.a_write_off_order_detail.a_write_off_order.OrderId)
                                 && w.a_picking_serial.a_item_serial.IsActive == true
                                 && w.a_picking_serial.a_item_serial.IsScan == true
                                 && w.a_picking_serial.a_item_serial.IsIssued == true
                                 && w.a_picking_serial.a_item_serial.Container == StandardConstant.SERIAL_WRITE_OFF)
                        .ToList();

                    var encrypted_company_reg_no = StandardHelper.Encrypt(context.a_company.FirstOrDefault().RegNo);

                    var result = from r in entities
                                 group r by r.a_write_off_order_detail.a_write_off_order;

                    foreach (var group in result)
                    {
                        dynamic dync = new ExpandoObject();
                        dync.compId = compId;
                        dync.cloudId = StandardHelper.GetSystemParameter<int>(compId, SystemParameter.CLOUD_CREDENTIAL_KEY, null, null, null, null);
                        dync.expiry = StandardHelper.GetSystemParameter<double>(compId, SystemParameter.CLOUD_EXPIRY_TIME, null, null, null, null);

                        dync.keyString = $"{dync.compId}+{dync.cloudId}|{dync.expiry}";

                        string barcode = FIAPI.GenerateBarcode(dync.keyString);
                        var encrypted_barcode = StandardHelper.Encrypt(barcode);

                        using (var httpClient = new HttpClient() { BaseAddress = new Uri(StandardConstant.PETABYTES_API_URL) })
                        {
                            string jsonbody = $"{{\n" +
                                              $"\"Response\":\n" +
                                              $"{{\n" +
                                              $"\"Body\":\n" +
                                              $"{{\n" +
                                              $"\"i_barcode\":\"{encrypted_barcode}\",\n" +
                                              $"\"customer\":\"{StandardConstant.CUSTOMER_SOLDAFEN}\",\n" +
                                              $"\"epc\":[\n";

                            foreach (var val in group)
                            {
                                // The per-serial "customer" field carries the encrypted company
                                // registration number, while the header "customer" carries the
                                // fixed customer constant.
                                jsonbody += $"{{\n" +
                                            $"\"serial_no\":\"" + val.a_picking_serial?.a_item_serial.Serial + "\",\n" +
                                            $"\"epc_code\":\"" + val.a_picking_serial?.a_item_serial.EncodedEPC + "\",\n" +
                                            $"\"customer\": \"" + encrypted_company_reg_no + "\",\n" +
                                            $"\"return_status\":\"" + val.a_picking_serial?.a_item_serial.Container + "\",\n" +
                                            $"\"status_timestamp\":\"" + val.EntryDate.ToString("yyyy-MM-dd HH:mm:ss") + "\"\n},";
                            }

                            jsonbody = jsonbody.TrimEnd(',');

                            jsonbody += $"]}}}}}}";

                            HttpResponseMessage postResponse = httpClient.PostAsync("ems/civ/v5/Rejects/epc/update/write-off",
                                new StringContent(jsonbody, Encoding.UTF8, "application/json")).Result;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "Response StatusCode: " + postResponse.StatusCode + ", Content: " + postResponse.Content.ReadAsStringAsync().Result, null);
                            if (!postResponse.IsSuccessStatusCode)
                            {
                                response.Success = false;
                                response.Message = "Response StatusCode: " + postResponse.StatusCode;
                                continue;
                            }

                            try
                            {
                                // Every listed write-off order that has serials is flagged on each
                                // group's pass whose HTTP status indicates success.
                                var write_off_orders = context.a_write_off_order.Where(w => orderIds.Contains(w.OrderId) && w.a_write_off_order_serial.Count > 0).ToList();
                                foreach (var entity in write_off_orders)
                                {
                                    entity.IsProceedToPetabytes = true;
                                    entity.UpdatedBy = userId;
                                    entity.UpdatedDate = DateTime.Now;

                                    foreach (var entity_serial in entity.a_write_off_order_serial)
                                    {
                                        entity_serial.a_picking_serial.ProceedToPetabytes = true;
                                        entity_serial.a_picking_serial.ProceedToPetabytesBy = userId;
                                        entity_serial.a_picking_serial.ProceedToPetabytesDate = DateTime.Now;
                                    }
                                }

                                context.SaveChanges();
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "- Create DO Response - DO ENTITIES COUNT : [" + write_off_orders.Count + "] -", null);

                                response.Success = true;
                                response.Message = StandardConstant.SERIAL_PROCEED_TO_PETABYTES;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error : [" + ex?.ToString() + "]", null);
                                response.Success = false;
                                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                                continue;
                            }
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Error : [" + ex?.ToString() + "]", null);
                response.Success = false;
                response.Message = "An error occurred while processing the request, " + ex?.ToString();
                return response;
            }
        }
#endif

        #endregion Update Serial Status

        #region Update Serial

        /// <summary>
        /// Replaces the encoded EPC of one serial. There is no transaction, so a single save
        /// applies immediately.
        /// </summary>
        public static async Task<JsonResponse<JsonPostReplaceBody>> UpdateNewEpc(JsonPostReplaceBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            JsonResponse<JsonPostReplaceBody> response = new JsonResponse<JsonPostReplaceBody>();

            if (items != null)
            {
                using (var context = new CyrivelDataEntities())
                {
                    try
                    {
                        if (string.IsNullOrEmpty(items.Serial))
                        {
                            response.Success = false;
                            response.Identifier = "";
                            response.Message = "Serial Number is missing.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                            return response;
                        }

                        if (string.IsNullOrEmpty(items.EPC))
                        {
                            response.Success = false;
                            response.Identifier = "";
                            response.Message = "EPC is missing.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                            return response;
                        }

                        // Only the first active serial with this number is updated. Other active
                        // rows with the same serial keep their old EPC.
                        var serial = context.a_item_serial.FirstOrDefault(r => r.Serial == items.Serial && r.IsActive == true);

                        if (serial != null)
                        {
                            serial.EncodedEPC = items.EPC;
                            serial.UpdatedDate = DateTime.Now;

                            context.SaveChanges();

                            response.Success = true;
                            response.Message = "Serial[" + items.Serial + "] successfully updated.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                            return response;
                        }
                        else
                        {
                            response.Success = false;
                            response.Identifier = items.Serial;
                            response.Message = "No matching serial found.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                            return response;
                        }
                    }
                    catch (Exception ex)
                    {
                        response.Success = false;
                        response.Message = "An error occurred while processing the request.";
                        Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex?.ToString(), null);
                        return response;
                    }
                }
            }
            else
            {
                response.Success = false;
                response.Message = "Input Json Body is empty!";
                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message, null);
                return response;
            }
        }

        #endregion Update Serial
    }
}
