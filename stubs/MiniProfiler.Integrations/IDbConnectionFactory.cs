// Stand-in for the MiniProfiler.Integrations package, written for this project: only what the project's code calls.
using System.Data.Common;

namespace MiniProfiler.Integrations
{
    /// <summary>Makes new connections of one kind.</summary>
    public interface IDbConnectionFactory
    {
        DbConnection CreateConnection();
    }
}
