/*
 * Turns a Dorvanix SAP outbound order payload into an order record. It validates the payload,
 * rejects a reference number that already exists, and finds or creates the supplying and receiving
 * warehouses. It then builds the order with one picking, one delivery order and per-line detail
 * rows as a single entity graph, and saves it with SaveChangesAsync. Each outcome, success or
 * failure, comes back as one entry in a JsonDetailedResponse keyed by order number. After the
 * save, a notification is started in the background and not awaited.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix;
using JsonDataClass.Dorvanix.SAP;
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        public async Task<JsonDetailedResponse> CreateOutboundOrder(int compId, int userId, DorvanixOutboundOrderJson data)
        {
            var username = AclHelper.GetUserName(userId);
            var logHelper = new LogHelper()
            {
                Controller = "SAPApi",
                Username = username,
                Action = "CreateOutboundOrder"
            };

            JsonDetailedResponse JsonDetailedResponse = new JsonDetailedResponse();

            // Validation runs outside the try block, so an exception thrown here is not caught by
            // this method's handler. Any messages are joined into one failure entry, e.g. two
            // errors become "A, B".
            var validateResult = ValidateOutboundOrderData(data);
            if (validateResult.Count > 0)
            {
                JsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = string.Join(", ", validateResult)
                });
                return JsonDetailedResponse;
            }

            try
            {
                using (var context = new CyrivelDataEntities())
                {
                    // The match uses RefNo alone, with no company or active filter, so any
                    // existing order with this number blocks creation.
                    if (context.a_order.FirstOrDefault(s => s.RefNo == data.OrderNumber) != null)
                    {
                        JsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                        {
                            Identifier = data.OrderNumber,
                            Success = false,
                            Message = $"Existing Order ({data.OrderNumber}) found in system"
                        });
                        return JsonDetailedResponse;
                    }

                    // Only active warehouses match, so a code that belongs only to an inactive
                    // warehouse goes down the creation path.
                    var warehouse = await context.a_warehouse.FirstOrDefaultAsync(s => s.IsActive && s.Code == data.SupplyingSite);

                    if (warehouse == null)
                    {
                        // A missing supplying site is created on the fly on the same context. If
                        // that fails, its prepared response is returned unchanged.
                        var res = await CreateDorvanixWarehouse(compId, userId, data.OrderNumber, data.SupplyingSite, username, context);
                        if (!res.Success)
                        {
                            return res.JsonDetailedResponse;
                        }
                        warehouse = res.Warehouse;
                    }

                    var dorvanixStoreId = Helpers.StandardHelper.GetSystemParameter<string>(compId, SystemParameter.DORVANIX_Store_ID, "4205");
                    var receivingWarehouse = await context.a_warehouse.FirstOrDefaultAsync(s => s.IsActive && s.Code == data.ReceivingSite);

                    // The receiving warehouse is created only for STO orders whose receiving site
                    // is not the store ID. For other order types, or for the store site itself, it
                    // may stay null.
                    if (receivingWarehouse == null && data.OrderType == "STO" && data.ReceivingSite != dorvanixStoreId)
                    {
                        var res = await CreateDorvanixWarehouse(compId, userId, data.OrderNumber, data.ReceivingSite, username, context);
                        if (!res.Success)
                        {
                            return res.JsonDetailedResponse;
                        }
                        receivingWarehouse = res.Warehouse;
                    }

                    // DestinationWarehouseId is set only for STO orders and can still be null.
                    // IsTransfer is true only for an STO whose receiving site is not the store.
                    // Non-STO orders instead resolve a customer from the receiving site, which is
                    // passed as both arguments.
                    var newOrder = new a_order()
                    {
                        CompanyId = compId,
                        WarehouseId = warehouse.WarehouseId,
                        DestinationWarehouseId = data.OrderType == "STO" ? receivingWarehouse?.WarehouseId : null,
                        RefNo = data.OrderNumber,
                        DocType = data.OrderType,
                        IsTransfer = (data.OrderType == "STO" && (data.ReceivingSite != dorvanixStoreId)),
                        PORefNo = data.OrderRef,
                        CustomerId = data.OrderType == "STO" ? null : await GetCustomerId(compId, userId, data.ReceivingSite, data.ReceivingSite),
                        IsActive = true,
                        IsApproved = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        ApprovalBy = userId,
                        ApprovalDate = DateTime.Now
                    };

                    // The parse result is ignored. If DocumentDate is not an eight-digit
                    // year-month-day string, tempDate keeps its default value and that value
                    // becomes DeliveryDate.
                    DateTime.TryParseExact(data.DocumentDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime tempDate);
                    newOrder.DeliveryDate = tempDate;
                    newOrder.DeliveryDate2 = data.DeliveryDate;


                    // OrderId is read before any save, so it still holds the unsaved order's
                    // default. The real link comes from adding the picking to newOrder.a_picking
                    // further down.
                    var picking = new a_picking
                    {
                        WarehouseId = newOrder.WarehouseId,
                        OrderId = newOrder.OrderId,
                        DocType = newOrder.DocType,
                        RefNo = newOrder.RefNo,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // The delivery order starts inactive only for an STO whose receiving warehouse
                    // has location type "09". The same unsaved-key caveat applies to OrderId here.
                    var delOrder = new a_delivery_order()
                    {
                        OrderId = newOrder.OrderId,
                        DeliveryRefNo = newOrder.RefNo,
                        IsTransfer = newOrder.IsTransfer,
                        IsActive = !(data.OrderType == "STO" && receivingWarehouse?.LocationTypeId == "09"),
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // The last line number used, so non-numeric line numbers can continue the
                    // sequence from it.
                    var orderLineNo = 0;

                    foreach (var orderDetail in data.Details)
                    {
                        // Numeric line numbers are taken as given. Otherwise the count continues
                        // from the previous one, so "10", "x", "y" become 10, 11, 12. Repeated
                        // numbers in the payload are not detected.
                        if (int.TryParse(orderDetail.OrderLineNumber, out int tempLine))
                        {
                            orderLineNo = tempLine;
                        }
                        else
                        {
                            orderLineNo += 1;
                        }

                        // The item master is looked up by SKU for each line, and the unit of
                        // measure is then derived from that item master.
                        var itemMasterId = await GetItemMasterId(compId, userId, orderDetail.Sku);
                        var itemUomId = await GetItemUomId(compId, userId, itemMasterId);

                        var orderDetailDraft = new a_order_detail()
                        {
                            OrderId = newOrder.OrderId,
                            LineNo = orderLineNo,
                            ExternLineNo = orderDetail.OrderLineNumber,
                            ItemMasterId = itemMasterId,
                            ItemUomId = itemUomId,
                            Qty = orderDetail.Qty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                        };

                        // Adding the detail to the order's collection is what links it to the
                        // order once saved.
                        newOrder.a_order_detail.Add(orderDetailDraft);

                        // PickingId and OrderDetailId are still unsaved defaults at this point.
                        // The detail is tied to its order line through the collection add that
                        // follows.
                        var pickingDetail = new a_picking_detail()
                        {
                            PickingId = picking.PickingId,
                            OrderDetailId = orderDetailDraft.OrderDetailId,
                            Qty = orderDetail.Qty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        orderDetailDraft.a_picking_detail.Add(pickingDetail);

                        // The delivery line copies the resolved item and unit from the order line,
                        // and its quantity from the payload.
                        var delOrderDetail = new a_delivery_order_detail
                        {
                            DeliveryOrderId = delOrder.DeliveryOrderId,
                            ItemMasterId = orderDetailDraft.ItemMasterId,
                            ItemUomId = orderDetailDraft.ItemUomId,
                            Qty = orderDetail.Qty
                        };

                        delOrder.a_delivery_order_detail.Add(delOrderDetail);
                    }

                    // The picking and delivery order are attached after the loop, so adding
                    // newOrder alone brings the whole graph into the context.
                    newOrder.a_picking.Add(picking);
                    newOrder.a_delivery_order.Add(delOrder);

                    context.a_order.Add(newOrder);
                    // Inserts the order and its attached children; database-generated keys are
                    // assigned at this point.
                    await context.SaveChangesAsync();


                    await logHelper.LogAsync(compId, "CreateOutboundOrder", $"{data.OrderType} Order ({data.OrderNumber}) is created.");

                    // This is fire-and-forget: exceptions from NotifyOrderAsync never reach the
                    // catch below, and the success response is returned whatever it does.
                    _ = Task.Run(() => NotifyOrderAsync(compId, newOrder));

                    JsonDetailedResponse.responseDetail.Add(new DetailedResponseFormat()
                    {
                        Identifier = data.OrderNumber,
                        Success = true,
                        Message = $"{data.OrderType} Order ({data.OrderNumber}) is created"
                    });

                    return JsonDetailedResponse;

                }
            }
            catch (Exception ex)
            {
                // The exception is logged both through the log helper and through Serilog with the
                // order number and type. The caller receives only a generic message.
                logHelper.ExceptionLog(compId, "CreateOutboundOrder", ex);
                Serilog.Log.ForContext("ExceptionMessage", LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "Order Number: {RefNo1}, Order Type: {RefNo2} hit an exception error", data.OrderNumber, data.OrderType);

                DetailedResponseFormat detailedResponseFormat = new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = $"{data.OrderType} Order ({data.OrderNumber}) hit an exception error! Please contact the administrator"
                };

                JsonDetailedResponse.responseDetail.Add(detailedResponseFormat);

                return JsonDetailedResponse;
            }
        }
    }
}
