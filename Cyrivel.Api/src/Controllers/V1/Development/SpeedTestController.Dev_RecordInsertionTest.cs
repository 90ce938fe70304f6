/*
 * Times a chosen data-access strategy against the item serial, receiving and system log tables, so
 * their speeds can be compared from one POST call. The action first checks for one fixed username
 * and an ACL grant. It then validates totalrecords and mode, opens one EF context, looks up a bin
 * and a user id, and starts a stopwatch. The integer mode picks one of seventeen branches that
 * insert or update rows through Entity Framework change tracking, plain Dapper statements or
 * Z.Dapper.Plus bulk operations. When the branch finishes, the elapsed time goes into the JSON
 * response, and outcomes are logged only when the caller's company has debug mode on.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Z.Dapper.Plus;

#endregion

namespace Cyrivel.Api.Controllers.V1.Development
{
    public partial class SpeedTestController : Controller
    {
        /// <summary>
        /// totalrecords is the row count to create or the row limit for the selects, mode picks the
        /// strategy (1 to 17), and id is used only by mode 14 as the first receiving reference
        /// number. The call always answers with a JSON body, and its Success flag carries the
        /// outcome.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Record insertion test")]
        [Route("Dev_RecordInsertionTest")]
        [HttpPost]
        public async Task<JsonResult> Dev_RecordInsertionTest(int totalrecords, int mode, long id = 1)
        {
            // Filled in by whichever branch runs; every path below sets Success and Message before
            // the single return at the end.
            var response = new JsonDefaultResponse();

            // Built before the try so that both the debug logging on success and the generic catch
            // block can use the same controller, IP, user and action fields.
            var log = new LogHelper
            {
                Controller = "Dev_RecordInsertionTest",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Insert"
            };

            // Two catch blocks follow: TransactionException from mode 16 is reported without
            // logging, and any other exception is reported and logged when debug mode is on.
            try
            {
                // Both conditions must hold, and && short-circuits, so the ACL lookup runs only
                // for the one fixed username. The ACL check asks for Create rights on the
                // V1_Sync_Bin controller type from the caller's IP address.
                if (_userService.GetUsername() == "devtester" &&
                    Cyrivel.Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(),
                        _userService.GetUserCompanyId(), ActionType.Create.ToString(),
                        ControllerType.V1_Sync_Bin.ToString(),HttpContext.Connection.RemoteIpAddress.ToString()))
                    {

                        // totalrecords is validated before mode, so a request with both missing
                        // reports only the totalrecords message.
                        if (totalrecords <= 0)
                        {
                            // Validation failures return Success false without opening a database
                            // context and without logging.
                            response.Success = false;
                            response.Message = "Please insert a value for totalrecords!";
                        }
                        else if (mode <= 0)
                        {
                            response.Success = false;
                            // Only zero and negative modes are rejected here. A positive mode with
                            // no matching branch, such as 18, runs no database work and still
                            // falls through to the success message with the measured time.
                            response.Message = "Please insert a value for mode! (1 to 6)";
                        }
                        else
                        {

                            // Created unstarted so that the bin and user lookups below stay
                            // outside the measured time.
                            var stopWatch = new Stopwatch();

                            // This context is shared by every EF-based mode. Dapper modes open
                            // their own connection through GetConnection but still read defaultbin
                            // and userid from here. Disposal happens before the stopwatch is
                            // stopped, so it counts toward the time.
                            using (var dbContext = new CyrivelDataEntities())
                            {
                                // Takes whatever row the provider returns first. If a_bin is empty
                                // this is null, and each mode that reads defaultbin.BinId throws a
                                // NullReferenceException, which ends up in the generic catch.
                                var defaultbin = dbContext.a_bin.FirstOrDefault();
                                // Dereferences UserId directly, so a missing devtester row throws
                                // here, before the stopwatch starts, and is reported through the
                                // generic catch.
                                var userid = dbContext.a_user
                                    .FirstOrDefault(s => s.Username == "devtester").UserId;
                                // Timing begins only after setup, so the reported figure covers
                                // just the selected mode's work plus the context disposal.
                                stopWatch.Start();

                                // One SaveChanges per row means one database round trip per
                                // record; for totalrecords 1000 that is 1000 separate insert
                                // calls.
                                if (mode == 1) { 
                                    //EF insert
                                    for (var y = 1; y <= totalrecords; y++)
                                    {

                                        // Serial and EncodedEPC take the current time as text, so
                                        // rows built within the same clock tick share identical
                                        // values; nothing here enforces uniqueness.
                                        var serial = new a_item_serial
                                        {
                                            BinId = defaultbin.BinId,
                                            Serial = DateTime.Now.ToString(),
                                            EncodedEPC = DateTime.Now.ToString(),
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = userid
                                        };

                                        // The entity stays tracked by dbContext after saving, so
                                        // the tracked set grows by one on each pass.
                                        dbContext.a_item_serial.Add(serial);
                                        dbContext.SaveChanges();

                                    }
                                }
                                else if (mode == 2)
                                {
                                    //EF insert with list then bulk insert
                                    for (var y = 1; y <= totalrecords; y++)
                                    {

                                        var serial = new a_item_serial
                                        {
                                            BinId = defaultbin.BinId,
                                            Serial = DateTime.Now.ToString(),
                                            EncodedEPC = DateTime.Now.ToString(),
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = userid
                                        };

                                        // Add runs automatic change detection each time, so the
                                        // cost of each Add grows with the number of entities
                                        // already tracked.
                                        dbContext.a_item_serial.Add(serial);

                                    }

                                    // A single SaveChanges flushes all queued inserts at once,
                                    // instead of the per-row saves in mode 1.
                                    dbContext.SaveChanges();
                                }
                                else if (mode == 3)
                                {
                                    //EF insert with list then bulk insert
                                    dbContext.Configuration.AutoDetectChangesEnabled = false;
                                    // Automatic detection is off during this loop, so Add does not
                                    // rescan the growing tracked set.
                                    for (var y = 1; y <= totalrecords; y++)
                                    {

                                        var serial = new a_item_serial
                                        {
                                            BinId = defaultbin.BinId,
                                            Serial = DateTime.Now.ToString(),
                                            EncodedEPC = DateTime.Now.ToString(),
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = userid
                                        };

                                        dbContext.a_item_serial.Add(serial);

                                    }
                                    // The explicit DetectChanges makes one pass over all tracked
                                    // entries before saving; mode 5 is the same flow without this
                                    // call, which shows its cost in isolation.
                                    dbContext.ChangeTracker.DetectChanges();
                                    dbContext.SaveChanges();
                                    // Restored after the save because the context is reused by
                                    // nothing else in this request, yet its configuration would
                                    // otherwise stay changed until disposal.
                                    dbContext.Configuration.AutoDetectChangesEnabled = true;
                                }
                                else if (mode == 4)
                                {
                                    //EF separate DBContext single insert

                                    for (var y = 1; y <= totalrecords; y++)
                                    {
                                        // A fresh context per row means each insert is saved by a
                                        // context that tracks only one entity. The bin and user id
                                        // still come from the outer context, and dbContext2 is
                                        // never disposed in this loop.
                                        var dbContext2 = new CyrivelDataEntities();

                                        var serial = new a_item_serial
                                        {
                                            BinId = defaultbin.BinId,
                                            Serial = DateTime.Now.ToString(),
                                            EncodedEPC = DateTime.Now.ToString(),
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = userid
                                        };

                                        dbContext2.a_item_serial.Add(serial);
                                        dbContext2.SaveChanges();

                                    }
                                }
                                else if (mode == 5)
                                {
                                    //EF insert without change detection
                                    dbContext.Configuration.AutoDetectChangesEnabled = false;
                                    for (var y = 1; y <= totalrecords; y++)
                                    {

                                        var serial = new a_item_serial
                                        {
                                            BinId = defaultbin.BinId,
                                            Serial = DateTime.Now.ToString(),
                                            EncodedEPC = DateTime.Now.ToString(),
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = userid
                                        };

                                        dbContext.a_item_serial.Add(serial);

                                    }
                                    // Detection is off and no DetectChanges is called, so this
                                    // save relies on Add having already marked each new entity as
                                    // Added.
                                    dbContext.SaveChanges();
                                    dbContext.Configuration.AutoDetectChangesEnabled = true;
                                }
                                else if (mode == 6)
                                {
                                    //EF Mode1 and AddRange
                                    dbContext.Configuration.AutoDetectChangesEnabled = false;
                                    // Rows are gathered into a plain list first so that they can
                                    // be handed to the context in one AddRange call.
                                    var serialList = new List<a_item_serial>();
                                    for (var y = 1; y <= totalrecords; y++)
                                    {

                                        var serial = new a_item_serial
                                        {
                                            BinId = defaultbin.BinId,
                                            Serial = DateTime.Now.ToString(),
                                            EncodedEPC = DateTime.Now.ToString(),
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = userid
                                        };

                                        serialList.Add(serial);

                                    }

                                    // AddRange registers every entity in one call, which avoids
                                    // the per-Add detection pass of mode 2.
                                    dbContext.a_item_serial.AddRange(serialList);
                                    dbContext.ChangeTracker.DetectChanges();
                                    dbContext.SaveChanges();
                                    dbContext.Configuration.AutoDetectChangesEnabled = true;
                                }
                                else if (mode == 7)
                                {
                                    //EF update of records read with Dapper
                                    dbContext.Configuration.AutoDetectChangesEnabled = false;
                                    // The rows are read through Dapper, so dbContext does not
                                    // track them until they are attached below.
                                    using (IDbConnection db = GetConnection())
                                    {

                                        // The limit clause caps the rows at totalrecords; fewer
                                        // rows are returned when the table is smaller, and the
                                        // loop simply processes fewer.
                                        var selectData = db.Query<a_item_serial>("select * from a_item_serial limit " + totalrecords.ToString()).ToList();

                                        foreach (var sn in selectData)
                                        {
                                            sn.Remark = DateTime.Now.ToString("yyyMMdd HH:mm:ss");
                                            // Setting the state to Modified attaches the untracked
                                            // Dapper object and flags every property as changed,
                                            // so SaveChanges writes all columns of each row and
                                            // not just Remark.
                                            dbContext.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                        }
                                        dbContext.ChangeTracker.DetectChanges();
                                        // Each modified entry becomes its own UPDATE statement
                                        // within this one save.
                                        dbContext.SaveChanges();
                                    }
                                    dbContext.Configuration.AutoDetectChangesEnabled = true;
                                }
                                else if (mode == 8)
                                {
                                    //EF update of records read with EF
                                    dbContext.Configuration.AutoDetectChangesEnabled = false;
         
                                        // These rows come back from dbContext already tracked,
                                        // unlike mode 7, so this mode compares EF-read against
                                        // Dapper-read updates.
                                        var selectData = dbContext.a_item_serial.Select(s=>s).Take(totalrecords).ToList(); ;

                                        foreach (var sn in selectData.ToList())
                                        {
                                            sn.Remark = DateTime.Now.ToString("yyyMMddHH:mm:ss");
                                            // Marking the tracked entity as Modified makes all its
                                            // properties count as changed, even though only Remark
                                            // was set.
                                            dbContext.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                        }
                                    
                                    dbContext.ChangeTracker.DetectChanges();
                                    dbContext.SaveChanges();
                                    // Detection is re-enabled after the save so the shared
                                    // context's configuration is back to normal for the rest of
                                    // the request.
                                    dbContext.Configuration.AutoDetectChangesEnabled = true;
                                }
                                else if (mode == 9)
                                {
                                    //Raw SQL
                                   
                                    using (IDbConnection db = GetConnection())
                                    {
                                        // Only the primary keys are fetched, up to totalrecords of
                                        // them, to feed the IN list of the update below.
                                        var itemSerialidList = db.Query<long>("select ItemSerialId from a_item_serial limit " + totalrecords.ToString()).ToList();
                                        // Dapper expands the list parameter into one parameter per
                                        // id, so all selected rows are changed by a single UPDATE
                                        // statement and round trip. The affected count is not
                                        // used.
                                        var affectedRecord = db.Execute("update a_item_serial set Remark = @Remark where ItemSerialId in @ItemSerialId",new{ Remark = DateTime.Now.ToString("yyyyMMdd HH:mm:ss"), ItemSerialId=itemSerialidList});
                                    }
                                }
                                else if (mode == 10)
                                {
                                    //Dapper SQL exec
                                    using (IDbConnection db = GetConnection())
                                    {
                                        // The same key list as mode 9, but each id is then written
                                        // in its own statement to compare per-row executes.
                                        var itemSerialidList = db.Query<long>("select ItemSerialId from a_item_serial limit " + totalrecords.ToString()).ToList();

                                        foreach (var itemSerialId in itemSerialidList)
                                        {
                                            // One INSERT round trip per id, writing the numeric
                                            // key into a_system_log Description; for 500 ids that
                                            // is 500 executes.
                                            var affectedRecord = db.Execute("insert into a_system_log set Description = @ItemSerialId", new {  ItemSerialId = itemSerialId });
                                        }
                                    }
                                }
                                else if (mode == 11)
                                {
                                    // SQL insert
                                    using (IDbConnection db = GetConnection())
                                    {
                                        // The rows are built in memory first and passed to Dapper
                                        // as one enumerable parameter.
                                        var serialList = new List<a_item_serial>();

                                        for (var y = 1; y <= totalrecords; y++)
                                        {
                                            var serial = new a_item_serial
                                            {
                                                BinId = defaultbin.BinId,
                                                Serial = DateTime.Now.ToString(),
                                                EncodedEPC = DateTime.Now.ToString(),
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = userid
                                            };
                                            serialList.Add(serial);
                                        }
                                        // Because the parameter is a list, Dapper runs this INSERT
                                        // once per element, mapping each object's property names
                                        // to the @ placeholders. The result is the summed
                                        // affected-row count.
                                        var affectedRecord = db.Execute("insert into a_item_serial (BinId, Serial, EncodedEPC, CreatedDate, CreatedBy) values (@BinId, @Serial, @EncodedEPC, @CreatedDate, @CreatedBy)",serialList);
                                    }
                                }
                                else if (mode == 12)
                                {
                                    // bulk SQL insert
                                   using (IDbConnection db = GetConnection())
                                    {
                                        var serialList = new List<a_item_serial>();

                                        for (var y = 1; y <= totalrecords; y++)
                                        {
                                            var serial = new a_item_serial
                                            {
                                                BinId = defaultbin.BinId,
                                                Serial = DateTime.Now.ToString(),
                                                EncodedEPC = DateTime.Now.ToString(),
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = userid
                                            };
                                            serialList.Add(serial);
                                        }
                                        // BulkInsert from Z.Dapper.Plus writes the whole list in
                                        // one operation, for comparison with the per-row Dapper
                                        // execute in mode 11.
                                        db.BulkInsert(serialList);
                                    }
                                }
                            
                                else if (mode == 13)
                                {
                                    // bulk SQL update
                                   using (IDbConnection db = GetConnection())
                                    {
                                        var serialList = new List<a_item_serial>();
 
                                        // Reads full rows, up to totalrecords of them, so the bulk
                                        // update below has every column value to send back.
                                        var itemSerialidList = db.Query<a_item_serial>("select * from a_item_serial limit " + totalrecords.ToString()).ToList();
                                        foreach (var itm in itemSerialidList)
                                        {
                                            // Only Remark is changed in memory; the other columns
                                            // keep the values just read.
                                            itm.Remark = DateTime.Now.ToString();
                                            serialList.Add(itm);
                                        }
                                        // Z.Dapper.Plus writes all changed rows in one bulk
                                        // operation rather than one UPDATE per row.
                                        db.BulkUpdate(itemSerialidList);
                                    }
                                }
                                else if (mode == 14)
                                {
                                    // bulk SQL insert of receivings and their details
                                   using (IDbConnection db = GetConnection())
                                    {
                                        // Each row read here only decides how many receivings are
                                        // created; none of the item serial fields are copied into
                                        // them.
                                        var selectData = db.Query<a_item_serial>("select * from a_item_serial limit " + totalrecords.ToString()).ToList();

                                        var receivingList = new List<a_receiving>();
                                        var receivingDetailList = new List<a_receiving_detail>();
                                        var receivingSerialList = new List<a_receiving_serial>();

                                        var rcvIdList = new List<long>();

                                        // Reference numbers start at the caller's id and rise by
                                        // one per receiving, so id 100 with three rows read gives
                                        // refs "100", "101" and "102".
                                        long rcvno = id;

                                        foreach (var itm in selectData)
                                        {
                                            // WarehouseId and CompanyId are fixed at 1 for every
                                            // generated receiving.
                                            var rcv = new a_receiving
                                            {
                                                WarehouseId = 1,
                                                CompanyId = 1,
                                                ReceivingRefNo = rcvno.ToString(),
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = userid
                                            };

                                            receivingList.Add(rcv);
                                            // The numeric refs are kept so the inserted receivings
                                            // can be found again by ReceivingRefNo after the bulk
                                            // insert.
                                            rcvIdList.Add(rcvno);
                                            rcvno +=1;
                                        }
                                        // After this bulk insert the code does not read generated
                                        // keys from the objects; it looks the rows up again by
                                        // reference number instead.
                                        db.BulkInsert(receivingList);



                                        // The query matches on reference number alone, so
                                        // receivings left by earlier runs with the same refs are
                                        // returned too, and each of them also gets a detail row
                                        // below.
                                        var receivingList2 = db.Query<a_receiving>("select * from a_receiving where ReceivingRefNo in @ReceivingRefNo", new {ReceivingRefNo=rcvIdList}).ToList();

                                        foreach (var rcv in receivingList2)
                                        {
                                            // Each receiving gets exactly one detail line, line
                                            // number 1, for item master 1 with quantity 1.
                                            var rcvDtl = new a_receiving_detail
                                            {
                                                ReceivingId = rcv.ReceivingId,
                                                LineNo = 1,
                                                ItemMasterId = 1,
                                                Qty = 1,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = userid
                                            };
                                            receivingDetailList.Add(rcvDtl);
                                        }
                                        // The detail rows are bulk inserted in one operation.
                                        db.BulkInsert(receivingDetailList);


                                    }
                                }
                                else if (mode == 15)
                                {
                                    // bulk SQL insert, loopfirst then bulk insert serial
                                   using (IDbConnection db = GetConnection())
                                    {
                                        // Up to totalrecords item serials and receiving details
                                        // are read so that the i-th of each can be paired into a
                                        // receiving serial.
                                        var selectData = db.Query<a_item_serial>("select * from a_item_serial limit " + totalrecords.ToString()).ToList();
                                        // The two lists are read independently and paired only by
                                        // position, not by any relation between the tables.
                                        var selectData2 = db.Query<a_receiving_detail>("select * from a_receiving_detail limit " + totalrecords.ToString()).ToList();

                                        var receivingSerialList = new List<a_receiving_serial>();

                                        // The loop runs to totalrecords rather than to the list
                                        // sizes. If either table returned fewer rows,
                                        // FirstOrDefault yields null, the dereference throws, and
                                        // the generic catch reports it.
                                        for (int i = 0; i < totalrecords; i++)
                                        {
                                            // Skip(i) walks the list from the start on each pass,
                                            // so the pairing loop does work that grows with the
                                            // square of totalrecords.
                                            long itemSerialId = selectData.Skip(i).FirstOrDefault().ItemSerialId;
                                            long receivingdetailid = selectData2.Skip(i).FirstOrDefault().ReceivingDetailId;

                                            var rcvDtl = new a_receiving_serial
                                            {
                                                ReceivingDetailId = receivingdetailid,
                                                ItemSerialId = itemSerialId,
                                                Qty = 1,
                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = userid
                                            };

                                            receivingSerialList.Add(rcvDtl);
                                        }

                                        // All paired receiving serial rows are written in one bulk
                                        // insert after the loop.
                                        db.BulkInsert(receivingSerialList);
                                    }
                                }
                                else if (mode == 16)
                                {
                                    // test transaction scope

                                    var options = new TransactionOptions
                                    {
                                        Timeout = TimeSpan.FromMinutes(5)
                                    };
                                    // The scope is Required with a five-minute timeout, so the
                                    // update and the log insert inside share one ambient
                                    // transaction if none already exists.
                                    using (var scope = new TransactionScope(TransactionScopeOption.Required,options))
                                    {

                                        // The connection is created inside the scope so that it
                                        // can take part in the ambient transaction.
                                        using (IDbConnection db = GetConnection())
                                        {
                                            var itemSerialidList = db.Query<long>("select ItemSerialId from a_item_serial limit " + totalrecords.ToString()).ToList();

                                            var serialLogList = new List<a_system_log>();

                                            // Flags the selected serials as received in one
                                            // statement, using Dapper's list expansion for the IN
                                            // clause.
                                            var affectedRecord = db.Execute("update a_item_serial set IsReceived = true where ItemSerialId in @ItemSerialId", new { ItemSerialId = itemSerialidList });

                                            foreach (var itm in itemSerialidList)
                                            {

                                                // One log row is built per updated serial id, naming
                                                // that id in its Description so the rollback test
                                                // can be checked row by row.
                                                var serialLog = new a_system_log
                                                {
                                                    Controller = "Rollback",
                                                    Action = "Rollback",
                                                    CompanyId = 1,
                                                    Operation = "Rollback",
                                                    Description = "Serial Rollback Test [Serial: " + itm.ToString() + "]"
                                                };

                                                serialLogList.Add(serialLog);
                                            }

                                            // If this bulk insert throws, Complete is skipped and
                                            // disposing the scope rolls back the update above as
                                            // well.
                                            db.BulkInsert(serialLogList);
                                        }

                                        // Complete is reached only after both writes succeed;
                                        // without it, disposing the scope rolls back everything
                                        // done inside it.
                                        scope.Complete();
                                    }
                                }
                                else if (mode == 17)
                                {
                                    // Takes the raw DbConnection from a new EF context instead of
                                    // GetConnection, to time bulk insert through that connection.
                                    using (DbConnection db = new CyrivelDataEntities().Database.Connection)
                                    {
                                        var serialList = new List<a_item_serial>();


                                        // Serial numbers continue from the current row count, so
                                        // 500 existing rows and totalrecords 3 give serials "501",
                                        // "502" and "503". Since it is a count, numbers can repeat
                                        // existing serials if rows were deleted.
                                        long serialno = db.QueryFirstOrDefault<long>("select count(itemserialid) from a_item_serial");

                                        for (int y = 1; y <= totalrecords; y++)
                                        {
                                            // Incremented before use so the first new serial is
                                            // the count plus one.
                                            serialno += 1;
                                            var serial = new a_item_serial
                                            {
                                                BinId = defaultbin.BinId,
                                                Serial = serialno.ToString(),
                                                EncodedEPC = serialno.ToString(),
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = userid
                                            };
                                            serialList.Add(serial);
                                        }
                                        db.BulkInsert(serialList);
                                    }
                                }

                            }


                            // Stopped after the using block has closed, so the measured time
                            // includes the disposal of dbContext.
                            stopWatch.Stop();

                            var ts = stopWatch.Elapsed;

                            // Shows hours, minutes, seconds and hundredths; for example, 1 minute
                            // 2.345 seconds formats as "00:01:02:34". Whole days are not shown.
                            var time = string.Format("{0:00}:{1:00}:{2:00}:{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                            response.Success = true;
                            // The same wording is used for every mode, including the ones that
                            // update rows instead of inserting them; the count shown is the
                            // requested totalrecords, not the rows actually written.
                            response.Message = string.Format("Mode {0}: {1} inserted under {2}", mode, totalrecords, time);

                            // Timing results are written to the log only when the caller's company
                            // has debug mode enabled.
                            if (_userService.GetUserCompany().EnableDebugMode)
                                log.Log(_userService.GetUserCompanyId(), "Dev_RecordInsertionTest", response.Message);

                        }
                    }
                    else
                    {
                        response.Success = false;
                        // Reached when the username does not match or the ACL check denies access.
                        response.Message = "Not authenticated!";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            log.Log(_userService.GetUserCompanyId(), "Dev_RecordInsertionTest",
                                "Error: [" + response.Message + "]");
                    }



            }
            catch (TransactionException ex)
            {
                response.Success = false;
                // Transaction failures from mode 16 are reported in the response but, unlike the
                // generic catch below, are never logged.
                response.Message = LogHelper.GetExceptionMessage(ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Any other failure, such as a missing bin or user row or a database error, is
                // turned into a readable message and returned with Success false.
                response.Message = LogHelper.GetExceptionMessage(ex);
                if (_userService.GetUserCompany().EnableDebugMode)
                    log.Log(_userService.GetUserCompanyId(), "Dev_RecordInsertionTest",
                        "Error: [" + response.Message + "]");
            }

            // The outcome is carried only in the Success flag and Message of the body.
            return new JsonResult(response);
        }
    }
}
