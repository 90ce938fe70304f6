/*
 * Two static methods look up one active order by reference number and trip id and build a reply
 * that lists every serial with its EPC and a status. Both follow the same path: check the input,
 * query a_order, walk the order's first picking or delivery record, mark that record, its details
 * and their serials as posted, then save once. All changes stay on a context made for the call
 * until the single SaveChanges. An exception before that point therefore persists none of the
 * posted flags. Each exit writes a message to the access log under the same category.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Sync.Helpers;
using Dapper;
using JsonDataClass.PRILENOR;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Z.BulkOperations;

namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
    public partial class PetabytesApi
    {
        /// <summary>
        /// Returns the picked serials of one order and marks them posted by userId. When
        /// enableDebugMode is true it also writes a Serilog entry. Every outcome comes back in
        /// response.Success and response.Message rather than as a thrown exception.
        /// </summary>
        public static async Task<JsonResponse<JsonPostPickingOrderBody>> GetPetabytesPickingSerial(JsonGetPickingOrderBody order, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // Envelope for the reply data. It is filled with at most one PickingOrder.
            var orders = new JsonPostPickingOrderBody();
            var response = new JsonResponse<JsonPostPickingOrderBody>();

            if (order != null)
            {
                using (var db = new CyrivelDataEntities())
                {
                    try
                    {
                        orders.Orders = new List<PickingOrder>();

                        // Reference number is checked first. Identifier stays empty here because
                        // there is nothing to echo back.
                        if (string.IsNullOrEmpty(order.RefNo))
                        {
                            response.Success = false;
                            response.Identifier = "";
                            response.Message = "Reference Number is missing.";

                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                            return response;
                        }

                        // Zero and negative trip ids, such as 0 or -3, are rejected before any
                        // query runs.
                        if (order.TripID <= 0)
                        {
                            response.Success = false;
                            response.Identifier = order.RefNo;
                            response.Message = "Trip ID is missing or invalid.";

                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                            return response;
                        }
                        
                        // An order matches only when RefNo matches, IntegrationKey equals TripID
                        // and IsActive is true. If several rows match, FirstOrDefault takes one of
                        // them.
                        var pickingOrder = db.a_order.FirstOrDefault(s => s.RefNo == order.RefNo && s.IntegrationKey == order.TripID && s.IsActive);

                        if (pickingOrder == null)
                        {
                            response.Success = false;
                            response.Identifier = order.RefNo;
                            response.Message = "Invalid Reference Number or Trip Id for " + order.RefNo;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }

                        var piOrder = new PickingOrder();
                        // The reply's RefNo comes from the order's first picking record, not from
                        // the requested reference number.
                        piOrder.RefNo = pickingOrder.a_picking.FirstOrDefault().RefNo;
                        // IntegrationKey matched TripID in the query, so this cast yields the
                        // requested trip id. For example, a request with TripID 42 returns 42.
                        piOrder.TripID = (int)pickingOrder.IntegrationKey.Value;
                        piOrder.Details = new List<PickingOrderDetail>();

                        // Setting these flags only changes tracked entities. They reach the
                        // database at SaveChanges further down.
                        pickingOrder.a_picking.FirstOrDefault().IsPosted = true;
                        pickingOrder.a_picking.FirstOrDefault().PostedBy = userId;
                        pickingOrder.a_picking.FirstOrDefault().PostedDate = DateTime.Now;

                        // Details and serials are flattened into one list. For example, two
                        // picking details holding three serials and one serial give four reply
                        // entries.
                        foreach (var pickingDetail in pickingOrder.a_picking.FirstOrDefault().a_picking_detail)
                        {
                            pickingDetail.IsPosted = true;
                            pickingDetail.PostedBy = userId;
                            pickingDetail.PostedDate = DateTime.Now;

                            foreach (var serial in pickingDetail.a_picking_serial)
                            {
                                // Status is "Picked" when the serial's IsPicked flag is set and
                                // "Closed" otherwise. Serial and EPC are read through the linked
                                // item serial.
                                piOrder.Details.Add(new PickingOrderDetail()
                                {
                                    Serial = serial.a_item_serial.Serial,
                                    EPC = serial.a_item_serial.EncodedEPC,
                                    Status = (serial.IsPicked) ? "Picked" : "Closed"
                                });

                                serial.IsPosted = true;
                                serial.PostedBy = userId;
                                // DateTime.Now is read again for each entity, so the posted times
                                // within one call can differ slightly.
                                serial.PostedDate = DateTime.Now;
                            }
                        }

                        orders.Orders.Add(piOrder);

                        JsonConvert.SerializeObject(orders);
                        // The reply carries the envelope object itself. The caller does the
                        // serialisation.
                        response.Data = orders;

                        string RequestType = "Outgoing";
                        string RequestBy = "Petabytes";

                        // Debug mode only adds a structured Serilog entry with request type,
                        // source and user properties. The returned data does not change.
                        if (enableDebugMode)
                        {
                            Log.ForContext("RequestType", RequestType)
                           .ForContext("RequestBy", RequestBy)
                           .ForContext("RequestUser", username)
                           .Information(@"[Outgoing] Get Picking Orders From Cyrivel To Petabytes]");
                        }

                        // This single save persists every posted flag set above: the picking
                        // record, its details and its serials. It runs only after the reply data
                        // is fully built.
                        db.SaveChanges();
                        response.Success = true;
                        response.Message = "Request completed successfully!";

                        Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                        return response;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the query, the navigation or the save lands here. The
                        // context is disposed without a successful save.
                        response.Success = false;
                        // The whole exception text, including the stack trace, is written to the
                        // access log only; the caller gets a general message.
                        response.Message = "An error occurred while processing the request.";

                        Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);

                        return response;
                    }
                }
            }
            else
            {
                // A null request never opens a database context. Identifier is left unset.
                response.Success = false;
                response.Message = "Input order is empty!";

                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                return response;
            }
        }

        /// <summary>
        /// Mirrors the picking method for delivery orders. It returns the delivered serials of one
        /// order and marks the delivery record, its details and their serials as posted by userId.
        /// </summary>
        public static async Task<JsonResponse<JsonPostDeliveryOrderBody>> GetPetabytesDeliverySerial(JsonGetDeliveryOrderBody order, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // Envelope for the reply. It holds at most one DeliveryOrder.
            var orders = new JsonPostDeliveryOrderBody();
            var response = new JsonResponse<JsonPostDeliveryOrderBody>();

            if (order != null)
            {
                using (var db = new CyrivelDataEntities())
                {
                    try
                    {
                        orders.Orders = new List<DeliveryOrder>();

                        // Same reference number check as the picking method, with an empty
                        // Identifier.
                        if (string.IsNullOrEmpty(order.RefNo))
                        {
                            response.Success = false;
                            response.Identifier = "";
                            response.Message = "Reference Number is missing.";

                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                            return response;
                        }

                        // Trip ids of zero or below are refused before the database is queried.
                        if (order.TripID <= 0)
                        {
                            response.Success = false;
                            response.Identifier = order.RefNo;
                            response.Message = "Trip ID is missing or invalid.";

                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                            return response;
                        }
                        
                        // Looks up the order with the same rule as the picking method: matching
                        // RefNo, IntegrationKey equal to TripID, and IsActive.
                        var deliveryOrder = db.a_order.FirstOrDefault(s => s.RefNo == order.RefNo && s.IntegrationKey == order.TripID && s.IsActive);

                        if (deliveryOrder == null)
                        {
                            response.Success = false;
                            response.Identifier = order.RefNo;
                            response.Message = "Invalid Reference Number or Trip Id for " + order.RefNo;
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }

                        var doOrder = new DeliveryOrder();
                        // The reply's RefNo is the DeliveryRefNo of the order's first delivery
                        // record, which may differ from the requested reference number.
                        doOrder.RefNo = deliveryOrder.a_delivery_order.FirstOrDefault().DeliveryRefNo;
                        doOrder.TripID = (int)deliveryOrder.IntegrationKey.Value;
                        doOrder.Details = new List<DeliveryOrderDetail>();

                        // Posted flags on the delivery record are tracked changes only. They are
                        // written by the later SaveChanges.
                        deliveryOrder.a_delivery_order.FirstOrDefault().IsPosted = true;
                        deliveryOrder.a_delivery_order.FirstOrDefault().PostedBy = userId;
                        deliveryOrder.a_delivery_order.FirstOrDefault().PostedDate = DateTime.Now;

                        // Every delivery detail and every serial under it is visited. Each serial
                        // adds one reply entry, so three details with two serials each give six
                        // entries.
                        foreach (var deliveryDetail in deliveryOrder.a_delivery_order.FirstOrDefault().a_delivery_order_detail)
                        {
                            deliveryDetail.IsPosted = true;
                            deliveryDetail.PostedBy = userId;
                            deliveryDetail.PostedDate = DateTime.Now;

                            foreach (var serial in deliveryDetail.a_delivery_order_serial)
                            {
                                // Serial and EPC are reached through the linked picking serial's
                                // item serial. Status here is that picking serial's Container
                                // value, not a picked or closed label.
                                doOrder.Details.Add(new DeliveryOrderDetail()
                                {
                                    Serial = serial.a_picking_serial.a_item_serial.Serial,
                                    EPC = serial.a_picking_serial.a_item_serial.EncodedEPC,
                                    Status = serial.a_picking_serial.Container
                                });

                                serial.IsPosted = true;
                                serial.PostedBy = userId;
                                // Each serial gets its own DateTime.Now reading when it is marked
                                // posted.
                                serial.PostedDate = DateTime.Now;
                            }
                        }

                        orders.Orders.Add(doOrder);

                        JsonConvert.SerializeObject(orders);
                        response.Data = orders;

                        string RequestType = "Outgoing";
                        string RequestBy = "Petabytes";

                        // When enabled, an extra Serilog entry records the outgoing delivery
                        // request with its context properties.
                        if (enableDebugMode)
                        {
                            Log.ForContext("RequestType", RequestType)
                           .ForContext("RequestBy", RequestBy)
                           .ForContext("RequestUser", username)
                           .Information(@"[Outgoing] Get Delivery Orders From Cyrivel To Petabytes]");
                        }

                        // One save commits all delivery posted flags together, after the reply
                        // list is complete.
                        db.SaveChanges();
                        response.Success = true;
                        response.Message = "Request completed successfully!";

                        Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                        return response;
                    }
                    catch (Exception ex)
                    {
                        // The caller gets a general message, and Data may already hold a partly
                        // built reply.
                        response.Success = false;
                        // The full exception text goes into the access log only.
                        response.Message = "An error occurred while processing the request.";

                        Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);

                        return response;
                    }
                }
            }
            else
            {
                // A null delivery request returns at once and never touches the database.
                response.Success = false;
                response.Message = "Input order is empty!";
                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                return response;
            }
        }
    }
}
