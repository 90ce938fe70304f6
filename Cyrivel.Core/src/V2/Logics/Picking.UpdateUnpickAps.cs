/*
 * Reverses picks for a set of serials in one ambient transaction. UpdateUnpickAps deactivates the
 * picking serial links and recomputes picked quantities on picking and order details from what
 * stays active. It then clears picked flags on pickings, orders and serials, clears the
 * container's child flag once it is empty, and bulk-inserts inventory transaction rows of the
 * unpick type. All SQL runs on one connection taken from the entity context, and later steps read
 * values written by earlier ones, so the statement order matters. The helpers build a scope whose
 * timeout is raised past the framework cap by reflection, and turn the configured entity
 * connection string into a plain MySQL connection.
 */
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Dapper;
using JsonDataClass.HHT;
using MySql.Data.MySqlClient;
using MySqlX.XDevAPI.Common;
using System;
using System.Configuration;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using System.Web;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Success is set to true only after the scope completes; an exception from any statement
        /// propagates, and the scope is disposed without Complete, so every write rolls back. The
        /// request's DetailId values select picking details, PickingSerialId values select links,
        /// ItemSerialId values select serials and OrderId values select pickings.
        /// </summary>
        public static async System.Threading.Tasks.Task<JsonResponse> UpdateUnpickAps(JsonUnpickPosting requestBody, int userId)
        {
            var response = new JsonResponse();
            // The one-minute timeout covers every statement and the bulk insert together; if it
            // runs out the transaction aborts instead of committing.
            var txOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Async flow is enabled so the ambient transaction follows the awaits below, which can
            // resume on another thread because of ConfigureAwait(false).
            using (var scope = new TransactionScope(TransactionScopeOption.Required, txOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The entity context's underlying connection serves both the plain Dapper calls
                // and the bulk context, so all writes share one connection under the scope.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_item_tran_detail>()
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId);

                        // Ignore keeps the detail collection from being mapped as a column.
                        // AfterAction runs once parent rows are inserted or merged and copies each
                        // generated ItemTranId onto its detail rows, which the AlsoBulkInsert
                        // below needs to store the foreign key.
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            });

                        // Returning here leaves the scope uncompleted, which does no harm because
                        // nothing has been written yet.
                        if (!requestBody.Details.Any())
                        {
                            response.Success = false;
                            response.Message = "No data submitted";

                            return response;
                        }

                        // Get order details of selected picking details
                        var checkSelectedRsvDtlQuery = @"
                                                    SELECT 
                                                        OrderId,
                                                        OrderDetailId
                                                    FROM a_order_detail 
                                                    WHERE OrderDetailId IN (SELECT OrderDetailId FROM a_picking_detail WHERE PickingDetailId IN @PickingDetailId)
                        ";
                        // Order ids and order detail ids are read up front from the picking
                        // details so the order-level updates further down can be limited to them.
                        var selectedRsvDetail = await connection.QueryAsync<a_order_detail>(checkSelectedRsvDtlQuery, new { PickingDetailId = requestBody.Details.Select(x => x.DetailId) }).ConfigureAwait(false);

                        // This query must run before the deactivation below. It keeps only rows
                        // whose picking serial link is still active, so after deactivation the
                        // selected serials would drop out and no unpick transactions would be
                        // written. Warehouse and type are passed in as constant columns so each
                        // row arrives complete for TransactionModel.
                        var serialQuery = @"
                                                        SELECT
	                                                        iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Batch AS Batch,
	                                                        pserial.PickingSerialId AS TransactionId,
	                                                        iserial.Qty AS Qty,
                                                            iserial.UnitCost AS Value,
	                                                        iserial.ItemMasterId AS ItemMasterId,
	                                                        iserial.ItemUomId AS ItemUomId,
	                                                        @Warehouse AS WarehouseId,
	                                                        @Type AS TransactionType
                                                        FROM a_picking_serial pserial
                                                        INNER JOIN a_item_serial iserial
	                                                        ON pserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.ItemSerialId IN @SerialId AND pserial.IsActive AND iserial.IsActive
                        ";

                        // Get transaction details of selected serials
                        var serialTranDetailList = await connection.QueryAsync<TransactionModel>(serialQuery, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.Unpick,
                            SerialId = requestBody.Details.Select(x => x.ItemSerialId)
                        }).ConfigureAwait(false);

                        // Update serial not active
                        var updateUnactiveSerialQuery = "UPDATE a_picking_serial SET IsActive = false, DeactivatedBy = @UserId, DeactivatedDate = @UpdatedDate WHERE PickingSerialId IN @PickingSerialId";
                        // Dapper expands each enumerable parameter into an IN list; an empty list
                        // matches no row.
                        await connection.ExecuteAsync(updateUnactiveSerialQuery, new
                        {
                            PickingSerialId = requestBody.Details.Select(x => x.PickingSerialId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Update picking detail pick qty
                        var updatePickingDetailPickedQtyQuery = @"
                                                        UPDATE
	                                                        a_picking_detail AS pdtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        pdtl.PickingDetailId,
		                                                        SUM(pserial.Qty * pserial.IsActive) AS PickedQty 
	                                                        FROM a_picking_detail pdtl
	                                                        INNER JOIN a_picking_serial pserial
		                                                        ON pdtl.PickingDetailId = pserial.PickingDetailId
	                                                        WHERE pserial.PickingDetailId IN @DetailId
	                                                        GROUP BY pdtl.PickingDetailId
                                                        ) AS psummary
	                                                        ON pdtl.PickingDetailId = psummary.PickingDetailId
                                                        SET pdtl.PickedQty = psummary.PickedQty, pdtl.UpdatedBy = @UserId, pdtl.UpdatedDate = @UpdatedDate
                                                        WHERE pdtl.PickingId IN @OrderId
                        ";
                        // IsActive is 0 or 1, so the product keeps only active serials in the sum.
                        // A detail with an active serial of qty 5 and an unpicked serial of qty 3
                        // gets 5 * 1 + 3 * 0 = 5. This relies on the deactivation having run
                        // first. A detail with no serial rows is not in the join and keeps its old
                        // PickedQty.
                        await connection.ExecuteAsync(updatePickingDetailPickedQtyQuery, new
                        {
                            DetailId = requestBody.Details.Select(x => x.DetailId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            OrderId = requestBody.Details.Select(x => x.OrderId)
                        }).ConfigureAwait(false);

                        // Update picking picked status
                        var updatePickingPickedStatusQuery = "UPDATE a_picking SET IsPicked = false, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE PickingId IN @OrderId AND IsPicked";
                        // Only pickings still flagged picked are touched, so UpdatedBy and
                        // UpdatedDate change only on rows whose status actually flips.
                        await connection.ExecuteAsync(updatePickingPickedStatusQuery, new
                        {
                            OrderId = requestBody.Details.Select(x => x.OrderId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Update order detail pick qty
                        var updateOrderDetailPickedQtyQuery = @"
                                                        UPDATE
	                                                        a_order_detail AS odtl
                                                        INNER JOIN 
                                                        (
	                                                        SELECT 
		                                                        OrderDetailId,
		                                                        SUM(PickedQty * IsActive) AS PickedQty 
	                                                        FROM a_picking_detail 
	                                                        WHERE OrderDetailId IN @DetailId
	                                                        GROUP BY OrderDetailId
                                                        ) AS osummary
	                                                        ON odtl.OrderDetailId = osummary.OrderDetailId
                                                        SET odtl.PickedQty = osummary.PickedQty, odtl.UpdatedBy = @UserId, odtl.UpdatedDate = @UpdatedDate
                                                        WHERE odtl.OrderId IN @OrderId 
                        ";
                        // The sum reads the picking detail PickedQty values just written above, so
                        // it must follow that update. Inactive picking details count as zero in
                        // the same way as inactive serials.
                        await connection.ExecuteAsync(updateOrderDetailPickedQtyQuery, new
                        {
                            DetailId = selectedRsvDetail.Select(x => x.OrderDetailId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now,
                            OrderId = selectedRsvDetail.Select(x => x.OrderId)
                        }).ConfigureAwait(false);

                        // Update order picked status
                        var updateOrderPickedStatusQuery = "UPDATE a_order SET IsPicked = false, UpdatedBy = @UserId, UpdatedDate = @UpdatedDate WHERE OrderId IN @OrderId AND IsPicked";
                        // Uses the order ids read at the start, not the request's OrderId values,
                        // which only feed the picking updates.
                        await connection.ExecuteAsync(updateOrderPickedStatusQuery, new
                        {
                            OrderId = selectedRsvDetail.Select(x => x.OrderId),
                            UserId = userId,
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Update picked serial status, remove from parent serial
                        var updatePickedSerialStatusQuery = @"UPDATE a_item_serial SET ParentSerialId = NULL, IsPicked = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId ";
                        // Clearing ParentSerialId before the container check is what lets that
                        // check see the container as empty once its last picked serial is removed.
                        await connection.ExecuteAsync(updatePickedSerialStatusQuery, new
                        {
                            SerialId = requestBody.Details.Select(x => x.ItemSerialId),
                            UpdatedDate = DateTime.Now
                        }).ConfigureAwait(false);

                        // Update container has child when no serial
                        var parentSerialWithItemSerialQuery = @"SELECT ItemSerialId FROM a_item_serial WHERE ParentSerialId = @ParentSerialId AND IsActive";
                        // QueryFirstOrDefault for ulong yields 0 when no active serial still has
                        // the container as its parent.
                        var serialId = await connection.QueryFirstOrDefaultAsync<ulong>(parentSerialWithItemSerialQuery, new
                        {
                            ParentSerialId = requestBody.PickingContainerId
                        }).ConfigureAwait(false);
                        // Zero means the container now holds nothing, so it loses HasChild and its
                        // picked flag. A container that still has one active child keeps both
                        // flags.
                        if (serialId == 0)
                        {
                            var isPickedSerialQuery = @"UPDATE a_item_serial SET HasChild = false, IsPicked = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ParentSerialId";
                            await connection.ExecuteAsync(isPickedSerialQuery, new { ParentSerialId = requestBody.PickingContainerId, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                        }

                        // Seventeen-digit timestamp running from year down to milliseconds, handed
                        // to the helper together with the serial rows.
                        var recDate = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        var itemTranList = InventoryHelper.GetItemTran(recDate, serialTranDetailList, false, userId, "");
                        // The bulk insert is skipped when no transaction rows come back, for
                        // example when no selected serial had an active link.
                        if (itemTranList.Any())
                        {
                            // Parents are inserted first so the AfterAction hook can stamp their
                            // identities onto the detail rows before those are inserted.
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(itemTranList)
                                .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }).ConfigureAwait(false);
                        }
                    }
                }
                // Complete is reached only if every statement succeeded; the commit happens when
                // the scope is disposed right after.
                scope.Complete();
                response.Success = true;
            }

            return response;
        }

        #region TRANSACTION HELPER BATCH POSTING

        /// <summary>
        /// Builds a ReadCommitted scope with the given timeout. It first marks the maximum timeout
        /// as cached and then overwrites that maximum, so TransactionManager does not clamp the
        /// requested timeout to its configured cap. The change is process-wide and stays in force
        /// for later scopes. Unlike the scope in UpdateUnpickAps, this one is created without async
        /// flow, so its ambient transaction does not follow awaits.
        /// </summary>
        static TransactionScope CreateTransactionScope(TimeSpan timeout)
        {
            SetTransactionManagerField("s_cachedMaxTimeout", true);
            SetTransactionManagerField("s_maximumTimeout", timeout);

            var transactionOptions = new TransactionOptions
            {
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                Timeout = timeout
            };

            var transactionScope = new TransactionScope(TransactionScopeOption.Required, transactionOptions);

            return transactionScope;
        }

        static void SetTransactionManagerField(string fieldName, object value)
        {
            // Writes a private static field through reflection. The value must match the field's
            // type: bool for the cached flag and TimeSpan for the maximum.
            typeof(TransactionManager).GetField(fieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);
        }
        #endregion

        /// <summary>
        /// Returns an unopened connection; the caller opens and disposes it.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            // The entry name is shared with the entity model, so the string may be in entity form
            // or in plain provider form.
            var connection = ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();

            // An entity string starts with metadata= and wraps the real MySQL string; the builder
            // extracts that inner provider connection string. A plain string passes through
            // unchanged.
            if (connection.ToLower().StartsWith("metadata="))
            {
                System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder efBuilder = new EntityConnectionStringBuilder(connection);
                connection = efBuilder.ProviderConnectionString;
            }

            return new MySqlConnection(connection);
        }
    }
}
