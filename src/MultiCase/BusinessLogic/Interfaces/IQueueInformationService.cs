/*
 * Reads queue records of scenario executions, either one by its execution id or all with a given
 * status.
 */
using System;
using System.Collections.Generic;
using BelneLia.SimulationService.Entities;

namespace BelneLia.MultiCase.BusinessLogic.Interfaces
{
    public interface IQueueInformationService
    {
        ExecutionQueueInfo GetSingleExecutionInfo(Guid scenarioExecutionId);
        ICollection<ExecutionQueueInfo> GetExecutionsInformation(ExecutionQueueInfoStatus status);
    }
}
