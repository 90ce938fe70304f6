/*
 * Reads receiving orders, their detail lines and their serials from the database with Dapper, for
 * the receiving and put-away screens and the receiving report. Each method takes the connection
 * from a new CyrivelDataEntities context, builds a SQL string, and runs one query inside a using
 * block, so the connection is disposed when the method returns. Comma-separated id or type strings
 * from the caller are split into lists, which Dapper expands into the SQL `in` clauses.
 * Multi-mapping queries attach item master, unit of measure, brand and barcode rows to each
 * result, and detail queries then pass through MergeBarcodeMaps to return one object per detail
 * line.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using JsonDataClass;
using System.Data.Entity;
using Dapper;
using Cyrivel.Data;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns every receiving header whose warehouse and status columns equal the given values
        /// exactly; no paging and no ordering are applied.
        /// </summary>
        public static List<a_receiving> GetOrders(
            bool warehouseid,
            bool isreceived,
            bool isactive,
            bool iscancelled,
            bool isputaway,
            bool isdiscrepancy,
            bool isclosed,
            bool isprinted)
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    var sql = @"";

                    // The condition lines are appended in order, each ending in a space so that
                    // the next `and` does not run into the previous token.
                    sql += "select * from a_receiving where warehouseid = @warehouseid ";
                    sql += "and isreceived = @isreceived and iscancelled = @iscancelled ";
                    sql += "and isactive = @isactive and isdiscrepancy = @isdiscrepancy ";
                    sql += "and isclosed = @isclosed and isprinted = @isprinted";

                    return conn.Query<a_receiving>(sql,
                        new
                        {
                            warehouseid,
                            isreceived,
                            iscancelled,
                            isactive,
                            isputaway,
                            isdiscrepancy,
                            isclosed,
                            isprinted,
                        })
                        .ToList();
                }
            }
            /// <summary>
            /// Returns headers for one of two workflows. With IsReceiving set it returns orders not
            /// yet received, put away or cancelled, optionally paged. Otherwise it returns orders
            /// that still have received stock waiting for put-away. lastOrderId and orderPerLoad
            /// let the caller load results in batches.
            /// </summary>
            public static List<a_receiving> GetReceivingOrders(int warehouseId, bool IsReceiving, string type, int lastOrderId, int orderPerLoad, bool isactive = true, string filter = null, bool iscancelled = false)
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    var sql = @"";

                    List<a_receiving> models = null;

                    // Only this branch reads type, lastOrderId, orderPerLoad and filter; the
                    // put-away branch below uses only warehouseId and isactive.
                    if (IsReceiving)
                    {
                        // Paged mode: only rows with receivingid above lastOrderId are returned,
                        // at most orderPerLoad of them, so a caller passes the last id it received
                        // to get the next batch.
                        if (orderPerLoad > 0)
                        {
                            // The inner join to the detail table leaves out orders with no detail
                            // lines, and distinct returns each header once.
                            sql += "select distinct a.* from a_receiving a ";
                            sql += "inner join a_receiving_detail b on a.receivingid = b.receivingid ";
                            sql += "where warehouseid = @warehouseid and !isputaway and !iscancelled and !isreceived ";
                            sql += "and doctype in @type and a.isactive = @isactive and a.receivingid > @lastOrderId and iscancelled = @iscancelled ";
                            // The like pattern wraps the filter in wildcards, so a filter of 123
                            // matches any reference number containing 123. The clause is added
                            // only for a non-empty filter, the same test that picks the parameter
                            // set below.
                            if (!string.IsNullOrEmpty(filter)) { sql += "and ReceivingRefNo like concat('%', @filter, '%') "; }
                            sql += "order by a.CreatedDate ASC ";
                            sql += "limit @orderPerLoad";

                            if (!string.IsNullOrEmpty(filter))
                            {
                                // The type string is split on commas, so "A,B" becomes a list of
                                // "A" and "B", and Dapper expands that list into the `doctype in`
                                // clause.
                                models = conn.Query<a_receiving>(sql, new { warehouseId, type = type.Split(',').ToList(), isactive, lastOrderId, filter, orderPerLoad, iscancelled }).ToList();
                            }
                            else
                            {
                                models = conn.Query<a_receiving>(sql, new { warehouseId, type = type.Split(',').ToList(), isactive, lastOrderId, orderPerLoad, iscancelled }).ToList();
                            }
                        }
                        else
                        {
                            // Unpaged mode has no join and no limit. It returns every matching
                            // order after lastOrderId, including orders without detail lines,
                            // ordered by creation date.
                            sql += "select a.* from a_receiving a ";
                            sql += "where warehouseid = @warehouseid and !isputaway and !iscancelled and !isreceived ";
                            sql += "and doctype in @type and a.isactive = @isactive and a.receivingid > @lastOrderId ";
                            sql += "order by a.CreatedDate ASC ";

                            models = conn.Query<a_receiving>(sql, new { warehouseId, type = type.Split(',').ToList(), isactive, lastOrderId }).ToList();
                        }
                    }
                    else
                    {
                        // Put-away mode. The join keeps an order when at least one detail line has
                        // more received than put away; distinct returns that order once even when
                        // several lines qualify.
                        sql += "select distinct a.* from a_receiving a ";
                        sql += "inner join a_receiving_detail b on a.receivingid = b.receivingid ";
                        // Example: a line with receivedqty 5 and putawayqty 3 leaves 2 units to
                        // put away, so its order is listed. With 5 and 5 the line does not
                        // qualify.
                        sql += "where a.warehouseid = @warehouseid and !a.isputaway and !a.iscancelled and a.isactive = @isactive and b.receivedqty - b.putawayqty > 0";

                        models = conn.Query<a_receiving>(sql, new { warehouseId, isactive }).ToList();
                    }
                    return models;
                }
            }

            /// <summary>
            /// Used in Receiving Report
            /// </summary>
            public static List<a_receiving_detail> GetReceivingOrderDetails(JsonOrderQuery query, bool isactiveOrder = true, bool isactiveDetail = true, bool iscancelled = false, bool isreceiving = false, bool isunpair = false)
            {
                // query.Orders is a comma-separated list of receiving ids, and int.Parse throws a
                // FormatException for an empty or non-numeric entry such as the middle of "3,,5".
                // isreceiving and isunpair are not read by the query.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // The left join to a_sku_barcode_map returns one row per barcode mapping of
                    // the item, so a detail line repeats once per mapping, or appears once with no
                    // mapping. The last condition keeps only lines with quantity still to receive:
                    // qty 10 with receivedqty 4 is kept, qty 10 with receivedqty 10 is not.
                    var sql = @"
                                SELECT 
                                    a.*, c.*, d.*, e.*
                                FROM
                                    a_receiving_detail a
                                        INNER JOIN
                                    a_receiving b ON a.ReceivingId = b.ReceivingId
                                        INNER JOIN
                                    a_item_master c ON a.itemmasterid = c.itemmasterid
                                        INNER JOIN
                                    a_item_uom d ON a.itemuomid = d.itemuomid
                                        LEFT JOIN
                                    a_sku_barcode_map e ON e.ItemMasterId = c.ItemMasterId
                                WHERE
                                    b.receivingid IN @orderid
                                        AND b.isactive = @isactiveOrder
                                        AND b.iscancelled = @iscancelled
                                        AND a.isactive = @isactiveDetail
                                        AND (a.qty - a.receivedqty) > 0
                            ";

                    // Dapper splits each row at the splitOn columns into a detail, item master,
                    // unit and barcode map. The lambda attaches them to the detail, then rows are
                    // grouped by ReceivingDetailId and merged, so a line whose item has three
                    // barcodes comes back as one detail holding all three maps.
                    return conn.Query<a_receiving_detail, a_item_master, a_item_uom, a_sku_barcode_map, a_receiving_detail>(sql,
                                (header, itemmaster, itemuom, skumap) =>
                                {
                                    // A null map comes from the left join finding no barcode row,
                                    // and it is not added.
                                    if (skumap != null)
                                    {
                                        itemmaster.a_sku_barcode_map.Add(skumap);
                                    }

                                    header.a_item_master = itemmaster;
                                    header.a_item_uom = itemuom;
                                    return header;
                                },
                                splitOn: "ItemMasterId, ItemUomId, SkuBarcodeMapId",
                                param: new
                                {
                                    orderid = query.Orders.Split(',').Select(int.Parse).ToList(),
                                    isactiveOrder,
                                    iscancelled,
                                    isactiveDetail
                                }
                                ).ToList()
                                .GroupBy(x => x.ReceivingDetailId)
                                .Select(g => MergeBarcodeMaps(g))
                                .ToList();
                }
            }

            /// <summary>
            /// Used in Receiving Report
            /// </summary>
            public static List<a_receiving_detail> GetReceivingOrderDetails_Lannedor(JsonOrderQuery query, bool isactiveOrder = true, bool isactiveDetail = true, bool iscancelled = false, bool isreceiving = false, bool isunpair = false)
            {
                // Same query, mapping and merge as GetReceivingOrderDetails, with one difference:
                // there is no check on quantity still to receive, so fully received lines are
                // returned as well.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    var sql = @"";

                    sql += "select a.*, c.*, d.*, e.* from a_receiving_detail a ";
                    sql += "inner join a_receiving b on a.ReceivingId = b.ReceivingId ";
                    sql += "inner join a_item_master c on a.itemmasterid = c.itemmasterid ";
                    sql += "inner join a_item_uom d on a.itemuomid = d.itemuomid ";
                    sql += "left join a_sku_barcode_map e on e.ItemMasterId = c.ItemMasterId ";
                    // Only the order ids and the active and cancelled flags limit the result here.
                    sql += "where b.receivingid in @orderid and b.isactive = @isactiveOrder and b.iscancelled = @iscancelled ";
                    sql += "and a.isactive = @isactiveDetail";

                    return conn.Query<a_receiving_detail, a_item_master, a_item_uom, a_sku_barcode_map, a_receiving_detail>(sql,
                                (header, itemmaster, itemuom, skumap) =>
                                {
                                    if (skumap != null)
                                    {
                                        itemmaster.a_sku_barcode_map.Add(skumap);
                                    }

                                    header.a_item_master = itemmaster;
                                    header.a_item_uom = itemuom;
                                    return header;
                                },
                                splitOn: "ItemMasterId, ItemUomId, SkuBarcodeMapId",
                                param: new
                                {
                                    orderid = query.Orders.Split(',').Select(int.Parse).ToList(),
                                    isactiveOrder,
                                    iscancelled,
                                    isactiveDetail
                                }
                                ).ToList()
                                .GroupBy(x => x.ReceivingDetailId)
                                .Select(g => MergeBarcodeMaps(g))
                                .ToList();
                }
            }

            /// <summary>
            /// Used in Receiving Report
            /// </summary>
            public static List<a_receiving_serial> GetReceivingOrderSerialsByDetail(JsonOrderQuery query, bool isactive = true)
            {
                // query.Details is a comma-separated list of detail ids, parsed with int.Parse.
                // The received and put-away states come from query.IsReceived and query.IsPutaway
                // and must match exactly.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    var sql = @"";

                    sql += "select * from a_receiving_serial a ";
                    sql += "inner join a_receiving_detail b on a.receivingdetailid = b.receivingdetailid ";
                    sql += "inner join a_item_serial c on a.itemserialid = c.itemserialid ";
                    sql += "inner join a_item_master d on c.itemmasterid = d.itemmasterid ";
                    sql += "inner join a_item_uom e on c.itemuomid = e.itemuomid ";
                    // select * returns the columns of the five tables in join order, and the
                    // splitOn list below depends on that order to cut each row into its five
                    // objects.
                    sql += "where b.receivingdetailid in @detailid ";
                    sql += "and a.isactive = @isactive and a.isreceived = @isreceived and a.isputaway = @isputaway ";
                    // Serials in any disposal or write-off state, including ones still in transit
                    // to that state, are left out.
                    sql += "and not c.IsDisposalTransit and not c.IsDisposed and not c.IsWriteOffTransit and not c.IsWriteOff";

                    // There is no grouping here: each serial row is one result, with its detail
                    // and its item serial attached, and the item master and unit hung off the item
                    // serial.
                    return conn.Query<a_receiving_serial, a_receiving_detail, a_item_serial, a_item_master, a_item_uom, a_receiving_serial>(sql,
                        (header, detail, itemserial, itemmaster, itemuom) =>
                        {
                            header.a_item_serial = itemserial;
                            header.a_receiving_detail = detail;
                            itemserial.a_item_master = itemmaster;
                            itemserial.a_item_uom = itemuom;

                            return header;
                        },
                        splitOn: "ReceivingDetailId, ItemSerialId, ItemMasterId, ItemUomId",
                        param: new
                        {
                            detailid = query.Details.Split(',').Select(int.Parse).ToList(),
                            isactive,
                            isreceived = query.IsReceived,
                            isputaway = query.IsPutaway
                        }).ToList();
                }
            }

            /// <summary>
            /// Used in Receiving Report
            /// </summary>
            public static List<a_receiving_serial> GetReceivingOrderSerials(JsonOrderQuery query, bool isactive = true)
            {
                // Like GetReceivingOrderSerialsByDetail, but it selects by receiving order ids,
                // also loads the item brand, and does not filter out disposed or written-off
                // serials.
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    var sql = @"";

                    // The select order a, b, c, z, d, e must match the type order of the multi-map
                    // call and the splitOn list. Table f is joined only to filter by order and is
                    // not selected.
                    sql += "select a.*, b.*, c.*, z.*, d.*, e.* from a_receiving_serial a ";
                    sql += "inner join a_item_serial b on a.ItemSerialId = b.ItemSerialId ";
                    sql += "inner join a_item_master c on b.itemmasterid = c.itemmasterid ";
                    // Because this is an inner join, a serial whose item has no matching brand row
                    // is not returned.
                    sql += "inner join a_item_brand z on c.ItemBrandId = z.ItemBrandId ";
                    sql += "inner join a_item_uom d on b.itemuomid = d.itemuomid ";
                    sql += "inner join a_receiving_detail e on a.receivingdetailid = e.receivingdetailid ";
                    sql += "inner join a_receiving f on e.receivingid = f.receivingid ";
                    sql += "where f.receivingid in @orderid ";
                    sql += "and a.isactive = @isactive and a.isreceived = @isreceived and a.isputaway = @isputaway";

                    // The brand is attached to the item master, not to the serial, so callers
                    // reach it through the item serial's item master.
                    return conn.Query<a_receiving_serial, a_item_serial, a_item_master, a_item_brand, a_item_uom, a_receiving_detail, a_receiving_serial>(sql,
                        (header, itemserial, itemmaster, itembrand, itemuom, rcvdetail) =>
                        {
                            header.a_item_serial = itemserial;
                            itemserial.a_item_master = itemmaster;
                            itemmaster.a_item_brand = itembrand;
                            itemserial.a_item_uom = itemuom;
                            header.a_receiving_detail = rcvdetail;

                            return header;
                        },
                        splitOn: "ItemSerialId, ItemMasterId, ItemBrandId, ItemUomId, ReceivingDetailId",
                        param: new
                        {
                            orderid = query.Orders.Split(',').Select(int.Parse).ToList(),
                            isactive,
                            isreceived = query.IsReceived,
                            isputaway = query.IsPutaway
                        }).ToList();
                }
            }

            /// <summary>
            /// Takes detail ids as a ready-made list instead of a comma-separated string. It
            /// applies the remaining-quantity filter but none of the active or cancelled checks
            /// used by the order-based queries.
            /// </summary>
            public static List<a_receiving_detail> GetDetailsByCode(List<int> detailId)
            {
                using (var conn = new CyrivelDataEntities().Database.Connection)
                {
                    // The unqualified receivingdetailid in the where clause is resolved by the
                    // database; the remaining-quantity test is the same as in
                    // GetReceivingOrderDetails.
                    var sql = @"select * from a_receiving_detail a inner join a_item_master b on b.ItemMasterId = a.ItemMasterId inner join a_item_uom c on c.ItemUomId = a.ItemUomId left join a_sku_barcode_map d on d.ItemMasterId = b.ItemMasterId where receivingdetailid in @DetailId  and (a.qty - a.receivedqty) > 0";

                    // Same mapping and per-detail merge as GetReceivingOrderDetails, so each
                    // detail id comes back at most once.
                    return conn.Query<a_receiving_detail, a_item_master, a_item_uom, a_sku_barcode_map, a_receiving_detail>(sql,
                                (header, itemmaster, itemuom, skumap) =>
                                {
                                    if (skumap != null)
                                    {
                                        itemmaster.a_sku_barcode_map.Add(skumap);
                                    }

                                    header.a_item_master = itemmaster;
                                    header.a_item_uom = itemuom;
                                    return header;
                                },
                                splitOn: "ItemMasterId, ItemUomId,  SkuBarcodeMapId",
                                param: new
                                {
                                    DetailId = detailId,
                                }
                                ).ToList()
                                .GroupBy(x => x.ReceivingDetailId)
                                .Select(g => MergeBarcodeMaps(g))
                                .ToList();
                }
            }

            /// <summary>
            /// Takes all rows of one detail line, as produced by the GroupBy in the detail queries,
            /// and returns the first row's object. That object keeps its own item master and
            /// receives the barcode maps found on the other rows.
            /// </summary>
            private static a_receiving_detail MergeBarcodeMaps(IEnumerable<a_receiving_detail> rows)
            {
                // GroupBy never produces an empty group, so First always has a row to return.
                var first = rows.First();
                // The first row's own map, if any, is already in its collection. Example: three
                // rows with maps X, Y and Z leave the first row's item master holding X, Y and Z.
                foreach (var row in rows.Skip(1))
                {
                    // Every row has an item master because the queries join it with an inner join;
                    // a row whose left join found no barcode adds nothing here.
                    foreach (var map in row.a_item_master.a_sku_barcode_map)
                    {
                        first.a_item_master.a_sku_barcode_map.Add(map);
                    }
                }
                return first;
            }
    }
}
