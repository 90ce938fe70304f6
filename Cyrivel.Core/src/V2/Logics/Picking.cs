/*
 * Looks up picking headers, picking detail lines and picking serials, each linked in memory to its
 * order, order line, item master and unit of measure. Every method opens the connection of a new
 * CyrivelDataEntities, runs one SQL join through Dapper's multi-map Query, links the split row
 * objects in the map lambda, and returns a list. The methods share no state and need no call
 * order. The detail and serial lookups are keyed by picking or picking-detail ids.
 */
using Cyrivel.Data;
using Cyrivel.Data.Model;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Dapper;

namespace Cyrivel.Core.V2.Logics
{
    /// <summary>
    /// Read-only lookups for picking, packing and issuing. Each method runs a single Dapper
    /// multi-map query on the connection of a new CyrivelDataEntities and returns a fully
    /// materialised list.
    /// </summary>
    public static partial class Picking
    {
        /// <summary>
        /// Chooses one of three header queries. IsPack wins over UnPick, and IsTransfer only
        /// affects the last query. For example, IsPack=true and UnPick=true runs the pack query.
        /// </summary>
        public static List<a_picking> GetPickingOrders(int warehouseid, bool IsPack, bool UnPick, bool IsTransfer)
        {
            // The using block disposes the connection when the method returns. Dapper opens a
            // closed connection for the call.
            using (System.Data.IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                string sql = null;
                // Pack query: active pickings that are already picked and are not closed, issued
                // or cancelled. The UnPick query on the next line drops the isactive test and
                // needs at least one detail whose picked quantity exceeds its issued quantity,
                // such as picked 5 and issued 3. The fallback query takes active unpicked pickings
                // whose order matches IsTransfer.
                if (IsPack) sql = "select * from a_picking a inner join a_order b on a.orderid = b.orderid where a.isactive and a.ispicked and !a.isclosed and !a.isissued and !a.iscancelled and a.warehouseid = @warehouseid";
                else if (UnPick) sql = "select * from a_picking a inner join a_order b on a.orderid = b.orderid where !a.isissueddo and !a.isclosed and !a.isissued and !a.iscancelled and a.warehouseid = @warehouseid and exists (select 1 from a_picking_detail c where c.pickingid = a.pickingid and c.pickedqty - c.IssuedQty > 0)";
                else sql = "select * from a_picking a inner join a_order b on a.orderid = b.orderid where a.isactive and !a.ispicked and !a.isclosed and !a.isissued and !a.iscancelled and a.warehouseid = @warehouseid and b.istransfer = @IsTransfer";
                // The lambda sets each header's a_order to the order from the same row and returns
                // the header, so each result row yields one picking.
                return db.Query<a_picking, a_order, a_picking>(sql, (header, order) => { header.a_order = order; return header; }, new { IsTransfer, warehouseid }, splitOn: "OrderId").ToList();
            }
        }

        /// <summary>
        /// Returns only active lines with quantity still to pick. For example, Qty 10 and PickedQty
        /// 4 keeps the line, while 10 and 10 drops it.
        /// </summary>
        public static List<a_picking_detail> GetPickingDetails(long pickingId)
        {
            using (System.Data.IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                string sql = @"select * from a_picking_detail a inner join a_order_detail b on b.orderdetailid = a.orderdetailid 
                    inner join a_item_master c on c.ItemMasterId = b.ItemMasterId inner join a_item_uom d on d.ItemUomId = b.ItemUomId where a.pickingid = @PickingId and (a.Qty - a.PickedQty > 0) and a.IsActive";

                // The four types must follow the join's column order. The item master and unit of
                // measure are attached to the order line, not to the picking detail.
                return db.Query<a_picking_detail, a_order_detail, a_item_master, a_item_uom, a_picking_detail>
                    (sql, (header, orddtl, itemmaster, itemuom) => { header.a_order_detail = orddtl; orddtl.a_item_master = itemmaster; orddtl.a_item_uom = itemuom; return header; }, new { PickingId = pickingId }, splitOn : "OrderDetailId, ItemMasterId, ItemUomId").ToList();
            };
        }

        /// <summary>
        /// Same joins and mapping as GetPickingDetails, but without the remaining-quantity test, so
        /// fully picked active lines are returned too.
        /// </summary>
        public static List<a_picking_detail> GetPickingDetails_Lannedor(long pickingId)
        {
            using (System.Data.IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                string sql = @"select * from a_picking_detail a inner join a_order_detail b on b.orderdetailid = a.orderdetailid 
                    inner join a_item_master c on c.ItemMasterId = b.ItemMasterId inner join a_item_uom d on d.ItemUomId = b.ItemUomId where a.pickingid = @PickingId and a.IsActive";

                return db.Query<a_picking_detail, a_order_detail, a_item_master, a_item_uom, a_picking_detail>
                    (sql, (header, orddtl, itemmaster, itemuom) => { header.a_order_detail = orddtl; orddtl.a_item_master = itemmaster; orddtl.a_item_uom = itemuom; return header; }, new { PickingId = pickingId }, splitOn: "OrderDetailId, ItemMasterId, ItemUomId").ToList();
            };
        }

