/*
 * Defines the data shapes exchanged with the ERP's REST API and the login step that gets a session
 * id for calling it. Order, part, stock, arrival and delivery classes are plain property bags with
 * list properties that start empty. RefreshMonitorSessionIdAsync is the entry point for sessions.
 * It calls GetMonitorSessionIdFromLoginApiAsync, which posts the credentials and reads the id from
 * a response header. It then stores that id in MonitorSessionId and, if it is non-empty, persists
 * it per company through StoreMonitorSessionId. The login method turns every failure into an empty
 * string rather than an exception, so callers check for emptiness instead of catching.
 */
using Cyrivel.Data.Model;
using Polly;
using System;
using System.Collections.Generic;
using System.Data.Common;


using System.Data.Entity;


using System.Linq;


using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using Dapper;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi

    {
        /// <summary>
        /// Key for the named client from the HTTP client factory; CreateClient gets the settings
        /// registered under this same name, so changing it here without changing the registration
        /// drops that configuration.
        /// </summary>
        public static readonly string HttpClientName = "LannedorMonitorErpApi";

        #region

        /// <summary>
        /// Both id lists start empty, so callers can add to them or loop over them without null
        /// checks.
        /// </summary>
        public class OrdersToUpdate
        {
            public List<long> PurchaseOrderIdList { get; set; } = new();
            public List<long> CustomerOrderIdList { get; set; } = new();
        }
        public class AdjustmentSerialsWithPartId
        {
            public long AdjustmentSerialId { get; set; }
            public decimal Quantity { get; set; }
            public long PartId { get; set; } // part id
            public string Sku { get; set; }
        }

        /// <summary>
        /// AssociatedTypeId and AssociatedEntityId are nullable, so an entry can stand alone with
        /// no associated entity.
        /// </summary>
        public class EntityChangeLogResponse
        {
            public long Id { get; set; }
            public int ChangeType { get; set; }
            public Guid EntityTypeId { get; set; }
            public long EntityId { get; set; }
            public DateTimeOffset ModifiedTimestamp { get; set; }
            public Guid? AssociatedTypeId { get; set; }
            public long? AssociatedEntityId { get; set; }
        }

        /// <summary>
        /// Rows starts as an empty list, so an order read from a payload that omits rows still
        /// gives a usable empty collection.
        /// </summary>
        public class PurchaseOrder
        {
            public long Id { get; set; }
            public string OrderNumber { get; set; }
            public DateTimeOffset OrderDate { get; set; }
            public long BusinessContactId { get; set; }
            public string OurReferenceName { get; set; }
            public int Status { get; set; }
            public long WarehouseId { get; set; }
            public PurchaseOrderType? OrderType { get; set; }
            public List<PurchaseOrderRow> Rows { get; set; } = new();
        }

        /// <summary>
        /// PartId and Part are both nullable, as are UnitId and Unit, so code must not assume the
        /// nested objects are filled in. ConversionFactor is a plain decimal and reads as 0 when
        /// absent.
        /// </summary>
        public class PurchaseOrderRow
        {
            public long ParentOrderId { get; set; }
            public long Id { get; set; }
            public int OrderRowType { get; set; }
            public long? PartId { get; set; }
            public Part? Part { get; set; }
            public decimal OrderedQuantity { get; set; }
            public long? UnitId { get; set; }
            public Unit? Unit { get; set; }
            public int RowStatus { get; set; }

            public int? RowIndex { get; set; }
            public decimal ConversionFactor { get; set; }
        }

        public class PurchaseOrderType
        {
            public long Id { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Same shape as PurchaseOrder, with CustomerId in place of BusinessContactId and an extra
        /// LifeCycleState.
        /// </summary>
        public class CustomerOrder
        {
            public long Id { get; set; }
            public string OrderNumber { get; set; }
            public DateTimeOffset OrderDate { get; set; }
            public long CustomerId { get; set; }
            public int Status { get; set; }
            public long WarehouseId { get; set; }
            public int LifeCycleState { get; set; }
            public CustomerOrderType? OrderType { get; set; }
            public List<CustomerOrderRow> Rows { get; set; } = new();
        }

        /// <summary>
        /// The row status property here is named Status, while PurchaseOrderRow names it RowStatus;
        /// the property name decides which field it binds to, so the two are not interchangeable.
        /// </summary>
        public class CustomerOrderRow
        {
            public long ParentOrderId { get; set; }
            public long Id { get; set; }
            public int OrderRowType { get; set; }
            public long? PartId { get; set; }
            public Part? Part { get; set; }
            public decimal OrderedQuantity { get; set; }
            public long? UnitId { get; set; }
            public Unit? Unit { get; set; }
            public int Status { get; set; }

            public int? RowIndex { get; set; }
            public decimal ConversionFactor { get; set; }
        }

        public class CustomerOrderType
        {
            public long Id { get; set; }
            public string Description { get; set; }
        }

        public class Warehouse
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public string Code { get; set; }
        }
        public class ProductGroup
        {
            public long Id { get; set; }
            public string Number { get; set; }
            public string Description { get; set; }
        }
        #endregion
        #region Old Lannedor webhook models and calls

        /// <summary>
        /// ExtraDescription is the only nullable text on a part; the other strings are declared
        /// non-nullable.
        /// </summary>
        public class Part
        {
            public long Id { get; set; }
            public string PartNumber { get; set; }
            public string Description { get; set; }
            public string? ExtraDescription { get; set; }
            public long ProductGroupId { get; set; }
        }

        public class PartLocation
        {
            public long Id { get; set; }
            public long PartId { get; set; }
            public long WarehouseId { get; set; }
            public string Name { get; set; }
            public decimal Balance { get; set; }
        }

        public class Unit
        {
            public long Id { get; set; }
            public string Code { get; set; }
            public string Description { get; set; }
        }

        public class Supplier
        {
            public long Id { get; set; }
            public string SupplierCode { get; set; }
            public string Name { get; set; }
        }

        public class Customer
        {
            public long Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Arrival report body; ArrivalDate and DeliveryNoteNumber can be left null, and Rows
        /// starts empty so rows can be appended directly.
        /// </summary>
        public class ReportArrival
        {
            public DateTimeOffset? ArrivalDate { get; set; }
            public string? DeliveryNoteNumber { get; set; }
            public List<ArrivalRow> Rows { get; set; } = new();
        }

        /// <summary>
        /// DeleteFutureRest is sent per row, so one report can mix rows that keep and rows that
        /// drop their remaining quantity.
        /// </summary>
        public class ArrivalRow
        {
            public long PurchaseOrderRowId { get; set; }
            public decimal Quantity { get; set; }

            public bool DeleteFutureRest { get; set; }
        }

        public class ReportDelivery
        {
            public DateTimeOffset? DeliveryDate { get; set; }
            public string? ExternalDeliveryNoteNumber { get; set; }
            public List<DeliveryRow> Rows { get; set; } = new();
        }

        /// <summary>
        /// Locations lets one row's Quantity be split across several part locations, each carrying
        /// its own quantity and PartLocationId.
        /// </summary>
        public class DeliveryRow
        {
            public long CustomerOrderRowId { get; set; }
            public decimal Quantity { get; set; }
            public bool DeleteFutureRest { get; set; }
            public List<DeliveryReportingLocation> Locations { get; set; } = new();
        }

        public class DeliveryReportingLocation
        {
            public decimal Quantity { get; set; }
            public long PartLocationId { get; set; }
        }

        /// <summary>
        /// PartLocationKey and Reason are nested objects rather than bare ids, so they serialize as
        /// sub-objects; for example, a location of 42 is written as an object holding
        /// PartLocationId 42.
        /// </summary>
        public class UnplannedWithdrawalStockMovement
        {
            public long PartId { get; set; }
            public PartLocationInfoKey? PartLocationKey { get; set; }     // Möjligt att sätta null här.
            public decimal Quantity { get; set; }
            public long WarehouseId { get; set; }
            public SetReason? Reason { get; set; }
        }

        public class PartLocationInfoKey
        {
            public long PartLocationId { get; set; }
        }

        /// <summary>
        /// Comment is optional; leaving it null sends the reason code without text.
        /// </summary>
        public class SetReason
        {
            public long ReasonCodeId { get; set; }
            public SetComment? Comment { get; set; }
        }

        public class SetComment
        {
            public string Text { get; set; }
        }

        public class UnplannedStockMovementReasonCode
        {
            public long Id { get; set; }
            public string Code { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// The id array has no initializer, so it stays null when the response carries no invoice
        /// ids.
        /// </summary>
        public class DeliveryResult
        {
            public long[] CustomerOrderInvoiceIds { get; set; }
        }

        /// <summary>
        /// The only constructor requires all three values, so every instance built in code has them
        /// set.
        /// </summary>
        public class AddCustomerOrderInvoiceRow
        {
            public AddCustomerOrderInvoiceRow(long customerOrderInvoiceId, int orderRowType, string textRowData)
            {
                CustomerOrderInvoiceId = customerOrderInvoiceId;
                OrderRowType = orderRowType;
                TextRowData = textRowData;
            }

            public long CustomerOrderInvoiceId { get; set; }
            public int OrderRowType { get; set; }
            public string TextRowData { get; set; }

        }

        #endregion
        /// <summary>
        /// Builds the login URL from the connection settings, with the path made of language,
        /// company number and auth endpoint in that order; for example, "en", "001" and "login"
        /// give the path "en/001/login". It posts the credentials as JSON and returns the first
        /// value of the header named by _authKeyName. A non-success status, a missing header, or
        /// any exception all give an empty string, so failure is never thrown to the caller.
        /// </summary>
        private async Task<string> GetMonitorSessionIdFromLoginApiAsync()
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                // int.Parse throws on a non-numeric Port; the catch below turns that into an empty
                // result, like any other failure.
                UriBuilder uriBuilder = new()
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{AuthEndpoint}"
                };
                // The anonymous type's lowercase member names become the JSON keys exactly as
                // written, so renaming them changes the request body.
                var postStr = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    username = Username,
                    password = Password,
                    macAddress = true
                });
                var data = new StringContent(postStr, Encoding.UTF8, "application/json");

                var httpResponseMessage = await httpClient.PostAsync(uriBuilder.Uri, data);

                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    return string.Empty;
                }

                // The session id comes from a response header, not the body; if the header
                // repeats, only the first value is used.
                if (httpResponseMessage.Headers.TryGetValues(_authKeyName, out var values))
                {
                    return values.FirstOrDefault();
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // The exception is only written to the console and then swallowed, so callers see
                // nothing but the empty string.
                Console.WriteLine($"{System.Reflection.MethodBase.GetCurrentMethod().Name}: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Upserts the session id into a_system_parameter under the fixed name
        /// "LannedorMonitorSessionId", keyed by company. At most one row per company is expected,
        /// since FirstOrDefaultAsync picks a single match. DateTimeValue records when the id was
        /// stored, in UTC.
        /// </summary>
        private async Task StoreMonitorSessionId(int compId, string sessionId)
        {
            // A fresh context is made per call and disposed when the method ends, so nothing
            // tracked here outlives the save.
            using var db = new CyrivelDataEntities();

            var sequence = await db.a_system_parameter.FirstOrDefaultAsync(s => s.CompanyId == compId && s.Name == "LannedorMonitorSessionId");
            if (sequence == null)
            {
                var data = sessionId;
                db.a_system_parameter.Add(new a_system_parameter
                {
                    CompanyId = compId,
                    Name = "LannedorMonitorSessionId",
                    Type = (int)SystemParameterType.StringType,
                    StringValue = data,
                    DateTimeValue = DateTime.UtcNow,
                });
            }
            else
            {
                sequence.StringValue = sessionId;
                sequence.DateTimeValue = DateTime.UtcNow;
                // Setting the state to Modified marks every property as changed, so the update
                // writes all columns, not only the two assigned above.
                db.Entry(sequence).State = EntityState.Modified;
            }

            // One save commits either the new row or the update to the existing one.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// MonitorSessionId is overwritten even when login fails, so a failed refresh leaves it
        /// empty in memory. The stored row is written only for a non-empty id, so it keeps the last
        /// id that was obtained.
        /// </summary>
        private async Task RefreshMonitorSessionIdAsync()
        {
            MonitorSessionId = await GetMonitorSessionIdFromLoginApiAsync();
            if (!string.IsNullOrEmpty(MonitorSessionId))
            {
                await StoreMonitorSessionId(_compId, MonitorSessionId);
            }
        }

    }
}
