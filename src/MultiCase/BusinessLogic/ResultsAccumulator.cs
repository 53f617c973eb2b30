/*
 * Collects per-run variable values from concurrent producers in a thread-safe FIFO queue, then
 * drains them into one CompiledResults object. Producers call Add until CompleteAdding sets the
 * flag, after which Add throws.
 */
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class ResultsAccumulator
    {
        public ConcurrentQueue<Tuple<int, ICollection<VariableValue>>> AccumulatedResults { get; set; }
        public bool IsCompleteAdding { get; set; }


        public ResultsAccumulator()
        {
            AccumulatedResults = new ConcurrentQueue<Tuple<int, ICollection<VariableValue>>>();
        }

        public void Add(int runId, ICollection<VariableValue> variableValues)
        {
            if (IsCompleteAdding)
            {
                throw new InvalidOperationException();
            }

            AccumulatedResults.Enqueue(new Tuple<int, ICollection<VariableValue>>(runId, variableValues));
        }

        public CompiledResults GetAccumulated()
        {
            var results = new CompiledResults();

            // Dequeuing empties the queue, so a second call returns only sets added after the
            // first; run ids keep their enqueue order.
            while (AccumulatedResults.TryDequeue(out var resultsSet))
            {
                var (runId, variableValues) = resultsSet;
                results.RunIds.Add(runId);
                // Each run's values are appended as one block, so VariableValues follows the
                // RunIds order but keeps no per-run boundaries.
                results.VariableValues.AddRange(variableValues);
            }

            return results;
        }

        public void CompleteAdding()
        {
            IsCompleteAdding = true;
        }
    }
}
