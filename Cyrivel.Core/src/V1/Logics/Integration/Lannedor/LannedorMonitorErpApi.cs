/*
 * Pulls order changes from an external ERP into local receivings (purchase orders) and reservation
 * orders with their pickings. SyncOrders reads a change log from a cutoff time and sends each
 * purchase order id and customer order id to a create or update step, depending on whether a local
 * record already carries that id as its integration key. Updates build the new state on in-memory
 * entities and write it with Dapper Plus bulk operations inside a TransactionScope. Each write is
 * bracketed by a before-snapshot and an after-snapshot from InventoryHelper, and the pair is
 * stored as an order transaction history entry. The connection settings are static and shared by
 * every instance, while the company id, user id and logger belong to each instance.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V2.DeadlockResilience;
using Z.Dapper.Plus;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        /// <summary>
        /// These settings are static, so assigning any of them changes it for every instance in the
        /// process, including ones already constructed.
        /// </summary>
        public static string Scheme { get; set; }
        public static string Host { get; set; }
        public static string Port { get; set; }
        public static string LanguageCode { get; set; }
        public static string CompanyNumber { get; set; }

        public static string AuthEndpoint { get; set; }
        public static string Username { get; set; }
        public static string Password { get; set; }

        public static string GetWarehousesEndpoint { get; set; }
        public static string GetSuppliersEndpoint { get; set; }
        public static string GetCustomersEndpoint { get; set; }
        public static string GetPartsEndpoint { get; set; }
        public static string GetProductGroupsEndpoint { get; set; }
        public static string GetPurchaseOrdersEndpoint { get; set; }
        public static string GetPurchaseOrderRowsEndpoint { get; set; }
        public static string ReportArrivalsEndpoint { get; set; }
        public static string ReportDeliveriesEndpoint { get; set; }
        public static string GetCustomerOrdersEndpoint { get; set; }
        public static string GetCustomerOrderRowsEndpoint { get; set; }
        public static string GetPartLocationsEndpoint { get; set; }
        public static string UnplannedArrivalStockMovementEndpoint { get; set; }
        public static string UnplannedWithdrawalStockMovementEndpoint { get; set; }
        public static string GetEntityChangeLogsEndpoint { get; set; }
        public static string GetUnplannedStockMovementReasonCodesEndpoint { get; set; }
        public static string AddCustomerOrderInvoiceRowEndpoint { get; set; }

        /// <summary>
        /// The client factory comes from a static provider, so every instance uses the same
        /// factory.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        private readonly int _compId;
        private readonly int _userId;
        private readonly LogHelper _logger;

        private string MonitorSessionId { get; set; }
        private readonly string _authKeyName = "X-Monitor-SessionId";

        private readonly Guid _purchaseOrdersGUID = new Guid("3A8DD78D-902D-4E50-8DE6-C0AEE4CE582E");
        private readonly Guid _customerOrdersGUID = new Guid("9A008BAB-1814-43EC-AFA5-4E42A5C3B36C");

        /// <summary>
        /// _compId keys every log entry, and _userId fills the Created/Updated/Deactivated/Closed
        /// "By" audit fields on each write this class makes.
        /// </summary>
        public LannedorMonitorErpApi(int compId, int userId, LogHelper logger)
        {
            _httpClientFactory = HttpClientFactoryProvider.HttpClientFactory;

            _compId = compId;
            _userId = userId;
            _logger = logger;

            // Wait() blocks the constructor until session initialization finishes, so the instance
            // is ready once construction returns; a failure in the task surfaces here wrapped in
            // an AggregateException.
            InitializeMonitorSessionIdAsync(compId).Wait();
        }

        /// <summary>
        /// resp.success is set to true whenever both loops run to the end. Failures that
        /// UpdateOrder or CloseReceiving catch are only logged, so they do not stop the loop or
        /// change the result.
        /// </summary>
        public async Task<JsonSimpleResponse> SyncOrders(DateTime? cutoffDateTime)
        {
            await _logger.LogAsync(_compId, "SyncOrders", "Sync Orders start.");

            var resp = new JsonSimpleResponse();

            var ordersToUpdate = await GetMonitorEntityChangeLog(cutoffDateTime);

            // Purchase orders are processed before customer orders. For each id, a null lookup
            // result sends it to CreateReceiving, and continue keeps the freshly created receiving
            // from also going through UpdateReceiving.
            foreach (var id in ordersToUpdate.PurchaseOrderIdList)
            {
                var existReceiving = await GetReceivingByIntegrationKey(id);
                if (existReceiving == null)
                {
                    await CreateReceiving(id);
                    continue;
                }
                
                await UpdateReceiving(id, existReceiving);
            }

            // Same create-or-update split as above, keyed on the local order's integration key.
            foreach (var id in ordersToUpdate.CustomerOrderIdList)
            {
                var existOrder = await GetOrderByIntegrationKey(id);
                if (existOrder == null)
                {
                    await CreateOrder(id);
                    continue;
                }

                await UpdateOrder(id, existOrder);
            }

            await _logger.LogAsync(_compId, "SyncOrders", "Sync Orders end.");
            resp.success = true;
            return resp;
        }

        #region purchase order

        /// <summary>
        /// The second argument is passed as null. Exceptions are logged and swallowed, so the
        /// caller carries on.
        /// </summary>
        private async Task CancelReceiving(a_receiving receiving)
        {
            try
            {
                var receivingService = new ReceivingService(_logger);
                await receivingService.CancelReceivingByIdAsync(receiving.ReceivingId, null);

            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "CancelReceiving", ex);
            }
        }

        /// <summary>
        /// All three state flags (closed, generated, received) are set together, each with the
        /// current user and local time, on the object the caller passed in.
        /// </summary>
        private async Task CloseReceiving(a_receiving existReceiving)
        {
            try
            {
                existReceiving.IsClosed = true;
                existReceiving.ClosedBy = _userId;
                existReceiving.ClosedDate = DateTime.Now;

                existReceiving.IsGenerated = true;
                existReceiving.GeneratedBy = _userId;
                existReceiving.GeneratedDate = DateTime.Now;

                existReceiving.IsReceived = true;
                existReceiving.ReceivedBy = _userId;
                existReceiving.ReceivedDate = DateTime.Now;

                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    using (var connection = db.Database.Connection)
                    {
                        var dapperOrderTran = new List<OrderTransactionModel>();

                        // The before-snapshot is read from a fresh context with AsNoTracking. It
                        // therefore reflects the stored row rather than the flags just changed in
                        // memory. Within Step1 and Step2, the argument position chooses the entity
                        // kind, and here it is the receiving slot.
                        var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(await db.a_receiving.AsNoTracking().FirstOrDefaultAsync(s => s.ReceivingId == existReceiving.ReceivingId), null, null, null);

                        var transactionOptions = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
                        // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction
                        // follow the awaits. Disposing the scope without reaching Complete rolls
                        // the bulk update back, and the timeout is five minutes.
                        using (var scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                        {
                            var context = new DapperPlusContext(connection);

                            DapperExtensions.pipeline.Execute(() =>
                            {                                
                                context.BulkUpdate(existReceiving);
                            });
                            
                            scope.Complete();
                        }

                        // This after-state is re-read only after the scope has committed. Step2
                        // compares it with the snapshot from Step1 to build the history entry,
                        // which is recorded as OperationType.CloseOrder.
                        var newReceiving = await db.a_receiving.AsNoTracking().FirstOrDefaultAsync(s => s.ReceivingId == existReceiving.ReceivingId);

                        orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, newReceiving, null, null, null);
                        dapperOrderTran.Add(orderTran);

                        if (dapperOrderTran.Any())
                        {
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, _userId, _logger.Username, _logger.ClientIP, _compId, OperationType.CloseOrder);
                        }

                        await _logger.LogAsync(_compId, "CloseReceiving", $"Receiving Order ({existReceiving.ReceivingRefNo}) have been closed successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "CloseReceiving", ex);
            }
        }        
        #endregion

        #region customer order

        /// <summary>
        /// Orders that are already cancelled, closed, issued or issued by DO are left untouched.
        /// The rest are compared with the ERP copy fetched by GetMonitorCustomerOrder.
        /// </summary>
        private async Task UpdateOrder(long id, a_order existOrder)
        {
            try
            {
                if (existOrder.IsCancelled || existOrder.IsClosed || existOrder.IsIssued || existOrder.IsIssuedDO)
                {
                    return;
                }

                var monitorCustomerOrder = await GetMonitorCustomerOrder(id, existOrder);
                if (monitorCustomerOrder == null)
                {
                    return;
                }

                // Orders whose ERP order type has this exact description are skipped entirely.
                if (monitorCustomerOrder.OrderType.Description == "Non-RFID Order")
                {
                    return;
                }

                // Status is checked before lifecycle state. An ERP order that is both History and
                // RemovableCandidate is therefore closed, not cancelled.
                if (monitorCustomerOrder.Status == (int)CustomerOrderStatus.History)
                {
                    await CloseOrder(existOrder);
                    return;
                }

                if (monitorCustomerOrder.LifeCycleState == (int)LifeCycleState.RemovableCandidate)
                {
                    await CancelOrder(existOrder);
                    return;
                }

                // The customer changes only when the ERP customer id maps to a local customer;
                // otherwise the order keeps its current customer.
                if (existOrder.a_customer.IntegrationKey != monitorCustomerOrder.CustomerId)
                {
                    var existCustomer = await GetCustomerByIntegrationKey(monitorCustomerOrder.CustomerId);
                    if (existCustomer != null)
                    {
                        existOrder.CustomerId = existCustomer.CustomerId;
                    }
                }

                // Only the first active picking is used. Without one the method returns before any
                // write, so even a customer change made just above is not saved.
                var existPicking = existOrder.a_picking.FirstOrDefault(s => s.IsActive);

                if (existPicking == null)
                {
                    return;
                }

                // This deactivates local rows whose integration key no longer appears among the
                // ERP row ids. Rows without an integration key are never touched. For example,
                // with ERP ids {5,6}, a detail keyed 7 with PickedQty 2 stays active, but its
                // active picking detail is still deactivated.
                var customerOrderRowIds = new HashSet<long>(monitorCustomerOrder.Rows.Select(s => s.Id));
                foreach (var orderDetail in existOrder.a_order_detail.Where(s => s.IntegrationKey != null && !customerOrderRowIds.Contains(s.IntegrationKey.Value)).ToList())
                {
                    if (orderDetail.PickedQty == 0 && orderDetail.IssuedDOQty == 0 && orderDetail.IssuedQty == 0)
                    {
                        orderDetail.IsActive = false;
                        orderDetail.DeactivatedBy = _userId;
                        orderDetail.DeactivatedDate = DateTime.Now;
                    }
                    
                    var existPickingDetail = existPicking.a_picking_detail.FirstOrDefault(s => s.IsActive && s.OrderDetailId == orderDetail.OrderDetailId);
                    if (existPickingDetail != null)
                    {
                        existPickingDetail.IsActive = false;
                        existPickingDetail.DeactivatedBy = _userId;
                        existPickingDetail.DeactivatedDate = DateTime.Now;
                    }
                }

                var dapperOrderDetail = new List<a_order_detail>();

                // An order with no detail yet starts from 0. Inactive rows count too, so a new
                // line number never reuses a deactivated line's number.
                var lastLineNo = existOrder.a_order_detail.Select(s => s.LineNo).DefaultIfEmpty(0).Max();
                foreach (var customerOrderDetail in monitorCustomerOrder.Rows)
                {
                    #region cancelled row
                    // History rows are skipped here. Their ids are still in customerOrderRowIds,
                    // so the removal loop above leaves their local detail alone as well.
                    if (customerOrderDetail.Status == (int)CustomerOrderRowStatus.History)
                    {
                        continue;
                    }
                    #endregion

                    #region active row
                    // Item master and UOM are resolved for every non-history row by part, unit and
                    // conversion factor, whether the row is new or already exists.
                    var existItemMaster = await GetItemMaster(customerOrderDetail.Part);
                    var existItemUom = await GetItemUom(existItemMaster.ItemMasterId, customerOrderDetail.Unit, customerOrderDetail.ConversionFactor);

                    // Only active details match. An ERP row whose local detail was deactivated
                    // earlier is therefore inserted again as a new detail with a new line number.
                    var existOrderDetail = existOrder.a_order_detail.FirstOrDefault(s => s.IsActive && s.IntegrationKey == customerOrderDetail.Id);
                    if (existOrderDetail == null)
                    {
                        // For example, if the existing LineNo values are 1, 2 and 3, two new ERP
                        // rows get 4 and 5.
                        lastLineNo += 1;

                        // New details go only into dapperOrderDetail, not into
                        // existOrder.a_order_detail, so they are inserted below rather than caught
                        // by the order's bulk update. ReservedQty is not set here, while updated
                        // rows get it below.
                        existOrderDetail = new a_order_detail
                        {
                            LineNo = lastLineNo,
                            OrderId = existOrder.OrderId,
                            ItemMasterId = existItemMaster.ItemMasterId,
                            ItemUomId = existItemUom.ItemUomId,
                            Qty = customerOrderDetail.OrderedQuantity,
                            IsActive = true,
                            CreatedBy = _userId,
                            CreatedDate = DateTime.Now,
                            IntegrationKey = customerOrderDetail.Id
                        };

                        var newPickingDetail = new a_picking_detail
                        {
                            PickingId = existPicking.PickingId,
                            Qty = customerOrderDetail.OrderedQuantity,
                            IsActive = true,
                            CreatedBy = _userId,
                            CreatedDate = DateTime.Now
                        };

                        // The picking detail rides on the new order detail's collection. Its
                        // OrderDetailId is still unknown at this point and is filled in during the
                        // bulk insert.
                        existOrderDetail.a_picking_detail.Add(newPickingDetail);

                        dapperOrderDetail.Add(existOrderDetail);
                        continue;
                    }

                    // A row is left unchanged if the new ordered quantity would fall below what is
                    // already picked, issued or issued by DO. For example, PickedQty 5 with
                    // ordered 3 is skipped, while ordered 5 is applied because 5 > 5 is false.
                    if (existOrderDetail.PickedQty > customerOrderDetail.OrderedQuantity ||
                        existOrderDetail.IssuedQty > customerOrderDetail.OrderedQuantity ||
                        existOrderDetail.IssuedDOQty > customerOrderDetail.OrderedQuantity)
                    {
                        continue;                        
                    }

                    existOrderDetail.ItemMasterId = existItemMaster.ItemMasterId;
                    existOrderDetail.ItemUomId = existItemUom.ItemUomId;
                    // Qty and ReservedQty both follow the ERP ordered quantity.
                    existOrderDetail.Qty = customerOrderDetail.OrderedQuantity;
                    existOrderDetail.ReservedQty = customerOrderDetail.OrderedQuantity;
                    
                    existOrderDetail.UpdatedBy = _userId;
                    existOrderDetail.UpdatedDate = DateTime.Now;

                    // The matching active picking detail takes the same quantity, so picking and
                    // order stay equal for this row.
                    var existPickingDetail = existPicking.a_picking_detail.FirstOrDefault(s => s.IsActive && s.OrderDetailId == existOrderDetail.OrderDetailId);
                    if (existPickingDetail != null)
                    {
                        existPickingDetail.Qty = customerOrderDetail.OrderedQuantity;
                        existPickingDetail.UpdatedBy = _userId;
                        existPickingDetail.UpdatedDate = DateTime.Now;
                    }
                    #endregion

                }

                // The order and picking audit fields are stamped even when no row actually
                // changed.
                existOrder.UpdatedBy = _userId;
                existOrder.UpdatedDate = DateTime.Now;

                existPicking.UpdatedBy = _userId;
                existPicking.UpdatedDate = DateTime.Now;

                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    using (var connection = db.Database.Connection)
                    {
                        var dapperOrderTran = new List<OrderTransactionModel>();

                        // The before-snapshots of order and picking are read from a fresh context,
                        // which keeps them free of the in-memory edits above. Which argument slot
                        // is filled selects the entity kind.
                        var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId), null, null);
                        var pickingTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId), null);

                        var transactionOptions = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };
                        using (var scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                        {
                            var context = new DapperPlusContext(connection);
                            // Mapping OrderDetailId as identity makes BulkInsert write each
                            // generated id back onto the new detail. The ThenBulkInsert lambda
                            // then copies that id into its picking details before inserting them.
                            context.Entity<a_order_detail>().Identity(s => s.OrderDetailId);

                            DapperExtensions.pipeline.Execute(() =>
                            {
                                // This cascades to every loaded order detail, including those
                                // deactivated or requantified above. It runs before the inserts,
                                // so new rows are not in this collection.
                                context.BulkUpdate(existOrder)
                                    .ThenBulkUpdate(s => s.a_order_detail);

                                // The picking's detail collection carries both the deactivations
                                // from the removal loop and the quantity changes.
                                context.BulkUpdate(existPicking)
                                    .ThenBulkUpdate(s => s.a_picking_detail);

                                if (dapperOrderDetail.Any())
                                {
                                    context.BulkInsert(dapperOrderDetail)
                                        .ThenBulkInsert(s =>
                                        {
                                            foreach (var i in s.a_picking_detail)
                                            {
                                                i.OrderDetailId = s.OrderDetailId;
                                            }
                                            return s.a_picking_detail;
                                        });
                                }
                            });

                            scope.Complete();
                        }

                        // The after-state of order and picking is read only after the commit. This
                        // yields two history entries, one for the order and one for the picking,
                        // stored under OperationType.UpdateOrder.
                        var newOrder = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId);

                        orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, newOrder, null, null);
                        dapperOrderTran.Add(orderTran);

                        var newPicking = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId);

                        pickingTran = await InventoryHelper.UpdateOrderTransactionStep2Async(pickingTran, null, null, newPicking, null);
                        dapperOrderTran.Add(pickingTran);

                        if (dapperOrderTran.Any())
                        {
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, _userId, _logger.Username, _logger.ClientIP, _compId, OperationType.UpdateOrder);
                        }

                        await _logger.LogAsync(_compId, "UpdateOrder", $"Reservation Order & Picking Order ({existOrder.RefNo}) have been updated successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so SyncOrders moves on to the next id. A
                // throw before scope.Complete rolls back every bulk write made in this call.
                _logger.ExceptionLog(_compId, "UpdateOrder", ex);
            }
        }
        #endregion

    }
}
