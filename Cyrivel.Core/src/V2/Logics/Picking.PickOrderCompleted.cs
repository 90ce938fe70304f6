/*
 * Records a completed pick from a handheld scan list as one order, one picking document and one
 * delivery order, then writes back the stock of the scanned serials. It first loads each scanned
 * serial together with its bin, zone, warehouse, entity, group, item master and UOM, and lowers
 * each loaded serial's base quantity by what was scanned against it. It builds the order from the
 * scan list, then the picking from the order, then the delivery order from the picking, so all
 * three carry the same owner, warehouse, doc type, doc number, date and total. A single chained
 * Dapper Plus call inserts the three document trees and merges the adjusted serials over the same
 * connection.
 */
using JsonDataClass;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using MongoDB.Driver;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// userId is stamped as creator or updater on every row built here, while userName,
        /// ipAddress and compId are not read in the body. The caller gets back outputValue, which
        /// is not assigned after it starts as an empty string.
        /// </summary>
        public static string PickOrderCompleted(JsonItemSerialList pickingList, int userId, string userName, string ipAddress, int compId)
        {
            // The serial query and the Dapper Plus context below both use this one connection, and
            // it is disposed when the method returns.
            using (var connection = GetConnection())
            {
                string outputValue = "";

                // A serial is picked up either by its id or by its serial text compared against
                // the scanned Serial values. Only active serials in the picking warehouse
                // are returned. The inner joins drop any serial whose bin, zone, warehouse,
                // entity, group, item master or UOM row is missing.
                var Query = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId
                                                inner join a_warehouse d on c.warehouseid = d.warehouseid 
                                                inner join a_entity e on d.entityid = e.entityid 
                                                inner join a_entity_group f on e.entitygroupid = f.entitygroupid 
                                                inner join a_item_master g on g.ItemMasterId = a.ItemMasterId 
                                                inner join a_item_uom h on h.ItemUomId = a.ItemUomId 
                                                where 
                                                ( ItemSerialId in @Serials or Serial in @SerialTexts ) and d.WarehouseId = @WarehouseId and a.IsActive";

                // The connection is opened only when it is not already open, so an open connection
                // is reused rather than opened a second time, which would throw.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }
                // Dapper multi-mapping cuts each row into eight objects at the splitOn columns, so
                // the type array, the join order in the select and the splitOn list must stay in
                // step. If a table is added or moved in one of them without the others, columns
                // land on the wrong object.
                var result = connection.Query<a_item_serial>(Query, new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse), typeof(a_entity), typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom) }, objects => {
                    var a = (a_item_serial)objects[0];
                    var b = (a_bin)objects[1];
                    var c = (a_zone)objects[2];
                    var d = (a_warehouse)objects[3];
                    var e = (a_entity)objects[4];
                    var f = (a_entity_group)objects[5];
                    var g = (a_item_master)objects[6];
                    var h = (a_item_uom)objects[7];
                    // The bin chain nests one level at a time, so a serial's warehouse is reached
                    // as a.a_bin.a_zone.a_warehouse. The item master and UOM hang directly on the
                    // serial. Each row builds fresh objects, so two serials in the same bin hold
                    // separate bin instances.
                    a.a_bin = b;
                    b.a_zone = c;
                    c.a_warehouse = d;
                    d.a_entity = e;
                    e.a_entity_group = f;
                    a.a_item_master = g;
                    a.a_item_uom = h;
                    // Dapper expands the two sequences into IN lists. A row matches if either its
                    // id or its serial text appears in the scan list, so a scan that carries only
                    // one of the two still finds its serial.
                    return a;
                }, new {Serials = pickingList.ItemSerialList.Select(x => x.ItemSerialId), WarehouseId = pickingList.Warehouse.WarehouseId, SerialTexts = pickingList.ItemSerialList.Select(x => x.Serial) }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList();

                // The context sends the inserts and the merge over the connection opened above.
                using (var context = new DapperPlusContext(connection))
                {
                    var transactions = new List<TransactionModel>();
                    var logDescription = new List<string>();
                    var summaries = new List<SummaryModel>();

                    string TransactionId = DateTime.Now.ToString("yyMMdd") + "" + "P" + "" + "S";

                    //Sum up all quantity in the serial
                    result.ForEach(x => x.BaseQty = (long)(x.a_item_serialrevision.Sum(y => y.DestinationBaseQty) + (-x.a_item_serialrevision.Sum(y => y.OriginalBaseQty))));

                    //Take the picked quantity off each serial's sum; a serial picked in full comes to zero
                    result.ToList().ForEach(x => x.BaseQty -= (long)pickingList.ItemSerialList.Where(y => y.ItemSerialId == x.ItemSerialId || y.Serial == x.Serial).Sum(y => y.Qty));

                    var pckorder = new a_picking();
                    a_delivery_order deliveryorder = new a_delivery_order();
                    var order = new a_order();

                    order = new a_order()
                    {
                        ItemOwnerId = pickingList.Owner.Id,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        SubconId = pickingList.SubconId == 0 ? null : pickingList.SubconId,
                        CarrierId = pickingList.CarrierId == 0 ? null : pickingList.CarrierId,
                        DocTypeId = pickingList.DocTypeId,
                        DocNo = pickingList.DocId == null ? "" : pickingList.DocId,
                        RefNo = "",
                        DocDate = pickingList.DocDateTimestamp.ToLocalTime(),
                        Remarks = pickingList.Remarks == null ? "" : pickingList.Remarks,
                        Total = pickingList.DocTotal,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        ExternalNo = "",
                        IntNote = "",
                        a_order_detail = pickingList.ItemSerialList.GroupBy(p => new { p.ItemMasterId, p.ItemUomId })
                                                                                            .Select((y, index) => new a_order_detail
                                                                                            {
                                                                                                ItemMasterId = y.FirstOrDefault().ItemMasterId.Value,
                                                                                                ItemUomId = y.FirstOrDefault().ItemUomId.Value,
                                                                                                LineNo = index + 1,
                                                                                                Qty = y.Sum(v => v.Qty),
                                                                                                PickedQty = y.Sum(v => v.Qty),
                                                                                                IssuedDOQty = y.Sum(v => v.Qty),
                                                                                                IssuedQty = y.Sum(v => v.Qty),
                                                                                                IsActive = true,
                                                                                                CreatedBy = userId,
                                                                                                CreatedDate = DateTime.Now,
                                                                                                UpdatedBy = userId,
                                                                                                UpdatedDate = DateTime.Now
                                                                                            }).ToList()
                    };

                    // The picking copies its header from the order. It gets one detail per order
                    // line, and each detail gathers the scans whose item master and UOM match that
                    // line, so every scan lands under exactly one detail. UomQty and Qty both take
                    // the line sum with no UOM conversion. Every scan needs a non-null Bin because
                    // BinId is read from it.
                    pckorder = new a_picking()
                    {
                        ItemOwnerId = order.ItemOwnerId,
                        WarehouseId = order.WarehouseId,
                        SubconId = order.SubconId == 0 ? null : order.SubconId,
                        CarrierId = order.CarrierId == 0 ? null : order.CarrierId,
                        DocTypeId = order.DocTypeId,
                        DocNo = order.DocNo,
                        RefNo = "",
                        DocDate = order.DocDate.ToLocalTime(),
                        Remarks = pickingList.Remarks == null ? "" : pickingList.Remarks,
                        Total = order.Total,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_picking_detail = order.a_order_detail.Select(x => new a_picking_detail
                        {
                            ItemMasterId = x.ItemMasterId,
                            ItemUomId = x.ItemUomId,
                            UomQty = x.Qty,
                            Qty = x.Qty,
                            a_picking_serial = pickingList.ItemSerialList.Where(y => y.ItemMasterId == x.ItemMasterId && y.ItemUomId == x.ItemUomId).Select(y => new a_picking_serial
                            {
                                ItemId = y.ItemId,
                                Serial = y.Serial,
                                BinId = y.Bin.BinId,
                                ItemMasterId = (ulong?)y.ItemMasterId,
                                ItemUomId = (ulong?)y.ItemUomId,
                                Qty = y.Qty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                UpdatedBy = userId,
                                UpdatedDate = DateTime.Now,
                            }).ToList(),
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            UpdatedBy = userId,
                            UpdatedDate = DateTime.Now,
                        }).ToList()
                    };


                    // The delivery order mirrors the picking line for line and serial for serial,
                    // but it carries no CarrierId. The casts to ulong cannot meet a null, because
                    // the picking serial ids came from scan values that the order grouping already
                    // required to be non-null.
                    deliveryorder = new a_delivery_order()
                    {
                        ItemOwnerId = pckorder.ItemOwnerId,
                        WarehouseId = pckorder.WarehouseId,
                        SubconId = pckorder.SubconId == 0 ? null : pckorder.SubconId,
                        DocTypeId = pckorder.DocTypeId,
                        DocNo = pckorder.DocNo,
                        RefNo = "",
                        DocDate = pckorder.DocDate.ToLocalTime(),
                        Remarks = pickingList.Remarks == null ? "" : pickingList.Remarks,
                        Total = pckorder.Total,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        a_delivery_order_detail = pckorder.a_picking_detail.Select(x => new a_delivery_order_detail
                        {
                            ItemMasterId = x.ItemMasterId,
                            ItemUomId = x.ItemUomId,
                            UomQty = x.Qty,
                            Qty = x.Qty,
                            a_delivery_order_serial = x.a_picking_serial.Select(y => new a_delivery_order_serial
                            {
                                ItemId = y.ItemId,
                                Serial = y.Serial,
                                BinId = y.BinId,
                                ItemMasterId = (ulong)y.ItemMasterId,
                                ItemUomId = (ulong)y.ItemUomId,
                                Qty = y.Qty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                UpdatedBy = userId,
                                UpdatedDate = DateTime.Now,
                            }).ToList(),
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            UpdatedBy = userId,
                            UpdatedDate = DateTime.Now,
                        }).ToList()
                    };

                    // Each ThenBulkInsert gets the entity or list from the step before it. The
                    // order goes in before its details, and the picking header goes in before its
                    // details and serials; the delivery order follows the same pattern. The
                    // lambdas o => pckorder and p => deliveryorder ignore their argument and
                    // simply switch the chain to the next header. SelectMany flattens the serials
                    // of every detail into one list. BulkMerge then writes each loaded serial with
                    // its reduced BaseQty, inserting or updating it by key.
                    context.BulkInsert(order)
                    .ThenBulkInsert(o => o.a_order_detail.ToList())
                    .ThenBulkInsert(o => pckorder)
                    .ThenBulkInsert(p => p.a_picking_detail.ToList())
                    .ThenBulkInsert(pd => pd.SelectMany(v => v.a_picking_serial).ToList())
                    .ThenBulkInsert(p => deliveryorder)
                    .ThenBulkInsert(pd => pd.a_delivery_order_detail.ToList())
                    .ThenBulkInsert(pd => pd.SelectMany(v => v.a_delivery_order_serial).ToList())

                    .BulkMerge(result);
                }
                // outputValue is still the empty string it started as, so callers get "" after a
                // run that completes without throwing.
                return outputValue;
            }
        }
    }
}
