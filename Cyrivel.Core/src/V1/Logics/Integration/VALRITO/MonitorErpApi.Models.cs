/*
 * Nested classes give the enclosing API class plain data shapes with no logic: a part's stock
 * location with its balance and per-record quantities, a response holding a single entity id, and
 * a customer invoice whose rows each list the locations their quantities are reported against.
 * Every collection starts as an empty list.
 */
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Polly;
using RestSharp;
using System.Collections.Generic;
using System.Data.Entity;
using System.Net.Http;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        public class PartLocation
        {
            public long Id { get; set; }
            public long PartId { get; set; }
            public long WarehouseId { get; set; }
            public decimal Balance { get; set; }
            /// <summary>
            /// The initializer means a newly built location never has a null list, though the
            /// setter still accepts null.
            /// </summary>
            public List<PartLocationProductRecord> PartLocationProductRecords { get; set; } = new List<PartLocationProductRecord>();
        }
        public class PartLocationProductRecord
        {
            public long Id { get; set; }
            public long PartLocationId { get; set; }
            /// <summary>
            /// Nullable here, unlike the non-nullable id in DeliveryReportingLocation.
            /// </summary>
            public long? ProductRecordId { get; set; }
            public decimal Quantity { get; set; }
        }
        public class MonitorResponse
        {
            public long EntityId { get; set; }
        }

        public class CustomerInvoice
        {
            public CustomerInvoice()
            {
                // Starts Rows empty so callers can add rows at once.
                Rows = new List<CustomerInvoiceRow>();
            }
            public long CustomerId { get; set; }
            public long OrderTypeId { get; set; }
            public List<CustomerInvoiceRow> Rows { get; set; }
        }

        public class CustomerInvoiceRow
        {
            public CustomerInvoiceRow()
            {
                // Same empty-list start as CustomerInvoice.Rows.
                DeliveryReportingLocations = new List<DeliveryReportingLocation>();
            }
            public long PartId { get; set; }
            public decimal OrderedQuantity { get; set; }

            public int OrderRowType { get; set; }
            public bool AffectStockBalance { get; set; }
            public List<DeliveryReportingLocation> DeliveryReportingLocations { get; set; }
        }

        public class DeliveryReportingLocation
        {
            public decimal Quantity { get; set; }
            public long PartLocationId { get; set; }
            public long ProductRecordId { get; set; }


        }
    }
}
