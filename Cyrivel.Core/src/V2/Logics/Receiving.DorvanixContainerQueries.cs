/*
 * Read-only lookups for receiving against a container or pallet serial, and for an entity's
 * warehouse-to-brand mappings. Each method opens its own connection from a new
 * CyrivelDataEntities, runs raw SQL through Dapper, and fills a response object whose Success flag
 * tells the caller whether the other fields can be used. The methods share no state and need no
 * call order. QueryContainerId can first ask an external API about the container, and the API's
 * result then decides how the database row is treated.
 */
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {

        /// <summary>
        /// Finds the receiving order tied to a container and lists that order's SKUs with pending
        /// quantities. The container string is matched against receiving serial Remarks, and when
        /// several receivings match, the one with the highest ReceivingId wins. The SKU query and
        /// the order query use the same filter and ordering, so OrderId and Details describe the
        /// same receiving.
        /// </summary>
        public async static Task<JsonSkuResponse> QueryDorvanixReceivingSkuByContainer(string containerId)
        {
            var resp = new JsonSkuResponse();            

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Detail lines are grouped per item and UOM. For example, lines with Qty 10 /
                // ReceivedQty 4 and Qty 5 / ReceivedQty 5 give PendingQty 6, and DetailId is the
                // larger of the two detail ids. There is no HAVING clause, so fully received items
                // still appear with PendingQty 0.
                string sqlSKuListing = @"
                                                SELECT
	                                                rdtl.ItemMasterId AS ItemMasterId,
	                                                sku.Code AS ItemMasterCode,
                                                    sku.Description AS ItemMasterDesc,
                                                    rdtl.ItemUomId AS ItemUomId,
                                                    uom.Code AS ItemUomCode,
                                                    SUM(rdtl.Qty - rdtl.ReceivedQty) AS PendingQty,
                                                    MAX(rdtl.ReceivingDetailId) AS DetailId
                                                FROM a_receiving rcv
                                                INNER JOIN a_receiving_detail rdtl
	                                                ON rcv.ReceivingId = rdtl.ReceivingId
                                                INNER JOIN a_item_master sku
	                                                ON rdtl.ItemMasterId = sku.ItemMasterId
                                                INNER JOIN a_item_uom uom
	                                                ON rdtl.ItemUomId = uom.ItemUomId
                                                WHERE rcv.ReceivingId = 
                                                (
	                                                SELECT
		                                                rcv.ReceivingId
	                                                FROM a_receiving_serial rserial
	                                                INNER JOIN a_receiving_detail rdtl
		                                                ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
	                                                INNER JOIN a_receiving rcv
		                                                ON rdtl.ReceivingId = rcv.ReceivingId
	                                                WHERE rserial.Remarks = @Container
	                                                GROUP BY rcv.ReceivingId
	                                                ORDER BY rcv.ReceivingId DESC
	                                                LIMIT 1
                                                )
                                                GROUP BY ItemMasterId, ItemUomId
                                                ORDER BY ItemMasterCode
                ";

                // ToList materialises the rows while the connection is still open. If no serial
                // matches, the subquery yields NULL, the equality fails, and Details is an empty
                // list.
                resp.Details = (await connection.QueryAsync<JsonSKU>(sqlSKuListing, new { Container = containerId }).ConfigureAwait(false)).ToList();

                #region Grab Order Details

                string sqlOrderDetails = @"
                                            SELECT
                                                rcv.ReceivingId AS OrderId,
                                                rcv.ReceivingRefNo AS OrderNo
                                            FROM a_receiving_serial rserial
                                            INNER JOIN a_receiving_detail rdtl
                                                ON rserial.ReceivingDetailId = rdtl.ReceivingDetailId
                                            INNER JOIN a_receiving rcv
                                                ON rdtl.ReceivingId = rcv.ReceivingId
                                            WHERE rserial.Remarks = @Container
                                            GROUP BY rcv.ReceivingId
                                            ORDER BY rcv.ReceivingId DESC 
                ";

                //Grab ID first
                var orderDetails = await connection.QueryFirstOrDefaultAsync(sqlOrderDetails, new { Container = containerId }).ConfigureAwait(false);

                // A null row means no serial carries this container in Remarks. Success is false,
                // and Details has already been set to the empty list.
                if (orderDetails == null)
                {
                    resp.Success = false;
                    return resp;
                }

                // The row is dynamic, so the column value is cast to int here.
                resp.OrderId = (int)orderDetails.OrderId;
                resp.OrderNo = orderDetails.OrderNo;

                #endregion

                resp.Success = true;
            }
            return resp;
        }


        /// <summary>
        /// Returns warehouse/brand id pairs for one entity. Only active warehouses and active
        /// mappings are included, and the listed warehouse code and brand codes are left out. An
        /// entity with no matches still gets Success true and an empty list.
        /// </summary>
        public async static Task<JsonEntityWarehouseBrandResponse> QueryDorvanixEntityWarehouseBrandMap(int entityId)
        {
            var resp = new JsonEntityWarehouseBrandResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection) 
            {
                // The brand join is used only to filter on brand.Code; no brand columns are
                // selected.
                string warehouseBrandSql = @"
                                            SELECT 
	                                            wbmap.WarehouseId,
                                                wbmap.ItemBrandId AS BrandId
                                            FROM a_entity entity
                                            INNER JOIN a_warehouse warehouse
	                                            ON entity.EntityId = warehouse.EntityId
                                            INNER JOIN a_warehouse_brand_map wbmap
	                                            ON warehouse.WarehouseId = wbmap.WarehouseId
                                            INNER JOIN a_item_brand brand
	                                            ON wbmap.ItemBrandId = brand.ItemBrandId
                                            WHERE entity.EntityId = @EntityId AND warehouse.Code NOT IN ('9032') AND warehouse.IsActive 
                                                AND wbmap.IsActive AND brand.Code NOT IN ('M4','P1','P4','P2','P5','P3','S1','S4','V1','V4','Y1','Y4','M1')
                ";

                resp.WarehouseBrandMapList = (await connection.QueryAsync<JsonWarehouseBrandMap>(warehouseBrandSql, new { EntityId = entityId }).ConfigureAwait(false)).ToList();
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Looks up a pallet serial, optionally checking the container with the external API first.
        /// With checkApi false, Success depends only on finding an active pallet row. With checkApi
        /// true, an API failure returns Success false with the API message and skips the database.
        /// An API success always gives Success true, even when no pallet row exists.
        /// </summary>
        public async static Task<JsonSerialResponse> QueryContainerId(int compId, int userId, int warehouseId, string container, bool checkApi)
        {

            var resp = new JsonSerialResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                bool apiSuccess = false;

                if (checkApi)
                {
                    // The open connection is handed to the API caller together with the company,
                    // user and warehouse ids.
                    var apiResp = await new ExternalApiCaller().GetContainerLocation(connection, compId, userId, warehouseId, container);

                    if (apiResp.Success == false)
                    {
                        resp.Success = false;
                        resp.Message = apiResp.Message;
                    }
                    else
                    {
                        apiSuccess = true;
                        // On success, the API's Data goes into Message and its Active flag is
                        // copied, so both reach the caller whatever the database lookup finds.
                        resp.Message = apiResp.Data;
                        resp.Active = apiResp.Active;
                    }
                }

                // Equivalent to !checkApi || apiSuccess: the database is queried unless the API
                // was asked and failed.
                if (checkApi && apiSuccess || !checkApi)
                {
                    // Matches an active pallet by its serial text and counts the serials whose
                    // ParentSerialId points at it. The LEFT JOIN keeps a pallet with no children,
                    // giving count 0. The warehouse comes from the bin→zone→warehouse chain, so a
                    // serial without a bin matches nothing.
                    string sqlContainerId = @"
                                    SELECT 
                                        serial.ItemSerialId AS serialId,
                                        warehouse.WarehouseId AS warehouseId,
                                        COUNT(child.ItemSerialId) AS count
                                    FROM
                                        a_item_serial serial
                                            INNER JOIN
                                        a_bin bin ON bin.BinId = serial.BinId
                                            INNER JOIN
                                        a_zone zone ON zone.ZoneId = bin.ZoneId
                                            INNER JOIN
                                        a_warehouse warehouse ON warehouse.WarehouseId = zone.WarehouseId
                                            LEFT JOIN
	                                    a_item_serial child ON child.ParentSerialId = serial.ItemSerialId
                                    WHERE
                                        serial.Serial = @Serial AND serial.IsActive AND serial.IsPallet
                                    GROUP BY serial.ItemSerialId
                    ";

                    var result = await connection.QueryFirstOrDefaultAsync<dynamic>(sqlContainerId, new { Serial = container }).ConfigureAwait(false);

                    if (!checkApi && result != null)
                    {
                        resp.Success = true;
                        resp.Container = result;
                    }
                    else if (checkApi && apiSuccess)
                    {
                        resp.Success = true;
                        // The placeholder uses the same property names as the SQL aliases, so
                        // callers see the same shape with zeros when the API knows the container
                        // but no active pallet row exists.
                        resp.Container = result == null ? new { serialId = 0, warehouseId = 0, count = 0 } : result;
                    }
                    else
                    {
                        // Reached only when checkApi is false and no row was found, because an API
                        // failure never enters this block.
                        resp.Success = false;
                        resp.Message = "Container not found!";
                    }

                }
 
            }
            return resp;
        }

        /// <summary>
        /// Resolves any serial (active or not, pallet or not) to its item serial id and warehouse
        /// through its bin and zone. Success is always true, so callers must check Serial for null
        /// to detect a missing container. If several rows match, only the first is returned.
        /// </summary>
        public async static Task<JsonSerialResponse> CheckDorvanixContainer(string container)
        {
            var resp = new JsonSerialResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {

                string containerSql = @"
                                SELECT 
	                                iserial.ItemSerialId AS ItemSerialId,
                                    zone.WarehouseId AS WarehouseId
                                FROM a_item_serial iserial
                                INNER JOIN a_bin bin
	                                ON iserial.BinId = bin.BinId
                                INNER JOIN a_zone zone
	                                ON bin.ZoneId = zone.ZoneId
                                WHERE iserial.Serial = @ContainerSerial
                ";

                resp.Serial = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(containerSql, new { ContainerSerial = container }).ConfigureAwait(false);

                resp.Success = true;
            }

            return resp;
        }
    } 
}
