/*
 * Pushes incoming rows into the local database with Z.Dapper.Plus bulk merges, and records the
 * outcome of posting one local pending row. Every public method is gated the same way: the work
 * runs only when IsMaster is false and AllowOverride is true, and otherwise a fixed refusal
 * message is returned. Each method opens its own connection from CyrivelDataEntities and reports
 * through a JsonDefaultResponse instead of throwing, with Message carrying the exception text on
 * failure. The three merge variants differ in how they group the writes: no transaction, an
 * ADO.NET transaction, or an ambient TransactionScope.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using JsonDataClass;
using System;
using System.Data.Entity;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;
using static Dapper.SqlMapper;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        /// <summary>
        /// Bulk merge table data.
        /// </summary>
        public static JsonDefaultResponse BulkMergeTableData(object data)
        {
            var response = new JsonDefaultResponse();
            try
            {
                // A null payload falls into the else branch, so it gets the same refusal message
                // as a database that may not be overridden.
                if (!IsMaster && AllowOverride && data != null)
                {
                    using (var conn = new CyrivelDataEntities().Database.Connection)
                    {
                        conn.Open();
                        // The context is bound to the opened connection, and SetMapping is applied
                        // to it before the merge, so BulkMerge works through those mappings.
                        DapperPlusContext context = new DapperPlusContext(conn);
                        SetMapping(context);
                        try
                        {
                            // No transaction wraps this call, so rows merged before a failure are
                            // not rolled back by this method.
                            context.BulkMerge(data);
                            response.Success = true;
                        }
                        catch (Exception ex)
                        {
                            response.Message = ex.Message;
                            response.Success = false;
                        }
                    }
                }
                else
                {
                    response.Message = "Not allowed to override this database, please contact administrator!";
                    response.Success = false;
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the inner try, such as creating the
                // entities or opening the connection.
                response.Success = false;
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Bulk merge table data.
        /// </summary>
        public static JsonDefaultResponse BulkMergeTableDataBackup(object data)
        {
            var response = new JsonDefaultResponse();
            try
            {
                if (!IsMaster && AllowOverride && data != null)
                {
                    using (var conn = new CyrivelDataEntities().Database.Connection)
                    {
                        conn.Open();
                        DapperPlusContext context = new DapperPlusContext(conn);
                        SetMapping(context);
                        // The merge runs on the transaction so the whole payload is committed or
                        // rolled back as a unit.
                        using (var t = conn.BeginTransaction())
                        {
                            try
                            {
                                t.BulkMerge(data);
                                t.Commit();
                                response.Success = true;
                            }
                            catch (Exception ex)
                            {
                                response.Message = ex.Message;
                                response.Success = false;
                                // Rollback discards any partial merge; the exception text has
                                // already been stored in Message.
                                t.Rollback();
                            }
                        }
                    }
                }
                else
                {
                    response.Message = "Not allowed to override this database, please contact administrator!";
                    response.Success = false;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Bulk merge table data 2.
        /// </summary>
        public static JsonDefaultResponse BulkMergeTableData2(object data)
        {
            var response = new JsonDefaultResponse();
            try
            {
                if (!IsMaster && AllowOverride)
                {
                    // The five-minute timeout bounds the ambient transaction; if the merge runs
                    // longer, the transaction is aborted.
                    var options = new TransactionOptions()
                    {
                        Timeout = TimeSpan.FromMinutes(5)
                    };
                    using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
                    {
                        // The connection is created inside the scope so that, once opened, it can
                        // enlist in the ambient transaction that Complete later commits.
                        using (var conn = new CyrivelDataEntities().Database.Connection)
                        {
                            try
                            {
                                conn.BulkMerge(data);
                                response.Success = true;
                            }
                            catch (Exception ex)
                            {
                                response.Message = ex.Message;
                                response.Success = false;
                            }
                        }

                        // Complete is reached only after a successful merge; otherwise the scope
                        // rolls back on dispose.
                        if (response.Success)
                        {
                            scope.Complete();
                        }
                    }
                }
                else
                {
                    response.Message = "Not allowed to override this database, please contact administrator!";
                    response.Success = false;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
            }
            return response;
        }


        /// <summary>
        /// Update local pending data.
        /// </summary>
        public static JsonDefaultResponse UpdateLocalPendingData(JsonDataUpdateModel data)
        {
            var response = new JsonDefaultResponse();
            try
            {
                if (!IsMaster && AllowOverride && data is not null)
                {
                    using (var conn = new CyrivelDataEntities().Database.Connection)
                    {
                        var context = new DapperPlusContext(conn);
                        context.Entity<a_local_pending_data>().Identity(x => x.DataId).KeepIdentity();

                        // The row is looked up by DataId with a parameterized query; only the
                        // first match is used, and no match yields null.
                        var model = conn.Query<a_local_pending_data>($"select * from a_local_pending_data where DataId = @DataId", new { data.DataId }).ToList().FirstOrDefault();

                        if (model is not null)
                        {
                            // For example, a row with SyncAttemptCount 2 becomes 3, and
                            // SyncSuccess takes the PostSuccess value from the request.
                            model.SyncAttemptCount++;
                            model.SyncSuccess = data.PostSuccess;
                            model.LastSyncDate = DateTime.Now;
                            // FirstSyncDate is reset only when it is more than 365 days old: a
                            // date 400 days back becomes now, while a date 200 days back is kept.
                            if (DateTime.Now.Subtract(model.FirstSyncDate).TotalDays > 365)
                            {
                                model.FirstSyncDate = DateTime.Now;
                            }
                            model.SubmitDate = DateTime.Now;
                            // The modified row is written back to its existing record in a single
                            // bulk update on the connection.
                            conn.BulkUpdate(model);

                            response.Success = true;
                            response.Message = $"Local data ID: {data.DataId} succesfully posted to master.";
                        }
                        else
                        {
                            // A DataId with no matching row is reported as a failure, and the
                            // message names the id.
                            response.Success = false;
                            response.Message = $"Local data ID: {data.DataId} not found!";
                        }
                    }
                }
                else
                {
                    response.Message = "Not allowed to override this database, please contact administrator!";
                    response.Success = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the query or from the update, is turned into a failed
                // response carrying its message.
                response.Success = false;
                response.Message = ex.Message;
            }
            return response;
        }
    }
}
