/*
 * Tests the read-side services on an extracted plant case. VariableNavigatorService walks
 * simulation objects and resolves full variable paths to definition ids.
 * ConnectivityInformationService reports each object's inlets and outlets, naming nested objects
 * by their whole parent chain. SimulationCaseResultsService searches variables by name,
 * identifier, physical property, object and full name, and maps composition requests to each
 * simulator's own variable names. The helpers take the first matching row, so each expects the
 * name or identifier to exist.
 */
using System;
using System.IO;
using System.Linq;
using BelneLia.MultiCase.BusinessLogic;
using BelneLia.SimulationService.Entities;
using Newtonsoft.Json.Linq;
using static BelneLia.MultiCase.BusinessLogic.SimulationCaseResultsService;

namespace BelneLia.MultiCase.Tests
{
    public class NavigationTests
    {
        private static Guid ObjectId(TestDatabase db, Guid caseId, string name) =>
            db.NewWrapper().Repository<SimulationObject>().GetFirstOrDefault(o => o.SimulationCaseId == caseId && o.Name == name).SimulationObjectId;

        private static Guid DefinitionId(TestDatabase db, string identifier) =>
            db.NewWrapper().Repository<VariableDefinition>().GetFirstOrDefault(v => v.Identifier == identifier).VariableDefinitionId;

        [Fact]
        public void NavigatorWalksObjectsAndMapsPathsToDefinitions()
        {
            using var db = new TestDatabase();
            var caseId = db.ExtractCase(CaseTests.Plant).SimulationCaseId;
            var navigator = new VariableNavigatorService(db.NewWrapper(), db.Config);

            var objects = navigator.GetSimulationObjects(caseId).ToList();
            // The plant case has six objects.
            Assert.Equal(6, objects.Count);
            // Only these four appear in the hierarchy; the nested Tray does not.
            Assert.Equal(new[] { "Column", "Feed", "Heater", "Product" }, navigator.GetSimulationHierarchy(caseId).Select(o => o.Name).OrderBy(n => n));
            // The full name joins the parent chain down to the object, Main then Column then Tray.
            Assert.Equal("Main.Column.Tray", navigator.BuildFullParentName(objects.Single(o => o.Name == "Tray"), objects));
            var trayVariable = Assert.Single(navigator.GetUnitOpVariables(ObjectId(db, caseId, "Tray")));
            Assert.Equal("Main.Column.Tray", trayVariable.SimulationObject.FullName());
            // With the flag set to true, Feed yields three variables; with it false, two.
            Assert.Equal(3, navigator.GetUnitOpVariables(ObjectId(db, caseId, "Feed"), true).Count);
            Assert.Equal(2, navigator.GetUnitOpVariables(ObjectId(db, caseId, "Feed"), false).Count);
            // An unknown object id yields an empty list rather than an exception.
            Assert.Empty(navigator.GetUnitOpVariables(Guid.NewGuid()));

            // The nested tray's temperature, not the feed's or product's of the same name.
            var trayPath = "plant.Main.UnitOps.Column.UnitOps.Tray.Temperature";
            Assert.Equal(new[] { DefinitionId(db, trayPath) }, navigator.GetVariableDefinitionIds(new() { trayPath }, caseId));
            // The variable name itself contains a dot, and the path still resolves to one
            // definition.
            var dotted = "plant.Main.Streams.Feed.Phase Comp Mole Frac.Vapour";
            Assert.Equal(new[] { DefinitionId(db, dotted) }, navigator.GetVariableDefinitionIds(new() { dotted }, caseId));
            // A Tray under Heater does not exist, so nothing resolves.
            Assert.Empty(navigator.GetVariableDefinitionIds(new() { "plant.Main.UnitOps.Heater.UnitOps.Tray.Temperature" }, caseId));
            // A variable with no object in its path matches nothing.
            Assert.Empty(navigator.GetVariableDefinitionIds(new() { "plant.Main.Temperature" }, caseId));
            Assert.Throws<BusinessLogicException>(() => navigator.GetSimulationObjects(Guid.NewGuid()));
        }

