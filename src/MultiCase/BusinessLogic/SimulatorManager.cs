/*
 * Runs the pending simulation runs of one scenario execution request and can stop them from
 * another call. Run sends only the runs that are not Completed to a producer-consumer running
 * method, caps the simulator count and wires in a cancellation token, times the whole execution
 * and notifies the hub at the start and the end. Stop cancels that work and marks active runs
 * Preempted, while the end of Run waits on StopTask so its Skipped update follows. CleanUp
 * releases the shared services and collections afterwards.
 */
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
   
    public class SimulatorManager
    {
        private SimulationService.Simulators.RunnningMethods.GeneratorProducerConsumerMethod RunningMethod { get; set; }
        private CancellationTokenSource CancellationSource { get; set; }
        public bool IsCurrentlyWorking { get; set; }
        public Diagnostics Diagnostics { get; set; }
        public ICollection<Run> Runs { get; set; }
        public string BaseCaseFilePath { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public NotificationsHub HubContext { get; set; }
        public OfflineResultsSavingService OfflineDatabaseService { get; set; }
        public bool HasBeenStopped { get; set; } = false;
        public SimulationService.Simulators.ExecutionOptions Options { get; set; }
        public Guid SimulationCaseId { get; set; }
        private Task StopTask { get; set; }

        public Dictionary<string, VariableDefinition> InMemoryVariableDefinitions { get; set; }
        public ICollection<VariableDefinition> VariablesToExtract { get; set; }
        public SimulatorManager()
        {
        }

        /// <summary>
        /// Counts the simulators the current running method has created; once Run's finally has set
        /// RunningMethod to null this returns 0.
        /// </summary>
        public int GetNumberOfOpenSimulators() => RunningMethod?.AllSimulatorsCreated.Count ?? 0;

        /// <summary>
        /// Clears the collections in place before dropping them, so any other holder of the same
        /// references, such as a running method handed them by Run, sees them empty too.
        /// </summary>
        public void CleanUp()
        {
            this.Diagnostics = null;
            this.HubContext = null;
            this.OfflineDatabaseService = null;
            this.VariablesToExtract?.Clear();
            this.VariablesToExtract = null;
            this.InMemoryVariableDefinitions?.Clear();
            this.InMemoryVariableDefinitions = null;
        }

        public void Run()
        {
            if (this.Options == null)
            {
                this.Options = new SimulationService.Simulators.ExecutionOptions();
            }

            if (this.Diagnostics == null)
            {
                throw new BusinessLogicException("Diagnostics is null", StatusCodes.Status500InternalServerError);
            }

            // The whole execution is timed under a label holding the request id; an exception from
            // the running method is appended to this log entry's Error and is not rethrown.
            Diagnostics.TimeLogger.Log($"TOTAL:ScenarioExecutionTime: {ScenarioExecutionRequestId}", timeLog =>
            {
                var executionRequest = OfflineDatabaseService.GetExecutionRequestStatus(this.ScenarioExecutionRequestId);
                HubContext.NotifyTotalBeginning(ScenarioExecutionRequestId, executionRequest);

                // The running method gets the same dictionary and collection references, not
                // copies.
                this.RunningMethod = new SimulationService.Simulators.RunnningMethods.GeneratorProducerConsumerMethod()
                {
                    Diagnostics = this.Diagnostics,
                    InMemoryVariableDefinitions = this.InMemoryVariableDefinitions,
                    ScenarioExecutionRequestId = this.ScenarioExecutionRequestId,
                    VariablesToExtract = this.VariablesToExtract
                };

                // Only runs not yet Completed are run again, so a repeated Run resumes where the
                // earlier one stopped.
                var runsPending = new List<Run>();

                foreach (var run in Runs)
                {
                    if (run.Status != RunStatus.Completed)
                    {
                        runsPending.Add(run);
                    }
                }

                // With nothing pending, the method returns here, before the try block, so no end
                // notification is sent.
                if (!runsPending.Any())
                {
                    this.RunningMethod.InMemoryVariableDefinitions = null;
                    this.RunningMethod.Diagnostics = null;
                    this.RunningMethod = null;
                    return;
                }

                this.RunningMethod.Options = Options;
                var max = this.RunningMethod.Options.MaxNumberOfSimulators;

                // A negative maximum also returns here without starting any run or sending the end
                // notification.
                if (max < 0)
                {
                    return;
                }

                // Caps the simulator count at the number of pending runs: 3 pending with a maximum
                // of 8 gives 3, and 10 pending with a maximum of 8 gives 8.
                this.RunningMethod.Options.MaxNumberOfSimulators = runsPending.Count < max ? runsPending.Count : max;

                // A source left from an earlier Run is disposed before it is replaced, and Stop
                // cancels whichever source is current.
                this.CancellationSource?.Dispose();
                this.CancellationSource = new CancellationTokenSource();
                this.RunningMethod.Options.CancellationToken = this.CancellationSource.Token;

                try
                {
                    this.IsCurrentlyWorking = true;
                    this.RunningMethod.ScenarioExecutionRequestId = this.ScenarioExecutionRequestId;
                    this.RunningMethod.HubContext = this.HubContext;
                    this.RunningMethod.OfflineDatabaseService = this.OfflineDatabaseService;
                    this.RunningMethod.Run(this.BaseCaseFilePath, runsPending);
                }
                catch (Exception ex)
                {
                    timeLog.Error += ex.Message;
                }
                finally
                {
                    // Always runs, even after an error or a cancellation: it kills the simulators
                    // and drops the running method, so GetNumberOfOpenSimulators falls back to 0.
                    this.IsCurrentlyWorking = false;
                    this.RunningMethod.KillSimulators();
                    this.RunningMethod.InMemoryVariableDefinitions = null;
                    this.RunningMethod.Diagnostics = null;
                    this.RunningMethod = null;
                    if (StopTask != null && !StopTask.IsCompleted)
                    {
                        StopTask.Wait();
                    }
                    // Runs still active when execution ends are marked Skipped for the whole
                    // request.
                    UpdateActiveRunsTo(RunStatus.Skipped);

                    var result = OfflineDatabaseService.GetExecutionRequestStatus(this.ScenarioExecutionRequestId);
                    HubContext.NotifyRunEnded(ScenarioExecutionRequestId, "Scenario Execution finished", result);
                }
            });
        }

        private void UpdateActiveRunsTo(RunStatus newStatus)
        {
            OfflineDatabaseService.UpdateActiveRunsTo(ScenarioExecutionRequestId, newStatus);
        }

        public void Stop()
        {
            // Run waits on StopTask before its Skipped update, so this Preempted update comes first.
            var stopCompletion = new TaskCompletionSource<bool>();
            StopTask = stopCompletion.Task;
            try
            {
                // Stops diagnostics tracking, sets HasBeenStopped, cancels the token Run passed on
                // and tells the running method to stop, in that order.
                this.Diagnostics.StopTrackingAll();
                this.HasBeenStopped = true;
                this.CancellationSource?.Cancel();
                this.RunningMethod?.Stop();
                this.IsCurrentlyWorking = false;
                this.UpdateActiveRunsTo(RunStatus.Preempted);
                var result = OfflineDatabaseService.GetExecutionRequestStatus(this.ScenarioExecutionRequestId);
                // Only the hub call is null-guarded here, so the stop notification is skipped when
                // HubContext is null.
                HubContext?.NotifyStop(ScenarioExecutionRequestId, result);
            }
            finally
            {
                // Completing in finally means Run's wait on StopTask still returns if any stop
                // step throws.
                stopCompletion.SetResult(true);
            }
        }
    }
}
