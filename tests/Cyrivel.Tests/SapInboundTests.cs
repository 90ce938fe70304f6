using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Dorvanix SAP inbound: the ERP posts its ASNs with the API key.</summary>
    [Collection("Cyrivel")]
    public class SapInboundTests : JobTest
    {
        const string Route = "/api/v1/dorvanix/sap/Inbound/PostASN";

        public SapInboundTests(CyrivelFactory factory) : base(factory)
        {
        }

        static object Asn(string asnNumber, string poNumber, string sku)
        {
            return new { ASNNumber = asnNumber, ASNType = "PO", PONumber = poNumber, ASNDate = "20261214", Details = new[] { new { AsnLineNumber = "10", Qty = 5, Sku = sku } } };
        }

        [Fact]
        public async Task Asn_for_a_po_becomes_a_receiving_with_the_po_lines_uom_and_hub_clients_are_told()
        {
            string poNumber = Unique("PO"), asnNumber = Unique("ASN"), code = Unique("SKU");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(code);
            long poId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = poNumber, DocType = "PO", VendorId = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = poId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 5, IsActive = 1, CreatedBy = 1 });

            HubConnection hub = await HubAsync("NotificationHub");
            var told = new TaskCompletionSource<JsonElement>();
            hub.On<JsonElement>("ActionNotification", n =>
            {
                if (n.GetProperty("message").GetString().Contains(asnNumber))
                    told.TrySetResult(n);
            });
            await hub.StartAsync();

            JObject answer = await CallAsync(ApiKeyClient(), HttpMethod.Post, Route, Asn(asnNumber, poNumber, code));

            Assert.True((bool)answer["responseDetail"][0]["success"], answer.ToString());
            Assert.Equal(poNumber, (string)answer["responseDetail"][0]["identifier"]);
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId
                WHERE r.ReceivingRefNo = @asnNumber AND r.DocType = 'ASN' AND r.RefReceivingId = @poId AND r.WarehouseId = @warehouseId AND r.DocDate = '2026-12-14'
                AND d.LineNo = 10 AND d.ItemMasterId = @item AND d.ItemUomId = @uom AND d.Qty = 5", new { asnNumber, poId, warehouseId, item = sku.Item, uom = sku.Uom }));
            Assert.Same(told.Task, await Task.WhenAny(told.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal("a_receiving", told.Task.Result.GetProperty("tableName").GetString());
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task An_asn_number_already_in_the_system_is_refused_and_nothing_is_written()
        {
            string poNumber = Unique("PO"), asnNumber = Unique("ASN"), code = Unique("SKU");
            Sku(code);
            Insert("a_receiving", new { CompanyId, WarehouseId, ReceivingRefNo = poNumber, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving", new { CompanyId, WarehouseId, ReceivingRefNo = asnNumber, DocType = "ASN", IsActive = 1, CreatedBy = 1 });

            HttpResponseMessage response = await ApiKeyClient().PostAsync(Route, Json(Asn(asnNumber, poNumber, code)));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            JObject answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("Existing ASN (" + asnNumber + ") found in system", (string)answer["responseDetail"][0]["message"]);
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @asnNumber", new { asnNumber }));
        }

        [Fact]
        public async Task Closing_a_po_saves_it_closed_and_a_second_close_is_refused()
        {
            string poNumber = Unique("PO");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            long poId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = poNumber, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            var close = new { DocType = "PO", OrderNumber = poNumber, Status = "CL", DeletionFlag = "0" };

            JObject closed = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Inbound/PostOrderStatus", close);

            Assert.True((bool)closed["responseDetail"][0]["success"], closed.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @poId AND IsClosed = 1 AND IsReceived = 1", new { poId }));
            HttpResponseMessage again = await ApiKeyClient().PostAsync("/api/v1/dorvanix/sap/Inbound/PostOrderStatus", Json(close));
            Assert.Contains("already received/closed", await again.Content.ReadAsStringAsync());
        }
    }
}
