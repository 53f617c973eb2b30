/*
 * Round-trips a simulation case through export and import. Export builds a case with one two-run
 * request, a variable to extract and a queue row, then exports it to a zip. Package wraps that
 * zip, the base case file and a line mapping the old scenario id to a new one into an import
 * package. The tests check the JSON inside the export, the one-time byte handover, exporting
 * selected scenarios, and the error for an unknown case. They then import into a fresh database
 * twice and check that the second import only adds scenarios, and that a file which is not a zip
 * is rejected.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BelneLia.MultiCase.BusinessLogic;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using Newtonsoft.Json.Linq;

namespace BelneLia.MultiCase.Tests
{
    // Exports write ExportedFiles/plant.zip, so the classes that export do not run at the same time.
    [Collection("ExportedFiles")]
    public class ExportImportTests
    {
        /// <summary>
        /// A case with a request of two runs (one Completed), a variable to extract and a queue
        /// info, exported to a zip.
        /// </summary>
        private static (SimulationCase, ScenarioExecutionRequest, string) Export(TestDatabase db)
        {
            var simCase = db.ExtractCase(CaseTests.Plant);
            var request = db.CreateRequest(simCase.SimulationCaseId, "plant.Main.Streams.Feed.Temperature", "30", "40");
            var product = db.NewWrapper().Repository<VariableDefinition>().GetFirstOrDefault(v => v.Identifier == "plant.Main.Streams.Product.Temperature");
            db.Requests().StoreVariablesToExtract(simCase.SimulationCaseId, new[] { new VariablesToExtract { ScenarioExecutionRequestId = request.ScenarioExecutionRequestId, VariableDefinitionId = product.VariableDefinitionId } });
            // Only the first run becomes Completed; the second stays NotStarted, and the import
            // test expects both statuses back.
            db.Offline().UpdateRunStatus(request.Runs.First().RunId, RunStatus.Completed, new Run());
            // The queue row carries 2 simulators, which later appears as MaxNumberOfSimulators in
            // the export and after import.
            db.Requests().SaveExecutionInfoToDB(request, 2);
            var zip = db.Extraction().ExportSimulationCase(new SimulationCaseExportRequestDTO { SimulationCaseId = simCase.SimulationCaseId });
            return (simCase, request, zip);
        }

        /// <summary>
        /// The import package: BaseCases/ with the case file, CaseContents/ with the export zip
        /// and the map of scenario ids.
        /// </summary>
        private static string Package(string exportZip, Guid oldId, Guid newId)
        {
            var package = Path.Combine(CaseTests.TempFolder(), "package.zip");
            using var archive = ZipFile.Open(package, ZipArchiveMode.Create);
            archive.CreateEntryFromFile(CaseTests.Plant, "BaseCases/plant.hsc");
            archive.CreateEntryFromFile(exportZip, "CaseContents/" + Path.GetFileName(exportZip));
            // A single "old,new" line, so the imported scenario takes newId in place of the
            // exported id.
            using (var map = new StreamWriter(archive.CreateEntry("CaseContents/scenarios.txt").Open()))
                map.Write($"{oldId},{newId}");
            return package;
        }

        [Fact]
        public void ExportWritesTheCaseWithItsScenariosAndHandsTheBytesOverOnce()
        {
            using var db = new TestDatabase();
            var (simCase, request, zip) = Export(db);
            // The zip is named after the case file, as plant.zip.
            Assert.Equal("plant.zip", Path.GetFileName(zip));

            JObject json;
            using (var archive = ZipFile.OpenRead(zip))
            using (var reader = new StreamReader(archive.GetEntry("plant.json").Open()))
                json = JObject.Parse(reader.ReadToEnd());
            Assert.Equal(simCase.SimulationCaseId, (Guid)json["SimulationCase"]["SimulationCaseId"]);
            Assert.Equal(6, ((JArray)json["SimulationCase"]["SimulationObjects"]).Count);
            var scenario = json["SimulationCase"]["ScenarioExecutionRequests"].Single();
            Assert.Equal(request.ScenarioExecutionRequestId, (Guid)scenario["ScenarioExecutionRequestId"]);
            // Two values in all, one feed input for each of the two runs.
            Assert.Equal(2, scenario["Runs"].SelectMany(r => r["VariableValues"]).Count());
            Assert.Single(scenario["VariablesToExtract"]);
            Assert.Equal(6, ((JArray)json["SimulationObjectsConnectivity"]).Count);
            Assert.Equal(2, (int)json["ExecutionQueueInfos"].Single()["MaxNumberOfSimulators"]);

            // GetBytesFile returns the file name and its bytes, then deletes the zip, so the bytes
            // can be taken only once.
            var (fileName, bytes) = db.Extraction().GetBytesFile(zip);
            Assert.Equal("plant.zip", fileName);
            Assert.NotEmpty(bytes);
            Assert.False(File.Exists(zip));
            // A selection exports only the selected scenarios.
            db.CreateRequest(simCase.SimulationCaseId, "plant.Main.Streams.Feed.Temperature", "50");
            var selected = db.Extraction().ExportSimulationCase(new SimulationCaseExportRequestDTO { SimulationCaseId = simCase.SimulationCaseId, ScenariosToExportId = new[] { request.ScenarioExecutionRequestId } });
            using (var archive = ZipFile.OpenRead(selected))
            using (var reader = new StreamReader(archive.GetEntry("plant.json").Open()))
                Assert.Equal(request.ScenarioExecutionRequestId, (Guid)JObject.Parse(reader.ReadToEnd())["SimulationCase"]["ScenarioExecutionRequests"].Single()["ScenarioExecutionRequestId"]);
            // An unknown case id is rejected with a BusinessLogicException.
            var error = Assert.Throws<BusinessLogicException>(() =>
                db.Extraction().ExportSimulationCase(new SimulationCaseExportRequestDTO { SimulationCaseId = Guid.NewGuid() }));
            Assert.Contains("does not exist", error.Message);
        }

        [Fact]
        public void ImportRestoresTheCaseAndAddsOnlyScenariosToAnExistingCase()
        {
            using var source = new TestDatabase();
            var (simCase, request, zip) = Export(source);
            // The import goes into a separate, empty database.
            using var db = new TestDatabase();
            var firstId = Guid.NewGuid();
            var secondId = Guid.NewGuid();

            // The first import reports success and returns the exported case's original id.
            var (success, caseId) = db.Extraction().ImportSimulationCase(TestDatabase.Upload(Package(zip, request.ScenarioExecutionRequestId, firstId)));
            Assert.True(success);
            Assert.Equal(simCase.SimulationCaseId.ToString(), caseId);
            // The second import uses the same case with a different mapped id. The case itself is
            // not duplicated; only a scenario is added.
            db.Extraction().ImportSimulationCase(TestDatabase.Upload(Package(zip, request.ScenarioExecutionRequestId, secondId)));

            using var context = db.NewContext();
            var imported = context.Rows<SimulationCase>().Single();
            Assert.Equal("plant.hsc", Path.GetFileName(imported.BaseCaseFilePath));
            var objects = context.Rows<SimulationObject>().ToList();
            Assert.Equal(6, objects.Count);
            // The nested parent link survives import: Tray still points at Column.
            Assert.Equal(objects.Single(o => o.Name == "Column").SimulationObjectId, objects.Single(o => o.Name == "Tray").ParentId);
            Assert.Equal(9, context.Rows<VariableDefinition>().Count());
            Assert.Equal(6, context.Rows<SimulationObjectsConnectivity>().Count());
            // Both imported scenarios carry the mapped ids, not the exported one.
            Assert.Equal(new[] { firstId, secondId }.OrderBy(i => i), context.Rows<ScenarioExecutionRequest>().Select(r => r.ScenarioExecutionRequestId).OrderBy(i => i));
            foreach (var id in new[] { firstId, secondId })
            {
                var runs = context.Rows<Run>().Where(r => r.ScenarioExecutionRequestId == id).ToList();
                Assert.Equal(new[] { RunStatus.NotStarted, RunStatus.Completed }, runs.Select(r => r.Status).OrderBy(s => s));
                Assert.Equal(2, context.Rows<VariableValue>().Count(v => v.Run.ScenarioExecutionRequestId == id && v.Value != null));
                Assert.Single(context.Rows<VariablesToExtract>().Where(v => v.ScenarioExecutionRequestId == id));
                Assert.Equal(2, context.Rows<ExecutionQueueInfo>().Single(q => q.ScenarioExecutionRequestId == id).MaxNumberOfSimulators);
            }

            // A plain text file at the package path, which the import must refuse.
            var notZip = Path.Combine(CaseTests.TempFolder(), "package.zip");
            File.WriteAllText(notZip, "not a zip");
            var error = Assert.Throws<BusinessLogicException>(() => db.Extraction().ImportSimulationCase(TestDatabase.Upload(notZip)));
            Assert.Contains("imort failed", error.Message);
        }
    }
}
