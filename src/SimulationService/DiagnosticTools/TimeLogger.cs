/*
 * Every Log overload funnels into Timed, which runs the body, records the elapsed time and saves
 * one TimeLog whether the body returns or throws. Steps that start and end in different places use
 * BeginLog and FinishLog instead, which keep the open log and its stopwatch in a concurrent
 * dictionary keyed by name and run id. Each save opens its own RepositoryContext, so no context is
 * shared between the threads that log.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.DiagnosticTools
{
    /// <summary>
    /// Times logged blocks and saves each finished TimeLog with the request id and run id. A
    /// block's exception is recorded in its log's Error and rethrown.
    /// </summary>
    public class TimeLogger
    {
        private readonly Guid _scenarioExecutionRequestId;
        private readonly string _connectionString;
        /// <summary>
        /// There is only one open log per name and run id: a second BeginLog with the same key
        /// replaces the first, whose log is then never saved.
        /// </summary>
        private readonly ConcurrentDictionary<(string, int?), (TimeLog, Stopwatch)> _openLogs =
            new ConcurrentDictionary<(string, int?), (TimeLog, Stopwatch)>();

        public TimeLogger(Guid scenarioExecutionRequestId, string connectionString)
        {
            _scenarioExecutionRequestId = scenarioExecutionRequestId;
            _connectionString = connectionString;
        }

        public void Log(string name, Action<TimeLog> action) => Log(name, null, action);

        public void Log(string name, string parentName, Action action) => Log(name, parentName, log => action());

        /// <summary>
        /// The null return only fits Timed's generic shape and is discarded.
        /// </summary>
        public void Log(string name, string parentName, Action<TimeLog> action, int? runId = null) =>
            Timed<object>(name, parentName, runId, log => { action(log); return null; });

        public T Log<T>(string name, string parentName, Func<T> func, int? runId) =>
            Timed(name, parentName, runId, log => func());

        /// <summary>
        /// Starts a log that FinishLog ends, for a step that starts and ends in different blocks.
        /// </summary>
        public void BeginLog(string name, int? runId, string parentName)
        {
            _openLogs[(name, runId)] = (NewLog(name, parentName, runId), Stopwatch.StartNew());
        }

        public void FinishLog(string name, int? runId, bool canceled, Exception exception = null, string error = null)
        {
            // A FinishLog with no matching BeginLog, or a second FinishLog for one key, saves
            // nothing.
            if (!_openLogs.TryRemove((name, runId), out var open))
                return;
            var (log, stopwatch) = open;
            // Error texts are appended with no separator, so canceled with error "timeout" gives
            // "Canceledtimeout".
            if (canceled)
                log.Error += "Canceled";
            if (exception != null)
                log.Error += exception.Message;
            if (!string.IsNullOrEmpty(error))
                log.Error += error;
            log.ElapsedTime = stopwatch.Elapsed;
            Save(log);
        }

        private T Timed<T>(string name, string parentName, int? runId, Func<TimeLog, T> body)
        {
            var log = NewLog(name, parentName, runId);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                return body(log);
            }
            catch (Exception e)
            {
                // The message is kept before rethrowing, and finally still saves the log, so a
                // failing step is stored with its error.
                log.Error += e.Message;
                throw;
            }
            finally
            {
                log.ElapsedTime = stopwatch.Elapsed;
                Save(log);
            }
        }

        private TimeLog NewLog(string name, string parentName, int? runId) => new TimeLog
        {
            ScenarioExecutionRequestId = _scenarioExecutionRequestId,
            RunId = runId,
            Name = name,
            ParentName = parentName
        };

        private void Save(TimeLog log)
        {
            using (var context = new RepositoryContext(_connectionString))
            {
                context.TimeLogs.Add(log);
                context.SaveChanges();
            }
        }
    }
}
