/*
 * Tests case extraction against a sample plant.hsc read from the Data folder under the test base
 * directory. They cover extraction from the file and from a zip of it, rejection of unreadable or
 * unknown files without storing a case, and listing, reading and deleting cases. Each test uses
 * its own TestDatabase and writes scratch files into a fresh temp folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BelneLia.SimulationService.Entities;

namespace BelneLia.MultiCase.Tests
{
    public class CaseTests
    {
        public static string Plant => Path.Combine(AppContext.BaseDirectory, "Data", "plant.hsc");

        public static string TempFolder()
        {
            // A new GUID on each call keeps the folders of separate or repeated tests apart; the
            // folders are not deleted afterwards.
            var folder = Path.Combine(Path.GetTempPath(), "multicase-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ExtractionSavesObjectsDefinitionsAndConnectivityFromCaseFileAndZip()
        {
            using var db = new TestDatabase();
            var simCase = db.ExtractCase(Plant);
            // A .hscz zip that holds the plant case under its plain name. The test expects
            // extraction to record plant.hsc as the base case file.
            var zip = Path.Combine(TempFolder(), "plant.hscz");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntryFromFile(Plant, "plant.hsc");
            var zipped = db.ExtractCase(zip);

            using var context = db.NewContext();
            Assert.Equal("HYSYS", simCase.CaseType);
            Assert.Equal("MULTICASE-DEMO-LICENSE", simCase.SimCaseLicenses);
            var objects = context.Rows<SimulationObject>().Where(o => o.SimulationCaseId == simCase.SimulationCaseId).ToList();
            // Five objects come from the case file, plus the flowsheet Main that extraction adds.
            // Main is the only object with no parent.
            Assert.Equal(new[] { "Column", "Feed", "Heater", "Main", "Product", "Tray" }, objects.Select(o => o.Name).OrderBy(n => n));
            Assert.Null(objects.Single(o => o.Name == "Main").ParentId);
            var tray = objects.Single(o => o.Name == "Tray");
            Assert.Equal(objects.Single(o => o.Name == "Column").SimulationObjectId, tray.ParentId);
            // Identifiers are built from the file name without extension, then the flowsheet, then
            // a category and a name for each object level, so Tray under Column gives
            // plant.Main.UnitOps.Column.UnitOps.Tray.
            Assert.Equal(tray.SimulationObjectId, context.Rows<VariableDefinition>()
                .Single(v => v.Identifier == "plant.Main.UnitOps.Column.UnitOps.Tray.Temperature" && v.SimulationObject.SimulationCaseId == simCase.SimulationCaseId).SimulationObjectId);
            Assert.Equal(9, context.Rows<VariableDefinition>().Count(v => v.SimulationObject.SimulationCaseId == simCase.SimulationCaseId));
            // Extraction stores each connection once per direction, so six rows mean the plant has
            // three connections.
            Assert.Equal(6, context.Rows<SimulationObjectsConnectivity>().Count(c => c.SimulationCaseId == simCase.SimulationCaseId));

            Assert.Equal("plant.hsc", Path.GetFileName(zipped.BaseCaseFilePath));
            // The zipped case has the same definition count as the plain file, so it is extracted
            // in full as a separate case.
            Assert.Equal(9, context.Rows<VariableDefinition>().Count(v => v.SimulationObject.SimulationCaseId == zipped.SimulationCaseId));
        }

        [Fact]
        public void ExtractionFailsWithAMessageOnAFileNoSimulatorOpens()
        {
            using var db = new TestDatabase();
            var folder = TempFolder();
            // broken.hsc has an extension the factory accepts but content that is not a case,
            // while notes.txt has an extension no simulator opens; together they cover both ways
            // of failing.
            File.WriteAllText(Path.Combine(folder, "broken.hsc"), "this is not a case");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "{}");

            foreach (var file in new[] { "broken.hsc", "notes.txt" })
            {
                var result = db.Extraction().ExtractSimulationCaseStructure(TestDatabase.Upload(Path.Combine(folder, file)));
                Assert.False(result.Success);
                Assert.False(string.IsNullOrWhiteSpace(result.Error));
            }
            // Neither failed extraction may leave a case behind.
            Assert.Empty(db.Extraction().GetAllCases());
        }

        [Fact]
        public void CasesAreListedReadAndDeletedWithTheirRequests()
        {
            using var db = new TestDatabase();
            var kept = db.ExtractCase(Plant);
            var deleted = db.ExtractCase(Plant);
            // Only the case to be deleted gets a request, so the checks below show that deleting a
            // case also removes its request and its variable values.
            var request = db.CreateRequest(deleted.SimulationCaseId, "plant.Main.Streams.Feed.Temperature", "30");

            var extraction = db.Extraction();
            Assert.Equal(2, extraction.GetAllCases().Count);
            Assert.Equal("plant.hsc", extraction.GetCase(kept.SimulationCaseId).CaseName);
            extraction.DeleteSimulationCase(deleted.SimulationCaseId);
            // Deleting an unknown id must not throw.
            extraction.DeleteSimulationCase(Guid.NewGuid());

            using var context = db.NewContext();
            Assert.Equal(kept.SimulationCaseId, Assert.Single(context.Rows<SimulationCase>()).SimulationCaseId);
            Assert.Empty(context.Rows<ScenarioExecutionRequest>().Where(r => r.ScenarioExecutionRequestId == request.ScenarioExecutionRequestId));
            Assert.Empty(context.Rows<VariableValue>());
            // The six objects left are those of the kept case alone.
            Assert.Equal(6, context.Rows<SimulationObject>().Count());
        }
    }
}
