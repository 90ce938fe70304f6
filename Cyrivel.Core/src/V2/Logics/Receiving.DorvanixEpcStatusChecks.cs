/*
 * Looks up item serials by scanned EPC (or serial) and returns them as item-level records with
 * their serials attached. It also lists a container's received serials and reports whether the
 * container's receiving order is still open. Each method opens its own connection from a new
 * entity context, runs raw SQL through Dapper and shares no state with the others, so they can be
 * called in any order. Four of them multi-map each row into a JsonSKU header and a JsonOrderSerial
 * split at ItemSerialId, then group rows so each header carries its serials. The carton-transfer
 * check returns flat serial rows instead.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    // mainly used by HHT
    public static partial class Receiving
    {
        // used only for dorvanix & extended for carton amendment
        public async static Task<List<JsonSKU>> CheckDorvanixCartonAmendEpc(List<string> epcList)
        {
            // Returns one JsonSKU per receiving order, item master and UOM found among the scanned
            // EPCs, each holding that combination's serials. This empty list is replaced by the
            // query result, which is empty rather than null when nothing matches.
            List<JsonSKU> jsonSKUList = new List<JsonSKU>();
            // The connection comes from a fresh entity context and is disposed when the using
            // block ends; Dapper opens it for the query if it is closed.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Only active serials are returned, and only through their newest receiving-serial
                // row (highest ReceivingSerialId per item serial). If that newest row is inactive,
                // the outer IsActive filter drops the serial rather than falling back to an older
                // row. Dapper expands @Epc into one parameter per list element. CONCAT_WS skips
                // the NULL color or size left by the LEFT JOINs: "Tee" with color "RED" and no
                // size gives "Tee - RED". Remark2 carries the receiving serial's Remarks, the
                // column QueryDorvanixReceivingContainer matches against a container id.
                string sql = @"
                                    SELECT
                                        sku.ItemMasterId AS ItemMasterId, 
                                        sku.Code AS ItemMasterCode, 
                                        CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                        uom.ItemUomId AS ItemUomId, 
                                        uom.Code AS ItemUomCode,
                                        rcv.ReceivingId AS OrderId,
                                        rcv.ReceivingRefNo AS OrderNo,
                                        rdtl.ReceivingDetailId AS DetailId,
                                        iserial.ItemSerialId AS ItemSerialId,
                                        rserial.ReceivingSerialId AS OrderSerialId,
                                        iserial.Serial AS Serial,
                                        iserial.EncodedEPC AS EPC,
                                        iserial.ItemMasterId AS ItemMasterId,
                                        iserial.Qty AS BaseQty,
                                        sku.Code AS Remark,
                                        rserial.Remarks AS Remark2,
                                        true AS IsScan,
                                        iserial.ReservedFlag2 AS IsNew,
                                        iserial.IsReceived AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold
                                    FROM a_item_serial iserial
                                    INNER JOIN a_item_master sku
	                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                    INNER JOIN a_item_uom uom
	                                    ON iserial.ItemUomId = uom.ItemUomId
                                    LEFT JOIN a_item_color color
	                                    ON sku.ItemColorId = color.ItemColorId
                                    LEFT JOIN a_item_size size
	                                    ON sku.ItemSizeId = size.ItemSizeId
                                    INNER JOIN a_receiving_serial rserial
                                        ON iserial.ItemSerialId = rserial.ItemSerialId
                                    INNER JOIN a_receiving_detail rdtl
	                                    ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                    INNER JOIN a_receiving rcv
	                                    ON rdtl.ReceivingId = rcv.ReceivingId
                                    WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive AND rserial.IsActive
                                        AND rserial.ReceivingSerialId IN 
                                        (
                                            SELECT 
                                                MAX(rserial.ReceivingSerialId) 
                                            FROM a_receiving_serial rserial
                                            INNER JOIN a_item_serial iserial
                                                ON rserial.ItemSerialId = iserial.ItemSerialId
                                            WHERE iserial.EncodedEPC IN @Epc GROUP BY rserial.ItemSerialId
                                        )
                ";

                // Dapper splits each row at the ItemSerialId column. ItemMasterId through DetailId
                // fill the JsonSKU, and ItemSerialId onward, including the second ItemMasterId and
                // the status flags, fill the JsonOrderSerial. Column order in the SELECT therefore
                // decides which object receives each value.
                jsonSKUList = ((await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql, (orderDetail, orderSerial) =>
                {
                    // Each row yields its own header with a one-element serial list, so the
                    // grouping step can rely on exactly one serial per row.
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);
                    return orderDetail;
                }, param: new { Epc = epcList }, splitOn: "ItemSerialId").ConfigureAwait(false)).ToList()
                .GroupBy(detail => new { detail.OrderId, detail.ItemMasterId, detail.ItemUomId }).Select(detailGroup =>
                {
                    // The first row of a group supplies the header fields, and the other rows only
                    // give up their serials. Example: EPCs A and B for item 5, UOM 2 in order 10,
                    // plus EPC C for the same item in order 11, give two entries holding two and
                    // one serials.
                    var result = detailGroup.First();
                    // Single() holds because every mapped row received exactly one serial above.
                    result.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                    return result;
                })).ToList();
            }

            return jsonSKUList;
        }

        // used only for dorvanix
        public async static Task<List<JsonSKU>> CheckDorvanixOutletReceivingEpc(List<string> epcList)
        {
            // Runs the same EPC lookup without any order link. Active serials that sit in a bin
            // are grouped by item master and UOM only. Serials of one item from different
            // warehouses therefore share one entry, while each serial keeps its own WarehouseId
            // and EntityId.
            List<JsonSKU> jsonSKUList = new List<JsonSKU>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The INNER JOINs through bin, zone and warehouse exclude any serial whose BinId
                // has no matching bin, zone or warehouse. The WHERE clause keeps only active
                // serials, so the selected IsActive is true on every returned row.
                string sql = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId,
	                                    sku.Code AS ItemMasterCode,
	                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId,
	                                    uom.Code AS ItemUomCode,
	                                    iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
                                        iserial.ItemMasterId AS ItemMasterId,
	                                    iserial.Qty AS BaseQty,
                                        zone.WarehouseId AS WarehouseId,
                                        warehouse.EntityId AS EntityId,
	                                    sku.Code AS Remark,
                                        iserial.IsActive AS IsActive,
                                        iserial.IsReceived AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold,
                                        iserial.IsMissing AS IsMissing,
                                        true AS IsScan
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
                                    WHERE iserial.EncodedEPC IN @Epc
                                        AND iserial.IsActive
                ";

                // Split at ItemSerialId: only item and UOM fields go to the JsonSKU, while the
                // serial's location, flags and Remark go to the JsonOrderSerial.
                jsonSKUList = ((await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);
                    return orderDetail;
                }, param: new { Epc = epcList }, splitOn: "ItemSerialId").ConfigureAwait(false)).ToList()
                .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId }).Select(detailGroup =>
                {
                    // Grouping ignores warehouse, so the header is simply the first row seen for
                    // that item and UOM.
                    var result = detailGroup.First();
                    result.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                    return result;
                })).ToList();
            }

            return jsonSKUList;
        }

        // used only for dorvanix
        public async static Task<List<JsonSKU>> CheckDorvanixEpcReceivingStatus(List<string> epcList)
        {
            // Works like the outlet check, but each serial also carries its bin, zone and
            // warehouse codes and the receiving order it is linked to, if any.
            List<JsonSKU> jsonSKUList = new List<JsonSKU>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // GROUP BY ItemSerialId collapses the LEFT JOINed receiving rows to one row per
                // serial. MAX picks the highest ReceivingId among active receiving serials whose
                // details are active. A serial with no such link still appears, with OrderId NULL.
                // ItemBrandId precedes ItemSerialId and lands on the JsonSKU, while OrderId lands
                // on the JsonOrderSerial. The status flags come from the item serial itself, not
                // from the receiving tables.
                string sql = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId,
	                                    uom.Code AS ItemUomCode,
                                        sku.ItemBrandId AS ItemBrandId,
                                        iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
                                        MAX(rdtl.ReceivingId) AS OrderId,
	                                    iserial.Qty AS BaseQty,
	                                    sku.Code AS Remark,
                                        true AS IsScan,
	                                    iserial.IsReceived AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold,
                                        iserial.IsMissing AS IsMissing,
                                        iserial.BinId AS BinId,
                                        bin.Code AS BinCode,
                                        zone.ZoneId AS ZoneId,
                                        zone.Code AS ZoneCode,
                                        zone.WarehouseId AS WarehouseId,
                                        warehouse.Code AS WarehouseCode,
                                        warehouse.EntityId AS EntityId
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
                                    LEFT JOIN a_receiving_serial rserial
	                                    ON iserial.ItemSerialId = rserial.ItemSerialId AND rserial.IsActive
                                    LEFT JOIN a_receiving_detail rdtl
	                                    ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId AND rdtl.IsActive
                                    WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive
                                    GROUP BY iserial.ItemSerialId 
                ";

                // Mapping and grouping match the other lookups; because the query already returns
                // one row per serial, each serial appears once in its item/UOM group.
                jsonSKUList = ((await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);
                    return orderDetail;
                }, param: new { Epc = epcList }, splitOn: "ItemSerialId").ConfigureAwait(false)).ToList()
                .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId }).Select(detailGroup =>
                {
                    var result = detailGroup.First();
                    result.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                    return result;
                })).ToList();
            }

            return jsonSKUList;
        }
        
        // used only for dorvanix
        // consider MiscDetail & Misc order status (ref: dorvanix-return-receiving-hht)
        public async static Task<List<JsonOrderSerial>> CheckDorvanixCartonTransferEpc(List<string> epcList)
        {
            // Returns one flat JsonOrderSerial per matching active serial, with no grouping and no
            // JsonSKU header. Each input string is matched against both EncodedEPC and Serial.
            var serialList = new List<JsonOrderSerial>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The derived table keeps only each item serial's newest misc-serial row (highest
                // MiscSerialId) and follows it to its misc detail and misc order. The order joins
                // only while not closed. OrderId is therefore NULL when the serial has no misc
                // serial, or when its newest one belongs to a closed order; an older open order is
                // not used instead. CartonId is the serial's ParentSerialId, and the INNER JOINs
                // through bin, zone and warehouse exclude serials without a full location.
                string sql = @"
                                SELECT 
                                    serial.ItemMasterId AS ItemMasterId, 
                                    serial.ParentSerialId AS CartonId,
                                    serial.ItemUomId AS ItemUomId,
                                    sku.ItemBrandId AS ItemBrandId,
                                    sku.Code AS ItemMasterCode,
                                    uom.Code AS ItemUomCode,
                                    serial.ItemSerialId AS ItemSerialId,
                                    serial.IsReceived AS IsReceived,
                                    serial.IsPicked AS IsPicked,
                                    serial.IsSold AS IsSold,
                                    serial.IsMissing AS IsMissing,
                                    serial.EncodedEPC AS EPC,
                                    serial.Serial AS Serial,
                                    serial.Qty AS BaseQty,
                                    sku.Code AS Remark,
                                    msc.MiscId AS OrderId,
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
                                LEFT JOIN 
                                (
									SELECT 
                                        MiscSerialId, MiscDetailId, a.ItemSerialId
                                    FROM
                                        a_misc_serial a
                                            INNER JOIN
                                        (SELECT 
                                            MAX(MiscSerialId) AS MaxId
                                        FROM
                                            a_misc_serial a
                                        INNER JOIN a_item_serial b ON a.itemserialId = b.ItemSerialId
                                        WHERE
                                            (b.EncodedEPC IN @Epc OR b.Serial IN @Epc)
                                        GROUP BY a.ItemSerialId) b ON a.MiscSerialId = b.MaxId
                                ) mscsrl
                                    ON mscsrl.ItemSerialId = serial.ItemSerialId
                                LEFT JOIN a_misc_detail mscdtl
                                    ON mscdtl.MiscDetailId = mscsrl.MiscDetailId
                                LEFT JOIN a_misc msc
                                    ON msc.MiscId = mscdtl.MiscId
                                    AND !msc.IsClosed
                                WHERE 
                                    (serial.EncodedEPC IN @Epc OR serial.Serial IN @Epc)
                                    AND serial.IsActive
                            ";
                // Uses plain single-type mapping, so each column is matched by its alias to a
                // JsonOrderSerial property; no split or grouping applies here.
                serialList = (await connection.QueryAsync<JsonOrderSerial>(sql, param: new { Epc = epcList })).ToList();
            }

            return serialList;
        }

        // used only for dorvanix
        public async static Task<JsonSkuResponse> QueryDorvanixReceivingContainer(string containerId)
        {
            // Lists the serials received into a container and reports whether the container's
            // receiving order can still be worked on. Details is filled before the order check, so
            // it is returned even when Success is false.
            JsonSkuResponse resp = new JsonSkuResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Selects serials whose receiving-serial row is active, received and has Remarks
                // equal to the container id. Each item serial must also be active and have
                // ReservedFlag2 set, the flag CheckDorvanixCartonAmendEpc returns as IsNew. The
                // description here is the plain sku.Description, without color or size codes.
                string sql = @"     
                                            SELECT
                                                sku.ItemMasterId AS ItemMasterId,
                                                sku.Code AS ItemMasterCode,
                                                sku.Description AS ItemMasterDesc,
                                                uom.ItemUomId AS ItemUomId,
                                                uom.Code AS ItemUomCode,
                                                iserial.ItemSerialId AS ItemSerialId,
                                                iserial.Serial AS Serial,
                                                iserial.EncodedEPC AS EPC
                                            FROM a_receiving_serial rserial
                                            INNER JOIN a_item_serial iserial
                                                ON rserial.ItemSerialId = iserial.ItemSerialId
                                            INNER JOIN a_item_master sku
                                                ON iserial.ItemMasterId = sku.ItemMasterId
                                            INNER JOIN a_item_uom uom
                                                ON iserial.ItemUomId = uom.ItemUomId
                                            WHERE rserial.IsActive AND rserial.IsReceived AND rserial.Remarks = @Container
                                                AND iserial.IsActive AND iserial.ReservedFlag2
                ";
                // Rows are split at ItemSerialId as in the EPC lookups and grouped by item master
                // and UOM.
                resp.Details = ((await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    }, param: new { Container = containerId }, splitOn: "ItemSerialId").ConfigureAwait(false))
                    .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId }).Select(detailGroup =>
                    {
                        var result = detailGroup.First();
                        result.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                        // PendingQty is the number of serial rows in the group: three received
                        // serials of one item and UOM give 3. It counts rows, not BaseQty.
                        result.PendingQty = (uint)result.OrderSerialList.Count;
                        return result;
                    })).ToList();

                // Unlike the detail query, this one filters neither receiving serials nor item
                // serials by IsActive or IsReceived, so any order ever linked to the container
                // counts. Ordering by ReceivingId descending puts the newest such order first.
                string sqlQueryOrder = @"
                                            SELECT
                                                rcv.*
                                            FROM a_receiving_serial rserial
                                            INNER JOIN a_receiving_detail rdtl
                                                ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                            INNER JOIN a_receiving rcv
                                                ON rdtl.ReceivingId = rcv.ReceivingId
                                            WHERE rserial.Remarks = @Container
                                            GROUP BY rcv.ReceivingId
                                            ORDER BY rcv.ReceivingId DESC 
                ";
                // QueryFirstOrDefaultAsync reads only that first, newest order row.
                var rcv = await connection.QueryFirstOrDefaultAsync<a_receiving>(sqlQueryOrder, param: new { Container = containerId }).ConfigureAwait(false);
                // If no receiving row has this container remark, rcv is null and the response is
                // marked unsuccessful.
                if (rcv == null)
                {
                    resp.Success = false;
                    resp.Message = $"Container {containerId} has no receiving order";
                    return resp;
                }
                // OrderNo is set before the status check so that a rejected response still names
                // the order.
                resp.OrderNo = rcv.ReceivingRefNo;
                // Either IsReceived or IsClosed on the newest order is enough to reject the
                // container; only an order with both false gives Success true.
                if (rcv.IsReceived || rcv.IsClosed)
                {
                    resp.Success = false;
                    resp.Message = $"Order {rcv.ReceivingRefNo} has been closed";
                }
                else
                    resp.Success = true;
            }

            // On success the response carries Details, OrderNo and Success; on rejection it also
            // carries Message.
            return resp;
        }
    }
}
