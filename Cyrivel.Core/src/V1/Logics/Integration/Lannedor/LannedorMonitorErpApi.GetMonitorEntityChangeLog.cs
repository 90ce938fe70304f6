/*
 * Collects the ids of purchase orders and customer orders changed in the Monitor ERP by paging
 * through its entity change log over HTTP. The first request starts either after a change-log id
 * saved in a company system parameter or, when a cutoff time is given, from a modified timestamp.
 * Each later page starts after the id of the last entry of the page before, in pages of up to 100
 * entries. A 401 response leads to one session refresh and a single resend. Any other failed
 * status or exception logs and returns an empty result without saving progress; otherwise the last
 * id seen is written back to the system parameter for the next call.
 */
using static Cyrivel.Core.Helpers.StandardHelper;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Data;
using System.Net;
using System.Data.Entity;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        private enum CustomerOrderRowStatus
        {
            NotInitialized = 0,
            Registered = 1,
            OrderConfirmationPrinted = 2,
            CanNotConfirmDeliveryTime = 3,
            DeliveryNotePrinted = 4,
            PartiallyDelivered = 5,
            History = 9,
        }

        private enum CustomerOrderRowType
        {
            Part = 1,
            Additional = 2,
            Sum = 3,
            FreeText = 4,
        }

        private enum CustomerOrderStatus
        {
            NotInitialized = 0,
            Registered = 1,
            OrderConfirmationPrinted = 2,
            CanNotConfirmDeliveryTime = 3,
            DeliveryNotePrinted = 4,
            PartiallyDelivered = 5,
            History = 9,
        }

        private enum LifeCycleState
        {
            Transient = 1,
            Persistent = 10,
            History = 20,
            RemovableCandidate = 99,
        }

        private enum PurchaseOrderRowStatus
        {
            Registered = 1,
            PurchaseOrderPrinted = 2,
            PartiallyDelivered = 5,
            History = 9,
        }

        private enum PurchaseOrderRowType
        {
            Part = 1,
            Additional = 2,
            Sum = 3,
            FreeText = 4,
        }

        private enum PurchaseOrderStatus
        {
            PendingAuthorization = 0,
            Registered = 1,
            PurchaseOrderPrinted = 2,
            PartiallyDelivered = 5,
            Declined = 8,
            History = 9,
        }

        public async Task<OrdersToUpdate> GetMonitorEntityChangeLog(DateTime? cutoffDateTime = null)
        {
            try
            {
                OrdersToUpdate ordersToUpdate = new OrdersToUpdate();
                // The saved id of the last processed change-log entry, or "0" when the parameter
                // is missing, so a first run without a cutoff asks for every entry with an id
                // above 0.
                string startingIdStr = StandardHelper.GetSystemParameter<string>(_compId, SystemParameter.LannedorLastEntityChangeLogId, "0");
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);
                
                var _uriBuilder = new UriBuilder();
                _uriBuilder.Scheme = Scheme;
                _uriBuilder.Host = Host;
                _uriBuilder.Port = int.Parse(Port);
                _uriBuilder.Path = $"{LanguageCode}/{CompanyNumber}/{GetEntityChangeLogsEndpoint}";

                // The interpolated constant yields contains(EntityTypeId,'<purchase
                // guid>','<customer guid>'), which limits the log to the two order entity types.
                var filter = $"contains({"EntityTypeId"},'{_purchaseOrdersGUID}','{_customerOrdersGUID}')";

                // With a cutoff the saved id is ignored and the first page is chosen by timestamp.
                // The DateTimeOffset takes its offset from the DateTime's Kind, and "O" writes it
                // in round-trip ISO 8601 form.
                if (cutoffDateTime != null)
                    filter += $" AND ModifiedTimestamp Ge '{new DateTimeOffset(cutoffDateTime.Value).ToString("O")}'";
                else
                    filter = string.Join(" AND ", new string[] { filter, $"Id Gt {startingIdStr}" });


                var select = string.Join(",", new string[] {
                        "Id",
                        "ChangeType",
                        "EntityTypeId",
                        "EntityId",
                        "ModifiedTimestamp"
                    });

                int top;
                List<EntityChangeLogResponse> entityChangeLogs;

                // Loop through all available entity change logs until there is no one left.
                do
                {
                    // Set on every pass because the loop condition compares the size of the last
                    // page against it.
                    top = 100;

                    // FormUrlEncodedContent is used only to URL-encode the OData parameters into a
                    // query string; the content object itself is never sent.
                    using (var formContent = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "$filter", filter },
                        { "$select", select },
                        { "$top", top.ToString() }
                    }))
                    {
                        _uriBuilder.Query = await formContent.ReadAsStringAsync();
                    }

                    var monitorRequestMessage = new HttpRequestMessage(HttpMethod.Get, _uriBuilder.Uri);
                    // The Monitor session id travels in a custom header rather than the
                    // Authorization header.
                    monitorRequestMessage.Headers.Add(_authKeyName, MonitorSessionId);

                    var monitorHttpResponse = await httpClient.SendAsync(monitorRequestMessage);

                    // An expired session gets exactly one retry: refresh the session id, then
                    // resend. A second 401 falls through to the failure branch below.
                    if (monitorHttpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        await RefreshMonitorSessionIdAsync();
                        // A new HttpRequestMessage is needed because HttpClient will not send the
                        // same request message twice.
                        monitorRequestMessage = new HttpRequestMessage(HttpMethod.Get, _uriBuilder.Uri);
                        monitorRequestMessage.Headers.Add(_authKeyName, MonitorSessionId);

                        monitorHttpResponse = await httpClient.SendAsync(monitorRequestMessage);
                    }

                    // Ids gathered from earlier pages are discarded and the system parameter is
                    // not updated, so the next call resumes from the previously saved id.
                    if (!monitorHttpResponse.IsSuccessStatusCode)
                    {
                        Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", new { Method = monitorHttpResponse.RequestMessage?.Method?.Method, monitorHttpResponse.RequestMessage?.RequestUri }, destructureObjects: true)
                        .ForContext("ResponseBody", monitorHttpResponse.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Entity Change Logs From Monitor ERP, Status Code: {StatusCode}", monitorHttpResponse.StatusCode);

                        return new OrdersToUpdate();
                    }

                    var jsonResult = await monitorHttpResponse.Content.ReadAsStringAsync();
                    entityChangeLogs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<EntityChangeLogResponse>>(jsonResult);

                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", new { Method = monitorHttpResponse.RequestMessage?.Method?.Method, monitorHttpResponse.RequestMessage?.RequestUri }, destructureObjects: true)
                        .ForContext("ResponseBody", jsonResult)
                        .Information("[Outgoing] Get Entity Change Logs Monitor ERP, Status Code: {StatusCode}", monitorHttpResponse.StatusCode);

                    // Fill purchase orders list and customer orders list based on the result.
                    if (entityChangeLogs.Count > 0)
                    {
                        // Contains checks keep each order id once even when it has several change
                        // entries. An entry of neither type only advances the paging id.
                        foreach (var item in entityChangeLogs)
                        {
                            if (item.EntityTypeId == _purchaseOrdersGUID)
                            {
                                if (!ordersToUpdate.PurchaseOrderIdList.Contains(item.EntityId))
                                    ordersToUpdate.PurchaseOrderIdList.Add(item.EntityId);
                            }

                            if (item.EntityTypeId == _customerOrdersGUID)
                            {
                                if (!ordersToUpdate.CustomerOrderIdList.Contains(item.EntityId))
                                    ordersToUpdate.CustomerOrderIdList.Add(item.EntityId);
                            }

                            startingIdStr = item.Id.ToString();
                            // From the second page on, the filter is replaced by this id condition
                            // alone. The entity type and cutoff conditions therefore shape only
                            // the first request.
                            filter = "Id Gt " + startingIdStr;
                        }
                    }
                }
                // If we got the top amount of entity change logs, there may be more new entity change logs, iterate.
                while (entityChangeLogs.Count >= top);


                // The setting is updated when a row exists for this company. If no row exists,
                // one is added so the next call resumes after the saved id.
                using (var db = new Data.Model.CyrivelDataEntities())
                {
                    // Looks up this company's row by the parameter's enum name, the same key
                    // GetSystemParameter read at the start.
                    var sp = db.a_system_parameter
                        .FirstOrDefault(s => s.CompanyId == this._compId
                            && s.Name == nameof(SystemParameter.LannedorLastEntityChangeLogId));

                    if (sp == null)
                    {
                        // No row yet, so one is inserted with the id reached. If no entries were
                        // returned, that is the default "0" read at the start.
                        db.a_system_parameter.Add(new Data.Model.a_system_parameter { CompanyId = this._compId, Name = nameof(SystemParameter.LannedorLastEntityChangeLogId), Type = (int)Data.Model.SystemParameterType.StringType, StringValue = startingIdStr.ToString() });
                        await db.SaveChangesAsync();
                    }

                    if (sp != null)
                    {
                        // The row is overwritten even when no entries came back, in which case
                        // startingIdStr still holds the value read at the start. This also happens
                        // on cutoff runs, which did not use the saved id.
                        sp.StringValue = startingIdStr.ToString();
                        db.Entry(sp).State = EntityState.Modified;
                        await db.SaveChangesAsync();
                    }
                }
                
                return ordersToUpdate;
            }
            catch (Exception ex)
            {
                // Any exception, including one during the parameter save, is logged and turned
                // into an empty result, so callers never see it thrown.
                _logger.ExceptionLog(_compId, "GetMonitorEntityChangeLog", ex);

                return new OrdersToUpdate();
            }
        }
    }
}
