using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// The value of one variable in one run: an input the run sets or a value extracted from it.
    /// </summary>
    public class VariableValue
    {
        [JsonIgnore]
        public long VariableValueId { get; set; }
        public string Value { get; set; }
        public Guid VariableDefinitionId { get; set; }
        public int RunId { get; set; }
        /// <summary>
        /// Object full name and variable name, as the simulator reports it; not stored.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public string FullName { get; set; }
        [JsonIgnore]
        public VariableDefinition VariableDefinition { get; set; }
        [JsonIgnore]
        public Run Run { get; set; }
    }
}
