using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;

namespace Simulators
{
    /// <summary>
    /// Queues scenario execution requests and runs them in parallel.
    /// </summary>
    public interface IExecutionSequence
    {
        int MaximumNumberOfParallelExecutions { get; }
        int CurrentNumberOfParallelExecutions { get; }
        bool AddToExecutionQueue(ExecutionQueueInfo executionQueueInfo, int maxNumberOfSimulators);
        void Stop(Guid key);
        object StopAll();
    }

    /// <summary>
    /// A simulator holding one open case: it extracts the case's structure and runs one run at a
    /// time. Disposing it closes it.
    /// </summary>
    public interface ISimulator : IDisposable
    {
        int ProcessId { get; }
        ICollection<VariableDefinition> VariablesToExtract { get; set; }
        Result Run(Run run);
        /// <summary>
        /// The values of the last run, as a Result of ConvergedResult.
        /// </summary>
        Result ExtractVariablesValues();
        /// <summary>
        /// The case with its objects and variable definitions, as a Result of SimulationCase.
        /// </summary>
        Result ExtractCaseStructure();
        /// <summary>
        /// The connections between the case's objects, as a Result of a collection of
        /// SimulationObjectsConnectivity.
        /// </summary>
        Result ExtractCaseConnectivity(ref SimulationCase simulationCase);
    }

    /// <summary>
    /// A simulator that runs a list of runs in one batch, posting a BatchRun for each.
    /// </summary>
    public interface IBatchSimulator : ISimulator
    {
        int MaxRunsPerBatchSim { get; }
        Result Run(List<Run> runs, ITargetBlock<BatchRun> target);
        Result<BatchExtractResult> ExtractVariablesValues(Run run);
        void CleanUpWorkFiles();
    }

    public class BatchRun
    {
        public Run Run { get; set; }
        public Task<Result<BatchResult>> Task { get; set; }
    }

    public class BatchResult
    {
        public Run Run { get; set; }
        public string Message { get; set; }
    }

    public class BatchExtractResult
    {
        public Run Run { get; set; }
        public string Message { get; set; }
        public ConvergedResult ConvergedResult { get; set; }
    }

    /// <summary>
    /// The values a run reported, named by their FullName unless they are custom values.
    /// </summary>
    public class ConvergedResult
    {
        public bool IsConverged { get; set; }
        public bool IsCustom { get; set; }
        public ICollection<VariableValue> Values { get; set; }
    }
}
