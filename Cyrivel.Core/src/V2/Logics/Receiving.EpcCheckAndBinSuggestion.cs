/*
 * Looks up item serials by their encoded EPC values, and suggests putaway bins for a warehouse,
 * using Dapper queries over the connection of a CyrivelDataEntities context. CheckReceivingEpc
 * reads one row per matching serial, maps each row into a SKU carrying a single serial, and then
 * merges rows of the same item and unit of measure into one SKU holding all of their serials.
 * GetPutawayBinSuggestion reads a short, code-ordered list of a warehouse's active bins that are
 * not marked as any kind of staging bin.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using JsonDataClass.HHT;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {

        /// <summary>
        /// Returns one JsonSKU per distinct ItemMasterId and ItemUomId pair among the matched
        /// serials. EPCs with no active serial row, or whose serial lacks a bin, zone or warehouse,
        /// are simply absent from the result.
        /// </summary>
        public static async Task<List<JsonSKU>> CheckReceivingEpc(List<string> epcList)
        {
            var resp = new List<JsonSKU>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Rows are grouped by serial, so a serial linked to several active receiving
                // details still yields one row. OrderId is the highest such ReceivingId, or null
                // when there is no active link. Dapper expands IN @Epc into one parameter per list
                // entry.
                var sql = @"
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
                                        zone.WarehouseId AS WarehouseId,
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

                // Dapper splits each row at the ItemSerialId column. Earlier columns fill the
                // JsonSKU and the rest fill the JsonOrderSerial. Each row gets its own one-element
                // list, so the grouping below can collect them.
                Func<JsonSKU, JsonOrderSerial, JsonSKU> mapSerialRow = (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);
                    return orderDetail;
                };

                // For example, three EPCs of the same item and UOM give three mapped rows. These
                // become one group, and so one returned SKU with three serials.
                resp = (await connection.QueryAsync(sql, mapSerialRow, new { Epc = epcList }, splitOn: "ItemSerialId").ConfigureAwait(false))
                                        .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                                        .Select(detailGroup =>
                                        {
                                            // The first row supplies the SKU-level fields for the
                                            // whole group. Those fields come from the item master,
                                            // so they match across the group, except the
                                            // per-serial columns also mapped into the SKU, such as
                                            // OrderId, the status flags and WarehouseId.
                                            var sku = detailGroup.First();
                                            // Single holds because the mapper above put exactly
                                            // one serial into each row's list.
                                            sku.OrderSerialList = (from itemDetail in detailGroup select itemDetail.OrderSerialList.Single()).ToList();
                                            return sku;
                                        }).ToList();
            }

            return resp;
        }

        /// <summary>
        /// Suggests bins from the given warehouse only. The other parameters do not affect the
        /// query.
        /// </summary>
        public static async Task<JsonBinResponse> GetPutawayBinSuggestion(int itemSerialId, int warehouseId, bool isPallet)
        {
            var resp = new JsonBinResponse();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Upper bound on how many bins one call returns.
                const int SUGGESTION_COUNT = 5;

                // Staging bins of every type (receiving, putaway, picking, issuance) and inactive
                // bins are excluded. Ordering by code makes the suggestion deterministic for the
                // same bin data.
                var sql = @"
                                                SELECT
	                                                bin.BinId AS BinId,
	                                                bin.Code AS Code,
                                                    zone.Code AS ZoneCode
                                                FROM a_bin bin 
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE zone.WarehouseId = @WarehouseId
	                                                AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
                                                GROUP BY bin.BinId
                                                ORDER BY bin.Code
                                                LIMIT @SuggestionLimit
                ";

                // The limit is SUGGESTION_COUNT minus the bins already in the response. On a fresh
                // response holding no bins that is 5.
                resp.Bins.AddRange((await connection.QueryAsync<JsonBin>(sql, new { WarehouseId = warehouseId, SuggestionLimit = SUGGESTION_COUNT - resp.Bins.Count }).ConfigureAwait(false)));

                // This is reached only after the query succeeds. A database exception propagates
                // to the caller instead of returning Success false.
                resp.Success = true;
            }

            return resp;

        }


    }
}
