/*
 * Records a completed transfer pick for a list of scanned item serials. It loads the registered
 * serials and inserts any new ones, then updates their flags, quantities and bins. It then builds
 * an order with one picking and one delivery order, each with detail and serial rows, and writes
 * that graph in one transaction. The AfterAction hooks registered on the Dapper Plus context copy
 * each generated key into the matching child collections. Every database step goes through
 * DapperExtensions.pipeline.Execute, and printing and optional integration start afterwards as
 * background tasks that are not awaited.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using JsonDataClass;
using MongoDB.Driver;

using Dapper;
using Polly;
using Polly.Retry;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using System.Data;
using System.Data.Entity.ModelConfiguration;
using IsolationLevel = System.Data.IsolationLevel;
using System.Dynamic;
using System.Data.Common;
using System.Threading.Tasks;
using MySqlConnection = MySql.Data.MySqlClient.MySqlConnection;
using MySqlCommand = MySql.Data.MySqlClient.MySqlCommand;
using MySqlDataReader = MySql.Data.MySqlClient.MySqlDataReader;
using LogHelper = Cyrivel.Core.V2.Helpers.LogHelper;
//V1
using LogHelper2 = Cyrivel.Core.Helpers.LogHelper;
//V2
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        /// <summary>
        /// Reads pickingList.ItemSerialList, Warehouse and DestinationLocation without null checks.
        /// Success is true both when the transfer is written and when the list is empty. Exceptions
        /// from the database steps reach the caller.
        /// </summary>
        public static JsonBatchResponse CreatePelvilixTransferPicking_V2(int userId, int compId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            JsonBatchResponse response = new JsonBatchResponse();
            LogHelper Logger = new LogHelper { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "CreatePelvilixTransferPicking", CompId = compId };
            LogHelper2 LoggerV1 = new LogHelper2 { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "CreatePelvilixTransferPicking" };

            // Loaded before the connection opens. Only its IsPrinter2Active and EnableIntegration
            // values are used, both after the write.
            a_company company = StandardHelper.GetCompany(compId);

            // The using block disposes this connection when the method returns or throws, and the
            // transactions below run on it.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The connection has to be open before BeginTransaction or the Query calls below
                // can use it.
                DapperExtensions.pipeline.Execute(() => connection.Open());

                string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                List<string> logDescription = new List<string>();
                List<TransactionModel> transactions = new List<TransactionModel>();
                List<SummaryModel> summaries = new List<SummaryModel>();

                List<a_picking_serial> pickingSerials = new List<a_picking_serial>();
                List<a_order> newOrders = new List<a_order>();

                // Stays null only when no serials were supplied. Otherwise it holds every serial
                // row that the later steps look up by id or serial text and then change in place.
                List<a_item_serial> result = null;

                a_delivery_order newDefaultDeliveryOrder = new a_delivery_order();

                // Identity names the property that receives the generated key. AfterAction then
                // runs for each entity of that type the context processes. For example, if an
                // a_order gets OrderId 501, its pickings, order details and delivery orders all
                // receive OrderId 501 before they are inserted.
                DapperPlusContext context = new DapperPlusContext(connection);
                context.Entity<a_picking_serial>()
                       .Identity(x => x.PickingSerialId)
                       .AfterAction((ActionType, x) =>
                       {
                           // Only insert and merge yield the key that the children need. Other
                           // action kinds leave the children untouched.
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_delivery_order_serial.ToList().ForEach(s =>
                               {
                                   s.PickingSerialId = x.PickingSerialId;
                               });
                           }
                       });

                // A delivery order serial has two parents, so it gets DeliveryOrderDetailId here
                // and PickingSerialId from the a_picking_serial hook.
                context.Entity<a_delivery_order_detail>()
                       .Identity(x => x.DeliveryOrderDetailId)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_delivery_order_serial.ToList().ForEach(s =>
                               {
                                   s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                               });
                           }
                       });

                context.Entity<a_delivery_order>()
                       .Identity(x => x.DeliveryOrderId)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_delivery_order_detail.ToList().ForEach(s =>
                               {
                                   s.DeliveryOrderId = x.DeliveryOrderId;
                               });
                           }
                       });

                // Passes PickingDetailId down to the picking serials, which then pass their own
                // key to the delivery order serials.
                context.Entity<a_picking_detail>()
                       .Identity(x => x.PickingDetailId)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_picking_serial.ToList().ForEach(s =>
                               {
                                   s.PickingDetailId = x.PickingDetailId;
                               });
                           }
                       });

                // A picking detail also has two parents: it takes OrderDetailId here and PickingId
                // from the a_picking hook.
                context.Entity<a_order_detail>()
                       .Identity(x => x.OrderDetailId)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_picking_detail.ToList().ForEach(s =>
                               {
                                   s.OrderDetailId = x.OrderDetailId;
                               });
                           }
                       });

                context.Entity<a_picking>()
                       .Identity(x => x.PickingId)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_picking_detail.ToList().ForEach(s =>
                               {
                                   s.PickingId = x.PickingId;
                               });
                           }
                       });

                // a_order is the root, and its key goes to all three of its child collections.
                context.Entity<a_order>()
                       .Identity(x => x.OrderId)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_picking.ToList().ForEach(s =>
                               {
                                   s.OrderId = x.OrderId;
                               });
                               x.a_order_detail.ToList().ForEach(s =>
                               {
                                   s.OrderId = x.OrderId;
                               });
                               x.a_delivery_order.ToList().ForEach(s =>
                               {
                                   s.OrderId = x.OrderId;
                               });
                           }
                       });

                DapperExtensions.pipeline.Execute(() => context.BulkInsert());

                // Registered serials (ItemSerialId above zero) are loaded with their item master.
                var registeredSerialIds = pickingList.ItemSerialList.Where(x => x.ItemSerialId > 0).Select(x => x.ItemSerialId).Distinct().ToList();
                if (registeredSerialIds.Any())
                {
                    // splitOn starts the a_item_master columns at ItemMasterId, and each serial
                    // gets its master attached. Dapper expands the list parameter into an IN list.
                    // The attached master's Code is used later to find the parent serial.
                    DapperExtensions.pipeline.Execute(() => result = connection.Query<a_item_serial, a_item_master, a_item_serial>("select * from a_item_serial a inner join a_item_master b on a.ItemMasterId = b.ItemMasterId where a.ItemSerialId in @ItemSerialId", (s, m) => { s.a_item_master = m; return s; }, new { ItemSerialId = registeredSerialIds }, splitOn: "ItemMasterId").ToList());
                }

                // Entries with an ItemSerialId of zero or less have no row yet, so each one is
                // inserted as a new serial.
                var selectedSerials = pickingList.ItemSerialList.Where(x => x.ItemSerialId <= 0).ToList();

                if (selectedSerials.Any())
                {
                    if (result == null)
                    {
                        result = new List<a_item_serial>();
                    }

                    // The new row's Serial text comes from the input's ItemMasterCode, and all of
                    // its status flags start false. Because ReservedFlag is false, these rows
                    // later take the quantity-subtraction branch.
                    var newSerials = selectedSerials.Select(pickingItem => new a_item_serial
                    {
                        CreatedBy = userId,
                        Serial = pickingItem.ItemMasterCode,
                        BinId = pickingItem.BinId,
                        Qty = pickingItem.Qty,
                        ReceivedDate = DateTime.Now,
                        ReservedFlag = false,
                        IsPicked = false,
                        IsIssued = false,
                        IsTransferTransit = false
                    }).ToList();

                    // The inserts and the reload share one transaction, so an exception rolls back
                    // every serial inserted here before it is rethrown.
                    using (System.Data.Common.DbTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            DapperExtensions.pipeline.Execute(() => newSerials = newSerials.Select(x =>
                            {
                                // The int returned by Insert is stored as the row's ItemSerialId.
                                // The ToList inside the lambda makes the inserts run within the
                                // pipeline call.
                                x.ItemSerialId = connection.Insert<int>(x, transaction);
                                return x;
                            }).ToList());

                            // The inner joins mean a serial is returned only if it has a bin,
                            // zone, warehouse, entity, entity group, item master and UOM. The
                            // match is on Serial text, so any existing rows with the same text
                            // come back as well.
                            string query = @"select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid inner join a_entity e on d.entityid = e.entityid inner join a_entity_group f on e.entitygroupid = f.entitygroupid inner join a_item_master g on g.ItemMasterId = a.ItemMasterId inner join a_item_uom h on h.ItemUomId = a.ItemUomId where Serial IN @Serials";

                            // The splitOn columns mark where each joined table starts, in the
                            // order of the type array. The map links bin to zone to warehouse to
                            // entity to entity group, and attaches the item master and UOM to the
                            // serial.
                            List<a_item_serial> newSerialsWithDetails = connection.Query<a_item_serial>(query,
                                new[] { typeof(a_item_serial), typeof(a_bin), typeof(a_zone), typeof(a_warehouse),
                                    typeof(a_entity), typeof(a_entity_group), typeof(a_item_master), typeof(a_item_uom) },
                                    map: objects =>
                                    {
                                        a_item_serial a = (a_item_serial)objects[0];
                                        a_bin dt = (a_bin)objects[1];
                                        a_zone z = (a_zone)objects[2];
                                        a_warehouse zg = (a_warehouse)objects[3];
                                        a_entity curr = (a_entity)objects[4];
                                        a_entity_group cg = (a_entity_group)objects[5];
                                        a_item_master t = (a_item_master)objects[6];
                                        a_item_uom uom = (a_item_uom)objects[7];
                                        a.a_bin = dt;
                                        dt.a_zone = z;
                                        z.a_warehouse = zg;
                                        zg.a_entity = curr;
                                        curr.a_entity_group = cg;
                                        a.a_item_master = t;
                                        a.a_item_uom = uom;
                                        return a;
                                    },
                                    param: new
                                    {
                                        Serials = newSerials.Select(x => x.Serial)
                                    },
                                    transaction: transaction, splitOn: "BinId, ZoneId, WarehouseId, EntityId, EntityGroupId, ItemMasterId, ItemUomId").ToList();

                            result.AddRange(newSerialsWithDetails);
                            transaction.Commit();
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }

                    // For each new serial, result now holds both the reloaded row and the inserted
                    // object. They share the same ItemSerialId, so a FirstOrDefault lookup by id
                    // returns the reloaded row, which was added first.
                    result.AddRange(newSerials);
                }

                // result stays null only when no serials were supplied. In that case nothing is
                // picked, yet the response still reports success with "Serials not found".
                if (result != null)
                {
                    List<a_item_serial> serials = result.ToList();

                    foreach (var pickingItem in pickingList.ItemSerialList)
                    {
                        // The input's ItemMasterCode is matched against the serial text, and the
                        // first match wins. This is how the input entries for new serials receive
                        // their generated ItemSerialId.
                        var serial = serials.FirstOrDefault(x => x.Serial == pickingItem.ItemMasterCode);

                        if (serial != null)
                        {
                            pickingItem.ItemSerialId = serial.ItemSerialId;
                        }
                    }

                    List<JsonItemSerial> pickedSerials = pickingList.ItemSerialList.ToList();

                    // Each input serial is looked up again by id in result, and that row is
                    // changed in place for the bulk merge further down.
                    foreach (var srl in pickedSerials)
                    {
                        var serial = result.FirstOrDefault(x => x.ItemSerialId == srl.ItemSerialId);

                        // A reserved serial is fully consumed. A serial text of 24 or more
                        // characters is marked picked and issued. It is then either put in transit
                        // to a VSFA destination or moved to the destination warehouse's staging
                        // bin.
                        if (serial.ReservedFlag == true)
                        {
                            if (serial.Serial.Length >= 24)
                            {
                                serial.IsIssued = true;
                                serial.IsPicked = true;
                                serial.UpdatedDate = DateTime.Now;

                                if (pickingList.DestinationLocation.IsVSFA)
                                {
                                    serial.IsTransferTransit = true;
                                    serial.IsReceived = false;
                                }
                                else
                                {
                                    serial.BinId = StandardHelper.GetStagingBinLocation(pickingList.DestinationLocation.WarehouseId, true).BinId;
                                    serial.ReceivedDate = DateTime.Now;
                                }
                            }

                            // The parent serial is the row whose Serial equals the item master
                            // Code, and it loses the child's quantity. For example, a parent with
                            // Qty 10 and a child with Qty 3 leaves the parent at 7. Remove
                            // followed by Add moves the same object to the end of result, so later
                            // lookups by id still find it.
                            var parentSerial = result.FirstOrDefault(x => x.Serial == serial.a_item_master.Code);

                            if (parentSerial != null)
                            {
                                parentSerial.Qty = parentSerial.Qty - serial.Qty;
                                result.Remove(parentSerial);
                                result.Add(parentSerial);
                            }
                        }
                        else
                        {
                            // An unreserved serial is reduced by the quantity requested for its
                            // id. A row with Qty 50 and a request of 20 ends at 30, and a new
                            // serial created with the requested quantity ends at 0.
                            serial.Qty = serial.Qty - pickingList.ItemSerialList.FirstOrDefault(x => x.ItemSerialId == serial.ItemSerialId).Qty;
                            serial.UpdatedDate = DateTime.Now;
                        }
                    }

                    // A single reference number is shared by the order, the picking and the
                    // delivery order.
                    string RefNo = StandardHelper.GetOrderNumber(true);

                    // IsTransfer follows the destination's VSFA flag. Every status flag is set as
                    // already approved, picked and issued, so no later workflow step is needed.
                    a_order order = new a_order
                    {
                        RefNo = RefNo,
                        CompanyId = compId,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        IsTransfer = pickingList.DestinationLocation.IsVSFA,
                        IsLoan = false,
                        IsApproved = true,
                        IsRejected = false,
                        DestinationWarehouseId = pickingList.DestinationLocation.WarehouseId,
                        DocType = "DODN",
                        IsActive = true,
                        IsReserved = false,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsCancelled = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now
                    };

                    // OrderId still holds the default value at this point. The real key arrives
                    // through the a_order AfterAction hook once the order is inserted.
                    a_picking pckorder = new a_picking
                    {
                        RefNo = RefNo,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        DocType = "DODN",
                        IsActive = true,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsClosed = false,
                        IsCancelled = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order.OrderId,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now
                    };

                    // A transfer delivery order starts as not received, while a non-transfer one
                    // is marked received at once, matching the bin move done for serials earlier.
                    a_delivery_order deliveryorder = new a_delivery_order
                    {
                        DeliveryRefNo = RefNo,
                        IsTransfer = order.IsTransfer,
                        IsActive = true,
                        IsIssued = true,
                        IsReceived = (order.IsTransfer == true ? false : true),
                        IsPutaway = false,
                        IsLoan = false,
                        IsReturn = false,
                        IsClosed = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order.OrderId,
                        SyncUpdatedDate = DateTime.Now
                    };

                    // Builds one order detail for each item and UOM pair, with all four quantities
                    // set to the group total. For example, inputs A/EA 2, A/EA 3 and B/BX 1 give
                    // details of 5 and 1. Calling .Value throws if a grouped entry has a null
                    // ItemMasterId or ItemUomId.
                    List<a_order_detail> previousOrderDetails = pickedSerials
                                                        .GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((x, i) =>
                                                        {
                                                            var od = new a_order_detail
                                                            {
                                                                ActualUnitPrice = 0,
                                                                ActualTotalPrice = 0,
                                                                BaseUnitPrice = 0,
                                                                UnitPrice = 0,
                                                                TotalPrice = 0,
                                                                CarryQty = null,
                                                                Qty = x.Sum(z => z.Qty),
                                                                PickedQty = x.Sum(z => z.Qty),
                                                                IssuedDOQty = x.Sum(z => z.Qty),
                                                                IssuedQty = x.Sum(z => z.Qty),
                                                                IsActive = true,
                                                                CreatedBy = userId,
                                                                CreatedDate = DateTime.Now,
                                                                ItemMasterId = x.FirstOrDefault(y => y.ItemSerialId == x.FirstOrDefault().ItemSerialId).ItemMasterId.Value,
                                                                ItemUomId = x.FirstOrDefault(y => y.ItemSerialId == x.FirstOrDefault().ItemSerialId).ItemUomId.Value,
                                                                UpdatedDate = DateTime.Now,
                                                                UpdatedBy = userId
                                                            };

                        return od;
                    }).ToList();

                    foreach (var dtl in previousOrderDetails)
                    {
                        // Each order detail gets one picking detail with the same quantities. The
                        // picking detail holds references to both the order detail and pckorder so
                        // that both of its foreign keys can be filled.
                        dtl.a_picking_detail.Add(new a_picking_detail
                        {
                            Qty = dtl.Qty,
                            PickedQty = dtl.PickedQty,
                            IssuedDOQty = dtl.IssuedDOQty,
                            IssuedQty = dtl.IssuedQty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            a_order_detail = dtl,
                            a_picking = pckorder,
                            UpdatedDate = DateTime.Now,
                            UpdatedBy = userId
                        });
                    }

                    // Distinct works by reference here, and each order detail contributes exactly
                    // one picking detail.
                    List<a_picking_detail> newPickingDetails = previousOrderDetails.SelectMany(x => x.a_picking_detail).Distinct().ToList();

                    foreach (var dtl in newPickingDetails)
                    {
                        // Input serials are matched back to their picking detail by item and UOM.
                        // Each match becomes a picking serial that carries the input's quantity,
                        // bin id and bin code.
                        List<a_picking_serial> newPickingSerials = pickedSerials.Where(x => x.ItemMasterId == dtl.a_order_detail.ItemMasterId && x.ItemUomId == dtl.a_order_detail.ItemUomId).
                                                 Select(x =>
                                                 {
                                                     var p = new a_picking_serial
                                                     {
                                                         Qty = x.Qty,
                                                         ItemSerialId = x.ItemSerialId,
                                                         PickedBy = userId,
                                                         IssuedBy = userId,
                                                         BinId = x.BinId,
                                                         BinCode = x.BinCode,
                                                         IsCancelled = false,
                                                         IsIssuedDOCancelled = false,
                                                         PickedDate = DateTime.Now,
                                                         IssuedDate = DateTime.Now,
                                                         IsSelected = false,
                                                         a_picking_detail = dtl,
                                                         UpdatedDate = DateTime.Now,
                                                         UpdatedBy = userId
                                                     };

                                                     x.UpdatedDate = DateTime.Now;
                                                     x.UpdatedBy = userId;

                                                     // Registers ItemSerialId as the identity so
                                                     // BulkMerge can match each changed serial row by its
                                                     // key.
                                                     context.Entity<a_item_serial>()
                                                            .Identity(z => z.ItemSerialId);

                                                     // Entries with a non-negative quantity have their
                                                     // result row merged straight away. This happens when
                                                     // the ToList below runs, outside the transaction
                                                     // used for the graph insert.
                                                     if (x.Qty >= 0)
                                                     {
                                                         DapperExtensions.pipeline.Execute(() => context.BulkMerge(result.FirstOrDefault(z => z.ItemSerialId == x.ItemSerialId)));
                                                     }

                                                     return p;
                                                 }).ToList();

                        foreach (var pickingSerial in newPickingSerials.ToList())
                        {
                            // Each picking serial gets exactly one delivery order serial that
                            // refers back to it. Its two keys are filled later by the hooks.
                            pickingSerial.a_delivery_order_serial.Add(new a_delivery_order_serial
                            {
                                a_picking_serial = pickingSerial,
                                LastSyncedDate = DateTime.Now
                            });
                        }

                        dtl.a_picking_serial = newPickingSerials.ToList();
                    }

                    // The picking's detail list is replaced, so it contains only the details built
                    // in this method.
                    pckorder.a_picking_detail = newPickingDetails.ToList();

                    List<a_delivery_order_serial> newDeliveryOrderSerials = pckorder.a_picking_detail.SelectMany(x => x.a_picking_serial).SelectMany(x => x.a_delivery_order_serial).ToList();

                    // Delivery order details are built in the same order as the order details,
                    // copying only ItemMasterId and Qty. The loop below relies on both lists
                    // having the same positions.
                    List<a_delivery_order_detail> newDeliveryOrderDetails = previousOrderDetails.Select(x =>
                    {
                        return new a_delivery_order_detail
                        {
                            ItemMasterId = x.ItemMasterId,
                            Qty = x.Qty,
                            SyncUpdatedDate = DateTime.Now
                        };
                    }).ToList();

                    // IndexOf(dtl) gives the position shared with previousOrderDetails, and the
                    // serials are chosen by reference equality on their picking detail's order
                    // detail.
                    foreach (var dtl in newDeliveryOrderDetails)
                    {
                        // Each delivery order detail takes the serials of its own order detail
                        // (item and UOM).
                        dtl.a_delivery_order_serial = newDeliveryOrderSerials.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail == previousOrderDetails[newDeliveryOrderDetails.IndexOf(dtl)]).ToList();
                    }

                    // These assignments make order the root of the whole object graph that
                    // GraphInsert writes.
                    deliveryorder.a_delivery_order_detail = newDeliveryOrderDetails.ToList();
                    order.a_order_detail = previousOrderDetails;
                    order.a_picking.Add(pckorder);
                    order.a_delivery_order.Add(deliveryorder);

                    // The order graph is written and committed in a single transaction, after the
                    // serial updates above have already been merged.
                    using (System.Data.Common.DbTransaction transaction = connection.BeginTransaction())
                    {
                        DapperExtensions.pipeline.Execute(() => connection.GraphInsert(order, transaction));
                        transaction.Commit();
                    }

                    // Success is reported once the commit returns, before the background tasks
                    // below have run.
                    response.Success = true;
                    response.Message = "Successfully picked for transfer";

                    // Runs in the background without being awaited, so a printing failure does not
                    // change the response.
                    Task.Run(() => StandardHelper.CallPrintTransferDODocuments(order, pckorder, deliveryorder, company.IsPrinter2Active));

                    if (company.EnableIntegration == true)
                    {
                        // newOrders gets no entries in this method, so IndexOf returns -1 and the
                        // value passed is 0.
                        Task.Run(() => StandardHelper.CallIntegration<a_order, a_delivery_order>(order, deliveryorder, userId, newOrders.IndexOf(order) + 1, company));
                    }
                }
                else
                {
                    response.Success = true;
                    response.Message = "Serials not found";
                }

                return response;
            }
        }
    }
}
