using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Simulators;

namespace BelneLia.MultiCase.BusinessLogic.Interfaces
{
    /// <summary>
    /// Execution request service
    /// </summary>
    public interface IScenarioExecutionRequestService
    {
        /// <summary>
        /// Get execution request status
        /// </summary>
        IQueryable<Run> GetExecutionRequestStatus(Guid key);

        /// <summary>
        /// Method for deleting a Simulation Request
        /// </summary>
        /// <param name="key">Execution Request Id</param>
        void DeleteScenario(Guid key);

        /// <summary>
        /// Create simulation request
        /// </summary>
        ScenarioExecutionRequest CreateRequest(ScenarioExecutionRequest request);

        /// <summary>
        /// Loads one scenario execution request by its id.
        /// </summary>
        ScenarioExecutionRequest GetScenarioExecutionRequest(Guid ScenarioExecutionRequestId);

        /// <summary>
        /// Get a list of logs linked to a Scenario Execution Request.
        /// </summary>
        /// <param name="ScenarioExecutionRequestId">Scenario Execution Request Id.</param>
        IQueryable<TimeLog> GetScenarioExecutionRequestLogs(Guid ScenarioExecutionRequestId);

        /// <summary>
        /// Get status of execution request 
        /// </summary>
        /// <param name="key"> Scnario Execution Id</param>
        /// <returns> Simulatios status</returns>
        RunResults GetRunResults(Guid key, IMapper mapper, IExecutionSequence chainExecution);

        /// <summary>
        /// Get scenario executionrequest logs by a grouped by the partner references.
        /// </summary>
        /// <param name="ScenarioExecutionRequestId">Scenario Execution Request.</param>
        IQueryable<IGrouping<int?, TimeLog>> GetGroupedScenarioExecutionRequestLogs(Guid ScenarioExecutionRequestId);

        /// <summary>
        /// Get scenario execution request run status
        /// </summary>
        /// <param name="ScenarioExecutionRequestId">Scenario Execution Request.</param>
        ScenarioExecutionRequest getExecutionRequestRunStatus(Guid ScenarioExecutionRequestId);

        /// <summary>
        /// Stores the variables selected for extraction
        /// </summary>
        /// <param name="simulationCaseId">Simulation case id</param>
        /// <param name="variablesToExtract">List of the variables selected for extraction</param>
        /// <returns>Ids of the saved variables</returns>
        ICollection<Guid> StoreVariablesToExtract(Guid simulationCaseId, ICollection<VariablesToExtract> variablesToExtract);

        /// <summary>
        /// Returns the variables to extract
        /// </summary>
        /// <param name="scenarioExecutionRequestId">Scenario execution request id to get variables to extract</param>
        ICollection<VariablesToExtract> GetVariablesToExtract(Guid scenarioExecutionRequestId);

        /// <summary>
        /// Checks the selected variables are valid for the simulation case
        /// </summary>
        /// <returns>Ids of variables not found in the simulation case.</returns>
        ICollection<Guid> GetNotFoundVariables(IEnumerable<Guid> variableToExtractIds);

        /// <summary>
        /// Check if there is enough available disk space to save a certain number of runs
        /// </summary>
        /// <returns>Returns true if there is remaining space for all the new runs</returns>
        bool CheckAvailableSpaceForRuns(ScenarioExecutionRequestDTO scenarioExecutionRequestDTO);

        /// <summary>
        /// Save records regarding the runs of this scenario execution request
        /// </summary>
        ExecutionQueueInfo SaveExecutionInfoToDB(ScenarioExecutionRequest request, int maxDegreeOfParallelism);

        /// <summary>
        /// Dequeues the batch for accepted scenario status 
        /// works asynchronously to not block the deletion method
        /// just logs the error if any
        /// </summary>
        bool DeleteWorkFromQueue(Guid key);

        /// <summary>
        /// Reports storage usage. The unit is not stated here.
        /// </summary>
        double UsedSize();

        /// <summary>
        /// Returns the simulation case that the given scenario request runs against.
        /// </summary>
        SimulationCase GetSimulationCase(Guid scenarioRequestId);
    }
}
