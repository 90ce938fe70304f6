/*
 * Writes audit, exception and discrepancy records to the relational database, and for two static
 * methods to MongoDB collections. Instance methods take the caller context (user, controller,
 * action, client address, company) from the class properties, so those must be set before logging,
 * while the static methods take everything as parameters. The overloads differ mainly in how they
 * reach the database: a fresh CyrivelDataEntities context with SaveChanges, a MySqlConnection from
 * GetConnection, the connection behind a new context, or a connection or transaction the caller
 * supplies, with multi-row variants using BulkInsert. GetExceptionMessage turns an exception into
 * loggable text and is shared by the Mongo exception log and the summary exception logs.
 * Discrepancy logging derives each serial's status from its flag columns and compares the
 * warehouse of its bin with the target warehouse to word the record.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Mongo;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Holds per-request caller context in mutable properties and copies it into every a_system_log
    /// or a_system_exception_log row an instance method builds; the static methods ignore these
    /// properties entirely.
    /// </summary>
    public class LogHelper
    {
        /// <summary>
        /// Username, Controller, Action and ClientIP are copied as-is into each row, so a null here
        /// becomes a null column value, except in LogException where null falls back to a parameter
        /// or caller information.
        /// </summary>
        public string Username { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
        public string ClientIP { get; set; }
        /// <summary>
        /// Anything at or below zero is written as CompanyId 0, so 0 stands for "no company" in the
        /// rows.
        /// </summary>
        public int CompId { get; set; }

        public void Log(string operation, string description)
        {
            // A new context per call means this row is saved on its own, outside any unit of work
            // the caller has open.
            var Context = new CyrivelDataEntities();

            // CompanyId is clamped, e.g. CompId = -5 or 0 both give 0, while CompId = 12 gives 12;
            // TransactedDate is local server time.
            var _Audit_Log = new a_system_log()
            {
                CompanyId = CompId > 0 ? CompId : 0,
                ClientIP = ClientIP,
                Controller = Controller,
                Action = Action,
                Operation = operation,
                Description = description,
                TransactedBy = Username,
                TransactedDate = DateTime.Now,
            };

            Context.a_system_log.Add(_Audit_Log);

            // Saves synchronously, so the caller blocks until the single row is written.
            Context.SaveChanges();
        }

        /// <summary>
        /// Writes one row per description, all sharing the same operation and caller context, in a
        /// single bulk insert rather than one SaveChanges per row.
        /// </summary>
        public void Log(string operation, IEnumerable<string> descriptions)
        {
            List<a_system_log> dapper_system_log = new List<a_system_log>();

            // The connection comes from GetConnection, which strips any Entity Framework metadata
            // from the configured string so MySqlConnection can use it; it is disposed when the
            // block ends.
            using (var connection = GetConnection())
            {
                // Rows are only collected here; nothing touches the database until the whole
                // sequence has been enumerated, and each row gets its own DateTime.Now, so
                // timestamps in one batch can differ slightly.
                foreach (var description in descriptions)
                {
                    var _Audit_Log = new a_system_log()
                    {
                        CompanyId = CompId > 0 ? CompId : 0,
                        ClientIP = ClientIP,
                        Controller = Controller,
                        Action = Action,
                        Operation = operation,
                        Description = description,
                        TransactedBy = Username,
                        TransactedDate = DateTime.Now,
                    };

                    dapper_system_log.Add(_Audit_Log);
                }

                // The whole list goes to the database in one BulkInsert call; an empty
                // descriptions sequence produces an empty list.
                connection.BulkInsert(dapper_system_log);
            }
        }

        /// <summary>
        /// Same as the single-row Log, except the company comes from the compId argument instead of
        /// the CompId property, so the property is not consulted here.
        /// </summary>
        public async Task LogAsync(int compId, string operation, string description)
        {
            var Context = new CyrivelDataEntities();

            var _Audit_Log = new a_system_log()
            {
                CompanyId = compId > 0 ? compId : 0,
                ClientIP = ClientIP,
                Controller = Controller,
                Action = Action,
                Operation = operation,
                Description = description,
                TransactedBy = Username,
                TransactedDate = DateTime.Now,
            };

            Context.a_system_log.Add(_Audit_Log);

            // The returned task completes once the row is saved, so awaiting it guarantees the
            // write finished.
            await Context.SaveChangesAsync();
        }

        /// <summary>
        /// Uses the raw DbConnection behind a new context, opens it if needed, and inserts all rows
        /// inside one explicit transaction so they are committed together.
        /// </summary>
        public async Task LogWithConnAsync(string operation, IEnumerable<string> descriptions)
        {
            // Any exception, whether opening, inserting or committing, is caught and discarded, so
            // the caller always sees success and a failed batch leaves no rows.
            try
            {
                // The using disposes the connection taken from the context, so it is closed when
                // the method ends.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The open step runs through DapperExtensions.pipeline and only opens when the
                    // state is not already Open, because BeginTransaction below needs an open
                    // connection.
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                        }
                    });

                    List<a_system_log> dapper_system_log = new List<a_system_log>();

                    foreach (var description in descriptions)
                    {
                        var _Audit_Log = new a_system_log()
                        {
                            CompanyId = CompId > 0 ? CompId : 0,
                            ClientIP = ClientIP,
                            Controller = Controller,
                            Action = Action,
                            Operation = operation,
                            Description = description,
                            TransactedBy = Username,
                            TransactedDate = DateTime.Now,
                        };

                        dapper_system_log.Add(_Audit_Log);
                    }

                    // BulkInsert runs on the same connection, and Commit is only reached if it
                    // returns; leaving the using without Commit rolls the rows back.
                    using (var transaction = connection.BeginTransaction())
                    {
                        DapperExtensions.pipeline.Execute(() => connection.BulkInsert(dapper_system_log));

                        transaction.Commit();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The caller owns this connection: it is neither opened, closed nor disposed here, and no
        /// transaction is started, so the rows join whatever transaction state the caller has set
        /// up.
        /// </summary>
        public async Task LogWithConnAsync(string operation, IEnumerable<string> descriptions, DbConnection connection)
        {
            // As in the other LogWithConnAsync overload, every exception is caught and discarded.
            try
            {
                List<a_system_log> dapper_system_log = new List<a_system_log>();

                foreach (var description in descriptions)
                {
                    var _Audit_Log = new a_system_log()
                    {
                        CompanyId = CompId > 0 ? CompId : 0,
                        ClientIP = ClientIP,
                        Controller = Controller,
                        Action = Action,
                        Operation = operation,
                        Description = description,
                        TransactedBy = Username,
                        TransactedDate = DateTime.Now,
                    };

                    dapper_system_log.Add(_Audit_Log);
                }

                // The bulk insert runs through DapperExtensions.pipeline on the caller's
                // connection.
                DapperExtensions.pipeline.Execute(() => connection.BulkInsert(dapper_system_log));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a new context's connection and inserts all rows inside a TransactionScope; unlike
        /// LogWithConnAsync, exceptions are not caught and reach the caller.
        /// </summary>
        public async Task LogWithConn(string operation, IEnumerable<string> descriptions)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The connection is opened before the TransactionScope is created.
                connection.Open();

                using (TransactionScope scope = new TransactionScope())
                {
                    List<a_system_log> dapper_system_log = new List<a_system_log>();

                    foreach (var description in descriptions)
                    {
                        var _Audit_Log = new a_system_log()
                        {
                            CompanyId = CompId > 0 ? CompId : 0,
                            ClientIP = ClientIP,
                            Controller = Controller,
                            Action = Action,
                            Operation = operation,
                            Description = description,
                            TransactedBy = Username,
                            TransactedDate = DateTime.Now,
                        };

                        dapper_system_log.Add(_Audit_Log);
                    }

                    DapperExtensions.pipeline.Execute(() => connection.BulkInsert(dapper_system_log));
                    // Complete is only reached after BulkInsert returns; if the insert throws, the
                    // scope is disposed without completing and the exception propagates.
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Synchronous counterpart of LogWithConn with the same open-then-scope order, plus an
        /// explicit Close after the scope is disposed.
        /// </summary>
        public void LogWithNewConn(string operation, IEnumerable<string> descriptions)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                connection.Open();

                using (TransactionScope scope = new TransactionScope())
                {
                    List<a_system_log> dapper_system_log = new List<a_system_log>();

                    foreach (var description in descriptions)
                    {
                        var _Audit_Log = new a_system_log()
                        {
                            CompanyId = CompId > 0 ? CompId : 0,
                            ClientIP = ClientIP,
                            Controller = Controller,
                            Action = Action,
                            Operation = operation,
                            Description = description,
                            TransactedBy = Username,
                            TransactedDate = DateTime.Now,
                        };

                        dapper_system_log.Add(_Audit_Log);
                    }

                    DapperExtensions.pipeline.Execute(() => connection.BulkInsert(dapper_system_log));
                    scope.Complete();
                }

                // Closes the connection once the scope has been disposed; the using then disposes
                // it as well.
                connection.Close();
            }
        }

        /// <summary>
        /// Inserts through the caller's transaction, so the log rows are committed or rolled back
        /// together with the caller's own work; the caller stays responsible for Commit or
        /// Rollback.
        /// </summary>
        public void LogWithTransaction(string operation, List<string> descriptions, DbTransaction transaction)
        {
            List<a_system_log> dapper_system_log = new List<a_system_log>();

            foreach (var description in descriptions)
            {
                var _Audit_Log = new a_system_log()
                {
                    CompanyId = CompId > 0 ? CompId : 0,
                    ClientIP = ClientIP,
                    Controller = Controller,
                    Action = Action,
                    Operation = operation,
                    Description = description,
                    TransactedBy = Username,
                    TransactedDate = DateTime.Now,
                };

                dapper_system_log.Add(_Audit_Log);
            }

            // BulkInsert is invoked on the transaction itself, which makes the insert use that
            // transaction's connection.
            transaction.BulkInsert(dapper_system_log);
        }

        /// <summary>
        /// Despite the name, no transaction is started: the rows are bulk inserted directly on the
        /// connection of a new context, which is disposed afterwards.
        /// </summary>
        public void LogWithTransaction(string operation, IEnumerable<string> descriptions)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                List<a_system_log> dapper_system_log = new List<a_system_log>();

                foreach (var description in descriptions)
                {
                    var _Audit_Log = new a_system_log()
                    {
                        CompanyId = CompId > 0 ? CompId : 0,
                        ClientIP = ClientIP,
                        Controller = Controller,
                        Action = Action,
                        Operation = operation,
                        Description = description,
                        TransactedBy = Username,
                        TransactedDate = DateTime.Now,
                    };

                    dapper_system_log.Add(_Audit_Log);
                }

                // No explicit Open is done here; the insert runs on the connection exactly as
                // obtained from the context.
                connection.BulkInsert(dapper_system_log);
            }
        }

        /// <summary>
        /// Writes one document to the MongoDB a_exception_log collection; Path holds the operation
        /// and Exception holds the text built by GetExceptionMessage, including its stack trace.
        /// </summary>
        public static void LogMongoException(IMongoDatabase db, string operation, string username, Exception ex)
        {
            var exceptionCollection = db.GetCollection<ExceptionModel>("a_exception_log");
            ExceptionModel _Audit_Log = new ExceptionModel()
            {
                Path = operation,
                User = username,
                Exception = GetExceptionMessage(ex),
                CreatedDate = DateTime.Now
            };

            exceptionCollection.InsertOne(_Audit_Log);
        }

        /// <summary>
        /// Writes one document to the MongoDB a_system_log collection; the description is stored in
        /// the Request field together with the user, operation and posId.
        /// </summary>
        public static void LogMongo(IMongoDatabase db, string operation, string username, string posId, string description)
        {
            var logCollection = db.GetCollection<LogModel>("a_system_log");
            LogModel _Audit_Log = new LogModel()
            {
                Path = operation,
                User = username,
                PosId = posId,
                Request = description,
                CreatedDate = DateTime.Now
            };

            logCollection.InsertOne(_Audit_Log);
        }

        /// <summary>
        /// Records an exception as an a_system_log row; for entity validation failures the
        /// description lists every failing property, otherwise it is only the exception's own
        /// message, without inner exceptions or a stack trace.
        /// </summary>
        public void ExceptionLog(int compId, string operation, Exception ex)
        {
            var Context = new CyrivelDataEntities();

            // The try covers building the description and saving; the catch writes a second row
            // describing whatever went wrong here.
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                string description = "";
                int numOfErrors = 0;

                // Validation exceptions carry per-entity error lists that Message alone does not
                // show, so they are expanded into one description string.
                if (ex is System.Data.Entity.Validation.DbEntityValidationException)
                {
                    foreach (var validationResult in ((System.Data.Entity.Validation.DbEntityValidationException)ex).EntityValidationErrors)
                    {
                        stringBuilder.Append(
                            string.Format(
                                "Exception Caught! Table: \"{0}\" & State: \"{1}\" ",
                                validationResult.Entry.Entity.GetType().Name,
                                validationResult.Entry.State));

                        foreach (var error in validationResult.ValidationErrors)
                        {
                            // The counter runs across all entities, e.g. one entity with 1 error
                            // then another with 2 gives [1) …] then [2) …][3) …].
                            numOfErrors++;
                            stringBuilder.Append(
                                string.Format(
                                    "[{0}) Property: \"{1}\" & Error: \"{2}\"]",
                                    numOfErrors,
                                    error.PropertyName,
                                    error.ErrorMessage));
                        }
                    }

                    description = stringBuilder.ToString();
                }
                else
                {
                    // For every other exception type only the top-level Message is kept.
                    description = ex.Message;
                }

                var _Audit_Log = new a_system_log()
                {
                    CompanyId = compId > 0 ? compId : 0,
                    ClientIP = ClientIP,
                    Controller = Controller,
                    Action = Action,
                    Operation = operation,
                    Description = description,
                    TransactedBy = Username,
                    TransactedDate = DateTime.Now,
                };

                Context.a_system_log.Add(_Audit_Log);

                Context.SaveChanges();
            }
            catch (Exception exc)
            {
                // The fallback row reuses the same context and carries the message of the failure
                // from the try block; any exception from this second save reaches the caller.
                var _Audit_Log = new a_system_log()
                {
                    CompanyId = compId > 0 ? compId : 0,
                    ClientIP = ClientIP,
                    Controller = Controller,
                    Action = Action,
                    Operation = operation,
                    Description = exc.Message,
                    TransactedBy = Username,
                    TransactedDate = DateTime.Now,
                };

                Context.a_system_log.Add(_Audit_Log);

                Context.SaveChanges();
            }
        }

        /// <summary>
        /// Builds the text stored as the exception in Mongo and in the summary exception logs: a
        /// detail message chosen by exception type or inner depth, then a newline and the outer
        /// exception's stack trace.
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string fullExceptionMessage = "";
            int numOfErrors = 0;

            // Validation failures are formatted exactly as in ExceptionLog: a table and state
            // header per entity followed by numbered property errors.
            if (ex is System.Data.Entity.Validation.DbEntityValidationException)
            {
                foreach (var validationResult in ((System.Data.Entity.Validation.DbEntityValidationException)ex).EntityValidationErrors)
                {
                    stringBuilder.Append(
                        string.Format(
                            "Exception Caught! Table: \"{0}\" & State: \"{1}\" ",
                            validationResult.Entry.Entity.GetType().Name,
                            validationResult.Entry.State));

                    foreach (var error in validationResult.ValidationErrors)
                    {
                        // Numbering continues across entities rather than restarting for each
                        // table.
                        numOfErrors++;
                        stringBuilder.Append(
                            string.Format(
                                "[{0}) Property: \"{1}\" & Error: \"{2}\"]",
                                numOfErrors,
                                error.PropertyName,
                                error.ErrorMessage));
                    }
                }

                fullExceptionMessage = stringBuilder.ToString();
            }
            else if (ex.InnerException != null && ex.InnerException.InnerException != null)
            {
                // Prefers the innermost of up to two nesting levels, e.g. an outer wrapper whose
                // inner exception wraps the database error yields the database error's message;
                // deeper levels are not followed.
                fullExceptionMessage = ex.InnerException.InnerException.Message;
            }
            else if (ex.InnerException != null)
            {
                fullExceptionMessage = ex.InnerException.Message;
            }
            else
            {
                fullExceptionMessage = ex.Message;
            }

            // The stack trace is always taken from the outer exception passed in, not from the
            // inner one whose message was chosen.
            fullExceptionMessage = fullExceptionMessage + "\n" + ExceptionInfo(ex);

            return fullExceptionMessage;
        }

        /// <summary>
        /// Returns the outer exception's StackTrace prefixed with a fixed label; a never-thrown
        /// exception has a null StackTrace, which leaves only the label.
        /// </summary>
        private static string ExceptionInfo(Exception ex)
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex, true);
            return "Exception Stack Trace: " + ex.StackTrace; ;
        }

        /// <summary>
        /// Builds one a_discrepancy_log row per serial found among invalidSerials, inside an
        /// ambient TransactionScope on a new context's connection; it is async void, so callers
        /// cannot await it or observe its exceptions.
        /// </summary>
        public static async void LogDiscrepancy(List<JsonOrderSerial> invalidSerials, TransactionType operation, int warehouseId, int userId, string invalidString)
        {
            List<a_discrepancy_log> logs = new List<a_discrepancy_log>();

            // The scope is created before the connection, so the query and the bulk insert below
            // run while this ambient transaction is active.
            using (TransactionScope scope = new TransactionScope())
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Dapper expands the IN @Serials list parameter into one placeholder per id,
                    // e.g. ids 11 and 12 become IN (@Serials1, @Serials2).
                    string discrepancyQuery = @"
                                            SELECT * 
                                            FROM a_item_serial
                                            WHERE 
                                                ItemSerialId IN @Serials
                            ";

                    // Only serials that exist in a_item_serial produce a row; ids from
                    // invalidSerials with no match are skipped without notice.
                    foreach (var serial in (await connection.QueryAsync<a_item_serial>(discrepancyQuery, new { Serials = invalidSerials.Select(x => x.ItemSerialId) }, null, null, null)).ToList())
                    {
                        string status = null;

                        // Status is derived only for active serials; an inactive serial keeps a
                        // null status here.
                        if (serial.IsActive == true)
                        {
                            // All six flags false means NewlyCreated; this test is a separate if,
                            // and none of the else-if tests below match that all-false case, so it
                            // stands.
                            if (!serial.IsReceived && !serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                            {
                                status = (SerialStatus.NewlyCreated).GetEnumDescription();
                            }

                            // Each branch requires an exact flag pattern, e.g. IsReceived and
                            // IsPicked true with the rest false gives Picked; any pattern not
                            // listed leaves status as null.
                            if (serial.IsReceived && !serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                            {
                                status = (SerialStatus.Received).GetEnumDescription();
                            }
                            else if (serial.IsReceived && serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                            {
                                status = (SerialStatus.Picked).GetEnumDescription();
                            }
                            else if (!serial.IsReceived && serial.IsPicked && serial.IsIssued && serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                            {
                                status = (SerialStatus.TransferInTransit).GetEnumDescription();
                            }
                            else if (!serial.IsReceived && serial.IsPicked && serial.IsIssued && serial.IsTransferTransit && serial.IsMissing && !serial.IsSold)
                            {
                                status = (SerialStatus.TransferMissing).GetEnumDescription();
                            }
                            else if (serial.IsReceived && serial.IsPicked && serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                            {
                                status = (SerialStatus.TransferCompleted).GetEnumDescription();
                            }
                            else if (serial.IsReceived && serial.IsPicked && serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && serial.IsSold)
                            {
                                status = (SerialStatus.Sold).GetEnumDescription();
                            }
                            else if (serial.IsReceived && !serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && serial.IsMissing && !serial.IsSold)
                            {
                                status = (SerialStatus.PurchaseMissing).GetEnumDescription();
                            }
                        }

                        // Two lookups: the warehouse the operation targets, and the warehouse that
                        // currently holds the serial's bin.
                        var warehouse = StandardHelper.GetWarehouse(warehouseId);
                        var binWarehouse = StandardHelper.GetWarehouseByBin(serial.BinId);

                        // For TR_OUT the entities are compared, otherwise the warehouses, e.g. a
                        // non-TR_OUT operation with the bin in warehouse 7 and warehouseId 3 gives
                        // invalidString + "Received in different location", while a match gives
                        // "Item has been received before".
                        var log = new a_discrepancy_log()
                        {
                            Operation = operation.ToString(),
                            Description = invalidString
                                + (operation == TransactionType.TR_OUT ? (binWarehouse.EntityId != warehouse.EntityId ? $"{status} in different entity"
                                : $"Item has been {status.ToLower()} before")
                                : (binWarehouse.WarehouseId != warehouseId ? $"{status} in different location"
                                : $"Item has been {status.ToLower()} before")),
                            ItemSerialId = serial.ItemSerialId,
                            OriginWarehouseId = binWarehouse.WarehouseId,
                            WarehouseId = warehouseId,
                            ItemMasterId = serial.ItemMasterId.Value,
                            Status = status,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsActive = true,
                            Remark = serial.Remark
                        };

                        logs.Add(log);
                    }

                    // The bulk insert is skipped when no serial was found, and Complete then
                    // commits an empty transaction.
                    if (logs.Count > 0)
                    {
                        DapperExtensions.pipeline.Execute(() => connection.BulkInsert(logs));
                    }

                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Variant that runs on the caller's connection, joins each serial with its item master for
        /// the brand, treats inactive serials as Deleted, and uses the given remark and optional
        /// createdDate instead of the serial's remark and the current time.
        /// </summary>
        public static async void LogDiscrepancy(List<JsonOrderSerial> invalidSerials, TransactionType operation, int warehouseId, int userId, string invalidString, string remark, DbConnection connection, DateTime? createdDate = null)
        {
            List<a_discrepancy_log> logs = new List<a_discrepancy_log>();

            // Both tables have an ItemMasterId column, which is why the multi-mapping below can
            // split on it.
            string discrepancyQuery = @"
                                            SELECT * 
                                                FROM a_item_serial serial
                                            INNER JOIN 
                                                a_item_master sku ON serial.ItemMasterId = sku.ItemMasterId
                                            WHERE 
                                                ItemSerialId IN @Serials
                            ";

            // Dapper splits each row at the ItemMasterId column: columns before it fill
            // a_item_serial, columns from it fill a_item_master, and the lambda attaches the item
            // master to the serial; results are buffered.
            foreach (var serial in (await connection.QueryAsync<a_item_serial, a_item_master, a_item_serial>(discrepancyQuery, (header, itemmaster) => { header.a_item_master = itemmaster; return header; }, new { Serials = invalidSerials.Select(x => x.ItemSerialId) }, null, true, "ItemMasterId", null)).ToList())
            {
                string status = null;

                // Unlike the first overload, inactive serials get the Deleted status instead of
                // staying null.
                if (serial.IsActive == true)
                {
                    if (!serial.IsReceived && !serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                    {
                        status = (SerialStatus.NewlyCreated).GetEnumDescription();
                    }

                    if (serial.IsReceived && !serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                    {
                        status = (SerialStatus.Received).GetEnumDescription();
                    }
                    else if (serial.IsReceived && serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                    {
                        status = (SerialStatus.Picked).GetEnumDescription();
                    }
                    else if (!serial.IsReceived && serial.IsPicked && serial.IsIssued && serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                    {
                        status = (SerialStatus.TransferInTransit).GetEnumDescription();
                    }
                    else if (!serial.IsReceived && serial.IsPicked && serial.IsIssued && serial.IsTransferTransit && serial.IsMissing && !serial.IsSold)
                    {
                        status = (SerialStatus.TransferMissing).GetEnumDescription();
                    }
                    else if (serial.IsReceived && serial.IsPicked && serial.IsIssued && !serial.IsTransferTransit && !serial.IsMissing && !serial.IsSold)
                    {
                        status = (SerialStatus.TransferCompleted).GetEnumDescription();
                    }
                    else if (serial.IsSold)
                    {
                        // Sold is matched on IsSold alone here, so any active serial with IsSold
                        // set and not caught by an earlier branch is reported as Sold whatever its
                        // other flags are.
                        status = (SerialStatus.Sold).GetEnumDescription();
                    }
                    else if (serial.IsReceived && !serial.IsPicked && !serial.IsIssued && !serial.IsTransferTransit && serial.IsMissing && !serial.IsSold)
                    {
                        status = (SerialStatus.PurchaseMissing).GetEnumDescription();
                    }
                }
                else
                {
                    status = (SerialStatus.Deleted).GetEnumDescription();
                }

                var warehouse = StandardHelper.GetWarehouse(warehouseId);
                // binWarehouse is the origin compared against the target below; how it is found
                // depends on whether the operation is TR_OUT.
                Cyrivel.Data.Model.a_warehouse binWarehouse = null;

                // log callback to check origin warehouse
                if (operation != TransactionType.TR_OUT)
                {
                    // Non-TR_OUT operations always take the origin from the warehouse holding the
                    // serial's bin.
                    binWarehouse = StandardHelper.GetWarehouseByBin(serial.BinId);
                }
                else
                {
                    // used to get origin brand warehouse bin brand warehouse
                    var binOriginWarehouse = StandardHelper.GetWarehouseByBin(serial.BinId);

                    // For TR_OUT, bins whose warehouse has one of these four location type codes
                    // are mapped to the brand's staging location instead of their own warehouse.
                    if (binOriginWarehouse.LocationTypeId == "04" || binOriginWarehouse.LocationTypeId == "14" || binOriginWarehouse.LocationTypeId == "03" || binOriginWarehouse.LocationTypeId == "13")
                    {
                        // The lookup is keyed on the bin warehouse, its entity and the serial's
                        // item brand, which is why the item master was joined in the query.
                        var getBrandStaging = StandardHelper.GetStagingLocationByBrand(connection, binOriginWarehouse.WarehouseId, binOriginWarehouse.EntityId, serial.a_item_master.ItemBrandId, true, false, false);

                        if (getBrandStaging != null)
                        {
                            // The origin becomes the warehouse owning the staging location's zone;
                            // with no staging location the bin's own warehouse is kept.
                            binWarehouse = getBrandStaging.a_zone.a_warehouse; // retrieve from staging location
                        }
                        else
                        {
                            binWarehouse = StandardHelper.GetWarehouseByBin(serial.BinId); // retrieve from bin location
                        }
                    }
                    else
                    {
                        binWarehouse = StandardHelper.GetWarehouseByBin(serial.BinId);
                    }
                }

                // Description uses the same TR_OUT entity versus warehouse comparison as the first
                // overload; Status stores an empty string rather than null when no flag pattern
                // matched, and CreatedDate uses createdDate when supplied.
                var log = new a_discrepancy_log()
                {
                    Operation = operation.ToString(),
                    Description = invalidString
                                + (operation == TransactionType.TR_OUT ? (binWarehouse.EntityId != warehouse.EntityId ? $"{status} in different entity"
                                : $"Item has been {status.ToLower()} before")
                                : (binWarehouse.WarehouseId != warehouseId ? $"{status} in different location"
                                : $"Item has been {status.ToLower()} before")),
                    ItemSerialId = serial.ItemSerialId,
                    OriginWarehouseId = binWarehouse.WarehouseId,
                    WarehouseId = warehouseId,
                    ItemMasterId = serial.ItemMasterId.Value,
                    Status = status ?? "",
                    CreatedBy = userId,
                    CreatedDate = createdDate.HasValue ? createdDate.Value : DateTime.Now,
                    IsActive = true,
                    Remark = remark
                };

                logs.Add(log);
            }

            // The bulk insert is always issued, even with an empty list, on the caller's
            // connection and within whatever transaction the caller has open.
            DapperExtensions.pipeline.Execute(() => connection.BulkInsert(logs));
        }

        /// <summary>
        /// Logs one exception with the summaries that triggered it, serialized in chunks so each
        /// a_system_exception_log row holds at most recordsInBatch summaries in IncomingData.
        /// </summary>
        public void LogUpdateSummaryException(Exception exception, List<SummaryModel> summaries)
        {
            int overallRecords = summaries.Count;
            // Five SummaryModel entries per row; the SummaryModelSimple overload uses 100.
            int recordsInBatch = 5;
            int overAllLoop = 1;

            var log = new List<a_system_exception_log>();

            if (summaries.Any())
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // Full batches are taken while records remain after the current one, e.g. 12
                    // records: GetRange(0,5), then GetRange(5,5), then stop because 12 - 15 < 0.
                    while (overallRecords - (recordsInBatch * overAllLoop) > 0)
                    {
                        string incomingData = System.Text.Json.JsonSerializer.Serialize(summaries.GetRange(recordsInBatch * (overAllLoop - 1), recordsInBatch));

                        var exc = new a_system_exception_log
                        {
                            IsHHT = false,
                            Function = Action,
                            Operation = "UpdateSummary",
                            Error = exception != null ? GetExceptionMessage(exception) : string.Empty,
                            IncomingData = incomingData,
                            TransactedBy = Username,
                            TransactedDate = DateTime.Now,
                        };

                        log.Add(exc);
                        overAllLoop++;
                    }

                    // The tail takes whatever is left, e.g. 12 records gives GetRange(10,2); with
                    // exactly 10 the loop stops after the first batch and this step takes
                    // GetRange(5,5), so exact multiples are still fully covered.
                    if (overallRecords - (recordsInBatch * (overAllLoop - 1)) > 0)
                    {
                        string incomingData = System.Text.Json.JsonSerializer.Serialize(summaries.GetRange(recordsInBatch * (overAllLoop - 1), overallRecords - (recordsInBatch * (overAllLoop - 1))));

                        var exc = new a_system_exception_log
                        {
                            IsHHT = false,
                            Function = Action,
                            Operation = "UpdateSummary",
                            Error = exception != null ? GetExceptionMessage(exception) : string.Empty,
                            IncomingData = incomingData,
                            TransactedBy = Username,
                            TransactedDate = DateTime.Now,
                        };

                        log.Add(exc);
                    }

                    // Every row repeats the same Error text (GetExceptionMessage is called once
                    // per row), and they go to the database in a single bulk insert.
                    if (log.Any())
                    {
                        connection.BulkInsert(log);
                    }
                }
            }
        }

        /// <summary>
        /// Same batching as the SummaryModel overload but with 100 summaries per row, e.g. 250
        /// records give rows of 100, 100 and 50.
        /// </summary>
        public void LogUpdateSummaryException(Exception exception, List<SummaryModelSimple> summaries)
        {
            int overallRecords = summaries.Count;
            // With 100 per batch, 200 records give GetRange(0,100) from the loop and
            // GetRange(100,100) from the tail.
            int recordsInBatch = 100;
            int overAllLoop = 1;

            var log = new List<a_system_exception_log>();

            if (summaries.Any())
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    while (overallRecords - (recordsInBatch * overAllLoop) > 0)
                    {
                        string incomingData = System.Text.Json.JsonSerializer.Serialize(summaries.GetRange(recordsInBatch * (overAllLoop - 1), recordsInBatch));

                        var exc = new a_system_exception_log
                        {
                            IsHHT = false,
                            Function = Action,
                            Operation = "UpdateSummary",
                            Error = exception != null ? GetExceptionMessage(exception) : string.Empty,
                            IncomingData = incomingData,
                            TransactedBy = Username,
                            TransactedDate = DateTime.Now,
                        };

                        log.Add(exc);
                        overAllLoop++;
                    }

                    if (overallRecords - (recordsInBatch * (overAllLoop - 1)) > 0)
                    {
                        string incomingData = System.Text.Json.JsonSerializer.Serialize(summaries.GetRange(recordsInBatch * (overAllLoop - 1), overallRecords - (recordsInBatch * (overAllLoop - 1))));

                        var exc = new a_system_exception_log
                        {
                            IsHHT = false,
                            Function = Action,
                            Operation = "UpdateSummary",
                            Error = exception != null ? GetExceptionMessage(exception) : string.Empty,
                            IncomingData = incomingData,
                            TransactedBy = Username,
                            TransactedDate = DateTime.Now,
                        };

                        log.Add(exc);
                    }

                    if (log.Any())
                    {
                        connection.BulkInsert(log);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the full exception with optional request and response payloads to
        /// a_system_exception_log; the compiler fills filePath and methodName from the call site
        /// when the caller omits them.
        /// </summary>
        public void LogException(Exception ex, string clientIP = null, string version = null, bool isHHT = false, string operation = null, object incomingData = null, object outgoingData = null, string transactedBy = null, [CallerFilePath] string filePath = null, [CallerMemberName] string methodName = null)
        {
            // A null exception writes nothing.
            if (ex == null) return;

            try
            {
                // The caller's file name stands in for the module, e.g. a call from
                // OrderController.cs gives OrderController.
                string callerType = System.IO.Path.GetFileNameWithoutExtension(filePath); // Get class name from file

                // Connects with GlobalVariables.ConnectionStrings directly rather than through the
                // Entity Framework context.
                using (IDbConnection db = new MySqlConnection(GlobalVariables.ConnectionStrings))
                {
                    // Properties win over arguments: Controller over the file name, Action over
                    // the caller member name, Username over transactedBy; ex.ToString() keeps the
                    // type, message, inner exceptions and stack trace, and payloads are stored as
                    // JSON.
                    var log = new a_system_exception_log
                    {
                        ClientIP = ClientIP,
                        Version = version,
                        IsHHT = isHHT,
                        Module = Controller ?? callerType,
                        Function = Action ?? methodName,
                        Operation = operation,
                        Error = ex.ToString(),
                        IncomingData = incomingData != null ? JsonConvert.SerializeObject(incomingData) : null,
                        OutgoingData = outgoingData != null ? JsonConvert.SerializeObject(outgoingData) : null,
                        TransactedBy = Username ?? transactedBy,
                        TransactedDate = DateTime.Now
                    };

                    // A single entity is passed to BulkInsert, producing one row.
                    db.BulkInsert(log);
                }
            }
            catch (Exception logEx)
            {
                // Any failure while logging is written to the console only, so logging never
                // throws back into the caller.
                Console.WriteLine($"Failed to log exception: {logEx.Message}");
            }
        }

        /// <summary>
        /// Returns an unopened MySQL connection built from the CyrivelDataEntities connection
        /// string.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            // The entry is read from the application configuration by the name
            // CyrivelDataEntities.
            string connStr = System.Configuration.ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();

            // Entity Framework connection strings begin with metadata= and wrap the real provider
            // string, which MySqlConnection cannot parse; the check is case-insensitive.
            if (connStr.ToLower().StartsWith("metadata="))
            {
                System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder efBuilder = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(connStr);

                // ProviderConnectionString is the plain MySQL part of the EF string; a string that
                // was already plain is used unchanged.
                connStr = efBuilder.ProviderConnectionString;
            }

            return new MySqlConnection(connStr);
        }
    }
}
