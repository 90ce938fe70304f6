/*
 * Reads picking data straight from the database with Dapper SQL over the connection of a new
 * CyrivelDataEntities context, and returns JsonSkuResponse or JsonBinResponse objects with Success
 * set once the queries finish. GetPickingDetailsAps lists the pending lines of one picking and can
 * suggest a bin per line. That bin comes either from stocked non-staging bins ordered by batch or
 * from the warehouse's ECOMM bin, which also brings its available and reserved quantities.
 * GetPickingBinSuggestionAps lists candidate bins for one item and UOM. GetUnpickDetailsAps and
 * CheckPickingEpcAps map each row into a JsonSKU plus one JsonOrderSerial, then merge rows per
 * item and UOM. The methods share no state, and each opens and disposes its own connection.
 */
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using JsonDataClass.Standard;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        public static async Task<JsonSkuResponse> GetPickingDetailsAps(ulong orderId, bool enablePickingbinSuggestion = false, bool isEcomm = false)
        {
            var resp = new JsonSkuResponse();

            // The connection comes from a fresh entity context. Dapper opens it for each query if
            // it is closed, and the using block disposes it when the method ends.
            using (var connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                // Only lines with something left to pick come back: Qty 10 with PickedQty 4 gives
                // PendingQty 6, while Qty 5 with PickedQty 5 is dropped. The barcode map is a LEFT
                // JOIN, so Barcode is null when none is mapped, and a SKU/UOM with several
                // barcodes yields one row per barcode. BinCode starts as a '-' placeholder that
                // later steps overwrite only when a suggestion is found. WarehouseId comes from
                // the picking header, so every row carries the same value.
                const string orderDetailsQuery = @"
                                SELECT 
	                                sku.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc,
	                                uom.ItemUomId AS ItemUomId, 
	                                uom.Code AS ItemUomCode, 
                                    smap.Barcode AS Barcode,
	                                pckdetail.Qty - pckdetail.PickedQty AS PendingQty,
	                                pckdetail.PickingDetailId AS DetailId,
                                    pck.WarehouseId AS WarehouseId,
                                    '-' AS BinCode,
                                    pck.Remark AS Remark
                                FROM a_picking_detail pckdetail 
                                INNER JOIN a_picking pck
                                    ON pckdetail.PickingId = pck.PickingId
                                INNER JOIN a_order rsv
                                    ON pck.OrderId = rsv.OrderId
                                INNER JOIN a_order_detail rsvdetail 
	                                ON rsvdetail.OrderDetailId = pckdetail.OrderDetailId
                                INNER JOIN a_item_master sku 
	                                ON sku.ItemMasterId = rsvdetail.ItemMasterId
                                INNER JOIN a_item_uom uom 
	                                ON uom.ItemUomId = rsvdetail.ItemUomId
                                LEFT JOIN a_sku_barcode_map smap
	                                ON sku.ItemMasterId = smap.ItemMasterId AND uom.ItemUomId = smap.ItemUomId
                                WHERE 
	                                pckdetail.IsActive 
                                    AND pckdetail.Qty > 0
                                    AND pckdetail.Qty > pckdetail.PickedQty
	                                AND rsvdetail.IsActive 
                                    AND pckdetail.PickingId = @OrderId
                                ORDER BY sku.Code
                ";

                // Materialised into a list because Details is enumerated several times below and
                // its items are updated in place.
                resp.Details = (await connection.QueryAsync<JsonSKU>(orderDetailsQuery, new { OrderId = orderId }).ConfigureAwait(false)).ToList();

                // The Any() check also keeps the First() calls below from throwing on an empty
                // list.
                if (enablePickingbinSuggestion && resp.Details.Any())
                {
                    // The non-ecomm query returns stocked bin summaries in the picking's warehouse
                    // for the listed items and UOMs. It excludes staging bins and the listed
                    // special bin types. It also keeps only rows whose batch appears, as a
                    // non-null batch, in a stocked non-staging bin of that warehouse for those
                    // items. A row with a null batch never passes that IN test, so stock without a
                    // batch is never suggested here. Results are sorted by Batch.
                    if (!isEcomm)
                    {
                        //meaning for normal picking
                        const string binSuggestionQuery = @"
                                                SELECT
	                                                bsummary.ItemMasterId AS ItemMasterId,
                                                    bsummary.ItemUomId AS ItemUomId,
	                                                bsummary.BinId AS BinId,
                                                    bin.Code AS BinCode,
                                                    zone.Code AS ZoneCode
                                                FROM a_bin_summary bsummary
                                                INNER JOIN a_bin bin
	                                                ON bsummary.BinId = bin.BinId
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE bsummary.IsActive AND bsummary.Count > 0
	                                                AND bsummary.ItemMasterId IN @ItemMasterId 
                                                    AND bsummary.ItemUomId IN @ItemUomId 
                                                    AND bsummary.Batch IN 
                                                    (
		                                                SELECT 
			                                                bsummary.Batch
		                                                FROM a_bin_summary bsummary
		                                                INNER JOIN a_bin bin
			                                                ON bsummary.BinId = bin.BinId
		                                                INNER JOIN a_zone zone
			                                                ON bin.ZoneId = zone.ZoneId
		                                                WHERE bsummary.IsActive 
			                                                AND bsummary.Count > 0
                                                            AND bsummary.ItemMasterId IN @ItemMasterId
			                                                AND bsummary.ItemUomId IN @ItemUomId 
			                                                AND bsummary.Batch IS NOT NULL
                                                            AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
			                                                AND zone.WarehouseId = @WarehouseId 
		                                                GROUP BY bsummary.ItemMasterId, bsummary.ItemUomId, bsummary.Batch
                                                    )
	                                                AND bin.IsActive AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
	                                                AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL')
                                                    AND zone.WarehouseId = @WarehouseId 
                                                ORDER BY bsummary.Batch
                        ";

                        // Dapper expands each enumerable into an IN list. Item and UOM ids are
                        // sent as two separate lists, so a row can pair an item with a UOM that
                        // belongs to another line. The match on both ids in the loop below
                        // discards such rows. WarehouseId is read from the first line, which holds
                        // for all lines because they share one picking.
                        var binSuggestions = await connection
                            .QueryAsync<JsonSKU>(binSuggestionQuery, new
                            {
                                ItemMasterId = resp.Details.Select(x => x.ItemMasterId),
                                ItemUomId = resp.Details.Select(x => x.ItemUomId),
                                WarehouseId = resp.Details.First().WarehouseId,
                            }).ConfigureAwait(false);

                        // Lines with no matching summary keep BinCode '-' and their default BinId
                        // and ZoneCode.
                        foreach (var detail in resp.Details)
                        {
                            // FirstOrDefault relies on the Batch ordering of the query. If a
                            // line's stock sits in batches that sort as B1 then B2, the bin
                            // holding B1 is chosen. A match needs both ItemMasterId and ItemUomId
                            // to agree.
                            var binSuggestion = binSuggestions.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId && x.ItemUomId == detail.ItemUomId);

                            if (binSuggestion != null)
                            {
                                detail.BinId = binSuggestion.BinId;
                                detail.BinCode = binSuggestion.BinCode;
                                detail.ZoneCode = binSuggestion.ZoneCode;
                            }
                        }
                    }
                    else
                    {
                        // For ecomm picking, one ECOMM bin of the warehouse is assigned to every
                        // line, whatever the item stock. The query has no ORDER BY, so when
                        // several active ECOMM bins exist, the row used is whichever the database
                        // returns first.
                        const string binSuggestionQuery = @"
                                                SELECT 
	                                                bin.BinId AS BinId,
                                                    bin.Code AS BinCode,
                                                    zone.Code AS ZoneCode
                                                FROM a_bin bin
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                WHERE zone.WarehouseId = @WarehouseId AND btype.Code = 'ECOMM'
                                                    AND bin.IsActive AND zone.IsActive
                        ";

                        // QueryFirstOrDefaultAsync returns null when the warehouse has no active
                        // ECOMM bin, and then every line keeps its '-' placeholder.
                        var binSuggestion = await connection
                            .QueryFirstOrDefaultAsync<JsonSKU>(binSuggestionQuery, new
                            {
                                WarehouseId = resp.Details.First().WarehouseId
                            }).ConfigureAwait(false);

                        if (binSuggestion != null)
                        {
                            foreach (var detail in resp.Details)
                            {
                                detail.BinId = binSuggestion.BinId;
                                detail.BinCode = binSuggestion.BinCode;
                                detail.ZoneCode = binSuggestion.ZoneCode;
                            }

                            // Quantities are looked up only for a positive bin id. Otherwise the
                            // lines keep the bin fields just copied but get no AvailQty or
                            // ReservedQty.
                            if (binSuggestion.BinId > 0)
                            {
                                // Sums the Count of all active summaries in the ECOMM bin per
                                // item, across every UOM and batch of that item. IFNULL turns a
                                // null sum into 0.
                                const string getAvailableQtyQuery = @"
                                                        SELECT
	                                                        ItemMasterId,
                                                            IFNULL(SUM(Count), 0) AS AvailQty
                                                        FROM a_bin_summary
                                                        WHERE BinId = @BinId AND ItemMasterId IN @ItemMasterId AND IsActive
                                                        GROUP BY ItemMasterId
                                ";

                                var availQtyList = await connection
                                    .QueryAsync<JsonSKU>(getAvailableQtyQuery, new
                                    {
                                        BinId = binSuggestion.BinId,
                                        ItemMasterId = resp.Details.Select(x => x.ItemMasterId)
                                    }).ConfigureAwait(false);

                                // Sums picking-serial quantities per item for serials sitting in
                                // the ECOMM bin that are reserved, have no batch, and are picked
                                // but not yet issued. An item with no such serial returns no row.
                                const string getReservedQtyQuery = @"
                                                            SELECT
	                                                            iserial.ItemMasterId AS ItemMasterId,
                                                                SUM(pserial.Qty) AS ReservedQty
                                                            FROM a_picking_serial pserial
                                                            INNER JOIN a_item_serial iserial
	                                                            ON pserial.ItemSerialId = iserial.ItemSerialId
                                                            WHERE iserial.ItemMasterId IN @ItemMasterId AND iserial.BinId = @BinId 
	                                                            AND iserial.Batch IS NULL AND iserial.ReservedFlag AND iserial.IsActive
                                                                AND pserial.IsActive AND pserial.IsPicked AND NOT pserial.IsIssued
                                                            GROUP BY iserial.ItemMasterId
                                ";

                                var reservedQtyList = await connection
                                    .QueryAsync<JsonSKU>(getReservedQtyQuery, new
                                    {
                                        BinId = binSuggestion.BinId,
                                        ItemMasterId = resp.Details.Select(x => x.ItemMasterId)
                                    }).ConfigureAwait(false);

                                // Both lookups match on ItemMasterId only, so lines for the same
                                // item under different UOMs receive the same AvailQty and
                                // ReservedQty. Items missing from a result keep the default value
                                // of that field. Example: 12 counted in the bin and 5 picked but
                                // not issued give AvailQty 12 and ReservedQty 5 to every line of
                                // that item.
                                foreach (var detail in resp.Details)
                                {
                                    var availQty = availQtyList.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId);

                                    if (availQty != null)
                                    {
                                        detail.AvailQty = availQty.AvailQty;
                                    }

                                    var reservedQty = reservedQtyList.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId);

                                    if (reservedQty != null)
                                    {
                                        detail.ReservedQty = reservedQty.ReservedQty;
                                    }
                                }
                            }
                        }
                    }
                }

                // Success is set whenever the queries complete, including when no pending line was
                // found.
                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Lists the bins that could supply one item in one UOM within a warehouse and returns them
        /// in Bins. It applies the same stock, staging and bin-type exclusions as the non-ecomm
        /// suggestion in GetPickingDetailsAps, but without the batch restriction.
        /// </summary>
        public static async Task<JsonBinResponse> GetPickingBinSuggestionAps(ulong itemMasterId, ulong itemUomId, int warehouseId)
        {
            var resp = new JsonBinResponse();

            using (var connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                // Grouping by BinId collapses a bin's batch summaries into one row. MIN(Batch)
                // then orders bins by the earliest batch they hold, so a bin holding batches B2
                // and B5 sorts before a bin holding only B3.
                const string binQuery = @"
                                        SELECT
	                                        bsummary.BinId AS BinId,
                                            bin.Code AS Code,
	                                        zone.Code AS ZoneCode
                                        FROM a_bin_summary bsummary
                                        INNER JOIN a_bin bin
	                                        ON bsummary.BinId = bin.BinId
                                        INNER JOIN a_bin_type btype
	                                        ON bin.BinTypeId = btype.BinTypeId
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        WHERE bsummary.IsActive AND bsummary.Count > 0
	                                        AND bsummary.ItemMasterId = @ItemMasterId 
                                            AND bsummary.ItemUomId = @ItemUomId 
	                                        AND bin.IsActive AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
	                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL')
                                            AND zone.WarehouseId = @WarehouseId 
                                        GROUP BY bsummary.BinId
                                        ORDER BY MIN(bsummary.Batch)
                ";

                // An empty list with Success true means no stocked bin qualifies.
                resp.Bins = (await connection.QueryAsync<JsonBin>(binQuery, new
                {
                    ItemMasterId = itemMasterId,
                    ItemUomId = itemUomId,
                    WarehouseId = warehouseId
                }).ConfigureAwait(false)).ToList();

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Lists the serials packed under one pallet serial that are still tied to an active
        /// picking not yet issued as a delivery order. The result is grouped per item and UOM, with
        /// the matching serials attached to each group.
        /// </summary>
        public static async Task<JsonSkuResponse> GetUnpickDetailsAps(ulong palletSerialId)
        {
            var resp = new JsonSkuResponse();

            using (var connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                // Rows are child serials whose ParentSerialId is the given pallet, so the pallet
                // serial itself is not returned. Column order matters for the split below. Columns
                // before ItemSerialId fill the JsonSKU, and columns from ItemSerialId onward fill
                // the JsonOrderSerial. That is why ItemMasterId and ItemUomId are selected a
                // second time, and why pck.PickingId, aliased OrderId, lands on the serial side.
                const string getPalletDetailsQuery = @"
                                SELECT
	                                iserial.ItemMasterId AS ItemMasterId,
                                    sku.Code AS ItemMasterCode,
                                    iserial.ItemUomId AS ItemUomId,
                                    uom.Code AS ItemUomCode,
	                                iserial.ItemSerialId AS ItemSerialId,
                                    pserial.PickingSerialId AS PickingSerialId,
                                    iserial.Serial AS Serial,
                                    iserial.EncodedEPC AS EPC,
                                    iserial.ItemMasterId AS ItemMasterId,
                                    iserial.ItemUomId AS ItemUomId,
                                    iserial.Qty AS BaseQty,
                                    pdtl.PickingDetailId AS DetailId,
	                                pck.PickingId AS OrderId,
                                    pck.RefNo AS OrderNo,
                                    sku.Code AS Remark
                                FROM a_item_serial iserial
                                INNER JOIN a_item_master sku
                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                INNER JOIN a_item_uom uom
                                    ON iserial.ItemUomId = uom.ItemUomId
                                INNER JOIN a_picking_serial pserial
	                                ON iserial.ItemSerialId = pserial.ItemSerialId
                                INNER JOIN a_picking_detail pdtl
	                                ON pserial.PickingDetailId = pdtl.PickingDetailId
                                INNER JOIN a_picking pck
	                                ON pdtl.PickingId = pck.PickingId
                                WHERE iserial.ParentSerialId = @ParentSerialId AND iserial.IsActive
	                                AND pserial.IsActive AND pdtl.IsActive 
                                    AND pck.IsActive AND NOT pck.IsIssuedDO
                ";

                // The map function gives each row's JsonSKU a new list holding exactly that row's
                // JsonOrderSerial, and the grouping below depends on this one-element list.
                var unpickDetails = await connection
                .QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(getPalletDetailsQuery,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    }, new { ParentSerialId = palletSerialId }, splitOn: "ItemSerialId").ConfigureAwait(false);

                // With no rows, Details is not assigned and keeps the response's default value
                // instead of an empty list.
                if (unpickDetails.Any())
                {
                    // Rows are merged per item and UOM pair: the first row's JsonSKU is kept and
                    // receives the serials of every row in its group. Example: three child serials
                    // of item 7 UOM 1 and one of item 9 UOM 2 give two details holding three and
                    // one serials. Single() needs exactly one element per list, which the map
                    // function above guarantees.
                    resp.Details = unpickDetails.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId }).Select(detailGroup =>
                    {
                        var detail = detailGroup.First();

                        detail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                        return detail;
                    }).ToList();
                }

                resp.Success = true;
            }

            return resp;
        }

        /// <summary>
        /// Looks up scanned EPCs and returns the matching active serials per item and UOM, with
        /// their bin, warehouse, status flags and any linked picking, adjustment or misc document.
        /// IsPendingAdj is true for a serial in disposal or write-off transit, or with an open
        /// adjustment serial, even when that adjustment's header is cancelled and so supplies no
        /// RefNo. Remark2 takes the adjustment RefNo first, then the misc RefNo, then '-'.
        /// </summary>
        public static async Task<JsonSkuResponse> CheckPickingEpcAps(List<string> epcList)
        {
            var resp = new JsonSkuResponse();

            using (var connection = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                // Item master and UOM are LEFT JOINs, but bin, zone and warehouse are INNER JOINs,
                // so a serial without a resolvable bin is not returned. EPCs with no active serial
                // simply yield no row, so the caller must compare the result with the list it
                // sent. The LEFT JOINs to picking, adjustment and misc records can return one
                // serial more than once when several active records link to it. Filters on those
                // documents sit in the ON clauses, so an inactive picking leaves the serial row in
                // place with null document fields.
                const string searchQuery = @"
                                SELECT
	                                sku.ItemMasterId AS ItemMasterId, 
	                                sku.Code AS ItemMasterCode, 
	                                sku.Description AS ItemMasterDesc,
	                                uom.ItemUomId AS ItemUomId,
	                                uom.Code AS ItemUomCode,
                                    uom.Multiplier AS Multiplier,
                                    iserial.ItemSerialId AS ItemSerialId,
	                                iserial.Serial AS Serial,
	                                iserial.EncodedEPC AS EPC,
                                    iserial.BinId AS BinId,
                                    iserial.Batch AS Batch,
	                                iserial.Qty AS BaseQty,
	                                sku.Code AS Remark,
                                    true AS IsScan,
	                                iserial.IsReceived AS IsReceived,
                                    iserial.IsPicked AS IsPicked,
                                    iserial.IsTransferTransit AS IsTransferTransit,
                                    iserial.IsIssued AS IsIssued,
                                    iserial.IsSold AS IsSold,
                                    iserial.IsMissing AS IsMissing,
                                    (iserial.IsDisposalTransit OR iserial.IsWriteOffTransit OR (aserial.AdjustmentSerialId IS NOT NULL)) AS IsPendingAdj,
                                    IFNULL(iserial.ReservedFlag2, false) AS IsPendingSorting,
                                    iserial.IsPallet AS IsPallet,
                                    zone.WarehouseId AS WarehouseId,
                                    warehouse.Code AS WarehouseCode,
                                    warehouse.EntityId AS EntityId,
                                    pord.PickingId AS OrderId,
                                    pord.RefNo AS OrderNo,
                                    IFNULL(adj.RefNo, IFNULL(misc.RefNo, '-')) AS Remark2
                                FROM a_item_serial iserial
                                LEFT JOIN a_item_master sku 
                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                LEFT JOIN a_item_uom uom 
                                    ON iserial.ItemUomId = uom.ItemUomId
                                INNER JOIN a_bin bin
	                                ON iserial.BinId = bin.BinId
                                INNER JOIN a_zone zone
	                                ON bin.ZoneId = zone.ZoneId
                                INNER JOIN a_warehouse warehouse
                                    ON zone.WarehouseId = warehouse.WarehouseId
                                LEFT JOIN a_picking_serial pserial
                                    ON iserial.ItemSerialId = pserial.ItemSerialId
                                    AND pserial.IsActive
                                LEFT JOIN a_picking_detail pdtl
                                    ON pserial.PickingDetailId = pdtl.PickingDetailId
                                LEFT JOIN a_picking pord
                                    ON pdtl.PickingId = pord.PickingId 
                                    AND pord.IsActive
                                LEFT JOIN a_adjustment_serial aserial
	                                ON iserial.ItemSerialId = aserial.ItemSerialId
                                    AND aserial.IsActive AND NOT aserial.IsApproved AND NOT aserial.IsRejected AND NOT aserial.IsCompleted
                                LEFT JOIN a_adjustment adj 
	                                ON aserial.AdjustmentId = adj.AdjustmentId
	                                AND adj.IsActive AND NOT adj.IsCancelled
                                LEFT JOIN a_misc_serial mserial
                                    ON iserial.ItemSerialId = mserial.ItemSerialId AND mserial.IsActive AND NOT mserial.IsSynced
                                LEFT JOIN a_misc_detail mdtl
                                    ON mserial.MiscDetailId = mdtl.MiscDetailId AND mdtl.IsActive
                                LEFT JOIN a_misc misc
                                    ON mdtl.MiscId = misc.MiscId AND misc.IsActive AND NOT misc.IsClosed 
                                    AND NOT misc.IsCancelled AND NOT misc.IsSynced
                                WHERE iserial.EncodedEPC IN @Epc AND iserial.IsActive
                ";

                // splitOn ItemSerialId sends the item and UOM columns up to Multiplier to the
                // JsonSKU. All later columns, including Remark, Remark2, the status flags and the
                // order fields, go to the JsonOrderSerial, which is wrapped in a one-element list
                // as in GetUnpickDetailsAps.
                resp.Details = (await connection
                    .QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(searchQuery,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);

                        return orderDetail;
                    },
                    new
                    {
                        Epc = epcList
                    }, splitOn: "ItemSerialId").ConfigureAwait(false))
                .GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId })
                .Select(detailGroup =>
                {
                    // The first row of each item and UOM group stands for the group and collects
                    // every row's serial. Example: EPCs of two serials of item 3 UOM 1 and one
                    // serial of item 4 UOM 1 produce two details holding two and one serials.
                    var detail = detailGroup.First();

                    detail.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();

                    return detail;
                })
                .ToList();

                // Success is true even when no EPC matched, in which case Details is an empty
                // list.
                resp.Success = true;
            }

            return resp;
        }
    }
}
