// Stand-in for the single-run process simulator, a desktop program driven over COM that cannot run
// here. It opens a small JSON case file (objects with their variables and children, connections
// between objects, the case's licence text), extracts its structure, and runs a run by setting the
// run's inputs, writing the solved case to a generated file beside the base case and reporting
// every variable's current value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using Newtonsoft.Json;

namespace Simulators
{
    public class CaseFile
    {
        public string Flowsheet { get; set; } = "Main";
        public string License { get; set; }
        public int MaxRunsPerBatch { get; set; } = 10;
        public List<CaseFileObject> Objects { get; set; } = new List<CaseFileObject>();
        public List<CaseFileConnection> Connections { get; set; } = new List<CaseFileConnection>();
    }

    public class CaseFileObject
    {
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Streams, UnitOps, Logicals or Utilities: the path segment before the object's name.
        /// </summary>
        public string Category { get; set; }
        public List<CaseFileVariable> Variables { get; set; } = new List<CaseFileVariable>();
        public List<CaseFileObject> Children { get; set; } = new List<CaseFileObject>();
    }

    public class CaseFileVariable
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsDependent { get; set; }
        public string PhysicalType { get; set; }
        public string Units { get; set; }
    }

    public class CaseFileConnection
    {
        public string From { get; set; }
        public string To { get; set; }
    }

    public class CaseFileSimulator : ISimulator
    {
        protected string FilePath { get; }
        protected CaseFile Case { get; }
        private readonly string _caseType;
        private bool _closed;
        private Dictionary<string, string> _lastRunValues;

        public CaseFileSimulator(string filePath) : this(filePath, "HYSYS")
        {
        }

        protected CaseFileSimulator(string filePath, string caseType)
        {
            FilePath = filePath;
            _caseType = caseType;
            Case = JsonConvert.DeserializeObject<CaseFile>(File.ReadAllText(filePath))
                ?? throw new InvalidDataException($"{Path.GetFileName(filePath)} holds no case");
        }

        public int ProcessId => Environment.ProcessId;

        public ICollection<VariableDefinition> VariablesToExtract { get; set; }

        public Result Run(Run run)
        {
            var solved = Solve(run);
            _lastRunValues = solved.Value;
            return solved;
        }

        public Result ExtractVariablesValues()
        {
            if (_lastRunValues == null)
                return Result.Fail("No run has been solved");
            return Result.Ok(Converged(_lastRunValues));
        }

        public Result ExtractCaseStructure()
        {
            var simulationCase = new SimulationCase
            {
                SimulationCaseId = Guid.NewGuid(),
                CaseName = Path.GetFileName(FilePath),
                CaseType = _caseType,
                SimCaseLicenses = Case.License
            };
            var flowsheet = new SimulationObject { SimulationObjectId = Guid.NewGuid(), Name = Case.Flowsheet, Type = "Flowsheet" };
            AddObjects(simulationCase, flowsheet, null, Case.Objects, Path.GetFileNameWithoutExtension(FilePath) + "." + Case.Flowsheet);
            return Result.Ok(simulationCase);
        }

        public Result ExtractCaseConnectivity(ref SimulationCase simulationCase)
        {
            var objectIds = simulationCase.SimulationObjects.GroupBy(o => o.Name).ToDictionary(g => g.Key, g => g.First().SimulationObjectId);
            var connections = new List<SimulationObjectsConnectivity>();
            foreach (var connection in Case.Connections)
            {
                if (!objectIds.TryGetValue(connection.From, out var from) || !objectIds.TryGetValue(connection.To, out var to))
                    return Result.Fail($"Connection {connection.From} -> {connection.To} names an unknown object");
                connections.Add(new SimulationObjectsConnectivity { SimulationObjectId = from, InputOutputID = to, IsOutput = true, SimulationCaseId = simulationCase.SimulationCaseId });
                connections.Add(new SimulationObjectsConnectivity { SimulationObjectId = to, InputOutputID = from, IsOutput = false, SimulationCaseId = simulationCase.SimulationCaseId });
            }
            return Result.Ok<ICollection<SimulationObjectsConnectivity>>(connections);
        }

        public void Dispose()
        {
            _closed = true;
        }

        /// <summary>
        /// Sets the run's inputs on a copy of the base case, writes it beside the base case and
        /// returns every variable's value by identifier. An input naming no variable fails the run.
        /// </summary>
        protected Result<Dictionary<string, string>> Solve(Run run)
        {
            if (_closed)
                return Result.Fail<Dictionary<string, string>>("The simulator is closed");
            var solvedCase = JsonConvert.DeserializeObject<CaseFile>(JsonConvert.SerializeObject(Case));
            var variables = Variables(solvedCase).ToDictionary(v => v.Identifier, v => v.Variable);
            foreach (var input in run.VariableValues.Where(v => v.VariableDefinition != null))
            {
                if (!variables.TryGetValue(input.VariableDefinition.Identifier, out var variable))
                    return Result.Fail<Dictionary<string, string>>($"Input {input.VariableDefinition.Identifier} is not a variable of the case");
                variable.Value = input.Value;
            }
            run.GeneratedFileName = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FilePath)),
                $"{Path.GetFileNameWithoutExtension(FilePath)}_run{run.RunId}{Path.GetExtension(FilePath)}");
            File.WriteAllText(run.GeneratedFileName, JsonConvert.SerializeObject(solvedCase, Formatting.Indented));
            return Result.Ok(variables.ToDictionary(v => v.Key, v => v.Value.Value));
        }

        /// <summary>
        /// The values of the variables to extract (of every variable when none is given), named
        /// by object full name and variable name.
        /// </summary>
        protected ConvergedResult Converged(Dictionary<string, string> values)
        {
            var identifiers = VariablesToExtract?.Select(v => v.Identifier).ToHashSet();
            var reported = Variables(Case)
                .Where(v => identifiers == null || identifiers.Count == 0 || identifiers.Contains(v.Identifier))
                .Select(v => new VariableValue { FullName = v.FullName, Value = values[v.Identifier] })
                .ToList();
            return new ConvergedResult { IsConverged = true, IsCustom = false, Values = reported };
        }

        private IEnumerable<(string Identifier, string FullName, CaseFileVariable Variable)> Variables(CaseFile caseFile)
        {
            return Variables(caseFile.Objects, Path.GetFileNameWithoutExtension(FilePath) + "." + caseFile.Flowsheet, caseFile.Flowsheet);
        }

        private static IEnumerable<(string, string, CaseFileVariable)> Variables(IEnumerable<CaseFileObject> objects, string path, string fullName)
        {
            foreach (var caseObject in objects)
            {
                var objectPath = $"{path}.{caseObject.Category}.{caseObject.Name}";
                var objectFullName = $"{fullName}.{caseObject.Name}";
                foreach (var variable in caseObject.Variables)
                    yield return ($"{objectPath}.{variable.Name}", $"{objectFullName}.{variable.Name}", variable);
                foreach (var child in Variables(caseObject.Children, objectPath, objectFullName))
                    yield return child;
            }
        }

        private static void AddObjects(SimulationCase simulationCase, SimulationObject simulationObject, SimulationObject parent,
            IEnumerable<CaseFileObject> children, string path)
        {
            simulationObject.SimulationCaseId = simulationCase.SimulationCaseId;
            simulationObject.Parent = parent;
            simulationObject.ParentId = parent?.SimulationObjectId;
            simulationCase.SimulationObjects.Add(simulationObject);
            foreach (var child in children)
            {
                var childPath = $"{path}.{child.Category}.{child.Name}";
                var childObject = new SimulationObject { SimulationObjectId = Guid.NewGuid(), Name = child.Name, Type = child.Type };
                foreach (var variable in child.Variables)
                {
                    childObject.VariableDefinitions.Add(new VariableDefinition
                    {
                        VariableDefinitionId = Guid.NewGuid(),
                        Name = variable.Name,
                        Identifier = $"{childPath}.{variable.Name}",
                        IsDependent = variable.IsDependent,
                        PhysicalType = variable.PhysicalType,
                        Units = variable.Units,
                        SimulationObjectId = childObject.SimulationObjectId,
                        SimulationObject = childObject
                    });
                }
                AddObjects(simulationCase, childObject, simulationObject, child.Children, childPath);
            }
        }
    }
}
