/*
 * Reads delivery orders and their serial lines for issuance, receiving, delivery and putaway work
 * by running raw SQL through Dapper over the connection of a new CyrivelDataEntities context, then
 * linking the joined rows into entity navigation properties by hand. GetDeliveryOrders picks one
 * of several header queries by flag and attaches the parent a_order to each row. The two serial
 * methods share the same three status filters (putaway, receiving, and a not-yet-issued fallback)
 * and differ in keying on delivery order ids or on detail ids, and in how many related tables they
 * join. No state is kept between calls, and each method opens and disposes its own connection.
 */
using Cyrivel.Data.Model;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        #region "DELIVERY ORDER"

        /// <summary>
        /// Returns delivery order headers for one warehouse, each with its a_order attached. The
        /// flags are checked in a fixed order and the first true one wins: IsIssuance, then
        /// IsReceiving (split by IsSynced), then IsDelivery. When all three are false the fallback
        /// query runs. For example, IsIssuance = true with IsReceiving = true runs only the
        /// issuance query.
        /// </summary>
        public static List<a_delivery_order> GetDeliveryOrders
            (int warehouseid, bool IsIssuance, bool IsReceiving, bool IsDelivery, bool IsTransfer, bool IsSynced, bool IsPutaway)
        {
            // The connection comes from a new CyrivelDataEntities context, and only the
            // connection is disposed when the block ends. Dapper opens it if it is closed.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Create SQL

                string SQL = null;

                if (IsIssuance)
                {
                    // Issuance lists orders still open at the source warehouse: active and not
                    // issued, cancelled or received. @IsTransfer selects either transfer or
                    // non-transfer orders, never both.
                    SQL = "select * from a_delivery_order a inner join a_order b on a.OrderId = b.OrderId" +
                            " where a.isactive and !a.isissued and !a.iscancelled and !isreceived" +
                            " and b.warehouseid = @warehouseid and b.istransfer = @IsTransfer";
                } 
                else if (IsReceiving)
                {
                    // Receiving is matched on the destination warehouse and lists issued transfers
                    // that are not yet received. IsSynced decides which sync state is listed, so
                    // synced and unsynced orders never come back in the same result.
                    if(IsSynced)
                    {
                        SQL = "select * from a_delivery_order a inner join a_order b on a.orderid = b.orderid" +
                            " where a.isactive and a.isissued and !a.isreceived and !a.iscancelled" +
                            " and b.DestinationWarehouseId = @warehouseid and b.istransfer and a.IsSynced";
                    } 
                    else
                    {
                        SQL = "select * from a_delivery_order a inner join a_order b on a.orderid = b.orderid" +
                            " where a.isactive and a.isissued and !a.isreceived and !a.iscancelled" +
                            " and b.DestinationWarehouseId = @warehouseid and b.istransfer and !a.IsSynced";
                    }
                    
                } 
                else if (IsDelivery)
                {
                    // Delivery is matched on the source warehouse and does not filter on
                    // istransfer, so transfer and non-transfer orders both appear once they are
                    // issued and not yet delivered or received.
                    SQL = "select * from a_delivery_order a inner join a_order b on a.OrderId = b.OrderId" +
                            " where a.isactive and a.isissued and !a.iscancelled and !a.isdelivered and !a.isreceived" +
                            " and b.warehouseid = @warehouseid";
                }
                else
                {
                    // One header row comes back per delivery order that has at least one detail
                    // line with ReceivedQty - PutawayQty > 0. This branch does not filter on
                    // IsTransfer.
                    SQL = "select a.*, b.* from a_delivery_order a" +
                        " inner join a_order b on a.OrderId = b.OrderId" +
                        " where a.isactive and a.isissued and !a.iscancelled and b.DestinationWarehouseId = @warehouseid" +
                        " and exists (select 1 from a_delivery_order_detail c where c.DeliveryOrderId = a.DeliveryOrderId and c.ReceivedQty - c.PutawayQty > 0)";
                }


                // Dapper divides each row into two objects at a column named OrderId; the first
                // object fills the header and the second the a_order. The anonymous object
                // supplies @warehouseid and @IsTransfer, and only the issuance query refers to
                // @IsTransfer.
                return connection.Query<a_delivery_order, a_order, a_delivery_order>(SQL,
                    (header, order) =>
                    {
                        // Dapper does not fill relationships itself, so the order is attached
                        // here; callers can then read order fields such as the warehouse ids
                        // through the header.
                        header.a_order = order;

                        return header;
                    },
                    new
                    {
                        warehouseid,
                        IsTransfer
                    },
                    splitOn: "OrderId").ToList();
            }
        }

        public static List<a_delivery_order_serial> GetDeliveryOrderSerials
            (bool IsPutaway, bool IsReceiving, List<int> deliveryOrders)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Create SQL
                string SQL = null;

                if (IsPutaway)
                {
                    // Putaway requires the order to be issued and received but not put away, and
                    // the serial itself to be received and not yet put away. Serials that are
                    // already put away therefore drop out while the rest of the order still
                    // appears.
                    SQL = "select * from a_delivery_order_serial a" +
                            " inner join a_delivery_order_detail b on b.DeliveryOrderDetailId = a.DeliveryOrderDetailId" +
                            " inner join a_delivery_order c on b.DeliveryOrderId = c.DeliveryOrderId" +
                            " inner join a_picking_serial d on d.pickingserialid = a.pickingserialid" +
                            " inner join a_picking_detail h on h.PickingDetailId = d.PickingDetailId" +
                            " inner join a_item_serial e on e.itemserialid = d.itemserialid" +
                            " inner join a_item_master f on f.ItemMasterId = e.ItemMasterId" +
                            " inner join a_item_brand i on i.ItemBrandId = f.ItemBrandId" +
                            " inner join a_item_uom g on g.ItemUomId = e.ItemUomId" +
                            " where c.DeliveryOrderId in @Orders and !c.IsCancelled and !c.IsPutaway and c.IsIssued and c.IsReceived" +
                            " and !a.IsPutaway and a.IsReceived";
                } 
                else if (IsReceiving)
                {
                    // Receiving requires the order to be issued but not received, and the serial
                    // to be neither received nor put away.
                    SQL = "select * from a_delivery_order_serial a" +
                            " inner join a_delivery_order_detail b on b.DeliveryOrderDetailId = a.DeliveryOrderDetailId" +
                            " inner join a_delivery_order c on b.DeliveryOrderId = c.DeliveryOrderId" +
                            " inner join a_picking_serial d on d.pickingserialid = a.pickingserialid" +
                            " inner join a_picking_detail h on h.PickingDetailId = d.PickingDetailId" +
                            " inner join a_item_serial e on e.itemserialid = d.itemserialid" +
                            " inner join a_item_master f on f.ItemMasterId = e.ItemMasterId" +
                            " inner join a_item_brand i on i.ItemBrandId = f.ItemBrandId" +
                            " inner join a_item_uom g on g.ItemUomId = e.ItemUomId" +
                            " where c.DeliveryOrderId in @Orders and !c.IsCancelled and !c.IsPutaway and c.IsIssued and !c.IsReceived" +
                            " and !a.IsPutaway and !a.IsReceived";
                } 
                else
                {
                    // The extra !e.IsIssued check leaves out serials whose item serial is already
                    // marked issued, even while the order itself is not issued.
                    SQL = "select * from a_delivery_order_serial a" +
                            " inner join a_delivery_order_detail b on b.DeliveryOrderDetailId = a.DeliveryOrderDetailId" +
                            " inner join a_delivery_order c on b.DeliveryOrderId = c.DeliveryOrderId" +
                            " inner join a_picking_serial d on d.pickingserialid = a.pickingserialid" +
                            " inner join a_picking_detail h on h.PickingDetailId = d.PickingDetailId" +
                            " inner join a_item_serial e on e.itemserialid = d.itemserialid" +
                            " inner join a_item_master f on f.ItemMasterId = e.ItemMasterId" +
                            " inner join a_item_brand i on i.ItemBrandId = f.ItemBrandId" +
                            " inner join a_item_uom g on g.ItemUomId = e.ItemUomId" +
                            " where c.DeliveryOrderId in @Orders and !c.IsCancelled and !c.IsPutaway and !c.IsIssued and !c.IsReceived" +
                            " and !a.IsPutaway and !a.IsReceived and !e.IsIssued";
                }

                // Execute SQL
                return connection
                    .Query<a_delivery_order_serial>(SQL,
                    new[] {
                        typeof(a_delivery_order_serial),
                        typeof(a_delivery_order_detail),
                        typeof(a_delivery_order),
                        typeof(a_picking_serial),
                        typeof(a_picking_detail),
                        typeof(a_item_serial),
                        typeof(a_item_master),
                        typeof(a_item_brand),
                        typeof(a_item_uom)
                    },
                    objects =>
                    {
                        // The Type[] overload is used because Dapper's generic multi-map overloads
                        // stop at seven input types and nine are mapped here. objects arrives in
                        // the order of the type array, which follows the join order a, b, c, d, h,
                        // e, f, i, g. The eight splitOn names mark where each table's columns
                        // begin, so joins, types and split names must be changed together.
                        var DOSerial = (a_delivery_order_serial)objects[0];
                        var DODetail = (a_delivery_order_detail)objects[1];
                        var HDR = (a_delivery_order)objects[2];
                        var PLSerial = (a_picking_serial)objects[3];
                        var PLDetail = (a_picking_detail)objects[4];
                        var SN = (a_item_serial)objects[5];
                        var MTR = (a_item_master)objects[6];
                        var BRAND = (a_item_brand)objects[7];
                        var UOM = (a_item_uom)objects[8];

                        // Every row produces new object instances. Two serials of the same detail
                        // therefore get separate a_delivery_order_detail and a_delivery_order
                        // objects rather than a shared one.
                        DOSerial.a_picking_serial = PLSerial;

                        DOSerial.a_delivery_order_detail = DODetail;

                        DODetail.a_delivery_order = HDR;

                        // The links form a graph rooted at DOSerial: picking serial to item serial
                        // to master to brand, with the picking detail hanging off the picking
                        // serial and the unit of measure off the item serial.
                        PLSerial.a_item_serial = SN;

                        PLSerial.a_picking_detail = PLDetail;

                        SN.a_item_master = MTR;

                        MTR.a_item_brand = BRAND;

                        SN.a_item_uom = UOM;

                        return DOSerial;
                    },
                    new
                    {
                        Orders = deliveryOrders
                    },
                    splitOn: "DeliveryOrderDetailId, DeliveryOrderId, PickingSerialId, PickingDetailId, ItemSerialId, ItemMasterId, ItemBrandId, ItemUomId").ToList();
            }
        }

        /// <summary>
        /// Uses the same three status filters as GetDeliveryOrderSerials, but selects rows by
        /// a_delivery_order_serial.DeliveryOrderDetailId and drops the picking detail and brand
        /// joins. With seven mapped types the generic Query overload fits, and a_picking_detail and
        /// a_item_brand are not set on the results here.
        /// </summary>
        public static List<a_delivery_order_serial> GetDeliveryOrderSerialsByDetails
            (bool IsPutaway, bool IsReceiving, List<int> details)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Create SQL

                string SQL = null;

                if (IsPutaway)
                {
                    SQL = "select * from a_delivery_order_serial a" +
                            " inner join a_delivery_order_detail b on b.DeliveryOrderDetailId = a.DeliveryOrderDetailId" +
                            " inner join a_delivery_order c on b.DeliveryOrderId = c.DeliveryOrderId" +
                            " inner join a_picking_serial d on d.pickingserialid = a.pickingserialid" +
                            " inner join a_item_serial e on e.itemserialid = d.itemserialid" +
                            " inner join a_item_master f on f.ItemMasterId = e.ItemMasterId" +
                            " inner join a_item_uom g on g.ItemUomId = e.ItemUomId" +
                            " where a.DeliveryOrderDetailId in @Details and !c.IsCancelled and !c.IsPutaway and c.IsIssued and c.IsReceived" +
                            " and !a.IsPutaway and a.IsReceived";
                }
                else if (IsReceiving)
                {
                    SQL = "select * from a_delivery_order_serial a" +
                            " inner join a_delivery_order_detail b on b.DeliveryOrderDetailId = a.DeliveryOrderDetailId" +
                            " inner join a_delivery_order c on b.DeliveryOrderId = c.DeliveryOrderId" +
                            " inner join a_picking_serial d on d.pickingserialid = a.pickingserialid" +
                            " inner join a_item_serial e on e.itemserialid = d.itemserialid" +
                            " inner join a_item_master f on f.ItemMasterId = e.ItemMasterId" +
                            " inner join a_item_uom g on g.ItemUomId = e.ItemUomId" +
                            " where a.DeliveryOrderDetailId in @Details and !c.IsCancelled and !c.IsPutaway and c.IsIssued and !c.IsReceived" +
                            " and !a.IsPutaway and !a.IsReceived";
                }
                else
                {
                    // As in the order-keyed fallback, the item serial must not be issued in
                    // addition to the order and serial being unissued and not received.
                    SQL = "select * from a_delivery_order_serial a" +
                            " inner join a_delivery_order_detail b on b.DeliveryOrderDetailId = a.DeliveryOrderDetailId" +
                            " inner join a_delivery_order c on b.DeliveryOrderId = c.DeliveryOrderId" +
                            " inner join a_picking_serial d on d.pickingserialid = a.pickingserialid" +
                            " inner join a_item_serial e on e.itemserialid = d.itemserialid" +
                            " inner join a_item_master f on f.ItemMasterId = e.ItemMasterId" +
                            " inner join a_item_uom g on g.ItemUomId = e.ItemUomId" +
                            " where a.DeliveryOrderDetailId in @Details and !c.IsCancelled and !c.IsPutaway and !c.IsIssued and !c.IsReceived" +
                            " and !a.IsPutaway and !a.IsReceived and !e.IsIssued";
                }

                // Execute SQL
                return connection
                    .Query<a_delivery_order_serial, a_delivery_order_detail, a_delivery_order, a_picking_serial, a_item_serial, a_item_master, a_item_uom, a_delivery_order_serial>(SQL,
                    (header, detail, order, pckserial, serial, itemmaster, itemuom) =>
                    {
                        // The lambda parameters arrive in the generic type order, which matches
                        // the join order a, b, c, d, e, f, g and the six splitOn names. Here
                        // header is the delivery order serial row itself, not the order header.
                        header.a_picking_serial = pckserial;

                        header.a_delivery_order_detail = detail;

                        detail.a_delivery_order = order;

                        pckserial.a_item_serial = serial;

                        serial.a_item_master = itemmaster;

                        serial.a_item_uom = itemuom;

                        return header;
                    },
                    new
                    {
                        Details = details
                    },
                    splitOn: "DeliveryOrderDetailId, DeliveryOrderId, PickingSerialId, ItemSerialId, ItemMasterId, ItemUomId").ToList();
            }
        }

        #endregion
    }
}
