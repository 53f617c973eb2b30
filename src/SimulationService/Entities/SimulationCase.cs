using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// A simulation case extracted from a case file, with its objects and scenario requests.
    /// </summary>
    public class SimulationCase
    {
        public Guid SimulationCaseId { get; set; }
        public string CaseName { get; set; }
        public string CaseType { get; set; }
        public string BaseCaseFilePath { get; set; }
        public string SimCaseLicenses { get; set; }
        public ICollection<SimulationObject> SimulationObjects { get; set; } = new List<SimulationObject>();
        public ICollection<ScenarioExecutionRequest> ScenarioExecutionRequests { get; set; } = new List<ScenarioExecutionRequest>();

        /// <summary>
        /// Keys every variable definition of the loaded objects by the object's full name and the
        /// variable name, e.g. "Main.Feed.Temperature", the name a simulator reports values with.
        /// </summary>
        public Dictionary<string, VariableDefinition> MakeInMemoryVariableDefintionsDictionary()
        {
            var definitions = new Dictionary<string, VariableDefinition>();
            foreach (var simulationObject in SimulationObjects)
            {
                foreach (var definition in simulationObject.VariableDefinitions ?? Enumerable.Empty<VariableDefinition>())
                {
                    definitions[simulationObject.FullName() + "." + definition.Name] = definition;
                }
            }
            return definitions;
        }

        public void AddSimulationObjects(IEnumerable<SimulationObject> simulationObjects)
        {
            foreach (var simulationObject in simulationObjects)
            {
                SimulationObjects.Add(simulationObject);
            }
        }
    }
}
