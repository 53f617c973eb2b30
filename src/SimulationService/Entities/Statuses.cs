namespace BelneLia.SimulationService.Entities
{
    /// <summary>
    /// State of one run. Aliases keep the several names the services use for one state.
    /// </summary>
    public enum RunStatus
    {
        NotStarted = 0,
        Running = 1,
        InProcess = Running,
        Completed = 2,
        Succeed = Completed,
        Normal = Completed,
        COMPLETED = Completed,
        Failed = 3,
        ExtractionFailed = 4,
        Stopped = 5,
        Skipped = 6,
        Preempted = 7
    }

    /// <summary>
    /// State of a scenario execution request in the execution queue.
    /// </summary>
    public enum ExecutionQueueInfoStatus
    {
        NOT_STARTED = 0,
        Queued = 1,
        qProcessing = Queued,
        WaitingForExecution = Queued,
        ReadyForExecution = 2,
        Running = 3,
        Stopped = 4,
        Finished = 5,
        COMPLETED = Finished
    }
}
