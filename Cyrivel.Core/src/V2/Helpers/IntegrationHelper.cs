/*
 * Sends warehouse transactions to external ERP systems. PostData chooses an OracleNetSuiteAPI call
 * from the transaction type, but only for the "garvonia" company; disposals and write-offs are
 * first rolled up into per-item stock adjustments. EnableIntegrationAps reads a per-company on/off
 * flag. The Pelvilix methods post goods receipts one by one. They also build TransferInLine rows
 * from delivery-order or receiving tables and hand them to PostTransferInAsync, which sends one
 * transfer-in confirmation per order.
 */
using Cyrivel.Data.Model;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Data.Models;
using Cyrivel.Core.Logics.Integration.GARVONIA;
using System.Data.Entity;
using System.Linq;
using Dapper;

namespace Cyrivel.Core.V2.Helpers
{
    public class IntegrationHelper
    {
        /// <summary>
        /// Returns a new, empty ResponseModel when the company is not "garvonia" or the transaction
        /// type has no case below. Otherwise it returns the response of the chosen
        /// OracleNetSuiteAPI call.
        /// </summary>
        public static ResponseModel PostData(IntegrationModel model)
        {
            ResponseModel response = new ResponseModel();

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var company = db.a_company.Find(model.CompId);

                // ToLower makes the match ignore case, so "Garvonia" and "GARVONIA" take this
                // branch too.
                if (company.Code.ToLower() == "garvonia")
                {
                    switch (model.TransactionType)
                    {
                        // All three inbound types are posted as the same item receipt.
                        case TransactionType.StockIn:
                        case TransactionType.PoReceiving:
                        case TransactionType.TransferIn:
                            response = OracleNetSuiteAPI.PostItemReceipt(model);
                            break;
                        case TransactionType.StockOut:
                            response = OracleNetSuiteAPI.PostItemFulfillment(model);
                            break;
                        case TransactionType.DisposalStockOut:

                            // The warehouse supplies the adjustment location and, through its
                            // entity, the subsidiary.
                            var disWarehouse = db.a_warehouse.Find(model.WarehouseId);

                            var disposalSKUwithQty = new List<SKUwithQty>();

                            //group same sku
                            foreach (var serial in model.DisposalSerials)
                            {
                                // Serials are summed per item master. Example: two serials of item
                                // 5 with Qty 2 and 3 give one entry with Qty 5, which later
                                // becomes one line with adjust_qty -5.
                                var sku = disposalSKUwithQty.FirstOrDefault(s => s.ItemMasterId == serial.a_item_serial.ItemMasterId);

                                if (sku == null)
                                {
                                    SKUwithQty package = new SKUwithQty();
                                    package.ItemMasterId = serial.a_item_serial.ItemMasterId.Value;
                                    package.Qty = serial.a_item_serial.Qty;
                                    disposalSKUwithQty.Add(package);
                                }
                                else
                                {
                                    sku.Qty += serial.a_item_serial.Qty;
                                }

                            }


                            //create adjustment lines
                            foreach (var sku in disposalSKUwithQty)
                            {
                                var invAdj = new ItemDetailsModel();
                                invAdj.item_id = db.a_item_master.Find(sku.ItemMasterId).Code;
                                invAdj.location = disWarehouse.Code;
                                // The quantity is negated because the disposal takes the stock out
                                // of the warehouse.
                                invAdj.adjust_qty = -sku.Qty;
                                // Lines are appended to the items the model already holds, not
                                // swapped in for them.
                                model.InventoryAdjsModel.items.Add(invAdj);
                            }

                            model.InventoryAdjsModel.subsidiary = disWarehouse.a_entity.Code;

                            response = OracleNetSuiteAPI.PostItemAdjustment(model);

                            break;
                        case TransactionType.WriteOff:

                            // Same rollup as the disposal case, but it reads WriteOffSerials.
                            var woWarehouse = db.a_warehouse.Find(model.WarehouseId);

                            var woSKUwithQty = new List<SKUwithQty>();

                            //group same sku
                            foreach (var serial in model.WriteOffSerials)
                            {
                                var sku = woSKUwithQty.FirstOrDefault(s => s.ItemMasterId == serial.a_item_serial.ItemMasterId);

                                if (sku == null)
                                {
                                    SKUwithQty package = new SKUwithQty();
                                    package.ItemMasterId = serial.a_item_serial.ItemMasterId.Value;
                                    package.Qty = serial.a_item_serial.Qty;
                                    woSKUwithQty.Add(package);
                                }
                                else
                                {
                                    sku.Qty += serial.a_item_serial.Qty;
                                }

                            }

                            //create adjustment lines
                            foreach (var sku in woSKUwithQty)
                            {
                                var invAdj = new ItemDetailsModel();
                                invAdj.item_id = db.a_item_master.Find(sku.ItemMasterId).Code;
                                invAdj.location = woWarehouse.Code; 
                                invAdj.adjust_qty = -sku.Qty;
                                model.InventoryAdjsModel.items.Add(invAdj);
                            }

                            model.InventoryAdjsModel.subsidiary = woWarehouse.a_entity.Code;

                            response = OracleNetSuiteAPI.PostItemAdjustment(model);

                            break;
                    }
                }

            }

