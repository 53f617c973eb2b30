/*
 * Reads execution-queue records from the repository and reports how much parallel execution
 * capacity is in use. Queue queries go straight through the repository wrapper. The parallelism
 * figures come from the injected execution sequence plus the machine's processor count.
 */
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using BelneLia.MultiCase.BusinessLogic.Interfaces;
using System.Diagnostics.CodeAnalysis;
using Simulators;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class QueueInformationService : IQueueInformationService
    {
        protected IRepositoryWrapper _repoWrapper;
        protected IMapper _mapper;
        protected readonly IExecutionSequence _executionSequence;

        public QueueInformationService(IRepositoryWrapper repoWrapper, IMapper mapper, IExecutionSequence executionSequence)
        {
            _repoWrapper = repoWrapper;
            _mapper = mapper;
            _executionSequence = executionSequence;
        }

        public ExecutionQueueInfo GetSingleExecutionInfo(Guid scenarioExecutionId)
        {
            // Only the first row whose request id matches is returned, so any duplicate is
            // ignored; when no row matches, FirstOrDefault yields the default value.
            var executionInfo = _repoWrapper.Repository<ExecutionQueueInfo>().FindByCondition(r => r.ScenarioExecutionRequestId == scenarioExecutionId).FirstOrDefault();
            return executionInfo;
        }

        public ICollection<ExecutionQueueInfo> GetExecutionsInformation(ExecutionQueueInfoStatus status)
        {
            // Sorting by ExecutionQueueInfoId gives callers records in ascending id order; for
            // example, ids 7, 3, 5 come back as 3, 5, 7.
            return _repoWrapper.Repository<ExecutionQueueInfo>().GetMany(e => e.InQueueStatus == status).OrderBy(e => e.ExecutionQueueInfoId).ToList();
        }

        public ParallelismInfo GetParallelismInfo()
        {
            // Each call builds a new snapshot, and ProcessorCount is the machine's logical
            // processor count rather than a configured limit.
            var info = new ParallelismInfo();
            info.CurrentNumberParallelismExecutions = _executionSequence.CurrentNumberOfParallelExecutions;
            info.MaxDegreeParallelism = _executionSequence.MaximumNumberOfParallelExecutions;
            info.ProcessorCount = Environment.ProcessorCount;
            return info;
        }

        public class ParallelismInfo
        {
            public int MaxDegreeParallelism { get; set; }
            public int CurrentNumberParallelismExecutions { get; set; }
            public int ProcessorCount { get; set; }
        }
    }
}
