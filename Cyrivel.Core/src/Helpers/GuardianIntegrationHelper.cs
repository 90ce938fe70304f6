/*
 * Looks up one serial with its item, unit and warehouse, turns it into a signed stock adjustment
 * and posts it as JSON to the Guardian service. A missing setting, an unknown serial, a failed
 * request or a timeout is caught and folded into the returned ResponseModel, so the outcome
 * reaches the log line before the method returns.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using Dapper;
using Newtonsoft.Json;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Posts stock changes to the Guardian system (its address is the GuardianIntegrationUrl
    /// setting): one POST of JSON per serial to {url}/StockAdjustRFIDSimple, the serial's SKU,
    /// unit, quantity and location, added or taken off. The answer is logged and returned.
    /// </summary>
    public static class GuardianIntegrationHelper
    {
        /// <summary>
        /// One client is shared by every call; a Guardian answer slower than one minute cancels the
        /// request, which is then reported as a failure.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };

        public static async Task<ResponseModel> PostStockAdjustRFIDSimple(int userId, string username, int compId, bool isAdd, long itemSerialId, LogHelper Logger)
        {
            var response = new ResponseModel();
            try
            {
                string baseUrl = ConfigurationManager.AppSettings["GuardianIntegrationUrl"];
                if (string.IsNullOrWhiteSpace(baseUrl))
                    throw new InvalidOperationException("The GuardianIntegrationUrl setting is missing");

                dynamic serial;
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // The item, bin, zone and warehouse joins are inner, so a serial lacking any
                    // of them gives no row and the not-found error. The UOM join is outer, so Uom
                    // may be null. Location is the warehouse code, not the bin.
                    serial = conn.Query("select a.Serial, a.Qty, b.Code as Sku, c.Code as Uom, w.Code as Location from a_item_serial a " +
                        "inner join a_item_master b on b.ItemMasterId = a.ItemMasterId left join a_item_uom c on c.ItemUomId = a.ItemUomId " +
                        "inner join a_bin d on d.BinId = a.BinId inner join a_zone z on z.ZoneId = d.ZoneId inner join a_warehouse w on w.WarehouseId = z.WarehouseId " +
                        "where a.ItemSerialId = @ItemSerialId", new { ItemSerialId = itemSerialId }).FirstOrDefault();
                }
                if (serial == null)
                    throw new InvalidOperationException("Serial " + itemSerialId + " not found");

                // Taking stock off sends the negated quantity: a serial of 5 taken off posts Qty
                // -5.
                var body = new
                {
                    Serial = (string)serial.Serial,
                    Sku = (string)serial.Sku,
                    Uom = (string)serial.Uom,
                    Location = (string)serial.Location,
                    Qty = isAdd ? (decimal)serial.Qty : -(decimal)serial.Qty,
                    AdjustBy = username,
                    AdjustDate = DateTime.Now
                };

                using (var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))
                using (var answer = await Client.PostAsync(baseUrl.TrimEnd('/') + "/StockAdjustRFIDSimple", content).ConfigureAwait(false))
                {
                    // A non-success status is not thrown; its body becomes the message for the
                    // log.
                    response.Success = answer.IsSuccessStatusCode;
                    response.Message = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
            }

            // Written for success and error alike, under the company id, with the serial id for
            // tracing.
            Logger.Log(compId, "Guardian Integration", (response.Success ? "Success" : "Error") + ": [" + response.Message + "], Serial Id: [" + itemSerialId + "]");
            return response;
        }
    }
}
