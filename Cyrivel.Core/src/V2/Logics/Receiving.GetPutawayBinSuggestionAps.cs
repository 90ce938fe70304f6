/*
 * Suggests up to five bins in one warehouse where a received serial, either a single unit or a
 * pallet, can be put away. It first loads the serial's item, unit of measure, batch and remaining
 * shelf life, then decides whether little shelf life is left and, if so, which special bin type
 * the stock belongs in. A fixed ladder of SQL queries follows, and each one runs only while fewer
 * than five bins are held. Every later query skips bins already chosen and asks only for the slots
 * still open, so the order of the ladder is the ranking the caller sees. Pallets are placed by
 * free pallet slots or into empty bins, and loose units by volume and weight headroom, closeness
 * of batch, or empty bins.
 */
using JsonDataClass.Standard;
namespace Cyrivel.Core.V2.Logics
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Cyrivel.Data.Model;
    using Dapper;
    using JsonDataClass.HHT;
    using System.Data.Common;

    public static partial class Receiving
    {
        /// <summary>
        /// Takes the serial id, the warehouse to search and whether the serial is a pallet, and
        /// returns a JsonBinResponse whose Bins list holds the suggestions in priority order. All
        /// database calls are awaited one after another on a single connection, with
        /// ConfigureAwait(false) so continuations do not need to resume on the caller's
        /// synchronization context. Success is true whenever the serial lookup produced a usable
        /// row, even if no tier found a bin. It is false only when that lookup returned nothing or
        /// a row without a positive item id.
        /// </summary>
        public static async Task<JsonBinResponse> GetPutawayBinSuggestionAps(int itemSerialId, int warehouseId, bool isPallet)
        {
            // The response is created before the connection so that both outcomes can return it.
            // Each query below appends to resp.Bins, and the current Count of that list sizes
            // every later request, so the method needs JsonBinResponse to provide a Bins list that
            // can be added to from the start.
            var resp = new JsonBinResponse();
            // The connection is taken from a new CyrivelDataEntities and disposed at the end of
            // this using block. It is passed to Dapper unopened; Dapper opens a closed connection
            // for each call and closes it again afterwards. All the queries below therefore share
            // one connection object strictly in sequence, which is why every call is awaited
            // before the next one starts and none may be run in parallel.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // This placeholder is always replaced by the result of one of the two lookups
                // below, and that result can be null. The null test after the lookups is the only
                // guard against a missing serial, so the placeholder itself never reaches the bin
                // queries.
                JsonOrderSerial serialDetail = new JsonOrderSerial();
                // A pallet is described through its active child serials rather than its own row,
                // so pallets and single units need different lookups. The same flag later chooses
                // between the pallet-slot ladder, which counts pallets in a bin, and the unit
                // ladder, which works with volume, weight and batch.
                if (isPallet)
                {
                    // Summarises the pallet's active children, meaning rows whose ParentSerialId
                    // equals the pallet id, with one group per unit of measure, joined to the item
                    // master. MIN picks one item, one batch and the lowest remaining shelf life in
                    // the group, so the oldest child decides how the whole pallet is classed.
                    // ShelfLifeRemaining is ShelfLife minus the days since creation divided by 30:
                    // ShelfLife 18 with a child created 240 days ago gives 18 - 8 = 10. Because
                    // there is no ORDER BY, LIMIT 1 leaves the choice of group to the database
                    // when a pallet mixes units.
                    string sql = @"
                                                SELECT
                                                    MIN(iserial.ItemMasterId) AS ItemMasterId,
	                                                iserial.ItemUomId AS ItemUomId,
                                                    MIN(iserial.Batch) AS Batch,
                                                    IFNULL(MIN(sku.ShelfLife), 0) AS ShelfLife,
	                                                MIN(IFNULL(sku.ShelfLife, 0) - (DATEDIFF(NOW(), iserial.CreatedDate))/30) AS ShelfLifeRemaining
                                                FROM a_item_serial iserial
                                                INNER JOIN a_item_master sku
	                                                ON iserial.ItemMasterId = sku.ItemMasterId
                                                WHERE iserial.ParentSerialId = @ItemSerialId
	                                                AND iserial.IsActive
                                                GROUP BY iserial.ItemUomId
                                                LIMIT 1
                    ";

                    // QueryFirstOrDefaultAsync returns null when the pallet has no active child
                    // with a matching item master row, and that sends the method to the failure
                    // branch. The anonymous object binds @ItemSerialId by property name, so that
                    // property name must keep matching the placeholder in the SQL.
                    serialDetail = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sql, new { ItemSerialId = itemSerialId }).ConfigureAwait(false);
                }
                else
                {
                    // For a single unit the row is read by its own ItemSerialId and must itself be
                    // active, and the inner join drops it if there is no item master row. Shelf
                    // life is computed with the same formula as the pallet query: ShelfLife 12 on
                    // a serial created 210 days ago gives 12 - 7 = 5. A null ShelfLife becomes 0,
                    // so the later ShelfLife > 0 test sends such stock to the normal branch
                    // however old it is.
                    string sql = @"
                                                SELECT 
                                                    iserial.ItemMasterId AS ItemMasterId,
	                                                iserial.ItemUomId AS ItemUomId,
                                                    iserial.Batch AS Batch,
                                                    IFNULL(sku.ShelfLife, 0) AS ShelfLife,
	                                                IFNULL(sku.ShelfLife, 0) - (DATEDIFF(NOW(), iserial.CreatedDate))/30 AS ShelfLifeRemaining
                                                FROM a_item_serial iserial
                                                INNER JOIN a_item_master sku
	                                                ON iserial.ItemMasterId = sku.ItemMasterId
                                                WHERE iserial.ItemSerialId = @ItemSerialId
	                                                AND iserial.IsActive
                                                LIMIT 1
                    ";
                    // Null here means the id is unknown, the serial is inactive, or it has no item
                    // master row. All three cases end in the same failure message, because the
                    // test below cannot tell them apart.
                    serialDetail = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sql, new { ItemSerialId = itemSerialId }).ConfigureAwait(false);
                }

                // Needs both a row and a positive ItemMasterId. An id of 0 or less is handled the
                // same way as no row at all, so no bin query runs and the response reports failure
                // instead of searching with an unusable item id.
                if (!(serialDetail is null) && serialDetail.ItemMasterId > 0)
                {
                    // One variable is reassigned for every tier of the ladders. Only the text
                    // passed to the most recent call matters, so each tier's SQL must be complete
                    // on its own.
                    string sql = string.Empty;
                    // Upper bound on the number of suggestions. Each query asks for this value
                    // minus the bins already found, and every step after the first is skipped once
                    // that difference reaches zero. As long as each LIMIT is honoured, resp.Bins
                    // never holds more than five entries.
                    int maxSuggestionCount = 5;
                    // Stock goes to the special bin types only when the item has a shelf life at
                    // all and fewer than 12 units of it remain. Example: ShelfLife 24 with stock
                    // 400 days old gives 24 - 13.33 = 10.67, which is below 12, so it enters this
                    // branch. ShelfLife 0 skips the branch whatever the age, and a remaining value
                    // of exactly 12 also goes to the normal branch.
                    if (serialDetail.ShelfLife > 0 && serialDetail.ShelfLifeRemaining < 12)
                    {
                        // Less than 6 remaining picks the EXPIRING type, and 6 up to just under 12
                        // picks SHORTSL: 5.5 gives EXPIRING, while 6 or 11.9 gives SHORTSL. The
                        // string is compared with a_bin_type.Code through @BinType in the first
                        // tiers of both ladders below, so it must match the stored codes exactly.
                        string binType = serialDetail.ShelfLifeRemaining < 6 ? "EXPIRING" : "SHORTSL";
                        // In the short shelf life case a pallet goes through nine tiers. The first
                        // four search within the special bin type, by free pallet slots and then
                        // by empty bins. The last five do the same over general bin types. Each
                        // kind of search is tried first in zones mapped to the item and then more
                        // widely.
                        if (isPallet)
                        {
                            // Tier 1 for short shelf life pallets. The innermost subquery picks
                            // active bins of the chosen type in this warehouse that are not
                            // staging bins, already hold an active summary of the item with Count
                            // above 0, and sit in zones mapped to the item. The middle query sums
                            // Qty of the active pallet serials with children in those bins that
                            // are not issued, sold, disposed or written off. A bin survives only
                            // while MaxPalletQty exceeds that sum, and the tightest fit comes
                            // first: a 4-slot bin holding 3 ranks before one holding 1.
                            sql = @"
                                                    SELECT
	                                                    BinId,
                                                        Code AS Code,
	                                                    ZoneCode AS ZoneCode
                                                    FROM
                                                    (
	                                                    SELECT 
		                                                    bin.BinId,
		                                                    bin.Code,
		                                                    zone.Code AS ZoneCode,
		                                                    IFNULL(btype.MaxPalletQty, 0) AS MaxPalletQty,
		                                                    SUM(iserial.Qty) AS PalletQty
	                                                    FROM a_item_serial iserial
	                                                    INNER JOIN a_bin bin
		                                                    ON iserial.BinId = bin.BinId
	                                                    INNER JOIN a_bin_type btype
		                                                    ON bin.BinTypeId = btype.BinTypeId
	                                                    INNER JOIN a_zone zone
		                                                    ON bin.ZoneId = zone.ZoneId
	                                                    WHERE iserial.BinId IN 
		                                                    (
			                                                    SELECT
				                                                    bin.BinId AS BinId
			                                                    FROM a_bin bin
			                                                    INNER JOIN a_bin_summary bsummary
				                                                    ON bin.BinId = bsummary.BinId
			                                                    INNER JOIN a_zone zone
				                                                    ON bin.ZoneId = zone.ZoneId
			                                                    INNER JOIN a_bin_type btype
				                                                    ON bin.BinTypeId = btype.BinTypeId
			                                                    INNER JOIN a_sku_zone_map szmap
				                                                    ON zone.ZoneId = szmap.ZoneId
			                                                    WHERE zone.WarehouseId = @WarehouseId
				                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                    AND bsummary.ItemMasterId = @ItemMasterId AND bsummary.IsActive AND bsummary.Count > 0
				                                                    AND btype.Code = @BinType AND szmap.ItemMasterId = @ItemMasterId
			                                                    GROUP BY bin.BinId
		                                                    ) AND iserial.IsActive
		                                                    AND iserial.IsPallet AND iserial.HasChild
		                                                    AND NOT iserial.IsIssued AND NOT iserial.IsSold AND NOT iserial.IsDisposed
		                                                    AND NOT iserial.IsWriteOff
	                                                    GROUP BY iserial.BinId
                                                    ) AS binUtil
                                                    WHERE MaxPalletQty > PalletQty
                                                    ORDER BY (MaxPalletQty - PalletQty) ASC, Code ASC
                                                    LIMIT @SuggestionLimit
                            ";
                            // This is the first call of the ladder, so resp.Bins is still empty
                            // and the limit is 5 - 0 = 5. No exclusion list is needed, so none is
                            // passed. Rows are appended in the query's order, so they lead the
                            // final list.
                            resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                            {
                                BinType = binType,
                                ItemMasterId = serialDetail.ItemMasterId,
                                WarehouseId = warehouseId,
                                SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                            }).ConfigureAwait(false));

                            // Continues only while slots remain. If tier 1 returned 3 bins, the
                            // difference is 2 and the next query is asked for at most 2; if it
                            // returned 5, this and every later guard skips its query.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 2 repeats the pallet-slot search of tier 1 without the
                                // zone-to-item mapping. Bins of the same special type in any zone
                                // of the warehouse qualify if they hold the item and still have
                                // free pallet slots. Bins already chosen are removed by the outer
                                // NOT IN before LIMIT, so the limit counts only new bins.
                                sql = @"
                                                        SELECT
	                                                        BinId,
                                                            Code AS Code,
	                                                        ZoneCode AS ZoneCode
                                                        FROM
                                                        (
	                                                        SELECT 
		                                                        bin.BinId,
		                                                        bin.Code,
		                                                        zone.Code AS ZoneCode,
		                                                        IFNULL(btype.MaxPalletQty, 0) AS MaxPalletQty,
		                                                        SUM(iserial.Qty) AS PalletQty
	                                                        FROM a_item_serial iserial
	                                                        INNER JOIN a_bin bin
		                                                        ON iserial.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        INNER JOIN a_zone zone
		                                                        ON bin.ZoneId = zone.ZoneId
	                                                        WHERE iserial.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_bin_summary bsummary
				                                                        ON bin.BinId = bsummary.BinId
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND bsummary.ItemMasterId = @ItemMasterId AND bsummary.IsActive AND bsummary.Count > 0
				                                                        AND btype.Code = @BinType
			                                                        GROUP BY bin.BinId
		                                                        ) AND iserial.IsActive
		                                                        AND iserial.IsPallet AND iserial.HasChild
		                                                        AND NOT iserial.IsIssued AND NOT iserial.IsSold AND NOT iserial.IsDisposed
		                                                        AND NOT iserial.IsWriteOff
	                                                        GROUP BY iserial.BinId
                                                        ) AS binUtil
                                                        WHERE MaxPalletQty > PalletQty
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY (MaxPalletQty - PalletQty) ASC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // ExistingBinId is the list of ids already suggested, with 0
                                // appended; if bins 11 and 12 were chosen, it is [11, 12, 0].
                                // Dapper expands the list into NOT IN (@ExistingBinId1,
                                // @ExistingBinId2, ...). The extra 0 keeps the list non-empty, and
                                // it excludes nothing further as long as no bin has BinId 0. The
                                // limit is computed again from the current count, so it reflects
                                // whatever tier 1 added.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    BinType = binType,
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Reached after both pallet-slot tiers for the special type. If those
                            // two tiers already filled all five slots, the empty-bin searches for
                            // that type do not run.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 3 looks for empty bins of the special type in zones mapped
                                // to the item. Each bin of that type is left-joined to its summary
                                // rows and their unit sizes, and a bin with no summary rows gets
                                // NULL sums, which IFNULL turns into 0. Volume is Count times each
                                // dimension divided by 1000: 10 units of 500 by 400 by 300 give 10
                                // × 0.5 × 0.4 × 0.3 = 0.6. Only bins whose summed volume and
                                // weight are both exactly 0 pass, listed in order of bin code.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        INNER JOIN a_sku_zone_map szmap
				                                                        ON zone.ZoneId = szmap.ZoneId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND btype.Code = @BinType AND szmap.ItemMasterId = @ItemMasterId
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the same values as tier 2. The list of chosen ids is
                                // rebuilt from resp.Bins at call time, so it covers whatever tiers
                                // 1 and 2 added. For example, with three bins chosen the list has
                                // four entries and the limit is 2.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    BinType = binType,
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Runs only if the searches inside mapped zones for the special type
                            // left slots open.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 4 is tier 3 without the zone-to-item mapping. Any empty,
                                // active bin of the special type anywhere in the warehouse that is
                                // not a staging bin qualifies, still in order of code. Empty bins
                                // in unmapped zones therefore rank after the empty bins in mapped
                                // zones found by tier 3.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
				                                                        AND btype.Code = @BinType
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // This SQL has no @ItemMasterId, so only the bin type, the
                                // warehouse, the chosen ids and the remaining limit are bound.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    BinType = binType,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // From this point the pallet ladder leaves the special bin type and
                            // searches general bin types.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 5 applies the pallet-slot search to general bins. The bin's
                                // type code must not be in the nine-code list, which names
                                // SHORTSL, EXPIRING and DISPOSAL among others, and the bin must
                                // hold the item in a zone mapped to it. Ranking matches tier 1:
                                // MaxPalletQty 6 with 5 pallets (1 free) comes before 6 with 2 (4
                                // free), and bin code breaks ties.
                                sql = @"
                                                        SELECT
	                                                        BinId,
                                                            Code AS Code,
	                                                        ZoneCode AS ZoneCode
                                                        FROM
                                                        (
	                                                        SELECT 
		                                                        bin.BinId,
		                                                        bin.Code,
		                                                        zone.Code AS ZoneCode,
		                                                        IFNULL(btype.MaxPalletQty, 0) AS MaxPalletQty,
		                                                        SUM(iserial.Qty) AS PalletQty
	                                                        FROM a_item_serial iserial
	                                                        INNER JOIN a_bin bin
		                                                        ON iserial.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        INNER JOIN a_zone zone
		                                                        ON bin.ZoneId = zone.ZoneId
	                                                        WHERE iserial.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_bin_summary bsummary
				                                                        ON bin.BinId = bsummary.BinId
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        INNER JOIN a_sku_zone_map szmap
				                                                        ON zone.ZoneId = szmap.ZoneId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND bsummary.ItemMasterId = @ItemMasterId AND bsummary.IsActive AND bsummary.Count > 0
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL') 
                                                                        AND szmap.ItemMasterId = @ItemMasterId
			                                                        GROUP BY bin.BinId
		                                                        ) AND iserial.IsActive
		                                                        AND iserial.IsPallet AND iserial.HasChild
		                                                        AND NOT iserial.IsIssued AND NOT iserial.IsSold AND NOT iserial.IsDisposed
		                                                        AND NOT iserial.IsWriteOff
	                                                        GROUP BY iserial.BinId
                                                        ) AS binUtil
                                                        WHERE MaxPalletQty > PalletQty
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY (MaxPalletQty - PalletQty) ASC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // This SQL has no @BinType, so binType is not bound here. The item
                                // id drives both the bin summary filter and the zone mapping
                                // filter.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Checked again after tier 5, so the unmapped pallet-slot search only
                            // fills the slots that are still open.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 6 drops the zone-to-item mapping from tier 5. Any
                                // general-type bin in the warehouse that holds an active summary
                                // of the item with Count above 0 and has pallets below its
                                // MaxPalletQty can be suggested. Rows start from a_item_serial, so
                                // a bin that holds the item but no qualifying pallet serial never
                                // appears in this tier.
                                sql = @"
                                                        SELECT
	                                                        BinId,
                                                            Code AS Code,
	                                                        ZoneCode AS ZoneCode
                                                        FROM
                                                        (
	                                                        SELECT 
		                                                        bin.BinId,
		                                                        bin.Code,
		                                                        zone.Code AS ZoneCode,
		                                                        IFNULL(btype.MaxPalletQty, 0) AS MaxPalletQty,
		                                                        SUM(iserial.Qty) AS PalletQty
	                                                        FROM a_item_serial iserial
	                                                        INNER JOIN a_bin bin
		                                                        ON iserial.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        INNER JOIN a_zone zone
		                                                        ON bin.ZoneId = zone.ZoneId
	                                                        WHERE iserial.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_bin_summary bsummary
				                                                        ON bin.BinId = bsummary.BinId
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND bsummary.ItemMasterId = @ItemMasterId AND bsummary.IsActive AND bsummary.Count > 0
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL') 
			                                                        GROUP BY bin.BinId
		                                                        ) AND iserial.IsActive
		                                                        AND iserial.IsPallet AND iserial.HasChild
		                                                        AND NOT iserial.IsIssued AND NOT iserial.IsSold AND NOT iserial.IsDisposed
		                                                        AND NOT iserial.IsWriteOff
	                                                        GROUP BY iserial.BinId
                                                        ) AS binUtil
                                                        WHERE MaxPalletQty > PalletQty
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY (MaxPalletQty - PalletQty) ASC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the item, the warehouse, the chosen ids and the remaining
                                // count. The chosen-id list now covers every bin from tiers 1 to
                                // 5.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the searches for empty general bins.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 7 looks for completely empty general bins, using the
                                // nine-code exclusion list, in zones mapped to the item. It uses
                                // the same test as tier 3: summed volume and summed weight both 0.
                                // The zone mapping join is the only item condition, so any empty
                                // bin in a mapped zone qualifies, whatever that zone stores
                                // elsewhere.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        INNER JOIN a_sku_zone_map szmap
				                                                        ON zone.ZoneId = szmap.ZoneId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL') 
                                                                        AND szmap.ItemMasterId = @ItemMasterId
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Only the item, the warehouse, the chosen ids and the remaining
                                // limit are bound here.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the tier based on zone summaries.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 8 keeps empty general bins only in zones of the warehouse
                                // that have at least one active zone summary row with Count above
                                // 0, for any item, since no item filter is applied. A zone with
                                // several such rows joins each of its bins several times, and
                                // GROUP BY bin.BinId in the subquery collapses them to one id
                                // each.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
                                                                    INNER JOIN a_zone_summary zsum
                                                                        ON zone.ZoneId = zsum.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL') 
                                                                        AND zsum.IsActive AND zsum.Count > 0
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // This SQL uses neither an item nor a bin type, so only the
                                // warehouse, the chosen ids and the limit are bound.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Last pallet fallback in the short shelf life branch, skipped if five
                            // bins are already held.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 9 accepts any empty, active general bin in the warehouse
                                // that is not a staging bin, in order of code. If even this
                                // returns too few rows, the response holds fewer than five bins,
                                // because no further query follows.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL') 
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the same three values as tier 8, with the chosen-id list
                                // now covering tiers 1 to 8.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }
                        }
                        else
                        {
                            // Tier 1 for short shelf life single units. The innermost subquery
                            // finds bins of the special type in mapped zones that are not staging
                            // bins and already hold an active summary of the same item and unit
                            // with Count above 0. The middle query sums volume and weight over
                            // every summary row in each such bin, for any item, and keeps bins
                            // below both MaxVolume and MaxWeight, each 1 when unset. The outer
                            // query ranks bins by the smallest day gap between the incoming batch
                            // and a stored batch, then by the largest stored count.
                            sql = @"
                                                    SELECT 
	                                                    bin.BinId AS BinId,
                                                        bin.Code AS Code,
                                                        zone.Code AS ZoneCode
                                                    FROM a_bin bin 
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    INNER JOIN a_bin_summary bsum
	                                                    ON bin.BinId = bsum.BinId
                                                    WHERE bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId 
	                                                    AND bin.BinId IN
                                                        (
	                                                        SELECT 
			                                                    BinId 
	                                                        FROM 
	                                                        (
			                                                    SELECT
				                                                    bsum.BinId AS BinId,
				                                                    IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
				                                                    IFNULL(btype.MaxVolume, 1) AS MaxVolume,
				                                                    IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
				                                                    IFNULL(btype.MaxWeight, 1) AS MaxWeight
			                                                    FROM a_bin bin 
			                                                    INNER JOIN a_bin_summary bsum
				                                                    ON bin.BinId = bsum.BinId
			                                                    INNER JOIN a_bin_type btype
				                                                    ON bin.BinTypeId = btype.BinTypeId
			                                                    INNER JOIN a_item_uom uom
				                                                    ON bsum.ItemUomId = uom.ItemUomId
			                                                    WHERE bsum.BinId IN 
				                                                    (
					                                                    SELECT
						                                                    bin.BinId AS BinId
					                                                    FROM a_bin bin 
					                                                    INNER JOIN a_bin_summary bsum
						                                                    ON bin.BinId = bsum.BinId
					                                                    INNER JOIN a_zone zone
						                                                    ON bin.ZoneId = zone.ZoneId
					                                                    INNER JOIN a_bin_type btype
						                                                    ON bin.BinTypeId = btype.BinTypeId
					                                                    INNER JOIN a_sku_zone_map szmap
						                                                    ON zone.ZoneId = szmap.ZoneId
					                                                    WHERE bsum.IsActive AND bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId AND bsum.Count > 0
						                                                    AND zone.WarehouseId = @WarehouseId
						                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
						                                                    AND btype.Code = @BinType AND szmap.ItemMasterId = @ItemMasterId
					                                                    GROUP BY bin.BinId
				                                                    )
			                                                    GROUP BY bin.BinId
		                                                    ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                        )
                                                    GROUP BY bin.BinId
                                                    ORDER BY MIN(ABS(DATEDIFF(DATE_FORMAT(@Batch, '%Y-%m-%d'), DATE_FORMAT(bsum.Batch, '%Y-%m-%d')))) ASC, SUM(bsum.Count) DESC
                                                    LIMIT @SuggestionLimit
                            ";
                            // Batch is passed as read from the serial, and DATE_FORMAT turns it
                            // and each stored batch into dates. A bin whose batches differ from
                            // the incoming one by 3 and 40 days scores 3 and ranks before a bin
                            // scoring 10. If the incoming batch cannot be read as a date, every
                            // gap is NULL and the ranking rests on the stored count alone. The
                            // capacity test compares only the contents already stored with the
                            // maximums, not the size of the incoming unit.
                            resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                            {
                                BinType = binType,
                                ItemMasterId = serialDetail.ItemMasterId,
                                ItemUomId = serialDetail.ItemUomId,
                                WarehouseId = warehouseId,
                                Batch = serialDetail.Batch,
                                SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                            }).ConfigureAwait(false));

                            // Guard after the batch-matching tier. For example, if two bins
                            // matched, three slots remain for the capacity searches that follow.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 2 widens the search to any bin of the special type in
                                // mapped zones whose stored volume and weight are both below the
                                // type's maximums, whether or not it holds this item. The most
                                // filled bins come first: a bin at volume 0.8 ranks before one at
                                // 0.2. Empty bins, with 0 and 0, come last, and bin code breaks
                                // ties.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        INNER JOIN a_sku_zone_map szmap
				                                                        ON zone.ZoneId = szmap.ZoneId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND btype.Code = @BinType AND szmap.ItemMasterId = @ItemMasterId
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY CurrentVolume DESC, CurrentWeight DESC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the special type, the item for the zone mapping, the
                                // warehouse, the chosen ids and the remaining count. Because LEFT
                                // JOIN keeps bins without summary rows, empty bins of the type can
                                // also be returned here.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    BinType = binType,
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the unmapped capacity search for the special type.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 3 is tier 2 without the zone mapping. Any bin of the
                                // special type in the warehouse with room below both maximums can
                                // be suggested, most filled first. A bin left out of tier 2 only
                                // because its zone is not mapped to the item can appear here.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND btype.Code = @BinType
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY CurrentVolume DESC, CurrentWeight DESC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // ItemMasterId is bound along with the other values. The chosen-id
                                // list now carries the bins from tiers 1 and 2.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    BinType = binType,
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // From this point the unit ladder moves from the special type to bins
                            // whose type code is DEFAULT.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 4 repeats the batch-matching search of tier 1 for bins
                                // whose type code is the literal DEFAULT, in zones mapped to the
                                // item. Here the exclusion of chosen bins sits inside the capacity
                                // subquery, so those bins are dropped before the outer grouping.
                                // The limit therefore applies only to bins not yet suggested.
                                sql = @"
                                                        SELECT 
	                                                        bin.BinId AS BinId,
                                                            bin.Code AS Code,
                                                            zone.Code AS ZoneCode
                                                        FROM a_bin bin 
                                                        INNER JOIN a_zone zone
                                                            ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_bin_summary bsum
	                                                        ON bin.BinId = bsum.BinId
                                                        WHERE bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId 
	                                                        AND bin.BinId IN
                                                            (
	                                                        SELECT 
			                                                    BinId 
	                                                        FROM 
	                                                        (
			                                                    SELECT
				                                                    bsum.BinId AS BinId,
				                                                    IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
				                                                    IFNULL(btype.MaxVolume, 1) AS MaxVolume,
				                                                    IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
				                                                    IFNULL(btype.MaxWeight, 1) AS MaxWeight
			                                                    FROM a_bin bin 
			                                                    INNER JOIN a_bin_summary bsum
				                                                    ON bin.BinId = bsum.BinId
			                                                    INNER JOIN a_bin_type btype
				                                                    ON bin.BinTypeId = btype.BinTypeId
			                                                    INNER JOIN a_item_uom uom
				                                                    ON bsum.ItemUomId = uom.ItemUomId
			                                                    WHERE bsum.BinId IN 
				                                                    (
					                                                    SELECT
						                                                    bin.BinId AS BinId
					                                                    FROM a_bin bin 
					                                                    INNER JOIN a_bin_summary bsum
						                                                    ON bin.BinId = bsum.BinId
					                                                    INNER JOIN a_zone zone
						                                                    ON bin.ZoneId = zone.ZoneId
					                                                    INNER JOIN a_bin_type btype
						                                                    ON bin.BinTypeId = btype.BinTypeId
					                                                    INNER JOIN a_sku_zone_map szmap
						                                                    ON zone.ZoneId = szmap.ZoneId
					                                                    WHERE bsum.IsActive AND bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId AND bsum.Count > 0
						                                                    AND zone.WarehouseId = @WarehouseId
						                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
						                                                    AND btype.Code = 'DEFAULT' AND szmap.ItemMasterId = @ItemMasterId
					                                                    GROUP BY bin.BinId
				                                                    )
			                                                    GROUP BY bin.BinId
		                                                    ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                                AND BinId NOT IN @ExistingBinId
                                                            )
                                                        GROUP BY bin.BinId
                                                        ORDER BY MIN(ABS(DATEDIFF(DATE_FORMAT(@Batch, '%Y-%m-%d'), DATE_FORMAT(bsum.Batch, '%Y-%m-%d')))) ASC, SUM(bsum.Count) DESC
                                                        LIMIT @SuggestionLimit
                                ";

                                // Binds the item, the unit, the warehouse, the chosen ids, the
                                // batch and the remaining count. There is no @BinType, because the
                                // type is written into the SQL.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    ItemUomId = serialDetail.ItemUomId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    Batch = serialDetail.Batch,
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the DEFAULT capacity search.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 5 takes DEFAULT bins in mapped zones with room below both
                                // maximums, whether or not they hold the item. Most filled bins
                                // come first, then bin code. This mirrors tier 2 with DEFAULT in
                                // place of the special type.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        INNER JOIN a_sku_zone_map szmap
				                                                        ON zone.ZoneId = szmap.ZoneId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND btype.Code = 'DEFAULT' AND szmap.ItemMasterId = @ItemMasterId
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY CurrentVolume DESC, CurrentWeight DESC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the item for the zone mapping, the warehouse, the chosen
                                // ids and the remaining limit.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the unmapped DEFAULT batch search.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 6 is the DEFAULT batch-matching search without the zone
                                // mapping. Any DEFAULT bin in the warehouse that already holds the
                                // same item and unit and has room left qualifies, ranked by batch
                                // closeness and then by stored count. The exclusion of chosen bins
                                // is in the outer WHERE here; like the placement in tier 4, it
                                // removes them before LIMIT.
                                sql = @"
                                                        SELECT 
	                                                        bin.BinId AS BinId,
                                                            bin.Code AS Code,
                                                            zone.Code AS ZoneCode
                                                        FROM a_bin bin 
                                                        INNER JOIN a_zone zone
                                                            ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_bin_summary bsum
	                                                        ON bin.BinId = bsum.BinId
                                                        WHERE bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId 
	                                                        AND bin.BinId IN
                                                            (
	                                                        SELECT 
			                                                    BinId 
	                                                        FROM 
	                                                        (
			                                                    SELECT
				                                                    bin.BinId AS BinId,
				                                                    IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
				                                                    IFNULL(btype.MaxVolume, 1) AS MaxVolume,
				                                                    IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
				                                                    IFNULL(btype.MaxWeight, 1) AS MaxWeight
			                                                    FROM a_bin bin 
			                                                    INNER JOIN a_bin_summary bsum
				                                                    ON bsum.BinId = bin.BinId
			                                                    INNER JOIN a_bin_type btype
				                                                    ON bin.BinTypeId = btype.BinTypeId
			                                                    INNER JOIN a_item_uom uom
				                                                    ON bsum.ItemUomId = uom.ItemUomId
			                                                    WHERE bsum.BinId IN 
				                                                    (
					                                                    SELECT
						                                                    bin.BinId AS BinId
					                                                    FROM a_bin bin 
					                                                    INNER JOIN a_bin_summary bsum
						                                                    ON bin.BinId = bsum.BinId
					                                                    INNER JOIN a_zone zone
						                                                    ON bin.ZoneId = zone.ZoneId
					                                                    INNER JOIN a_bin_type btype
						                                                    ON bin.BinTypeId = btype.BinTypeId
					                                                    WHERE bsum.IsActive AND bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId AND bsum.Count > 0
						                                                    AND zone.WarehouseId = @WarehouseId
						                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
						                                                    AND btype.Code = 'DEFAULT'
					                                                    GROUP BY bin.BinId
				                                                    )
			                                                    GROUP BY bin.BinId
		                                                    ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                            ) AND bin.BinId NOT IN @ExistingBinId
                                                        GROUP BY bin.BinId
                                                        ORDER BY MIN(ABS(DATEDIFF(DATE_FORMAT(@Batch, '%Y-%m-%d'), DATE_FORMAT(bsum.Batch, '%Y-%m-%d')))) ASC, SUM(bsum.Count) DESC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the same six values as tier 4, with the chosen-id list now
                                // spanning tiers 1 to 5.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    ItemUomId = serialDetail.ItemUomId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    Batch = serialDetail.Batch,
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the last unit tier for short shelf life stock.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Last unit tier: bins in the warehouse whose type code is outside
                                // an eight-code list, which has the same codes as the nine-code
                                // list except DISPOSAL, and that have no active summary row with
                                // Count above 0. They are listed in order of code. This test reads
                                // summary rows directly instead of computing volume and weight, so
                                // a bin whose only rows are inactive or have zero count counts as
                                // empty.
                                sql = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
	                                                        bin.Code AS Code,
                                                            zone.Code AS ZoneCode
                                                        FROM a_bin bin 
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        WHERE zone.WarehouseId = @WarehouseId
	                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
	                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL')
	                                                        AND bin.BinId NOT IN @ExistingBinId
                                                            AND bin.BinId NOT IN 
                                                            (
		                                                        SELECT 
			                                                        bsummary.BinId 
		                                                        FROM a_bin_summary bsummary
		                                                        INNER JOIN a_bin bin
			                                                        ON bsummary.BinId = bin.BinId
		                                                        INNER JOIN a_zone zone
			                                                        ON bin.ZoneId = zone.ZoneId
                                                                WHERE bsummary.IsActive AND bsummary.Count > 0
			                                                        AND zone.WarehouseId = @WarehouseId
                                                            )
                                                        GROUP BY bin.BinId
                                                        ORDER BY bin.Code
                                                        LIMIT @SuggestionLimit
                                ";
                                // Only the warehouse, the chosen ids and the remaining limit are
                                // bound. Whatever this returns completes the list for this branch.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }
                        }
                    }
                    else
                    {
                        // Stock with no shelf life, or with 12 or more remaining, never considers
                        // the special types. Pallets here run five tiers and single units four,
                        // all over general bin types.
                        if (isPallet)
                        {
                            // Tier 1 for normal pallets applies the pallet-slot search to general
                            // bins, using the nine-code list, that hold the item in zones mapped
                            // to it, with the tightest fit first. As the first query of this
                            // ladder, it has no exclusion of chosen bins. For example, bins with 2
                            // and 5 free slots come back in that order.
                            sql = @"
                                                    SELECT
	                                                    BinId,
                                                        Code AS Code,
	                                                    ZoneCode AS ZoneCode
                                                    FROM
                                                    (
	                                                    SELECT 
		                                                    bin.BinId,
		                                                    bin.Code,
		                                                    zone.Code AS ZoneCode,
		                                                    IFNULL(btype.MaxPalletQty, 0) AS MaxPalletQty,
		                                                    SUM(iserial.Qty) AS PalletQty
	                                                    FROM a_item_serial iserial
	                                                    INNER JOIN a_bin bin
		                                                    ON iserial.BinId = bin.BinId
	                                                    INNER JOIN a_bin_type btype
		                                                    ON bin.BinTypeId = btype.BinTypeId
	                                                    INNER JOIN a_zone zone
		                                                    ON bin.ZoneId = zone.ZoneId
	                                                    WHERE iserial.BinId IN 
		                                                    (
			                                                    SELECT
				                                                    bin.BinId AS BinId
			                                                    FROM a_bin bin
			                                                    INNER JOIN a_bin_summary bsummary
				                                                    ON bin.BinId = bsummary.BinId
			                                                    INNER JOIN a_zone zone
				                                                    ON bin.ZoneId = zone.ZoneId
			                                                    INNER JOIN a_bin_type btype
				                                                    ON bin.BinTypeId = btype.BinTypeId
			                                                    INNER JOIN a_sku_zone_map szmap
				                                                    ON zone.ZoneId = szmap.ZoneId
			                                                    WHERE zone.WarehouseId = @WarehouseId
				                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                    AND bsummary.ItemMasterId = @ItemMasterId AND bsummary.IsActive AND bsummary.Count > 0
				                                                    AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL') 
                                                                    AND szmap.ItemMasterId = @ItemMasterId
			                                                    GROUP BY bin.BinId
		                                                    ) AND iserial.IsActive
		                                                    AND iserial.IsPallet AND iserial.HasChild
		                                                    AND NOT iserial.IsIssued AND NOT iserial.IsSold AND NOT iserial.IsDisposed
		                                                    AND NOT iserial.IsWriteOff
	                                                    GROUP BY iserial.BinId
                                                    ) AS binUtil
                                                    WHERE MaxPalletQty > PalletQty
                                                    ORDER BY (MaxPalletQty - PalletQty) ASC, Code ASC
                                                    LIMIT @SuggestionLimit
                            ";
                            // First call of this ladder, so the limit is 5 - 0 = 5. There is no
                            // @BinType, because binType is never set on this path.
                            resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                            {
                                ItemMasterId = serialDetail.ItemMasterId,
                                WarehouseId = warehouseId,
                                SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                            }).ConfigureAwait(false));

                            // Guard before the mapped empty-bin search.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 2 looks for empty bins in zones mapped to the item,
                                // excluding the eight-code list, which does not name DISPOSAL. A
                                // bin is empty when its summed volume and weight are both 0 after
                                // IFNULL, which includes bins with no summary rows at all.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
	                                                            ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        INNER JOIN a_sku_zone_map szmap
				                                                        ON zone.ZoneId = szmap.ZoneId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL')
                                                                        AND szmap.ItemMasterId = @ItemMasterId
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the item for the zone mapping, the warehouse, the chosen
                                // ids from tier 1 and the remaining limit.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the unmapped pallet-slot search.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 3 is tier 1 without the zone mapping. General-type bins
                                // anywhere in the warehouse that hold the item and have free
                                // pallet slots qualify, tightest fit first. Pallet-slot matches
                                // outside mapped zones therefore rank after the empty bins inside
                                // mapped zones from tier 2.
                                sql = @"
                                                        SELECT
	                                                        BinId,
                                                            Code AS Code,
	                                                        ZoneCode AS ZoneCode
                                                        FROM
                                                        (
	                                                        SELECT 
		                                                        bin.BinId,
		                                                        bin.Code,
		                                                        zone.Code AS ZoneCode,
		                                                        IFNULL(btype.MaxPalletQty, 0) AS MaxPalletQty,
		                                                        SUM(iserial.Qty) AS PalletQty
	                                                        FROM a_item_serial iserial
	                                                        INNER JOIN a_bin bin
		                                                        ON iserial.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        INNER JOIN a_zone zone
		                                                        ON bin.ZoneId = zone.ZoneId
	                                                        WHERE iserial.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_bin_summary bsummary
				                                                        ON bin.BinId = bsummary.BinId
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND bsummary.ItemMasterId = @ItemMasterId AND bsummary.IsActive AND bsummary.Count > 0
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL') 
			                                                        GROUP BY bin.BinId
		                                                        ) AND iserial.IsActive
		                                                        AND iserial.IsPallet AND iserial.HasChild
		                                                        AND NOT iserial.IsIssued AND NOT iserial.IsSold AND NOT iserial.IsDisposed
		                                                        AND NOT iserial.IsWriteOff
	                                                        GROUP BY iserial.BinId
                                                        ) AS binUtil
                                                        WHERE MaxPalletQty > PalletQty
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY (MaxPalletQty - PalletQty) ASC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the item, the warehouse, the chosen ids and the remaining
                                // count.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the tier based on zone summaries.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 4 takes empty general bins in zones whose zone summary has
                                // an active row for this item with Count above 0. It narrows the
                                // zones to those that already store the item, unlike the short
                                // shelf life summary tier, which accepts any item. A bin in such a
                                // zone is still returned once, because the subquery groups by bin
                                // id.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
	                                                            ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
                                                                    INNER JOIN a_zone_summary zsum
                                                                        ON zone.ZoneId = zsum.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL')
                                                                        AND zsum.ItemMasterId = @ItemMasterId AND zsum.IsActive AND zsum.Count > 0
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the item for the zone summary filter, the warehouse, the
                                // chosen ids and the remaining limit.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the final pallet fallback.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 5 accepts any empty general bin in the warehouse, excluding
                                // the eight-code list, in order of code. If it finds too few, the
                                // pallet list stays short.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL') 
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE CurrentVolume = 0 AND CurrentWeight = 0
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Only the warehouse, the chosen ids and the remaining limit are
                                // bound.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }
                        }
                        else
                        {
                            // Tier 1 for normal single units. It considers general bins, excluding
                            // the eight-code list, in zones mapped to the item that already hold
                            // active stock of the same item and unit with Count above 0. Whole-bin
                            // volume and weight must both be below the maximums. Bins are ranked
                            // by nearest batch date and then by largest stored count: gaps of 0
                            // and 7 days rank in that order, and equal gaps favour the bin holding
                            // more.
                            sql = @"
                                                    SELECT 
	                                                    bin.BinId AS BinId,
                                                        bin.Code AS Code,
                                                        zone.Code AS ZoneCode
                                                    FROM a_bin bin 
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    INNER JOIN a_bin_summary bsum
	                                                    ON bin.BinId = bsum.BinId
                                                    WHERE bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId 
	                                                    AND bin.BinId IN
                                                        (
	                                                        SELECT 
			                                                    BinId 
	                                                        FROM 
	                                                        (
			                                                    SELECT
				                                                    bsum.BinId AS BinId,
				                                                    IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
				                                                    IFNULL(btype.MaxVolume, 1) AS MaxVolume,
				                                                    IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
				                                                    IFNULL(btype.MaxWeight, 1) AS MaxWeight
			                                                    FROM a_bin bin 
			                                                    INNER JOIN a_bin_summary bsum
				                                                    ON bin.BinId = bsum.BinId
			                                                    INNER JOIN a_bin_type btype
				                                                    ON bin.BinTypeId = btype.BinTypeId
			                                                    INNER JOIN a_item_uom uom
				                                                    ON bsum.ItemUomId = uom.ItemUomId
			                                                    WHERE bsum.BinId IN 
				                                                    (
					                                                    SELECT
						                                                    bin.BinId AS BinId
					                                                    FROM a_bin bin 
					                                                    INNER JOIN a_bin_summary bsum
						                                                    ON bin.BinId = bsum.BinId
					                                                    INNER JOIN a_zone zone
						                                                    ON bin.ZoneId = zone.ZoneId
					                                                    INNER JOIN a_bin_type btype
						                                                    ON bin.BinTypeId = btype.BinTypeId
					                                                    INNER JOIN a_sku_zone_map szmap
						                                                    ON zone.ZoneId = szmap.ZoneId
					                                                    WHERE bsum.IsActive AND bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId AND bsum.Count > 0
						                                                    AND zone.WarehouseId = @WarehouseId
						                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
						                                                    AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL')
                                                                            AND szmap.ItemMasterId = @ItemMasterId
					                                                    GROUP BY bin.BinId
				                                                    )
			                                                    GROUP BY bin.BinId
		                                                    ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                        )
                                                    GROUP BY bin.BinId
                                                    ORDER BY MIN(ABS(DATEDIFF(DATE_FORMAT(@Batch, '%Y-%m-%d'), DATE_FORMAT(bsum.Batch, '%Y-%m-%d')))) ASC, SUM(bsum.Count) DESC
                                                    LIMIT @SuggestionLimit
                            ";
                            // First call of the unit ladder, so the limit is 5. Batch and
                            // ItemUomId are bound because both the outer query and the innermost
                            // query filter on them.
                            resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                            {
                                ItemMasterId = serialDetail.ItemMasterId,
                                ItemUomId = serialDetail.ItemUomId,
                                WarehouseId = warehouseId,
                                Batch = serialDetail.Batch,
                                SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                            }).ConfigureAwait(false));

                            // Guard before the mapped capacity search.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 2 takes general bins in mapped zones that have room below
                                // both maximums, whatever they hold. Most filled bins come first,
                                // then bin code, so partly used bins rank ahead of empty ones.
                                sql = @"
                                                        SELECT 
	                                                        BinId AS BinId,
	                                                        Code AS Code,
                                                            ZoneCode AS ZoneCode
                                                        FROM 
                                                        (
	                                                        SELECT
		                                                        bin.BinId AS BinId,
		                                                        bin.Code AS Code,
                                                                zone.Code AS ZoneCode,
		                                                        IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
		                                                        IFNULL(btype.MaxVolume, 1) AS MaxVolume,
		                                                        IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
		                                                        IFNULL(btype.MaxWeight, 1) AS MaxWeight
	                                                        FROM a_bin bin 
                                                            INNER JOIN a_zone zone
	                                                            ON bin.ZoneId = zone.ZoneId
	                                                        LEFT JOIN a_bin_summary bsum
		                                                        ON bsum.BinId = bin.BinId
	                                                        INNER JOIN a_bin_type btype
		                                                        ON bin.BinTypeId = btype.BinTypeId
	                                                        LEFT JOIN a_item_uom uom
		                                                        ON bsum.ItemUomId = uom.ItemUomId
	                                                        WHERE bin.BinId IN 
		                                                        (
			                                                        SELECT
				                                                        bin.BinId AS BinId
			                                                        FROM a_bin bin
			                                                        INNER JOIN a_zone zone
				                                                        ON bin.ZoneId = zone.ZoneId
			                                                        INNER JOIN a_bin_type btype
				                                                        ON bin.BinTypeId = btype.BinTypeId
			                                                        INNER JOIN a_sku_zone_map szmap
				                                                        ON zone.ZoneId = szmap.ZoneId
			                                                        WHERE zone.WarehouseId = @WarehouseId
				                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
				                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL')
                                                                        AND szmap.ItemMasterId = @ItemMasterId
			                                                        GROUP BY bin.BinId
		                                                        )
	                                                        GROUP BY bin.BinId
                                                        ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                        AND BinId NOT IN @ExistingBinId
                                                        ORDER BY CurrentVolume DESC, CurrentWeight DESC, Code ASC
                                                        LIMIT @SuggestionLimit
                                ";
                                // Binds the item for the zone mapping, the warehouse, the chosen
                                // ids and the remaining limit.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the unmapped batch search.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 3 is the batch-matching search of tier 1 without the zone
                                // mapping. Any general bin in the warehouse that holds the same
                                // item and unit and has room left qualifies. The exclusion of
                                // chosen bins is applied in the outer WHERE before LIMIT.
                                sql = @"
                                                        SELECT 
	                                                        bin.BinId AS BinId,
                                                            bin.Code AS Code,
                                                            zone.Code AS ZoneCode
                                                        FROM a_bin bin 
                                                        INNER JOIN a_zone zone
                                                            ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_bin_summary bsum
	                                                        ON bin.BinId = bsum.BinId
                                                        WHERE bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId 
	                                                        AND bin.BinId IN
                                                            (
	                                                        SELECT 
			                                                    BinId 
	                                                        FROM 
	                                                        (
			                                                    SELECT
				                                                    bin.BinId AS BinId,
				                                                    IFNULL(SUM(bsum.Count*(uom.Length/1000)*(uom.Width/1000)*(uom.Height/1000)), 0) AS CurrentVolume,
				                                                    IFNULL(btype.MaxVolume, 1) AS MaxVolume,
				                                                    IFNULL(SUM(bsum.Count*(uom.Weight)),0) AS CurrentWeight,
				                                                    IFNULL(btype.MaxWeight, 1) AS MaxWeight
			                                                    FROM a_bin bin 
			                                                    INNER JOIN a_bin_summary bsum
				                                                    ON bsum.BinId = bin.BinId
			                                                    INNER JOIN a_bin_type btype
				                                                    ON bin.BinTypeId = btype.BinTypeId
			                                                    INNER JOIN a_item_uom uom
				                                                    ON bsum.ItemUomId = uom.ItemUomId
			                                                    WHERE bsum.BinId IN 
				                                                    (
					                                                    SELECT
						                                                    bin.BinId AS BinId
					                                                    FROM a_bin bin 
					                                                    INNER JOIN a_bin_summary bsum
						                                                    ON bin.BinId = bsum.BinId
					                                                    INNER JOIN a_zone zone
						                                                    ON bin.ZoneId = zone.ZoneId
					                                                    INNER JOIN a_bin_type btype
						                                                    ON bin.BinTypeId = btype.BinTypeId
					                                                    WHERE bsum.IsActive AND bsum.ItemMasterId = @ItemMasterId AND bsum.ItemUomId = @ItemUomId AND bsum.Count > 0
						                                                    AND zone.WarehouseId = @WarehouseId
						                                                    AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging 
						                                                    AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL')
					                                                    GROUP BY bin.BinId
				                                                    )
			                                                    GROUP BY bin.BinId
		                                                    ) AS binUtil WHERE MaxVolume > CurrentVolume AND MaxWeight > CurrentWeight
                                                            ) AND bin.BinId NOT IN @ExistingBinId
                                                        GROUP BY bin.BinId
                                                        ORDER BY MIN(ABS(DATEDIFF(DATE_FORMAT(@Batch, '%Y-%m-%d'), DATE_FORMAT(bsum.Batch, '%Y-%m-%d')))) ASC, SUM(bsum.Count) DESC
                                                        LIMIT @SuggestionLimit
                                ";

                                // Binds the same values as tier 1, plus the chosen ids from tiers
                                // 1 and 2.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    ItemMasterId = serialDetail.ItemMasterId,
                                    ItemUomId = serialDetail.ItemUomId,
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    Batch = serialDetail.Batch,
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }

                            // Guard before the final empty-bin fallback.
                            if ((maxSuggestionCount - resp.Bins.Count) > 0)
                            {
                                // Tier 4 returns general bins in the warehouse, outside the
                                // eight-code list, that have no active summary row with Count
                                // above 0, in order of code. It is the same query as the last unit
                                // tier of the short shelf life branch.
                                sql = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
	                                                        bin.Code AS Code,
                                                            zone.Code AS ZoneCode
                                                        FROM a_bin bin 
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        WHERE zone.WarehouseId = @WarehouseId
	                                                        AND bin.IsActive AND NOT bin.IsReceivingStaging AND NOT bin.IsPutawayStaging AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
	                                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'SHORTSL', 'EXPIRING', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL')
	                                                        AND bin.BinId NOT IN @ExistingBinId
                                                            AND bin.BinId NOT IN 
                                                            (
		                                                        SELECT 
			                                                        bsummary.BinId 
		                                                        FROM a_bin_summary bsummary
		                                                        INNER JOIN a_bin bin
			                                                        ON bsummary.BinId = bin.BinId
		                                                        INNER JOIN a_zone zone
			                                                        ON bin.ZoneId = zone.ZoneId
                                                                WHERE bsummary.IsActive AND bsummary.Count > 0
			                                                        AND zone.WarehouseId = @WarehouseId
                                                            )
                                                        GROUP BY bin.BinId
                                                        ORDER BY bin.Code
                                                        LIMIT @SuggestionLimit
                                ";
                                // Only the warehouse, the chosen ids and the remaining limit are
                                // bound. This is the last query of the unit ladder.
                                resp.Bins.AddRange(await connection.QueryAsync<JsonBin>(sql, new
                                {
                                    WarehouseId = warehouseId,
                                    ExistingBinId = resp.Bins.Select(x => x.BinId).Append(0).ToList(),
                                    SuggestionLimit = maxSuggestionCount - resp.Bins.Count,
                                }).ConfigureAwait(false));
                            }
                        }
                    }

                    // Set once whichever ladder ran has finished, even if every tier returned no
                    // rows. A caller has to check Bins.Count to tell a found serial with no room
                    // apart from a full list of suggestions.
                    resp.Success = true;
                }
                else
                {
                    // Reached when the lookup returned null or an ItemMasterId of 0 or less. Bins
                    // is left as created, since no query ran.
                    resp.Success = false;
                    // One message covers every cause: an unknown id, an inactive serial or pallet
                    // children, a missing item master row, and a non-positive item id.
                    resp.Message = "Serial is inactive or does not exist in the system";
                }
            }

            // Returned after the using block has disposed the connection; the response holds only
            // the mapped rows and flags, not the connection.
            return resp;
        }
    }
}
