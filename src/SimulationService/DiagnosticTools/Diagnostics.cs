/*
 * Holds the TimeLogger for one request and a set of process ids, each with the local time it was
 * last tracked. Tracking an id again overwrites its time, and stopping an unknown id does nothing.
 */
using System;
using System.Collections.Concurrent;
using AutoMapper;
using Microsoft.Extensions.Configuration;

namespace BelneLia.SimulationService.DiagnosticTools
{
    /// <summary>
    /// Times the steps of one scenario execution request and tracks the processes that run it.
    /// </summary>
    public class Diagnostics
    {
        private readonly ConcurrentDictionary<int, DateTime> _trackedProcesses = new ConcurrentDictionary<int, DateTime>();

        public Diagnostics(Guid scenarioExecutionRequestId, NotificationsHub notificationsHub, IMapper mapper, IConfiguration config)
        {
            // The logger saves to the database named by the sqlconnection:connectionString
            // setting.
            TimeLogger = new TimeLogger(scenarioExecutionRequestId, config["sqlconnection:connectionString"]);
        }

        public TimeLogger TimeLogger { get; }

        public void Track(int processId) => _trackedProcesses[processId] = DateTime.Now;

        public void StopTrackingForProcessId(int processId) => _trackedProcesses.TryRemove(processId, out _);

        public void StopTrackingAll() => _trackedProcesses.Clear();
    }
}
