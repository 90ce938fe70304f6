// Stand-in for the MiniProfiler.Integrations package, written for this project: only what the project's code calls.
using System.Data.Common;
using StackExchange.Profiling.Data;

namespace MiniProfiler.Integrations
{
    public static class ProfiledDbConnectionFactory
    {
        /// <summary>A new connection from the factory, wrapped so that the profiler sees each command run through it.</summary>
        public static DbConnection New(IDbConnectionFactory connectionFactory, IDbProfiler dbProfiler)
        {
            return new ProfiledDbConnection(connectionFactory.CreateConnection(), dbProfiler);
        }
    }
}
