// Stand-in for the Serilog.Ui.Web package, written for this project: the link between the viewer and the
// provider that reads the log table.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Serilog.Ui.Web
{
    /// <summary>One page of log rows, newest first: column names and the rows' values in that order.</summary>
    public class LogPage
    {
        public List<string> Columns { get; set; } = new List<string>();
        public List<object[]> Rows { get; set; } = new List<object[]>();
        public long Total { get; set; }
    }

    /// <summary>Reads log rows for the viewer; a provider (such as UseMySqlServer) registers one.</summary>
    public interface ILogSource
    {
        /// <summary>Rows of page (from 1) of count rows, newest first, only of level when it is given.</summary>
        Task<LogPage> FetchAsync(int page, int count, string level, CancellationToken cancellationToken);
    }

    /// <summary>What AddSerilogUi's callback configures: the provider of the rows.</summary>
    public class SerilogUiOptionsBuilder
    {
        internal Func<IServiceProvider, ILogSource> SourceFactory;

        /// <summary>Sets the provider the viewer reads from (called by provider extensions).</summary>
        public void RegisterSource(Func<IServiceProvider, ILogSource> factory)
        {
            SourceFactory = factory;
        }
    }
}