            return response;
        }


        /// <summary>
        /// True when a_system_layout has a row for this company and name whose BitValue is set and
        /// whose SystemLayoutId is above 0. With no row, QueryFirstOrDefaultAsync&lt;int&gt; gives
        /// 0, so the result is false.
        /// </summary>
        public static async Task<bool> EnableIntegrationAps(int compId, string integrationName)
        {
            bool isEnableIntegration = false;

            using (var cn = new CyrivelDataEntities().Database.Connection)
            {
                var sql = @"SELECT SystemLayoutId FROM a_system_layout WHERE CompanyId = @CompanyId AND Name = @Name AND BitValue";
                var _isEnableIntegration = await cn.QueryFirstOrDefaultAsync<int>(sql, new { CompanyId = compId, Name = integrationName}).ConfigureAwait(false);
                if (_isEnableIntegration > 0)
                    isEnableIntegration = true;
            }

            return isEnableIntegration;
        }

        /// <summary>
        /// Posts the goods receipts of a receiving to the ERP, one receipt after another, as the
        /// integration user. A receipt is matched to its receiving by SUDO and WHLO.
        /// </summary>
        public static async Task CreateGoodsReceivedTask(int compId, List<Cyrivel.Core.Models.Pelvilix.GoodsReceivingModel> models, bool enableDebugMode)
        {
            // Each receipt is awaited before the next starts, so they are posted in list order.
            // The user is always id 1, "integration.user".
            foreach (var model in models)
            {
                await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.GoodsReceiving(compId, 1, "integration.user", model, enableDebugMode, "POASNReceiving").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Confirms to the ERP what a VSFA (delivery order) receiving run took in: one transfer-in
        /// confirmation per delivery order, a line per order line with the scanned quantity.
        /// </summary>
        public static async Task SendPelvilixSerialReceivingStatusAsync(int compId, int userId, string userName, List<JsonItemSerial> serials)
        {
            // A null or empty list returns before any query or post.
            if (serials == null || serials.Count == 0)
                return;

            List<TransferInLine> lines;
            using (var cn = new CyrivelDataEntities().Database.Connection)
            {
                // Each serial's DetailId is a delivery-order detail id; Distinct keeps the IN list
                // free of repeats. The destination warehouse comes through a LEFT JOIN, so
                // WarehouseCode is null when the order has no matching warehouse.
                lines = (await cn.QueryAsync<TransferInLine>(@"SELECT h.DeliveryOrderId OrderId, h.DeliveryRefNo RefNo, d.DeliveryOrderDetailId DetailId, m.Code ItemCode, w.Code WarehouseCode
                    FROM a_delivery_order_detail d
                    INNER JOIN a_delivery_order h ON h.DeliveryOrderId = d.DeliveryOrderId
                    INNER JOIN a_item_master m ON m.ItemMasterId = d.ItemMasterId
                    INNER JOIN a_order o ON o.OrderId = h.OrderId
                    LEFT JOIN a_warehouse w ON w.WarehouseId = o.DestinationWarehouseId
                    WHERE d.DeliveryOrderDetailId IN @Details", new { Details = serials.Select(x => x.DetailId).Distinct() }).ConfigureAwait(false)).ToList();
            }

            // A line's Qty is the sum of the serials scanned against it. Example: serials on
            // detail 7 with Qty 1, 1 and 2 give that line a Qty of 4.
            lines.ForEach(l => l.Qty = serials.Where(x => x.DetailId == l.DetailId).Sum(x => x.Qty));
            await PostTransferInAsync(compId, userId, userName, lines, "DODNReceiving").ConfigureAwait(false);
        }

        /// <summary>
        /// Confirms to the ERP the DO/DN receiving orders a run received into: one transfer-in
        /// confirmation per order, a line per order line with its received quantity; the run's log
        /// lines are written with them.
        /// </summary>
        public static async Task UpdateInstantRegChanges(int compId, IEnumerable<long> orderIds, List<string> logDescription)
        {
            List<TransferInLine> lines;
            using (var cn = new CyrivelDataEntities().Database.Connection)
            {
                // Unlike the delivery-order path, the quantity comes straight from ReceivedQty.
                // Detail rows that are not active are left out.
                lines = (await cn.QueryAsync<TransferInLine>(@"SELECT r.ReceivingId OrderId, r.ReceivingRefNo RefNo, d.ReceivingDetailId DetailId, m.Code ItemCode, w.Code WarehouseCode, d.ReceivedQty Qty
                    FROM a_receiving_detail d
                    INNER JOIN a_receiving r ON r.ReceivingId = d.ReceivingId
                    INNER JOIN a_item_master m ON m.ItemMasterId = d.ItemMasterId
                    LEFT JOIN a_warehouse w ON w.WarehouseId = r.WarehouseId
                    WHERE r.ReceivingId IN @Ids AND d.IsActive", new { Ids = orderIds.ToList() }).ConfigureAwait(false)).ToList();
            }

            // The log is written before posting, and only when there are log lines.
            if (logDescription != null && logDescription.Count > 0)
                new LogHelper { Controller = "Integration", Action = "UpdateInstantRegChanges", CompId = compId }.Log(TransactionType.Receiving.ToString(), logDescription);
            // Receiving confirmations always go as user id 1, "integration.user".
            await PostTransferInAsync(compId, 1, "integration.user", lines, "DODNReceiving").ConfigureAwait(false);
        }

        /// <summary>
        /// Dapper fills these properties by the column aliases in the two queries above, so
        /// renaming one means changing the SQL alias too.
        /// </summary>
        private class TransferInLine
        {
            public long OrderId { get; set; }
            public string RefNo { get; set; }
            public long DetailId { get; set; }
            public string ItemCode { get; set; }
            public string WarehouseCode { get; set; }
            public decimal Qty { get; set; }
        }

        /// <summary>
        /// Does not return until every order's confirmation has been awaited in turn.
        /// </summary>
        private static async Task PostTransferInAsync(int compId, int userId, string userName, List<TransferInLine> lines, string type)
        {
            // One confirmation per OrderId. The reference number and warehouse are taken from the
            // order's first line, so every line of an order is assumed to carry the same values.
            foreach (var order in lines.GroupBy(x => x.OrderId))
            {
                var model = new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationModel
                {
                    RIDN = order.First().RefNo,
                    WHLO = order.First().WarehouseCode
                };
                // RVQA is formatted with the invariant culture, so a decimal point is always '.',
                // as in 2.5. RPDT is the local date on the server at posting time, for example
                // 20240105.
                model.TransferInConfirmationDetails.AddRange(order.Select(l => new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationDetail
                {
                    ITNO = l.ItemCode,
                    RVQA = l.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    RPDT = DateTime.Now.ToString("yyyyMMdd")
                }));
                // order.Key, the order id, is passed along with the model.
                await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.TransferInConfirmation(compId, userId, userName, model, true, type, order.Key).ConfigureAwait(false);
            }
        }

    }
}
