/*
 * Shapes of run and request data that the services exchange with clients; RunResults is filled
 * from a tuple by the map in MappingProfile.
 */
using System;
using System.Collections.Generic;
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.DTOs
{
    public class RunDTO
    {
        public int RunId { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public RunStatus Status { get; set; }
        public string GeneratedFileName { get; set; }
        public bool isConverged { get; set; }
    }

    /// <summary>
    /// Progress summary of a request: run counts per state, estimated completion and run rate.
    /// </summary>
    public class RunResults
    {
        /// <summary>
        /// The MappingProfile map ignores this, so it stays empty unless the caller sets it.
        /// </summary>
        public Guid ScenarioExecutionRequestId { get; set; }
        public int NumberOfProcessedRuns { get; set; }
        public int ActiveRuns { get; set; }
        public int NumberOfStoppedRuns { get; set; }
        public int NumberOfNotProcessedRuns { get; set; }
        /// <summary>
        /// Both strings are copied unchanged from the tuple's second and third items.
        /// </summary>
        public string EstimatedTimeOfCompletion { get; set; }
        public string RunRate { get; set; }
    }

    public class ScenarioExecutionRequestDTO
    {
        public Guid SimulationCaseId { get; set; }
        public ICollection<Guid> VariablesToExtract { get; set; }
        /// <summary>
        /// Starts as an empty list, so runs can be added without a null check.
        /// </summary>
        public ICollection<RunDTO> Runs { get; set; } = new List<RunDTO>();
    }

    public class ExecutionQueueInfoDto
    {
        public Guid ScenarioExecutionRequestId { get; set; }
        public int MaxNumberOfSimulators { get; set; }
        public ExecutionQueueInfoStatus InQueueStatus { get; set; }
    }
}
