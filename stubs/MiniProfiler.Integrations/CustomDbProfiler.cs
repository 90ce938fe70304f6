// Stand-in for the MiniProfiler.Integrations package, written for this project: only what the project's code calls.
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using StackExchange.Profiling.Data;

namespace MiniProfiler.Integrations
{
    /// <summary>
    /// A profiler that times each command run through a profiled connection and keeps the most recent
    /// ones (their SQL, kind and duration).
    /// </summary>
    public class CustomDbProfiler : IDbProfiler
    {
        private const int Kept = 1000;
        private static readonly Lazy<CustomDbProfiler> Instance = new Lazy<CustomDbProfiler>(() => new CustomDbProfiler());
        private readonly ConcurrentDictionary<IDbCommand, Stopwatch> _running = new ConcurrentDictionary<IDbCommand, Stopwatch>();

        /// <summary>The process-wide profiler.</summary>
        public static CustomDbProfiler Current
        {
            get { return Instance.Value; }
        }

        /// <summary>The most recent commands, oldest first.</summary>
        public ConcurrentQueue<ProfiledCommand> Commands { get; } = new ConcurrentQueue<ProfiledCommand>();

        public bool IsActive
        {
            get { return true; }
        }

        public void ExecuteStart(IDbCommand profiledDbCommand, SqlExecuteType executeType)
        {
            _running[profiledDbCommand] = Stopwatch.StartNew();
        }

        public void ExecuteFinish(IDbCommand profiledDbCommand, SqlExecuteType executeType, DbDataReader reader)
        {
            Finish(profiledDbCommand, executeType, null);
        }

        public void ReaderFinish(IDataReader reader)
        {
        }

        public void OnError(IDbCommand profiledDbCommand, SqlExecuteType executeType, Exception exception)
        {
            Finish(profiledDbCommand, executeType, exception);
        }

        private void Finish(IDbCommand command, SqlExecuteType executeType, Exception exception)
        {
            if (!_running.TryRemove(command, out var watch)) return;
            watch.Stop();
            Commands.Enqueue(new ProfiledCommand(command.CommandText, executeType, watch.Elapsed, exception));
            while (Commands.Count > Kept && Commands.TryDequeue(out _))
            {
            }
        }
    }

    /// <summary>One command a CustomDbProfiler saw.</summary>
    public class ProfiledCommand
    {
        public ProfiledCommand(string sql, SqlExecuteType executeType, TimeSpan duration, Exception exception)
        {
            Sql = sql;
            ExecuteType = executeType;
            Duration = duration;
            Exception = exception;
        }

        public string Sql { get; }
        public SqlExecuteType ExecuteType { get; }
        public TimeSpan Duration { get; }
        public Exception Exception { get; }
    }
}
