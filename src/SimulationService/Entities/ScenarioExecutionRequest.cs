/*
 * Entity for a request whose runs and variables to extract start as empty lists, so callers add to
 * them directly; the case back reference is left out of JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// A request to run many runs of one simulation case.
    /// </summary>
    public class ScenarioExecutionRequest
    {
        public Guid ScenarioExecutionRequestId { get; set; }
        public string Name { get; set; }
        public Guid SimulationCaseId { get; set; }
        [JsonIgnore]
        public SimulationCase SimulationCase { get; set; }
        public ICollection<Run> Runs { get; set; } = new List<Run>();
        public ICollection<VariablesToExtract> VariablesToExtract { get; set; } = new List<VariablesToExtract>();
    }
}
