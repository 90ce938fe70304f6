using System;
using System.Transactions;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Small shared utilities for the logics and controllers.
    /// </summary>
    public static class UtilsHelper
    {
        /// <summary>
        /// A required transaction scope at read-committed isolation with the longest timeout the
        /// machine allows. With asyncFlow set, the ambient transaction also flows across awaits
        /// (as the scopes of the async logics are opened).
        /// </summary>
        public static TransactionScope GetTransactionScope(bool asyncFlow)
        {
            var options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted,
                Timeout = TransactionManager.MaximumTimeout
            };
            return new TransactionScope(TransactionScopeOption.Required, options,
                asyncFlow ? TransactionScopeAsyncFlowOption.Enabled : TransactionScopeAsyncFlowOption.Suppress);
        }
    }
}
