/*
 * Runs a list of simulation runs as a producer–consumer pipeline. One long-running task creates
 * simulators and puts them in a pool. A second task takes simulators from that pool, runs each
 * case and extracts variable values. A third task drains the extracted values from a shared
 * accumulator and saves them in batches. The producer uses either a per-run path or a dataflow
 * path for batch simulators, depending on the type of a simulator borrowed from the pool; both
 * paths feed the accumulator through the AddResultToExtractedSimulationCases overloads. Run
 * controls shutdown: it cancels and awaits creation before closing the pool, then awaits the
 * consumer.
 */
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators.RunnningMethods.Pools;
using Simulators;
using Simulators.RunningMethods;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Timers;

namespace BelneLia.SimulationService.Simulators.RunnningMethods
{
    /// <summary>
    /// The pool and accumulator come from the constructor and are shared by the three tasks Run
    /// starts; OfflineDatabaseService is used by both producer paths and by the consumer, so it has
    /// to be set before Run is called.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class GeneratorProducerConsumerMethod : RunningMethod
    {
        /// <summary>
        /// Creation fills this pool with Put, and the run paths take simulators with Get and return
        /// them with Put; CloseSimulators is called on it only after the creation task has
        /// finished.
        /// </summary>
        private SimpleSimulatorPool Simulators { get; set; }

        /// <summary>
        /// Hand-off between producer and consumer: producers Add values keyed by run id, the
        /// consumer takes them with GetAccumulated, and CompleteAdding marks that production has
        /// ended.
        /// </summary>
        private MultiCase.BusinessLogic.ResultsAccumulator Accumulator { get; set; }

        public MultiCase.BusinessLogic.OfflineResultsSavingService OfflineDatabaseService { get; set; }

        /// <summary>
        /// Write-only from outside; StartSimulators assigns this collection to every simulator it
        /// creates.
        /// </summary>
        public ICollection<VariableDefinition> VariablesToExtract { private get; set; }

        public override void Run(string baseCaseFilePath, List<Run> runs)
        {
            // The local source lets Run stop simulator creation by itself, and linking it with the
            // caller's token means creation also stops when the whole execution is cancelled.
            CancellationTokenSource localCancellationTokenSource = new CancellationTokenSource();
            var linkedTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(localCancellationTokenSource.Token, this.Options.CancellationToken);

            Simulators.CancellationToken = Options.CancellationToken;

            // The main process stays tracked for the whole method and is untracked in the finally
            // block below, alongside each simulator process tracked in StartSimulators.
            var mainProcessId = Process.GetCurrentProcess().Id;
            Diagnostics.Track(mainProcessId);

            var createSimulatorTask = Task.Factory.StartNew(() =>
            {
                // A value of -1 leaves Parallel.For unlimited, which applies below 32 simulators;
                // from 32 to 63, half start at once, and from 64 a third, using integer division:
                // 48 simulators give 24 and 100 give 33.
                int degreeOfParallelization = -1;
                if (Options.MaxNumberOfSimulators >= 32 && Options.MaxNumberOfSimulators < 64)
                {
                    degreeOfParallelization = Options.MaxNumberOfSimulators / 2;
                }
                else if (Options.MaxNumberOfSimulators >= 64)
                {
                    degreeOfParallelization = Options.MaxNumberOfSimulators / 3;
                }

                ParallelOptions startSimulatorsParallelOptions = new ParallelOptions()
                {
                    CancellationToken = linkedTokenSource.Token,
                    // for our biggest (128 simulator system) we are going to have 42 degree of parallelization
                    MaxDegreeOfParallelism = degreeOfParallelization
                };

                Diagnostics.TimeLogger.Log("StartSimulators", "TOTAL:ScenarioExecutionTime", () =>
                {
                    StartSimulators(baseCaseFilePath, startSimulatorsParallelOptions);
                });

            }, TaskCreationOptions.LongRunning);

            // Only one borrowed simulator is checked; the batch path then treats every simulator
            // it takes from the pool as an IBatchSimulator.
            var isBatchSimulator = false;
            this.Simulators.BorrowSimulator((borrowed) =>
            {
                if (borrowed is IBatchSimulator)
                    isBatchSimulator = true;
            }); 
            if(isBatchSimulator)
            {
                ExtractSimulationResultsTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Diagnostics.TimeLogger.Log("RunAndExtractSimulationResults", "TOTAL:ScenarioExecutionTime", () =>
                        {
                            RunAndExtractBatchSimulators(runs);
                        });
                    }
                    finally
                    {
                        // Also when the runs are cancelled or throw, so the consumer drains and ends.
                        Accumulator.CompleteAdding();
                    }

                }, TaskCreationOptions.LongRunning);
            }
            else
            {
                ExtractSimulationResultsTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Diagnostics.TimeLogger.Log("RunAndExtractSimulationResults", "TOTAL:ScenarioExecutionTime", () =>
                        {
                            RunAndExtractSimulationResults(runs);
                        });
                    }
                    finally
                    {
                        // Also when the runs are cancelled or throw, so the consumer drains and ends.
                        Accumulator.CompleteAdding();
                    }

                }, TaskCreationOptions.LongRunning);
            }


            // Runs alongside the producer; Wait holds this long-running thread until the async
            // loop ends, which needs CompleteAdding from the producer's finally block.
            ConsumeResultsTask = Task.Factory.StartNew(() =>
            {
                Diagnostics.TimeLogger.Log("ConsumeExtractedSimulationResults", "TOTAL:ScenarioExecutionTime", () =>
                {
                    ConsumeExtractedSimulationResultsAsync().Wait();
                });
            }, TaskCreationOptions.LongRunning);

            // Simulator creation runs at the same time as the runs. Once every run has been
            // handled, any startups still in progress are cancelled, because their simulators
            // would not be used. Waiting on the creation task before closing the pool makes sure
            // that no simulator is put into the pool after it has been closed.
            // The rest runs in finally, so a faulted or cancelled extraction still stops creation,
            // closes the pool and lets the consumer end before its exception is rethrown.
            try
            {
                ExtractSimulationResultsTask.Wait();
            }
            finally
            {
                // Cancel is needed only while creation is still going; StartSimulators swallows
                // the resulting cancellation, so the Wait below returns normally.
                if (!createSimulatorTask.IsCompleted)
                    localCancellationTokenSource.Cancel();
                createSimulatorTask.Wait();
                // Both token sources are disposed only after the creation task, the only code
                // using the linked token, has finished.
                linkedTokenSource.Dispose();
                localCancellationTokenSource.Dispose();
                // At this point creation has ended and no run holds a simulator any more, so
                // closing the pool cannot race with a Put from StartSimulators.
                this.Simulators.CloseSimulators();
                // The consumer is awaited after the pool is closed; it can end because
                // CompleteAdding already ran in the producer's finally block.
                ConsumeResultsTask.Wait();

                Diagnostics.StopTrackingForProcessId(mainProcessId);
            }
            ExtractSimulationResultsTask.Dispose();
            ConsumeResultsTask.Dispose();
            createSimulatorTask.Dispose();
        }
        public GeneratorProducerConsumerMethod()
        {
            this.Simulators = new SimpleSimulatorPool();
            this.Accumulator = new MultiCase.BusinessLogic.ResultsAccumulator();
        }

        /// <summary>
        /// Loops while production continues or values remain. When nothing is pending it waits 150
        /// ms, then still takes and saves whatever is there, possibly an empty batch. The second
        /// half of the condition keeps the loop going after CompleteAdding until the pending count
        /// reaches zero. For example, if CompleteAdding happens with five values pending, one more
        /// pass takes them.
        /// </summary>
        private async Task ConsumeExtractedSimulationResultsAsync()
        {
            // One consumer is used for the whole execution, and each Save call receives one
            // accumulated batch.
            var batchConsumer =
                new MultiCase.BusinessLogic.BatchConsumer(this.ScenarioExecutionRequestId, Diagnostics, OfflineDatabaseService);
            while (!Accumulator.IsCompleteAdding || Accumulator.AccumulatedResults.Count > 0)
            {
                // The delay only happens when nothing is pending, so while values keep arriving,
                // batches are saved back to back.
                if (Accumulator.AccumulatedResults.Count == 0)
                    await Task.Delay(150);
                var results = Accumulator.GetAccumulated();
                batchConsumer.Save(results);
            }
        }

        /// <summary>
        /// Creates up to MaxNumberOfSimulators simulators in parallel. Each one is recorded in
        /// AllSimulatorsCreated and tracked by process id before the cancellation check, so a
        /// simulator finished after cancellation is still recorded but disposed instead of pooled.
        /// The catch lets a cancelled Parallel.For end quietly, so the creation task completes
        /// normally for Run.
        /// </summary>
        private void StartSimulators(string baseCaseFilePath, ParallelOptions parallelOptions)
        {
            try
            {
                Parallel.For(0, Options.MaxNumberOfSimulators, parallelOptions, (i) =>
                {
                    Diagnostics.TimeLogger.Log("StartSimulator", "StartSimulators", (TimeLog timeLog) =>
                    {
                        var simulator = SimulatorFactory.MakeSimulator(
                            baseCaseFilePath,
                            Diagnostics,
                            true,
                            ScenarioExecutionRequestId);

                        var processId = simulator.ProcessId;
                        simulator.VariablesToExtract = VariablesToExtract;
                        // Appending the process id gives each simulator start its own log entry
                        // name.
                        timeLog.Name += processId;
                        Diagnostics.Track(processId);

                        AllSimulatorsCreated.Add(simulator);

                        // A simulator built after Run cancelled creation would never be used, so
                        // it is disposed, and the throw ends this iteration and the loop.
                        if (parallelOptions.CancellationToken.IsCancellationRequested)
                        {
                            timeLog.Error += "Canceled";
                            simulator.Dispose();
                            parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                        }
                        else
                        {
                            Simulators.Put(simulator);
                        }
                    });
                });

            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// This method runs each run in parallel on a simulator borrowed from the <code>Simulators</code> pool,
        /// if success, the extracted results are saved in the ResultsAccumulator for later batch persistence
        /// </summary>
        /// <param name="runs"></param>
        public void RunAndExtractSimulationResults(List<Run> runs)
        {
            // Setting parallelism to the simulator count keeps the number of runs in progress in
            // line with the number of simulators being started.
            ParallelOptions parallelOptions = new ParallelOptions()
            {
                CancellationToken = Options.CancellationToken,
                MaxDegreeOfParallelism = Options.MaxNumberOfSimulators
            };

            Parallel.ForEach(runs, parallelOptions, (er) =>
            {
                // The same simulator serves the run and the extraction, and is returned with Put
                // at the end of the logged block below.
                ISimulator sim = Simulators.Get();
                parallelOptions.CancellationToken.ThrowIfCancellationRequested();

                OfflineDatabaseService.UpdateRunStatus(er.RunId, RunStatus.Running, er);

                // The status is read after this run was marked Running, so the hub notification
                // includes it.
                var executionStatus = OfflineDatabaseService.GetExecutionRequestStatus(this.ScenarioExecutionRequestId);
                this.HubContext.NotifyRunStarted(this.ScenarioExecutionRequestId, "Run Started", executionStatus);

                var eventLogName = string.Format("RunAndExtract using sim:{0} for runId:{1}", sim.ProcessId, er.RunId);
                Diagnostics.TimeLogger.Log(eventLogName, "RunAndExtractSimulationResults", (TimeLog theTimeLog) =>
                {
                    parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                    Result runResult = Diagnostics.TimeLogger.Log<Result>("Run", eventLogName, () =>
                    {
                        Result result = sim.Run(er);
                        OfflineDatabaseService.UpdateRunPropertyGeneratedFileName(er.RunId, er.GeneratedFileName);
                        return result;
                    }, er.RunId);

                    // Extraction follows only a successful run; runResult is then replaced by the
                    // extraction result, so the next Success check is about extraction.
                    if (runResult.Success)
                    {
                        parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                        runResult = Diagnostics.TimeLogger.Log<Result>("Extract", eventLogName, () => { return sim.ExtractVariablesValues(); }, er.RunId);

                        parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        // The update applies only when the stored status is not Stopped, so a
                        // stopped run keeps that status and gets no failure message.
                        OfflineDatabaseService.UpdateRunStatusIf(er.RunId, RunStatus.Failed, er, (r) => { return r.Status != RunStatus.Stopped; });
                        if (er.Status != RunStatus.Stopped)
                            theTimeLog.Error += $"Run Failed:{runResult.Error} for runId: {er.RunId}";
                    }

                    // When the run itself failed, runResult still holds that failure, so the else
                    // branch also runs and appends an Extract Failed entry with the same error.
                    if (runResult.Success)
                    {
                        AddResultToExtractedSimulationCases(runResult, er, eventLogName);
                    }
                    else
                    {
                        theTimeLog.Error += $"Extract Failed:{runResult.Error}";
                        // ExtractionFailed only replaces a status of Running on the run object,
                        // leaving Failed or Stopped runs as they are.
                        if (er.Status == RunStatus.Running)
                            OfflineDatabaseService.UpdateRunStatus(er.RunId, RunStatus.ExtractionFailed, er);
                    }

                    // The simulator goes back to the pool only after its values have been handed
                    // to the accumulator.
                    Simulators.Put(sim);
                }, er.RunId);
            });
        }

        /// <summary>
        /// Batch path: reads the batch size from one borrowed simulator and lets
        /// BatchWorkCoordinator split the runs into workloads. For each workload, it builds a
        /// dataflow pipeline that receives per-run results while the simulator runs the whole
        /// batch.
        /// </summary>
        public void RunAndExtractBatchSimulators(List<Run> runs)
        {
            ParallelOptions parallelOptions = new ParallelOptions()
            {
                CancellationToken = Options.CancellationToken,
                MaxDegreeOfParallelism = Options.MaxNumberOfSimulators
            };
            int maxSupportedRuns = 0;
            // The limit is read from one simulator and applied to every workload.
            this.Simulators.BorrowSimulator((borrowed) =>
            {
                IBatchSimulator batchSimulator = borrowed as IBatchSimulator;
                maxSupportedRuns = batchSimulator.MaxRunsPerBatchSim;
                
            });
            var runLogFormat = "RunAndExtract using sim:{0} for runId:{1}";
            var simExecutionLogFormat = "BatchExecution using sim:{0}";

            // Batch runs using a work coordinator: splits runs in a collection of workloads, where
            // each collection has one sim.
            // This helps minimize memory usage, as it reduces the number of batch input-files
            // that are generated by each simulator (if we don't do this as many bigs files (1 per sim)
            // as maxSupportedRunsperBatch) are generated (this will collapse the system's RAM)
            var workCoordinator = new BatchWorkCoordinator(runs, Options.MaxNumberOfSimulators, maxSupportedRuns);

            // Each workload holds one simulator for its whole batch, so no more than
            // MaxNumberOfSimulators workloads run at once.
            Parallel.ForEach(workCoordinator.IterateWorkloads(), parallelOptions, workloadRuns =>
            {
                var sim = Simulators.Get() as IBatchSimulator;
                Diagnostics.TimeLogger.Log(string.Format(simExecutionLogFormat, sim.ProcessId), "RunAndExtractSimulationResults", (timelog) =>
                {
                    // One options object is shared by runBlock and the three action blocks; its
                    // default MaxDegreeOfParallelism of 1 means each handles one message at a
                    // time, and its token cancels them together with the parallel loop.
                    ExecutionDataflowBlockOptions executionDataflowBlockOptions = new ExecutionDataflowBlockOptions();
                    executionDataflowBlockOptions.CancellationToken = parallelOptions.CancellationToken;

                    // For each batch item, this block blocks on the item's task result. It stamps
                    // the log name into Message so later blocks log under the same entry, and
                    // records the generated file name. The BeginLog here is closed by FinishLog in
                    // whichever final block receives the result.
                    var runBlock = new TransformBlock<BatchRun, Result<BatchResult>>(
                       batchRun =>
                       {
                           int iterationRunId = batchRun.Run.RunId;
                           var eventLogName = string.Format(runLogFormat, sim.ProcessId, iterationRunId);
                           var executionStatus = OfflineDatabaseService.GetExecutionRequestStatus(this.ScenarioExecutionRequestId);
                           // A cancelled request yields null instead of a result; every link
                           // predicate below requires a non-null value.
                           if (executionDataflowBlockOptions.CancellationToken.IsCancellationRequested)
                               return default(Result<BatchResult>);
                           
                           this.HubContext.NotifyRunStarted(this.ScenarioExecutionRequestId, "Run Started", executionStatus);
                           OfflineDatabaseService.UpdateRunStatus(iterationRunId, RunStatus.Running, batchRun.Run);
                           Diagnostics.TimeLogger.BeginLog(eventLogName, iterationRunId, "RunAndExtractSimulationResults");

                           return Diagnostics.TimeLogger.Log<Result<BatchResult>>("Run", eventLogName, () =>
                           {
                               Result<BatchResult> result = batchRun.Task.Result;
                               result.Value.Message = eventLogName;
                               OfflineDatabaseService.UpdateRunPropertyGeneratedFileName(result.Value.Run.RunId, result.Value.Run.GeneratedFileName);
                               return result;
                           }, iterationRunId);
                       }, executionDataflowBlockOptions);


                    /* ExecutionDataflowBlockOptions with MaxDegreeOfParallelism =1, ensures we extract vars just 1 time per workload; 
                     * even if (inside the workload) the simulator BATCH-Returned more than 1 iteration
                     */
                    var extractBlock = new TransformBlock<Result<BatchResult>, Result<BatchExtractResult>>(
                        runResult =>
                        {
                            BatchResult batchResult = runResult.Value;
                            return Diagnostics.TimeLogger.Log<Result<BatchExtractResult>>("Extract", batchResult.Message, () =>
                            {
                                Result<BatchExtractResult> extractResult = sim.ExtractVariablesValues(batchResult.Run);
                                extractResult.Value.Message = batchResult.Message;
                                return extractResult;
                            }, batchResult.Run.RunId);
                        }, new ExecutionDataflowBlockOptions()
                        {
                            CancellationToken = parallelOptions.CancellationToken,
                            MaxDegreeOfParallelism = 1
                        });

                    // Hands the converged values to the accumulator and closes the run's log entry
                    // opened in runBlock.
                    var addExtractedSimCases = new ActionBlock<Result<BatchExtractResult>>(result =>
                    {
                        AddResultToExtractedSimulationCases(result.Value.ConvergedResult, result.Value.Run, result.Value.Message);
                        Diagnostics.TimeLogger.FinishLog(result.Value.Message, result.Value.Run.RunId, false);

                    }, executionDataflowBlockOptions);

                    // Uses the same rule as the per-run path: Failed is stored only when the run
                    // is not Stopped, and only then is an error message attached.
                    var failedRunUpdateBlock = new ActionBlock<Result<BatchResult>>(failedResult =>
                    {
                        Run r = failedResult.Value.Run;
                        string errorMessage = string.Empty;
                        OfflineDatabaseService.UpdateRunStatusIf(r.RunId, RunStatus.Failed, r, (run) => { return run.Status != RunStatus.Stopped; });
                        if (r.Status != RunStatus.Stopped)
                            errorMessage += $"Run Failed:{failedResult.Error} for runId: {r.RunId}";

                        Diagnostics.TimeLogger.FinishLog(failedResult.Value.Message, r.RunId, false, null, errorMessage);
                    }, executionDataflowBlockOptions);

                    // Marks ExtractionFailed only while the run is still Running, then closes the
                    // log entry with the extraction error.
                    var failedExtractUpdateBlock = new ActionBlock<Result<BatchExtractResult>>(failedResult =>
                    {
                        Run r = failedResult.Value.Run;
                        if (r.Status == RunStatus.Running)
                            OfflineDatabaseService.UpdateRunStatus(r.RunId, RunStatus.ExtractionFailed, r);

                        Diagnostics.TimeLogger.FinishLog(failedResult.Value.Message, r.RunId, false, null, $"Extract Failed:{failedResult.Error}");
                    }, executionDataflowBlockOptions);


                    // Completing runBlock flows to extractBlock and failedRunUpdateBlock, and
                    // extractBlock's completion flows to the two final blocks, so a single
                    // Complete call ends the whole pipeline.
                    DataflowLinkOptions dataflowLinkOptions = new DataflowLinkOptions { PropagateCompletion = true };

                    // Each block's output is split by Success, so every non-null result reaches
                    // exactly one of its two targets.
                    runBlock.LinkTo(
                        extractBlock,
                        dataflowLinkOptions,
                        (r) => r != null && r.Success);
                    runBlock.LinkTo(
                        failedRunUpdateBlock,
                        dataflowLinkOptions,
                        (r) => r != null && !r.Success);

                    extractBlock.LinkTo(
                        addExtractedSimCases,
                        dataflowLinkOptions,
                        (r) => r != null && r.Success);
                    extractBlock.LinkTo(
                        failedExtractUpdateBlock,
                        dataflowLinkOptions,
                        (r) => r != null && !r.Success);


                    // runBlock is passed as the target for the batch's per-run items, so runs are
                    // stored and logged while the batch is still running.
                    Result runBatchResult = sim.Run(
                        workloadRuns,
                        runBlock);

                    if (!runBatchResult.Success)
                    { 
                        // On a failure not caused by cancellation, the error is logged. If the
                        // result carries unprocessed runs, they are handed back to the coordinator
                        // with AddWork.
                        if (!parallelOptions.CancellationToken.IsCancellationRequested)
                        {
                            timelog.Error += runBatchResult.Error;

                            // Add runs to workCoordinator
                            if (runBatchResult is Result<IEnumerable<Run>> unprocessedRuns)
                                workCoordinator.AddWork(unprocessedRuns.Value);
                        }
                    }

                    // Complete is called only after sim.Run has returned, so no more items arrive.
                    // Waiting on every block ensures all results are stored and logs are finished
                    // before work files are cleaned up and the simulator goes back to the pool.
                    runBlock.Complete();
                    runBlock.Completion.Wait();

                    extractBlock.Completion.Wait();
                    addExtractedSimCases.Completion.Wait();
                    failedRunUpdateBlock.Completion.Wait();
                    failedExtractUpdateBlock.Completion.Wait();

                    sim.CleanUpWorkFiles();

                    Simulators.Put(sim);
                });
            });
        }


        /// <summary>
        /// The per-run path passes its extraction result here, and it must be a
        /// Result&lt;ConvergedResult&gt;; any other type makes the cast throw InvalidCastException.
        /// </summary>
        private void AddResultToExtractedSimulationCases(Result result, Run run, string eventLogName)
        {
            AddResultToExtractedSimulationCases(((Result<ConvergedResult>)result).Value, run, eventLogName);
        }

        /// <summary>
        /// Stores the run's convergence flag, then picks values. A custom result keeps every value.
        /// Otherwise only names found in InMemoryVariableDefinitions are kept and given their
        /// definition id, and the rest are logged as errors. Every kept value gets the run id. For
        /// example, values A, B and C with only A and C defined put A and C in the accumulator and
        /// log one error for B.
        /// </summary>
        private void AddResultToExtractedSimulationCases(ConvergedResult result, Run run, string eventLogName)
        {
            Diagnostics.TimeLogger.Log("DictionarySearchForVarDefinitions", eventLogName, (log) =>
            {
                bool converged = result.IsConverged;
                bool isCustomExtractResult = result.IsCustom;
                OfflineDatabaseService.UpdateIsConvergedRunProperty(run.RunId, converged);
                ICollection<VariableValue> values = result.Values;
                ICollection<VariableValue> filteredVariableValues = new List<VariableValue>();
                if (isCustomExtractResult)
                {
                    foreach (VariableValue variableValue in values)
                    {
                        variableValue.RunId = run.RunId;
                        filteredVariableValues.Add(variableValue);
                    }
                }
                else
                {
                    foreach (VariableValue variableValue in values)
                    {
                        if (this.InMemoryVariableDefinitions.ContainsKey(variableValue.FullName))
                        {
                            variableValue.VariableDefinitionId = this.InMemoryVariableDefinitions[variableValue.FullName].VariableDefinitionId;
                            variableValue.RunId = run.RunId;
                            filteredVariableValues.Add(variableValue);
                        }
                        else
                        {
                            log.Error += "The varible " + variableValue.FullName + ", does not exist in the first extraction";
                        }
                    }
                }
                Accumulator.Add(run.RunId, filteredVariableValues);
                // Clearing empties the result's own collection only after the kept values were
                // copied to the new list, so the accumulated values are unaffected.
                values.Clear();
            }, null);
        }
    }
}
