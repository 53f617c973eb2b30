using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// A stream, unit operation or other object of a case; root objects have no parent.
    /// </summary>
    public class SimulationObject
    {
        public Guid SimulationObjectId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public Guid SimulationCaseId { get; set; }
        public Guid? ParentId { get; set; }
        [JsonIgnore]
        public SimulationCase SimulationCase { get; set; }
        [JsonIgnore]
        public SimulationObject Parent { get; set; }
        public ICollection<VariableDefinition> VariableDefinitions { get; set; } = new List<VariableDefinition>();

        /// <summary>
        /// Names from the root object down to this one, joined with '.'.
        /// </summary>
        public string FullName()
        {
            return Parent == null ? Name : Parent.FullName() + "." + Name;
        }
    }
}
