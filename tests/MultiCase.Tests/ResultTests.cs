/*
 * Tests ScenarioExecutionResultService reading a request's values, first from the live database
 * and then from an archive database named by a RequestArchivedDate row. Both tests build the same
 * request through RunRequest: two runs, the first Completed and the second Failed, each holding
 * its own input value. The archive test also exports the case and reads the zip's JSON, to check
 * that the archived values are exported.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BelneLia.MultiCase.BusinessLogic;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace BelneLia.MultiCase.Tests
{
    // Exports write ExportedFiles/plant.zip, so the classes that export do not run at the same time.
    [Collection("ExportedFiles")]
    public class ResultTests
    {
        private const string FeedTemperature = "plant.Main.Streams.Feed.Temperature";

        /// <summary>
        /// A request whose first run Completed and second Failed, each holding its input value.
        /// </summary>
        private static (ScenarioExecutionRequest, Guid) RunRequest(TestDatabase db)
        {
            var simCase = db.ExtractCase(CaseTests.Plant);
            var request = db.CreateRequest(simCase.SimulationCaseId, FeedTemperature, "30", "40");
            var runs = request.Runs.OrderBy(r => r.RunId).ToList();
            // Statuses are set through OfflineResultsSavingService, not by editing rows, and each
            // call gets a new service instance.
            db.Offline().UpdateRunStatus(runs[0].RunId, RunStatus.Completed, runs[0]);
            db.Offline().UpdateRunStatus(runs[1].RunId, RunStatus.Failed, runs[1]);
            // The second item returned is the id of the feed temperature definition, looked up by
            // its full identifier.
            var feedTemperature = db.NewWrapper().Repository<VariableDefinition>().GetFirstOrDefault(v => v.Identifier == FeedTemperature).VariableDefinitionId;
            return (request, feedTemperature);
        }

        /// <summary>
        /// A new service on a new wrapper for each call, so every read goes through its own
        /// context.
        /// </summary>
        private ScenarioExecutionResultService Results(TestDatabase db) =>
            new ScenarioExecutionResultService(db.NewWrapper(), NullLogger<ScenarioExecutionResultService>.Instance, db.Utilities);

        [Fact]
        public void ResultsGiveValuesOfCompletedRunsDefinitionsByPathAndRuns()
        {
            using var db = new TestDatabase();
            var (request, feedTemperature) = RunRequest(db);
            var id = request.ScenarioExecutionRequestId;
            var results = Results(db);

            // Only the Completed run's value, "30", comes back; the Failed run's "40" is left out.
            Assert.Equal("30", Assert.Single(results.GetVariableValues(new() { feedTemperature }, id)).Value);
            // Independent definitions named like the path's variable: the feed's and the tray's.
            Assert.Equal(2, results.GetVariableDefinition(new() { FeedTemperature }, id).Count());
            Assert.Contains(feedTemperature, results.GetVariableDefinitionIds(new() { FeedTemperature }, id));
            // A path naming no variable gives an empty result, not an error.
            Assert.Empty(results.GetVariableDefinitionIds(new() { "plant.Main.UnitOps.Heater.Nothing" }, id));
            var runs = results.GetRunsResults(id);
            Assert.Equal(2, runs.Count);
            // GetRunsResults returns both runs, whatever their status, each with its single value.
            Assert.All(runs, r => Assert.Single(r.VariableValues));
            var failed = runs.Single(r => r.Status == RunStatus.Failed);
            // GetVariablesByRun reads the values of the run it is given, even a Failed one.
            Assert.Equal("40", Assert.Single(results.GetVariablesByRun(new() { feedTemperature }, failed)).Value);
            // With no RequestArchivedDate row the request has no archive, so the result is null.
            Assert.Null(results.RequestArchievedDBIdentifier(id));
        }

        [Fact]
        public void ArchivedResultsAreReadAndExportedFromTheArchiveDatabase()
        {
            using var db = new TestDatabase();
            var (request, feedTemperature) = RunRequest(db);
            var id = request.ScenarioExecutionRequestId;
            var archiveId = Guid.NewGuid();
            // The archive's catalog is the test catalog followed by the archive id in "N" format,
            // 32 hex digits without hyphens.
            var archiveConnection = db.Utilities.ArchivedDbConnectionString(archiveId);
            Assert.Contains(db.Catalog + archiveId.ToString("N"), archiveConnection);

            // The archive holds the case and the request with its values; the live database keeps
            // the request without values, and the record naming the archive.
            using (var live = db.NewContext())
            using (var archive = new RepositoryContext(archiveConnection))
            {
                // Creates the archive database and its schema.
                archive.Database.EnsureCreated();
                // AsNoTracking detaches the graph read from the live context, so the archive
                // context inserts it as new rows with the same keys.
                archive.Add(live.Rows<SimulationCase>().AsNoTracking().Include(c => c.SimulationObjects).ThenInclude(o => o.VariableDefinitions).Single());
                archive.Add(live.Rows<ScenarioExecutionRequest>().AsNoTracking().Include(r => r.Runs).ThenInclude(r => r.VariableValues).Single());
                archive.SaveChanges();
                // With the values gone from the live database, any value read afterwards must come
                // from the archive.
                live.RemoveRange(live.Rows<VariableValue>());
                // This row is what tells the services which archive holds the request.
                live.Add(new RequestArchivedDate { ScenarioExecutionRequestId = id, ArchivedDBIdentifier = archiveId, ArchivedDate = DateTime.Today });
                live.SaveChanges();
            }

            try
            {
                var results = Results(db);
                // The result service and UtilitiesService must both resolve the same archive id.
                Assert.Equal(archiveId, results.RequestArchievedDBIdentifier(id));
                Assert.Equal(archiveId, db.Utilities.RequestArchievedDBIdentifier(id));
                Assert.Equal("30", Assert.Single(results.GetVariableValues(new() { feedTemperature }, id)).Value);
                // Run statuses still come from the live database, which kept the runs.
                Assert.Equal(2, db.Requests().getExecutionRequestRunStatus(id).Runs.Count);

                // ExportSimulationCase returns the path of the zip it wrote.
                var zip = db.Extraction().ExportSimulationCase(new SimulationCaseExportRequestDTO
                {
                    SimulationCaseId = request.SimulationCaseId,
                    ScenariosToExportId = new[] { id }
                });
                using var exported = ZipFile.OpenRead(zip);
                using var reader = new StreamReader(exported.GetEntry("plant.json").Open());
                // The exported JSON nests the requests under
                // SimulationCase.ScenarioExecutionRequests, and only one was exported.
                var scenario = JObject.Parse(reader.ReadToEnd())["SimulationCase"]["ScenarioExecutionRequests"].Single();
                // Both runs' values, including the Failed run's, come from the archive: two in
                // all.
                Assert.Equal(2, scenario["Runs"].SelectMany(r => r["VariableValues"]).Count());
            }
            finally
            {
                // The archive is not the TestDatabase's own catalog, so Dispose would not drop it.
                // It is dropped here even when an assertion fails.
                TestDatabase.Drop(db.Catalog + archiveId.ToString("N"));
            }
        }
    }
}
