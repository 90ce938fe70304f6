/*
 * Sends delivery order data to an external ERP endpoint over HTTP. DeliveryOrderSync reads
 * delivery order rows joined with their product queue entries and groups those entries by customer
 * order row and part. It looks up one part location per part, builds a JSON payload and posts it
 * to a URL made from the configured base address and the delivery order id. A success status gives
 * a successful response, while a failed status or any exception gives the general system error
 * response.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        public async Task<JsonDefaultResponse> DeliveryOrderSync(long deliveryOrderId, int userId, int compId) {
            using (var logger = this.GetExecutingLogger()) {
                try {
                    using (CyrivelDataEntities entity = new CyrivelDataEntities()) {
                        var rowObj = await entity.a_delivery_order.FirstOrDefaultAsync(r => r.AutoKey == deliveryOrderId);

                        // Each product queue entry gives one item, paired with its delivery order
                        // row through DeliveryOrderRowId. A row with three queued entries
                        // therefore appears three times, and each copy carries the row's customer
                        // order row and quantity.
                        var queue_items_list = await (from a in entity.a_delivery_order_dt
                                                      join b in entity.a_product_queue on a.AutoKey equals b.DeliveryOrderRowId
                                                      select new {
                                                          CustomerOrderRowId = a.CustomerOrderRowId,
                                                          Quantity = a.Quantity,
                                                          PartId = b.PartId,
                                                          ProductRecordId = b.ProductRecordId,
                                                          NewSerialNumber = b.NewSerialNumber
                                                      }).ToListAsync();

                        // Group the entered serial numbers by customer order row and part
                        var data_items_list = queue_items_list
                            .GroupBy(m => new { m.CustomerOrderRowId, m.PartId })
                            .Select(g => new {
                                CustomerOrderRowId = g.Key.CustomerOrderRowId,
                                PartId = g.Key.PartId,
                                Quantity = g.First().Quantity,
                                Serials = g.ToList()
                            }).ToList();

                        // Resolve the location of every part
                        var partLocationIdList = new Dictionary<long, long>();
                        // Entries without a part id are skipped here, and the payload later gives
                        // them location 0 without a lookup.
                        foreach (var partId in queue_items_list.Select(m => m.PartId).Distinct()) {
                            if (!partId.HasValue || partLocationIdList.ContainsKey(partId.Value)) {
                                continue;
                            }

                            var currentPartId = partId.Value;
                            // Takes whichever location row the query returns first for the part,
                            // with no ordering applied. A part with no location row is stored as
                            // 0.
                            var partLocationId = await entity.a_part_location
                                .Where(m => m.PartId == currentPartId)
                                .Select(m => (long?)m.AutoKey)
                                .FirstOrDefaultAsync();

                            partLocationIdList[currentPartId] = partLocationId ?? 0;
                        }

                        // Each group becomes one entry marked isSynced false, with one serial per
                        // queue entry. Every serial repeats the row quantity rather than counting
                        // 1. For example, a row with quantity 2 and two queued entries for part 7
                        // gives one entry with quantity 2 and two serials, each with quantity 2
                        // and part 7's location.
                        var syncData = data_items_list.Select(s => new {
                            customerOrderRowId = s.CustomerOrderRowId,
                            quantity = s.Quantity,
                            isSynced = false,
                            serials = s.Serials.Select(d => new {
                                partLocationId = d.PartId.HasValue ? partLocationIdList[d.PartId.Value] : 0,
                                productRecordId = d.ProductRecordId,
                                newSerial = d.NewSerialNumber,
                                quantity = d.Quantity
                            }).ToList()
                        }).ToList();

                        // Call another hook for deliveryOrder
                        var apiUrl = COMMON_CONFIG.ERP_INTEGRATION.MONITOR_OAS.API_URL;
                        // A new client is created and disposed for this single request.
                        using (HttpClient httpClient = new HttpClient()) {
                            var fUrl = new UriBuilder(apiUrl);
                            // The formatted route with the delivery order id is appended to
                            // whatever path the base URL already has.
                            fUrl.Path += string.Format(API_URL.MONITOR_API.ERP.DELIVERY_ORDER.SYNC_DELIVERY_ORDER, deliveryOrderId);

                            var content = JsonConvert.SerializeObject(syncData);
                            var response = await httpClient.PostAsync(fUrl.Uri, new StringContent(content, Encoding.UTF8, "application/json"));
                            // A non-success status leaves both using blocks and reaches the system
                            // error return below.
                            if (response.IsSuccessStatusCode) {
                                return new JsonDefaultResponse {
                                    Success = true
                                };
                            }
                        }
                    }

                    return new JsonDefaultResponse {
                        Success = false,
                        ErrorCode = ErrorCode.GENERAL_ERROR_CODE.SYSTEM_ERROR.ERROR_CODE,
                        Message = ErrorCode.GENERAL_ERROR_CODE.SYSTEM_ERROR.MESSAGE
                    };
                }
                catch (Exception ex) {
                    // Only the exception message is logged. The caller gets the same system error
                    // as for a failed status, so the two cases look alike from outside.
                    logger.Error(ex.Message);

                    return new JsonDefaultResponse {
                        Success = false,
                        ErrorCode = ErrorCode.GENERAL_ERROR_CODE.SYSTEM_ERROR.ERROR_CODE,
                        Message = ErrorCode.GENERAL_ERROR_CODE.SYSTEM_ERROR.MESSAGE
                    };
                }
            }
        }
    }
}
