/*
 * Exposes three POST endpoints that write fixed sample rows to the database through Dapper Plus
 * bulk operations and then answer 200 OK with no body. Each action takes a connection from a new
 * entity context and registers mappings on its own DapperPlusContext. It then runs a chained bulk
 * insert in which an AfterAction callback copies the database-generated key of each parent row
 * into its child rows before the children are written. LockTest and MappingTest rely on an ambient
 * TransactionScope that commits only if Complete is reached. LockTest2 opens the connection
 * itself, uses an explicit DbTransaction, and swallows every failure.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Models;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using HHTV2Core = Cyrivel.Core.V2.Logics;

namespace Cyrivel.Api.Controllers.V2.Development
{
    /// <summary>
    /// [controller] resolves to "Lock", so the actions are reached at
    /// api/v2/Development/Lock/LockTest, LockTest2 and MappingTest, and every action carries the
    /// class-level [Authorize] attribute.
    /// </summary>
    [Route("api/v2/Development/[controller]")]
    [ApiController]
    [Authorize]
    public class LockController : ControllerBase
    {
        /// <summary>
        /// Inserts one picking header with five details and one delivery order inside an ambient
        /// transaction, and returns OK only if no exception escapes.
        /// </summary>
        [Route("LockTest")]
        [HttpPost]
        public IActionResult LockTest()
        {
                // Required joins an existing ambient transaction or starts a new one. The writes
                // below commit together only when Complete runs before disposal; an exception
                // skips Complete, and disposal then rolls the writes back.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    // The connection comes from a new entity context and is disposed when this
                    // block ends, after the bulk chain has run.
                    using (DbConnection connection = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
                    {
                        // Mappings registered on this context instance apply only to operations
                        // run through it, so they are declared again in each action.
                        var context = new DapperPlusContext(connection);
                        // Identity marks PickingId as generated by the database so it is written
                        // back onto the object after insert, and Ignore keeps the detail
                        // collection out of the column mapping. After an insert or merge, the
                        // callback stamps the new key onto every detail: if the database assigns
                        // PickingId 42, all five details get PickingId 42 before they are
                        // inserted.
                        context.Entity<Cyrivel.Data.Model.a_picking>().Identity(x => x.PickingId).Ignore(x => x.a_picking_detail).AfterAction((ActionType, x) =>
                        {
                            //Do additional stuffs after inserting
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                // ToList copies only references, so the assignment changes the
                                // same detail objects that the following ThenBulkInsert reads.
                                x.a_picking_detail.ToList().ForEach(s => s.PickingId = x.PickingId);
                            }
                        });

                        // Header row with five identical details. Each detail has OrderDetailId 1
                        // and 100 in every quantity column.
                        Cyrivel.Data.Model.a_picking picking = new Cyrivel.Data.Model.a_picking()
                        {
                            RefNo = "TEST",
                            WarehouseId = 1,
                            DocType = "DODN",
                            IsActive = true,
                            IsPicked = true,
                            IsIssuedDO = true,
                            IsIssued = true,
                            IsClosed = false,
                            IsCancelled = false,
                            CreatedBy = 1,
                            CreatedDate = DateTime.Now,
                            PickedBy = 1,
                            PickedDate = DateTime.Now,
                            IssuedBy = 1,
                            IssuedDate = DateTime.Now,
                            OrderId = 1,
                            a_picking_detail = new List<Cyrivel.Data.Model.a_picking_detail>
                            {
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    // Qty, PickedQty, IssuedDOQty and IssuedQty are all 100, so
                                    // each line counts as fully picked and issued.
                                    Qty = 100,
                                    PickedQty = 100,
                                    IssuedDOQty = 100,
                                    IssuedQty = 100,
                                    IsActive = true,
                                    CreatedBy = 1,
                                    CreatedDate = DateTime.Now,
                                    OrderDetailId = 1
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    PickedQty = 100,
                                    IssuedDOQty = 100,
                                    IssuedQty = 100,
                                    IsActive = true,
                                    CreatedBy = 1,
                                    CreatedDate = DateTime.Now,
                                    OrderDetailId = 1
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    PickedQty = 100,
                                    IssuedDOQty = 100,
                                    IssuedQty = 100,
                                    IsActive = true,
                                    CreatedBy = 1,
                                    CreatedDate = DateTime.Now,
                                    OrderDetailId = 1
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    PickedQty = 100,
                                    IssuedDOQty = 100,
                                    IssuedQty = 100,
                                    IsActive = true,
                                    CreatedBy = 1,
                                    CreatedDate = DateTime.Now,
                                    OrderDetailId = 1
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    PickedQty = 100,
                                    IssuedDOQty = 100,
                                    IssuedQty = 100,
                                    IsActive = true,
                                    CreatedBy = 1,
                                    CreatedDate = DateTime.Now,
                                    OrderDetailId = 1
                                }
                            }
                        };

                        // The delivery order is built on its own and is not tied to the picking by
                        // any key set in this method.
                        Cyrivel.Data.Model.a_delivery_order deliveryorder = new Cyrivel.Data.Model.a_delivery_order()
                        {
                            DeliveryRefNo = "TEST",
                            IsTransfer = false,
                            IsActive = true,
                            IsIssued = true,
                            IsReceived = false,
                            IsPutaway = false,
                            IsLoan = false,
                            IsReturn = false,
                            IsClosed = false,
                            CreatedBy = 1,
                            CreatedDate = DateTime.Now,
                            IssuedBy = 1,
                            IssuedDate = DateTime.Now,
                            OrderId = 1
                        };

                        
                        // The order matters. The picking is inserted first so its identity exists,
                        // the AfterAction then fills PickingId on the details, and only then are
                        // the details and the delivery order inserted.
                        context
                            .BulkInsert(picking)
                            .ThenBulkInsert(x => x.a_picking_detail)
                            .ThenBulkInsert(x => deliveryorder);
                    }

                    // Complete only marks the scope for commit; the commit itself happens when the
                    // scope is disposed at the end of this block.
                    scope.Complete();
                }

            return Ok();
        }

        /// <summary>
        /// Runs the same picking insert without a TransactionScope. It uses an explicitly opened
        /// connection and a DbTransaction, and both failure paths are silenced.
        /// </summary>
        [Route("LockTest2")]
        [HttpPost]
        public IActionResult LockTest2()
        {
            Cyrivel.Data.Model.CyrivelDataEntities adet = new Cyrivel.Data.Model.CyrivelDataEntities();
            Cyrivel.Data.Model.a_picking p = adet.a_picking.FirstOrDefault();

            // This connection belongs to a second entity context, separate from the one used just
            // above.
            using (DbConnection connection = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
            {
                using (var context = new DapperPlusContext(connection))
                {
                    // Any exception from Open, mapping setup or object construction is discarded
                    // by the empty outer handler, so the response is 200 OK whether or not any row
                    // was written.
                    try
                    {
                        // BeginTransaction on a DbConnection requires an open connection, so Open
                        // must come first.
                        connection.Open();

                        // Same key propagation as in LockTest: after the header is inserted, its
                        // generated PickingId is copied into each detail.
                        context.Entity<Cyrivel.Data.Model.a_picking>().Identity(x => x.PickingId).Ignore(x => x.a_picking_detail).AfterAction((ActionType, x) =>
                        {
                            //Do additional stuffs after inserting
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_picking_detail.ToList().ForEach(s => s.PickingId = x.PickingId);
                            }
                        });

                        // Only RefNo and CreatedBy are set on the header, and only Qty and
                        // CreatedBy on each of the five details.
                        Cyrivel.Data.Model.a_picking data = new Cyrivel.Data.Model.a_picking()
                        {
                            RefNo = "7000299974",
                            CreatedBy = 1,
                            a_picking_detail = new List<Cyrivel.Data.Model.a_picking_detail>
                            {
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    CreatedBy = 1,
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    CreatedBy = 1,
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    CreatedBy = 1,
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    CreatedBy = 1,
                                },
                                new Cyrivel.Data.Model.a_picking_detail
                                {
                                    Qty = 100,
                                    CreatedBy = 1,
                                }
                            }
                        };

                        // Only DeliveryRefNo is set; it carries the same value as the picking
                        // RefNo.
                        Cyrivel.Data.Model.a_delivery_order deliveryorder = new Cyrivel.Data.Model.a_delivery_order()
                        {
                            DeliveryRefNo = "7000299974"
                        };

                        // The explicit transaction groups the three inserts. If it is disposed
                        // without Commit, none of them persist.
                        using (var transaction = connection.BeginTransaction())
                        {
                            try
                            {
                                // The transaction is assigned to the context so the bulk commands
                                // run inside it rather than outside it on the same connection.
                                context.Transaction = transaction;
                                // AlsoBulkInsert inserts the details but keeps the picking as the
                                // current level. The ThenBulkInsert selector therefore receives
                                // the picking and returns the captured delivery order.
                                context
                                    .BulkInsert(data)
                                    .AlsoBulkInsert(x => x.a_picking_detail)
                                    .ThenBulkInsert(x => deliveryorder);
                                // Commit is reached only if all three inserts succeed. Otherwise
                                // the empty inner catch drops the error and the uncommitted
                                // transaction is rolled back when disposed.
                                transaction.Commit();
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            return Ok();
        }

        /// <summary>
        /// Updates the quantity of one serial row, then inserts an adjustment with one serial line,
        /// all in one ambient transaction.
        /// </summary>
        [Route("MappingTest")]
        [HttpPost]
        public IActionResult MappingTest()
        {
            // The single value 1 is used for both OriginalQty and NewQty on the serial line.
            int test = 1;

            // Same scope rules as LockTest: the update and the insert commit together only if
            // Complete runs.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (DbConnection connection = new Cyrivel.Data.Model.CyrivelDataEntities().Database.Connection)
                    {
                        var context = new DapperPlusContext(connection);
                        // Makes AdjustmentId generated and written back, keeps the serial
                        // collection out of the columns, and copies the new AdjustmentId into
                        // every serial after the header is inserted or merged.
                        context.Entity<Cyrivel.Data.Model.a_adjustment>().Identity(x => x.AdjustmentId).Ignore(x => x.a_adjustment_serial).AfterAction((ActionType, x) =>
                        {
                            //Do additional stuffs after inserting
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_adjustment_serial.ToList().ForEach(s => s.AdjustmentId = x.AdjustmentId);
                            }
                        });

                        // Second mapping level: after each serial row is inserted or merged, its
                        // new AdjustmentSerialId is copied into its image collection.
                        context.Entity<Cyrivel.Data.Model.a_adjustment_serial>().Identity(x => x.AdjustmentSerialId).Ignore(x => x.a_adjustment_serial_image).AfterAction((ActionType, x) =>
                        {
                            //Do additional stuffs after inserting
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_adjustment_serial_image.ToList().ForEach(s => s.AdjustmentSerialId = x.AdjustmentSerialId);
                            }
                        });


                            // ColumnInputExpression limits the written columns to Qty. With
                            // ItemSerialId mapped as the key, BulkUpdate sets only Qty on the row
                            // whose ItemSerialId matches.
                            context.Entity<Cyrivel.Data.Model.a_item_serial>().Identity(x => x.ItemSerialId).UseBulkOptions(o => o.ColumnInputExpression = x => new { x.Qty });

                            // Only the key and the new quantity are filled, because the column
                            // input expression means no other property is written.
                            Cyrivel.Data.Model.a_item_serial serial = new Cyrivel.Data.Model.a_item_serial()
                            {
                                ItemSerialId = 931752,
                                Qty = 40
                            };

                            // The update runs inside the scope, so it is rolled back if the insert
                            // below throws.
                            context.BulkUpdate(serial);

                            // Adjustment header carrying a single serial line.
                            Cyrivel.Data.Model.a_adjustment data = new Cyrivel.Data.Model.a_adjustment()
                            {
                                RefNo = "TEST",
                                WarehouseId = 1,
                                AdjustmentTypeId = 1,
                                Remark = null,
                                CurrentApprovalLevel = 0,
                                TotalApprovalLevel = 0,
                                IsActive = true,
                                CreatedBy = 1,
                                CreatedDate = DateTime.Now,
                                SubWarehouseId = 1,
                                UpdatedBy = 1,
                                UpdatedDate = DateTime.Now,
                                a_adjustment_serial = new List<Cyrivel.Data.Model.a_adjustment_serial>()
                                {
                                    new Cyrivel.Data.Model.a_adjustment_serial()
                                    {
                                        // This line refers to ItemSerialId 1, not to the row
                                        // updated above.
                                        ItemSerialId = 1,
                                        OriginalQty = test,
                                        NewQty = test,
                                        Remark = null,
                                        IsActive = true,
                                        CreatedBy = 1,
                                        CreatedDate = DateTime.Now,
                                        LastSyncedDate = DateTime.Now
                                    }
                                }
                            };

                            // The adjustment is inserted first. Its AfterAction sets AdjustmentId
                            // on the serial line, which is then inserted with that key.
                            context.BulkInsert(data).ThenBulkInsert(x => x.a_adjustment_serial);

                        // Commits the quantity update and the adjustment insert as one unit when
                        // the scope is disposed.
                        scope.Complete();
                    }
            }

            // Reached only when the update, the inserts and the scope commit all completed without
            // throwing.
            return Ok();
        }
    }
}
