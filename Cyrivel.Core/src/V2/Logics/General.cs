/*
 * Answers a handheld client's read-only queries for one warehouse or one serial. Two methods count
 * the open receiving, putaway, picking and issuance documents: one as four totals and one split by
 * document type or transfer flag. The third finds a serial by its serial number or its encoded EPC
 * and then reads its transaction history. Each method opens its own connection, runs its Dapper
 * queries one after another, fills a fresh response object and sets Success last. No state is
 * shared between the methods, so they can be called in any order. Every count wraps a grouped
 * subquery so that it counts documents, not detail lines.
 */
namespace Cyrivel.Core.V2.Logics
{
    using Cyrivel.Data.Model;
    using Dapper;
    using JsonDataClass.HHT;
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    public static partial class General
    {
        /// <summary>
        /// Builds four totals from six scalar queries. PendingReceivingCount is the sum of three
        /// queries (Generate receivings, Pairing receivings and inbound transfer delivery orders),
        /// and the other three counts come from one query each. For example, with 2 Generate, 1
        /// Pairing and 3 transfer delivery orders pending, PendingReceivingCount is 2 + 1 + 3 = 6.
        /// WarehouseId is not checked against a_warehouse, so an unknown ID simply yields zero for
        /// every count.
        /// </summary>
        public static async Task<JsonOrderPendingCountResponse> GetPendingOrderCount(int WarehouseId)
        {
            // Properties not assigned below keep whatever value JsonOrderPendingCountResponse
            // gives them.
            JsonOrderPendingCountResponse resp = new JsonOrderPendingCountResponse();
            // Disposing this connection closes it after all queries. Dapper opens a closed
            // connection for each call and closes it again afterwards.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Each inner query groups by order id, so an order with many qualifying detail
                // lines is counted once. The outer COUNT then gives the number of orders, and 0
                // when there are none.
                string queryRcv = @"
                                                SELECT
                                                    COUNT(grp.ReceivingId) AS OrderCount
                                                FROM
                                                (
                                                    SELECT
                                                        rord.ReceivingId
                                                    FROM a_receiving rord
                                                    INNER JOIN a_receiving_detail rdtl
                                                        ON rord.ReceivingId = rdtl.ReceivingId
                                                    WHERE rord.IsActive AND NOT rord.IsReceived AND NOT rord.IsPutaway AND NOT rord.IsClosed AND NOT rord.IsCancelled
                                                        AND rord.WarehouseId = @Warehouse AND rord.DocType = 'Generate'
                                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                                    GROUP BY rord.ReceivingId
                                                ) AS grp
                ";

                // This first receiving query uses plain assignment, and the two that follow use
                // +=. If this line moved after either of them, their totals would be overwritten.
                // COUNT over an empty subquery returns 0, not NULL, so the int conversion always
                // has a value.
                resp.PendingReceivingCount = await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Reuses the same variable with the same text as the query above, except that
                // DocType is 'Pairing'. A receiving with any other DocType is left out of the
                // receiving total, though it can still appear in the putaway count.
                queryRcv = @"
                                                SELECT
                                                    COUNT(grp.ReceivingId) AS OrderCount
                                                FROM
                                                (
                                                    SELECT
                                                        rord.ReceivingId
                                                    FROM a_receiving rord
                                                    INNER JOIN a_receiving_detail rdtl
                                                        ON rord.ReceivingId = rdtl.ReceivingId
                                                    WHERE rord.IsActive AND NOT rord.IsReceived AND NOT rord.IsPutaway AND NOT rord.IsClosed AND NOT rord.IsCancelled
                                                        AND rord.WarehouseId = @Warehouse AND rord.DocType = 'Pairing'
                                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                                    GROUP BY rord.ReceivingId
                                                ) AS grp
                ";

                // Generated and paired receivings are summed into one total here; the detail
                // method reports them separately.
                resp.PendingReceivingCount += await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Transfer receiving is matched on the order's DestinationWarehouseId, not
                // WarehouseId. A transfer only counts at the receiving side once the source side
                // is picked, DO-issued and issued, and the delivery order is not yet received.
                queryRcv = @"
                                                    SELECT
                                                        COUNT(grp.DeliveryOrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            dord.DeliveryOrderId
                                                        FROM a_order ord
                                                        INNER JOIN a_delivery_order dord
                                                            ON ord.OrderId = dord.OrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
                                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsPicked AND ord.IsIssuedDO AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                ";

                // Counts delivery orders, not orders. One transfer order with two open delivery
                // orders therefore adds 2. A delivery order is included only if at least one of
                // its lines has Qty greater than ReceivedQty.
                resp.PendingReceivingCount += await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Putaway counts any receiving of any DocType with a line where received quantity
                // exceeds put-away quantity. IsReceived is not checked, so a partly received order
                // can count both here and as pending receiving.
                queryRcv = @"
                                                    SELECT
                                                        COUNT(grp.ReceivingId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            rord.ReceivingId
                                                        FROM a_receiving rord
                                                        INNER JOIN a_receiving_detail rdtl
                                                            ON rord.ReceivingId = rdtl.ReceivingId
                                                        WHERE rord.IsActive AND NOT rord.IsPutaway AND NOT rord.IsClosed AND NOT rord.IsCancelled
                                                            AND rord.WarehouseId = @Warehouse
                                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.ReceivedQty > rdtl.PutawayQty 
                                                        GROUP BY rord.ReceivingId
                                                    ) AS grp
                ";

                // Plain assignment, separate from the receiving total. A line with Qty 10,
                // ReceivedQty 6 and PutawayQty 4 makes its receiving count here. Once PutawayQty
                // reaches 6 the line no longer qualifies, and the receiving drops out when none of
                // its lines qualify.
                resp.PendingPutawayCount = await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Picking in the total view has no join to a_order, so a picking counts even
                // without a matching order row.
                string queryPicking = @"
                                            SELECT
	                                            COUNT(grp.PickingId) AS OrderCount
                                            FROM 
                                            (
	                                            SELECT
		                                            pord.PickingId
	                                            FROM a_picking pord
	                                            INNER JOIN a_picking_detail pdtl
		                                            ON pord.PickingId = pdtl.PickingId
	                                            WHERE pord.IsActive AND NOT pord.IsPicked AND NOT pord.IsIssuedDO AND NOT pord.IsIssued AND NOT pord.IsClosed AND NOT pord.IsCancelled
		                                            AND pord.WarehouseId = @Warehouse
		                                            AND pdtl.IsActive AND pdtl.Qty > 0 AND pdtl.Qty > pdtl.PickedQty
	                                            GROUP BY pord.PickingId
                                            ) AS grp
                ";

                // A picking counts only while its header has none of the picked, DO-issued,
                // issued, closed or cancelled flags set and at least one active line is short. For
                // example, a line with Qty 5 and PickedQty 3 qualifies. Once PickedQty reaches 5
                // it does not.
                resp.PendingPickingCount = await connection.ExecuteScalarAsync<int>(queryPicking, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Issuance in the total view requires the order to be picked and DO-issued but not
                // yet issued. The detail method below does not check these order flags, so the two
                // totals can differ.
                string queryIssuance = @"
                                            SELECT
	                                            COUNT(grp.DeliveryOrderId) AS OrderCount
                                            FROM
                                            (
	                                            SELECT
		                                            dord.DeliveryOrderId
	                                            FROM a_order ord
	                                            INNER JOIN a_delivery_order dord
		                                            ON ord.OrderId = dord.OrderId
	                                            INNER JOIN a_delivery_order_detail ddtl
		                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
	                                            WHERE ord.IsActive AND ord.IsPicked AND ord.IsIssuedDO AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
		                                            AND ord.WarehouseId = @Warehouse
		                                            AND dord.IsActive AND NOT dord.IsIssued AND NOT dord.IsClosed AND NOT dord.IsCancelled
		                                            AND ddtl.Qty > 0
	                                            GROUP BY dord.DeliveryOrderId
                                            ) AS grp
                ";

                // Each count is a separate round trip with no transaction between them, so the
                // figures can come from slightly different moments.
                resp.PendingIssuanceCount = await connection.ExecuteScalarAsync<int>(queryIssuance, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Success is set only after every count completes. Any query exception propagates
                // to the caller instead of returning a response.
                resp.Success = true;
            }

            // The receiving total cannot be split back into its three sources from this response.
            // GetPendingOrderDetailCount returns those parts separately.
            return resp;
        }

        /// <summary>
        /// Same filters as GetPendingOrderCount, with receiving, picking and issuance each split
        /// out by DocType or transfer flag instead of summed.
        /// </summary>
        public static async Task<JsonOrderDetailPendingCountResponse> GetPendingOrderDetailCount(int WarehouseId)
        {
            // Each split count below goes into its own property, so nothing here is summed. With
            // no data changes between calls, the three receiving properties add up to
            // PendingReceivingCount from the total view.
            JsonOrderDetailPendingCountResponse resp = new JsonOrderDetailPendingCountResponse();
            // All nine queries share this connection, and it is disposed when the block ends, even
            // if a query throws.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The text is identical to the Generate query in GetPendingOrderCount. Both copies
                // need the same edits, or the split counts will stop adding up to the total view's
                // receiving count.
                string queryRcv = @"
                                                SELECT
                                                    COUNT(grp.ReceivingId) AS OrderCount
                                                FROM
                                                (
                                                    SELECT
                                                        rord.ReceivingId
                                                    FROM a_receiving rord
                                                    INNER JOIN a_receiving_detail rdtl
                                                        ON rord.ReceivingId = rdtl.ReceivingId
                                                    WHERE rord.IsActive AND NOT rord.IsReceived AND NOT rord.IsPutaway AND NOT rord.IsClosed AND NOT rord.IsCancelled
                                                        AND rord.WarehouseId = @Warehouse AND rord.DocType = 'Generate'
                                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                                    GROUP BY rord.ReceivingId
                                                ) AS grp
                ";

                // Assigned directly because the detail view reports Generate receivings on their
                // own.
                resp.PendingGenerateReceivingCount = await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Differs from the previous query only in DocType = 'Pairing'. It is the same text
                // as the second receiving query in the total view.
                queryRcv = @"
                                                SELECT
                                                    COUNT(grp.ReceivingId) AS OrderCount
                                                FROM
                                                (
                                                    SELECT
                                                        rord.ReceivingId
                                                    FROM a_receiving rord
                                                    INNER JOIN a_receiving_detail rdtl
                                                        ON rord.ReceivingId = rdtl.ReceivingId
                                                    WHERE rord.IsActive AND NOT rord.IsReceived AND NOT rord.IsPutaway AND NOT rord.IsClosed AND NOT rord.IsCancelled
                                                        AND rord.WarehouseId = @Warehouse AND rord.DocType = 'Pairing'
                                                        AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.Qty > rdtl.ReceivedQty 
                                                    GROUP BY rord.ReceivingId
                                                ) AS grp
                ";

                // Plain assignment. The Pairing count is kept apart from the Generate count above.
                resp.PendingPairingReceivingCount = await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Transfer receiving is matched on the order's DestinationWarehouseId. This query
                // is identical to the transfer part of the receiving total, and it counts delivery
                // orders, not orders.
                queryRcv = @"
                                                    SELECT
                                                        COUNT(grp.DeliveryOrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            dord.DeliveryOrderId
                                                        FROM a_order ord
                                                        INNER JOIN a_delivery_order dord
                                                            ON ord.OrderId = dord.OrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
                                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsPicked AND ord.IsIssuedDO AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                ";

                // Reported on its own here, while the total view adds it into
                // PendingReceivingCount.
                resp.PendingTransferReceivingCount = await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Has no DocType filter and no IsReceived check. A receiving that is fully
                // received but not yet put away still counts, as long as some active line has
                // ReceivedQty above PutawayQty.
                queryRcv = @"
                                                    SELECT
                                                        COUNT(grp.ReceivingId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            rord.ReceivingId
                                                        FROM a_receiving rord
                                                        INNER JOIN a_receiving_detail rdtl
                                                            ON rord.ReceivingId = rdtl.ReceivingId
                                                        WHERE rord.IsActive AND NOT rord.IsPutaway AND NOT rord.IsClosed AND NOT rord.IsCancelled
                                                            AND rord.WarehouseId = @Warehouse
                                                            AND rdtl.IsActive AND rdtl.Qty > 0 AND rdtl.ReceivedQty > rdtl.PutawayQty 
                                                        GROUP BY rord.ReceivingId
                                                    ) AS grp
                ";

                // Putaway is not split by type. It uses the same query as the total view.
                resp.PendingOrderPutawayCount = await connection.ExecuteScalarAsync<int>(queryRcv, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // The INNER JOIN to a_order is needed to split on IsTransfer. A picking with no
                // order row falls into neither the normal nor the transfer count.
                string queryPicking = @"
                                                SELECT
	                                                COUNT(grp.PickingId) AS OrderCount
                                                FROM 
                                                (
	                                                SELECT
		                                                pord.PickingId
	                                                FROM a_picking pord
	                                                INNER JOIN a_picking_detail pdtl
		                                                ON pord.PickingId = pdtl.PickingId
                                                    INNER JOIN a_order ord
		                                                ON pord.OrderId = ord.OrderId
	                                                WHERE pord.IsActive AND NOT pord.IsPicked AND NOT pord.IsIssuedDO AND NOT pord.IsIssued AND NOT pord.IsClosed AND NOT pord.IsCancelled
		                                                AND pord.WarehouseId = @Warehouse
		                                                AND pdtl.IsActive AND pdtl.Qty > 0 AND pdtl.Qty > pdtl.PickedQty
                                                        AND NOT ord.IsTransfer
	                                                GROUP BY pord.PickingId
                                                ) AS grp
                ";

                // A picking whose order has a NULL IsTransfer matches neither NOT ord.IsTransfer
                // nor ord.IsTransfer under SQL three-valued logic, so it is left out of both split
                // counts. The normal and transfer counts therefore add up to the total view's
                // picking count only when every qualifying picking has an order row with
                // IsTransfer set.
                resp.PendingNormalPickingCount = await connection.ExecuteScalarAsync<int>(queryPicking, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Identical to the normal picking query except that it keeps rows where
                // ord.IsTransfer is true.
                queryPicking = @"
                                                    SELECT
	                                                    COUNT(grp.PickingId) AS OrderCount
                                                    FROM 
                                                    (
	                                                    SELECT
		                                                    pord.PickingId
	                                                    FROM a_picking pord
	                                                    INNER JOIN a_picking_detail pdtl
		                                                    ON pord.PickingId = pdtl.PickingId
                                                        INNER JOIN a_order ord
		                                                    ON pord.OrderId = ord.OrderId
	                                                    WHERE pord.IsActive AND NOT pord.IsPicked AND NOT pord.IsIssuedDO AND NOT pord.IsIssued AND NOT pord.IsClosed AND NOT pord.IsCancelled
		                                                    AND pord.WarehouseId = @Warehouse
		                                                    AND pdtl.IsActive AND pdtl.Qty > 0 AND pdtl.Qty > pdtl.PickedQty
                                                            AND ord.IsTransfer
	                                                    GROUP BY pord.PickingId
                                                    ) AS grp
                ";

                // Transfer pickings are counted at the picking's own WarehouseId, the same as
                // normal pickings.
                resp.PendingTransferPickingCount = await connection.ExecuteScalarAsync<int>(queryPicking, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Normal issuance only requires an active, non-transfer order and an open delivery
                // order with a positive line quantity. The order's picked, DO-issued and issued
                // flags are not checked here.
                string queryIssuance = @"
                                                    SELECT
                                                        COUNT(grp.DeliveryOrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            dord.DeliveryOrderId
                                                        FROM a_order ord
                                                        INNER JOIN a_delivery_order dord
                                                            ON ord.OrderId = dord.OrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
                                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE NOT ord.IsTransfer AND ord.IsActive
                                                            AND ord.WarehouseId = @Warehouse
                                                            AND NOT dord.IsTransfer AND dord.IsActive AND NOT dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > 0
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                ";

                // Unlike the total view, this query also requires NOT dord.IsReceived and NOT
                // dord.IsTransfer. With the order flags unchecked as well, this count can include
                // delivery orders that the total view's issuance count leaves out.
                resp.PendingNormalIssuanceCount = await connection.ExecuteScalarAsync<int>(queryIssuance, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Transfer issuance is counted at the source WarehouseId, while transfer receiving
                // above is counted at the DestinationWarehouseId.
                queryIssuance = @"
                                                    SELECT
                                                        COUNT(grp.DeliveryOrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            dord.DeliveryOrderId
                                                        FROM a_order ord
                                                        INNER JOIN a_delivery_order dord
                                                            ON ord.OrderId = dord.OrderId
                                                        INNER JOIN a_delivery_order_detail ddtl
                                                            ON dord.DeliveryOrderId = ddtl.DeliveryOrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive
                                                            AND ord.WarehouseId = @Warehouse
                                                            AND dord.IsTransfer AND dord.IsActive AND NOT dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > 0
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                ";

                // A transfer delivery order is counted here at the source warehouse until it is
                // issued. Once issued, it can count as pending transfer receiving at the
                // destination warehouse instead.
                resp.PendingTransferIssuanceCount = await connection.ExecuteScalarAsync<int>(queryIssuance, new { Warehouse = WarehouseId }).ConfigureAwait(false);

                // Reached only if all nine queries succeed. An exception from any of them
                // propagates, and no response is returned.
                resp.Success = true;
            }

            // The caller receives the nine split counts; nothing is summed across types here.
            return resp;
        }

        /// <summary>
        /// Looks up one serial by either its Serial or its EncodedEPC, so a handheld can pass a
        /// printed serial or a scanned RFID tag through the same parameter.
        /// </summary>
        public static async Task<JsonSerialQueryResponse> QuerySerial(string Serial)
        {
            // Detail and TranDetail are filled below. TranDetail is only assigned when a serial is
            // found.
            JsonSerialQueryResponse resp = new JsonSerialQueryResponse();
            // Both the serial query and the history query run on this one connection before it is
            // disposed.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Matches the parameter against both Serial and EncodedEPC. The MAX(ItemSerialId)
                // subquery keeps only the newest row for each Serial value. For example, if rows
                // 10 and 15 share a serial, only row 15 is returned. The receiving condition then
                // keeps either a row with no receiving or the row whose receiving serial record is
                // the latest for that serial. Because bin, zone and warehouse are inner joins, a
                // serial with no bin or zone row is not found at all.
                string querySerial = @"
                                            SELECT
                                                iserial.ItemSerialId AS ItemSerialId,
	                                            iserial.Serial AS Serial,
	                                            iserial.EncodedEPC AS EPC,
	                                            sku.Code AS ItemMasterCode,
	                                            sku.Description AS ItemMasterDesc,
	                                            uom.Code AS ItemUomCode,
	                                            warehouse.Code AS WarehouseCode,
	                                            warehouse.Description AS WarehouseDesc,
	                                            iserial.IsActive AS IsActive,
	                                            iserial.IsReceived AS IsReceived,
	                                            iserial.IsPicked AS IsPicked,
	                                            iserial.IsIssued AS IsIssued,
	                                            iserial.IsTransferTransit AS IsTransferTransit,
	                                            iserial.IsWriteOff AS IsWriteOff,
	                                            rcv.ReceivingRefNo AS ReceivingOrderNo, 
	                                            rserial.Remarks AS ReceivingRemark, 
	                                            iserial.ReceivedDate AS ReceivingDate
                                            FROM a_item_serial iserial
                                            INNER JOIN a_item_master sku 
                                                ON iserial.ItemMasterId = sku.ItemMasterId
                                            INNER JOIN a_item_uom uom 
                                                ON iserial.ItemUomId = uom.ItemUomId
                                            INNER JOIN a_bin bin
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            INNER JOIN a_warehouse warehouse
                                                ON zone.WarehouseId = warehouse.WarehouseId
                                            LEFT JOIN a_receiving_serial rserial
                                                ON iserial.ItemSerialId = rserial.ItemSerialId
                                            LEFT JOIN a_receiving_detail rdetail
                                                ON rserial.ReceivingDetailId = rdetail.ReceivingDetailId
                                            LEFT JOIN a_receiving rcv
                                                ON rdetail.ReceivingId = rcv.ReceivingId
                                            WHERE (iserial.Serial = @Serial OR iserial.EncodedEPC = @Serial)
                                                AND iserial.ItemSerialId IN (SELECT MAX(ItemSerialId) FROM a_item_serial WHERE Serial = @Serial OR EncodedEPC = @Serial GROUP BY Serial)
                                                AND (rcv.ReceivingId IS NULL OR rserial.ReceivingSerialId IN (SELECT MAX(rserial.ReceivingSerialId) FROM a_item_serial iserial LEFT JOIN a_receiving_serial rserial ON iserial.ItemSerialId = rserial.ItemSerialId WHERE iserial.Serial = @Serial OR iserial.EncodedEPC = @Serial GROUP BY iserial.Serial))
                ";

                // FirstOrDefault gives null when nothing matches. The caller must check Detail,
                // because Success is still set to true.
                resp.Detail = (await connection.QueryAsync<JsonSerialQuery>(querySerial, new { Serial = Serial }).ConfigureAwait(false)).FirstOrDefault();

                // History is only read once a serial row exists, since it is keyed on its
                // ItemSerialId. When Detail is null, TranDetail keeps whatever value the response
                // type gives it.
                if (resp.Detail != null)
                {
                    // Returns one row per transaction detail that references this ItemSerialId.
                    // CONCAT_WS skips NULL arguments, so TranDesc joins only the references that
                    // exist with ' - '. The destination warehouse and bin codes join only when
                    // they differ from the origin and the type is not Receiving, Picking or
                    // Issuance. For example, a move between two bins in one warehouse with no
                    // linked document gives just the destination bin code. TranDate is returned as
                    // a day-month-year string. The query has no ORDER BY, so the list order is not
                    // fixed.
                    string queryTran = @"
                                            SELECT 
	                                            tran.ItemTranId AS ItemTranId,
	                                            tran.TranType AS TranType,
                                                DATE_FORMAT(tran.TransactionDate, '%d-%m-%Y') AS TranDate,
	                                            twarehouse.Code AS TranLocation,
                                                CONCAT_WS(' - ', rcv.ReceivingRefNo, picking.RefNo, dord.DeliveryRefNo, disposal.RefNo, woff.RefNo, adj.RefNo, dwarehouse.Code, dbin.Code) AS TranDesc
                                            FROM a_item_tran tran
                                            INNER JOIN a_item_tran_detail tdtl
	                                            ON tran.ItemTranId = tdtl.ItemTranId
                                            LEFT JOIN a_receiving_serial rserial
	                                            ON tdtl.ReceivingSerialId = rserial.ReceivingSerialId
                                            LEFT JOIN a_receiving_detail rdtl
	                                            ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                            LEFT JOIN a_receiving rcv
	                                            ON rdtl.ReceivingId = rcv.ReceivingId
                                            LEFT JOIN a_picking_serial pserial
	                                            ON tdtl.PickingSerialId = pserial.PickingSerialId
                                            LEFT JOIN a_picking_detail pdtl
	                                            ON pserial.PickingDetailId = pdtl.PickingDetailId
                                            LEFT JOIN a_picking picking
	                                            ON pdtl.PickingId = picking.PickingId
                                            LEFT JOIN a_delivery_order_serial dserial
	                                            ON tdtl.DeliveryOrderSerialId = dserial.DeliveryOrderSerialId
                                            LEFT JOIN a_delivery_order_detail ddtl
	                                            ON dserial.DeliveryOrderDetailId = ddtl.DeliveryOrderDetailId
                                            LEFT JOIN a_delivery_order dord
	                                            ON ddtl.DeliveryOrderId = dord.DeliveryOrderId
                                            LEFT JOIN a_disposal_serial dpserial
	                                            ON tdtl.DisposalSerialId = dpserial.DisposalSerialId
                                            LEFT JOIN a_disposal disposal
	                                            ON dpserial.DisposalId = disposal.DisposalId
                                            LEFT JOIN a_write_off_serial wserial
	                                            ON tdtl.WriteOffSerialId = wserial.WriteOffSerialId
                                            LEFT JOIN a_write_off woff
	                                            ON wserial.WriteOffId = woff.WriteOffId
                                            LEFT JOIN a_adjustment_serial aserial
	                                            ON tdtl.AdjustmentSerialId = aserial.AdjustmentSerialId
                                            LEFT JOIN a_adjustment adj
	                                            ON aserial.AdjustmentId = adj.AdjustmentId
                                            INNER JOIN a_warehouse twarehouse
	                                            ON tran.TransactionWarehouseId = twarehouse.WarehouseId
                                            LEFT JOIN a_warehouse dwarehouse
	                                            ON tran.DestinationWarehouseId = dwarehouse.WarehouseId AND tran.OriginWarehouseId != tran.DestinationWarehouseId AND TranType NOT IN ('Receiving', 'Picking', 'Issuance')
                                            LEFT JOIN a_bin dbin
	                                            ON tran.DestinationBinId = dbin.BinId AND tran.OriginBinId != tran.DestinationBinId AND TranType NOT IN ('Receiving', 'Picking', 'Issuance')
                                            WHERE tdtl.ItemSerialId = @SerialId
                    ";

                    // TranDetail is materialised with ToList while the connection is still open
                    // inside the using block.
                    resp.TranDetail = (await connection.QueryAsync<JsonSerialTran>(queryTran, new { SerialId = resp.Detail.ItemSerialId }).ConfigureAwait(false)).ToList();
                }

                // Set even when no serial matched, so a null Detail, not Success, signals that the
                // serial was not found.
                resp.Success = true;
            }

            // Returns the response after the connection is disposed. TranDetail was already
            // materialised into a list, so it does not depend on the connection.
            return resp;
        }
    }
}
