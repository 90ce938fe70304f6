using Polly;

namespace Cyrivel.Core.V2.DeadlockResilience
{
    /// <summary>
    /// Holds the resilience pipeline that the Dapper and Dapper Plus calls run through
    /// (pipeline.Execute(() => connection.Query(...))), so that a MySQL deadlock or lock wait
    /// timeout is retried instead of failing the request. Startup sets it once.
    /// </summary>
    public static class DapperExtensions
    {
        public static ResiliencePipeline pipeline = ResiliencePipeline.Empty;

        public static void SetPipeline(ResiliencePipeline resiliencePipeline)
        {
            pipeline = resiliencePipeline ?? ResiliencePipeline.Empty;
        }
    }
}
