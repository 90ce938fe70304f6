
/*
 * Turns an incoming purchase-order payload into order records that receive stock into the FGIN
 * location, one order header and one detail line per item. For each item it loads the item master
 * and checks that every active item configured in the garvonia_setting row appears in the payload.
 * It then builds the order and its line, may post the item to the asn endpoint with Basic
 * authentication, and saves. An error on one item is caught and the loop moves on, so the response
 * returned is whichever one the last item set.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Garvonia;

using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Order = Cyrivel.Data.Model.a_order;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        public async Task<JsonDefaultResponse> SubmitPOAddFGIN(OrderFormat data, int compId, int userId)
        {
            JsonDefaultResponse response = new JsonDefaultResponse();
            using var context = new CyrivelDataEntities();
            // Only one active "garvonia_setting" row is read. It gives the ASN switch (from_value),
            // the credentials (hash, value) and the base address (from_param1).
            var setting = await context.a_misc.FirstOrDefaultAsync(s => s.is_active == true && s.misc_type == "garvonia_setting");
            // Each item gets its own order header with its own serial number, so items are not
            // grouped under one order.
            foreach (var details in data.items)
            {
                try
                {
                    var status = "Pending";
                    var item_master = await GetItemMasterDetails(details, compId);

               

                    // This collects active configured details whose item code is not among the
                    // payload names. It does not depend on the current item, so it gives the same
                    // result on every pass. A null setting throws here, and the catch turns that
                    // into a 500 response.
                    var item_details = setting.a_misc_detail.Where(s => s.IsActive && !data.items.Any(x => x.name == s.a_item_master.Code))
                    .ToList();
                    
                    if (item_details.Count > 0)
                    {
                        // Since the check is the same on each pass, it fails on the first item,
                        // before anything is saved.
                        response = DefaultResponse.GetDefaultErrorResponse("001", "Missing Item details in settings");
                        return response;
                    }

                    // po_received_date and po_expected_date must be exactly yyyyMMdd. Any other
                    // text throws FormatException, which the catch reports as a 500.
                    var order = new Order
                    {
                        TrxNo = await SerialNoHelper.GetNextSerialCounterAsync(context, "PO", "PO", compId),
                        TrxTypeCode = "PO",
                        CompanyId = compId,
                        WarehouseId = 1,
                        OrderDate = DateTime.ParseExact(data.po_received_date, "yyyyMMdd", null).Date,
                        DocumentStatusCode = await DocumentStatusHelper.GetStatusCodeAsync(context, "LOAD", compId),
                        CreatedById = userId,
                        ExpectedDate = DateTime.ParseExact(data.po_expected_date, "yyyyMMdd", null).Date,
                        CreatedAt = DateTime.Now,
                    };

                    // Adding the header before the line lets the single SaveChangesAsync below
                    // write both in one call.
                    context.a_order.Add(order);

                    // All unit-of-measure fields come from the first active entry in the item's
                    // UOM list, with a one-to-one conversion, so the from and to codes match. For
                    // example, code EA gives the description EA-EA.
                    var orderDetail = new a_order_detail
                    {
                        FkOrderId = order.RowId,
                        FkItemMasterId = item_master.RowId,
                        TargetLocId = order.WarehouseId,
                        a_item_uom_conversion_is_active = true,
                        CreatedAt=DateTime.Now,
                        OrderId = order.RowId,
                        ItemMasterId=item_master.RowId,
                        OrderStatus = status,
                        Remarks = "SPO",
                        IsActive = true,
                        UpdatedAt = DateTime.Now,
                        OrderQty = Convert.ToInt32(details.quantity),
                        UomId = item_master.a_item_uom_list.FirstOrDefault(x=>x.is_active==true).uom_id,
                        ExpectedDate = order.ExpectedDate,
                        CreatedById = order.CreatedById,
                        Order = order.TrxNo,
                        LineNo = details.po_line_num,
                        ItemCode = details.name,
                        LocationId= context.a_location.FirstOrDefault(x => x.code == "FGIN").RowId,
                        DocumentStatusCode = order.DocumentStatusCode,
                        a_item_uom_conversion_uom_from = item_master.a_item_uom_list.FirstOrDefault(x=>x.is_active==true).uom_code,
                        a_item_uom_conversion_uom_to = item_master.a_item_uom_list.FirstOrDefault(x=>x.is_active==true).uom_code,
                        a_item_uom_conversion_qty_from=1,
                        a_item_uom_conversion_qty_to=1,
                        a_item_uom_conversion_description= item_master.a_item_uom_list.FirstOrDefault(x=>x.is_active==true).uom_code+"-"+item_master.a_item_uom_list.FirstOrDefault(x=>x.is_active==true).uom_code,
                    };

                    // The ASN call runs only when from_value is exactly the string true. Its
                    // response is overwritten by the success response after saving, so a failed
                    // submit does not stop the save.
                    if (setting.from_value == "true")
                    {
                        var httpHelper = new HttpHelper();
                        var endpoint = "asn";
                        // Credentials are hash and value joined by a colon, ASCII-encoded and
                        // base64-encoded. For example, hash u and value p give dTpw.
                        var auth = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"{setting.hash}:{setting.value}"));
                        var txnHeader = new TxnHeader
                        {
                            endpoint = endpoint,
                            payload = details,
                            headers = new Dictionary<string, string>
                                {
                                { "Authorization", $"Basic {auth}" }
                                }
                        };

                        var txn = await TxnBuilder(txnHeader, context, userId);

                        response = await SubmitTransactionAsync(httpHelper, txn, setting.from_param1);
                        // The serialized submit response is stored on the transaction record that
                        // TxnBuilder returned.
                        txn.response_json = JsonSerializer.Serialize(response);
                    }

                    context.a_order_detail.Add(orderDetail);
                    await context.SaveChangesAsync();
                    response = DefaultResponse.GetDefaultSuccessResponse("000", $"Order Details - {orderDetail.RowId}");
                }
                catch (Exception ex)
                {

                    // Only the exception message is kept. The loop continues with the next item,
                    // and a later success replaces this error.
                    response = DefaultResponse.GetDefaultErrorResponse("500", ex.Message);
                }

            }

            return response;
        }
    }
}
