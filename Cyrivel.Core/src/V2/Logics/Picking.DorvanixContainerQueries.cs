/*
 * Runs read-only lookups for a picking workflow: serialized items by container or by order
 * reference, open detail lines for a container's picking, and per-container scan counts. Each
 * method creates a new CyrivelDataEntities, takes its database connection, runs one SQL statement
 * through Dapper and shapes the rows into JsonSKU objects. The container and order lookups split
 * each row into a JsonSKU and a JsonOrderSerial, then merge the rows by item master and UOM so
 * that each JsonSKU carries its serials. Those two wrap the outcome in a JsonSkuResponse with
 * Success and Message set. The methods share no state and can be called in any order.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        #region Queries
        public static async Task<JsonSkuResponse> QueryDorvanixPickingContainer(string containerId, int warehouseId, string docType)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            // Dapper opens the connection if it is closed and closes it again after the query, and
            // the using block disposes it.
            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                // ItemMasterId and ItemUomId are selected twice so that both mapped objects
                // receive them. Every column from ItemSerialId onward, including DetailId,
                // OrderSerialId and OrderId, goes to the JsonOrderSerial, not to the JsonSKU.
                string sql = @"
                                SELECT 
	                                sku.ItemMasterId AS ItemMasterId,
	                                sku.Code AS ItemMasterCode,
	                                sku.Description AS ItemMasterDesc,
                                    sku.ItemBrandId AS ItemBrandId,
	                                uom.ItemUomId AS ItemUomId,
	                                uom.Code AS ItemUomCode,
	                                serial.ItemSerialId AS ItemSerialId,
                                    serial.ItemMasterId AS ItemMasterId,
                                    serial.ItemUomId AS ItemUomId,
	                                serial.Serial AS Serial,
	                                serial.EncodedEPC AS EPC,
	                                serial.Qty AS BaseQty,
	                                pckserial.PickingDetailId AS DetailId,
                                    pckserial.PickingSerialId AS OrderSerialId,
                                    pckdtl.PickingId AS OrderId
                                FROM a_picking_serial pckserial
                                INNER JOIN a_picking_detail pckdtl 
	                                ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                INNER JOIN a_picking pck
                                    ON pck.PickingId = pckdtl.PickingId
                                INNER JOIN a_item_serial serial
	                                ON pckserial.ItemSerialId = serial.ItemSerialId
                                INNER JOIN a_item_master sku 
	                                ON serial.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON serial.ItemUomId = uom.ItemUomId
                                WHERE
                                    pckserial.Container = @Container
                                    AND pck.WarehouseId = @Warehouse
                                    AND pckserial.IsActive
                                    AND COALESCE(@Type, pck.DocType) = pck.DocType 
                                    AND !pck.IsClosed AND !pck.IsIssued
                ";

                // Each row becomes its own JsonSKU with a one-element serial list. A container
                // holding three serials of the same SKU and UOM therefore yields three JsonSKU
                // objects here until the grouping below merges them.
                IEnumerable<JsonSKU> result = await conn.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>() { orderSerial };

                    return orderDetail;
                },
                new { Container = containerId, Warehouse = warehouseId, Type = docType },
                splitOn: "ItemSerialId").ConfigureAwait(false);

                // Dapper buffers by default, so Count() counts an in-memory list and does not run
                // the query again. No matching rows produces the "not found" message.
                if (result != null && result.Count() > 0)
                {
                    resp.Details = result
                        .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                        .Select(detailGroup =>
                        {
                            // The first row of each group supplies the SKU fields. The remaining
                            // rows contribute only their serials, which Single() can extract
                            // because the mapper gave every row exactly one.
                            JsonSKU itemDetail = detailGroup.First();
                            itemDetail.OrderSerialList = detailGroup.Select(groupDetail => groupDetail.OrderSerialList.Single()).ToList();
                            // PendingQty is the number of serials, not the sum of BaseQty. For
                            // example, rows (A,U1,s1), (A,U1,s2) and (B,U1,s3) yield A with
                            // [s1,s2] and PendingQty 2, and B with [s3] and PendingQty 1.
                            itemDetail.PendingQty = (uint)itemDetail.OrderSerialList.Count;

                            return itemDetail;
                        })
                        .ToList();

                    if (resp.Details.Count > 0)
                    {
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Scanned container is empty or not created";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Scanned container not found";
                }
            }

            return resp;
        }
        /// <summary>
        /// Finds the picking that a container belongs to, then returns every active detail line of
        /// that picking, including lines with nothing in this container. PendingQty here is Qty
        /// minus PickedQty from the detail row, not a serial count. This query has no warehouse,
        /// document-type, closed or issued filter.
        /// </summary>
        public static async Task<List<JsonSKU>> QueryDorvanixPickingSkuByContainer(string containerId)
        {
            List<JsonSKU> result = null;

            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                // The subquery takes the PickingId from one matching active serial row (LIMIT 1).
                // If no row matches, it yields NULL, the equality fails and the result is empty.
                string sql = @"
                                SELECT 
	                                rsvdetail.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc, 
                                    sku.ItemBrandId AS ItemBrandId,
	                                rsvdetail.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
	                                pckdetail.Qty - pckdetail.PickedQty AS PendingQty,
	                                pckdetail.PickingDetailId AS DetailId,
	                                pckorder.PickingId AS OrderId,
                                    pckorder.RefNo AS OrderNo
                                FROM a_picking_detail pckdetail 
                                INNER JOIN a_picking pckorder
                                    ON pckorder.PickingId = pckdetail.PickingId
                                INNER JOIN a_order_detail rsvdetail 
	                                ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = rsvdetail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = rsvdetail.ItemUomId
                                WHERE 
	                                pckdetail.IsActive 
	                                AND rsvdetail.IsActive 
	                                AND pckdetail.PickingId = (
										SELECT PickingId 
                                        FROM a_picking_serial pckserial 
                                        INNER JOIN a_picking_detail pckdtl 
											ON pckserial.PickingDetailId = pckdtl.PickingDetailId 
										WHERE
											pckserial.Container = @Container
                                            AND pckserial.IsActive
                                            LIMIT 1)
                            ";

                // Columns map to JsonSKU properties by their aliases. ToList means the method
                // returns an empty list, not null, when nothing matches.
                result = (await conn.QueryAsync<JsonSKU>(sql,
                  new { Container = containerId }).ConfigureAwait(false)).ToList();
            }

            return result;
        }
        /// <summary>
        /// Looks up an open picking by its reference number, warehouse and exact document type.
        /// Unlike the container lookup there is no COALESCE, so a null type matches no row, because
        /// = NULL is never true in SQL.
        /// </summary>
        public static async Task<JsonSkuResponse> QueryDorvanixPickingOrder(string orderNo, string type, int warehouseId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();

            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                // OrderId is selected before ItemSerialId, so it lands on the JsonSKU side of the
                // split. Container lands on the JsonOrderSerial side.
                string sql = @"
                                SELECT
                                    pckdtl.PickingId AS OrderId,
                                    sku.ItemMasterId AS ItemMasterId,
                                    sku.Code AS ItemMasterCode,
                                    sku.Description AS ItemMasterDesc,
                                    sku.ItemBrandId AS ItemBrandId,
                                    uom.ItemUomId AS ItemUomId,
                                    uom.Code AS ItemUomCode,
                                    serial.ItemSerialId AS ItemSerialId,
                                    serial.ItemMasterId AS ItemMasterId,
                                    serial.ItemUomId AS ItemUomId,
                                    serial.Serial AS Serial,
                                    serial.EncodedEPC AS EPC,
                                    serial.Qty AS BaseQty,
                                    pckserial.PickingDetailId AS DetailId,
                                    pckserial.Container AS Container
                                FROM a_picking_serial pckserial
                                INNER JOIN a_picking_detail pckdtl 
                                    ON pckdtl.PickingDetailId = pckserial.PickingDetailId
                                INNER JOIN a_picking pck
                                    ON pck.PickingId = pckdtl.PickingId
                                INNER JOIN a_item_serial serial
                                    ON serial.ItemSerialId = pckserial.ItemSerialId
                                INNER JOIN a_item_master sku 
                                    ON sku.ItemMasterId = serial.ItemMasterId
                                INNER JOIN a_item_uom uom 
                                    ON uom.ItemUomId = serial.ItemUomId
                                WHERE
                                    pck.RefNo = @Order
                                    AND pck.WarehouseId = @Warehouse
                                    AND pck.DocType = @Type
                                    AND pckserial.IsActive
                                    AND !pck.IsClosed AND !pck.IsIssued
                ";

                // The mapping matches the container lookup: one JsonSKU per row, each holding one
                // serial, merged below by SKU and UOM.
                IEnumerable<JsonSKU> result = await conn.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>() { orderSerial };

                    return orderDetail;
                },
                new { Order = orderNo, Type = type, Warehouse = warehouseId },
                splitOn: "ItemSerialId").ConfigureAwait(false);

                if (result != null && result.Count() > 0)
                {
                    // Grouping gives each SKU and UOM pair one JsonSKU whose PendingQty equals its
                    // serial count. Two serials of item A in UOM U1 give PendingQty 2.
                    resp.Details = result
                        .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                        .Select(detailGroup =>
                        {
                            JsonSKU itemDetail = detailGroup.First();
                            itemDetail.OrderSerialList = detailGroup.Select(groupDetail => groupDetail.OrderSerialList.Single()).ToList();
                            itemDetail.PendingQty = (uint)itemDetail.OrderSerialList.Count;

                            return itemDetail;
                        })
                        .ToList();

                    if (resp.Details.Count > 0)
                    {
                        resp.Success = true;
                        // Every row belongs to the picking matched by RefNo, so the first detail's
                        // OrderId identifies the order. The value is cast from the JsonSKU
                        // property to int for the response.
                        resp.OrderId = (int)resp.Details.FirstOrDefault().OrderId;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items picked for scanned order";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Scanned order not found";
                }
            }

            return resp;
        }
        /// <summary>
        /// Summarises a picking by container: one row per container, item master and UOM, with the
        /// container in Remark and the number of serial rows in ScannedQty. It counts every picking
        /// serial row joined to the picking's details without an IsActive condition.
        /// </summary>
        public static async Task<List<JsonSKU>> GetDorvanixPickingContainersByOrder(ulong pickingId)
        {
            List<JsonSKU> result = new List<JsonSKU>();

            using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
            {
                // count(pckserial.Container) skips NULLs, so serials with no container form their
                // own group with a ScannedQty of 0. Three serials of item A in container C1 give
                // Remark C1 and ScannedQty 3.
                string sql = @"
                                SELECT 
	                                pckserial.Container AS Remark,
	                                count(pckserial.Container) AS ScannedQty,
                                    sku.Code AS ItemMasterCode,
                                    sku.Description AS ItemMasterDesc,
	                                uom.Code AS ItemUomCode
                                FROM a_picking_detail pckdtl
                                INNER JOIN a_picking_serial pckserial 
	                                ON pckserial.PickingDetailId = pckdtl.PickingDetailId
                                INNER JOIN a_item_serial itemserial 
	                                ON itemserial.ItemSerialId = pckserial.ItemSerialId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = itemserial.ItemMasterId
                                INNER JOIN a_item_uom uom
	                                ON uom.ItemUomId = itemserial.ItemUomId
                                WHERE
	                                pckdtl.PickingId = @Order
                                GROUP BY 
	                                pckserial.Container, itemserial.ItemMasterId, itemserial.ItemUomId
                ";

                // The ulong pickingId is bound directly as the @Order parameter. The mapped rows
                // fill only Remark, ScannedQty and the SKU and UOM codes and description.
                result = (await conn.QueryAsync<JsonSKU>(sql, new { Order = pickingId }).ConfigureAwait(false)).ToList();
            }

            return result;
        }
        #endregion
    }
}
