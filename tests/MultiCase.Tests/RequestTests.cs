/*
 * Exercises ScenarioExecutionRequestService against a database of its own per test. Each test
 * extracts the plant case through TestDatabase, saves a request whose runs set the feed
 * temperature, and then reads the request back through the service. The tests cover the stored
 * variables to extract, reading and deleting a request with its runs and logs, the run summary
 * with its rate and completion estimate, and the free-space check. Disposing each TestDatabase
 * drops its database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;

namespace BelneLia.MultiCase.Tests
{
    public class RequestTests
    {
        /// <summary>
        /// Identifier of the feed stream's temperature in the plant case. CreateRequest needs
        /// exactly one definition with this identifier in the case.
        /// </summary>
        private const string FeedTemperature = "plant.Main.Streams.Feed.Temperature";

        [Fact]
        public void VariablesToExtractAreStoredReadAndCheckedAgainstTheCase()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            var request = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30", "40");
            // Takes every definition named Temperature, whatever object it belongs to. One id that
            // no definition has is then appended to them.
            var definitions = db.NewWrapper().Repository<VariableDefinition>().GetMany(v => v.Name == "Temperature").ToList();
            var unknown = Guid.NewGuid();
            var toExtract = definitions.Select(d => d.VariableDefinitionId).Append(unknown)
                .Select(id => new VariablesToExtract { ScenarioExecutionRequestId = request.ScenarioExecutionRequestId, VariableDefinitionId = id })
                .ToList();

            var requests = db.Requests();
            // StoreVariablesToExtract returns the ids it could not match to a definition of the
            // case. Only the unknown id comes back, and only the known ones are stored.
            Assert.Equal(new[] { unknown }, requests.StoreVariablesToExtract(simCase.SimulationCaseId, toExtract));
            Assert.Equal(definitions.Select(d => d.VariableDefinitionId).OrderBy(i => i),
                requests.GetVariablesToExtract(request.ScenarioExecutionRequestId).Select(v => v.VariableDefinitionId).OrderBy(i => i));
            // GetNotFoundVariables keeps the input's order and its duplicates: the unknown id,
            // passed twice, is reported twice, and the known id is dropped.
            Assert.Equal(new[] { unknown, unknown }, requests.GetNotFoundVariables(new[] { unknown, definitions[0].VariableDefinitionId, unknown }));
        }

        [Fact]
        public void RequestIsReadWithItsRunsCaseAndLogsAndDeleted()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            var request = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30", "40");
            var runIds = request.Runs.Select(r => r.RunId).OrderBy(i => i).ToArray();
            // The logger writes TimeLog rows for this request. Passing a run id ties the row to
            // that run.
            var logger = new Diagnostics(request.ScenarioExecutionRequestId, db.Hub, db.Mapper, db.Config).TimeLogger;
            logger.Log("Run", "RunAndExtract", () => 1, runIds[0]);
            // The failing action's log is still stored, with the exception message as its Error,
            // and the exception reaches the caller.
            Assert.Throws<InvalidOperationException>(() =>
                logger.Log("Extract", "RunAndExtract", (TimeLog log) => throw new InvalidOperationException("extraction broke"), runIds[1]));
            // This overload takes no run id, and the callback edits the log before it is stored,
            // so the row is saved as "TOTAL:done".
            logger.Log("TOTAL", log => log.Name += ":done");

            var requests = db.Requests();
            var read = requests.GetScenarioExecutionRequest(request.ScenarioExecutionRequestId);
            Assert.Equal("plant.hsc", read.SimulationCase.CaseName);
            Assert.Equal("Feed", read.Runs.First().VariableValues.Single().VariableDefinition.SimulationObject.Name);
            // The expanded request carries both runs.
            Assert.Equal(2, requests.GetExpandedScenarioExecutionRequest(request.ScenarioExecutionRequestId).Runs.Count);
            Assert.Equal(runIds, requests.GetExecutionRequestStatus(request.ScenarioExecutionRequestId).Select(r => r.RunId).OrderBy(i => i));
            // An unknown request id gives null, not an empty list.
            Assert.Null(requests.GetExecutionRequestStatus(Guid.NewGuid()));
            Assert.Equal(2, requests.getExecutionRequestRunStatus(request.ScenarioExecutionRequestId).Runs.Count);
            Assert.Equal(simCase.SimulationCaseId, requests.GetSimulationCase(request.ScenarioExecutionRequestId).SimulationCaseId);

            var logs = requests.GetScenarioExecutionRequestLogs(request.ScenarioExecutionRequestId).ToList();
            // Compared after sorting by name, because the order the logs come back in is not
            // asserted.
            Assert.Equal(new[] { "Extract", "Run", "TOTAL:done" }, logs.Select(l => l.Name).OrderBy(n => n));
            Assert.Equal("extraction broke", logs.Single(l => l.Name == "Extract").Error);
            Assert.Null(logs.Single(l => l.Name == "Run").Error);
            Assert.All(logs, l => Assert.True(l.ElapsedTime >= TimeSpan.Zero));
            var grouped = requests.GetGroupedScenarioExecutionRequestLogs(request.ScenarioExecutionRequestId).ToList();
            // Only logs with a run form groups, keyed by run id in ascending order. The TOTAL log
            // has no run, so it yields no null key.
            Assert.Equal(runIds.Cast<int?>(), grouped.Select(g => g.Key));

            requests.DeleteScenario(request.ScenarioExecutionRequestId);
            // Deleting an id that has no request must not throw.
            requests.DeleteScenario(Guid.NewGuid());
            using var context = db.NewContext();
            // Deleting the request removed its runs as well.
            Assert.Empty(context.Rows<Run>());
            Assert.Empty(context.Rows<ScenarioExecutionRequest>());
        }

        [Fact]
        public void RunSummaryCountsRunsAndEstimatesCompletionFromSucceededRuns()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            // Five values, so five runs.
            var request = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "1", "2", "3", "4", "5");
            var id = request.ScenarioExecutionRequestId;
            var offline = db.Offline();
            var execution = db.Execution(offline);

            // With no logs and no run finished, all five runs count as not processed and both time
            // figures read "Unknown".
            var unknown = db.Requests().GetRunResults(id, db.Mapper, execution);
            Assert.Equal(5, unknown.NumberOfNotProcessedRuns);
            Assert.Equal("Unknown", unknown.EstimatedTimeOfCompletion);
            Assert.Equal("Unknown", unknown.RunRate);

            var runs = request.Runs.OrderBy(r => r.RunId).ToList();
            // One status per run, in RunId order. The two Completed runs count as processed,
            // Running as active, Preempted as stopped and NotStarted as not processed.
            var statuses = new[] { RunStatus.Completed, RunStatus.Completed, RunStatus.Running, RunStatus.Preempted, RunStatus.NotStarted };
            using (var context = db.NewContext())
            {
                // Each run's outer log is stored before its solve log, though saved after it.
                for (int i = 0; i < runs.Count; i++)
                {
                    var run = context.Rows<Run>().Single(r => r.RunId == runs[i].RunId);
                    run.Status = statuses[i];
                    context.Add(new TimeLog { TimeLogId = 200 + i, ScenarioExecutionRequestId = id, RunId = run.RunId, Name = "RunAndExtractSimulationResults", ElapsedTime = TimeSpan.FromSeconds(100) });
                    context.SaveChanges();
                    context.Add(new TimeLog { TimeLogId = 100 + i, ScenarioExecutionRequestId = id, RunId = run.RunId, Name = "Run", ElapsedTime = TimeSpan.FromSeconds(10) });
                    context.SaveChanges();
                }
                // Together with the 10 s Run logs of the two Completed runs, this 20 s log makes
                // up the 40 s behind the expected rate.
                context.Add(new TimeLog { TimeLogId = 300, ScenarioExecutionRequestId = id, RunId = runs[0].RunId, Name = "SavingResults", ElapsedTime = TimeSpan.FromSeconds(20) });
                context.SaveChanges();
            }
            // Each run's group starts with its Run log, even though the outer log was saved first.
            Assert.All(db.Requests().GetGroupedScenarioExecutionRequestLogs(id), g => Assert.Equal("Run", g.First().Name));

            // The request service's summary and OfflineResultsSavingService's status for the same
            // request must agree on every figure.
            foreach (var results in new[] { db.Requests().GetRunResults(id, db.Mapper, execution), offline.GetExecutionRequestStatus(id) })
            {
                Assert.Equal(id, results.ScenarioExecutionRequestId);
                Assert.Equal(2, results.NumberOfProcessedRuns);
                Assert.Equal(1, results.ActiveRuns);
                Assert.Equal(1, results.NumberOfStoppedRuns);
                Assert.Equal(1, results.NumberOfNotProcessedRuns);
                // 40 s over 2 succeeded runs on 1 simulator: 20 s a run, 3 runs remaining.
                Assert.Equal("00:00:20", results.RunRate);
                Assert.Equal("00:01:00", results.EstimatedTimeOfCompletion);
            }
        }

        [Fact]
        public void SpaceCheckComparesTheRowsToStoreWithTheFreeSpace()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(CaseTests.Plant);
            var requests = db.Requests();
            // A fresh database holding one case reports a used size between 1 and 1000.
            var usedSize = requests.UsedSize();
            Assert.InRange(usedSize, 1, 1000);
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Repeating the check under a culture that writes a decimal comma shows the size
                // is read independently of the current culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.InRange(requests.UsedSize(), 1, 1000);
            }
            finally
            {
                // Restored so that later code on this thread sees the original culture.
                CultureInfo.CurrentCulture = culture;
            }

            var small = new ScenarioExecutionRequestDTO
            {
                SimulationCaseId = simCase.SimulationCaseId,
                Runs = Enumerable.Range(0, 100).Select(i => new RunDTO()).ToList()
            };
            // 100 runs with no variables to extract fit in the free space.
            Assert.True(requests.CheckAvailableSpaceForRuns(small));
            // 12,000 variables over 10,000 runs is more rows than 10 GB of 90-byte rows holds.
            var large = new ScenarioExecutionRequestDTO
            {
                SimulationCaseId = simCase.SimulationCaseId,
                VariablesToExtract = Enumerable.Range(0, 12000).Select(i => Guid.NewGuid()).ToList(),
                Runs = Enumerable.Range(0, 10000).Select(i => new RunDTO()).ToList()
            };
            Assert.False(requests.CheckAvailableSpaceForRuns(large));
        }
    }
}
