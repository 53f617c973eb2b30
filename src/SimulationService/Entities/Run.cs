using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// One run of a scenario request: its input values, status and extracted values.
    /// </summary>
    public class Run
    {
        public int RunId { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public RunStatus Status { get; set; }
        public string GeneratedFileName { get; set; }
        public bool isConverged { get; set; }
        [JsonIgnore]
        public ScenarioExecutionRequest ScenarioExecutionRequest { get; set; }
        public ICollection<VariableValue> VariableValues { get; set; } = new List<VariableValue>();
    }
}
