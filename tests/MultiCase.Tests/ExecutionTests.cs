/*
 * Tests the execution pipeline against a TestDatabase, using requests created on an extracted
 * plant case. A request is either queued with SaveExecutionInfoToDB and handed to the execution
 * service, or run directly by a SimulatorManager built the same way Manager builds one. Queued
 * work is watched by polling its queue row with WaitUntil and QueueStatus. Afterwards the tests
 * read back runs, variable values, time logs and the hub calls recorded in db.Clients. The cases
 * cover licence refusal, tier mapping, single-run and batch simulators, stopping at each stage,
 * reloading a saved queue, and the queue information service.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelneLia.MultiCase.BusinessLogic;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Simulators;
using Newtonsoft.Json.Linq;

namespace BelneLia.MultiCase.Tests
{
    public class ExecutionTests
    {
        /// <summary>
        /// Full identifiers as stored on VariableDefinition.Identifier: they begin with the case
        /// file's name, then follow the object path, so the tray sits two UnitOps levels down.
        /// </summary>
        private const string FeedTemperature = "plant.Main.Streams.Feed.Temperature";
        private const string TrayTemperature = "plant.Main.UnitOps.Column.UnitOps.Tray.Temperature";

        /// <summary>
        /// Checks the condition before the deadline, so a condition that is already true returns at
        /// once. Otherwise it polls every 50 ms and fails the test through Assert.True once
        /// `seconds` have passed, turning a hang into a failure.
        /// </summary>
        private static void WaitUntil(Func<bool> condition, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Opens a new wrapper for every poll. The request must already have a queue row; without
        /// one, GetFirstOrDefault gives null and reading InQueueStatus throws.
        /// </summary>
        private static ExecutionQueueInfoStatus QueueStatus(TestDatabase db, Guid requestId) =>
            db.NewWrapper().Repository<ExecutionQueueInfo>().GetFirstOrDefault(e => e.ScenarioExecutionRequestId == requestId).InQueueStatus;

        /// <summary>
        /// Reloads the request from the database, saves its queue row with `simulators` as the
        /// simulator count, and returns that row in the form AddToExecutionQueue takes.
        /// </summary>
        private static ExecutionQueueInfo Queue(TestDatabase db, ScenarioExecutionRequest request, int simulators) =>
            db.Requests().SaveExecutionInfoToDB(db.Requests().GetScenarioExecutionRequest(request.ScenarioExecutionRequestId), simulators);

        /// <summary>
        /// A SimulatorManager set up as ConcurrentExecutionService sets one up behind the licence.
        /// </summary>
        private static SimulatorManager Manager(TestDatabase db, OfflineResultsSavingService offline, Guid requestId, int simulators)
        {
            // The case is reloaded through the offline service, giving the manager its in-memory
            // variable definitions and its base case file path.
            var request = db.Requests().GetScenarioExecutionRequest(requestId);
            var simCase = offline.ReLoadSimulationCase(request);
            // Diagnostics and HubContext share db.Hub, and Options caps the manager at
            // `simulators` simulators running at once.
            return new SimulatorManager
            {
                HubContext = db.Hub,
                InMemoryVariableDefinitions = simCase.MakeInMemoryVariableDefintionsDictionary(),
                ScenarioExecutionRequestId = requestId,
                SimulationCaseId = request.SimulationCaseId,
                Runs = request.Runs,
                OfflineDatabaseService = offline,
                BaseCaseFilePath = simCase.BaseCaseFilePath,
                VariablesToExtract = offline.GetVariablesDefinitionsToExtract(request.VariablesToExtract),
                Diagnostics = new Diagnostics(requestId, db.Hub, db.Mapper, db.Config),
                Options = new ExecutionOptions { MaxNumberOfSimulators = simulators }
            };
        }

        /// <summary>
        /// Queues two requests with one simulator each. The plant case's licence checkout is
        /// refused, and the copied case has no licence at all. Both must still end Finished rather
        /// than stay queued.
        /// </summary>
        [Fact]
        public void QueuedRequestIsConsumedAndEndsFinishedWhenItsLicenceIsRefused()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            var folder = CaseTests.TempFolder();
            // The copy drops only the License property and is extracted as its own case, so its
            // identifiers begin with "unlicensed".
            var unlicensed = Path.Combine(folder, "unlicensed.hsc");
            var json = JObject.Parse(File.ReadAllText(CaseTests.Plant));
            json.Remove("License");
            File.WriteAllText(unlicensed, json.ToString());
            var unlicensedCase = db.ExtractCase(unlicensed);
            var request = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30");
            var noLicence = db.CreateRequest(unlicensedCase.SimulationCaseId, "unlicensed.Main.Streams.Feed.Temperature", "30");
            var execution = db.Execution();

            foreach (var queued in new[] { request, noLicence })
                Assert.True(execution.AddToExecutionQueue(Queue(db, queued, 1), 1));
            WaitUntil(() => QueueStatus(db, request.ScenarioExecutionRequestId) == ExecutionQueueInfoStatus.Finished
                && QueueStatus(db, noLicence.ScenarioExecutionRequestId) == ExecutionQueueInfoStatus.Finished);

            // NotifyError arguments are the request id as a string, then the message; each request
            // gets its own refusal text.
            var errors = db.Clients.Of("NotifyError").ToList();
            Assert.Contains(errors, e => (string)e[0] == request.ScenarioExecutionRequestId.ToString() && ((string)e[1]).Contains("Unable to checkout licenses"));
            Assert.Contains(errors, e => (string)e[0] == noLicence.ScenarioExecutionRequestId.ToString() && ((string)e[1]).Contains("License not found"));
            Assert.Contains(db.Clients.Of("NotifyLicenseFinished"), a => (Guid)a[0] == request.ScenarioExecutionRequestId);
            // No run of the refused request was started.
            Assert.All(db.Requests().GetExecutionRequestStatus(request.ScenarioExecutionRequestId), r => Assert.Equal(RunStatus.NotStarted, r.Status));
            // The first delete removes the queue row and returns true; the second finds nothing
            // and returns false.
            Assert.True(db.Requests().DeleteWorkFromQueue(request.ScenarioExecutionRequestId));
            Assert.False(db.Requests().DeleteWorkFromQueue(request.ScenarioExecutionRequestId));
        }

        [Fact]
        public void TierRulesMapSimulatorCountsToLicenceTiers()
        {
            using var db = new TestDatabase();
            var execution = db.Execution();
            // Pairs of (simulator count, expected tier) at each boundary. Counts 0 to 4 give tier
            // 1, 5 to 8 give 2, 9 to 64 give 3, and 65 to 128 give 4. For example, 64 simulators
            // is tier 3, 65 is tier 4 and 129 is tier 5.
            var bounds = new[] { (0, 1), (4, 1), (5, 2), (8, 2), (9, 3), (64, 3), (65, 4), (128, 4), (129, 5) };
            Assert.Equal(bounds.Select(b => b.Item2), bounds.Select(b => execution.ApplyTierRules(b.Item1)));
        }

        [Fact]
        public void SingleRunSimulatorsRunPendingRunsAndSaveTheirValues()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            // Four runs with feed temperatures 30, 40, 50 and 60. The assertions below rely on
            // RunId order matching this value order.
            var request = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30", "40", "50", "60");
            var runs = request.Runs.OrderBy(r => r.RunId).ToList();
            // The variable to extract is of an object two levels below the flowsheet.
            var tray = db.NewWrapper().Repository<VariableDefinition>().GetFirstOrDefault(v => v.Identifier == TrayTemperature);
            db.Requests().StoreVariablesToExtract(simCase.SimulationCaseId, new[] { new VariablesToExtract { ScenarioExecutionRequestId = request.ScenarioExecutionRequestId, VariableDefinitionId = tray.VariableDefinitionId } });
            using (var context = db.NewContext())
            {
                // A variable the case file does not hold fails the run that sets it.
                var feed = context.Rows<SimulationObject>().Single(o => o.Name == "Feed");
                // Run 2 (feed 50) also gets a Viscosity value. The case file has no such variable,
                // so that run is expected to fail.
                var viscosity = new VariableDefinition { Name = "Viscosity", Identifier = "plant.Main.Streams.Feed.Viscosity", SimulationObjectId = feed.SimulationObjectId };
                context.Add(viscosity);
                context.Add(new VariableValue { RunId = runs[2].RunId, VariableDefinition = viscosity, Value = "1" });
                // Run 3 is marked Completed in advance. It is expected to stay Completed and to
                // keep only its single input value.
                context.Rows<Run>().Single(r => r.RunId == runs[3].RunId).Status = RunStatus.Completed;
                context.SaveChanges();
            }
            var offline = db.Offline();
            db.Execution(offline);

            // Run is called synchronously with two simulators, so every check below sees the
            // finished work.
            Manager(db, offline, request.ScenarioExecutionRequestId, 2).Run();

            using var check = db.NewContext();
            var saved = check.Rows<Run>().OrderBy(r => r.RunId).ToList();
            // Run 3 keeps its preset Completed status and run 2 fails on Viscosity.
            Assert.Equal(new[] { RunStatus.Completed, RunStatus.Completed, RunStatus.Failed, RunStatus.Completed }, saved.Select(r => r.Status));
            var definitions = check.Rows<VariableDefinition>().ToDictionary(v => v.VariableDefinitionId, v => v.Identifier);
            foreach (var (run, input) in new[] { (saved[0], "30"), (saved[1], "40") })
            {
                var values = check.Rows<VariableValue>().Where(v => v.RunId == run.RunId).ToList();
                // Each run has two values: the feed temperature it was given and the extracted
                // tray temperature, which is "80" for both inputs.
                Assert.Equal(2, values.Count);
                Assert.Equal(input, values.Single(v => definitions[v.VariableDefinitionId] == FeedTemperature).Value);
                Assert.Equal("80", values.Single(v => definitions[v.VariableDefinitionId] == TrayTemperature).Value);
                Assert.True(run.isConverged);
                // The run's generated case file must contain its input value.
                Assert.Contains(input, File.ReadAllText(run.GeneratedFileName));
            }
            // The preset run gains no extracted value.
            Assert.Equal(1, check.Rows<VariableValue>().Count(v => v.RunId == saved[3].RunId));
            Assert.Contains(check.Rows<TimeLog>(), l => l.RunId == saved[2].RunId && l.Error != null && l.Error.Contains("Viscosity"));
            Assert.Contains(db.Clients.Of("NotifyRunEnded"), a => (string)a[1] == "Scenario Execution finished");
            Assert.NotEmpty(db.Clients.Of("NotifyTotalBeginning"));

            // A save whose values name an unknown definition fails its runs and logs why.
            var failedSave = new CompiledResults { RunIds = { saved[0].RunId }, VariableValues = { new VariableValue { RunId = saved[0].RunId, VariableDefinitionId = Guid.NewGuid(), Value = "1" } } };
            new BatchConsumer(request.ScenarioExecutionRequestId, new Diagnostics(request.ScenarioExecutionRequestId, db.Hub, db.Mapper, db.Config), offline).Save(failedSave);
            using var afterSave = db.NewContext();
            Assert.Equal(RunStatus.Failed, afterSave.Rows<Run>().Single(r => r.RunId == saved[0].RunId).Status);
            // The expected error text ends with the ids of the runs in the failed save.
            Assert.Contains(afterSave.Rows<TimeLog>(), l => l.Error == $"Exception while saving to database the runs: {saved[0].RunId}");
        }

        [Fact]
        public void BatchSimulatorsRunWorkloadsAndSaveTheVariablesToExtract()
        {
            using var db = new TestDatabase();
            var batchCase = Path.Combine(CaseTests.TempFolder(), "plant.bkp");
            var json = JObject.Parse(File.ReadAllText(CaseTests.Plant));
            // Limits each batch to two runs, so the five runs below span more than one batch.
            json["MaxRunsPerBatch"] = 2;
            File.WriteAllText(batchCase, json.ToString());
            var simCase = db.ExtractCase(batchCase);
            // The .bkp copy is extracted as an "Aspen Plus" case.
            Assert.Equal("Aspen Plus", simCase.CaseType);
            var request = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "11", "12", "13", "14", "15");
            var product = db.NewWrapper().Repository<VariableDefinition>().GetFirstOrDefault(v => v.Identifier == "plant.Main.Streams.Product.Temperature");
            db.Requests().StoreVariablesToExtract(simCase.SimulationCaseId, new[] { new VariablesToExtract { ScenarioExecutionRequestId = request.ScenarioExecutionRequestId, VariableDefinitionId = product.VariableDefinitionId } });
            var offline = db.Offline();
            db.Execution(offline);

            Manager(db, offline, request.ScenarioExecutionRequestId, 2).Run();

            using var check = db.NewContext();
            Assert.All(check.Rows<Run>().ToList(), r => Assert.Equal(RunStatus.Completed, r.Status));
            var extracted = check.Rows<VariableValue>().Where(v => v.VariableDefinitionId == product.VariableDefinitionId).ToList();
            Assert.Equal(5, extracted.Count);
            Assert.All(extracted, v => Assert.Equal("120", v.Value));
            // Ten values in total: five feed inputs plus five extracted product temperatures of
            // "120".
            Assert.Equal(10, check.Rows<VariableValue>().Count());
        }

        [Fact]
        public async Task StopCancelsQueuedAndRunningRequests()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            var waiting = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30");
            var queued = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30");
            var last = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30");
            var execution = db.Execution();

            // More simulators than threads: the consumer waits on it, with the others queued behind.
            execution.AddToExecutionQueue(Queue(db, waiting, Environment.ProcessorCount + 1), 1);
            execution.AddToExecutionQueue(Queue(db, queued, 1), 1);
            // Both are stopped while waiting, before their licence is checked out, and both must
            // end Stopped.
            execution.Stop(queued.ScenarioExecutionRequestId);
            execution.Stop(waiting.ScenarioExecutionRequestId);
            // A request queued after the stops must still run to Finished, so stopping does not
            // block the queue.
            execution.AddToExecutionQueue(Queue(db, last, 1), 1);
            WaitUntil(() => QueueStatus(db, last.ScenarioExecutionRequestId) == ExecutionQueueInfoStatus.Finished);
            Assert.Equal(ExecutionQueueInfoStatus.Stopped, QueueStatus(db, queued.ScenarioExecutionRequestId));
            Assert.Equal(ExecutionQueueInfoStatus.Stopped, QueueStatus(db, waiting.ScenarioExecutionRequestId));
            // Only the last request reaches licence checkout.
            Assert.DoesNotContain(db.Clients.Of("NotifyLicenseCheckout"), a => (Guid)a[0] != last.ScenarioExecutionRequestId);

            // Stopped while its case is loading (the table is locked): once loaded, its manager is
            // removed and it stays Stopped.
            var loadingInfo = Queue(db, db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30"), 1);
            // The access-exclusive lock holds back every other reader of SimulationCases until the
            // transaction ends, keeping the request stuck in case loading.
            using (var locker = new Npgsql.NpgsqlConnection(RepositoryContext.ToNpgsqlConnectionString(db.ConnectionString)))
            {
                locker.Open();
                using var transaction = locker.BeginTransaction();
                new Npgsql.NpgsqlCommand("LOCK TABLE \"SimulationCases\" IN ACCESS EXCLUSIVE MODE", locker, transaction).ExecuteNonQuery();
                execution.AddToExecutionQueue(loadingInfo, 1);
                // Stop is sent only once the request counts as a parallel execution, that is,
                // while it is loading.
                WaitUntil(() => execution.CurrentNumberOfParallelExecutions == 1);
                execution.Stop(loadingInfo.ScenarioExecutionRequestId);
            }
            // Leaving the using block disposes the transaction and releases the lock. The stopped
            // load then completes and drops out of the count and the manager list.
            WaitUntil(() => execution.CurrentNumberOfParallelExecutions == 0);
            Assert.Empty(execution.ActiveSimulatorManagers);
            Assert.Equal(ExecutionQueueInfoStatus.Stopped, QueueStatus(db, loadingInfo.ScenarioExecutionRequestId));
            Assert.DoesNotContain(db.Clients.Of("NotifyError"), e => (string)e[0] == loadingInfo.ScenarioExecutionRequestId.ToString());

            // 200 runs on one simulator, so the stop arrives while most runs are still pending.
            var running = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, Enumerable.Range(0, 200).Select(i => i.ToString()).ToArray());
            var offline = db.Offline();
            db.Execution(offline);
            var manager = Manager(db, offline, running.ScenarioExecutionRequestId, 1);
            var run = Task.Run(() => manager.Run());
            WaitUntil(() => db.Requests().GetExecutionRequestStatus(running.ScenarioExecutionRequestId).Any(r => r.Status == RunStatus.Completed));
            manager.Stop();
            // WaitAsync throws a TimeoutException if Run has not returned within 60 seconds.
            await run.WaitAsync(TimeSpan.FromSeconds(60));

            var statuses = db.Requests().GetExecutionRequestStatus(running.ScenarioExecutionRequestId).Select(r => r.Status).ToList();
            Assert.True(manager.HasBeenStopped);
            // No run is left Running. Finished runs stay Completed and the rest remain NotStarted.
            Assert.DoesNotContain(RunStatus.Running, statuses);
            Assert.Contains(RunStatus.Completed, statuses);
            Assert.Contains(RunStatus.NotStarted, statuses);
            Assert.Contains(db.Clients.Of("NotifyStop"), a => (Guid)a[0] == running.ScenarioExecutionRequestId);
            // The cancelled runs still let the results consumer finish.
            using var logs = db.NewContext();
            Assert.Contains(logs.Rows<TimeLog>(), l => l.ScenarioExecutionRequestId == running.ScenarioExecutionRequestId && l.Name == "ConsumeExtractedSimulationResults");
        }

        [Fact]
        public void SavedQueueIsReloadedAtStartWhenAsked()
        {
            // The saved request's queue row is written before the execution service is created and
            // is never passed to AddToExecutionQueue. Built from "Yes", the service must still run
            // it to Finished alongside the request added afterwards.
            using var db = new TestDatabase("Yes");
            var simCase = db.ExtractCase(CaseTests.Plant);
            var saved = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30");
            var added = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30");
            Queue(db, saved, 1);

            var execution = db.Execution();
            execution.AddToExecutionQueue(Queue(db, added, 1), 1);
            WaitUntil(() => QueueStatus(db, saved.ScenarioExecutionRequestId) == ExecutionQueueInfoStatus.Finished
                && QueueStatus(db, added.ScenarioExecutionRequestId) == ExecutionQueueInfoStatus.Finished);
        }

        [Fact]
        public void QueueInformationReportsRecordsAndParallelCapacity()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            var first = Queue(db, db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30"), 1);
            var second = Queue(db, db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30"), 2);
            // Marking the second row Running leaves only the first one Queued.
            db.Offline().UpdateExecutionInfo(second.ScenarioExecutionRequestId, ExecutionQueueInfoStatus.Running);
            var info = new QueueInformationService(db.NewWrapper(), db.Mapper, db.Execution());

            Assert.Equal(2, info.GetSingleExecutionInfo(second.ScenarioExecutionRequestId).MaxNumberOfSimulators);
            // An unknown request id yields null rather than an exception.
            Assert.Null(info.GetSingleExecutionInfo(Guid.NewGuid()));
            Assert.Equal(first.ScenarioExecutionRequestId, Assert.Single(info.GetExecutionsInformation(ExecutionQueueInfoStatus.Queued)).ScenarioExecutionRequestId);
            var parallelism = info.GetParallelismInfo();
            // Maximum parallelism equals the processor count, and nothing is executing, so the
            // current count is 0.
            Assert.Equal(Environment.ProcessorCount, parallelism.MaxDegreeParallelism);
            Assert.Equal(0, parallelism.CurrentNumberParallelismExecutions);
        }
    }
}
