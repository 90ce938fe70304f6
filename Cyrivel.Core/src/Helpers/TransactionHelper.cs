using System;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// An ambient transaction around a unit of work: the work done on connections opened inside
    /// it is kept only when CommitAsync is called before the helper is disposed; leaving the using
    /// block without committing rolls everything back.
    /// </summary>
    public class TransactionHelper : IDisposable
    {
        private TransactionScope _scope;

        public TransactionHelper()
        {
            _scope = NewTransactionScope();
        }

        /// <summary>
        /// Commits the work now: the scope is completed and closed, so what runs after this call
        /// (including tasks started from here) is no longer inside the transaction.
        /// </summary>
        public Task CommitAsync()
        {
            _scope?.Complete();
            _scope?.Dispose();
            _scope = null;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _scope?.Dispose();
            _scope = null;
        }

        /// <summary>
        /// A read-committed transaction scope that flows across awaits, for the work done with the
        /// given context (and any connection opened inside the scope).
        /// </summary>
        public static TransactionScope NewTransactionScope(DbContext context = null)
        {
            return new TransactionScope(
                TransactionScopeOption.Required,
                new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TransactionManager.DefaultTimeout },
                TransactionScopeAsyncFlowOption.Enabled);
        }
    }
}