        [Fact]
        public void ConnectivityReportsInletsOutletsAndTheCaseConnections()
        {
            using var db = new TestDatabase();
            var caseId = db.ExtractCase(CaseTests.Plant).SimulationCaseId;
            var connectivity = new ConnectivityInformationService(db.NewWrapper(), db.Mapper);

            var heater = connectivity.GetConnectionObjectForSimObject(ObjectId(db, caseId, "Heater"));
            Assert.Equal("Heater", heater.Name);
            // The inlet is named by its full name, Main.Feed.
            Assert.Equal("Main.Feed", Assert.Single(heater.Inlets).FullName);
            Assert.Equal("Product", Assert.Single(heater.Outlets).Name);
            // Tray takes part in no connection, so the lookup returns null.
            Assert.Null(connectivity.GetConnectionObjectForSimObject(ObjectId(db, caseId, "Tray")));
            Assert.Equal(6, connectivity.GetAllConectedObject(caseId).Count());
            Assert.Equal(6, connectivity.GetSimulationObjectsConnectionsBySimulationCase(caseId).Count);
            Assert.Empty(connectivity.GetSimulationObjectsConnectionsBySimulationCase(Guid.NewGuid()));

            // An object three levels below the flowsheet is named with its whole parent chain.
            var nested = Path.Combine(CaseTests.TempFolder(), "nested.hsc");
            var json = JObject.Parse(File.ReadAllText(CaseTests.Plant));
            // Adds a Stage 5 under the first child of the third object and connects Heater to it,
            // creating a third nesting level.
            json["Objects"][2]["Children"][0]["Children"] = JArray.FromObject(new[] { new { Name = "Stage 5", Type = "Stage", Category = "UnitOps" } });
            ((JArray)json["Connections"]).Add(JObject.FromObject(new { From = "Heater", To = "Stage 5" }));
            File.WriteAllText(nested, json.ToString());
            var nestedHeater = connectivity.GetConnectionObjectForSimObject(ObjectId(db, db.ExtractCase(nested).SimulationCaseId, "Heater"));
            Assert.Equal("Main.Column.Tray.Stage 5", nestedHeater.Outlets.Single(o => o.Name == "Stage 5").FullName);
        }

        [Fact]
        public void SearchFindsVariablesByNameIdentifierPropertyAndFullName()
        {
            using var db = new TestDatabase();
            var caseId = db.ExtractCase(CaseTests.Plant).SimulationCaseId;
            var search = new SimulationCaseResultsService(db.NewWrapper());

            // Three Temperature variables: on the feed, the product and the tray.
            Assert.Equal(3, search.FindVariable(caseId, "Temperature").Count);
            var identifier = "plant.Main.Streams.Feed.Pressure";
            Assert.Equal("Pressure", Assert.Single(search.FindVariable(caseId, new[] { identifier })).Name);
            Assert.Equal(3, search.FindVariableByPhysicalProperty(caseId, PhysicalType.Temperature).Count);
            Assert.Equal(3, search.FindVariableByPhysicalType(caseId, "Comp Mole Frac").Count);
            Assert.Equal("Main.Column.Tray", search.GetVariable(DefinitionId(db, "plant.Main.UnitOps.Column.UnitOps.Tray.Temperature")).SimulationObject.FullName());
            Assert.Null(search.GetVariable(Guid.NewGuid()));
            // "feed" matches the Feed object despite the lower case, and the name fragment matches
            // two variables.
            Assert.Equal(2, search.FindVariableInObject(caseId, "feed", "Mole Frac.").Count);

            // Leading and trailing spaces and letter case are ignored. "Feed" names no variable
            // and "Other" is not a flowsheet, so those two inputs find nothing.
            var found = search.FindVariablesByFullName(caseId, new[] { "Main.Column.Tray.Temperature", " main.feed.phase comp mole frac.vapour ", "Feed", "Other.Feed.Temperature" });
            Assert.Equal(new[] { "Phase Comp Mole Frac.Vapour", "Temperature" }, found.Select(v => v.Name).OrderBy(n => n));
            Assert.Contains(found, v => v.SimulationObject.FullName() == "Main.Column.Tray");

            Assert.Equal("MULTICASE-DEMO-LICENSE", search.GetSimulationCaseLicenseInfo(caseId));
            Assert.Throws<BusinessLogicException>(() => search.GetSimulationCaseLicenseInfo(Guid.NewGuid()));
            // An unknown object name throws instead of returning empty.
            Assert.Throws<BusinessLogicException>(() => search.FindObject(caseId, "Nowhere"));
        }

