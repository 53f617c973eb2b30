/*
 * Contract for reading a scenario execution request's results: variable definitions resolved from
 * paths, runs, and variable values read per run, per request, or from an archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.SimulationService.Entities;

namespace BelneLia.MultiCase.BusinessLogic.Interfaces
{
    public interface IScenarioExecutionResultService
    {
        List<VariableValue> GetVariableValues(List<Guid> variableDefinitionIds, Guid scenarioExecutionRequestId);
        IQueryable<VariableDefinition> GetVariableDefinition(List<string> varPaths, Guid ScenarioRequestId);
        IEnumerable<Guid> GetVariableDefinitionIds(List<string> varPaths, Guid ScenarioRequestId);
        List<Run> GetRunsResults(Guid scenarioExecutionRequestId);
        List<VariableValue> GetVariablesByRun(List<Guid> variableDefinitionIds, Run r);
        /// <summary>
        /// When it has a value, it is the identifier that GetValuesFromArchive takes as its first
        /// argument.
        /// </summary>
        Guid? RequestArchievedDBIdentifier(Guid scenarioExecutionRequestId);
        List<VariableValue> GetValuesFromArchive(Guid archivedDbIdentifier, List<Guid> variableDefinitionIds, Guid scenarioExecutionRequestId);
    }

}
