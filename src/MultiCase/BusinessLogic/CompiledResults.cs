/*
 * Gathers one batch's run ids and variable values, and BatchConsumer saves it only when
 * VariableValues is non-empty.
 */
using BelneLia.SimulationService.Entities;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class CompiledResults
    {
        public CompiledResults()
        {
            // A HashSet, so adding the same run id twice keeps one entry, though the setter
            // accepts any ICollection in its place.
            RunIds = new HashSet<int>();
            VariableValues = new List<VariableValue>();
        }

        public ICollection<int> RunIds { get; set; }

        public List<VariableValue> VariableValues { get; set; }
    }
}
