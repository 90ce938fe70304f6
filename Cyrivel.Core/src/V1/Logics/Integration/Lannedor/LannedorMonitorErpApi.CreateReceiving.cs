/*
 * Copies a Monitor ERP purchase order into a new receiving header with detail lines, then records
 * inventory order transactions for it. The order is skipped when it is missing, has the "Non-RFID
 * Order" type, or has Declined or History status. Warehouse and vendor are matched by integration
 * key, and each non-History row becomes one detail line. The header and its details are
 * bulk-inserted inside a five-minute transaction scope, and the header's generated identity is
 * copied into every detail before the details are inserted. After commit, the saved header is read
 * back and passed through the two InventoryHelper steps; any exception is logged rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System.Data.SqlClient;
using Z.Dapper.Plus;
using Newtonsoft.Json;
using System.Transactions;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        /// <summary>
        /// The id is the ERP purchase order id; it is stored as the header's IntegrationKey only
        /// when GetMonitorPurchaseOrder returns that order.
        /// </summary>
        public async Task CreateReceiving(long id)
        {
            try
            {
                a_receiving newReceiving;
                var purchaseOrderDetail = await GetMonitorPurchaseOrder(id);
                if (purchaseOrderDetail != null && purchaseOrderDetail.OrderType.Description != "Non-RFID Order" && (purchaseOrderDetail.Status != (int)PurchaseOrderStatus.Declined && purchaseOrderDetail.Status != (int)PurchaseOrderStatus.History))
                {
                    var warehouse = await GetWarehouseByIntegrationKey(purchaseOrderDetail.WarehouseId);
                    // With no warehouse mapped to the order's WarehouseId, nothing is written and
                    // nothing is logged.
                    if (warehouse != null)
                    {
                        newReceiving = new a_receiving()
                        {
                            CompanyId = _compId,
                            WarehouseId = warehouse.WarehouseId,
                            ReceivingRefNo = purchaseOrderDetail.OrderNumber,
                            DocType = "Generate",
                            DocDate = purchaseOrderDetail.OrderDate.LocalDateTime,
                            IsActive = true,
                            CreatedBy = _userId,
                            CreatedDate = DateTime.Now,
                            IntegrationKey = purchaseOrderDetail.Id,
                        };
                        // The vendor is looked up only for a positive contact id, and VendorId
                        // stays unset when no vendor matches.
                        if (purchaseOrderDetail.BusinessContactId > 0)
                        {
                            var vendor = await GetVendorByIntegrationKey(purchaseOrderDetail.BusinessContactId);
                            if (vendor != null)
                            {
                                newReceiving.VendorId = vendor.VendorId;
                            }
                        }
                        // Only kept rows are numbered, so for rows History, Open and Open the two
                        // Open rows get LineNo 1 and 2.
                        int seq = 0;
                        foreach (var row in purchaseOrderDetail.Rows)
                        {
                            if (row.RowStatus != (int)PurchaseOrderRowStatus.History)
                            {
                                // If either lookup returns null, the member access throws, the
                                // catch below logs it, and no receiving is written.
                                var item = await GetItemMaster(row.Part);
                                var uom = await GetItemUom(item.ItemMasterId, row.Unit, row.ConversionFactor);
                                // ReceivingId is still the default here; the real value is set in
                                // the ThenBulkInsert callback once the header insert has produced
                                // its identity.
                                newReceiving.a_receiving_detail.Add(new a_receiving_detail
                                {
                                    LineNo = ++seq,
                                    ReceivingId = newReceiving.ReceivingId,
                                    ItemMasterId = item.ItemMasterId,
                                    ItemUomId = uom.ItemUomId,
                                    Qty = row.OrderedQuantity,
                                    IsActive = true,
                                    CreatedBy = _userId,
                                    CreatedDate = DateTime.Now,
                                    IntegrationKey = row.Id,
                                    CtnNumber = purchaseOrderDetail.OurReferenceName
                                });
                            }
                        }
                        using (var context = new CyrivelDataEntities())
                        using (var conn = context.Database.Connection)
                        {
                            var option = new TransactionOptions()
                            {
                                Timeout = TimeSpan.FromMinutes(5)
                            };
                            using (var transaction = new TransactionScope(TransactionScopeOption.Required, option, TransactionScopeAsyncFlowOption.Enabled))
                            {
                                var dapperContext = new DapperPlusContext(conn);
                                // Mapping ReceivingId as the identity makes BulkInsert write the
                                // generated key back into newReceiving, which both the detail
                                // callback and the read-back after commit depend on.
                                dapperContext.Entity<a_receiving>().Identity(s => s.ReceivingId);
                                DapperExtensions.pipeline.Execute(() =>
                                {
                                    // ThenBulkInsert runs after the header row exists, so each
                                    // detail gets the header's new key before the details are
                                    // inserted.
                                    dapperContext.BulkInsert(newReceiving).ThenBulkInsert(s =>
                                    {
                                        foreach (var receivingDetail in s.a_receiving_detail)
                                        {
                                            receivingDetail.ReceivingId = s.ReceivingId;
                                        }
                                        return s.a_receiving_detail;
                                    });
                                });
                                // Without Complete, disposing the scope rolls back both the header
                                // and the detail inserts.
                                transaction.Complete();
                            }
                            var purchaseReceiving = new List<OrderTransactionModel>();
                            // The header is read back untracked after commit, by the identity that
                            // BulkInsert assigned.
                            var existReceiving = await context.a_receiving.AsNoTracking()
                                                                        .FirstOrDefaultAsync(s => s.ReceivingId == newReceiving.ReceivingId);

                            purchaseReceiving.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(existReceiving));
                            if (purchaseReceiving.Any())
                            {
                                await InventoryHelper.UpdateOrderTransactionWithConnAsync(purchaseReceiving, _userId, _logger.Username, _logger.ClientIP, _compId, OperationType.Create);
                            }
                            await _logger.LogAsync(_compId, "CreateReceiving", $"Receiving Order ({newReceiving.ReceivingRefNo}) has been created successfully.");
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Errors are logged but not rethrown, so the caller cannot tell a failed receiving
                // from a skipped one.
                _logger.ExceptionLog(_compId, "CreateReceiving", error);
            }
        }
    }
}
