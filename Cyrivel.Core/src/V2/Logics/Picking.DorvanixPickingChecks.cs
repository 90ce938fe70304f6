/*
 * Read-only lookups for the picking screens: each method builds a new connection from
 * CyrivelDataEntities, runs one raw MySQL query through Dapper and maps the rows onto the JSON
 * transfer classes. No state is shared between methods, and none of them writes anything.
 * GetDorvanixPickingOrders lists open pickings, and its OrderId value is the picking id that
 * GetDorvanixPickingOrderDetails takes to list that picking's lines. The EPC checks resolve
 * scanned tags or serial numbers to item, location, status flags and picking link. The two
 * container checks report whether a container is already in use by another picking or delivery
 * order.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Lists a warehouse's pickings that are still open for picking and whose source order has
        /// the given document type. In each row, OrderId holds the picking id, OrderNo holds the
        /// picking reference and ZoneId holds the order's INVRefNo.
        /// </summary>
        public static async Task<List<JsonOrder>> GetDorvanixPickingOrders(int warehouseId, string type, bool isOutlet)
        {
            List<JsonOrder> list = new List<JsonOrder>();

            // The connection belongs to a new entity context and is disposed at the end of the
            // block. Dapper opens a closed connection for the call and closes it again afterwards.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                string query = null;

                // A picking must be active and not yet picked, closed, issued or cancelled. The
                // inner join to a_picking_detail gives one row per detail line, and GROUP BY
                // PickingId folds these back into one row per picking. A picking with no detail
                // rows at all is not returned.
                query =
                    @"
                            SELECT 
                                pckdetail.PickingId AS OrderId, 
                                pck.RefNo AS OrderNo,
                                rsv.INVRefNo AS ZoneId
                            FROM a_picking pck
                            INNER JOIN a_picking_detail pckdetail 
                                ON pckdetail.PickingId = pck.PickingId
                            INNER JOIN a_order rsv 
                                ON rsv.OrderId = pck.OrderId
                            WHERE 
                                pck.WarehouseId = @Warehouse
                                AND NOT pck.IsPicked 
                                AND pck.IsActive 
                                AND NOT pck.IsClosed
                                AND NOT pck.IsIssued 
                                AND NOT pck.IsCancelled 
                                AND rsv.DocType = @Type
                            GROUP BY pckdetail.PickingId
                ";

                // The anonymous object's property names Warehouse and Type bind @Warehouse and
                // @Type by name.
                list = (await connection.QueryAsync<JsonOrder>(query, new { Warehouse = warehouseId, Type = type }).ConfigureAwait(false)).ToList();
            }

            return list;
        }

        /// <summary>
        /// Returns the lines still to pick for one picking. orderId is a PickingId, as returned in
        /// OrderId by GetDorvanixPickingOrders.
        /// </summary>
        public static async Task<List<JsonSKU>> GetDorvanixPickingOrderDetails(long orderId)
        {
            List<JsonSKU> list = null;

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Only lines where both the picking detail and its order detail are active are
                // returned, sorted by item code. PendingQty is what remains to pick: a line with
                // Qty 10 and PickedQty 4 gives 6. Color and size are left-joined so that items
                // without them still appear. CONCAT_WS skips NULL parts, so description "Shirt"
                // with color "RED" and no size gives "Shirt - RED".
                string query = @"
                                SELECT 
	                                rsvdetail.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                    sku.ItemBrandId AS ItemBrandId,
	                                rsvdetail.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
	                                pckdetail.Qty - pckdetail.PickedQty AS PendingQty,
	                                pckdetail.PickingDetailId AS DetailId
                                FROM a_picking_detail pckdetail 
                                INNER JOIN a_order_detail rsvdetail 
	                                ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = rsvdetail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = rsvdetail.ItemUomId
                                LEFT JOIN a_item_color color
	                                ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
	                                ON sku.ItemSizeId = size.ItemSizeId
                                WHERE 
	                                pckdetail.IsActive 
	                                AND rsvdetail.IsActive 
                                    AND pckdetail.PickingId = @OrderId
                                ORDER BY ItemMasterCode
                ";

                // Each row maps onto JsonSKU through the column aliases; DetailId carries the
                // PickingDetailId of the line.
                list = (await connection.QueryAsync<JsonSKU>(query, new { OrderId = orderId }).ConfigureAwait(false)).ToList();
            }

            return list;
        }

        /// <summary>
        /// Resolves scanned values to serial rows. Each entry in request.EpcList is matched against
        /// either EncodedEPC or the plain Serial. Each row carries item codes and description,
        /// status flags, bin location (zone, warehouse, entity), and the container (Remark2) and
        /// picking reference (OrderNo) from the serial's newest picking serial row.
        /// </summary>
        public static async Task<List<JsonOrderSerial>> CheckDorvanixPickingEpc(JsonSerialRequest request)
        {
            List<JsonOrderSerial> list = new List<JsonOrderSerial>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Both queries return the same columns and differ only in which serials qualify
                // and which picking link is shown. Serials without a bin, zone or warehouse are
                // dropped by the inner joins. Rows with no picking link have a NULL
                // PickingSerialId, and MySQL sorts those last under DESC.
                string query = null;

                // Issued mode keeps serials that are issued (active or not) or active but not yet
                // received. It attaches the newest picking serial of each matched serial, whatever
                // that row's state. The other mode keeps active serials only, and it attaches a
                // picking link only when the newest picking serial row is itself active and
                // unissued. For example, with rows 5 (open) and 9 (issued), MAX picks 9, which
                // fails !IsIssued, so Remark2 and OrderNo come back NULL instead of falling back
                // to row 5.
                if (request.IsIssued)
                    query = @"
                                    SELECT
                                        sku.Code AS ItemMasterCode,
                                        uom.Code AS ItemUomCode,
                                        sku.ItemBrandId AS ItemBrandId,
                                        CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                        serial.ItemMasterId AS ItemMasterId, 
                                        serial.ItemUomId AS ItemUomId, 
                                        serial.ItemSerialId AS ItemSerialId, 
                                        pckserial.Container AS Remark2,
                                        pckorder.RefNo AS OrderNo,
                                        serial.IsReceived AS IsReceived,
                                        serial.IsPicked AS IsPicked,
                                        serial.IsIssued AS IsIssued,
                                        serial.IsTransferTransit AS IsTransferTransit,
                                        serial.IsSold AS IsSold,
                                        serial.IsMissing AS IsMissing,
                                        serial.EncodedEPC AS EPC,
                                        serial.Serial AS Serial,
                                        serial.Qty AS BaseQty,
                                        sku.Code AS Remark,
                                        zone.ZoneId AS ZoneId,
                                        zone.WarehouseId AS WarehouseId,
                                        warehouse.Code AS WarehouseCode,
                                        warehouse.EntityId AS EntityId
                                    FROM a_item_serial serial
                                    INNER JOIN a_item_master sku 
                                        ON sku.ItemMasterId = serial.ItemMasterId
                                    INNER JOIN a_item_uom uom
                                        ON uom.ItemUomId = serial.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    INNER JOIN a_bin bin
                                        ON bin.BinId = serial.BinId
                                    INNER JOIN a_zone zone
                                        ON zone.ZoneId = bin.ZoneId
                                    INNER JOIN a_warehouse warehouse
                                        ON warehouse.WarehouseId = zone.WarehouseId
                                    LEFT JOIN 
									(
                                        SELECT 
                                            PickingSerialId, PickingDetailId, Container, a.ItemSerialId
                                        FROM
                                            a_picking_serial a
                                                INNER JOIN
                                            (SELECT 
                                                MAX(PickingSerialId) AS MaxId
                                            FROM
                                                a_picking_serial a
                                            INNER JOIN a_item_serial b ON a.ItemSerialId = b.ItemSerialId
                                            WHERE
                                                (b.EncodedEPC IN @Epc OR b.Serial IN @Epc)
                                            GROUP BY a.ItemSerialId) b ON a.PickingSerialid = b.MaxId) pckserial
                                        ON pckserial.ItemSerialId = serial.ItemSerialId
                                    LEFT JOIN a_picking_detail pckdetail
                                        ON pckdetail.PickingDetailId = pckserial.PickingDetailId
                                    LEFT JOIN a_picking pckorder
                                        ON pckorder.PickingId = pckdetail.PickingId
                                    WHERE 
                                        (serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                                        AND ((serial.IsActive AND !serial.IsReceived) OR serial.IsIssued)
	                                ORDER BY PickingSerialId DESC
                    ";
                else
                    query = @"
                                SELECT
                                    sku.Code AS ItemMasterCode,
                                    uom.Code AS ItemUomCode,
                                    sku.ItemBrandId AS ItemBrandId,
                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                    serial.ItemMasterId AS ItemMasterId, 
                                    serial.ItemUomId AS ItemUomId, 
                                    serial.ItemSerialId AS ItemSerialId, 
                                    pckserial.Container AS Remark2,
                                    pckorder.RefNo AS OrderNo,
                                    serial.IsReceived AS IsReceived,
                                    serial.IsPicked AS IsPicked,
                                    serial.IsIssued AS IsIssued,
                                    serial.IsTransferTransit AS IsTransferTransit,
                                    serial.IsSold AS IsSold,
                                    serial.IsMissing AS IsMissing,
                                    serial.EncodedEPC AS EPC,
                                    serial.Serial AS Serial,
                                    serial.Qty AS BaseQty,
                                    sku.Code AS Remark,
                                    zone.ZoneId AS ZoneId,
                                    zone.WarehouseId AS WarehouseId,
                                    warehouse.Code AS WarehouseCode,
                                    warehouse.EntityId AS EntityId
                                FROM a_item_serial serial
                                INNER JOIN a_item_master sku 
                                    ON sku.ItemMasterId = serial.ItemMasterId
                                INNER JOIN a_item_uom uom
                                    ON uom.ItemUomId = serial.ItemUomId
                                LEFT JOIN a_item_color color
	                                ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
	                                ON sku.ItemSizeId = size.ItemSizeId
                                INNER JOIN a_bin bin
                                    ON bin.BinId = serial.BinId
                                INNER JOIN a_zone zone
                                    ON zone.ZoneId = bin.ZoneId
                                INNER JOIN a_warehouse warehouse
                                    ON warehouse.WarehouseId = zone.WarehouseId
                                LEFT JOIN a_picking_serial pckserial 
                                    ON pckserial.ItemSerialId = serial.ItemSerialId
                                    AND pckserial.IsActive
                                    AND !pckserial.IsIssued
                                    AND pckserial.PickingSerialId IN 
                                    (
                                        SELECT
                                            MAX(pserial.PickingSerialId)
                                        FROM a_item_serial iserial
                                        INNER JOIN a_picking_serial pserial
                                            ON iserial.ItemSerialId = pserial.ItemSerialId
                                        WHERE (iserial.EncodedEPC IN @Epc OR iserial.Serial IN @Epc)
                                        GROUP BY pserial.ItemSerialId
                                    )
                                LEFT JOIN a_picking_detail pckdetail
                                    ON pckdetail.PickingDetailId = pckserial.PickingDetailId
                                LEFT JOIN a_picking pckorder
                                    ON pckorder.PickingId = pckdetail.PickingId
                                WHERE 
                                    (serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                                    AND serial.IsActive 
	                            ORDER BY PickingSerialId DESC
                    ";

                // Dapper expands the list in Epc into one parameter per item for each IN @Epc,
                // including the ones inside the subqueries.
                list = (await connection.QueryAsync<JsonOrderSerial>(query,
                    new
                    {
                        Epc = request.EpcList,
                        IsIssued = request.IsIssued
                    })).ToList();
            }

            // The list is empty when no scanned value matches a qualifying serial.
            return list;
        }

        /// <summary>
        /// Amendment lookup over active serials. Unlike CheckDorvanixPickingEpc, it joins every
        /// active, unissued picking serial of a serial, not just the newest. A serial with two such
        /// links yields two rows, and one with none yields a single row whose picking fields are
        /// NULL. OrderSerialId and DetailId identify the exact picking serial and picking detail
        /// row behind each match.
        /// </summary>
        public static async Task<List<JsonOrderSerial>> CheckDorvanixAmendementPickingEpc(List<string> epcList)
        {
            List<JsonOrderSerial> list = new List<JsonOrderSerial>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Only the picking serial's own IsActive and IsIssued are tested. pckorder is
                // joined but none of its columns are selected.
                string query = @"
                                SELECT 
                                    pckdetail.PickingId AS OrderId,
                                    serial.ItemMasterId AS ItemMasterId, 
                                    serial.ItemUomId AS ItemUomId,
                                    sku.ItemBrandId AS ItemBrandId,
                                    sku.Code AS ItemMasterCode,
                                    uom.Code AS ItemUomCode,
                                    serial.ItemSerialId AS ItemSerialId,
                                    pckserial.PickingSerialId AS OrderSerialId,
                                    pckserial.PickingDetailId AS DetailId,
                                    pckserial.Container AS Remark2,
                                    serial.IsReceived AS IsReceived,
                                    serial.IsPicked AS IsPicked,
                                    serial.IsIssued AS IsIssued,
                                    serial.IsTransferTransit AS IsTransferTransit,
                                    serial.IsSold AS IsSold,
                                    serial.IsMissing AS IsMissing,
                                    serial.EncodedEPC AS EPC,
                                    serial.Serial AS Serial,
                                    serial.Qty AS BaseQty,
                                    sku.Code AS Remark,
                                    zone.WarehouseId AS WarehouseId,
                                    warehouse.Code AS WarehouseCode,
                                    warehouse.EntityId AS EntityId
                                FROM a_item_serial serial
                                INNER JOIN a_item_master sku 
                                    ON sku.ItemMasterId = serial.ItemMasterId
                                INNER JOIN a_item_uom uom
                                    ON uom.ItemUomId = serial.ItemUomId
                                INNER JOIN a_bin bin
                                    ON bin.BinId = serial.BinId
                                INNER JOIN a_zone zone
                                    ON zone.ZoneId = bin.ZoneId
                                INNER JOIN a_warehouse warehouse
                                    ON warehouse.WarehouseId = zone.WarehouseId  
                                LEFT JOIN a_picking_serial pckserial 
                                    ON pckserial.ItemSerialId = serial.ItemSerialId
                                    AND pckserial.IsActive
                                    AND !pckserial.IsIssued
                                LEFT JOIN a_picking_detail pckdetail
									ON pckdetail.PickingDetailId = pckserial.PickingDetailId
                                LEFT JOIN a_picking pckorder
                                    ON pckorder.PickingId = pckdetail.PickingId
                                WHERE 
                                    (serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                                    AND serial.IsActive
                ";

                // Results are not ordered, and no description is built here, unlike the other EPC
                // checks.
                list = (await connection.QueryAsync<JsonOrderSerial>(query, new { Epc = epcList })).ToList();
            }

            return list;
        }

        /// <summary>
        /// Returns the scanned serials that have an active picking serial, grouped into one JsonSKU
        /// per item and unit-of-measure pair, each carrying its serials in OrderSerialList. The
        /// inner joins exclude serials with no picking serial row at all. Issued picking serials
        /// are not filtered out.
        /// </summary>
        public static async Task<List<JsonSKU>> CheckDorvanixAmendementPickingEpc2(List<string> epcList)
        {
            List<JsonSKU> list = new List<JsonSKU>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // IsActive is true when IsReceived and IsPicked are equal. Received and picked
                // gives 1 - 1 = 0, so true; received but not picked gives 1 - 0 = 1, so false. The
                // column order matters for the split below: OrderId, ItemMasterId and ItemUomId
                // come before ItemSerialId, and everything from ItemSerialId on belongs to the
                // serial.
                string query = @"
                                SELECT 
                                    pckdetail.PickingId AS OrderId,
                                    serial.ItemMasterId AS ItemMasterId, 
                                    serial.ItemUomId AS ItemUomId, 
                                    serial.ItemSerialId AS ItemSerialId, 
                                    pckserial.Container AS Remark2,
                                    if(serial.IsReceived - serial.IsPicked = 0, true, false) AS IsActive,
                                    serial.IsReceived AS IsReceived,
                                    serial.EncodedEPC AS EPC,
                                    serial.Serial AS Serial,
                                    serial.Qty AS BaseQty,
                                    sku.Code AS Remark,
                                    zone.WarehouseId AS WarehouseId,
                                    warehouse.Code AS WarehouseCode
                                FROM a_item_serial serial
                                INNER JOIN a_item_master sku 
                                    ON sku.ItemMasterId = serial.ItemMasterId
                                INNER JOIN a_item_uom uom
                                    ON uom.ItemUomId = serial.ItemUomId
                                INNER JOIN a_bin bin
                                    ON bin.BinId = serial.BinId
                                INNER JOIN a_zone zone
                                    ON zone.ZoneId = bin.ZoneId
                                INNER JOIN a_warehouse warehouse
                                    ON warehouse.WarehouseId = zone.WarehouseId
                                INNER JOIN a_picking_serial pckserial 
                                    ON pckserial.ItemSerialId = serial.ItemSerialId
                                INNER JOIN a_picking_detail pckdetail
                                    ON pckdetail.PickingDetailId = pckserial.PickingDetailId
                                WHERE 
                                    (serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                                    AND serial.IsActive
                                    AND pckserial.IsActive
                ";

                // With splitOn "ItemSerialId", Dapper fills JsonSKU from the columns before
                // ItemSerialId and JsonOrderSerial from ItemSerialId onward. The map function
                // wraps each row's serial in a new one-item list, so every JsonSKU leaves the
                // mapping with exactly one serial.
                list = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(
                    query,
                    (detail, serial) => { detail.OrderSerialList = new List<JsonOrderSerial>(); detail.OrderSerialList.Add(serial); return detail; },
                    new { Epc = epcList },
                    splitOn: "ItemSerialId"
                    )).GroupBy(
                    detail => new { detail.ItemMasterId, detail.ItemUomId }
                    ).Select(
                    detailGroup =>
                    {
                        // The first row of each group becomes the group's header, so its OrderId
                        // is the one kept even when the group's serials sit on different pickings.
                        var groupedDetail = detailGroup.First();
                        // Single() holds because the map function put exactly one serial into
                        // every row's list; the group's serials replace the header's own one-item
                        // list. For example, three rows for item 7 in unit 2 become one JsonSKU
                        // holding three serials.
                        groupedDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                        // The header object is reused rather than copied, and the other rows'
                        // JsonSKU objects are dropped.
                        return groupedDetail;
                    }).ToList();
            }

            // Groups appear in the order their first row arrived from the query.
            return list;
        }

        /// <summary>
        /// Reports whether a container is still held by another picking. A container counts as held
        /// when any active, unissued picking serial with that Container value belongs to a picking
        /// other than pickingId.
        /// </summary>
        public static async Task<JsonSkuResponse> CheckDorvanixPickingContainer(string containerId, ulong pickingId)
        {
            // The response starts as successful and is only turned into a failure when a
            // conflicting row turns up.
            JsonSkuResponse resp = new JsonSkuResponse()
            {
                Success = true
            };

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // LIMIT 1 is used because a single conflicting picking is enough to reject the
                // container.
                string query = @"
                                SELECT 
                                    pckserial.IsIssued,
                                    pckorder.RefNo AS OrderNo
                                FROM a_picking_serial pckserial
                                INNER JOIN a_picking_detail pckdtl 
                                    ON pckdtl.PickingDetailId = pckserial.PickingDetailId
                                INNER JOIN a_picking pckorder
                                    ON pckorder.PickingId = pckdtl.PickingId
                                WHERE pckserial.Container = @Container
                                    AND pckdtl.PickingId != @PickingId
                                    AND pckserial.IsActive
                                    AND NOT pckserial.IsIssued
                                LIMIT 1
                ";

                // The untyped QueryAsync returns dynamic rows, so OrderNo is read by column alias
                // below.
                var check = await connection.QueryAsync(query, new { Container = containerId, PickingId = pickingId });

                if (check.Any())
                {
                    resp.Success = false;
                    // Message carries only the conflicting picking's reference number, not a
                    // sentence, so the caller must build any text around it.
                    resp.Message = check.FirstOrDefault().OrderNo.ToString();
                }
            }

            return resp;
        }

        /// <summary>
        /// Checks whether a receiving container is already used by another active delivery order.
        /// It follows picking serials through their delivery order serials and details up to the
        /// delivery order, skipping the order identified by OrderId.
        /// </summary>
        public static async Task<JsonResponse> CheckDorvanixTransferReceivingContainer(string ContainerId, ulong OrderId)
        {
            JsonResponse resp = new JsonResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Only the picking serial and the delivery order are tested for IsActive; the
                // intermediate serial and detail rows are not.
                string query = @"
                                SELECT
                                    ReceivingContainer
                                FROM a_picking_serial pserial
                                INNER JOIN a_delivery_order_serial dserial
                                    ON pserial.PickingSerialId = dserial.PickingSerialId
                                INNER JOIN a_delivery_order_detail ddtl
                                    ON dserial.DeliveryOrderDetailId = ddtl.DeliveryOrderDetailId
                                INNER JOIN a_delivery_order dord
                                    ON ddtl.DeliveryOrderId = dord.DeliveryOrderId
                                WHERE pserial.ReceivingContainer = @Container AND pserial.IsActive 
                                    AND dord.DeliveryOrderId != @OrderId AND dord.IsActive
                ";

                // QueryFirstOrDefaultAsync<string> reads the first column of the first row, or
                // gives null when nothing matches. The shorthand property OrderId binds @OrderId,
                // while ContainerId is renamed to Container.
                var check = await connection.QueryFirstOrDefaultAsync<string>(query, new { Container = ContainerId, OrderId });

                // No matching row means the container is free for this order.
                if (string.IsNullOrEmpty(check))
                {
                    resp.Success = true;
                }
                else
                {
                    // When the container is taken, the message does not name the other order,
                    // unlike CheckDorvanixPickingContainer.
                    resp.Success = false;
                    resp.Message = $"Container has been used in another order";
                }
            }

            return resp;
        }

        /// <summary>
        /// E-commerce variant of the EPC check. It returns active serials whose IsIssued flag
        /// equals request.IsIssued exactly, instead of switching between two queries. No picking
        /// link, container or description is fetched, and serials without a bin, zone or warehouse
        /// are dropped by the inner joins.
        /// </summary>
        public static async Task<List<JsonOrderSerial>> CheckDorvanixEcommPickingEpc(JsonSerialRequest request)
        {
            List<JsonOrderSerial> list = new List<JsonOrderSerial>();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                string query = @"
                                SELECT 
                                    serial.ItemMasterId AS ItemMasterId, 
                                    serial.ItemUomId AS ItemUomId,
                                    sku.Code AS ItemMasterCode,
                                    uom.Code AS ItemUomCode,
                                    serial.ItemSerialId AS ItemSerialId,
                                    serial.EncodedEPC AS EPC,
                                    serial.Serial AS Serial,
                                    serial.IsReceived AS IsReceived,
                                    serial.IsPicked AS IsPicked,
                                    serial.IsIssued AS IsIssued,
                                    serial.IsTransferTransit AS IsTransferTransit,
                                    serial.IsSold AS IsSold,
                                    serial.IsMissing AS IsMissing,
                                    serial.Qty AS BaseQty,
                                    sku.Code AS Remark,
                                    sku.ItemBrandId AS ItemBrandId,
                                    zone.WarehouseId AS WarehouseId,
                                    warehouse.Code AS WarehouseCode,
                                    warehouse.EntityId AS EntityId
                                FROM a_item_serial serial
                                INNER JOIN a_item_master sku 
                                    ON sku.ItemMasterId = serial.ItemMasterId
                                INNER JOIN a_item_uom uom
                                    ON uom.ItemUomId = serial.ItemUomId
                                INNER JOIN a_bin bin
                                    ON bin.BinId = serial.BinId
                                INNER JOIN a_zone zone
                                    ON zone.ZoneId = bin.ZoneId
                                INNER JOIN a_warehouse warehouse
                                    ON warehouse.WarehouseId = zone.WarehouseId
                                WHERE 
                                    (serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                                    AND serial.IsActive
                                    AND serial.IsIssued = @IsIssued
                ";

                // The Epc list is expanded for the IN clauses, and IsIssued is bound to @IsIssued
                // in the WHERE clause.
                list = (await connection.QueryAsync<JsonOrderSerial>(query,
                    new
                    {
                        Epc = request.EpcList,
                        IsIssued = request.IsIssued
                    })).ToList();
            }

            return list;
        }
    }
}
