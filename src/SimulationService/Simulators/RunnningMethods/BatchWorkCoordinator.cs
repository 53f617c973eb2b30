/*
 * Splits runs into workloads for parallel workers and queues them, so callers pull one list of
 * runs at a time. While more runs remain than one round of DegreeOfParallelism full workloads
 * holds, a round of full workloads is cut. The rest is spread as evenly as possible over
 * DegreeOfParallelism workloads. AddWork appends more workloads to the same queue, and a running
 * IterateWorkloads picks them up because it checks the count before each yield.
 */
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneLia.SimulationService.Simulators.RunnningMethods
{
    internal class BatchWorkCoordinator
    {
        private Queue<List<Run>> WorkloadsQueue { get; set; }
        private int DegreeOfParallelism { get; set; }
        private int MaxRunsPerWorkload { get; set; }

        public BatchWorkCoordinator(ICollection<Run> runs, int degreeOfParallelism, int maxRunsPerWorkload)
        {
            DegreeOfParallelism = degreeOfParallelism;
            MaxRunsPerWorkload = maxRunsPerWorkload;

            WorkloadsQueue = new Queue<List<Run>>();
            this.FillWorkloadsQueue(runs);
        }

        public IEnumerable<List<Run>> IterateWorkloads()
        {
            // The iterator is lazy and dequeues as it goes, so each workload is handed out once. A
            // second enumeration sees only what is left or has been added since.
            while (this.WorkloadsQueue.Count > 0)
                yield return WorkloadsQueue.Dequeue();
        }

        public void AddWork(IEnumerable<Run> runs)
        {
            this.FillWorkloadsQueue(runs);
        }

        private void FillWorkloadsQueue(IEnumerable<Run> runs)
        {
            Queue<Run> runsQueue = new Queue<Run>(runs);
            IEnumerable<int> workElementsPerLoad = this.CalculateWorkElementsPerLoad(runsQueue.Count);
            this.FillQueueWithWorkElements(runsQueue, workElementsPerLoad);
        }

        private IEnumerable<int> CalculateWorkElementsPerLoad(int runsToDistribute)
        {
            int maxRunsPerDistribution = MaxRunsPerWorkload * DegreeOfParallelism;

            List<int> workElementsPerLoad = new List<int>();

            while (runsToDistribute > 0)
            {
                // Example with MaxRunsPerWorkload 4 and DegreeOfParallelism 3: 25 runs give 4,4,4
                // then 4,4,4, leaving 1. The else branch turns that into 1,0,0, so lists with no
                // runs can be queued.
                if (runsToDistribute > maxRunsPerDistribution)
                {
                    for (int i = 0; i < DegreeOfParallelism; i++)
                    {
                        workElementsPerLoad.Add(MaxRunsPerWorkload);
                        runsToDistribute -= MaxRunsPerWorkload;
                    }
                }
                else
                {
                    // Equal to integer division for non-negative counts. A DegreeOfParallelism of
                    // zero throws on the modulo below.
                    int avgWorkElements = (int)Math.Floor((double)runsToDistribute / DegreeOfParallelism);
                    // The remainder adds one run to each of the first loads, so 10 runs over 4
                    // give 3,3,2,2.
                    int remainingRuns = runsToDistribute % DegreeOfParallelism;

                    for (int i = 0; i < DegreeOfParallelism; i++)
                    {
                        int workElems = avgWorkElements;

                        if (remainingRuns > 0)
                        {
                            workElems++;
                            remainingRuns--;
                        }

                        workElementsPerLoad.Add(workElems);
                        runsToDistribute -= workElems;
                    }
                }
            }

            return workElementsPerLoad;
        }
        private void FillQueueWithWorkElements(Queue<Run> runsQueue, IEnumerable<int> workElementsPerLoad)
        {
            foreach (var elements in workElementsPerLoad)
            {
                List<Run> runsPerWorkload = new List<Run>(elements);

                // The sizes sum to exactly the number of runs given, so Dequeue never meets an
                // empty queue.
                for (int i = 0; i < elements; i++) runsPerWorkload.Add(runsQueue.Dequeue());

                this.WorkloadsQueue.Enqueue(runsPerWorkload);
            }
        }
    }
}
