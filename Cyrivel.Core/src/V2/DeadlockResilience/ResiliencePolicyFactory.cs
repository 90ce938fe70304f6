using MySql.Data.MySqlClient;
using Polly;
using Polly.Retry;
using System;

namespace Cyrivel.Core.V2.DeadlockResilience
{
    /// <summary>
    /// Builds the pipeline that retries a statement when MySQL/MariaDB reports a deadlock (1213)
    /// or a lock wait timeout (1205). The retry amount comes from the DapperSettings:RetryAmount setting.
    /// </summary>
    public class ResiliencePolicyFactory
    {
        public const int ER_LOCK_DEADLOCK = 1213;
        public const int ER_LOCK_WAIT_TIMEOUT = 1205;

        private readonly int _retryAmount;

        public ResiliencePolicyFactory(string retryAmount)
        {
            int amount;
            if (!int.TryParse(retryAmount, out amount) || amount < 0)
                amount = 0;
            _retryAmount = amount;
        }

        public ResiliencePipeline GetResiliencePipeline()
        {
            if (_retryAmount <= 0)
                return ResiliencePipeline.Empty;

            return new ResiliencePipelineBuilder()
                .AddRetry(new RetryStrategyOptions
                {
                    ShouldHandle = new PredicateBuilder().Handle<Exception>(IsDeadlockOrLockWait),
                    MaxRetryAttempts = _retryAmount,
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    Delay = TimeSpan.FromMilliseconds(200)
                })
                .Build();
        }

        /// <summary>
        /// True when the exception, or one it wraps, is a MySqlException for a deadlock or lock wait timeout.
        /// </summary>
        public static bool IsDeadlockOrLockWait(Exception exception)
        {
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                MySqlException mySqlException = ex as MySqlException;
                if (mySqlException != null && (mySqlException.Number == ER_LOCK_DEADLOCK || mySqlException.Number == ER_LOCK_WAIT_TIMEOUT))
                    return true;
            }
            return false;
        }
    }
}
