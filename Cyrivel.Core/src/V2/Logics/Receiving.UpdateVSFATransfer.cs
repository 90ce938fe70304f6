/*
 * Receives a VSFA transfer into a warehouse staging bin inside one transaction. UpdateVSFATransfer
 * marks fully scanned delivery order serials as received and loads the matching item serial rows.
 * It adjusts those rows in memory: quantity serials gain the scanned quantity, and RFID tags move
 * to the staging bin and add to a per-item row whose serial is the item code. It then reloads the
 * delivery orders to raise received quantities and close completed orders. Invalid scans are
 * stored and emailed, changes are bulk written, transactions, bin summaries and logs are recorded,
 * integration starts in the background when enabled, and completion emails go out before commit.
 */
using Cyrivel.Core.V2.Helpers;
using Dapper;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Each entry in receivingList.ItemSerialList carries a serial, its quantity, an RFID flag
        /// and the delivery order, detail and serial ids it belongs to. Its IsDuplicate flag is set
        /// here for RFID tags and then decides what counts toward received quantities, bin
        /// summaries and integration.
        /// </summary>
        public static void UpdateVSFATransfer(int compId, int userId, string userName, string ipAddress, JsonItemSerialList receivingList)
        {
            // A five-minute timeout applies to the whole scope, which covers every query and bulk
            // write below that enlists in it.
            var transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(5)
            };

            // The V2 logger writes the final summary in logDescription. The V1 logger below is
            // only used inside the background integration task.
            var logHelper = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateVSFATransfer",
                CompId = compId
            };

            var loggerV1 = new Cyrivel.Core.Helpers.LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateVSFATransfer"
            };

            // If any step throws before scope.Complete, disposing the scope rolls back the
            // enlisted database work.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions))
            using (var conn = new Data.Model.CyrivelDataEntities().Database.Connection)
            {
                // Timestamp to the millisecond, in the form yyyyMMddHHmmssfff. It links the serial
                // transactions and any invalid scan rows written by this call.
                var transId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                // Messages gathered through the method and written in one logHelper.Log call after
                // the bulk writes.
                var logDescription = new List<string>();

                // Per-item quantity summaries for the staging bin, later passed to
                // InventoryHelper.UpdateBinSummary.
                var bins = new List<Models.SummaryModel>();
                var receivingTran = new List<Models.TransactionModel>();
                // Rows for wrong scans. When this list is non-empty, the bulk write chain also
                // inserts them.
                var invalidDeliveryOrderNumbers = new List<Data.Model.a_invalid_scan>();

                var company = StandardHelper.GetCompany(compId);
                // Every new or moved item serial is placed in this staging bin of the receiving
                // warehouse.
                var receivingBin = StandardHelper.GetStagingBinLocation(receivingList.Warehouse.WarehouseId);

                if (company.EnableDebugMode)
                {
                    // With debug mode on, the whole incoming payload is logged as JSON so a
                    // request can be inspected afterwards.
                    logDescription.Add($"Pelvilix Incoming VSFA Transfer Receiving {Newtonsoft.Json.JsonConvert.SerializeObject(receivingList)}");
                }

                // Transfer Receiving Qty
                @conn.Execute("update a_delivery_order_serial set IsReceived = b'1', ReceivedBy = @UserId, ReceivedDate = now() where DeliveryOrderSerialId in @Serials and DeliveryOrderSerialId > 0" , new
                {
                    UserId = userId,
                    Serials = receivingList.ItemSerialList.Where(d => (d.OriginalQty - d.Qty) <= 0).Select(x => x.DeliveryOrderSerialId)
                });

                // Update into WMS
                var totalItemSerialSQL = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid inner join a_item_master g on g.itemmasterid = a.itemmasterid where a.Serial in @Serials or (a.Serial = g.Code and d.WarehouseId = @WarehouseId and g.ItemMasterId in (select s.ItemMasterId from a_item_serial s where s.Serial in @Serials))";
                // Loads the rows for the scanned serials themselves, plus the per-item rows in the
                // receiving warehouse whose Serial equals the item code, for items that appear
                // among the scanned serials. Only the first of these sets is filtered by anything
                // other than serial, so the scanned serials can come from any warehouse.
                var totalItemSerial = @conn.Query<Data.Model.a_item_serial, Data.Model.a_bin, Data.Model.a_zone, Data.Model.a_warehouse, Data.Model.a_entity, Data.Model.a_entity_group, Data.Model.a_item_master, Data.Model.a_item_serial>(totalItemSerialSQL,
                    (header, bin, zone, warehouse, entity, entitygroup, itemmaster) =>
                    {
                        // Wires the navigation properties so later lookups can read
                        // a_bin.a_zone.WarehouseId and a_item_master.Code without further queries.
                        header.a_bin = bin;
                        header.a_item_master = itemmaster;
                        bin.a_zone = zone;
                        zone.a_warehouse = warehouse;
                        warehouse.a_entity = entity;
                        entity.a_entity_group = entitygroup;
                        return header;
                    }, new
                    {
                        Serials = receivingList.ItemSerialList.Select(x => x.SerialNo),
                        WarehouseId = receivingList.Warehouse.WarehouseId
                    }, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId").ToList();

                // Quantity serials and RFID tags take different paths: the first accumulate
                // quantity, the second move as individual tags.
                var nonRfidSerials = receivingList.ItemSerialList.Where(x => x.IsRfid == false).ToList();
                var rfidTagSerials = receivingList.ItemSerialList.Where(x => x.IsRfid).ToList();

                if (nonRfidSerials != null && nonRfidSerials.Count() > 0)
                {
                    foreach (var nonRfidSerial in nonRfidSerials)
                    {
                        // A matching serial only counts when it already sits in the receiving
                        // warehouse. The same serial in another warehouse leads to a new row
                        // instead.
                        var serial = totalItemSerial.FirstOrDefault(x => x.Serial == nonRfidSerial.SerialNo && x.a_bin.a_zone.WarehouseId == receivingList.Warehouse.WarehouseId);

                        if (serial != null)
                        {
                            // For example, an existing row with Qty 4 and a scan of 6 ends at 10.
                            serial.Qty = serial.Qty + nonRfidSerial.Qty;
                        }
                        else
                        {
                            // A new quantity row goes into the staging bin. a_bin is set as well
                            // as BinId because the lookups here read the navigation property.
                            var newItem = new Data.Model.a_item_serial
                            {
                                Serial = nonRfidSerial.SerialNo,
                                EncodedEPC = nonRfidSerial.SerialNo,
                                Qty = nonRfidSerial.Qty,
                                IsReceived = true,
                                ReceivedBy = userId,
                                ReceivedDate = DateTime.Now,
                                BinId = receivingBin.BinId,
                                ItemMasterId = nonRfidSerial.ItemMasterId,
                                ItemUomId = nonRfidSerial.ItemUomId,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrintedCount = 0,
                                IsActive = true,
                                a_bin = receivingBin
                            };

                            // Adding the row to the working list is what lets the final BulkMerge
                            // insert it.
                            totalItemSerial.Add(newItem);
                        }
                    }
                }

                if (rfidTagSerials != null && rfidTagSerials.Count() > 0)
                {
                    foreach (var rfidSerial in rfidTagSerials)
                    {
                        // Unlike quantity serials, a tag is matched by serial alone, because it
                        // normally still sits in the source warehouse.
                        var serial = totalItemSerial.FirstOrDefault(x => x.Serial == rfidSerial.SerialNo);

                        // The tag moves only if it is known and not already in the staging bin. An
                        // unknown tag, or one already there, falls to the duplicate branch.
                        if (serial != null && serial.BinId != receivingBin.BinId)
                        {
                            // Clearing the picked, issued and in-transit flags makes the tag a
                            // plain received item in its new bin.
                            serial.IsReceived = true;
                            serial.IsPicked = false;
                            serial.IsIssued = false;
                            serial.IsTransferTransit = false;
                            serial.BinId = receivingBin.BinId;

                            // This is the per-item row loaded by the query's second condition. For
                            // example, a tag of Qty 1 on a grouped row of Qty 20 raises it to 21.
                            var grouped = totalItemSerial.FirstOrDefault(x => x.Serial == serial.a_item_master.Code && x.a_bin.a_zone.WarehouseId == receivingList.Warehouse.WarehouseId);

                            if (grouped != null)
                            {
                                grouped.Qty += serial.Qty;
                                // Removing and adding again keeps the same object in the list,
                                // only moved to its end.
                                totalItemSerial.Remove(grouped);
                                totalItemSerial.Add(grouped);
                            }
                            else
                            {
                                // With no per-item row yet in the receiving warehouse, one is
                                // created in the staging bin. It starts at the tag's quantity and
                                // uses the item code as serial and EPC.
                                grouped = new Data.Model.a_item_serial
                                {
                                    Serial = serial.a_item_master.Code,
                                    EncodedEPC = serial.a_item_master.Code,
                                    Qty = serial.Qty,
                                    IsReceived = true,
                                    ReceivedBy = userId,
                                    ReceivedDate = DateTime.Now,
                                    BinId = receivingBin.BinId,
                                    ItemMasterId = serial.ItemMasterId,
                                    ItemUomId = serial.ItemUomId,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    IsActive = true,
                                    a_bin = receivingBin
                                };

                                totalItemSerial.Add(grouped);
                            }
                        }
                        else
                        {
                            // Unknown tags and tags already in the staging bin are flagged.
                            // Flagged entries add nothing to received quantities, bin summaries or
                            // integration details.
                            rfidSerial.IsDuplicate = true;

                            if (serial != null)
                            {
                                // A known tag already in the staging bin only gets regraded
                                // stamps. It stays in the list, so the merge still writes it.
                                serial.RegradedBy = userId;
                                serial.RegradedDate = DateTime.Now;
                            }
                        }
                    }
                }

                // Logs every row in the working list, including loaded rows that no scan changed.
                totalItemSerial.ForEach(y => logDescription.Add($"Serial [{y.Serial}] received by {userName}!"));

                var query = @"select * from a_delivery_order a inner join a_delivery_order_detail b on a.DeliveryOrderId = b.DeliveryOrderId inner join a_delivery_order_serial c on c.DeliveryOrderDetailId = b.DeliveryOrderDetailId inner join a_picking_serial d on d.PickingSerialId = c.PickingSerialId inner join a_item_serial e on e.ItemSerialId = d.ItemSerialId inner join a_bin f on f.BinId = e.BinId inner join a_zone g on g.ZoneId = f.ZoneId inner join a_warehouse h on h.warehouseid = g.warehouseid inner join a_entity i on i.entityid = h.entityid inner join a_entity_group j on j.entitygroupid = i.entitygroupid inner join a_order k on k.orderid = a.orderid inner join a_order_detail l on l.orderid = k.orderid inner join a_item_master m on m.itemmasterid = b.itemmasterid where a.DeliveryOrderId in @OrderIds";

                // Thirteen-way multi-mapping. The twelve splitOn columns mark where each type's
                // columns begin. Each joined row yields its own delivery order object holding
                // exactly one detail, one delivery order serial and one order detail.
                var receivingOrders = @conn.Query<Data.Model.a_delivery_order>(query, new[]
                    {
                        typeof(Data.Model.a_delivery_order),
                        typeof(Data.Model.a_delivery_order_detail),
                        typeof(Data.Model.a_delivery_order_serial),
                        typeof(Data.Model.a_picking_serial),
                        typeof(Data.Model.a_item_serial),
                        typeof(Data.Model.a_bin),
                        typeof(Data.Model.a_zone),
                        typeof(Data.Model.a_warehouse),
                        typeof(Data.Model.a_entity),
                        typeof(Data.Model.a_entity_group),
                        typeof(Data.Model.a_order),
                        typeof(Data.Model.a_order_detail),
                        typeof(Data.Model.a_item_master)
                    },
                    objects =>
                    {
                        var deliveryOrder = (Data.Model.a_delivery_order)objects[0];
                        var d = (Data.Model.a_delivery_order_detail)objects[1];
                        var ds = (Data.Model.a_delivery_order_serial)objects[2];
                        var pd = (Data.Model.a_picking_serial)objects[3];
                        var itemSerial = (Data.Model.a_item_serial)objects[4];
                        var bin = (Data.Model.a_bin)objects[5];
                        var zs = (Data.Model.a_zone)objects[6];
                        var w = (Data.Model.a_warehouse)objects[7];
                        var e = (Data.Model.a_entity)objects[8];
                        var eg = (Data.Model.a_entity_group)objects[9];
                        var o = (Data.Model.a_order)objects[10];
                        var od = (Data.Model.a_order_detail)objects[11];
                        var i = (Data.Model.a_item_master)objects[12];

                        // The collections are created on demand so the single item of this row can
                        // be added.
                        deliveryOrder.a_delivery_order_detail = deliveryOrder.a_delivery_order_detail ?? new List<Data.Model.a_delivery_order_detail>();
                        deliveryOrder.a_delivery_order_detail.Add(d);

                        d.a_delivery_order_serial = d.a_delivery_order_serial ?? new List<Data.Model.a_delivery_order_serial>();
                        d.a_delivery_order_serial.Add(ds);
                        d.a_item_master = i;

                        // The order-detail join matches only on order id, so each serial row
                        // repeats once per order detail. The grouping below removes the repeats.
                        deliveryOrder.a_order = o;
                        o.a_order_detail = o.a_order_detail ?? new List<Data.Model.a_order_detail>();
                        o.a_order_detail.Add(od);

                        ds.a_picking_serial = pd;
                        pd.a_item_serial = itemSerial;
                        itemSerial.a_bin = bin;
                        bin.a_zone = zs;
                        zs.a_warehouse = w;
                        w.a_entity = e;
                        e.a_entity_group = eg;
                        return deliveryOrder;
                    }, new
                    {
                        OrderIds = receivingList.ItemSerialList.Select(x => x.OrderId)
                    }, splitOn: "DeliveryOrderDetailId, DeliveryOrderSerialId, PickingSerialId, ItemSerialId, BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, OrderId, OrderDetailId, ItemMasterId");

                // Collapses the per-row objects into one delivery order per id. For example, one
                // order with 2 details of 3 serials each and 2 order details returns 12 rows. They
                // group into one order with 2 details, each holding its 3 distinct serials, and 2
                // order details.
                var orders = receivingOrders.GroupBy(x => x.DeliveryOrderId)
                    .Select(g =>
                    {
                        var first = g.First();

                        // Single works because every row object carries exactly one detail. Within
                        // each detail id, the first instance is kept and given the distinct
                        // serials from all its rows.
                        first.a_delivery_order_detail = g.Select(p => p.a_delivery_order_detail.Single()).ToList().GroupBy(a => a.DeliveryOrderDetailId).Select(v =>
                        {
                            var firstDetail = v.First();
                            firstDetail.a_delivery_order_serial = v.Select(b => b.a_delivery_order_serial.Single()).GroupBy(b => b.DeliveryOrderSerialId).Select(b => b.First()).ToList();
                            return firstDetail;
                        }).ToList();

                        // Order details are deduplicated by OrderDetailId in the same way.
                        first.a_order.a_order_detail = g.Select(o => o.a_order.a_order_detail.Single()).ToList().GroupBy(n => n.OrderDetailId).Select(s => s.First()).ToList();
                        return first;
                    }).ToList();

                foreach (var order in orders)
                {
                    foreach (var detail in order.a_delivery_order_detail.ToList())
                    {
                        // Adds the quantities of all non-duplicate scans pointing at this detail
                        // through DetailId, on top of the stored ReceivedQty.
                        detail.ReceivedQty += receivingList.ItemSerialList.Where(x => x.DetailId == detail.DeliveryOrderDetailId && x.IsDuplicate == false).Sum(d => d.Qty);
                    }

                    // An order closes only when no detail has quantity outstanding. For example,
                    // Qty 10 with ReceivedQty 6 plus a scan of 4 reaches 10, and 10 - 10 <= 0
                    // holds. A detail left at 9 keeps the order open.
                    if (order.a_delivery_order_detail.All(s => s.Qty - s.ReceivedQty <= 0))
                    {
                        order.IsReceived = true;
                        order.ReceivedBy = userId;
                        order.ReceivedDate = DateTime.Now;
                        logDescription.Add($"Receiving order [{order.DeliveryRefNo}] received by {userName}!");
                    }
                }

                // One inbound transaction per delivery order serial of every loaded order, whether
                // or not it was scanned in this call. Its quantity comes from the picking serial.
                receivingTran = orders.SelectMany(x => x.a_delivery_order_detail.SelectMany(a => a.a_delivery_order_serial)).Select(y =>
                {
                    return new Models.TransactionModel
                    {
                        ItemSerialId = y.a_picking_serial.ItemSerialId,
                        ItemMasterId = y.a_picking_serial.a_item_serial.ItemMasterId,
                        Qty = y.a_picking_serial.Qty,
                        WarehouseId = receivingList.Warehouse.WarehouseId,
                        TransactionId = y.DeliveryOrderSerialId,
                        TransactionType = TransactionType.VSFA_In
                    };
                }).ToList();

                // Computed after the RFID loop, which is where IsDuplicate gets set.
                var nonDuplicateSerials = receivingList.ItemSerialList.Where(x => x.IsDuplicate == false).ToList();

                if (nonDuplicateSerials != null && nonDuplicateSerials.Count() > 0)
                {
                    // Keeps only the delivery order serials matched by a non-duplicate scan and
                    // groups their picking serials by source bin and item. The summary is booked
                    // against the staging bin. For example, picking quantities 2 and 3 of one item
                    // from one bin give TotalQty 5.
                    bins.AddRange(orders.SelectMany(x => x.a_delivery_order_detail.SelectMany(v => v.a_delivery_order_serial.Join(nonDuplicateSerials, item1 => item1.DeliveryOrderSerialId, item2 => item2.DeliveryOrderSerialId, (item1, item2) => { return item1; })).Select(b => b.a_picking_serial))
                        .GroupBy(x => new { x.a_item_serial.BinId, x.a_item_serial.ItemMasterId })
                        .Select(s =>
                        {
                            return new Models.SummaryModel
                            {
                                Bin = receivingBin,
                                ItemMasterId = s.FirstOrDefault().a_item_serial.ItemMasterId,
                                TotalQty = s.Sum(a => a.Qty)
                            };
                        }).ToList());
                }

                // Insert invalid scans
                if (receivingList.WrongSerialList != null && receivingList.WrongSerialList.Count() > 0)
                {
                    // One lookup for the distinct codes of the wrong scans. Codes not found get a
                    // null ItemMasterId and an "Invalid SKU" description below.
                    var itemmaster = @conn.Query<Data.Model.a_item_master>("select * from a_item_master where Code in @Codes", new
                    {
                        Codes = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => d.FirstOrDefault().ItemMasterCode)
                    }).ToList();

                    // One invalid scan row per wrong scan, all sharing this call's transId.
                    // IsNotified starts false.
                    foreach (var wrongserial in receivingList.WrongSerialList.ToList())
                    {
                        invalidDeliveryOrderNumbers.Add(new Data.Model.a_invalid_scan
                        {
                            TranId = transId,
                            TranType = "VSFA Receiving",
                            WarehouseId = receivingList.Warehouse.WarehouseId,
                            ItemMasterId = itemmaster.FirstOrDefault(x => x.Code == wrongserial.ItemMasterCode)?.ItemMasterId,
                            ItemMasterCode = wrongserial.ItemMasterCode,
                            Serial = wrongserial.EpcNo,
                            DeliveryOrderId = wrongserial.OrderId,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsNotified = false
                        });
                    }

                    var invalids = new List<Cyrivel.Core.Models.Pelvilix.InvalidScanModel>();

                    // A single notice is built. Its OrderId comes from the first wrong scan even
                    // when the wrong scans name several orders. The listing sums quantity per
                    // code.
                    invalids.Add(new Cyrivel.Core.Models.Pelvilix.InvalidScanModel
                    {
                        OrderId = receivingList.WrongSerialList.FirstOrDefault().OrderId,
                        Listing = receivingList.WrongSerialList.GroupBy(x => x.ItemMasterCode).Select(d => new Cyrivel.Core.Models.Pelvilix.InvalidItem
                        {
                            SKU = d.FirstOrDefault().ItemMasterCode,
                            Description = itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode) != null ? itemmaster.FirstOrDefault(y => y.Code == d.FirstOrDefault().ItemMasterCode).Description : "Invalid SKU",
                            Qty = (int)d.Sum(f => f.Qty),
                            ScannedDate = DateTime.Now
                        }).ToList()
                    });

                    // The email goes out while the transaction is still open, before
                    // scope.Complete.
                    EmailHelper.SendInvalidScanEmail(compId, false, invalids);
                }


                // Delivery Order
                if (invalidDeliveryOrderNumbers.Count == 0)
                {
                    // Updates the orders and their details. BulkMerge then upserts the item serial
                    // list, so it updates changed loaded rows and inserts the new staging rows.
                    conn.BulkUpdate(orders).AlsoBulkUpdate(x => x.SelectMany(a => a.a_delivery_order_detail).ToList()).BulkMerge(totalItemSerial);
                }
                else
                {
                    // Same chain as above, with the invalid scan rows inserted before the item
                    // serial merge.
                    conn.BulkUpdate(orders).AlsoBulkUpdate(x => x.SelectMany(a => a.a_delivery_order_detail).ToList()).BulkInsert(invalidDeliveryOrderNumbers).BulkMerge(totalItemSerial);
                }
                

                // Records the inbound transactions under this call's transId, then the staging bin
                // summaries, then the collected log lines.
                InventoryHelper.UpdateSerialTransaction(transId, receivingTran, userId);
                InventoryHelper.UpdateBinSummary(bins, compId);
                logHelper.Log(TransactionType.VSFA_In.ToString(), logDescription);

                // Call Transfer Integration
                if (company.EnableIntegration)
                {
                    // The task is not awaited, so the method can return and the scope can complete
                    // before integration finishes. Any exception inside is caught and logged
                    // rather than surfacing to the caller.
                    Task.Run(async () =>
                    {
                        try
                        {
                            foreach (var order in orders)
                            {
                                // One confirmation per loaded order. The two warehouse codes come
                                // from the order's destination and source warehouses. A null
                                // DestinationWarehouseId throws on .Value, is caught below, and
                                // skips the remaining orders.
                                var transferIn = new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationModel
                                {
                                    SUNO = StandardHelper.GetWarehouse(order.a_order.DestinationWarehouseId.Value).Code,
                                    WHLO = StandardHelper.GetWarehouse(order.a_order.WarehouseId).Code,
                                    RIDN = order.DeliveryRefNo,
                                    MSGN = "",
                                    TransferInConfirmationDetails = nonDuplicateSerials.Where(x => x.OrderId == order.DeliveryOrderId).GroupBy(x => x.ItemMasterId).Select(grp => new Cyrivel.Core.Models.Pelvilix.TransferInConfirmationDetail
                                    {
                                        RIDI = order.a_delivery_order_detail.FirstOrDefault(x => x.DeliveryOrderDetailId == grp.FirstOrDefault().DetailId).Remarks,
                                        DLIX = order.a_delivery_order_detail.FirstOrDefault(x => x.DeliveryOrderDetailId == grp.FirstOrDefault().DetailId).Remarks,
                                        RIDL = order.a_order.a_order_detail.FirstOrDefault(x => x.ItemMasterId == grp.FirstOrDefault().ItemMasterId).LineNo.ToString(),
                                        ITNO = order.a_delivery_order_detail.FirstOrDefault(x => x.DeliveryOrderDetailId == grp.FirstOrDefault().DetailId).a_item_master.Code,
                                        RVQA = grp.Sum(d => (int)d.Qty).ToString(),
                                        RPDT = DateTime.Now.ToString("yyyyMMdd")
                                    }).ToList()
                                };

                                loggerV1.Log(1, TransactionType.PELVILIX.ToString(), "VSFA transfer receiving integration initiated", null);

                                // Orders are confirmed one after another. Each call is awaited
                                // before the next order's model is built.
                                await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.TransferInConfirmation(compId, userId, userName, transferIn, true, $"VSFATransferReceiving", order.DeliveryOrderId);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged through the V1 logger only. Nothing reaches
                            // the caller or the transaction.
                            var message = LogHelper.GetExceptionMessage(ex);
                            loggerV1.Log(1, TransactionType.PELVILIX.ToString(), $"VSFA transfer receiving integration exception occured: {message}", null);
                        }
                    });
                }

                // Notifications
                foreach (var order in orders)
                {
                    // IsReceived holds the value loaded from the database or the one set above, so
                    // this covers every order whose details are all fully received.
                    if (order.IsReceived)
                    {
                        var type = "Transfer In (Completed)";

                        // The completion email is sent only when the company has an active
                        // notification of this name.
                        var notificationId = conn.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new { Type = type, compId = compId });

                        if (notificationId != null)
                        {
                            EmailHelper.SendDODNMappedEmail(compId, order.DeliveryOrderId, false, type);
                        }
                    }
                }

                // Commits the enlisted work. Emails and the integration task started above are not
                // undone if the commit itself fails.
                scope.Complete();
            }
        }
    }
}
