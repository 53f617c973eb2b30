/*
 * Abstract base for ways of executing a list of runs from a base case file; each subclass supplies
 * Run. AllSimulatorsCreated is a thread-safe bag, so simulators opened on parallel tasks can be
 * added to it, and KillSimulators disposes whatever the bag holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;

namespace Simulators.RunningMethods
{
    /// <summary>
    /// A way of running a request's runs on simulators opened from the base case.
    /// </summary>
    public abstract class RunningMethod
    {
        public ExecutionOptions Options { get; set; }
        public Diagnostics Diagnostics { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public NotificationsHub HubContext { get; set; }
        public Dictionary<string, VariableDefinition> InMemoryVariableDefinitions { get; set; }
        public ConcurrentBag<ISimulator> AllSimulatorsCreated { get; } = new ConcurrentBag<ISimulator>();
        protected Task ExtractSimulationResultsTask { get; set; }
        protected Task ConsumeResultsTask { get; set; }

        public abstract void Run(string baseCaseFilePath, List<Run> runs);

        /// <summary>
        /// Closes every simulator this method started.
        /// </summary>
        public void KillSimulators()
        {
            // Disposing does not empty the bag, so every simulator ever added is disposed,
            // including any still sitting in a pool.
            foreach (var simulator in AllSimulatorsCreated)
            {
                simulator.Dispose();
            }
        }

        public void Stop()
        {
            // Stop only disposes simulators; it neither cancels Options.CancellationToken nor
            // waits for the result tasks.
            KillSimulators();
        }
    }
}
