using System;
using Newtonsoft.Json;

namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// A variable whose values a request extracts from each run.
    /// </summary>
    public class VariablesToExtract
    {
        public Guid ScenarioExecutionRequestId { get; set; }
        public Guid VariableDefinitionId { get; set; }
        [JsonIgnore]
        public ScenarioExecutionRequest ScenarioExecutionRequest { get; set; }
        [JsonIgnore]
        public VariableDefinition VariableDefinition { get; set; }
    }

    /// <summary>
    /// The queue record of a request: its status and how many simulators it runs on.
    /// </summary>
    public class ExecutionQueueInfo
    {
        public int ExecutionQueueInfoId { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public int MaxNumberOfSimulators { get; set; }
        public ExecutionQueueInfoStatus InQueueStatus { get; set; }
        public ScenarioExecutionRequest ScenarioExecutionRequest { get; set; }
    }

    /// <summary>
    /// The time a logged step of a request took, and its error.
    /// </summary>
    public class TimeLog
    {
        public int TimeLogId { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public int? RunId { get; set; }
        public string Name { get; set; }
        public string ParentName { get; set; }
        public TimeSpan ElapsedTime { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// A connection of an object to another: an outlet when IsOutput, an inlet otherwise.
    /// </summary>
    public class SimulationObjectsConnectivity
    {
        public int SimulationObjectsConnectivityId { get; set; }
        public Guid SimulationObjectId { get; set; }
        public Guid InputOutputID { get; set; }
        public bool? IsOutput { get; set; }
        public Guid SimulationCaseId { get; set; }
        public SimulationCase SimulationCase { get; set; }
    }

    /// <summary>
    /// Names the archived database that holds a request's results.
    /// </summary>
    public class RequestArchivedDate
    {
        public int RequestArchivedDateId { get; set; }
        public Guid ScenarioExecutionRequestId { get; set; }
        public Guid ArchivedDBIdentifier { get; set; }
        public DateTime ArchivedDate { get; set; }
    }
}
