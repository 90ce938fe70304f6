/*
 * Records a batch of scanned serials against one picking order and marks the picking and its order
 * complete once every line is fully picked. It loads the warehouse's active item serials and the
 * picking order graph through Dapper multi-mapping, then walks the incoming list to consume, move
 * or create item serials and attach new picking serials to the matching details. Detail totals are
 * recomputed and the picking graph is bulk merged in one transaction; the order is then reloaded,
 * judged and bulk updated in a second. Inventory transactions, bin summaries and log lines are
 * written afterwards by a Task.Run body that is not awaited, so the response is returned before
 * that work finishes.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics;

public static partial class Picking
{
    /// <summary>
    /// Returns Success true with a fixed message after both saves, or Success false with "Order not
    /// found" when the picking query yields no rows; exceptions from queries or saves are not
    /// caught here. pickingList.OrderId is matched against PickingId, warehouseId only selects the
    /// staging bin, and pickingList.Warehouse.WarehouseId scopes the serial pool.
    /// </summary>
    public static JsonBatchResponse UpdatePelvilixPickingOrderPairing(
        int userId,
        int compId,
        int warehouseId,
        string ipAddress,
        string userName,
        JsonItemSerialList pickingList)
    {
        JsonBatchResponse batchResponse = new JsonBatchResponse();
        // Used only at the end, by the background task, to write the messages gathered in
        // stringList.
        LogHelper Logger = new LogHelper()
        {
            Controller = nameof (Picking),
            ClientIP = ipAddress,
            Username = userName,
            Action = "UpdatePelvilixPickingOrderPairing",
            CompId = compId
        };
        new Cyrivel.Core.Helpers.LogHelper()
        {
            Controller = nameof (Picking),
            ClientIP = ipAddress,
            Username = userName,
            Action = "UpdatePelvilixPickingOrderPairing"
        };
        a_company company = StandardHelper.GetCompany(compId);
        using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
        {
            // Opens the connection only if it is not already open, so every later query and
            // transaction runs on this one connection.
            DapperExtensions.pipeline.Execute(() =>
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();
            });
            // Seventeen digits, from year through milliseconds. The background task passes it as
            // the id of the inventory transaction batch.
            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Collects a log message for each picked serial, plus completion messages for the
            // picking and the order.
            List<string> stringList = new List<string>();
            // Both lists stay empty until the background task fills them.
            List<TransactionModel> transactions = new List<TransactionModel>();
            List<SummaryModel> summaries = new List<SummaryModel>();
            List<a_order> aOrderList = new List<a_order>();
            List<a_item_serial> itemSerials = null;
            List<a_picking> pickingOrders = null;

            // The registrations below tell Dapper Plus which identity column each entity has. They
            // also copy newly generated keys into child objects, so a graph built in memory can be
            // saved in one call.
            DapperPlusContext context = new DapperPlusContext(connection);
            context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);
            context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
            // After a picking serial is inserted or merged, its new PickingSerialId is copied into
            // each of its delivery order serials.
            context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction(new Action<DapperPlusActionKind, a_picking_serial>((ActionType, x) =>
            {
                // Updates and deletes produce no new key, so there is nothing to copy.
                if (ActionType != DapperPlusActionKind.Insert && ActionType != DapperPlusActionKind.Merge)
                    return;
                x.a_delivery_order_serial.ToList<a_delivery_order_serial>().ForEach(s => s.PickingSerialId = new long?(x.PickingSerialId));
            }));
            // After an item serial is inserted or merged, its ItemSerialId is copied into its
            // picking serials. Item serials created below still hold the default id when their
            // picking serial copies it.
            context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).AfterAction(new Action<DapperPlusActionKind, a_item_serial>((ActionType, x) =>
            {
                if (ActionType != DapperPlusActionKind.Insert && ActionType != DapperPlusActionKind.Merge)
                    return;
                x.a_picking_serial.ToList<a_picking_serial>().ForEach(s => s.ItemSerialId = x.ItemSerialId);
            }));
            // Bin that RFID picks and newly created serials are placed in.
            a_bin stagingBinLocation = StandardHelper.GetStagingBinLocation(warehouseId, false, false, true);

            // Loads every active serial of the warehouse, each with its bin, zone, warehouse,
            // entity and group chain. splitOn names the first column of each next object. The
            // warehouse and IsActive filters sit in the last inner join's ON clause, which filters
            // the same way a WHERE would.
            DapperExtensions.pipeline.Execute((System.Action) (() => itemSerials = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_entity, a_entity_group, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid and d.WarehouseId = @WarehouseId and a.IsActive", (header, bin, zone, warehouse, entity, entitygroup) =>
            {
                header.a_bin = bin;
                bin.a_zone = zone;
                zone.a_warehouse = warehouse;
                warehouse.a_entity = entity;
                entity.a_entity_group = entitygroup;
                return header;
            }, new
            {
                WarehouseId = pickingList.Warehouse.WarehouseId
            }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId").ToList<a_item_serial>()));
            // Returns one row per picking serial, or one row per detail that has none because of
            // the left joins. Each row is split into the thirteen listed types in order.
            DapperExtensions.pipeline.Execute((System.Action) (() => pickingOrders = connection.Query<a_picking>("select * from a_picking a inner join a_picking_detail b on a.PickingId = b.PickingId inner join a_order c on c.OrderId = a.OrderId inner join a_order_detail d on d.OrderDetailId = b.OrderDetailId left join a_picking_serial e on e.PickingDetailId = b.PickingDetailId left join a_item_serial f on f.ItemSerialId = e.ItemSerialId left join a_bin g on g.BinId = f.BinId left join a_zone h on h.ZoneId = g.ZoneId left join a_warehouse i on i.WarehouseId = h.WarehouseId left join a_entity j on j.EntityId = i.EntityId left join a_entity_group k on k.EntityGroupId = j.EntityGroupId left join a_item_master l on l.ItemMasterId = f.ItemMasterId left join a_item_uom m on m.ItemUomId = f.ItemUomId where a.PickingId = @OrderId", new Type[]
            {
                typeof (a_picking),
                typeof (a_picking_detail),
                typeof (a_order),
                typeof (a_order_detail),
                typeof (a_picking_serial),
                typeof (a_item_serial),
                typeof (a_bin),
                typeof (a_zone),
                typeof (a_warehouse),
                typeof (a_entity),
                typeof (a_entity_group),
                typeof (a_item_master),
                typeof (a_item_uom)
            }, objects =>
            {
                // The casts follow the order of the type array, so reordering either one breaks
                // the mapping.
                a_picking a_picking = (a_picking)objects[0];
                a_picking_detail a_picking_detail = (a_picking_detail)objects[1];
                a_order a_order = (a_order)objects[2];
                a_order_detail a_order_detail = (a_order_detail)objects[3];
                a_picking_serial a_picking_serial = (a_picking_serial)objects[4];
                a_item_serial a_item_serial = (a_item_serial)objects[5];
                a_bin a_bin = (a_bin)objects[6];
                a_zone a_zone = (a_zone)objects[7];
                a_warehouse a_warehouse = (a_warehouse)objects[8];
                a_entity a_entity = (a_entity)objects[9];
                a_entity_group a_entity_group = (a_entity_group)objects[10];
                a_item_master a_item_master = (a_item_master)objects[11];
                a_item_uom a_item_uom = (a_item_uom)objects[12];
                a_picking result = a_picking;
                // Dapper gives each row its own a_picking instance, so each list holds one detail
                // here; the rows are merged further down.
                a_picking.a_picking_detail = a_picking.a_picking_detail ?? new List<a_picking_detail>();
                a_picking.a_picking_detail.Add(a_picking_detail);
                a_picking.a_order = a_order;
                a_picking_detail.a_order_detail = a_order_detail;
                a_picking_detail.a_picking_serial = a_picking_detail.a_picking_serial ?? new List<a_picking_serial>();
                // Guards rows where the left join found no picking serial, so the serial object
                // and its chain are absent.
                if (a_picking_serial != null)
                {
                    a_picking_detail.a_picking_serial.Add(a_picking_serial);
                    a_picking_serial.a_item_serial = a_item_serial;
                    a_item_serial.a_bin = a_bin;
                    a_bin.a_zone = a_zone;
                    a_zone.a_warehouse = a_warehouse;
                    a_warehouse.a_entity = a_entity;
                    a_entity.a_entity_group = a_entity_group;
                    a_item_serial.a_item_master = a_item_master;
                    a_item_serial.a_item_uom = a_item_uom;
                }
                return result;
            }, new { OrderId = pickingList.OrderId }, splitOn: "PickingDetailId, OrderId, OrderDetailId, PickingSerialId, ItemSerialId, BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList<a_picking>()));
            if (pickingOrders != null && pickingOrders.Count != 0)
            {
                // Rows are grouped by PickingId and the first instance is kept. Its details are
                // rebuilt by PickingDetailId, and each detail collects the single serial from each
                // of its rows. Example: a detail with three serials arrives as three rows of one
                // serial each and leaves as one detail with three. The query filters one
                // PickingId, so there is at most one group.
                a_picking pickingOrder = pickingOrders.GroupBy<a_picking, long>(x => x.PickingId).Select<IGrouping<long, a_picking>, a_picking>(g =>
                {
                    a_picking first = g.First<a_picking>();
                    first.a_picking_detail = g.Select<a_picking, a_picking_detail>(p => p.a_picking_detail.Single<a_picking_detail>()).ToList<a_picking_detail>().GroupBy<a_picking_detail, long>(a => a.PickingDetailId).Select<IGrouping<long, a_picking_detail>, a_picking_detail>(v =>
                    {
                        a_picking_detail first3 = v.First<a_picking_detail>();
                        // A detail row without a serial has an empty list, where Single would
                        // throw, so that detail is kept as is.
                        if (first3.a_picking_serial.Count != 0)
                            first3.a_picking_serial = v.Select<a_picking_detail, a_picking_serial>(b => b.a_picking_serial.Single<a_picking_serial>()).ToList<a_picking_serial>();
                        return first3;
                    }).ToList<a_picking_detail>();
                    return first;
                }).FirstOrDefault<a_picking>();
                // Snapshot of the serials already on the picking before this batch. New serials
                // are added to the same detail lists, so it must be copied now; the summaries use
                // it to leave these out.
                List<a_picking_serial> existingPickingSerials = pickingOrder.a_picking_detail.SelectMany<a_picking_detail, a_picking_serial>(x => x.a_picking_serial).ToList<a_picking_serial>();
                foreach (JsonItemSerial serial in pickingList.ItemSerialList.ToList<JsonItemSerial>())
                {
                    // The first active warehouse serial whose Serial equals the scanned SerialNo.
                    a_item_serial existingSerial = itemSerials.FirstOrDefault<a_item_serial>(x => x.Serial == serial.SerialNo);
                    if (existingSerial != null)
                    {
                        // An RFID serial stands for a whole unit: it moves to staging and is
                        // flagged picked and issued, and its Qty is left unchanged.
                        if (serial.IsRfid)
                        {
                            existingSerial.IsPicked = true;
                            existingSerial.IsIssued = true;
                            existingSerial.BinId = stagingBinLocation.BinId;
                            existingSerial.UpdatedDate = new DateTime?(DateTime.Now);
                        }
                        else
                        {
                            // A counted serial loses the picked amount, for example 10 minus 3
                            // leaves 7. A pick larger than the stock leaves a negative Qty.
                            existingSerial.Qty -= serial.Qty;
                            existingSerial.UpdatedDate = new DateTime?(DateTime.Now);
                        }
                        // Attached to the detail whose PickingDetailId equals DetailId. If no
                        // detail matches, FirstOrDefault returns null and the call throws. This
                        // serial already has its database id, so no back-link is needed.
                        pickingOrder.a_picking_detail.FirstOrDefault<a_picking_detail>(x => x.PickingDetailId == serial.DetailId).a_picking_serial.Add(new a_picking_serial()
                        {
                            ItemSerialId = existingSerial.ItemSerialId,
                            Qty = serial.Qty,
                            IsActive = true,
                            IsPicked = true,
                            PickedBy = new int?(userId),
                            PickedDate = new DateTime?(DateTime.Now),
                            PickingDetailId = serial.DetailId,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            a_item_serial = existingSerial,
                            LastSyncedDate = new DateTime?(DateTime.Now)
                        });
                    }
                    else
                    {
                        a_item_serial itemSerial = null;
                        // RFID tags not found by Serial get a second lookup by EPC. A non-RFID
                        // serial that is unknown gets a new record in staging with Qty zero that
                        // is not flagged picked or issued.
                        if (serial.IsRfid)
                        {
                            itemSerial = itemSerials.FirstOrDefault<a_item_serial>(s => s.EncodedEPC == serial.EpcNo);
                            if (itemSerial == null)
                            {
                                // An unknown tag becomes a new one-unit serial whose item and UoM
                                // come from the order detail of the target picking detail. It
                                // starts in staging, already picked and issued.
                                itemSerial = new a_item_serial()
                                {
                                    Serial = serial.EpcNo,
                                    EncodedEPC = serial.EpcNo,
                                    Qty = Decimal.One,
                                    IsReceived = true,
                                    ReceivedBy = new int?(userId),
                                    ReceivedDate = new DateTime?(DateTime.Now),
                                    BinId = stagingBinLocation.BinId,
                                    ItemMasterId = new int?(pickingOrder.a_picking_detail.FirstOrDefault<a_picking_detail>(x => x.PickingDetailId == serial.DetailId).a_order_detail.ItemMasterId),
                                    ItemUomId = new int?(pickingOrder.a_picking_detail.FirstOrDefault<a_picking_detail>(x => x.PickingDetailId == serial.DetailId).a_order_detail.ItemUomId),
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    IsPicked = true,
                                    IsIssued = true,
                                    UpdatedDate = new DateTime?(DateTime.Now)
                                };
                            }
                            else
                            {
                                // A serial found by EPC is stamped as regraded by this user and
                                // moved to staging.
                                itemSerial.RegradedBy = new int?(userId);
                                itemSerial.RegradedDate = new DateTime?(DateTime.Now);
                                itemSerial.IsPicked = true;
                                itemSerial.IsIssued = true;
                                itemSerial.BinId = stagingBinLocation.BinId;
                                itemSerial.UpdatedDate = new DateTime?(DateTime.Now);
                            }
                        }
                        else
                            itemSerial = new a_item_serial()
                            {
                                Serial = serial.SerialNo,
                                EncodedEPC = serial.SerialNo,
                                Qty = Decimal.Zero,
                                IsReceived = true,
                                ReceivedBy = new int?(userId),
                                ReceivedDate = new DateTime?(DateTime.Now),
                                BinId = stagingBinLocation.BinId,
                                ItemMasterId = new int?(pickingOrder.a_picking_detail.FirstOrDefault<a_picking_detail>(x => x.PickingDetailId == serial.DetailId).a_order_detail.ItemMasterId),
                                ItemUomId = new int?(pickingOrder.a_picking_detail.FirstOrDefault<a_picking_detail>(x => x.PickingDetailId == serial.DetailId).a_order_detail.ItemUomId),
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrintedCount = 0,
                                IsActive = true,
                                UpdatedDate = new DateTime?(DateTime.Now)
                            };
                        // For a new item serial, ItemSerialId is still the default here; the item
                        // serial after action overwrites it once the serial is inserted.
                        a_picking_serial a_picking_serial = new a_picking_serial()
                        {
                            ItemSerialId = itemSerial.ItemSerialId,
                            Qty = serial.Qty,
                            IsActive = true,
                            IsPicked = true,
                            PickedBy = new int?(userId),
                            PickedDate = new DateTime?(DateTime.Now),
                            PickingDetailId = serial.DetailId,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            a_item_serial = itemSerial,
                            LastSyncedDate = new DateTime?(DateTime.Now)
                        };
                        // The back-link lets that after action find this picking serial and write
                        // the real id.
                        itemSerial.a_picking_serial.Add(a_picking_serial);
                        pickingOrder.a_picking_detail.FirstOrDefault<a_picking_detail>(x => x.PickingDetailId == serial.DetailId).a_picking_serial.Add(a_picking_serial);
                    }
                    // The message has no closing bracket.
                    stringList.Add("Serial Picked [Serial: " + serial.SerialNo + "; Qty: " + serial.Qty.ToString());
                }
                // Totals are recomputed from all active, picked serials, earlier ones included.
                // For example, 2 already picked plus 3 now gives 5, written to PickedQty,
                // IssuedDOQty, IssuedQty and the order detail's PickedQty.
                pickingOrder.a_picking_detail.ToList<a_picking_detail>().ForEach(x =>
                {
                    Decimal num4 = x.a_picking_serial.Where<a_picking_serial>(b => b.IsPicked && b.IsActive).Sum<a_picking_serial>(s => s.Qty);
                    x.PickedQty = num4;
                    x.IssuedDOQty = num4;
                    x.IssuedQty = num4;
                    x.a_order_detail.PickedQty = x.a_picking_serial.Where<a_picking_serial>(c => c.IsPicked && c.IsActive).Sum<a_picking_serial>(s => s.Qty);
                });
                // Complete only when every detail is active and has nothing left, for example Qty
                // 5 and PickedQty 5. An inactive detail keeps the picking open.
                if (pickingOrder.a_picking_detail.All<a_picking_detail>(s => s.Qty - s.PickedQty <= 0M && s.IsActive))
                {
                    pickingOrder.IsIssued = true;
                    pickingOrder.IssuedBy = new int?(userId);
                    pickingOrder.IssuedDate = new DateTime?(DateTime.Now);
                    pickingOrder.IsIssuedDO = true;
                    pickingOrder.IssuedDOBy = new int?(userId);
                    pickingOrder.IssuedDODate = new DateTime?(DateTime.Now);
                    pickingOrder.IsPicked = true;
                    pickingOrder.PickedBy = new int?(userId);
                    pickingOrder.PickedDate = new DateTime?(DateTime.Now);
                    stringList.Add("Picking order [" + pickingOrder.RefNo + "] picking completed by " + userName + "!");
                }
                using (IDbTransaction dbTransaction = connection.BeginTransaction())
                {
                    // Saves the whole graph in one call: the picking, then details, order details,
                    // item serials and picking serials. Item serials come before picking serials,
                    // so the after action has filled ItemSerialId by the time picking serials are
                    // merged.
                    DapperExtensions.pipeline.Execute((System.Action) (() => context.BulkMerge<a_picking>(pickingOrder, Array.Empty<Func<a_picking, object>>()).AlsoBulkMerge<a_picking>(x => x.a_picking_detail, x => x.a_picking_detail.Select<a_picking_detail, a_order_detail>(s => s.a_order_detail), x => x.a_picking_detail.Select<a_picking_detail, IEnumerable<a_item_serial>>(s => s.a_picking_serial.Select<a_picking_serial, a_item_serial>(v => v.a_item_serial)), x => x.a_picking_detail.Select<a_picking_detail, ICollection<a_picking_serial>>(s => s.a_picking_serial))));
                    dbTransaction.Commit();
                }
                // Reloads the order with all its details, one row per detail, so the check below
                // sees the PickedQty just saved, including details not on this picking.
                aOrderList = connection.Query<a_order, a_order_detail, a_order>("select * from a_order a inner join a_order_detail b on a.OrderId = b.OrderId where b.OrderId = @OrderId", (header, detail) =>
                {
                    header.a_order_detail = header.a_order_detail ?? new List<a_order_detail>();
                    header.a_order_detail.Add(detail);
                    return header;
                }, new
                {
                    OrderId = pickingOrder.OrderId
                }, splitOn: "OrderDetailId").ToList<a_order>();
                // Same regrouping as the picking rows: the first order instance keeps one copy of
                // each detail.
                a_order order1 = aOrderList.GroupBy<a_order, long>(x => x.OrderId).Select<IGrouping<long, a_order>, a_order>(g =>
                {
                    a_order first = g.First<a_order>();
                    first.a_order_detail = g.Select<a_order, a_order_detail>(p => p.a_order_detail.Single<a_order_detail>()).ToList<a_order_detail>().GroupBy<a_order_detail, long>(a => a.OrderDetailId).Select<IGrouping<long, a_order_detail>, a_order_detail>(v => v.First<a_order_detail>()).ToList<a_order_detail>();
                    return first;
                }).FirstOrDefault<a_order>();
                // Same completion rule as the picking, applied to every detail of the order.
                if (order1.a_order_detail.All<a_order_detail>(s => s.Qty - s.PickedQty <= 0M && s.IsActive))
                {
                    order1.IsIssued = true;
                    order1.IssuedBy = new int?(userId);
                    order1.IssuedDate = new DateTime?(DateTime.Now);
                    order1.IsIssuedDO = true;
                    order1.IssuedDOBy = new int?(userId);
                    order1.IssuedDODate = new DateTime?(DateTime.Now);
                    order1.IsPicked = true;
                    order1.PickedBy = new int?(userId);
                    order1.PickedDate = new DateTime?(DateTime.Now);
                    stringList.Add("Reservation order [" + order1.RefNo + "] picking completed by " + userName + "!");
                }
                using (IDbTransaction dbTransaction = connection.BeginTransaction())
                {
                    // Only the order header is written; its details were already saved with the
                    // picking.
                    DapperExtensions.pipeline.Execute((System.Action) (() => context.BulkUpdate<a_order>(order1, Array.Empty<Func<a_order, object>>())));
                    dbTransaction.Commit();
                }
                // Set before the background task runs, so its outcome does not change the
                // response.
                batchResponse.Success = true;
                batchResponse.Message = "Picking successfully done";
                // Not awaited: this body may still run after the method has returned, and its
                // exceptions are not observed here.
                Task.Run(async () =>
                {
                    // Only non-RFID serials flagged as admin produce PickOut transactions.
                    List<JsonItemSerial> list = pickingList.ItemSerialList.Where<JsonItemSerial>(x => !x.IsRfid && x.IsAdmin).ToList<JsonItemSerial>();
                    if (list != null)
                    {
                        foreach (JsonItemSerial adminSerial in list)
                        {
                            // Matched on the linked item serial's Serial. Picking serials from
                            // earlier batches are searched too, and the first match wins.
                            a_picking_serial a_picking_serial = pickingOrder.a_picking_detail.SelectMany<a_picking_detail, a_picking_serial>(x => x.a_picking_serial).FirstOrDefault<a_picking_serial>(x => x.a_item_serial.Serial == adminSerial.SerialNo);
                            if (a_picking_serial != null)
                            {
                                transactions.Add(new TransactionModel()
                                {
                                    ItemSerialId = a_picking_serial.ItemSerialId,
                                    ItemMasterId = a_picking_serial.a_item_serial.ItemMasterId,
                                    Qty = a_picking_serial.Qty,
                                    WarehouseId = pickingList.Warehouse.WarehouseId,
                                    TransactionType = TransactionType.PickOut
                                });
                            }
                        }
                    }
                    // Bin summaries cover only picking serials added in this call, grouped by bin
                    // and item with a negative total. For example, 3 and 2 of one item in one bin
                    // give -5. The bin comes from a_bin as loaded by the first query, so a moved
                    // RFID serial counts against its former bin, and serials created here group
                    // under a null bin.
                    summaries.AddRange(pickingOrder.a_picking_detail.SelectMany<a_picking_detail, a_picking_serial>(x => x.a_picking_serial).Where<a_picking_serial>(x => !existingPickingSerials.Contains(x)).GroupBy(x => new
                    {
                        Bin = x.a_item_serial.a_bin?.BinId,
                        ItemMasterId = x.a_item_serial.ItemMasterId
                    }).Select(s => new SummaryModel()
                    {
                        Bin = s.FirstOrDefault<a_picking_serial>().a_item_serial.a_bin,
                        ItemMasterId = s.FirstOrDefault<a_picking_serial>().a_item_serial.ItemMasterId,
                        TotalQty = -s.Sum<a_picking_serial>(a => a.Qty)
                    }).ToList<SummaryModel>());
                    // Each write is skipped when its list is empty.
                    if (transactions.Count != 0)
                        await InventoryHelper.UpdateSerialTransactionWithConnAsync(transactionId, transactions, userId, userName, ipAddress, compId, TransactionType.Picking);
                    if (summaries.Count != 0)
                        await InventoryHelper.UpdateBinSummaryWithConnAsync(summaries, compId);
                    if (stringList.Count != 0)
                        await Logger.LogWithConnAsync(TransactionType.Picking.ToString(), stringList);
                });
            }
            else
            {
                // The picking query returned no rows, so nothing is changed or saved.
                batchResponse.Success = false;
                batchResponse.Message = "Order not found";
            }
        }
        return batchResponse;
    }
}
