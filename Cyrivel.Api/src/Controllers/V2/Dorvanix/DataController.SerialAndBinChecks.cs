/*
 * Serves warehouse data to clients over HTTP GET. The endpoints return counts of open documents
 * for a warehouse, look up a serial with its transaction history, list usable bins, and check that
 * a bin code exists. Each action opens its own database connection from a new CyrivelDataEntities,
 * runs raw SQL through Dapper, fills a response object and returns it as a JsonResult, so a failed
 * check comes back as Success = false with a Message rather than as an HTTP error status. The
 * actions share no state beyond the injected _userService that the ACL checks read, and they can
 * be called in any order.
 */
using Cyrivel.Data.Model;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Sync.Helpers;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using MySql.Data.MySqlClient;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using Dapper;
using System.Linq;
using System.Threading.Tasks;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using JsonDataClass.Dorvanix;
using JsonOrderDetailPendingCountResponse = JsonDataClass.Dorvanix.V2.JsonOrderDetailPendingCountResponse;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    public partial class DataController : ControllerBase
    {
        #region GET INBOUND DATA COUNT
        /// <summary>
        /// Returns how many documents are still open for one warehouse, as a set of per-type
        /// counts. IsOutlet picks one of two query sets: false runs five counts (ASN receiving, RDO
        /// return receiving, STO, ECOM and RPO outbound), true runs three (PO receiving, STO and GI
        /// delivery-order receiving). Only the counts for the chosen branch are assigned. The
        /// queries run one after another on the same connection, so a failure in any of them leaves
        /// Success unset and the exception propagates to the caller.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to get all pending order count")]
        [Route("GetPendingOrderDetailCount2")]
        [HttpGet]
        public async Task<JsonResult> GetPendingOrderDetailCount2(int WarehouseId, bool IsOutlet)
        {
            // Built before the ACL check so that both the authorised and the unauthorised paths
            // return the same response shape.
            JsonOrderDetailPendingCountResponse resp = new JsonOrderDetailPendingCountResponse();

            // The ACL check uses the caller's username, company, the ViewList action, the Api
            // controller type and the remote IP. A denial skips every query and falls through to
            // the Unauthorized branch.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ViewList.ToString(), ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The using block disposes the connection when all the counts have run, whichever
                // branch was taken.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                        if (!IsOutlet)
                        {
                            // Each count query has the same two-level shape. The inner query joins
                            // header to detail, keeps only detail lines that still have quantity
                            // outstanding, and groups by header id. The outer COUNT then counts
                            // headers, not lines. For example, a receiving with three detail lines
                            // where two are not fully received yields one inner row and adds 1. A
                            // receiving whose lines all have ReceivedQty >= Qty yields no row. An
                            // empty inner result gives COUNT = 0, so the property is 0 when
                            // nothing is pending.
                            int receiving = await connection.ExecuteScalarAsync<int>(@"
                                                    SELECT
                                                        COUNT(grp.ReceivingId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.ReceivingId
                                                        FROM a_receiving ord
                                                        INNER JOIN a_receiving_detail dtl
                                                            ON ord.ReceivingId = dtl.ReceivingId
                                                        WHERE ord.IsActive AND NOT ord.IsReceived AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'ASN'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.ReceivedQty 
                                                        GROUP BY ord.ReceivingId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            // ASN receivings at this warehouse that are active, not yet received,
                            // not closed or cancelled, and have at least one active line with Qty
                            // > 0 still short of ReceivedQty.
                            resp.PendingFactoryReceivingCount = receiving;

                            // Counts delivery orders, not orders, arriving at this warehouse. The
                            // filter is on the order's DestinationWarehouseId, so these are
                            // inbound returns sent from other locations. Both the RDO transfer
                            // order and its delivery order must be issued, and the delivery order
                            // must not yet be received. Detail lines are filtered only by Qty >
                            // ReceivedQty, with no IsActive or Qty > 0 test.
                            int delivery = await connection.ExecuteScalarAsync<int>(@"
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
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse AND ord.DocType = 'RDO'
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            // An RDO that has several open delivery orders contributes one count
                            // for each of them, because the grouping is by DeliveryOrderId.
                            resp.PendingReturnReceivingCount = delivery;

                            // Outbound STO transfers leaving this warehouse (WarehouseId, not
                            // DestinationWarehouseId) that are neither picked nor issued, with at
                            // least one active line where Qty exceeds IssuedQty.
                            int stoOut = await connection.ExecuteScalarAsync<int>(@"
                                                    SELECT
                                                        COUNT(grp.OrderId) AS OrderCount
                                                    FROM 
                                                    (
                                                        SELECT 
                                                            ord.OrderId 
                                                        FROM a_order ord
                                                        INNER JOIN a_order_detail dtl
                                                            ON ord.OrderId = dtl.OrderId
                                                        WHERE ord.IsTransfer AND ord.IsActive AND NOT ord.IsPicked AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'STO'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.IssuedQty
                                                        GROUP BY ord.OrderId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            resp.PendingTransferOutboundCount = stoOut;

                            // Uses the same outbound conditions as the STO count, but for DocType
                            // 'ECOM'. Unlike the STO count, it does not require ord.IsTransfer.
                            int ecomOut = await connection.ExecuteScalarAsync<int>(@"
                                                    SELECT
                                                        COUNT(grp.OrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.OrderId 
                                                        FROM a_order ord
                                                        INNER JOIN a_order_detail dtl
                                                            ON ord.OrderId = dtl.OrderId
                                                        WHERE ord.IsActive AND NOT ord.IsPicked AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'ECOM'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.IssuedQty
                                                        GROUP BY ord.OrderId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            resp.PendingEcommOutboundCount = ecomOut;

                            // Uses the same outbound conditions as the ECOM count, for DocType
                            // 'RPO'.
                            int rpoOut = await connection.ExecuteScalarAsync<int>(@"
                                                    SELECT
                                                        COUNT(grp.OrderId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.OrderId 
                                                        FROM a_order ord
                                                        INNER JOIN a_order_detail dtl
                                                            ON ord.OrderId = dtl.OrderId
                                                        WHERE ord.IsActive AND NOT ord.IsPicked AND NOT ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'RPO'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.IssuedQty
                                                        GROUP BY ord.OrderId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            resp.PendingRpoOutboundCount = rpoOut;
                        }
                        else
                        {
                            // In the outlet branch this uses the same receiving query as the ASN
                            // count, but filtered to DocType 'PO'.
                            int receiving = await connection.ExecuteScalarAsync<int>(@"
                                                    SELECT
                                                        COUNT(grp.ReceivingId) AS OrderCount
                                                    FROM
                                                    (
                                                        SELECT
                                                            ord.ReceivingId
                                                        FROM a_receiving ord
                                                        INNER JOIN a_receiving_detail dtl
                                                            ON ord.ReceivingId = dtl.ReceivingId
                                                        WHERE ord.IsActive AND NOT ord.IsReceived AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.WarehouseId = @Warehouse AND ord.DocType = 'PO'
                                                            AND dtl.IsActive AND dtl.Qty > 0 AND dtl.Qty > dtl.ReceivedQty 
                                                        GROUP BY ord.ReceivingId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            resp.PendingOutletPoReceivingCount = receiving;

                            // STO delivery orders issued toward this outlet and not yet received.
                            // It uses the same delivery-order structure as the RDO count above,
                            // keyed on DestinationWarehouseId.
                            int deliveryOrd = await connection.ExecuteScalarAsync<int>(@"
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
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse AND ord.DocType = 'STO'
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            resp.PendingOutletDoReceivingCount = deliveryOrd;

                            // Uses the same query as the STO delivery-order count, but for orders
                            // with DocType 'GI'.
                            int deliveryGi = await connection.ExecuteScalarAsync<int>(@"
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
                                                        WHERE ord.IsTransfer AND ord.IsActive AND ord.IsIssued AND NOT ord.IsClosed AND NOT ord.IsCancelled
                                                            AND ord.DestinationWarehouseId = @Warehouse AND ord.DocType = 'GI'
                                                            AND dord.IsTransfer AND dord.IsActive AND dord.IsIssued AND NOT dord.IsReceived AND NOT dord.IsClosed AND NOT dord.IsCancelled
                                                            AND ddtl.Qty > ddtl.ReceivedQty
                                                        GROUP BY dord.DeliveryOrderId
                                                    ) AS grp
                        ", new { Warehouse = WarehouseId });
                            resp.PendingOutletGiReceivingCount = deliveryGi;
                        }
                        // Reached only after every query in the chosen branch has completed,
                        // because an exception from any of them skips this line.
                        resp.Success = true;
                }
            }
            else
            {
                // Unauthorized callers still get a normal JSON body. Only Success and Message
                // distinguish the denial.
                resp.Success = false;
                resp.Message = "Unauthorized";
            }

            return new JsonResult(resp);
        }
        #endregion GET INBOUND DATA COUNT

        #region QUERY
        /// <summary>
        /// Looks up one serial number and returns its current item, location and status flags, plus
        /// every stock transaction that touched it. There is no AclHelper check here, only the
        /// Authorize attribute. When the serial is not found, Detail is null, TranDetail is not
        /// assigned, and Success is still true, so callers must test Detail to tell "not found"
        /// from "found".
        /// </summary>
        [Authorize]
        [Route("QuerySerial")]
        [HttpGet]
        public async Task<JsonResult> QuerySerial(string Serial)
        {
            JsonSerialQueryResponse resp = new JsonSerialQueryResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                    // Several a_item_serial rows can share the same Serial text, so the query
                    // keeps only the one with the highest ItemSerialId. The receiving joins are
                    // used only to filter and select no columns. A row passes if it has no
                    // receiving, or if its receiving-serial link is the highest ReceivingSerialId
                    // across every row carrying this Serial. This keeps one row when the serial
                    // has been received more than once. CONCAT_WS skips NULLs, so a SKU with no
                    // size gives "Description - ColorCode". The INNER JOINs to uom, bin, zone,
                    // warehouse and the creating user mean a serial missing any of these returns
                    // nothing.
                    resp.Detail = (await connection.QueryAsync<JsonSerialQuery>(@"
                                                SELECT
                                                    iserial.ItemSerialId AS ItemSerialId,
	                                                iserial.Serial AS Serial,
	                                                iserial.EncodedEPC AS EPC,
	                                                sku.Code AS ItemMasterCode,
	                                                CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                                uom.Code AS ItemUomCode,
                                                    zone.Code AS ZoneCode,
	                                                warehouse.Code AS WarehouseCode,
	                                                warehouse.Description AS WarehouseDesc,
	                                                iserial.IsActive AS IsActive,
	                                                iserial.IsReceived AS IsReceived,
                                                    iserial.IsMissing AS IsMissing,
	                                                iserial.IsPicked AS IsPicked,
	                                                iserial.IsIssued AS IsIssued,
                                                    iserial.IsSold AS IsSold,
	                                                iserial.IsTransferTransit AS IsTransferTransit,
	                                                iserial.IsWriteOff AS IsWriteOff
                                                FROM a_item_serial iserial
                                                INNER JOIN a_item_master sku 
                                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                                INNER JOIN a_item_uom uom 
                                                    ON iserial.ItemUomId = uom.ItemUomId
                                                LEFT JOIN a_item_color color
	                                                ON sku.ItemColorId = color.ItemColorId
                                                LEFT JOIN a_item_size size
	                                                ON sku.ItemSizeId = size.ItemSizeId
                                                INNER JOIN a_bin bin
                                                    ON iserial.BinId = bin.BinId
                                                INNER JOIN a_zone zone 
                                                    ON bin.ZoneId = zone.ZoneId
                                                INNER JOIN a_warehouse warehouse
                                                    ON zone.WarehouseId = warehouse.WarehouseId
                                                INNER JOIN a_user user
                                                    ON iserial.CreatedBy = user.UserId
                                                LEFT JOIN a_receiving_serial rserial
                                                    ON iserial.ItemSerialId = rserial.ItemSerialId
                                                LEFT JOIN a_receiving_detail rdetail
                                                    ON rserial.ReceivingDetailId = rdetail.ReceivingDetailId
                                                LEFT JOIN a_receiving rcv
                                                    ON rdetail.ReceivingId = rcv.ReceivingId
                                                WHERE iserial.Serial = @Serial
                                                    AND iserial.ItemSerialId IN (SELECT MAX(ItemSerialId) FROM a_item_serial WHERE Serial = @Serial GROUP BY Serial)
                                                    AND (rcv.ReceivingId IS NULL OR rserial.ReceivingSerialId IN (SELECT MAX(rserial.ReceivingSerialId) FROM a_item_serial iserial LEFT JOIN a_receiving_serial rserial ON iserial.ItemSerialId = rserial.ItemSerialId WHERE iserial.Serial = @Serial GROUP BY iserial.Serial))
                ", new { Serial = Serial }).ConfigureAwait(false)).FirstOrDefault();
                    // Transactions are fetched only when a serial row was found, because their
                    // filter uses that row's ItemSerialId.
                    if (resp.Detail != null)
                    {
                        // Each transaction detail can point at a receiving, picking,
                        // delivery-order, disposal, write-off or adjustment serial. Each chain is
                        // LEFT JOINed, and CONCAT_WS joins whichever reference numbers are
                        // non-null into TranDesc. The destination warehouse and bin codes are
                        // appended only when they differ from the origin and the type is not
                        // Receiving, Picking or Issuance. For example, an adjustment with RefNo
                        // ADJ-1 that moved stock between bins in one warehouse gives "ADJ-1 -
                        // B02". TranDate is returned as a dd-mm-yyyy string. The query has no
                        // ORDER BY, so row order is whatever the server returns.
                        var detail = await connection.QueryAsync<JsonSerialTran>(@"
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
                        ", new { SerialId = resp.Detail.ItemSerialId }).ConfigureAwait(false);
                        // Materialised into a list so the response holds the rows after the
                        // connection is disposed.
                        resp.TranDetail = detail.ToList();
                    }
                    // Set whether or not Detail was found. See the method comment.
                    resp.Success = true;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Lists the bins where stock can be placed for a warehouse. Zones whose code contains
        /// DEFAULT or ZONE, and staging bins (receiving, putaway, picking, issuance), are excluded.
        /// The warehouse's LocationTypeId decides the scope: for "03" or "13" the bins come from
        /// every active warehouse of the same entity, otherwise only from the given warehouse.
        /// There is no AclHelper check here.
        /// </summary>
        [Authorize]
        [Route("GetBinList")]
        [HttpGet]
        public async Task<JsonResult> GetBinList(int WarehouseId)
        {
            JsonBinResponse resp = new JsonBinResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                    // Only EntityId and LocationTypeId are read. They are needed to choose between
                    // the entity-wide and the single-warehouse query, and to supply the entity id
                    // for the first of these.
                    a_warehouse warehouse = await connection.QueryFirstOrDefaultAsync<a_warehouse>(@"SELECT EntityId, LocationTypeId FROM a_warehouse WHERE WarehouseId = @Warehouse", new { Warehouse = WarehouseId }).ConfigureAwait(false);

                    // Null means no a_warehouse row has this WarehouseId. This query has no
                    // IsActive filter, so an inactive warehouse still passes this check.
                    if (warehouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Selected warehouse has been deactivated";
                    }
                    else
                    {
                        // The null-or-empty test guards Contains against a missing LocationTypeId.
                        // Any other value, including an empty one, takes the single-warehouse
                        // branch.
                        if (!String.IsNullOrEmpty(warehouse.LocationTypeId) && (new string[] { "03", "13" }).Contains(warehouse.LocationTypeId))
                        {
                            // The entity-wide query starts from a_entity and walks warehouse, zone
                            // and bin. It requires the warehouse, zone and bin to be active, so
                            // bins in inactive sibling warehouses are left out.
                            resp.Bins = (await connection.QueryAsync<JsonBin>(@"
                                                    SELECT
	                                                    bin.BinId AS BinId,
	                                                    bin.Code AS Code,
	                                                    zone.ZoneId AS ZoneId,
	                                                    zone.Code AS ZoneCode,
	                                                    warehouse.WarehouseId AS WarehouseId,
                                                        warehouse.Code AS WarehouseCode
                                                    FROM a_entity entity
                                                    INNER JOIN a_warehouse warehouse
	                                                    ON entity.EntityId = warehouse.EntityId
                                                    INNER JOIN a_zone zone
	                                                    ON warehouse.WarehouseId = zone.WarehouseId
                                                    INNER JOIN a_bin bin
	                                                    ON zone.ZoneId = bin.ZoneId
                                                    WHERE entity.EntityId = @Entity AND warehouse.IsActive AND zone.IsActive
	                                                    AND zone.Code NOT LIKE '%DEFAULT%' AND zone.Code NOT LIKE '%ZONE%'
	                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging 
	                                                    AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
                        ", new { Entity = warehouse.EntityId }).ConfigureAwait(false)).ToList();
                        }
                        else
                        {
                            // The single-warehouse query filters on zone.WarehouseId and joins
                            // a_warehouse only for its Code. It does not test warehouse.IsActive.
                            resp.Bins = (await connection.QueryAsync<JsonBin>(@"
                                                    SELECT 
	                                                    bin.BinId AS BinId,
                                                        bin.Code AS Code,
	                                                    zone.ZoneId AS ZoneId, 
                                                        zone.Code AS ZoneCode, 
                                                        zone.WarehouseId AS WarehouseId,
                                                        warehouse.Code AS WarehouseCode
                                                    FROM a_zone zone
                                                    INNER JOIN a_bin bin
	                                                    ON zone.ZoneId = bin.ZoneId
                                                    INNER JOIN a_warehouse warehouse
                                                        ON zone.WarehouseId = warehouse.WarehouseId
                                                    WHERE zone.WarehouseId = @Warehouse
	                                                    AND zone.Code NOT LIKE '%DEFAULT%' AND zone.Code NOT LIKE '%ZONE%' AND zone.IsActive
	                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging 
                                                        AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
                        ", new { Warehouse = WarehouseId }).ConfigureAwait(false)).ToList();
                        }

                        // An empty list is reported as a failure, even though the warehouse
                        // exists, so a client can treat Success as "there is somewhere to put
                        // stock".
                        if (resp.Bins.Any())
                        {
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No available zone for selected location";
                        }
                    }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Checks that a bin code exists and is active in a given warehouse, after the same ACL
        /// check used by the pending-count endpoint. The zone is used only to tie the bin to the
        /// warehouse, and its IsActive flag is not tested.
        /// </summary>
        [Authorize]
        [Route("CheckBin")]
        [HttpGet]
        public async Task<JsonResult> CheckBin(int WarehouseId, string Code)
        {
            JsonBinResponse resp = new JsonBinResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.ViewList.ToString(), ControllerType.Api.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                        // Only BinId and Code are selected, so the other JsonBin fields are left
                        // unset in this response. If the same code exists in more than one zone of
                        // the warehouse, every match is returned.
                        resp.Bins = (await connection.QueryAsync<JsonBin>(@"
                                            SELECT
                                                bin.BinId AS BinId,
                                                bin.Code AS Code
                                            FROM a_bin bin
                                            INNER JOIN a_zone zone
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE zone.WarehouseId = @Warehouse
                                                AND bin.Code = @Bin AND bin.IsActive
                    ", new { Warehouse = WarehouseId, Bin = Code }).ConfigureAwait(false)).ToList();

                        // Success reflects whether at least one active bin matched. The message
                        // covers both a code that does not exist and a bin that is inactive.
                        if (resp.Bins.Any())
                        {
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Bin location does not exist or inactive";
                        }
                }
            }
            else
            {
                // As in the pending-count endpoint, a denied caller receives a JSON body with
                // Success = false rather than an HTTP error status.
                resp.Success = false;
                resp.Message = "Unauthorized";
            }

            // Every path returns the same JsonBinResponse shape. Bins is assigned only when the
            // ACL check passes.
            return new JsonResult(resp);
        }
        #endregion QUERY
    }
}
