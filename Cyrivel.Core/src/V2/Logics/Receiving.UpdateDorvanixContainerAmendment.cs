/*
 * Moves received serials into a target carton and keeps the receiving records, inventory history
 * and the external scanning record in step, all inside one new transaction. It first takes a
 * snapshot of the orders and carton lines touched by the request. It then rejects the whole
 * request if a related order is both received and closed. Otherwise it reassigns each matching
 * serial to its target line and carton, recomputes received quantities from the serial rows, and
 * bulk-inserts TransferIn item transactions for the serials that moved. When the company has
 * integration enabled, it posts one scanning amendment per affected order, and the scope commits
 * only after every step has completed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using JsonDataClass.Dorvanix.SAP;
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Data.Model;
using System.Data.Entity;
using Cyrivel.Core.V2.Helpers;
using Dapper;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// On a closed order it returns Success false with that order's number. Otherwise it
        /// returns Success true after committing, with Message left unset. An exception, such as
        /// long.Parse failing on a non-numeric Remark, leaves the method before scope.Complete, so
        /// the scope rolls back every write made so far.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixContainerAmendment(JsonCartonAmendPosting requestBody, int userId, string userName, string ipAddress, int compId)
        {
            JsonResponse resp = new JsonResponse();
            var callApi = new ExternalApiCaller();

            // Read-committed isolation with a one-minute timeout. If the work runs past the
            // timeout, the transaction aborts and nothing is committed.
            var txOptions = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted };

            // RequiresNew keeps this work separate from any transaction the caller already has.
            // The async flow option is needed because the body awaits, and without it the ambient
            // transaction would not follow the continuations.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, txOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection is never opened here. Dapper opens and closes a closed connection
                // around each call, and each open runs under the ambient transaction scope.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // The table and identity mappings tell Dapper Plus how to bulk-insert item
                        // transactions and their detail rows later in the method.
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail")
                        .Identity(x => x.ItemTranDetailId);

                        // The detail collection is ignored in the parent mapping because
                        // AlsoBulkInsert inserts it separately.
                        context.Entity<a_item_tran>().Table("a_item_tran")
                        .Identity(x => x.ItemTranId)
                        .Ignore(x => x.a_item_tran_detail)
                        .AfterAction((a, tran) =>
                        {
                            // After a parent row is inserted or merged, its generated ItemTranId
                            // is copied onto each of its detail rows. Without this, AlsoBulkInsert
                            // would write details with no link to their parent.
                            if (a == Z.Dapper.Plus.DapperPlusActionKind.Insert || a == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                            {
                                tran.a_item_tran_detail.ToList().ForEach(s =>
                                {
                                    s.ItemTranId = tran.ItemTranId;
                                });
                            }
                        });

                        var oldOrderQuery = @"
                                                    SELECT
                                                        MAX(rdtl.ReceivingId) AS OrderId
                                                    FROM a_receiving_serial rserial
                                                    INNER JOIN a_receiving_detail rdtl
	                                                    ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                                    WHERE rserial.IsActive AND rdtl.IsActive AND (rserial.ReceivingSerialId IN @OrderSerialId OR rserial.Remarks = @Container)
                                                    GROUP BY rserial.Remarks, rdtl.ReceivingDetailId
                        ";

                        // Collects the orders that own the moved serials or the target carton,
                        // plus the requested order, before anything is reassigned, so the integration step can still find
                        // orders that lose every serial to the move. The query groups by carton
                        // and line, so the same order id can appear more than once; it is used
                        // only as an IN list.
                        var affectedRcvOrderId = await connection.QueryAsync<long>(oldOrderQuery, 
                            new 
                            {
                                OrderSerialId = requestBody.NewEpcDetails.Select(x => x.OrderSerialId),
                                Container = requestBody.ContainerId,
                            }).ConfigureAwait(false);

                        // Concat is lazy, so the extra id is enumerated only when Dapper expands
                        // this sequence into the IN list of the integration query.
                        affectedRcvOrderId = affectedRcvOrderId.Concat(new[] { Convert.ToInt64(requestBody.OrderId) });

                        var skuInCarton = @"
                                                        SELECT 
                                                            MAX(rcv.ReceivingId) AS OrderId,
                                                            MAX(rcv.ReceivingRefNo) AS OrderNo,
                                                            rdtl.ReceivingDetailId AS DetailId,
                                                            MAX(rdtl.LineNo) AS LineNo,
                                                            MAX(rdtl.ItemMasterId) AS ItemMasterId,
                                                            MAX(sku.Code) AS ItemMasterCode,
                                                            rserial.Remarks AS Remark
                                                        FROM a_receiving_serial rserial
                                                        INNER JOIN a_receiving_detail rdtl
	                                                        ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                                        INNER JOIN a_item_master sku
	                                                        ON rdtl.ItemMasterId = sku.ItemMasterId
                                                        INNER JOIN a_receiving rcv
	                                                        ON rdtl.ReceivingId = rcv.ReceivingId
                                                        WHERE rserial.IsActive AND rcv.IsActive AND (rserial.ReceivingSerialId IN @OrderSerialId OR rserial.Remarks = @Container)
                                                        GROUP BY Remark, DetailId
                        ";

                        // A snapshot of every carton and line that holds the moved serials or the
                        // target carton, taken before the move. No ScannedQty is selected here, so
                        // these rows keep JsonSKU's default for it. They are used later to report
                        // carton lines that the move empties.
                        var affectedCartonDetails = await connection.QueryAsync<JsonSKU>(skuInCarton,
                            new
                            {
                                OrderSerialId = requestBody.NewEpcDetails.Select(x => x.OrderSerialId),
                                Container = requestBody.ContainerId,
                            }).ConfigureAwait(false);

                        // The query matches either the requested order or the origin lines
                        // (Remark2 of each EPC), and only orders flagged both IsReceived and
                        // IsClosed.
                        var checkOrderClosed = @"
                                                    SELECT
	                                                    rcv.ReceivingRefNo
                                                    FROM a_receiving_serial rserial
                                                    INNER JOIN a_receiving_detail rdtl
	                                                    ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                                    INNER JOIN a_receiving rcv
	                                                    ON rdtl.ReceivingId = rcv.ReceivingId
                                                    WHERE (rcv.ReceivingId = @OrderId 
	                                                    OR rdtl.ReceivingDetailId IN @DetailId)
                                                        AND rcv.IsReceived
	                                                    AND rcv.IsClosed
                                                    GROUP BY rcv.ReceivingId
                                                    ORDER BY rcv.ReceivingId DESC
                        ";

                        // This check runs before any write, so returning early leaves nothing to
                        // roll back.
                        var closedOrder = await connection.QueryAsync<string>(checkOrderClosed,
                            new
                            {
                                OrderId = requestBody.OrderId,
                                DetailId = requestBody.NewEpcDetails.Select(x => x.Remark2),
                            }).ConfigureAwait(false);

                        if (closedOrder.Any())
                        {
                            // The rows are sorted by ReceivingId descending, so the message names
                            // the highest closed order id.
                            var orderNo = closedOrder.FirstOrDefault();

                            resp.Success = false;
                            resp.Message = $"Order {orderNo} has been closed";
                            return resp;
                        }

                        // Collects the ItemSerialIds that actually qualify for the move. It is
                        // filled before each UPDATE because afterwards those rows no longer sit on
                        // their origin lines and the same filter would miss them.
                        var movedSerialId = new List<long>();

                        foreach (var detail in requestBody.TargetContainerDetails)
                        {
                            // Each EPC's Remark is parsed as a number and matched against the
                            // target line's ItemMasterId. For example, EPCs with Remark "501" and
                            // "502" and a single target line for item 501 move only the 501
                            // serials, and the 502 serials stay where they are. If two target
                            // lines share an item, the first one takes the serials and the second
                            // finds none still on an origin line.
                            if (requestBody.NewEpcDetails.Where(x => long.Parse(x.Remark) == detail.ItemMasterId).Select(x => x.ItemSerialId).Any())
                            {
                                // Only serials that are active, received and still on one of the
                                // request's origin lines are moved. The origin list uses every
                                // EPC's Remark2, and the item filter comes from SerialId.
                                var paramQuery = @"UPDATE a_receiving_serial SET ReceivingDetailId = @TargetDetailId, Remarks = @ContainerId WHERE ItemSerialId IN @SerialId AND ReceivingDetailId IN @OriginDetailId AND IsActive AND IsReceived";

                                var movedQuery = @"SELECT ItemSerialId FROM a_receiving_serial WHERE ItemSerialId IN @SerialId AND ReceivingDetailId IN @OriginDetailId AND IsActive AND IsReceived";

                                // Runs the same filter as the UPDATE below, so it returns exactly
                                // the rows that statement is about to change.
                                movedSerialId.AddRange(await connection.QueryAsync<long>(movedQuery,
                                    new
                                    {
                                        SerialId = requestBody.NewEpcDetails.Where(x => long.Parse(x.Remark) == (long)detail.ItemMasterId).Select(x => x.ItemSerialId),
                                        OriginDetailId = requestBody.NewEpcDetails.Select(x => x.Remark2),
                                    }).ConfigureAwait(false));

                                await connection.ExecuteAsync(paramQuery,
                                    new
                                    {
                                        TargetDetailId = detail.DetailId,
                                        ContainerId = requestBody.ContainerId,
                                        SerialId = requestBody.NewEpcDetails.Where(x => long.Parse(x.Remark) == (long)detail.ItemMasterId).Select(x => x.ItemSerialId),
                                        OriginDetailId = requestBody.NewEpcDetails.Select(x => x.Remark2),
                                    }).ConfigureAwait(false);
                            }
                        }

                        // Sets each target and origin line's ReceivedQty to the sum of Qty over
                        // its active received serials, and only writes lines whose value differs.
                        // For example, if an origin line holds five serials of Qty 1 and two move,
                        // it drops to 3, and a target line at 4 rises to 6. A line left with no
                        // such serials drops out of the join and is handled by the next statement.
                        var updateRcvDtlQuery = @"
                                                            UPDATE
                                                                a_receiving_detail AS rdtl
                                                            INNER JOIN 
                                                            (
                                                                SELECT 
                                                                    rdtl.ReceivingDetailId, 
                                                                    sum(rserial.Qty) AS ReceivedQty
                                                                FROM a_receiving_detail rdtl
                                                                INNER JOIN a_receiving_serial rserial
                                                                    ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                                WHERE (rserial.ReceivingDetailId IN @TargetDetailId
                                                                    OR rdtl.ReceivingDetailId IN @OriginDetailId)
                                                                    AND rserial.IsActive AND rserial.IsReceived
                                                                GROUP BY rdtl.ReceivingDetailId
                                                            ) AS rsummary
                                                                ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                            SET rdtl.ReceivedQty = rsummary.ReceivedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                            WHERE rdtl.ReceivedQty != rsummary.ReceivedQty
                                                                AND (rdtl.ReceivingDetailId IN @TargetDetailId OR rdtl.ReceivingDetailId IN @OriginDetailId)
                        ";

                        // The target list covers every TargetContainerDetails line, including
                        // lines that received nothing in the loop.
                        await connection.ExecuteAsync(updateRcvDtlQuery,
                                new
                                {
                                    TargetDetailId = requestBody.TargetContainerDetails.Select(x => x.DetailId),
                                    OriginDetailId = requestBody.NewEpcDetails.Select(x => x.Remark2),
                                    UserId = userId,
                                    UpdatedDate = DateTime.Now
                                }).ConfigureAwait(false);

                        // The LEFT JOIN with ReceivingSerialId IS NULL selects origin lines that
                        // have no active, received serial rows and sets their ReceivedQty to 0. A line that
                        // still holds only inactive or unreceived serials is picked up too.
                        var updateOrigRcvDtlQuery = @"
                                                                UPDATE
                                                                    a_receiving_detail AS rdtl
                                                                INNER JOIN 
                                                                (
                                                                    SELECT 
	                                                                    rdtl.ReceivingDetailId, 
	                                                                    0 AS ReceivedQty
                                                                    FROM a_receiving_detail rdtl
                                                                    LEFT JOIN a_receiving_serial rserial
	                                                                    ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId AND rserial.IsActive AND rserial.IsReceived
                                                                    WHERE rdtl.ReceivingDetailId IN @OriginDetailId AND rserial.ReceivingSerialId IS NULL
                                                                ) AS rsummary
                                                                    ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                                SET rdtl.ReceivedQty = rsummary.ReceivedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                                WHERE rdtl.ReceivedQty != rsummary.ReceivedQty
                                                                    AND rdtl.ReceivingDetailId IN @OriginDetailId
                        ";

                        // Must run after the summing update. Together they cover origin lines that
                        // still have serials and lines that were emptied.
                        await connection.ExecuteAsync(updateOrigRcvDtlQuery,
                                new
                                {
                                    OriginDetailId = requestBody.NewEpcDetails.Select(x => x.Remark2),
                                    UserId = userId,
                                    UpdatedDate = DateTime.Now
                                }).ConfigureAwait(false);

                        // Builds one TransferIn row for each receiving serial of a moved item
                        // serial, with the warehouse and type supplied as constants. After the
                        // move these rows are still active and received, so the join still finds
                        // them.
                        var trans = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            rserial.ReceivingSerialId AS TransactionId,
                                                            iserial.Qty AS Qty,
                                                            iserial.ItemMasterId AS ItemMasterId,
                                                            iserial.ItemUomId AS ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_receiving_serial rserial
                                                        INNER JOIN a_item_serial iserial
                                                            ON rserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.ItemSerialId IN @SerialId AND rserial.IsActive AND rserial.IsReceived
                        ";

                        // If no serial moved, movedSerialId is empty and no transaction rows come
                        // back.
                        var items = (await connection.QueryAsync<V2.Models.TransactionModel>(trans, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.TransferIn,
                            SerialId = movedSerialId
                        }).ConfigureAwait(false)).ToList();

                        // GetItemTran receives a local timestamp formatted to the millisecond as
                        // 17 digits, the item rows, and the user.
                        var data = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), items, true, userId, "");

                        // Skips the bulk insert when nothing was built.
                        if (data.Any())
                        {
                            // Parents are inserted first so that AfterAction can stamp their new
                            // ids onto the details before AlsoBulkInsert writes them. The call is
                            // synchronous and runs inside the same scope.
                            context.BulkInsert(data).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        var compSetting = StandardHelper.GetCompany(compId);

                        // Without a company record or with integration disabled, the database
                        // changes still commit and no amendment is posted.
                        if (compSetting != null && compSetting.EnableIntegration)
                        {
                            // The current state of every affected order after the move, one row
                            // per carton and line. ScannedQty counts serial rows, whereas
                            // ReceivedQty above sums Qty.
                            var queryOrderInCarton = @"
                                                                SELECT 
	                                                                MAX(rcv.ReceivingId) AS OrderId,
                                                                    MAX(rcv.ReceivingRefNo) AS OrderNo,
                                                                    rdtl.ReceivingDetailId AS DetailId,
                                                                    MAX(rdtl.LineNo) AS LineNo,
                                                                    MAX(rdtl.ItemMasterId) AS ItemMasterId,
                                                                    MAX(sku.Code) AS ItemMasterCode,
                                                                    COUNT(rserial.ReceivingSerialId) AS ScannedQty,
                                                                    rserial.Remarks AS Remark
                                                                FROM a_receiving_serial rserial
                                                                INNER JOIN a_receiving_detail rdtl
	                                                                ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                                                INNER JOIN a_item_master sku
	                                                                ON rdtl.ItemMasterId = sku.ItemMasterId
                                                                INNER JOIN a_receiving rcv
	                                                                ON rdtl.ReceivingId = rcv.ReceivingId
                                                                WHERE rserial.IsActive AND rcv.IsActive AND rserial.IsReceived AND rcv.ReceivingId IN @ReceivingId
                                                                GROUP BY Remark, DetailId
                            ";

                            List<JsonSKU> cartons = (await connection.QueryAsync<JsonSKU>(queryOrderInCarton, new
                            {
                                ReceivingId = affectedRcvOrderId,
                            }).ConfigureAwait(false)).ToList();

                            // A carton and line pair found in the pre-move snapshot but not in the
                            // current state was emptied by the move. It is added so that the
                            // posting still reports it, carrying JsonSKU's default ScannedQty.
                            foreach (var detail in affectedCartonDetails)
                            {
                                if (!cartons.Any(x => x.DetailId == detail.DetailId && x.Remark == detail.Remark))
                                {
                                    cartons.Add(detail);
                                }
                            }

                            // One posting per order. Each carries the order number from its first
                            // row and the fixed document type "ASN".
                            foreach (var group in cartons.GroupBy(x => x.OrderId))
                            {
                                var posting = new DorvanixScanningAmendmentJson()
                                {
                                    WarehouseId = requestBody.WarehouseId,
                                    DocType = "ASN",
                                    OrderNumber = group.FirstOrDefault().OrderNo,
                                    ScannedDate = DateTime.Now,
                                };

                                foreach (var detail in group)
                                {
                                    // The line number is sent as text, the quantity is cast to
                                    // int, and the unit is always "EA".
                                    var soDetail = new DorvanixScanningAmendmentDetailJson()
                                    {
                                        OrderLineNumber = detail.LineNo.ToString(),
                                        Sku = detail.ItemMasterCode,
                                        ScannedQty = (int)detail.ScannedQty,
                                        UOM = "EA",
                                        CartonID = detail.Remark,
                                    };

                                    posting.Details.Add(soDetail);
                                }

                                // The post shares this connection and scope, so an exception from
                                // it leaves the scope incomplete and rolls back every move and
                                // quantity change.
                                await PostScanningAmendment(connection, compId, userId, group.FirstOrDefault().OrderId, posting).ConfigureAwait(false);
                            }
                        }
                    }
                }

                // Called only after every write and posting has succeeded. Disposing the scope
                // then commits; any earlier exit discards the work.
                scope.Complete();

                resp.Success = true;
            }

            return resp;
        }
    }
}
