/*
 * Runs scenario execution requests in the background, a few at a time. Requests go into a
 * concurrent queue, and a single consumer task, guarded by an interlocked flag, dequeues them in
 * order. For each one it reserves MaxNumberOfSimulators thread slots and starts a long-running
 * task. That task builds or reuses a SimulatorManager, checks out a license for the matching tier,
 * runs the manager and stores the final status through OfflineResultsSavingService. Stop cancels a
 * waiting or running request through the CancellationTokenSource kept in EnqueuedScenarios, or
 * flags a still-queued request as Stopped.
 */
using BelneLia.MultiCase.BusinessLogic.ExecutionSequence;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;
using AutoMapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class ConcurrentExecutionService : Simulators.IExecutionSequence
    {
        #region Private properties

        private readonly NotificationsHub NotificationsHub;
        private readonly IMapper Mapper;
        private readonly IConfiguration Config;
        private ILogger<ConcurrentExecutionService> Logger { get; set; }
        /// <summary>
        /// Pending requests in arrival order. An item leaves the queue as soon as the consumer
        /// dequeues it, whether it is then run or skipped because it is no longer Queued.
        /// </summary>
        private ConcurrentQueue<ExecutionQueueInfo> QueuedRequests { set; get; }
        /// <summary>
        /// Holds one cancellation source per request id from the moment the consumer dequeues the
        /// request until it is refused slots or its task ends. Stop uses membership here to tell a
        /// waiting or running request from one still in the queue.
        /// </summary>
        private ConcurrentDictionary<Guid, CancellationTokenSource> EnqueuedScenarios { set; get; }
        /// <summary>
        /// 0 when no consumer task is running and 1 while one is. It is only switched with
        /// Interlocked.CompareExchange, so at most one consumer loop runs at a time.
        /// </summary>
        private int IsConsumingQueuedRequestsFlag;
        /// <summary>
        /// Set by Stop to pause the consumer loop. It is only read between dequeues, so a consumer
        /// blocked in a slot wait sees it only after that wait ends.
        /// </summary>
        private bool StopConsumingQueue { get; set; }

        #endregion
                  
        #region Public properties
        public int MaximumNumberOfParallelExecutions => ConcurrentThreadsManager.MaxNumberOfWorkingThreads;
        public int CurrentNumberOfParallelExecutions => ConcurrentThreadsManager.CurrentlyUsedThreads;
        // A copy taken under the lock, because managers are added and removed by the request tasks.
        public List<SimulatorManager> ActiveSimulatorManagers { get { lock (SimulatorManagers) { return SimulatorManagers.ToList(); } } }
        /// <summary>
        /// Managers of requests being set up or run. Every access locks on this list itself.
        /// </summary>
        private List<SimulatorManager> SimulatorManagers { get; } = new List<SimulatorManager>();
        private ConcurrentThreadsManager ConcurrentThreadsManager { get; set; }
        private OfflineResultsSavingService OfflineService { get; set; }

        #endregion

        public ConcurrentExecutionService(NotificationsHub notificationsHub, OfflineResultsSavingService offlineService, IMapper mapper, IConfiguration config, ILogger<ConcurrentExecutionService> logger)
        {
            Config = config;
            Mapper = mapper;
            NotificationsHub = notificationsHub;
            OfflineService = offlineService;
            OfflineService.AssignParent(this);

            Logger = logger;
            QueuedRequests = new ConcurrentQueue<ExecutionQueueInfo>();
            EnqueuedScenarios = new ConcurrentDictionary<Guid, CancellationTokenSource>();
            // Each request later waits for and checks in MaxNumberOfSimulators threads with this
            // manager.
            ConcurrentThreadsManager = new ConcurrentThreadsManager(Environment.ProcessorCount, 0);

            // Reloaded requests are only enqueued here. Nothing consumes them until the next
            // AddToExecutionQueue call, or a Stop for an id not in EnqueuedScenarios, since those
            // are the paths that call ConsumeQueuedRequests.
            ReloadSavedQueue(config);
        }

        /// <summary>
        /// Enqueues the request and makes sure a consumer is running, without waiting for the
        /// execution. The result is always true and says nothing about whether the request will
        /// run.
        /// </summary>
        public bool AddToExecutionQueue(ExecutionQueueInfo executionQueueInfo, int maxNumberOfSimulators)
        {
            QueuedRequests.Enqueue(executionQueueInfo);
            ConsumeQueuedRequests();

            return true; //The method returns back value inmediatly
        }

        public void Stop(Guid key)
        {
            // The stored status becomes Stopped first, whichever branch follows, even when the key
            // is unknown.
            OfflineService.UpdateExecutionInfo(key, ExecutionQueueInfoStatus.Stopped);

            if (EnqueuedScenarios.ContainsKey(key))
            {
                // Cancelling either ends the consumer's slot wait for this request or makes its
                // running task throw at the next cancellation check. The manager's own Stop below
                // halts simulators that have already started.
                EnqueuedScenarios[key].Cancel();

                //Stop active simulators
                SimulatorManager sm = ActiveSimulatorManagers.FirstOrDefault(x => x.ScenarioExecutionRequestId.Equals(key));
                if (sm != null)
                {
                    sm.Stop();
                }
            }
            else
            {
                // The pause keeps the consumer from dequeuing while the queue is scanned. The
                // flagged item stays in the queue and is dropped when dequeued, since only Queued
                // items run.
                StopConsumingQueuedRequests();

                foreach (var executionQueueInfoItem in QueuedRequests.AsEnumerable())
                {
                    //Look for the request and flag it as cancel
                    if (executionQueueInfoItem.ScenarioExecutionRequest.ScenarioExecutionRequestId.Equals(key))
                    {
                        executionQueueInfoItem.InQueueStatus = ExecutionQueueInfoStatus.Stopped;
                        break;
                    }
                }

                // This clears the pause flag. If a consumer task is still inside its loop, the
                // call just returns and that task carries on.
                ConsumeQueuedRequests();
            }
        }

        public object StopAll()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sums solving time over runs whose Status is Succeed. For each time-log group it adds the
        /// first entry's time plus the first entry whose name starts with SavingResults, if there
        /// is one. A group is matched to a run by the RunId of its first entry.
        /// </summary>
        public RunResults RunResultsGenerator(IQueryable<IGrouping<int?, TimeLog>> timeLogs, IEnumerable<Run> runs, int numberOfSimulators = 1)
        {
            string defaultValueForVariableCalculations = "Unknown";
            TimeSpan totalSolutionTime = new TimeSpan();

            ICollection<int> runIdLookuptable = runs.Where(r => r.Status == RunStatus.Succeed).Select(r => r.RunId).ToList();
            foreach (IGrouping<int?, TimeLog> runlog in timeLogs)
            {
                if (runIdLookuptable.Contains(runlog.First().RunId.Value))
                {
                    //First log should be the elapsed time it took to run the SolveRun.
                    TimeLog solutionLog = runlog.ElementAt(0);
                    totalSolutionTime += solutionLog.ElapsedTime;

                    //Check if there is a following log for the time take by the file extraction
                    TimeLog extractionLog = runlog.FirstOrDefault(tl => tl.Name.StartsWith("SavingResults"));
                    if (extractionLog != null)
                    {
                        totalSolutionTime += extractionLog.ElapsedTime;
                    }
                }
            }

            // The two extra tuple items are both the Unknown default. The counts mapped from runs
            // feed the estimate below.
            RunResults results = Mapper.Map<Tuple<IEnumerable<Run>, string, string>, RunResults>(Tuple.Create(runs, defaultValueForVariableCalculations, defaultValueForVariableCalculations));
            double runsSucceeded = results.NumberOfProcessedRuns;
            double runsRemaining = results.NumberOfNotProcessedRuns + results.NumberOfStoppedRuns + results.ActiveRuns;
            // Remaining work is spread over the active runs when fewer than numberOfSimulators are
            // active, and otherwise over numberOfSimulators.
            double actualNumberOfSimulators = results.ActiveRuns > 0 && results.ActiveRuns < numberOfSimulators ? results.ActiveRuns : numberOfSimulators;

            // Example: 600000 ms total, 10 succeeded, 4 simulators and 2 active runs give 2
            // simulators. msPerRun is 600000 / 20 = 30000 and msPerInstancePerRun is 60000. With 5
            // not processed, 0 stopped and 2 active, 7 runs remain, so 210000 ms, shown as
            // 00:03:30, with a run rate of 00:01:00.
            double msPerRun = (runsSucceeded == 0) ? 0 : (totalSolutionTime.TotalMilliseconds / (runsSucceeded * actualNumberOfSimulators));
            double msPerInstancePerRun = (runsSucceeded == 0) ? 0 : (totalSolutionTime.TotalMilliseconds / runsSucceeded);

            // With no succeeded run or with zero simulators, the texts fall back to Unknown
            // instead of a time.
            string totalTimeRemaining = runsSucceeded == 0 || numberOfSimulators == 0 ? defaultValueForVariableCalculations : new TimeSpan(0, 0, 0, 0, (int)(runsRemaining * msPerRun)).ToString();
            string approximateRunRate = msPerInstancePerRun == 0 ? defaultValueForVariableCalculations : new TimeSpan(0, 0, 0, 0, (int)(msPerInstancePerRun)).ToString();

            results.EstimatedTimeOfCompletion = totalTimeRemaining;
            results.RunRate = approximateRunRate;

            return results;
        }
        
        /// <summary>
        /// Only the value Yes, in any letter case, re-queues the requests that the offline service
        /// reports as pending. Each is reset to Queued so the consumer runs it rather than skips
        /// it.
        /// </summary>
        private void ReloadSavedQueue(IConfiguration config)
        {
            string reloadQueue = config["ReloadExecutionQueue"];
            if (!string.IsNullOrEmpty(reloadQueue) && reloadQueue.Equals("Yes", StringComparison.InvariantCultureIgnoreCase))
            {
                var pendingInfos = OfflineService.LoadPendingExecutionInfos();

                foreach (var pendingInfo in pendingInfos)
                {
                    pendingInfo.InQueueStatus = ExecutionQueueInfoStatus.Queued;
                    QueuedRequests.Enqueue(pendingInfo);
                }
            }
        }
        
        /// <summary>
        /// Starts the single consumer task unless one is already running. The task dequeues
        /// requests, waits for their thread slots and hands each to its own long-running task. It
        /// then releases ownership and restarts itself if requests arrived meanwhile.
        /// </summary>
        private void ConsumeQueuedRequests()
        {
            // The pause flag is cleared before the ownership check, so a call that finds a
            // consumer already running still lets that consumer keep going.
            StopConsumingQueue = false;

            // Check if somebody else is already consuming the queue.
            if (Interlocked.CompareExchange(ref IsConsumingQueuedRequestsFlag, 1, 0) != 0)
            {
                return;
            }

            Task.Factory.StartNew(() =>
            {
                // Requests are handled strictly one after another. The loop blocks in each
                // request's slot wait, so later requests, however small, wait behind it.
                while (QueuedRequests.Count > 0 && !StopConsumingQueue)
                {
                    ExecutionQueueInfo request;
                    if (QueuedRequests.TryDequeue(out request))
                    {
                        // Items flagged Stopped while queued are dropped here without running.
                        if (request.InQueueStatus == ExecutionQueueInfoStatus.Queued)
                        {
                            CancellationTokenSource executionCancellation = new CancellationTokenSource();
                            // Registering before the wait lets Stop cancel the request while it is
                            // still waiting for slots.
                            EnqueuedScenarios.TryAdd(request.ScenarioExecutionRequest.ScenarioExecutionRequestId, executionCancellation);

                            // When this returns false the request is not run, and its cancellation
                            // source is removed and disposed below.
                            if (ConcurrentThreadsManager.TryWaitForAvailableThreads(request.MaxNumberOfSimulators, executionCancellation.Token))
                            {
                                Task.Factory.StartNew(() =>
                                {
                                    try
                                    {
                                        ConsumeQueuedRequest(request, executionCancellation.Token);
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        //Ok, operation was cancelled.
                                    }
                                    finally
                                    {
                                        // Slots are checked in and the source disposed even when
                                        // the request failed or was cancelled, so the consumer's
                                        // next wait can go on.
                                        ConcurrentThreadsManager.CheckInThreads(request.MaxNumberOfSimulators);
                                        TryRemoveFromActive(request.ScenarioExecutionRequest.ScenarioExecutionRequestId);
                                    }
                                    // Not started with the request's token: a task cancelled before it
                                    // starts would skip this finally and keep the slots.
                                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
                            }
                            else
                            {
                                TryRemoveFromActive(request.ScenarioExecutionRequest.ScenarioExecutionRequestId);
                            }
                        }
                    }
                }

                // Releases ownership of the consumer loop. Finding the flag anything but 1 means
                // it was already cleared, which is reported as an internal error.
                if (Interlocked.CompareExchange(ref IsConsumingQueuedRequestsFlag, 0, 1) != 1)
                {
                    throw new BusinessLogicException("ConsumeQueuedRequests finished twice.", StatusCodes.Status500InternalServerError);
                }

                // A request queued after the loop's last check found the flag still taken, so it is
                // consumed here.
                if (!QueuedRequests.IsEmpty && !StopConsumingQueue)
                {
                    ConsumeQueuedRequests();
                }
            }, TaskCreationOptions.LongRunning);
        }

        private void StopConsumingQueuedRequests()
        {
            StopConsumingQueue = true;
        }

        /// <summary>
        /// Removes and disposes the request's cancellation source. A second call for the same id
        /// returns false and does nothing.
        /// </summary>
        private bool TryRemoveFromActive(Guid scenarioExecutionRequestId)
        {
            CancellationTokenSource source;
            if (EnqueuedScenarios.TryRemove(scenarioExecutionRequestId, out source))
            {
                source.Dispose();

                return true;
            }
            return false;
        }

        private void RemoveSimulatorManager(SimulatorManager sim)
        {
            lock (SimulatorManagers)
            {
                SimulatorManagers.Remove(sim);
            }
        }

        /// <summary>
        /// Runs one dequeued request. It finds the active manager with the same request id, or
        /// builds one from the case reloaded by the offline service. It then fills the manager with
        /// the request's runs, variables to extract, diagnostics and options, looks up the license
        /// and hands everything to Run.
        /// </summary>
        private void ConsumeQueuedRequest(ExecutionQueueInfo request, CancellationToken ct)
        {
            //Gets the SimulatorManager for the Scenario request
            ScenarioExecutionRequest scenarioExecution = request.ScenarioExecutionRequest;
            int maxNumberOfSimulators = request.MaxNumberOfSimulators;
            SimulatorManager simManager = ActiveSimulatorManagers.FirstOrDefault(x => x.ScenarioExecutionRequestId == scenarioExecution.ScenarioExecutionRequestId);


            if (simManager == null)
            {
                SimulationCase simCase = OfflineService.ReLoadSimulationCase(scenarioExecution);
                simManager = new SimulatorManager()
                {
                    HubContext = NotificationsHub,
                    InMemoryVariableDefinitions = simCase.MakeInMemoryVariableDefintionsDictionary(),
                    ScenarioExecutionRequestId = scenarioExecution.ScenarioExecutionRequestId,
                    SimulationCaseId = scenarioExecution.SimulationCaseId
                };
                // Stored on the request so the BaseCaseFilePath read below uses the reloaded case.
                request.ScenarioExecutionRequest.SimulationCase = simCase;

                //Add it to the list
                lock (SimulatorManagers)
                {
                    SimulatorManagers.Add(simManager);
                }
            }

            // Setup runs inside the try, so the manager is cleaned up and removed and the stored
            // status is finalized however setup ends.
            try
            {
                simManager.Runs = scenarioExecution.Runs;
                simManager.ScenarioExecutionRequestId = scenarioExecution.ScenarioExecutionRequestId;



                //We need this functions to access the DbContext at near/exactly the same time       
                simManager.OfflineDatabaseService = OfflineService;
                simManager.BaseCaseFilePath = scenarioExecution.SimulationCase.BaseCaseFilePath;
                simManager.VariablesToExtract = OfflineService.GetVariablesDefinitionsToExtract(scenarioExecution.VariablesToExtract);
                       

                Diagnostics diag = new Diagnostics(scenarioExecution.ScenarioExecutionRequestId, NotificationsHub, Mapper, Config);
                simManager.Diagnostics = diag;
                simManager.Options = new ExecutionOptions()
                {
                    MaxNumberOfSimulators = maxNumberOfSimulators
                };            

                // Cancelling during setup stops here, before the license is looked up or the
                // status becomes Running.
                ct.ThrowIfCancellationRequested();

                string license = OfflineService.GetLicenseInfo(simManager.SimulationCaseId);
               
                // A missing license fails the request through the catch below, which logs it and
                // notifies the error. Unless a stop was requested, the finally then stores
                // Finished.
                if (string.IsNullOrEmpty(license))
                {
                    throw new BusinessLogicException($"License not found for case {simManager.SimulationCaseId}", 500);
                }
                OfflineService.UpdateExecutionInfo(simManager.ScenarioExecutionRequestId, ExecutionQueueInfoStatus.Running);
                Run(simManager, license, Logger);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                // The request id identifies the failure in both the log entry and the error
                // notification.
                string extendedDetails = simManager.ScenarioExecutionRequestId.ToString();
                string message = "Error while running the Scenario Execution:" + extendedDetails + ", error message: " + exception.Message + ", stack trace:" + exception.StackTrace;
                if (exception.InnerException != null)
                {
                    message += "innerException message: " + exception.InnerException.Message + ", innerException stacktrace: " + exception.InnerException.StackTrace;
                }
                Logger.LogError(message);
                NotificationsHub?.NotifyError(extendedDetails, message);
            }
            finally
            {
                // Whatever the outcome, the stored status ends as either Stopped (also when cancelled
                // before the manager's own Stop) or Finished, and the manager is cleaned up and
                // removed from the active list; a cancellation goes on to the caller.
                if (simManager.HasBeenStopped || ct.IsCancellationRequested)
                {
                    OfflineService.UpdateExecutionInfo(simManager.ScenarioExecutionRequestId, ExecutionQueueInfoStatus.Stopped);
                }
                else
                {
                    OfflineService.UpdateExecutionInfo(simManager.ScenarioExecutionRequestId, ExecutionQueueInfoStatus.Finished);
                }

                simManager.CleanUp();
                RemoveSimulatorManager(simManager);
            }
        }

        #region Run Simulator Region
        /// <summary>
        /// Maps a simulator count to a tier number, with each tier's upper bound inclusive. For
        /// example, 4 gives 1, 5 gives 2, 64 gives 3, 65 gives 4 and 129 gives 5. Zero and negative
        /// counts fall into tier 1.
        /// </summary>
        public int ApplyTierRules(int numberOfSimulators)
        {
            //Current Tiers
            int requestedTier;
            if (numberOfSimulators <= 4)
            {
                //Tier S
                requestedTier = 1;
            }
            else if (4 < numberOfSimulators && numberOfSimulators <= 8)
            {
                //Tier M
                requestedTier = 2;
            }
            else if (8 < numberOfSimulators && numberOfSimulators <= 64)
            {
                //Tier L
                requestedTier = 3;
            }
            else if (64 < numberOfSimulators && numberOfSimulators <= 128)
            {
                //Tier XL
                requestedTier = 4;
            }
            else
            {
                //Tier XXL
                requestedTier = 5;
            }
            return requestedTier;
        }

        /// <summary>
        /// Checks out a license for the request's tier, runs the manager if that succeeds, then
        /// always shuts the service down and sends the license-finished notification. Errors are
        /// kept during these steps and thrown only at the end, in a fixed order of precedence.
        /// </summary>
        void Run(SimulatorManager simManager, string license, ILogger logger)
        {
            bool initializationSucceeded = false;
            Exception innerException = null;
            Exception shutdownException = null;

            NotificationsHub.NotifyLicenseCheckout(simManager.ScenarioExecutionRequestId);

            AspenMultiCaseServices.AspenMultiCaseService aspenMultiCaseService = null;
            try
            {
                logger.LogInformation($"Start initializing AspenMultiCaseService for: {simManager.ScenarioExecutionRequestId}");
                aspenMultiCaseService = new AspenMultiCaseServices.AspenMultiCaseService(true);
                aspenMultiCaseService.Nsa_Instance_Name_Flag = true;
                logger.LogInformation($"Finished initializing AspenMultiCaseService for: {simManager.ScenarioExecutionRequestId}");

                // The tier follows the request's simulator count, so a MaxNumberOfSimulators of 16
                // gives tier 3.
                int requestedTier = ApplyTierRules(simManager.Options.MaxNumberOfSimulators);

                logger.LogInformation($"Start checkingout license for tier {requestedTier}, scenarioid: {simManager.ScenarioExecutionRequestId}");
                initializationSucceeded = aspenMultiCaseService.CheckOutLicense(license, requestedTier);
                logger.LogInformation($"Finished checkingout license for tier {requestedTier}, scenarioid: {simManager.ScenarioExecutionRequestId}: success->{initializationSucceeded}");

                if (initializationSucceeded)
                {
                    logger.LogInformation($"Starting scenarioid: {simManager.ScenarioExecutionRequestId}");
                    simManager.Run();
                    logger.LogInformation($"Finished scenarioid: {simManager.ScenarioExecutionRequestId}");
                }
                else
                {
                    logger.LogInformation($"Unable to checkout licenses for case:{simManager.SimulationCaseId} while running scenario:  {simManager.ScenarioExecutionRequestId}");
                }
            }
            catch (Exception ex)
            {
                // The exception is kept rather than thrown, so the service is still shut down and
                // the notification still goes out before it is rethrown below.
                innerException = ex;
                logger.LogInformation($"Exception for scenarioid: {simManager.ScenarioExecutionRequestId}, message:{ex.Message}, trace:{ex.StackTrace}");
            }
            finally
            {
                logger.LogInformation($"Returning licenses and shutdown AspenMultiCaseService for scenarioid: {simManager.ScenarioExecutionRequestId}");
                try
                {
                    // This is null when constructing the service threw.
                    aspenMultiCaseService?.ShutDown();
                }
                catch (Exception ex)
                {
                    shutdownException = ex;
                    logger.LogInformation($"Exception while shutting down AspenMultiCaseService for scenarioid: {simManager.ScenarioExecutionRequestId}, message: {ex.Message}");
                }
                finally
                {
                    NotificationsHub.NotifyLicenseFinished(simManager.ScenarioExecutionRequestId);
                }
                logger.LogInformation($"Shutdown finished AspenMultiCaseService for scenarioid: {simManager.ScenarioExecutionRequestId}");
            }

            // A failed checkout takes precedence over the other errors. Any exception before or
            // during checkout also leaves this false, so it is reported as a checkout failure and
            // the kept exception is not rethrown.
            if (!initializationSucceeded)
            {
                throw new BusinessLogicException($"Unable to checkout licenses for case:{simManager.SimulationCaseId} while running scenario:  {simManager.ScenarioExecutionRequestId}", 500);
            }

            // A run exception goes out next, including an OperationCanceledException from the
            // manager, and ConsumeQueuedRequest's catch lets that cancellation pass through. A
            // shutdown error surfaces only when everything else succeeded.
            if (innerException != null)
            {
                throw innerException;
            }

            if (shutdownException != null)
            {
                throw shutdownException;
            }
        }
        #endregion
    }
}
