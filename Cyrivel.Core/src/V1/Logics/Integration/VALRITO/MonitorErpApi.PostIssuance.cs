/*
 * Sends issued but not yet posted picking serials to the Monitor ERP as customer order invoices,
 * one invoice per warehouse, and marks the sent serials as posted. Serials are loaded once,
 * grouped by warehouse and then by part, batch and product record, and each group is checked
 * against the ERP part location balance before being added to the invoice. Each warehouse is
 * posted separately, and its serials are saved as posted right after a successful response, so
 * earlier warehouses stay posted even if a later one fails. Missing mappings, a missing session or
 * an HTTP error end the run.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using MySqlX.XDevAPI.Common;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Serilog;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        public async Task<JsonDataClass.JsonDefaultResponse> PostIssuance(int compId, int userId)
        {
            // The user name is used both for the service log entries and for the Serilog context
            // on the outgoing request logs.
            var username = AclHelper.GetUserName(userId);
            var svcLogger = new LogHelper()
            {
                Controller = "MonitorErpApi",
                Username = username,
                Action = "PostIssuance",
            };

            // One context serves the whole run, so the serials marked posted later are tracked and
            // saved through it.
            var db = new CyrivelDataEntities();
            var jDefResp = new JsonDataClass.JsonDefaultResponse();
            try
            {
                // Only serials that are issued, not posted, belong to non-transfer and
                // non-cancelled orders, and have integration keys on both the item serial and its
                // item master are picked up; the `.Value` reads rely on those non-null checks.
                var pickingSerialList = await db.a_picking_serial
                                                .Where(s => !s.a_picking_detail.a_picking.a_order.IsTransfer
                                                            && !s.a_picking_detail.a_picking.a_order.IsCancelled
                                                            && s.IsPosted == false
                                                            && s.IsIssued == true
                                                            && s.a_item_serial.a_item_master.IntegrationKey != null
                                                            && s.a_item_serial.IntegrationKey != null
                                                )
                                                .Select(s => new
                                                {
                                                    s.PickingSerialId,
                                                    s.ItemSerialId,
                                                    PartId = s.a_item_serial.a_item_master.IntegrationKey.Value,
                                                    s.Qty,
                                                    ProductRecordId = s.a_item_serial.IntegrationKey.Value,
                                                    BatchNumber = s.a_item_serial.Batch,
                                                    WarehouseId = s.a_picking_detail.a_picking.WarehouseId
                                                })
                                                .ToListAsync();
                // Serials are grouped by warehouse and then by (PartId, BatchNumber,
                // ProductRecordId); TotalQty is the sum of Qty within each inner group, e.g.
                // serials of 2 and 3 with the same key give a TotalQty of 5.
                var pickingSerialList_WarehouseGrouped = pickingSerialList
                                                            .GroupBy(s => s.WarehouseId)
                                                            .Select(s => new
                                                            {
                                                                WarehouseId = s.Key,
                                                                groupedPartSerialList = s
                                                                                        .Where(d => d.WarehouseId == s.Key)
                                                                                        .GroupBy(d => (d.PartId, d.BatchNumber, d.ProductRecordId))
                                                                                        .Select(d => new
                                                                                        {
                                                                                            PartId = d.Key.PartId,
                                                                                            BatchNumber = d.Key.BatchNumber,
                                                                                            ProductRecordId = d.Key.ProductRecordId,
                                                                                            TotalQty = d.Sum(f => f.Qty),
                                                                                            SerialList = d.Where(f => f.PartId == d.Key.PartId && f.BatchNumber == d.Key.BatchNumber && f.ProductRecordId == d.Key.ProductRecordId).ToList()
                                                                                        }).ToList()
                                                            })
                                                            .ToList();

                // The order type id falls back to "1" when the parameter is not set; it is parsed
                // with long.Parse for each warehouse, so a non-numeric value throws and is handled
                // by the catch block.
                var orderTypeIdString = StandardHelper.GetSystemParameter<string>(compId, JsonDataClass.SystemParameter.ValritoMonitorErpApiIssuance_OrderTypeID, "1");

                foreach (var eachWarehouseGroup in pickingSerialList_WarehouseGrouped)
                {
                    // A missing warehouse mapping stops the whole run, leaving this and all later
                    // warehouses unposted.
                    var customerWarehouseId = await GetValritoWarehouseId(compId, userId, eachWarehouseGroup.WarehouseId);
                    if (customerWarehouseId is null)
                    {
                        jDefResp.Success = false;
                        jDefResp.Message = "Failed to get Valrito WarehouseId";
                        return jDefResp;
                    }

                    var customerId = await GetValritoCustomerId(compId, userId, eachWarehouseGroup.WarehouseId);
                    if (customerId is null)
                    {
                        jDefResp.Success = false;
                        jDefResp.Message = "Failed to get Valrito CustomerId";
                        return jDefResp;
                    }

                    // The invoice body is built fresh for each warehouse, so rows never mix
                    // serials from different warehouses.
                    var data = new CustomerInvoice()
                    {
                        CustomerId = customerId.Value,
                        OrderTypeId = long.Parse(orderTypeIdString),
                    };

                    // Only serials actually placed into the invoice are collected here, so only
                    // they are marked posted after a successful call; skipped groups stay unposted
                    // and are picked up again on the next run.
                    var pickingSerialId_Posted_Tmp = new List<long>();
                    // A group is handled only when its ProductRecordId differs from that of the
                    // last group that got a part location. Consecutive groups sharing one, e.g.
                    // (P1, B1, R10) followed by (P1, B2, R10), mean the second group is passed
                    // over and its serials are not sent.
                    long lastProdRecordId = 0;
                    foreach (var eachPart in eachWarehouseGroup.groupedPartSerialList)
                    {
                        if (eachPart.ProductRecordId != lastProdRecordId)
                        {
                            var partLocationProductRecord = await GetValritoPartLocationIdByProductRecordId(compId, userId, eachWarehouseGroup.WarehouseId, eachPart.PartId, eachPart.ProductRecordId);
                            if (partLocationProductRecord is null)
                            {
                                // This group is logged and skipped while the loop goes on. Success
                                // is set back to true at the end if the loop finishes, so only
                                // Message keeps this text.
                                jDefResp.Success = false;
                                jDefResp.Message = $"Failed to get Valrito PartLocationId for PartId({eachPart.PartId}), BatchNumber({eachPart.BatchNumber})";
                                await svcLogger.LogAsync(compId, "GetValritoPartLocationIdByProductRecordId", jDefResp.Message);
                                continue;
                            }

                            // The last id is recorded before the quantity check, so a group that
                            // fails that check still counts for the comparison above.
                            lastProdRecordId = eachPart.ProductRecordId;
                            // The whole group is skipped when the ERP balance is smaller than the
                            // issued total, e.g. TotalQty 5 against Quantity 3; partial sending is
                            // not attempted.
                            if (eachPart.TotalQty > partLocationProductRecord.Quantity)
                            {
                                jDefResp.Message = $"Insufficient balance to offset in Valrito Monitor. Cyrivel Qty: {eachPart.TotalQty}, Monitor Qty: {partLocationProductRecord.Quantity}, PartLocationId({partLocationProductRecord.PartLocationId}), ProductRecordId({partLocationProductRecord.ProductRecordId}), PartId({eachPart.PartId}), BatchNumber({eachPart.BatchNumber})";
                                await svcLogger.LogAsync(compId, "QtyValidation", jDefResp.Message);
                                continue;
                            }

                            // Rows are keyed by PartId only, so several batches or product records
                            // of the same part add up in a single invoice row.
                            var currRow = data.Rows.Find(s => s.PartId == eachPart.PartId);
                            if (currRow is null)
                            {
                                currRow = new CustomerInvoiceRow()
                                {
                                    PartId = eachPart.PartId,
                                    OrderRowType = 1,  // Type 1
                                    AffectStockBalance = true,
                                };
                                data.Rows.Add(currRow);
                            }

                            foreach (var serial in eachPart.SerialList)
                            {
                                // OrderedQuantity is the sum of every serial added for this part,
                                // across all its groups in this warehouse.
                                currRow.OrderedQuantity += serial.Qty;
                                // Delivery locations within a row are merged by PartLocationId. A
                                // merged entry keeps the ProductRecordId of the serial that
                                // created it.
                                var currDRL = currRow.DeliveryReportingLocations.Find(s => s.PartLocationId == partLocationProductRecord.PartLocationId);
                                if (currDRL is null)
                                {
                                    currRow.DeliveryReportingLocations.Add(new DeliveryReportingLocation()
                                    {
                                        Quantity = serial.Qty,
                                        PartLocationId = partLocationProductRecord.PartLocationId,
                                        ProductRecordId = serial.ProductRecordId
                                    });
                                }
                                else
                                {
                                    currDRL.Quantity += serial.Qty;
                                }

                                pickingSerialId_Posted_Tmp.Add(serial.PickingSerialId);
                            }
                        }
                    }

                    // Nothing is posted for a warehouse with no rows or with a row lacking a
                    // delivery location; its serials stay unposted.
                    if (data.Rows.Exists(s => s.DeliveryReportingLocations.Count == 0)
                        || data.Rows.Count == 0)
                    {
                        continue;
                    }
                    else
                    {
                        // A new client is created for each warehouse, so the session header added
                        // below is set on a fresh header collection each time.
                        var client = _httpClientFactory.CreateClient("MonitorErpApi");
                        // The endpoint path combines the language code, company number and invoice
                        // endpoint; Port must parse as an int or the exception path is taken.
                        var ubApi = new UriBuilder
                        {
                            Scheme = Scheme,
                            Host = Host,
                            Port = Int32.Parse(Port),
                            Path = $"{LanguageCode}/{CompanyNumber}/{CreateCustomerOrderInvoicesEndpoint}"
                        };

                        // A blank session id ends the run before this warehouse is sent;
                        // warehouses already posted keep their saved state.
                        string monitorSessionId = await GetMonitorSessionIdAsync(compId);
                        if (string.IsNullOrWhiteSpace(monitorSessionId))
                        {
                            jDefResp.Success = false;
                            jDefResp.Message = $"Error occurred while getting the Monitor Session Id";
                            return jDefResp;
                        }
                        // Monitor authenticates the request through this session header.
                        client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                        // The full request body is written to the service log before sending.
                        var jsonRequestBody = JsonConvert.SerializeObject(data);
                        await svcLogger.LogAsync(compId, "RequestBody", jsonRequestBody);
                        var httpContent = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json");

                        var response = await client.PostAsync(ubApi.Uri, httpContent);
                        // A non-success status ends the run, so this warehouse's serials and all
                        // later warehouses stay unposted, while the response body is logged and
                        // put into Message.
                        if (!response.IsSuccessStatusCode)
                        {
                            var responseBody = response.Content.ReadAsStringAsync().Result;
                            Log.ForContext("RequestType", "Outgoing")
                                .ForContext("RequestBy", "Cyrivel")
                                .ForContext("RequestUser", username)
                                .ForContext("RequestMessage", response.RequestMessage, true).ForContext("ResponseBody", responseBody)
                                .ForContext("RequestJsonBody", jsonRequestBody)
                                .Error("[Outgoing] Post Customer Order Invoices Creation to Monitor ERP, Status Code: {StatusCode}", response.StatusCode);
                            jDefResp.Success = false;
                            jDefResp.Message = $"Status Code: {response.StatusCode} ({response.ReasonPhrase}), Error Message: {responseBody}";
                            return jDefResp;
                        }
                        else
                        {
                            Log.ForContext("RequestType", "Outgoing")
                                .ForContext("RequestBy", "Cyrivel")
                                .ForContext("RequestUser", username)
                                .ForContext("RequestMessage", response.RequestMessage, true).ForContext("ResponseBody", response.Content.ReadAsStringAsync().Result)
                                .ForContext("RequestJsonBody", jsonRequestBody)
                                .Information("[Outgoing] Post Customer Order Invoices Creation to Monitor ERP, Status Code: {StatusCode}", response.StatusCode);

                            // Each collected serial is looked up again by id and flagged as posted
                            // with the calling user and local time; ids no longer found are
                            // skipped.
                            foreach (var pickingSerialId in pickingSerialId_Posted_Tmp)
                            {
                                var db_pickingSerial = db.a_picking_serial.FirstOrDefault(s => s.PickingSerialId == pickingSerialId);
                                if (db_pickingSerial is not null)
                                {
                                    db_pickingSerial.IsPosted = true;
                                    db_pickingSerial.PostedBy = userId;
                                    db_pickingSerial.PostedDate = DateTime.Now;
                                    db.Entry(db_pickingSerial).State = EntityState.Modified;
                                }
                            }
                            // Changes are saved per warehouse right after its successful post,
                            // which keeps ERP postings and local flags in step warehouse by
                            // warehouse.
                            await db.SaveChangesAsync();
                            data = null;
                            pickingSerialId_Posted_Tmp = null;
                            client = null;
                            ubApi = null;
                            jsonRequestBody = null;
                            continue;
                        }
                    }
                }
                // Reached only when every warehouse was either posted or skipped without an early
                // return.
                jDefResp.Success = true;
                return jDefResp;
            }
            catch (Exception ex)
            {
                // Any exception ends the run with its message; warehouses saved before it remain
                // posted.
                jDefResp.Success = false;
                jDefResp.Message = ex.Message;
                Serilog.Log.Error(ex, "[Outgoing] Post Customer Order Invoices Creation to Monitor ERP hit exception error.");
                return jDefResp;
            }
        }
    }
}