        /// <summary>
        /// Dapper expands the id list into the IN clause. Lines are returned only while their
        /// picking header is not yet marked picked.
        /// </summary>
        public static List<a_picking_detail> GetPickingDetailsByCode(List<int> pickingdetailid)
        {
            using (System.Data.IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                // The header table b is joined only to filter on IsPicked. Its columns are left
                // out of the select so that only the four mapped tables' columns are read.
                string sql = "select a.*, c.*, d.*, e.* from a_picking_detail a inner join a_picking b on b.PickingId = a.PickingId" +
                    " inner join a_order_detail c on c.OrderDetailId = a.OrderDetailId " +
                    "inner join a_item_master d on d.ItemMasterId = c.ItemMasterId " +
                    "inner join a_item_uom e on e.ItemUomId = c.ItemUomId where pickingdetailid in @PickingDetailId and !b.IsPicked";

                return db.Query<a_picking_detail, a_order_detail, a_item_master, a_item_uom, a_picking_detail>
                    (sql, (header, orddtl, itemmaster, itemuom) => { header.a_order_detail = orddtl; orddtl.a_item_master = itemmaster; orddtl.a_item_uom = itemuom; return header; }, new { PickingDetailId = pickingdetailid }, splitOn: "OrderDetailId, ItemMasterId, ItemUomId").ToList();
            };
        }

        /// <summary>
        /// Returns active, not yet picked serials under the given detail ids, and only while the
        /// picking header is unpicked.
        /// </summary>
        public static List<a_picking_serial> GetPickingSerialsByCode(List<int> pickingdetailid)
        {
            using (System.Data.IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                // The picking header c is joined for its IsPicked filter but not selected. The six
                // selected tables line up with the six mapped types.
                string sql = "select a.*, b.*, d.*, e.*, f.*, g.* from a_picking_serial a " +
                    "inner join a_picking_detail b on b.pickingdetailid = a.pickingdetailid " +
                    "inner join a_picking c on c.pickingid = b.pickingid " +
                    "inner join a_item_serial d on d.itemserialid = a. itemserialid " +
                    "inner join a_item_master e on e.itemmasterid = d.itemmasterid " +
                    "inner join a_item_uom f on f.itemuomid = d.itemuomid " +
                    "inner join a_order_detail g on g.OrderDetailId = b.OrderDetailId " +
                    "where b.pickingdetailid in @PickingDetailId and !c.IsPicked and a.IsActive and !a.IsPicked";

                return db.Query<a_picking_serial, a_picking_detail, a_item_serial, a_item_master, a_item_uom, a_order_detail, a_picking_serial>(sql,
                    (header, pckdetail, serial, itemmaster, itemuom, orderdetail) =>
                    {
                        // The item master and unit of measure go on the serial, from the serial's
                        // own joins, while the order line goes on the picking detail.
                        header.a_item_serial = serial;
                        header.a_picking_detail = pckdetail;
                        serial.a_item_master = itemmaster;
                        serial.a_item_uom = itemuom;
                        pckdetail.a_order_detail = orderdetail;
                        return header;
                    }, new { PickingDetailId = pickingdetailid }, splitOn : "PickingDetailId, ItemSerialId, ItemMasterId, ItemUomId, OrderDetailId").ToList();
            };
        }

        /// <summary>
        /// Despite its singular name, pickingId is a list of picking ids. The method returns
        /// serials that are picked and active but not yet issued.
        /// </summary>
        public static List<a_picking_serial> GetPickingOrderSerials(List<int> pickingId)
        {
            using (System.Data.IDbConnection db = new CyrivelDataEntities().Database.Connection)
            {
                // No order-detail table is joined here, so a_order_detail is not set on the
                // returned picking details.
                string sql = "select c.*, b.*, d.*, e.*, f.* from a_picking a " +
                    "inner join a_picking_detail b on a.PickingId = b.PickingId " +
                    "inner join a_picking_serial c on c.PickingDetailId = b.PickingDetailId " +
                    "inner join a_item_serial d on d.itemserialid = c.itemserialid " +
                    "inner join a_item_master e on e.itemmasterid = d.itemmasterid " +
                    "inner join a_item_uom f on f.itemuomid = d.itemuomid " +
                    "where c.IsPicked and c.IsActive and !c.IsIssued and a.PickingId in @Orders";

                return db.Query<a_picking_serial, a_picking_detail, a_item_serial, a_item_master, a_item_uom, a_picking_serial>(sql,
                        (header, pckdetail, itemserial, itemmaster, itemuom) =>
                        {
                            header.a_item_serial = itemserial; header.a_picking_detail = pckdetail; itemserial.a_item_master = itemmaster; itemserial.a_item_uom = itemuom;
                            return header;
                        }, new { Orders = pickingId }, splitOn : "PickingDetailId, ItemSerialId, ItemMasterId, ItemUomId").ToList();
            }
        }
    }
}
