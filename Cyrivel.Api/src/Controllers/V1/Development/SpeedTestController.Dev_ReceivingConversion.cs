/*
 * Times a receiving workload that marks stock serials as received, so that different data-access
 * strategies can be compared, and returns the read and processing durations in a JSON message. The
 * caller passes how many serial strings to read and a mode. Modes 1, 5 and 6 use an Entity
 * Framework context with change tracking. Modes 2, 3 and 7 use Dapper queries followed by Dapper
 * Plus bulk writes, and mode 4 runs Dapper reads only. In every mode the first capped read of
 * serial strings is timed by one stopwatch and the rest of the branch by a second, which is
 * stopped once after the branch chain. Only the devtester user with Receiving/Complete access gets
 * this far; every other outcome, exceptions included, ends in a failed JsonDefaultResponse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Core;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.Development
{
    public partial class SpeedTestController : Controller
    {
        /// <summary>
        /// Needs an authenticated caller. totalrecords caps how many serial strings are read, and
        /// mode picks the strategy. A mode above 7 matches no branch and still returns a success
        /// message whose two times are both zero.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Record insertion test with validation")]
        [Route("Dev_ReceivingConversion")]
        [HttpPost]
        public async Task<JsonResult> Dev_ReceivingConversion(int totalrecords, int mode)
        {
            // Every exit path sets Success and Message on this one response object before wrapping
            // it in a JsonResult.
            var resjson = new JsonDefaultResponse();

            // Built once per request with the caller's client IP and username, before the try
            // block, so it is available to the error logging in both failure paths below.
            var LogHelper = new LogHelper
            {
                Controller = "Dev_RecordInsertionTestWithValidation",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Insert"
            };

            try
            {
                // Only the account named devtester passes this check. Any other user, or devtester
                // without access, falls through to the Not authenticated response after this
                // block.
                if (_userService.GetUsername() == "devtester")
                {
                    // Access is checked as for the Receiving controller's Complete action, for the
                    // caller's company and client IP.
                    var accessToApi = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Complete.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                    if (accessToApi)
                    {
                        // Zero or negative counts are rejected before any database work. No upper
                        // limit is applied, so a large value reads that many serial strings.
                        if (totalrecords <= 0)
                        {
                            resjson.Success = false;
                            resjson.Message = "Please insert a value for totalrecords!";
                            return new JsonResult(resjson);
                        }

                        // Only the lower bound is checked. A mode above 7 passes this check and
                        // then falls through every branch below.
                        if (mode <= 0)
                        {
                            resjson.Success = false;
                            resjson.Message = "Please insert a value for mode! (1 to 6)";
                            return new JsonResult(resjson);
                        }

                        // SW_REC is started inside each branch right after the serial read and
                        // stopped once after the branch chain, so it also covers the final save or
                        // bulk writes.
                        Stopwatch SW_REC = new Stopwatch();
                        // SW_SELECT covers only the first capped read of serial strings in each
                        // mode.
                        Stopwatch SW_SELECT = new Stopwatch();

                        // ts is reassigned from the stopped watches before formatting. At this
                        // point both watches read zero.
                        TimeSpan ts = SW_REC.Elapsed;
                        string SREC;

                        ts = SW_SELECT.Elapsed;
                        string SSELECT;

                        if (mode == 1)
                        {
                            // Mode 1 finds and updates each serial through the Entity Framework
                            // context, one lookup query per serial, and writes everything with a
                            // single SaveChanges call at the end.
                            using (var db = new CyrivelDataEntities())
                            {
                                //Get Serials
                                SW_SELECT.Start();
                                // Take without an ordering returns whichever totalrecords serials
                                // the database yields first, from any warehouse. Serials outside
                                // warehouse 1 are skipped by the lookup in the loop.
                                var get_serials = db.a_item_serial.Select(s => s.Serial).Take(totalrecords).ToList();
                                SW_SELECT.Stop();

                                SW_REC.Start();
                                // With automatic change detection off, Entry and Add calls do not
                                // rescan every tracked entity each time. The explicit
                                // DetectChanges before saving then records edits that no line
                                // marks by hand.
                                db.Configuration.AutoDetectChangesEnabled = false;

                                // Warehouse 1 is fixed. If it does not exist, valid_warehouse is
                                // null and the next line throws, which the catch block turns into
                                // a failed response.
                                var valid_warehouse = db.a_warehouse.FirstOrDefault(s => s.WarehouseId == 1);

                                // The company id written on every log row comes from warehouse 1's
                                // entity group, reached through navigation properties.
                                var CompanyId = valid_warehouse.a_entity.a_entity_group.CompanyId;

                                foreach (var epc in get_serials)
                                {
                                    // One database round trip per serial string. A serial whose
                                    // bin is not in warehouse 1 yields null and is skipped
                                    // entirely, with no log row.
                                    var serial = db.a_item_serial.FirstOrDefault(s => s.Serial == epc && s.a_bin.a_zone.WarehouseId == valid_warehouse.WarehouseId);

                                    if (serial != null)
                                    {
                                        //Serial
                                        serial.IsReceived = true;
                                        // ReceivedBy is fixed to user id 1 here rather than taken
                                        // from the caller.
                                        serial.ReceivedBy = 1;
                                        serial.ReceivedDate = DateTime.Now;

                                        // Setting the state to Modified makes SaveChanges update
                                        // every column of the serial row, not only the three set
                                        // above.
                                        db.Entry(serial).State = System.Data.Entity.EntityState.Modified;

                                        //Get Receiving Serial
                                        var rcv_serial = serial.a_receiving_serial.FirstOrDefault(s => s.IsActive && s.ItemSerialId == serial.ItemSerialId);

                                        // A serial without an active receiving serial still gets
                                        // its own update and a log row; only the receiving
                                        // bookkeeping is skipped.
                                        if (rcv_serial != null)
                                        {
                                            //Receiving Serial
                                            rcv_serial.IsReceived = true;
                                            rcv_serial.ReceivedBy = 1;
                                            rcv_serial.ReceivedDate = DateTime.Now;

                                            //Receiving Detail
                                            rcv_serial.a_receiving_detail.ReceivedQty = rcv_serial.a_receiving_detail.ReceivedQty + rcv_serial.Qty;

                                            // The detail's ReceivedQty was just raised by this
                                            // serial's Qty, for example 10 plus 3 gives 13. The
                                            // detail itself is never marked Modified, so that
                                            // change is saved only because DetectChanges runs
                                            // before SaveChanges.
                                            db.Entry(rcv_serial).State = System.Data.Entity.EntityState.Modified;
                                        }

                                        // One log row per serial found in warehouse 1. Adding it
                                        // to the set gives it the Added state, so it is inserted
                                        // on save.
                                        var a_log = new a_system_log
                                        {
                                            Controller = "Receiving",
                                            Action = "UpdateReceivingOrder",
                                            CompanyId = CompanyId,
                                            Operation = "Normal Receiving",
                                            Description = "Serial Processing [Serial: " + serial.Serial + "]"
                                        };

                                        db.a_system_log.Add(a_log);
                                    }
                                }

                                // Required because automatic detection was turned off. This scan
                                // records the receiving detail changes. SaveChanges then writes
                                // all rows in one call, inside the transaction Entity Framework
                                // opens for it.
                                db.ChangeTracker.DetectChanges();
                                db.SaveChanges();
                                // Restores automatic change detection before the context is
                                // disposed.
                                db.Configuration.AutoDetectChangesEnabled = true;
                            }
                        }
                        else if (mode == 2)
                        {
                            // Mode 2 does the per-serial work of mode 1 with plain Dapper queries,
                            // up to three round trips per serial. It collects the changed rows in
                            // memory and writes each list with one Dapper Plus bulk call after the
                            // loop.
                            using (var con = GetConnection())
                            {
                                //Get Serials
                                SW_SELECT.Start();
                                // The row count is inlined into the SQL text. limit without order
                                // by leaves the choice of serials to the database.
                                List<String> get_serials = con.Query<string>("select serial from a_item_serial limit " + totalrecords.ToString()).ToList();
                                SW_SELECT.Stop();

                                SW_REC.Start();

                                // These lists collect the rows changed in the loop so they can be
                                // written in bulk once all lookups are done.
                                var a_serials = new List<a_item_serial>();
                                var receivingHeaders = new List<a_receiving>();
                                var rcv_dtls = new List<a_receiving_detail>();
                                var rcv_serials = new List<a_receiving_serial>();
                                var a_log = new List<a_system_log>();

                                // If warehouse 1 is missing, a_warehouse_db is null and building
                                // the parameter object for the next query throws, which ends in
                                // the catch block.
                                var a_warehouse_db = con.QueryFirstOrDefault<a_warehouse>("select * from a_warehouse where WarehouseId = 1");
                                // Walks warehouse to entity to entity group to company.
                                // QueryFirstOrDefault<int> returns 0 when no row matches, and the
                                // log rows would then carry company 0.
                                var CompanyId = con.QueryFirstOrDefault<int>("select a.CompanyId from a_company a inner join a_entity_group b on b.Companyid = a.CompanyId inner join a_entity c on c.EntityGroupId = b.EntityGroupId inner join a_warehouse d on d.EntityId = c.EntityId where WarehouseId = @WarehouseId", new
                                {
                                    a_warehouse_db.WarehouseId
                                });

                                foreach (var epc in get_serials)
                                {
                                    // Looks for the serial only within warehouse 1, through its
                                    // bin and zone. A null result skips the serial with no log
                                    // row.
                                    var serial = con.QueryFirstOrDefault<a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where Serial = @Serial and c.WarehouseId = @WarehouseId", new
                                    {
                                        Serial = epc,
                                        a_warehouse_db.WarehouseId
                                    });

                                    if (serial != null)
                                    {
                                        //Serial
                                        serial.IsReceived = true;
                                        // As in mode 1, the receiving user is fixed to id 1.
                                        serial.ReceivedBy = 1;
                                        serial.ReceivedDate = DateTime.Now;

                                        // Only the in-memory copy has changed so far. The row is
                                        // written by the bulk update after the loop.
                                        a_serials.Add(serial);

                                        //Get Receiving Serial
                                        var rcv_serial = con.QueryFirstOrDefault<a_receiving_serial>("select * from a_receiving_serial where IsActive and ItemSerialId = @ItemSerialId", new
                                        {
                                            serial.ItemSerialId
                                        });

                                        // A serial with no active receiving serial is still marked
                                        // received and logged.
                                        if (rcv_serial != null)
                                        {
                                            //Receiving Serial
                                            rcv_serial.IsReceived = true;
                                            rcv_serial.ReceivedBy = 1;
                                            rcv_serial.ReceivedDate = DateTime.Now;

                                            // Collected with its received flag, user and date
                                            // changed. Its Qty is what gets added to the detail
                                            // below.
                                            rcv_serials.Add(rcv_serial);

                                            // The detail is read fresh from the database for each
                                            // serial. A detail shared by several serials therefore
                                            // comes back with its stored ReceivedQty every time.
                                            var receiving_detail = con.QueryFirstOrDefault<a_receiving_detail>("select * from a_receiving_detail where IsActive and ReceivingDetailId = @ReceivingDetailId", new
                                            {
                                                rcv_serial.ReceivingDetailId
                                            });

                                            if (receiving_detail != null)
                                            {
                                                // Because each read is fresh, the first copy
                                                // collected for a detail is the one that
                                                // accumulates. For ReceivedQty 10 and serials of Qty
                                                // 3 then 4, the first serial adds 3 to give 13 and
                                                // is collected, and the second finds that copy and
                                                // adds 4 to give 17. Adding the second fresh copy
                                                // instead would leave 14 to be written.
                                                var collectedDetail = rcv_dtls.FirstOrDefault(s => s.ReceivingDetailId == receiving_detail.ReceivingDetailId);

                                                if (collectedDetail != null)
                                                {
                                                    collectedDetail.ReceivedQty = collectedDetail.ReceivedQty + rcv_serial.Qty;
                                                }
                                                else
                                                {
                                                    // First serial for this detail: its Qty is added to
                                                    // the stored value, and this object becomes the one
                                                    // that later serials of the same detail update.
                                                    receiving_detail.ReceivedQty = receiving_detail.ReceivedQty + rcv_serial.Qty;
                                                    rcv_dtls.Add(receiving_detail);
                                                }
                                            }
                                        }

                                        // One log row per serial found in warehouse 1, whether or
                                        // not it had a receiving serial.
                                        var serialLog = new a_system_log
                                        {
                                            Controller = "Receiving",
                                            Action = "UpdateReceivingOrder",
                                            CompanyId = CompanyId,
                                            Operation = "Normal Receiving",
                                            Description = "Serial Processing [Serial: " + serial.Serial + "]"
                                        };
                                        a_log.Add(serialLog);
                                    }
                                }

                                // Nothing for this mode reaches the database until these calls.
                                // Each list is written once, after every lookup in the loop has
                                // finished.
                                DapperPlusExtensions.BulkUpdate(con, a_serials);
                                DapperPlusExtensions.BulkUpdate(con, rcv_dtls);
                                DapperPlusExtensions.BulkUpdate(con, rcv_serials);
                                // Log rows are new, so they are inserted rather than updated.
                                DapperPlusExtensions.BulkInsert(con, a_log);
                            }
                        }
                        else if (mode == 3)
                        {
                            //Entity Mapping
                            DapperPlusManager.Entity<a_item_tran>()
                                .Table("a_item_tran")
                                .Identity(x => x.ItemTranId)
                                .Ignore(x => x.a_item_tran_detail)
                                .AfterAction((ActionType, x) =>
                                {
                                    //Add parent key
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                    {
                                        // Mode 3 first registers Dapper Plus mappings on the
                                        // static DapperPlusManager, so they are set again on every
                                        // mode 3 call. Ignore keeps the child collection out of
                                        // the parent's columns. After an insert or upsert, the
                                        // AfterAction copies the parent's generated ItemTranId
                                        // into each child, so the child bulk call that follows
                                        // writes a matching key.
                                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                    }
                                });
                            DapperPlusManager.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                //Add parent key
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                {
                                    // Same pattern for warehouse summaries. Once the parent row
                                    // has its WarehouseSummaryId, each log in its collection
                                    // receives that id, which the new logs built below lack when
                                    // they are created.
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });
                            DapperPlusManager.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                //Add parent key
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                {
                                    // Zone summary logs receive the parent's ZoneSummaryId the
                                    // same way after an insert or upsert.
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });
                            DapperPlusManager.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                //Add parent key
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                {
                                    // Bin summary logs receive the parent's BinSummaryId the same
                                    // way after an insert or upsert.
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                            // Mode 3 works set-based. It reads the serials, marks them received
                            // with two update statements, then loads receiving documents and
                            // summary rows in bulk, recomputes them in memory and writes
                            // everything with bulk calls. Besides these, one detail query per
                            // receiving document is the only repeated round trip.
                            using (var con = GetConnection())
                            {
                                // One transaction id per call: the current local time to the
                                // millisecond, 17 digits. Every item transaction built below
                                // shares it.
                                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                // Today's date without a time part. Daily summary logs are matched
                                // on this date, and new ones are created for it.
                                var cur_date = DateTime.Today;

                                //Get Serials
                                SW_SELECT.Start();
                                // Same capped read as mode 2. Only serials that the query below
                                // finds in warehouse 1 are processed further.
                                List<String> get_serials = con.Query<string>("select serial from a_item_serial limit " + totalrecords.ToString()).ToList();
                                SW_SELECT.Stop();

                                SW_REC.Start();

                                // Accumulators for the bulk writes at the end. The summary lists
                                // get one entry per item master, per item and zone, and per item
                                // and bin that the serials touch.
                                var receivingHeaders = new List<a_receiving>();
                                var item_masters = new List<a_item_master_summary>();
                                var whouses = new List<a_warehouse_summary>();
                                var zones = new List<a_zone_summary>();
                                var bins = new List<a_bin_summary>();
                                var trans = new List<a_item_tran>();
                                var a_logs = new List<a_system_log>();

                                // The split columns tell Dapper where each object begins: the
                                // a_zone object starts at the ZoneId column and the a_warehouse
                                // object at WarehouseId. Bin 1 is fixed, and the warehouse id below
                                // comes from it. Zone and bin ids come from the serials' own bins.
                                var bin_db = con.Query<a_bin, a_zone, a_warehouse, a_bin>("select * from a_bin a inner join a_zone b on a.ZoneId = b.ZoneId inner join a_warehouse c on b.WarehouseId = c.WarehouseId where a.BinId = 1", (bin, zone, warehouse) =>
                                {
                                    // Attaches the split-out zone to the bin and the warehouse to
                                    // the zone, so the single bin row returns with its whole chain
                                    // and bin_db.a_zone.WarehouseId can be read below.
                                    bin.a_zone = new a_zone();
                                    bin.a_zone = zone;
                                    zone.a_warehouse = new a_warehouse();
                                    zone.a_warehouse = warehouse;
                                    return bin;
                                }, null, null, true, "ZoneId, WarehouseId").FirstOrDefault();

                                // If bin 1 does not exist, bin_db is null and reading
                                // bin_db.a_zone here throws, ending in the catch block. A missing
                                // company row gives 0.
                                var CompanyId = con.QueryFirstOrDefault<int>("select a.CompanyId from a_company a inner join a_entity_group b on b.Companyid = a.CompanyId inner join a_entity c on c.EntityGroupId = b.EntityGroupId inner join a_warehouse d on d.EntityId = c.EntityId where WarehouseId = @WarehouseId", new
                                {
                                    bin_db.a_zone.WarehouseId
                                });

                                // Only five columns are selected, so the other a_item_serial
                                // properties keep their defaults, including a_bin.
                                var a_serials = con.Query<a_item_serial>("select ItemSerialId, ItemMasterId, Serial, Qty, a.BinId from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where Serial in @Serial and c.WarehouseId = @WarehouseId", new
                                {
                                    Serial = get_serials,
                                    bin_db.a_zone.WarehouseId
                                }).ToList();
                                // These ids drive both update statements and the receiving
                                // document query. Serial strings that are not in warehouse 1 take
                                // part in none of them.
                                var a_serialsIds = a_serials.Select(s => s.ItemSerialId).ToList();
                                // Casting the nullable ItemMasterId throws for a serial without
                                // one. Distinct leaves one entry per item master, the unit for
                                // which summaries and item transactions are built.
                                var item_Ids = a_serials.Select(s => (int)s.ItemMasterId).Distinct().ToList();
                                // Distinct bins holding the selected serials. Their ZoneId values
                                // decide which zone summaries are touched, and the bins themselves
                                // decide which bin summaries are touched.
                                var serial_bins = con.Query<a_bin>("select * from a_bin where BinId in @Bin", new
                                {
                                    Bin = a_serials.Select(s => s.BinId).Distinct().ToList()
                                }).ToList();

                                // Marks every selected serial received in one statement, with the
                                // database clock setting ReceivedDate.
                                con.Execute("update a_item_serial set IsReceived = true, ReceivedBy = 1, ReceivedDate = now() where ItemSerialId in @Serial", new
                                {
                                    Serial = a_serialsIds
                                });
                                // Must run before the document query below, which returns only
                                // receiving serials that already have IsReceived set. It updates
                                // every receiving serial row of these item serials, active or not.
                                con.Execute("update a_receiving_serial set IsReceived = true, ReceivedBy = 1, ReceivedDate = now() where ItemSerialId in @Serial", new
                                {
                                    Serial = a_serialsIds
                                });

                                // Each joined row becomes its own header object, holding one
                                // detail that holds one serial. The split columns mark where the
                                // detail and serial objects begin. Rows are not merged here; the
                                // loop below groups them by ReceivingId.
                                var doc_status = con.Query("select * from a_receiving a inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId where c.ItemSerialId in @ItemSerialId and c.IsReceived", (Func<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>)((header, detail, serial) =>
                                {
                                    // A new list per row keeps each header copy holding only the
                                    // detail of its own row.
                                    header.a_receiving_detail = new List<a_receiving_detail>();
                                    header.a_receiving_detail.Add(detail);

                                    // Likewise, each detail copy holds only the serial of its own
                                    // row, so the sums below count each joined row once.
                                    detail.a_receiving_serial = new List<a_receiving_serial>();
                                    detail.a_receiving_serial.Add(serial);

                                    return header;
                                }), new
                                {
                                    ItemSerialId = a_serialsIds
                                }, null, true, "ReceivingDetailId, ReceivingSerialId").ToList();

                                // One pass per receiving document. The first row's header object
                                // stands for the document, and the other copies only supply their
                                // details.
                                foreach (var header in doc_status.GroupBy(s => s.ReceivingId).Select(g => g.First()).ToList())
                                {
                                    // Gathers the one-detail copies of every joined row for this
                                    // document, each still holding its single received serial.
                                    var rows = doc_status.Where(s => s.ReceivingId == header.ReceivingId).SelectMany(s => s.a_receiving_detail).ToList();
                                    // Replaces the header's details with all active details of the
                                    // document. Untouched details are then present for the
                                    // completion check and are bulk updated unchanged.
                                    header.a_receiving_detail = con.Query<a_receiving_detail>("select * from a_receiving_detail where IsActive and ReceivingId = @ReceivingId", new
                                    {
                                        header.ReceivingId
                                    }).ToList();

                                    foreach (var detail in header.a_receiving_detail)
                                    {
                                        // The serials received in this run for the detail are added
                                        // to its stored ReceivedQty. For example, ReceivedQty 10 with
                                        // serials of Qty 3 and 4 gives 17.
                                        detail.ReceivedQty = detail.ReceivedQty + rows.Where(s => s.ReceivingDetailId == detail.ReceivingDetailId).SelectMany(s => s.a_receiving_serial).Sum(s => s.Qty);
                                    }

                                    // The document counts as received only when no active detail
                                    // has Qty above ReceivedQty. For example, details at 20/20 and
                                    // 5/3 leave 2 outstanding, so IsReceived is false. An empty
                                    // active detail list marks the document received.
                                    header.IsReceived = header.a_receiving_detail.Any(s => (s.Qty - s.ReceivedQty) > 0) ? false : true;

                                    // Each document is added once, holding its full active detail
                                    // list for the bulk update at the end.
                                    receivingHeaders.Add(header);
                                }

                                //Summary
                                var whouse_summaries = con.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>("select * from a_warehouse_summary a left join a_warehouse_summary_log b on a.WarehouseSummaryId = b.WarehouseSummaryId where a.ItemMasterId in @ItemMasterId && a.WarehouseId = @WarehouseId", (summary, summary_log) =>
                                {
                                    // A summary row without a matching log maps to a null log, so
                                    // its list stays empty rather than holding a null.
                                    summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                                    if (summary_log != null)
                                        summary.a_warehouse_summary_log.Add(summary_log);
                                    return summary;
                                }, new
                                {
                                    ItemMasterId = item_Ids,
                                    bin_db.a_zone.WarehouseId
                                }, null, true, "WarehouseSummaryLogId").GroupBy(s => s.WarehouseSummaryId).Select(g =>
                                {
                                    // The query returns one row per log, so rows are grouped by
                                    // summary id and the first copy is given every log in the
                                    // group. A summary with three logs arrives as three rows and
                                    // leaves as one object with three logs.
                                    var first = g.First();
                                    first.a_warehouse_summary_log = g.SelectMany(s => s.a_warehouse_summary_log).ToList();
                                    return first;
                                }).ToList();

                                // Zone summaries are filtered by warehouse, not by the zone of bin
                                // 1. FirstOrDefault at 453 takes the match for the item and zone.
                                var zone_summaries = con.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>("select * from a_zone_summary a inner join a_zone b on a.ZoneId = b.ZoneId left join a_zone_summary_log c on a.ZoneSummaryId = c.ZoneSummaryId where a.ItemMasterId in @ItemMasterId && b.WarehouseId = @WarehouseId", (summary, summary_log) =>
                                {
                                    // Same handling as warehouse summaries: a zone summary with no
                                    // logs gets an empty list.
                                    summary.a_zone_summary_log = new List<a_zone_summary_log>();
                                    if (summary_log != null)
                                        summary.a_zone_summary_log.Add(summary_log);
                                    return summary;
                                }, new
                                {
                                    ItemMasterId = item_Ids,
                                    bin_db.a_zone.WarehouseId
                                }, null, true, "ZoneSummaryLogId").GroupBy(s => s.ZoneSummaryId).Select(g =>
                                {
                                    // Merges the per-log rows into one zone summary per
                                    // ZoneSummaryId.
                                    var first = g.First();
                                    first.a_zone_summary_log = g.SelectMany(s => s.a_zone_summary_log).ToList();
                                    return first;
                                }).ToList();

                                // Bin summaries are filtered by warehouse, not by bin 1.
                                // FirstOrDefault at 500 takes the match for the item and bin.
                                var bin_summaries = con.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>("select * from a_bin_summary a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId left join a_bin_summary_log d on a.BinSummaryId = d.BinSummaryId where a.ItemMasterId in @ItemMasterId && c.WarehouseId = @WarehouseId", (summary, summary_log) =>
                                {
                                    // A bin summary with no logs gets an empty list rather than a
                                    // null entry.
                                    summary.a_bin_summary_log = new List<a_bin_summary_log>();
                                    if (summary_log != null)
                                        summary.a_bin_summary_log.Add(summary_log);
                                    return summary;
                                }, new
                                {
                                    ItemMasterId = item_Ids,
                                    bin_db.a_zone.WarehouseId
                                }, null, true, "BinSummaryLogId").GroupBy(s => s.BinSummaryId).Select(g =>
                                {
                                    // Merges the per-log rows into one bin summary per
                                    // BinSummaryId.
                                    var first = g.First();
                                    first.a_bin_summary_log = g.SelectMany(s => s.a_bin_summary_log).ToList();
                                    return first;
                                }).ToList();

                                // Base, active units of measure for the item masters. A new
                                // summary takes the first one found for its item, or unit id 1
                                // when the item has none.
                                var item_ums = con.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @ItemMasterId && IsBase && IsActive", new
                                {
                                    ItemMasterId = item_Ids
                                }).ToList();

                                // Each item master among the selected serials produces one
                                // warehouse entry, plus one zone entry per zone and one bin entry
                                // per bin that holds its serials.
                                foreach (var item_Id in item_Ids)
                                {
                                    // This is the total Qty of all selected serials of this item
                                    // master. For example, serials of Qty 2, 2 and 5 give 9, which
                                    // is added to the warehouse figures.
                                    var serial_qty = a_serials.Where(s => s.ItemMasterId == item_Id).Sum(s => s.Qty);

                                    //Warehouse
                                    var summary_wh = whouse_summaries.FirstOrDefault(s => s.ItemMasterId == item_Id);

                                    // An existing summary for the item grows by the item's total.
                                    // Without one, a new summary for warehouse 1 starts with that
                                    // total as its Count.
                                    if (summary_wh != null)
                                    {
                                        summary_wh.Count = summary_wh.Count + serial_qty;
                                        summary_wh.UpdatedDate = DateTime.Now;
                                    }
                                    else
                                    {
                                        // A new summary has no id yet. The merge at the end
                                        // inserts it, and the AfterAction mapping then hands its
                                        // id to its logs.
                                        summary_wh = new a_warehouse_summary
                                        {
                                            WarehouseId = bin_db.a_zone.WarehouseId,
                                            ItemMasterId = item_Id,
                                            ItemUomId = item_ums.Any(s => s.ItemMasterId == item_Id) ? item_ums.FirstOrDefault(s => s.ItemMasterId == item_Id).ItemUomId : 1,
                                            Count = serial_qty,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };
                                    }

                                    // A daily log is reused only if it is active and dated today.
                                    // Otherwise a new log starts for today.
                                    var summary_wh_log = summary_wh.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                                    if (summary_wh_log != null)
                                    {
                                        // Today's log grows by the same amount as its summary; for
                                        // example, a log Count of 4 plus 9 gives 13.
                                        summary_wh_log.Count = summary_wh_log.Count + serial_qty;
                                        summary_wh_log.UpdatedDate = DateTime.Now;
                                    }
                                    else
                                    {
                                        // The log with the highest id counts as the latest. Its
                                        // date and count become the new log's brought-forward
                                        // values; with no earlier log, BFFromDate stays null and
                                        // BFCount is 0. For example, a latest log with Count 13
                                        // gives BFCount 13, while Count starts at the item's
                                        // total.
                                        var hist_log = summary_wh.a_warehouse_summary_log.Any() ? summary_wh.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).First() : null;

                                        summary_wh_log = new a_warehouse_summary_log
                                        {
                                            Date = cur_date,
                                            Count = serial_qty,
                                            BFFromDate = hist_log?.Date != null ? hist_log.Date : null,
                                            BFCount = hist_log?.Count != null ? hist_log.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };

                                        // Adding the log to the summary's collection is what makes
                                        // the child merge at the end write it.
                                        summary_wh.a_warehouse_summary_log.Add(summary_wh_log);
                                    }

                                    // Each item master appears once in this list, since the outer
                                    // loop runs once per distinct item id.
                                    whouses.Add(summary_wh);

                                    //Zone
                                    foreach (var zone_Id in serial_bins.Where(b => a_serials.Any(s => s.ItemMasterId == item_Id && s.BinId == b.BinId)).Select(b => b.ZoneId).Distinct().ToList())
                                    {
                                    // Counts this item's serials whose bin lies in this zone. For
                                    // example, serials of Qty 2 and 3 in two bins of zone 5 give
                                    // 5, while a serial of Qty 4 in a bin of zone 6 goes to that
                                    // zone's entry.
                                    var zone_qty = a_serials.Where(s => s.ItemMasterId == item_Id && serial_bins.Any(b => b.BinId == s.BinId && b.ZoneId == zone_Id)).Sum(s => s.Qty);
                                    // Matching on item and zone together gives an item a separate
                                    // summary per zone.
                                    var summary_zone = zone_summaries.FirstOrDefault(s => s.ItemMasterId == item_Id && s.ZoneId == zone_Id);

                                    // An existing zone summary grows by the zone quantity;
                                    // otherwise a new one is created for this zone with that
                                    // quantity.
                                    if (summary_zone != null)
                                    {
                                        summary_zone.Count = summary_zone.Count + zone_qty;
                                        summary_zone.UpdatedDate = DateTime.Now;
                                    }
                                    else
                                    {
                                        // A new zone summary is tied to the zone of the serials' bins.
                                        summary_zone = new a_zone_summary
                                        {
                                            ZoneId = zone_Id,
                                            ItemMasterId = item_Id,
                                            ItemUomId = item_ums.Any(s => s.ItemMasterId == item_Id) ? item_ums.FirstOrDefault(s => s.ItemMasterId == item_Id).ItemUomId : 1,
                                            Count = zone_qty,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };
                                    }

                                    // Daily log handling for the zone follows the warehouse rules:
                                    // today's active log is reused, or a new one carries forward
                                    // the latest log's date and count.
                                    var summary_zone_log = summary_zone.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                                    if (summary_zone_log != null)
                                    {
                                        summary_zone_log.Count = summary_zone_log.Count + zone_qty;
                                        summary_zone_log.UpdatedDate = DateTime.Now;
                                    }
                                    else
                                    {
                                        // The highest ZoneSummaryLogId counts as the latest log.
                                        var hist_log = summary_zone.a_zone_summary_log.Any() ? summary_zone.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).First() : null;

                                        summary_zone_log = new a_zone_summary_log
                                        {
                                            Date = cur_date,
                                            Count = zone_qty,
                                            BFFromDate = hist_log?.Date != null ? hist_log.Date : null,
                                            BFCount = hist_log?.Count != null ? hist_log.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };

                                        summary_zone.a_zone_summary_log.Add(summary_zone_log);
                                    }

                                    // One entry per item and zone pair touched by the serials.
                                    zones.Add(summary_zone);
                                    }

                                    //Bin
                                    foreach (var serial_bin in serial_bins.Where(b => a_serials.Any(s => s.ItemMasterId == item_Id && s.BinId == b.BinId)).ToList())
                                    {
                                    // Sum of this item's serials in exactly this bin; for example,
                                    // two serials of Qty 2 and 3 in the same bin give 5.
                                    var bin_qty = a_serials.Where(s => s.ItemMasterId == item_Id && s.BinId == serial_bin.BinId).Sum(s => s.Qty);
                                    // Matching on item and bin together gives an item a separate
                                    // summary per bin.
                                    var summary_bin = bin_summaries.FirstOrDefault(s => s.ItemMasterId == item_Id && s.BinId == serial_bin.BinId);

                                    // An existing bin summary grows by the bin quantity; otherwise
                                    // a new one is created for this bin.
                                    if (summary_bin != null)
                                    {
                                        summary_bin.Count = summary_bin.Count + bin_qty;
                                        summary_bin.UpdatedDate = DateTime.Now;
                                    }
                                    else
                                    {
                                        // A new bin summary is tied to the serials' bin.
                                        summary_bin = new a_bin_summary
                                        {
                                            BinId = serial_bin.BinId,
                                            ItemMasterId = item_Id,
                                            ItemUomId = item_ums.Any(s => s.ItemMasterId == item_Id) ? item_ums.FirstOrDefault(s => s.ItemMasterId == item_Id).ItemUomId : 1,
                                            Count = bin_qty,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };
                                    }

                                    // Daily bin log rules match the warehouse and zone ones:
                                    // today's active log is reused, otherwise a new one is
                                    // started.
                                    var summary_bin_log = summary_bin.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                                    if (summary_bin_log != null)
                                    {
                                        summary_bin_log.Count = summary_bin_log.Count + bin_qty;
                                        summary_bin_log.UpdatedDate = DateTime.Now;
                                    }
                                    else
                                    {
                                        // The highest BinSummaryLogId counts as the latest log;
                                        // none leaves the brought-forward values null and 0.
                                        var hist_log = summary_bin.a_bin_summary_log.Any() ? summary_bin.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).First() : null;

                                        summary_bin_log = new a_bin_summary_log
                                        {
                                            Date = cur_date,
                                            Count = bin_qty,
                                            BFFromDate = hist_log?.Date != null ? hist_log.Date : null,
                                            BFCount = hist_log?.Count != null ? hist_log.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };

                                        summary_bin.a_bin_summary_log.Add(summary_bin_log);
                                    }

                                    // One entry per item and bin pair touched by the serials.
                                    bins.Add(summary_bin);
                                    }
                                }

                                // Builds one item transaction per item master under this call's
                                // TransactionId, with one detail row per serial, and one log row
                                // per serial.
                                foreach (var item in a_serials)
                                {
                                    //Item Tran
                                    var tran = trans.FirstOrDefault(s => s.TransactionId == TransactionId && s.ItemMasterId == item.ItemMasterId);

                                    // For example, three serials of one item with Qty 2, 2 and 5
                                    // give one transaction with TotalQty 9 and three detail rows.
                                    if (tran != null)
                                    {
                                        tran.TotalQty = tran.TotalQty + item.Qty;
                                        var tran_dtl = new a_item_tran_detail
                                        {
                                            ItemSerialId = item.ItemSerialId,
                                            Qty = item.Qty
                                        };
                                        tran.a_item_tran_detail.Add(tran_dtl);
                                    }
                                    else
                                    {
                                        // The item's first serial creates the transaction, dated
                                        // now, booked to warehouse 1 and to user id 1.
                                        tran = new a_item_tran
                                        {
                                            TransactionId = TransactionId,
                                            TranType = nameof(TransactionType.Receiving),
                                            IsInventoryTransaction = true,
                                            ItemMasterId = (int)item.ItemMasterId,
                                            TotalQty = item.Qty,
                                            TransactionWarehouseId = bin_db.a_zone.WarehouseId,
                                            TransactionBy = 1,
                                            TransactionDate = DateTime.Now
                                        };

                                        var tran_dtl = new a_item_tran_detail
                                        {
                                            ItemSerialId = item.ItemSerialId,
                                            Qty = item.Qty
                                        };
                                        // The detail has no ItemTranId yet. The AfterAction
                                        // mapping sets it once the transaction row is inserted.
                                        tran.a_item_tran_detail.Add(tran_dtl);
                                        trans.Add(tran);
                                    }

                                    //Logs
                                    var a_log = new a_system_log
                                    {
                                        Controller = "Receiving",
                                        Action = "UpdateReceivingOrder",
                                        CompanyId = CompanyId,
                                        Operation = "Normal Receiving",
                                        Description = "Serial Processing [Serial: " + item.Serial + "]"
                                    };
                                    // Log rows carry the company found for warehouse 1.
                                    a_logs.Add(a_log);
                                }

                                // The receiving headers are written together with their active
                                // details, so the ReceivedQty values from 354 are stored here.
                                DapperPlusExtensions.BulkUpdate(con, receivingHeaders).AlsoBulkUpdate(s => s.a_receiving_detail);
                                // Merge inserts summaries that have no match and updates the
                                // others, and then does the same for their logs.
                                DapperPlusExtensions.BulkMerge(con, whouses).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                                // Zone summaries and their daily logs are merged the same way.
                                DapperPlusExtensions.BulkMerge(con, zones).AlsoBulkMerge(s => s.a_zone_summary_log);
                                // Bin summaries and their daily logs are merged the same way.
                                DapperPlusExtensions.BulkMerge(con, bins).AlsoBulkMerge(s => s.a_bin_summary_log);
                                // Transactions are inserted before their details so each detail
                                // can first receive its ItemTranId.
                                DapperPlusExtensions.BulkInsert(con, trans).AlsoBulkInsert(s => s.a_item_tran_detail);
                                // Serial log rows are inserted last.
                                DapperPlusExtensions.BulkInsert(con, a_logs);
                            }
                        }
                        else if (mode == 4)
                        {
                            // Mode 4 runs read queries only under the stopwatches: the capped
                            // serial read, warehouse 1 and its company, one serial with its
                            // receiving serials, and bins 1 and 2 with their zones.
                            using (var con = GetConnection())
                            {
                                SW_SELECT.Start();
                                List<String> get_serials = con.Query<string>("select serial from a_item_serial limit " + totalrecords.ToString()).ToList();
                                SW_SELECT.Stop();

                                SW_REC.Start();

                                var a_serials = new List<a_item_serial>();
                                var receivingHeaders = new List<a_receiving>();
                                var rcv_dtls = new List<a_receiving_detail>();
                                var rcv_serials = new List<a_receiving_serial>();
                                var a_log = new List<a_system_log>();

                                // If warehouse 1 is missing, building the parameters for the
                                // company query throws and the request ends in the catch block.
                                var a_warehouse_db = con.QueryFirstOrDefault<a_warehouse>("select * from a_warehouse where WarehouseId = 1");
                                var CompanyId = con.QueryFirstOrDefault<int>("select a.CompanyId from a_company a inner join a_entity_group b on b.Companyid = a.CompanyId inner join a_entity c on c.EntityGroupId = b.EntityGroupId inner join a_warehouse d on d.EntityId = c.EntityId where WarehouseId = @WarehouseId", new
                                {
                                    a_warehouse_db.WarehouseId
                                });

                                // Each joined row maps to a serial holding that row's single
                                // receiving serial. The split at ReceivingSerialId marks where the
                                // receiving serial's columns begin.
                                var sampleSerials = con.Query<a_item_serial, a_receiving_serial, a_item_serial>("select * from a_item_serial a inner join a_receiving_serial b on a.ItemSerialId = b.ItemSerialId where a.ItemSerialid = 1",
                                    (serial, rcv_serial) =>
                                    {
                                        serial.a_receiving_serial = new List<a_receiving_serial>();
                                        serial.a_receiving_serial.Add(rcv_serial);

                                        return serial;
                                    }, null, null, true, "ReceivingSerialId").ToList();

                                // Bins 1 and 2 with their zones, split where the ZoneId column
                                // begins.
                                var sampleBins = con.Query<a_bin, a_zone, a_bin>("select * from a_bin a inner join a_zone b on a.ZoneId = b.ZoneId where a.BinId = 1 or a.BinId = 2",
                                    (bin, zone) =>
                                    {
                                        bin.a_zone = zone;
                                        return bin;
                                    }, null, null, true, "ZoneId").ToList();
                            }
                        }
                        else if (mode == 5)
                        {
                            // Mode 5 is mode 1 plus two extras inside the loop: a completion check
                            // on each receiving document, and InventoryHelper calls per serial.
                            // The calls cover the warehouse, bin, zone and item master summaries
                            // and a serial bin transaction.
                            using (var db = new CyrivelDataEntities())
                            {
                                // One id shared by every serial transaction recorded during this
                                // call.
                                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                SW_SELECT.Start();
                                var get_serials = db.a_item_serial.Select(s => s.Serial).Take(totalrecords).ToList();
                                SW_SELECT.Stop();

                                SW_REC.Start();
                                db.Configuration.AutoDetectChangesEnabled = false;

                                var valid_warehouse = db.a_warehouse.FirstOrDefault(s => s.WarehouseId == 1);

                                var CompanyId = valid_warehouse.a_entity.a_entity_group.CompanyId;

                                foreach (var epc in get_serials)
                                {
                                    // Same per-serial lookup as mode 1. Serials outside warehouse
                                    // 1 are skipped with no helper calls and no log row.
                                    var serial = db.a_item_serial.FirstOrDefault(s => s.Serial == epc && s.a_bin.a_zone.WarehouseId == valid_warehouse.WarehouseId);

                                    if (serial != null)
                                    {
                                        //Serial
                                        serial.IsReceived = true;
                                        serial.ReceivedBy = 1;
                                        serial.ReceivedDate = DateTime.Now;

                                        db.Entry(serial).State = System.Data.Entity.EntityState.Modified;

                                        //Get Receiving Serial
                                        var rcv_serial = serial.a_receiving_serial.FirstOrDefault(s => s.IsActive && s.ItemSerialId == serial.ItemSerialId);

                                        if (rcv_serial != null)
                                        {
                                            //Receiving Serial
                                            rcv_serial.IsReceived = true;
                                            rcv_serial.ReceivedBy = 1;
                                            rcv_serial.ReceivedDate = DateTime.Now;

                                            //Receiving Detail
                                            rcv_serial.a_receiving_detail.ReceivedQty = rcv_serial.a_receiving_detail.ReceivedQty + rcv_serial.Qty;

                                            db.Entry(rcv_serial).State = System.Data.Entity.EntityState.Modified;

                                            // The detail's parent receiving document, reached
                                            // through navigation properties.
                                            var rcv = rcv_serial.a_receiving_detail.a_receiving;

                                            // A document already marked received is left alone.
                                            // Otherwise it is checked now, after this serial's Qty
                                            // has been added to its detail.
                                            if (!rcv.IsReceived)
                                            {
                                                // True while any active detail still has Qty above
                                                // ReceivedQty. For example, with details 5/4 and
                                                // 3/3, a serial of Qty 1 raises the first to 5/5,
                                                // none is outstanding, and the document is completed
                                                // below.
                                                var all_rcv_flag = rcv.a_receiving_detail.Any(x => ((x.Qty - x.ReceivedQty) > 0) && x.IsActive);

                                                if (!all_rcv_flag)
                                                {
                                                    rcv.IsReceived = true;
                                                    // Unlike the serial rows, the document records the
                                                    // calling user's id.
                                                    rcv.ReceivedBy = _userService.GetUserId();
                                                    rcv.ReceivedDate = DateTime.Now;
                                                    rcv.UpdatedBy = null;
                                                    rcv.UpdatedDate = DateTime.Now;
                                                    // Marked by hand because automatic change detection
                                                    // is off.
                                                    db.Entry(rcv).State = System.Data.Entity.EntityState.Modified;
                                                }
                                            }
                                        }

                                        // The InventoryHelper calls receive ids and the serial's
                                        // Qty. .Value throws when ItemMasterId or ItemUomId is
                                        // null, which ends the request in the catch block with
                                        // this context's changes unsaved.
                                        InventoryHelper.UpdateWarehouseSummary(serial.a_bin.a_zone.WarehouseId, serial.ItemMasterId.Value, serial.ItemUomId.Value, serial.Qty);
                                        InventoryHelper.UpdateBinSummary(serial.BinId, serial.ItemMasterId.Value, serial.ItemUomId.Value, serial.Qty);
                                        InventoryHelper.UpdateZoneSummary(serial.a_bin.ZoneId, serial.ItemMasterId.Value, serial.ItemUomId.Value, serial.Qty);

                                        // The item master summary is keyed by the company that
                                        // owns the serial's warehouse, found through bin, zone,
                                        // warehouse, entity and entity group.
                                        var item_comp = serial.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId;

                                        InventoryHelper.UpdateItemMasterSummary(item_comp, serial.ItemMasterId.Value, serial.ItemUomId.Value, serial.Qty);

                                        // Pallet serials pass their Packages count and other
                                        // serials pass 0. The receiving serial id is passed when
                                        // one was found, otherwise null.
                                        InventoryHelper.UpdateSerialBinTransaction(TransactionId, nameof(TransactionType.Receiving), serial.ItemSerialId, serial.IsPallet ? serial.Packages.Value : 0, null, serial.BinId, serial.Qty, serial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Receiving, rcv_serial?.ReceivingSerialId);

                                        var a_log = new a_system_log
                                        {
                                            Controller = "Receiving",
                                            Action = "UpdateReceivingOrder",
                                            CompanyId = CompanyId,
                                            Operation = "Normal Receiving",
                                            Description = "Serial Processing [Serial: " + serial.Serial + "]"
                                        };

                                        db.a_system_log.Add(a_log);
                                    }
                                }

                                // One DetectChanges and one SaveChanges write every serial,
                                // receiving serial, detail, document and log change from the loop
                                // together.
                                db.ChangeTracker.DetectChanges();
                                db.SaveChanges();
                                // Restores automatic change detection before the context is
                                // disposed.
                                db.Configuration.AutoDetectChangesEnabled = true;
                            }
                        }
                        else if (mode == 6)
                        {
                            // Mode 6 is mode 5 without the InventoryHelper calls and without log
                            // rows, so it times only the serial, receiving and document updates.
                            using (var db = new CyrivelDataEntities())
                            {
                                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                SW_SELECT.Start();
                                var get_serials = db.a_item_serial.Select(s => s.Serial).Take(totalrecords).ToList();
                                SW_SELECT.Stop();

                                SW_REC.Start();
                                db.Configuration.AutoDetectChangesEnabled = false;

                                var valid_warehouse = db.a_warehouse.FirstOrDefault(s => s.WarehouseId == 1);

                                var CompanyId = valid_warehouse.a_entity.a_entity_group.CompanyId;

                                foreach (var epc in get_serials)
                                {
                                    // Same warehouse 1 lookup as the other context-based modes. A
                                    // serial that is not found is skipped.
                                    var serial = db.a_item_serial.FirstOrDefault(s => s.Serial == epc && s.a_bin.a_zone.WarehouseId == valid_warehouse.WarehouseId);

                                    if (serial != null)
                                    {
                                        //Serial
                                        serial.IsReceived = true;
                                        serial.ReceivedBy = 1;
                                        serial.ReceivedDate = DateTime.Now;

                                        db.Entry(serial).State = System.Data.Entity.EntityState.Modified;

                                        //Get Receiving Serial
                                        var rcv_serial = serial.a_receiving_serial.FirstOrDefault(s => s.IsActive && s.ItemSerialId == serial.ItemSerialId);

                                        if (rcv_serial != null)
                                        {
                                            //Receiving Serial
                                            rcv_serial.IsReceived = true;
                                            rcv_serial.ReceivedBy = 1;
                                            rcv_serial.ReceivedDate = DateTime.Now;

                                            //Receiving Detail
                                            rcv_serial.a_receiving_detail.ReceivedQty = rcv_serial.a_receiving_detail.ReceivedQty + rcv_serial.Qty;

                                            db.Entry(rcv_serial).State = System.Data.Entity.EntityState.Modified;

                                            var rcv = rcv_serial.a_receiving_detail.a_receiving;

                                            if (!rcv.IsReceived)
                                            {
                                                // Same completion rule as mode 5: the document is
                                                // completed when no active detail has quantity
                                                // outstanding.
                                                var all_rcv_flag = rcv.a_receiving_detail.Any(x => ((x.Qty - x.ReceivedQty) > 0) && x.IsActive);

                                                if (!all_rcv_flag)
                                                {
                                                    rcv.IsReceived = true;
                                                    rcv.ReceivedBy = _userService.GetUserId();
                                                    rcv.ReceivedDate = DateTime.Now;
                                                    rcv.UpdatedBy = null;
                                                    rcv.UpdatedDate = DateTime.Now;
                                                    db.Entry(rcv).State = System.Data.Entity.EntityState.Modified;
                                                }
                                            }
                                        }
                                    }
                                }

                                db.ChangeTracker.DetectChanges();
                                // All tracked changes from the loop are saved in this single call.
                                db.SaveChanges();
                                db.Configuration.AutoDetectChangesEnabled = true;
                            }
                        }
                        else if (mode == 7)
                        {
                            //Entity Mapping
                            DapperPlusManager.Entity<a_item_tran>()
                                .Table("a_item_tran")
                                .Identity(x => x.ItemTranId)
                                .Ignore(x => x.a_item_tran_detail)
                                .AfterAction((ActionType, x) =>
                                {
                                    //Add parent key
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                    {
                                        // Mode 7 registers the same Dapper Plus mappings as mode
                                        // 3, including the AfterAction that copies the parent key
                                        // into children after an insert or upsert.
                                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                    }
                                });
                            DapperPlusManager.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                //Add parent key
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });
                            DapperPlusManager.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                //Add parent key
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });
                            DapperPlusManager.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                //Add parent key
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Upsert)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });
                            // Mode 7 follows mode 3's update and document steps. It differs in
                            // three ways: serials are matched in every warehouse, not only
                            // warehouse 1; the log company comes from the caller; and item
                            // transactions carry no transaction warehouse.
                            using (var con = GetConnection())
                            {
                                // Millisecond timestamp shared by every item transaction of this
                                // call.
                                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                var cur_date = DateTime.Today;

                                SW_SELECT.Start();
                                List<String> get_serials = con.Query<string>("select serial from a_item_serial limit " + totalrecords.ToString()).ToList();
                                SW_SELECT.Stop();

                                SW_REC.Start();

                                var receivingHeaders = new List<a_receiving>();
                                var item_masters = new List<a_item_master_summary>();
                                var whouses = new List<a_warehouse_summary>();
                                var zones = new List<a_zone_summary>();
                                var bins = new List<a_bin_summary>();
                                var trans = new List<a_item_tran>();
                                var a_logs = new List<a_system_log>();

                                // Log rows take the caller's company instead of a company derived
                                // from a warehouse.
                                int CompanyId = _userService.GetUserCompanyId();

                                // No warehouse condition here, so a serial string matches wherever
                                // its bin lies.
                                var serials = con.Query<a_item_serial>("select ItemSerialId, ItemMasterId, Serial, Qty, a.BinId from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where Serial in @Serial", new
                                {
                                    Serial = get_serials
                                }).ToList();

                                // Bins of the selected serials with their zone and warehouse,
                                // split where the ZoneId and WarehouseId columns begin.
                                var bin_db = con.Query<a_bin, a_zone, a_warehouse, a_bin>("select * from a_bin a inner join a_zone b on a.ZoneId = b.ZoneId inner join a_warehouse c on b.WarehouseId = c.WarehouseId where a.BinId in @Bin", (bin, zone, warehouse) =>
                                {
                                    bin.a_zone = new a_zone();
                                    bin.a_zone = zone;
                                    zone.a_warehouse = new a_warehouse();
                                    zone.a_warehouse = warehouse;
                                    return bin;
                                }, new
                                {
                                    Bin = serials.Select(x => x.BinId).ToList()
                                }, null, true, "ZoneId, WarehouseId").ToList();

                                var a_serialsIds = serials.Select(s => s.ItemSerialId).ToList();
                                // Casting throws for a serial without an item master. Distinct
                                // leaves one id per item master.
                                var item_Ids = serials.Select(s => (int)s.ItemMasterId).Distinct().ToList();

                                // Marks every selected serial received in one statement.
                                con.Execute("update a_item_serial set IsReceived = true, ReceivedBy = 1, ReceivedDate = now() where ItemSerialId in @Serial", new
                                {
                                    Serial = a_serialsIds
                                });
                                // Must come before the document query, which filters on
                                // IsReceived.
                                con.Execute("update a_receiving_serial set IsReceived = true, ReceivedBy = 1, ReceivedDate = now() where ItemSerialId in @Serial", new
                                {
                                    Serial = a_serialsIds
                                });

                                // Same one-row-per-object mapping as mode 3; the loop below groups
                                // the copies by ReceivingId.
                                var doc_status = con.Query("select * from a_receiving a inner join a_receiving_detail b on a.ReceivingId = b.ReceivingId inner join a_receiving_serial c on b.ReceivingDetailId = c.ReceivingDetailId where c.ItemSerialId in @ItemSerialId and c.IsReceived", (Func<a_receiving, a_receiving_detail, a_receiving_serial, a_receiving>)((header, detail, serial) =>
                                {
                                    header.a_receiving_detail = new List<a_receiving_detail>();
                                    header.a_receiving_detail.Add(detail);

                                    detail.a_receiving_serial = new List<a_receiving_serial>();
                                    detail.a_receiving_serial.Add(serial);

                                    return header;
                                }), new
                                {
                                    ItemSerialId = a_serialsIds
                                }, null, true, "ReceivingDetailId, ReceivingSerialId").ToList();

                                foreach (var header in doc_status.GroupBy(s => s.ReceivingId).Select(g => g.First()).ToList())
                                {
                                    var rows = doc_status.Where(s => s.ReceivingId == header.ReceivingId).SelectMany(s => s.a_receiving_detail).ToList();
                                    // All active details are reloaded so the completion check sees
                                    // the whole document.
                                    header.a_receiving_detail = con.Query<a_receiving_detail>("select * from a_receiving_detail where IsActive and ReceivingId = @ReceivingId", new
                                    {
                                        header.ReceivingId
                                    }).ToList();

                                    foreach (var detail in header.a_receiving_detail)
                                    {
                                        // Adds this run's received serial quantities to the stored
                                        // value; for example, ReceivedQty 6 with serials of Qty 1
                                        // and 1 gives 8.
                                        detail.ReceivedQty = detail.ReceivedQty + rows.Where(s => s.ReceivingDetailId == detail.ReceivingDetailId).SelectMany(s => s.a_receiving_serial).Sum(s => s.Qty);
                                    }

                                    // Received only when no active detail still has Qty above
                                    // ReceivedQty.
                                    header.IsReceived = header.a_receiving_detail.Any(s => (s.Qty - s.ReceivedQty) > 0) ? false : true;

                                    receivingHeaders.Add(header);
                                }

                                //Summary
                                SummaryModel summary = new SummaryModel();

                                var item_ums = con.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @ItemMasterId && IsBase && IsActive", new
                                {
                                    ItemMasterId = item_Ids
                                }).ToList();

                                // One transaction per item master, and one detail and one log per
                                // serial, as in mode 3.
                                foreach (var item in serials)
                                {
                                    //Item Tran
                                    var tran = trans.FirstOrDefault(s => s.TransactionId == TransactionId && s.ItemMasterId == item.ItemMasterId);

                                    if (tran != null)
                                    {
                                        tran.TotalQty = tran.TotalQty + item.Qty;
                                        var tran_dtl = new a_item_tran_detail
                                        {
                                            ItemSerialId = item.ItemSerialId,
                                            Qty = item.Qty
                                        };
                                        tran.a_item_tran_detail.Add(tran_dtl);
                                    }
                                    else
                                    {
                                        // Unlike mode 3, no TransactionWarehouseId is set here.
                                        tran = new a_item_tran
                                        {
                                            TransactionId = TransactionId,
                                            TranType = nameof(TransactionType.Receiving),
                                            IsInventoryTransaction = true,
                                            ItemMasterId = (int)item.ItemMasterId,
                                            TotalQty = item.Qty,
                                            TransactionBy = 1,
                                            TransactionDate = DateTime.Now
                                        };

                                        var tran_dtl = new a_item_tran_detail
                                        {
                                            ItemSerialId = item.ItemSerialId,
                                            Qty = item.Qty
                                        };
                                        // The detail's ItemTranId is filled in by the AfterAction
                                        // mapping once the parent row is inserted.
                                        tran.a_item_tran_detail.Add(tran_dtl);
                                        trans.Add(tran);
                                    }

                                    //Logs
                                    var a_log = new a_system_log
                                    {
                                        Controller = "Receiving",
                                        Action = "UpdateReceivingOrder",
                                        CompanyId = CompanyId,
                                        Operation = "Normal Receiving",
                                        Description = "Serial Processing [Serial: " + item.Serial + "]"
                                    };
                                    a_logs.Add(a_log);
                                }

                                // Headers are written back together with all their active details.
                                DapperPlusExtensions.BulkUpdate(con, receivingHeaders).AlsoBulkUpdate(s => s.a_receiving_detail);
                                DapperPlusExtensions.BulkMerge(con, whouses).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                                DapperPlusExtensions.BulkMerge(con, zones).AlsoBulkMerge(s => s.a_zone_summary_log);
                                DapperPlusExtensions.BulkMerge(con, bins).AlsoBulkMerge(s => s.a_bin_summary_log);
                                // Transactions go in before their details so the AfterAction can
                                // give each detail its ItemTranId.
                                DapperPlusExtensions.BulkInsert(con, trans).AlsoBulkInsert(s => s.a_item_tran_detail);
                                DapperPlusExtensions.BulkInsert(con, a_logs);
                            }
                        }

                        // Stops the processing clock for every mode. For a mode above 7, neither
                        // clock was started and both read zero.
                        SW_REC.Stop();

                        //----------Time Elapsed----------
                        ts = SW_REC.Elapsed;
                        // Formats hours:minutes:seconds:hundredths. For example, 83,456 ms gives
                        // 00:01:23:45; whole days are not shown.
                        SREC = String.Format("{0:00}:{1:00}:{2:00}:{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                        ts = SW_SELECT.Elapsed;
                        SSELECT = String.Format("{0:00}:{1:00}:{2:00}:{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                        resjson.Success = true;
                        // Reports the requested totalrecords, not the number of serials actually
                        // found and processed.
                        resjson.Message = string.Format("Mode {0}: {1} extracted under {2} and processed under {3}", mode, totalrecords, SSELECT, SREC);
                        return new JsonResult(resjson);
                    }
                }


                // Reached when the user is not devtester or lacks access; the success path returns
                // earlier.
                resjson.Success = false;
                resjson.Message = "Not authenticated!";

                // The failure is logged only when the caller's company has debug mode switched on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    LogHelper.Log(_userService.GetUserCompanyId(), "Dev_RecordInsertionTestWithValidation", "Error: [" + resjson.Message + "]");
                }
            }
            catch (Exception e)
            {
                resjson.Success = false;
                // Any exception from any mode ends up here. Statements and bulk calls already sent
                // to the database are not undone by this handler.
                resjson.Message = LogHelper.GetExceptionMessage(e);

                // As with the access failure, the error is logged only in debug mode.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    LogHelper.Log(_userService.GetUserCompanyId(), "Dev_RecordInsertionTestWithValidation", "Error: [" + resjson.Message + "]");
                }
            }

            // Returns the failure built in either path above.
            return new JsonResult(resjson);
        }
    }
}
