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

        /// <summary>
        /// Reports this service's own process id, since the stub starts no separate simulator
        /// process.
        /// </summary>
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
            var flowsheet = new SimulationObject { SimulationObjectId = Guid.NewGuid(), Name = Case.Flowsheet, Type = "Flowsheet", SimulationCaseId = simulationCase.SimulationCaseId };
            simulationCase.SimulationObjects.Add(flowsheet);
            var created = new Dictionary<CaseFileObject, SimulationObject>();
            foreach (var (caseObject, parent, path, _) in Objects(Case))
            {
                var parentObject = parent == null ? flowsheet : created[parent];
                var simulationObject = new SimulationObject
                {
                    SimulationObjectId = Guid.NewGuid(),
                    Name = caseObject.Name,
                    Type = caseObject.Type,
                    SimulationCaseId = simulationCase.SimulationCaseId,
                    Parent = parentObject,
                    ParentId = parentObject.SimulationObjectId
                };
                foreach (var variable in caseObject.Variables)
                {
                    simulationObject.VariableDefinitions.Add(new VariableDefinition
                    {
                        VariableDefinitionId = Guid.NewGuid(),
                        Name = variable.Name,
                        Identifier = $"{path}.{variable.Name}",
                        IsDependent = variable.IsDependent,
                        PhysicalType = variable.PhysicalType,
                        Units = variable.Units,
                        SimulationObjectId = simulationObject.SimulationObjectId,
                        SimulationObject = simulationObject
                    });
                }
                created[caseObject] = simulationObject;
                simulationCase.SimulationObjects.Add(simulationObject);
            }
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

        /// <summary>
        /// Only sets a flag that makes later Solve calls fail; nothing is released.
        /// </summary>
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
            return Objects(caseFile).SelectMany(o => o.Object.Variables.Select(v => ($"{o.Path}.{v.Name}", $"{o.FullName}.{v.Name}", v)));
        }

        /// <summary>
        /// The case's objects below the flowsheet, parents before children, each with its path (a
        /// category segment before each object's name) and its full name.
        /// </summary>
        private IEnumerable<(CaseFileObject Object, CaseFileObject Parent, string Path, string FullName)> Objects(CaseFile caseFile)
        {
            return Objects(caseFile.Objects, null, Path.GetFileNameWithoutExtension(FilePath) + "." + caseFile.Flowsheet, caseFile.Flowsheet);
        }

        private static IEnumerable<(CaseFileObject, CaseFileObject, string, string)> Objects(IEnumerable<CaseFileObject> objects,
            CaseFileObject parent, string path, string fullName)
        {
            foreach (var caseObject in objects)
            {
                var objectPath = $"{path}.{caseObject.Category}.{caseObject.Name}";
                var objectFullName = $"{fullName}.{caseObject.Name}";
                yield return (caseObject, parent, objectPath, objectFullName);
                foreach (var child in Objects(caseObject.Children, caseObject, objectPath, objectFullName))
                    yield return child;
            }
        }
    }
}
