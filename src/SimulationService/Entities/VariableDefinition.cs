using System;
using Newtonsoft.Json;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// A variable of a simulation object. Identifier is its full path in the simulator.
    /// </summary>
    public class VariableDefinition
    {
        public Guid VariableDefinitionId { get; set; }
        public string Name { get; set; }
        public string Identifier { get; set; }
        public bool IsDependent { get; set; }
        public string PhysicalType { get; set; }
        public string Units { get; set; }
        public Guid SimulationObjectId { get; set; }
        [JsonIgnore]
        public SimulationObject SimulationObject { get; set; }
    }
}
