/*
 * Read-only warehouse lookups: each public method opens its own database connection, runs one or
 * more Dapper queries and returns a response object whose Success and Message report not-found or
 * invalid input instead of throwing. The methods share no state and can be called in any order.
 * CheckBin, QuerySkuDetailsByCode and QuerySkuSerialsByCode run dependent queries in sequence on
 * one connection, where the ids or rows from one query decide whether the next runs and what it is
 * given. The SQL uses IFNULL and LIMIT, and it relies on bare boolean columns in WHERE clauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using JsonDataClass.Standard;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class General
    {
        /// <summary>
        /// Finds a bin by code within one warehouse, along with its current load and its capacity
        /// limits. It then attaches the bin's active pallet serials, each tagged with the item it
        /// holds. A bin that is absent, or that is not in the given warehouse, gives Success false.
        /// A bin with no pallets still gives Success true.
        /// </summary>
        public static async Task<JsonBinResponse> CheckBin(int WarehouseId, string Code)
        {
            JsonBinResponse resp = new JsonBinResponse();
            // The connection is taken from a new entity context and disposed at the end of the
            // block. Dapper opens a closed connection for each call and closes it again, so the
            // queries below need no explicit Open.
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                // Volume per summary row is Count times length, width and height, each divided by
                // 1000. For example, 10 units of a 500 by 400 by 300 UOM give 10 × 0.5 × 0.4 × 0.3
                // = 0.6. The LEFT JOINs keep bins that have no summary rows, and IFNULL turns
                // their empty sums into 0. GROUP BY collapses the summary rows into one row per
                // bin.
                const string qry = @"
                                        SELECT
	                                        bin.BinId AS BinId,
                                            bin.BinTypeId AS BinTypeId,
                                            btype.Code AS BinTypeCode,
	                                        bin.Code AS Code,
	                                        zone.Code AS ZoneCode,
	                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
	                                        IFNULL(btype.MaxVolume, 0) AS MaxVolume,
	                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
	                                        IFNULL(btype.MaxWeight, 0) AS MaxWeight,
                                            IFNULL(btype.MaxPalletQty, 0) AS MaxPalletQty
                                        FROM a_bin bin 
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        LEFT JOIN a_bin_summary bsum
	                                        ON bsum.BinId = bin.BinId
                                        INNER JOIN a_bin_type btype
	                                        ON bin.BinTypeId = btype.BinTypeId
                                        LEFT JOIN a_item_uom uom
	                                        ON bsum.ItemUomId = uom.ItemUomId
                                        LEFT JOIN (SELECT DISTINCT BinId FROM a_item_serial
	                                        WHERE IsPallet AND IsActive AND NOT IsIssued
                                            AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff) iserial
	                                        ON iserial.BinId = bin.BinId 
                                        WHERE bin.Code = @Bin
	                                        AND zone.WarehouseId = @Warehouse 
                                        GROUP BY bin.BinId
                ";
                // Several bins can come back if the code repeats across zones of the warehouse.
                // Only the first one gets pallet details below.
                resp.Bins = (await con.QueryAsync<JsonBin>(
                    sql: qry,
                    param: new { Warehouse = WarehouseId, Bin = Code }
                ).ConfigureAwait(false)).ToList();
                // An empty result covers both an unknown code and a code that belongs to another
                // warehouse.
                if (resp.Bins.Any())
                {
                    // Only pallets flagged HasChild and still in stock, meaning not issued, sold,
                    // disposed or written off, are listed for the bin.
                    const string qrypallet = @"
                                            SELECT
                                                ItemSerialId,
                                                Serial
                                            FROM a_item_serial
                                            WHERE BinId = @BinId
                                                AND IsPallet AND IsActive AND HasChild AND NOT IsIssued 
                                                AND NOT IsSold AND NOT IsDisposed AND NOT IsWriteOff
                    ";
                    // BinId is read from the first bin row, the same row that later receives
                    // ExistingPalletSerialDetails.
                    var palletList = await con.QueryAsync<JsonOrderSerial>(
                        sql: qrypallet,
                        param: new { BinId = resp.Bins.FirstOrDefault().BinId }
                    ).ConfigureAwait(false);

                    // With no qualifying pallets, ExistingPalletSerialDetails is not assigned and
                    // keeps whatever value JsonBin gives it.
                    if (palletList != null && palletList.Any())
                    {
                        // Children must be active and received but not issued. GROUP BY yields one
                        // row per pallet and item pair, so a pallet holding two items produces two
                        // rows.
                        const string qrysku = @"
                                                        SELECT
                                                            ParentSerialId,
                                                            ItemMasterId
                                                        FROM a_item_serial
                                                        WHERE ParentSerialId IN @ItemSerialId
	                                                        AND IsActive AND IsReceived AND NOT IsIssued
                                                        GROUP BY ParentSerialId, ItemMasterId
                        ";
                        // Dapper expands the IN @ItemSerialId parameter into one SQL parameter for
                        // each pallet id.
                        var skuList = await con.QueryAsync<JsonOrderSerial>(
                            sql: qrysku,
                            param: new { ItemSerialId = palletList.Select(x => x.ItemSerialId) }
                        ).ConfigureAwait(false);

                        foreach (var pallet in palletList)
                        {
                            // Only the first matching child row is used. A pallet that mixes items
                            // is therefore tagged with just one ItemMasterId, and a pallet with no
                            // qualifying children keeps its default.
                            var sku = skuList.FirstOrDefault(x => x.ParentSerialId == pallet.ItemSerialId);
                            if (sku != null)
                            {
                                pallet.ItemMasterId = sku.ItemMasterId;
                            }
                        }

                        // The pallets enriched in the loop above are copied into a list and stored
                        // on the first bin only.
                        resp.Bins.FirstOrDefault().ExistingPalletSerialDetails = palletList.ToList();
                    }

                    // Success means the bin exists, whether or not any pallets were found.
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Bin location does not exist or inactive";
                }
            }
            return resp;
        }

        /// <summary>
        /// Finds the active staging bins of one kind for a warehouse given by code. The valid kinds
        /// are receiving, putaway, picking and issuance. All matching bins are returned, and
        /// Success is false if there are none.
        /// </summary>
        public static async Task<JsonBinResponse> CheckStagingBin(string WarehouseCode, string Type)
        {
            JsonBinResponse resp = new JsonBinResponse();

            #region BEGINNING VALIDATION
            // Both null and empty warehouse codes are rejected before any database work is done.
            if (string.IsNullOrEmpty(WarehouseCode))
            {
                resp.Success = false;
                resp.Message = "Invalid Warehouse Code";
                return resp;
            }

            // Type must not be null because it is upper-cased with no check. The comparison is
            // therefore case-insensitive, so "putaway" and "PutAway" are both accepted.
            if (!Type.ToUpper().Equals("RECEIVING") && !Type.ToUpper().Equals("PUTAWAY") && !Type.ToUpper().Equals("PICKING")
                && !Type.ToUpper().Equals("ISSUANCE"))
            {
                resp.Success = false;
                resp.Message = "Invalid Staging Bin Type";
                return resp;
            }
            #endregion

            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                string qry = string.Empty;
                // The four queries are identical apart from the staging flag column they filter
                // on: IsReceivingStaging, IsPutawayStaging, IsPickingStaging or IsIssuanceStaging.
                switch (Type.ToUpper())
                {
                    case "RECEIVING":
                        qry = @"
                                        SELECT
                                            bin.BinId,
                                            zone.WarehouseId
                                        FROM a_bin bin
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        INNER JOIN a_warehouse warehouse
	                                        ON zone.WarehouseId = warehouse.WarehouseId
                                        WHERE warehouse.Code = @WarehouseCode AND bin.IsActive AND bin.IsReceivingStaging
                        ";
                        break;
                    case "PUTAWAY":
                        qry = @"
                                        SELECT 
                                            bin.BinId,
                                            zone.WarehouseId
                                        FROM a_bin bin
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        INNER JOIN a_warehouse warehouse
	                                        ON zone.WarehouseId = warehouse.WarehouseId
                                        WHERE warehouse.Code = @WarehouseCode AND bin.IsActive AND bin.IsPutawayStaging
                        ";
                        break;
                    case "PICKING":
                        qry = @"
                                        SELECT 
                                            bin.BinId,
                                            zone.WarehouseId
                                        FROM a_bin bin
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        INNER JOIN a_warehouse warehouse
	                                        ON zone.WarehouseId = warehouse.WarehouseId
                                        WHERE warehouse.Code = @WarehouseCode AND bin.IsActive AND bin.IsPickingStaging
                        ";
                        break;
                    case "ISSUANCE":
                        qry = @"
                                        SELECT 
                                            bin.BinId,
                                            zone.WarehouseId
                                        FROM a_bin bin
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        INNER JOIN a_warehouse warehouse
	                                        ON zone.WarehouseId = warehouse.WarehouseId
                                        WHERE warehouse.Code = @WarehouseCode AND bin.IsActive AND bin.IsIssuanceStaging
                        ";
                        break;
                }

                // Returns the same invalid-type failure if no case assigned a query, so an empty
                // SQL string is never sent.
                if (string.IsNullOrEmpty(qry))
                {
                    resp.Success = false;
                    resp.Message = "Invalid Staging Bin Type";
                    return resp;
                }

                // The anonymous object new { WarehouseCode } names its property after the
                // variable, which matches the @WarehouseCode placeholder. Inactive bins are
                // filtered out in SQL.
                resp.Bins = (await con.QueryAsync<JsonBin>(
                    sql: qry,
                    param: new { WarehouseCode }
                ).ConfigureAwait(false)).ToList();
                if (resp.Bins.Any())
                {
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // The message echoes Type exactly as the caller passed it, not the upper-cased
                    // form.
                    resp.Message = "No staging bin location of type " + Type + " available in the system";
                }
            }
            return resp;
        }

        /// <summary>
        /// Resolves a scanned code to one item and its base UOM. It first tries the code as an item
        /// master code and then as a mapped barcode. Both the item and the UOM must be active. A
        /// match on the item code means the barcode table is never read.
        /// </summary>
        public static async Task<JsonSkuQueryResponse> QuerySkuDetailsByCode(string Code)
        {
            JsonSkuQueryResponse resp = new JsonSkuQueryResponse();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                // Try by itemMasterCode
                const string qry0 = @"
                                            SELECT
                                                sku.ItemMasterId AS ItemMasterId,
                                                sku.Code AS ItemMasterCode,
                                                sku.Description AS ItemMasterDesc,
                                                uom.ItemUomId AS ItemUomId,
                                                uom.Code AS ItemUomCode
                                            FROM a_item_master sku
                                            INNER JOIN a_item_uom uom
                                                ON sku.ItemMasterId = uom.ItemMasterId
                                            WHERE sku.Code = @ItemMasterCode AND sku.IsActive AND uom.IsActive AND uom.IsBase
                                            ORDER BY uom.ItemUomId DESC
                                            LIMIT 1
                ";
                resp.Detail = await con.QueryFirstOrDefaultAsync<JsonSkuQuery>(
                    sql: qry0,
                    param: new { ItemMasterCode = Code }
                ).ConfigureAwait(false);

                if (resp.Detail != null) // Found by ItemMasterCode
                {
                    resp.Success = true;
                }
                else
                {
                    // This query has no ORDER BY. If a barcode maps to several items or base UOMs,
                    // QueryFirstOrDefaultAsync returns whichever row the database yields first.
                    const string qry1 = @"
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
	                                                    ON sku.ItemMasterId = uom.ItemMasterId
                                                    WHERE barcode.Barcode = @Barcode AND sku.IsActive AND uom.IsActive AND uom.IsBase
                    ";

                    resp.Detail = await con.QueryFirstOrDefaultAsync<JsonSkuQuery>(
                        sql: qry1,
                        param: new { Barcode = Code }
                    ).ConfigureAwait(false);

                    if (resp.Detail != null) // Found by Barcode
                    {
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        // Reached only when neither lookup finds an active item with an active
                        // base UOM.
                        resp.Message = Code + " is inactive or does not exist in the system";
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Resolves a code to items, by item master code and then by barcode, as
        /// QuerySkuDetailsByCode does. Unlike that method, it keeps every matching row, then loads
        /// the serials of the first item within the warehouse and stores their count as PendingQty.
        /// </summary>
        public static async Task<JsonSkuResponse> QuerySkuSerialsByCode(int WarehouseId, string Code)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                // Try by itemMasterCode
                const string qry0 = @"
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
                                                AND uom.IsActive AND uom.IsBase
                    ";
                // Every active base UOM row for the code is appended, so Details can hold more
                // than one entry.
                resp.Details.AddRange(await con.QueryAsync<JsonSKU>(
                    sql: qry0,
                    param: new { ItemMasterCode = Code }
                ).ConfigureAwait(false));

                // A match by item master code skips the barcode lookup entirely.
                if (resp.Details.Any()) // Found by ItemMasterCode
                {
                    // The serial query filters only by item and by the warehouse of the serial's
                    // bin, so serials with any status flags are included. Serials whose BinId
                    // matches no bin are dropped by the inner joins.
                    const string qry1 = @"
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
                    // Only the first Details entry receives serials. Any other entries keep their
                    // OrderSerialList unchanged.
                    resp.Details.FirstOrDefault().OrderSerialList.AddRange(await con.QueryAsync<JsonOrderSerial>(
                        sql: qry1,
                        param: new { ItemMaster = resp.Details.FirstOrDefault().ItemMasterId, Warehouse = WarehouseId }
                    ).ConfigureAwait(false));

                    // PendingQty is the number of serial rows loaded. For example, 12 serials
                    // found in the warehouse give PendingQty 12.
                    resp.Details.FirstOrDefault().PendingQty = (uint)resp.Details.FirstOrDefault().OrderSerialList.Count;
                    resp.Success = true;
                }
                else
                {
                    // Barcode fallback. A barcode mapped to several items yields several Details
                    // entries, and only the first one is filled below.
                    const string qry2 = @"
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
	                                                    ON sku.ItemMasterId = uom.ItemMasterId
                                                    WHERE barcode.Barcode = @Barcode AND sku.IsActive
                                                        AND uom.IsActive AND uom.IsBase
                    ";
                    resp.Details.AddRange(await con.QueryAsync<JsonSKU>(
                        sql: qry2,
                        param: new { Barcode = Code }
                    ).ConfigureAwait(false));

                    if (resp.Details.Any()) // Found by Barcode
                    {
                        // Same serial query as above, run against the item found through the
                        // barcode.
                        const string qry3 = @"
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
                        resp.Details.FirstOrDefault().OrderSerialList.AddRange(await con.QueryAsync<JsonOrderSerial>(
                            sql: qry3,
                            param: new { ItemMaster = resp.Details.FirstOrDefault().ItemMasterId, Warehouse = WarehouseId }
                        ).ConfigureAwait(false));

                        // The count is cast from int to uint. A list count is never negative, so
                        // the cast keeps the value unchanged.
                        resp.Details.FirstOrDefault().PendingQty = (uint)resp.Details.FirstOrDefault().OrderSerialList.Count;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        // Reached when the code matches neither an item code nor a barcode that
                        // has an active item and an active base UOM.
                        resp.Message = Code + " is inactive or does not exist in the system";
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the code of every active dispose reason. The list is not filtered by company,
        /// and Success is true even when it is empty.
        /// </summary>
        public static async Task<JsonDisposeReasonResponse> GetDisposeReason()
        {
            JsonDisposeReasonResponse resp = new JsonDisposeReasonResponse();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                // Aliasing Code as DisposeReasonCode lets Dapper map the column onto the
                // JsonDisposeReason property of that name.
                const string qry = "SELECT Code AS DisposeReasonCode FROM a_dispose_reason WHERE IsActive = 1";
                resp.DisposeReasonList = (await con.QueryAsync<JsonDisposeReason>(
                    sql: qry
                ).ConfigureAwait(false)).AsList();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Returns the active reasons of type SALES_RETURN that belong to the caller's company. An
        /// empty list still counts as success.
        /// </summary>
        public static async Task<JsonReasonResponse> GetSalesReturnReason(int userCompanyId)
        {
            JsonReasonResponse resp = new JsonReasonResponse();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                // The type is fixed in the SQL text. Only the company id is a parameter.
                const string qry = "SELECT Code AS ReasonCode, Description FROM a_misc_reason WHERE IsActive AND Type = 'SALES_RETURN' AND CompanyId = @CompanyId";
                resp.ReasonList = (await con.QueryAsync<JsonReason>(
                    sql: qry,
                    param: new { CompanyId = userCompanyId }
                ).ConfigureAwait(false)).ToList();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Returns the active customers of a company whose description starts with the given text.
        /// </summary>
        public static async Task<JsonCustomerDetailResponse> QueryCustomer(int userCompanyId, string Description)
        {
            JsonCustomerDetailResponse resp = new JsonCustomerDetailResponse();
            using (var con = new CyrivelDataEntities().Database.Connection)
            {
                // LIKE with a trailing wildcard performs a prefix match. Any % or _ inside the
                // caller's text also acts as a wildcard.
                const string qry = "SELECT CustomerId, Code, Description, AddressLine1 FROM a_customer WHERE IsActive AND CompanyId = @CompanyId AND Description LIKE @CustomerName";
                // A null description becomes empty and the text is trimmed before % is appended.
                // For example, "  North " becomes "North%", and a blank input becomes "%", which
                // matches every active customer of the company.
                string desc = (Description ?? "").Trim() + '%';
                resp.CustomerDetailList = (await con.QueryAsync<JsonCustomerDetail>(
                    sql: qry,
                    param: new { CompanyId = userCompanyId, CustomerName = desc }
                ).ConfigureAwait(false)).ToList();
                // Success is set regardless of how many customers matched.
                resp.Success = true;
            }
            return resp;
        }
    }
}
