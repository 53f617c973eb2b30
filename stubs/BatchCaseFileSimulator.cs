// Stand-in for the batch process simulator, a desktop program driven over COM that cannot run
// here. It opens the same JSON case file as CaseFileSimulator and runs a list of runs in one
// batch, posting each run's result as it is solved.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;

namespace Simulators
{
    public class BatchCaseFileSimulator : CaseFileSimulator, IBatchSimulator
    {
        private readonly ConcurrentDictionary<int, Dictionary<string, string>> _solvedRuns = new ConcurrentDictionary<int, Dictionary<string, string>>();

        public BatchCaseFileSimulator(string filePath) : base(filePath, "Aspen Plus")
        {
        }

        public int MaxRunsPerBatchSim => Case.MaxRunsPerBatch;

        public Result Run(List<Run> runs, ITargetBlock<BatchRun> target)
        {
            foreach (var run in runs)
            {
                var solved = Solve(run);
                var batchResult = new BatchResult { Run = run };
                if (solved.Success)
                    _solvedRuns[run.RunId] = solved.Value;
                target.Post(new BatchRun
                {
                    Run = run,
                    Task = Task.FromResult(solved.Success ? Result.Ok(batchResult) : Result.Fail(solved.Error, batchResult))
                });
            }
            return Result.Ok();
        }

        public Result<BatchExtractResult> ExtractVariablesValues(Run run)
        {
            var extractResult = new BatchExtractResult { Run = run };
            if (!_solvedRuns.TryGetValue(run.RunId, out var values))
                return Result.Fail($"Run {run.RunId} has not been solved", extractResult);
            extractResult.ConvergedResult = Converged(values);
            return Result.Ok(extractResult);
        }

        public void CleanUpWorkFiles()
        {
            _solvedRuns.Clear();
        }
    }
}