        [Fact]
        public void StreamAndCompositionSearchFollowEachSimulatorsPhaseWords()
        {
            using var db = new TestDatabase();
            var hysys = db.ExtractCase(CaseTests.Plant).SimulationCaseId;
            var aspenFile = Path.Combine(CaseTests.TempFolder(), "aspen.bkp");
            // An Aspen-style stream whose variable names use that simulator's phase and fraction
            // words.
            var variables = new[] { "Temperature", "ResolvedTemperature", "Mixed.Mole.Fractions", "Vapor.MoleFractions", "Liquid.MoleFractions", "Liquid.MassFractions" };
            File.WriteAllText(aspenFile, new JObject
            {
                ["License"] = "L",
                ["Objects"] = new JArray(new JObject
                {
                    ["Name"] = "S1", ["Type"] = "Material Stream", ["Category"] = "Streams",
                    ["Variables"] = new JArray(variables.Select(v => new JObject { ["Name"] = v, ["Value"] = "1" }))
                })
            }.ToString());
            var aspen = db.ExtractCase(aspenFile).SimulationCaseId;
            var search = new SimulationCaseResultsService(db.NewWrapper());

            // The simulator name "aspen plus" matches in any letter case, while lowercase "hysys"
            // throws.
            Assert.Equal("Phase Comp Mole Frac.Vapour", search.CompositionVariableName("HYSYS", CompositionType.Mole, Phase.Vapor));
            Assert.Equal("Master Comp Mass Frac", search.CompositionVariableName("HYSYS", CompositionType.Mass, Phase.Mixture));
            Assert.Equal("Liquid.MassFractions", search.CompositionVariableName("aspen plus", CompositionType.Mass, Phase.Liquid));
            Assert.Equal("Mixed.Mole.Fractions", search.CompositionVariableName("Aspen Plus", CompositionType.Mole, Phase.Mixture));
            Assert.Throws<BusinessLogicException>(() => search.CompositionVariableName("hysys", CompositionType.Mole, Phase.Vapor));
            // Aspen phases in the order returned: Mixed, Vapor, Liquid, Solid.
            Assert.Equal(new[] { "Mixed", "Vapor", "Liquid", "Solid" }, search.Phases("Aspen Plus"));

            Assert.Equal("Phase Comp Mole Frac.Vapour", Assert.Single(search.FindCompositionInStreamPhase(hysys, "Feed", CompositionType.Mole, Phase.Vapor)).Name);
            // Without a phase, each simulator's mixture composition variable is returned.
            Assert.Equal("Master Comp Mole Frac", Assert.Single(search.FindCompositionInStream(hysys, "Feed", CompositionType.Mole)).Name);
            Assert.Equal("Vapor.MoleFractions", Assert.Single(search.FindCompositionInStreamPhase(aspen, "S1", CompositionType.Mole, Phase.Vapor)).Name);
            Assert.Equal("Mixed.Mole.Fractions", Assert.Single(search.FindCompositionInStream(aspen, "S1", CompositionType.Mole)).Name);

            // The search text is trimmed, so " Temperature " finds only the exact variable on the
            // mixture phase.
            Assert.Equal("Temperature", Assert.Single(search.FindVariableInStream(aspen, "S1", " Temperature ", Phase.Mixture)).Name);
            Assert.Equal("Liquid.MassFractions", Assert.Single(search.FindVariableInStream(aspen, "S1", "MassFractions", Phase.Liquid)).Name);
            Assert.Equal("Mixed.Mole.Fractions", Assert.Single(search.FindVariableInStream(aspen, "S1", "Mole", Phase.Mixture)).Name);
            // For HYSYS, the phase-composition name finds nothing on Mixture but finds the Liquid
            // variable when Liquid is asked for.
            Assert.Empty(search.FindVariableInStream(hysys, "Feed", "Phase Comp Mole Frac", Phase.Mixture));
            Assert.Equal("Phase Comp Mole Frac.Liquid", Assert.Single(search.FindVariableInStream(hysys, "Feed", "Phase Comp", Phase.Liquid)).Name);
            // With no phase given, " Temperature" matches two of S1's variables.
            Assert.Equal(2, search.FindVariableInStream(aspen, "S1", " Temperature").Count);
            // Heater is not a stream, so the stream search returns empty.
            Assert.Empty(search.FindStream(hysys, "Heater"));
        }
    }
}
