/*
 * Reads warehouse item, serial and printer data from the database with Dapper SQL queries and
 * turns the rows into response objects. Each method opens and disposes its own connection taken
 * from CyrivelDataEntities, and none of them keep state between calls. EPC lookups return serials
 * grouped under their SKU and unit of measure. Code lookups first treat the input as an item code
 * and then fall back to treating it as a barcode. The printer and serial-existence queries return
 * filtered lists and always report success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.HHT;
using Dapper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class General
    {
        /// <summary>
        /// Returns one JsonSKU per distinct ItemMasterId and ItemUomId pair among the matched
        /// serials, each carrying all of its matched serials. EPCs with no row are simply missing
        /// from the result. The inner joins to bin, zone and warehouse also drop any serial whose
        /// bin chain is incomplete.
        /// </summary>
        public static async Task<List<JsonSKU>> GetEpcStatusAps(List<string> epcList)
        {
            var resp = new List<JsonSKU>();
            // The using block disposes the connection. Dapper opens a closed connection for the
            // query and closes it again afterwards.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Column order matters: every column from ItemSerialId onward maps to
                // JsonOrderSerial and every column before it maps to JsonSKU. Volume divides each
                // dimension by 1000 before multiplying, so a UOM of 1000 by 1000 by 1000 gives a
                // Volume of 1. Remark repeats sku.Code, IsScan is the constant true, and
                // ReservedFlag is exposed as IsVirtual.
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
                                        iserial.IsActive AS IsActive,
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
                                    WHERE iserial.EncodedEPC IN @Epc
                ";
                // The arguments after the parameters are: no transaction, buffered results, split
                // at the ItemSerialId column, default timeout and default command type. Each row
                // therefore yields a JsonSKU and a JsonOrderSerial, and the mapper wraps the
                // serial in a fresh one-item list on that row's JsonSKU.
                resp = (await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(query, (orderDetail, orderSerial) =>
                {
                    orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                    orderDetail.OrderSerialList.Add(orderSerial);
                    return orderDetail;
                }, new { Epc = epcList }, null, true, "ItemSerialId", null, null).ConfigureAwait(false))
                .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                .Select(detailGroup =>
                {
                    // Within a group, only the first row's JsonSKU survives. Per-serial columns on
                    // it such as BinId, WarehouseId or IsPicked therefore describe only that first
                    // serial, while the other rows contribute just their serial objects.
                    var firstDetail = detailGroup.First();
                    // Single() cannot fail here because the mapper gave every row exactly one
                    // serial. For example, three serials of SKU 5 with UOM 2 and one with UOM 3
                    // yield two entries, holding three serials and one serial.
                    firstDetail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                    return firstDetail;
                })
                .ToList();
            }
            return resp;
        }

        /// <summary>
        /// Resolves Code first as an item master code and then, only if that finds nothing, as a
        /// barcode. Both paths require an active SKU, an active UOM and a barcode mapping for that
        /// SKU and UOM pair. Success is set only when some row is found.
        /// </summary>
        public static async Task<JsonSkuListQueryResponse> QuerySkuDetailsByCodeAps(string Code)
        {
            var resp = new JsonSkuListQueryResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                        SELECT
                                            sku.ItemMasterId AS ItemMasterId,
                                            sku.Code AS ItemMasterCode,
                                            sku.Description AS ItemMasterDesc,
                                            uom.ItemUomId AS ItemUomId,
                                            uom.Code AS ItemUomCode,
                                            barcode.Barcode AS Barcode
                                        FROM a_item_master sku
                                        INNER JOIN a_item_uom uom
                                            ON sku.ItemMasterId = uom.ItemMasterId
                                        INNER JOIN a_sku_barcode_map barcode
                                            ON sku.ItemMasterId = barcode.ItemMasterId AND uom.ItemUomId = barcode.ItemUomId
                                        WHERE sku.Code = @ItemMasterCode AND sku.IsActive AND uom.IsActive
                ";
                // Yields one row per barcode mapping of each active UOM, so an item with two
                // barcoded UOMs gives two details.
                resp.Details = (await connection.QueryAsync<JsonSkuQuery>(query, new { ItemMasterCode = Code }).ConfigureAwait(false)).ToList();
                if (resp.Details.Any())
                {
                    resp.Success = true;
                    return resp;
                }

                // This query is reached only when the item-code lookup returned no rows. It reuses
                // the same connection and replaces Details.
                query = @"
                                                SELECT
	                                                sku.ItemMasterId AS ItemMasterId,
	                                                sku.Code AS ItemMasterCode,
	                                                sku.Description AS ItemMasterDesc,
	                                                uom.ItemUomId AS ItemUomId,
	                                                uom.Code AS ItemUomCode,
                                                    barcode.Barcode AS Barcode
                                                FROM a_sku_barcode_map barcode
                                                INNER JOIN a_item_master sku
	                                                ON barcode.ItemMasterId = sku.ItemMasterId
                                                INNER JOIN a_item_uom uom
	                                                ON sku.ItemMasterId = uom.ItemMasterId AND barcode.ItemUomId = uom.ItemUomId
                                                WHERE barcode.Barcode = @Barcode AND sku.IsActive AND uom.IsActive
                    ";
                resp.Details = (await connection.QueryAsync<JsonSkuQuery>(query, new { Barcode = Code }).ConfigureAwait(false)).ToList();
                if (resp.Details.Any())
                {
                    resp.Success = true;
                    return resp;
                }
                // Both lookups came back empty, so Details stays an empty list and the message
                // names the code.
                resp.Success = false;
                resp.Message = $"{ Code } is inactive or does not have barcode in the system";
            }
            return resp;
        }

        /// <summary>
        /// Resolves Code as an item code or else as a barcode, like QuerySkuDetailsByCodeAps, but
        /// the code path does not need a barcode mapping. Serials are then loaded for the first
        /// matched detail within WarehouseId, and that detail's PendingQty is set to the serial
        /// count.
        /// </summary>
        public static async Task<JsonSkuResponse> QuerySkuSerialsByCodeAps(int WarehouseId, string Code)
        {
            var resp = new JsonSkuResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"
                                            SELECT
                                                sku.ItemMasterId AS ItemMasterId,
                                                sku.Code AS ItemMasterCode,
                                                sku.Description AS ItemMasterDesc,
                                                uom.ItemUomId AS ItemUomId,
                                                uom.Code AS ItemUomCode
                                            FROM a_item_master sku
                                            INNER JOIN a_item_uom uom
	                                            ON sku.ItemMasterId = uom.ItemMasterId
                                            WHERE sku.Code = @ItemMasterCode AND sku.IsActive
                                                AND uom.IsActive
                ";
                // One JsonSKU is added per active UOM of the matched item.
                resp.Details.AddRange(await connection.QueryAsync<JsonSKU>(query, new { ItemMasterCode = Code }).ConfigureAwait(false));
                if (resp.Details.Any())
                {
                    // Filters only by item and by warehouse through the bin and zone of each
                    // serial. Serials of every UOM and every active or inactive state are
                    // therefore included.
                    query = @"
                                                    SELECT
                                                        iserial.ItemSerialId AS ItemSerialId,
                                                        iserial.Serial AS Serial,
                                                        iserial.EncodedEPC AS EPC
                                                    FROM a_item_serial iserial
                                                    INNER JOIN a_bin bin
	                                                    ON iserial.BinId = bin.BinId
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE iserial.ItemMasterId = @ItemMaster
                                                        AND zone.WarehouseId = @Warehouse
                    ";
                    // Serials go only on the first detail. The SKU query has no ORDER BY, so when
                    // an item has several UOMs the database decides which detail receives them and
                    // the others keep none.
                    var serials = resp.Details.FirstOrDefault().OrderSerialList;
                    serials.AddRange(await connection.QueryAsync<JsonOrderSerial>(query, new {
                        ItemMaster = resp.Details.FirstOrDefault().ItemMasterId, Warehouse = WarehouseId
                    }).ConfigureAwait(false));
                    // The serial count becomes PendingQty, so 12 serials in the warehouse give a
                    // PendingQty of 12.
                    resp.Details.FirstOrDefault().PendingQty = (uint)resp.Details.FirstOrDefault().OrderSerialList.Count;
                    resp.Success = true;
                    return resp;
                }

                // This query is reached only when the item-code query added nothing, so the
                // following AddRange fills an empty list.
                query = @"
                                                    SELECT
                                                        sku.ItemMasterId AS ItemMasterId,
                                                        sku.Code AS ItemMasterCode,
                                                        sku.Description AS ItemMasterDesc,
                                                        uom.ItemUomId AS ItemUomId,
                                                        uom.Code AS ItemUomCode
                                                    FROM a_sku_barcode_map barcode
                                                    INNER JOIN a_item_master sku
                                                        ON barcode.ItemMasterId = sku.ItemMasterId
                                                    INNER JOIN a_item_uom uom
	                                                    ON sku.ItemMasterId = uom.ItemMasterId AND barcode.ItemUomId = uom.ItemUomId
                                                    WHERE barcode.Barcode = @Barcode AND sku.IsActive
                                                        AND uom.IsActive
                    ";
                resp.Details.AddRange(await connection.QueryAsync<JsonSKU>(query, new { Barcode = Code }).ConfigureAwait(false));
                if (resp.Details.Any())
                {
                    // This is the same warehouse-scoped serial query as the item-code path, keyed
                    // by the item that the barcode resolved to.
                    query = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            iserial.Serial AS Serial,
                                                            iserial.EncodedEPC AS EPC
                                                        FROM a_item_serial iserial
                                                        INNER JOIN a_bin bin
	                                                        ON iserial.BinId = bin.BinId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE iserial.ItemMasterId = @ItemMaster
                                                            AND zone.WarehouseId = @Warehouse
                        ";
                    // As on the code path, only the first barcode match receives the serials.
                    var serials = resp.Details.FirstOrDefault().OrderSerialList;
                    serials.AddRange(await connection.QueryAsync<JsonOrderSerial>(query, new
                    {
                        ItemMaster = resp.Details.FirstOrDefault().ItemMasterId,
                        Warehouse = WarehouseId
                    }).ConfigureAwait(false));
                    // PendingQty again equals the number of serials loaded for the first detail.
                    resp.Details.FirstOrDefault().PendingQty = (uint)resp.Details.FirstOrDefault().OrderSerialList.Count;
                    resp.Success = true;
                    return resp;
                }
                // Neither the item code nor the barcode matched an active SKU and UOM, so Details
                // stays empty.
                resp.Success = false;
                resp.Message = $"{ Code } is inactive or does not exist in the system";
            }
            return resp;
        }

        /// <summary>
        /// Lists active printers. A null or empty Type returns all of them; otherwise only printers
        /// whose Type matches, compared case-insensitively because both sides go through UPPER.
        /// </summary>
        public static async Task<JsonPrinterResponse> QueryPrinterListAps(string Type = "")
        {
            var resp = new JsonPrinterResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var query = string.Empty;
                if(!string.IsNullOrEmpty(Type))
                {
                    query = "SELECT PrinterId, Code, Description FROM a_printer WHERE IsActive AND UPPER(Type) = UPPER(@PrinterType)";
                    resp.Printers = (await connection.QueryAsync<JsonPrinter>(query, new { PrinterType = Type }).ConfigureAwait(false)).ToList();
                }
                else
                {
                    query = "SELECT PrinterId, Code, Description FROM a_printer WHERE IsActive";
                    resp.Printers = (await connection.QueryAsync<JsonPrinter>(query).ConfigureAwait(false)).ToList();
                }
                // Success is set even when no printer matches, so callers must check for an empty
                // Printers list.
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Returns the active serials whose EncodedEPC is in epcList. An EPC with no active serial
        /// is simply absent, so a caller finds unknown EPCs by comparing the returned EPC values
        /// with its input.
        /// </summary>
        public static async Task<JsonSerialResponse> CheckSerialExist(List<string> epcList)
        {
            var resp = new JsonSerialResponse();
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var query = @"SELECT ItemSerialId, Serial, EncodedEPC AS EPC FROM a_item_serial WHERE EncodedEPC IN @Epc AND IsActive";
                resp.Serials = (await connection.QueryAsync<JsonOrderSerial>(query, new
                {Epc = epcList}).ConfigureAwait(false)).ToList();
                // Success is set regardless of how many serials matched, including none.
                resp.Success = true;
            }
            return resp;
        }
    }
}
