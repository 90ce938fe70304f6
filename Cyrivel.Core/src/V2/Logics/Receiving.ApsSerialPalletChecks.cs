/*
 * Looks up item serials by serial text, by parent pallet id or by a list of encoded EPCs, and
 * suggests putaway bins for a serial, all through raw SQL run with Dapper. Every method gets its
 * own connection from a new CyrivelDataEntities context, so calls share no state and can run in
 * any order. The single-serial checks report Success and Message depending on whether a row came
 * back. The content queries split each row into a SKU part and a serial part, then merge rows so
 * each item and UOM pair carries a list of its serials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Cyrivel.Data.Model;

using Cyrivel.Sync;
using CyrivelData = Cyrivel.Data;
using Z.BulkOperations;
using Dapper;
using System.Data.Common;
using JsonDataClass.HHT;
using System.Data;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        #region Check Serial/Pallet Serial
        /// <summary>
        /// Finds one active serial whose ReservedFlag is null or false. Because the bin and zone
        /// joins are INNER, a serial with no bin, or whose bin has no zone, is reported as missing
        /// just like an unknown one. The parent columns come from a LEFT JOIN and are null for a
        /// serial with no parent. IsPendingSorting reads ReservedFlag2 and treats null as false.
        /// </summary>
        public static async Task<JsonSerialResponse> CheckSerialAps(string serialNum)
        {
            var resp = new JsonSerialResponse();
            // The connection is disposed when the using block ends; Dapper opens the closed
            // connection for the query and closes it again.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                            SELECT
	                                            iserial.ItemSerialId AS ItemSerialId,
	                                            iserial.Serial AS Serial,
                                                iserial.ItemMasterId AS ItemMasterId,
	                                            pserial.ItemSerialId AS ParentSerialId,
	                                            pserial.Serial AS ParentSerial,
                                                iserial.IsPallet AS IsPallet,
                                                zone.WarehouseId AS WarehouseId,
                                                iserial.IsReceived AS IsReceived,
                                                iserial.IsPicked AS IsPicked,
                                                iserial.IsIssued AS IsIssued,
                                                IFNULL(iserial.ReservedFlag2, false) AS IsPendingSorting,
                                                iserial.Qty AS BaseQty,
                                                uom.Multiplier AS Multiplier
                                            FROM a_item_serial iserial
                                            LEFT JOIN a_item_serial pserial
	                                            ON iserial.ParentSerialId = pserial.ItemSerialId
                                            INNER JOIN a_bin bin
	                                            ON iserial.BinId = bin.BinId
                                            LEFT JOIN a_item_uom uom
                                                ON iserial.ItemUomId = uom.ItemUomId
                                            INNER JOIN a_zone zone
	                                            ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.Serial = @Serial AND iserial.IsActive AND (iserial.ReservedFlag IS NULL OR NOT iserial.ReservedFlag)
                ";
                // QueryFirstOrDefaultAsync gives null when nothing matches, and takes the first
                // row if several do; that null drives the branch below.
                resp.Serial = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(query,
                    new { Serial = serialNum }).ConfigureAwait(false);

                if (resp.Serial != null)
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Scanned serial is inactive or does not exist in the system";
                }
            }
            return resp;
        }

        /// <summary>
        /// Unlike CheckSerialAps, this ignores ReservedFlag and does not test IsPallet. It INNER
        /// JOINs a_pallet_type, so a serial with no matching pallet type row is reported as
        /// missing. Weight and Volume are the pallet type's MaxWeight and MaxVolume limits, with 0
        /// when those columns are null.
        /// </summary>
        public static async Task<JsonSerialResponse> CheckPalletAps(string palletSerial)
        {
            var resp = new JsonSerialResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                            SELECT 
	                                            iserial.ItemSerialId, 
	                                            iserial.Serial, 
	                                            iserial.EncodedEPC AS EPC, 
	                                            iserial.IsPallet, 
	                                            iserial.PalletTypeId,
                                                iserial.HasChild,
                                                zone.WarehouseId AS WarehouseId,
	                                            IFNULL(ptype.MaxWeight, 0) AS Weight,
	                                            IFNULL(ptype.MaxVolume, 0) AS Volume,
                                                iserial.IsPicked AS IsPicked,
                                                iserial.IsIssued AS IsIssued
                                            FROM a_item_serial iserial
                                            INNER JOIN a_pallet_type ptype
	                                            ON iserial.PalletTypeId = ptype.PalletTypeId
                                            INNER JOIN a_bin bin
	                                            ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone
	                                            ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.Serial = @Serial AND iserial.IsActive
                ";
                resp.Serial = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(query,
                        new { Serial = palletSerial }).ConfigureAwait(false);

                if (resp.Serial != null)
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The message echoes the scanned text, so the caller can show which pallet
                    // failed.
                    resp.Message = palletSerial + " is inactive or does not exist in the system";
                }
            }
            return resp;
        }
        #endregion
        
        #region Pallet Receiving HHT
        /// <summary>
        /// Lists the serials whose ParentSerialId is the given pallet id, keeping only received,
        /// active ones that are not issued, sold, disposed or written off. Success is set to true
        /// even when the pallet has no such children. In that case Details keeps whatever the new
        /// response holds.
        /// </summary>
        public static async Task<JsonSkuResponse> QueryPalletContentAps(ulong palletSerialId)
        {
            var resp = new JsonSkuResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Remark repeats the item code. Volume divides each dimension by 1000 before
                // multiplying, so 500, 400 and 300 give 0.5 × 0.4 × 0.3 = 0.06. If any dimension
                // is null, the product is null, and IFNULL turns it into 0.
                var query = @"
                                            SELECT 
	                                            sku.ItemMasterId AS ItemMasterId, 
	                                            sku.Code AS ItemMasterCode, 
	                                            sku.Description AS ItemMasterDesc,
	                                            uom.ItemUomId AS ItemUomId, 
	                                            uom.Code AS ItemUomCode,
	                                            iserial.ItemSerialId AS ItemSerialId,
	                                            iserial.Serial AS Serial,
	                                            iserial.EncodedEPC AS EPC,
	                                            iserial.Qty AS BaseQty,
	                                            sku.Code AS Remark,
                                                IFNULL(uom.Weight, 0) AS Weight,
                                                IFNULL((uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000), 0) AS Volume
                                            FROM a_item_serial iserial
                                            INNER JOIN a_item_master sku
	                                            ON iserial.ItemMasterId = sku.ItemMasterId
                                            INNER JOIN a_item_uom uom
	                                            ON iserial.ItemUomId = uom.ItemUomId
                                            WHERE iserial.ParentSerialId = @SerialId AND iserial.IsActive AND iserial.IsReceived 
                                                AND NOT iserial.IsIssued AND NOT iserial.IsSold 
                                                AND NOT iserial.IsDisposed AND NOT iserial.IsWriteOff
                ";

                // With splitOn "ItemSerialId", every column before ItemSerialId fills a JsonSKU
                // and the rest fill a JsonOrderSerial. Each row therefore yields its own JsonSKU,
                // holding a one-element serial list, and the rows are merged below.
                var queryResult = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>
                    (query,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    },
                    new { SerialId = palletSerialId },
                    splitOn: "ItemSerialId").ConfigureAwait(false);

                // When no rows match, the grouping is skipped and Details is left as the response
                // created it.
                if (queryResult.Any())
                {
                    // Rows are grouped by item and UOM. For each group, the first row's JsonSKU is
                    // kept, and its list is replaced with the serials of every row in the group.
                    // For example, rows (item 5, uom 2), (item 5, uom 2) and (item 5, uom 3)
                    // become two details: the first holds two serials, the second holds one.
                    // Single() holds because the mapping lambda puts exactly one serial in each
                    // list.
                    resp.Details = queryResult.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                        .Select(detailGroup => {
                            var baseDetail = detailGroup.First();
                            baseDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single())
                                .ToList();
                            return baseDetail;
                        }).ToList();
                }

                resp.Success = true;
            }
            return resp;
        }
        #endregion

        #region Check EPC Receiving Status
        /// <summary>
        /// Resolves scanned EPCs to their item, UOM, location and status flags, grouped the same
        /// way as the pallet contents. Dapper expands the Epc list into an IN parameter list. The
        /// SQL applies no status filter beyond IsActive, so flags such as IsReceived, IsSold or
        /// IsMissing come back for the caller to judge.
        /// </summary>
        public static async Task<List<JsonSKU>> CheckEpcReceivingStatusAps(List<string> epcList)
        {
            var epcDetailResult = new List<JsonSKU>();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The INNER joins to item, UOM, bin, zone and warehouse mean an active EPC lacking
                // any of those rows is silently left out. So the caller can only detect unknown
                // EPCs by comparing its input against the returned serials. Weight and Volume have
                // no IFNULL here and stay null when the UOM data is null. IsVirtual is read from
                // ReservedFlag, and IsScan is always true.
                var query = @"
                                    SELECT
	                                    sku.ItemMasterId AS ItemMasterId, 
	                                    sku.Code AS ItemMasterCode, 
	                                    sku.Description AS ItemMasterDesc,
	                                    uom.ItemUomId AS ItemUomId, 
	                                    uom.Code AS ItemUomCode,
                                        uom.Multiplier AS Multiplier,
                                        sku.ItemBrandId AS ItemBrandId,
                                        iserial.ItemSerialId AS ItemSerialId,
	                                    iserial.Serial AS Serial,
	                                    iserial.EncodedEPC AS EPC,
	                                    iserial.Qty AS BaseQty,
                                        iserial.Batch AS Batch,
	                                    sku.Code AS Remark,
                                        uom.Weight AS Weight,
                                        (uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000) AS Volume,
                                        true AS IsScan,
                                        iserial.IsPallet AS IsPallet,
                                        iserial.ParentSerialId AS ParentSerialId,
                                        pserial.Serial AS ParentSerial,
	                                    iserial.IsReceived AS IsReceived,
                                        iserial.IsPicked AS IsPicked,
                                        iserial.IsTransferTransit AS IsTransferTransit,
                                        iserial.IsIssued AS IsIssued,
                                        iserial.IsSold AS IsSold,
                                        iserial.IsMissing AS IsMissing,
                                        iserial.ReservedFlag AS IsVirtual,
                                        iserial.BinId AS BinId,
                                        zone.WarehouseId AS WarehouseId,
                                        warehouse.Code AS WarehouseCode
                                    FROM a_item_serial iserial
                                    LEFT JOIN a_item_serial pserial
	                                    ON iserial.ParentSerialId = pserial.ItemSerialId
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
                                    WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive
                ";
                // This uses the same split as the pallet query: item and UOM columns go up to
                // ItemSerialId, and serial columns follow.
                var queryResult = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>
                    (query,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    },
                    new { Epc = epcList  },
                    splitOn: "ItemSerialId").ConfigureAwait(false);

                // There is no Any() guard here; grouping an empty result yields an empty list.
                // Groups come out in the order their first row appeared.
                epcDetailResult = queryResult.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                    .Select(detailGroup => {
                        var baseDetail = detailGroup.First();
                        baseDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single())
                            .ToList();
                        return baseDetail;
                    }).ToList();
            }
            return epcDetailResult;
        }
        #endregion

        #region Put Away
        #region Bin Suggestion
        #region Standard
        /// <summary>
        /// Runs two queries in sequence: it first resolves the serial's ItemMasterId, then ranks
        /// the bins of the given warehouse by whether they already hold that item. Success starts
        /// as true and is only cleared for an unknown serial or an exception.
        /// </summary>
        public static async Task<JsonBinResponse> GetPutawayBinSuggestionStandard(string serial, int warehouseId)
        {
            var response = new JsonBinResponse();

            var item_info = new JsonOrderSerial();
            var command_build = new StringBuilder();
            var bin_query = new StringBuilder();

            //default to success as there is no special filtering conditions
            response.Success = true;
            try { 
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {


                        // The builder holds just this fixed SQL; the serial is passed as a
                        // parameter.
                        command_build.Append(
                                               @"SELECT 
                                                serial.ItemMasterId
                                          FROM
                                                a_item_serial serial
                                          WHERE 
                                                serial.IsActive AND serial.Serial = @serial");

                        item_info = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(command_build.ToString(), new {
                            serial = serial}).ConfigureAwait(false);

                    // A null result means no active serial has this text. The bin query is then
                    // skipped, and the call reports failure.
                    if (item_info != null)
                    {
                        // Staging bins of all four kinds are excluded. Because a_bin_summary is
                        // INNER JOINed, bins with no summary row never appear, and a bin with
                        // several summary rows appears once per row. Rows whose summary item
                        // matches the serial's item get '#90EE90' and sort first. All others get
                        // '#FFFFFF' and follow, ordered by their summary ItemMasterId.
                        bin_query.Append(  @"SELECT 
                                                bin.Code,
                                                CASE WHEN bs.ItemMasterId = @skuid THEN '#90EE90' ELSE '#FFFFFF' END AS BackGroundColor
                                            FROM 
                                                a_bin bin
                                            INNER JOIN
                                                a_bin_summary bs ON bs.BinId = bin.BinId
                                            INNER JOIN
                                                a_zone zone ON zone.ZoneId = bin.ZoneId
                                            INNER JOIN
                                                a_warehouse wh ON wh.WarehouseId = zone.WarehouseId
                                            WHERE
                                                bin.IsActive AND
                                                NOT bin.IsReceivingStaging AND
                                                NOT bin.IsPutawayStaging AND
                                                NOT bin.IsPickingStaging AND
                                                NOT bin.IsIssuanceStaging AND 
                                                wh.WarehouseId = @warehouseid
                                            ORDER BY 
                                                CASE WHEN bs.ItemMasterId = @skuid THEN 1 ELSE 2 END ASC, 
                                                bs.ItemMasterId ASC;");

                        // The second query needs the ItemMasterId from the first lookup, which is
                        // why the two queries run in this order.
                        var query_result = await connection.QueryAsync<JsonBin>(bin_query.ToString(), new
                        {
                            warehouseid = warehouseId,
                            skuid = item_info.ItemMasterId,
                        }).ConfigureAwait(false);

                        // Bins are appended in the SQL order, so matching bins stay at the front
                        // of the suggestion list.
                        response.Bins.AddRange(query_result);
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = "Serial is inactive or does not exist in the system";
                    }
                }

            }
            catch (Exception ex)
            {
                // The catch covers opening the connection and both queries, and it returns the
                // exception's text as the message instead of throwing.
                response.Success = false;
                response.Message = ex.Message;
            }

            return response;
        }
        #endregion
        #endregion
        #endregion

        
    }
}
