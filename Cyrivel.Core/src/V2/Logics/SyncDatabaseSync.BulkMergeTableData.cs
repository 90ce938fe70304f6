/*
 * Merges a caller-supplied object into the database with Z.Dapper.Plus BulkMerge, but only when
 * IsMaster is false and AllowOverride is true. Both methods report failures through the returned
 * JsonDefaultResponse instead of throwing. BulkMergeTableData uses an explicit connection
 * transaction with Commit and Rollback, while BulkMergeTableData2 uses a TransactionScope.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using Z.Dapper.Plus;
using System;
using System.Data.Entity;
using System.Transactions;


namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        #region bulk merge

        public static JsonDefaultResponse BulkMergeTableData(object data)
        {
            var result = new JsonDefaultResponse();
            try
            {
                // The refusal path returns Success false with a message and never touches the
                // database.
                if (IsMaster || !AllowOverride)
                {
                    result.Message = "Not allowed to override this database, please contact administrator!";
                    result.Success = false;
                }
                else
                {
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        connection.Open();
                        // The merge runs inside this transaction, so a failure part-way through
                        // can be undone by the Rollback in the catch.
                        using (var transaction = connection.BeginTransaction())
                            try
                            {
                                transaction.BulkMerge(data);
                                // Reached only when BulkMerge did not throw, so Success is true
                                // only after a commit.
                                transaction.Commit();
                                result.Success = true;

                            }
                            catch (Exception ex)
                            {
                                result.Message = ex.Message;
                                result.Success = false;
                                transaction.Rollback();
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches errors outside the inner catch, such as a failure in connection.Open or
                // an exception thrown by Rollback.
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        public static JsonDefaultResponse BulkMergeTableData2(object data)
        {
            var result = new JsonDefaultResponse();
            try
            {
                if (IsMaster || !AllowOverride)
                {
                    result.Message = "Not allowed to override this database, please contact administrator!";
                    result.Success = false;
                }
                else
                {
                    TransactionOptions options = new TransactionOptions();
                    // The scope's default timeout is replaced with five minutes for large merges;
                    // if that is exceeded, the transaction aborts.
                    options.Timeout = TimeSpan.FromMinutes(5);

                    using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
                    {
                        // Unlike the first method, the connection is not opened explicitly here
                        // before BulkMerge.
                        using (var connection = new CyrivelDataEntities().Database.Connection)
                        {
                            try
                            {
                                connection.BulkMerge(data);
                                result.Success = true;
                            }
                            catch (Exception ex)
                            {
                                result.Message = ex.Message;
                                result.Success = false;
                            }

                        }

                        // Without Complete, disposing the scope rolls back, so a failed merge
                        // leaves nothing committed.
                        if (result.Success)
                            scope.Complete();
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        #endregion

    }
}
