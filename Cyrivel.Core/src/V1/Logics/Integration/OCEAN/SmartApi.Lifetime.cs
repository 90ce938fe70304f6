/*
 * Provides class-wide teardown by disposing the shared static rest client, plus a static numeric
 * setting shared by all instances.
 */
using JsonDataClass;
using Newtonsoft.Json;
using Polly;
using RestSharp;
using RestSharp.Extensions;
using Serilog;
using Z.BulkOperations;

namespace Cyrivel.Core.V1.Logics.Integration.OCEAN
{
    /// <summary>
    /// SmartApi
    /// </summary>
    public partial class SmartApi
    {
        public static int numberFormat = 3;
        public static void Dispose()
        {
            // The null-conditional call makes Dispose a no-op while no client has been assigned.
            restClient?.Dispose();
        }
        public SmartApi()
        {
        }
    }
}
