/*
 * Reads and writes simulation run data in a database. Each public method opens its own
 * RepositoryContext from the configured connection string, wraps it in a RepositoryWrapper unit of
 * work and disposes it before returning. The methods load runs, license info, variable definitions
 * and simulation cases with the parent chains of their simulation objects, and change run status
 * and other run fields. Consume bulk-inserts compiled variable values, marks their runs Completed,
 * or Failed if saving throws, and then sends a fresh status summary through the notification hub.
 * AssignParent must be called with a ConcurrentExecutionService before any status summary is
 * built.
 */
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Simulators;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BelneLia.MultiCase.BusinessLogic
{
  [ExcludeFromCodeCoverage]
  public class OfflineResultsSavingService
  {
    private readonly NotificationsHub _hubContext;
    private readonly IMapper _mapper;
    private readonly string _connectionString;
    private ILogger<OfflineResultsSavingService> _logger;
    /// <summary>
    /// Set only by AssignParent; GetExecutionRequestStatus casts it to ConcurrentExecutionService,
    /// so it must hold that type by then.
    /// </summary>
    protected IExecutionSequence _chainExecution;
    /// <summary>
    /// Read with GetValue&lt;int&gt;, which yields 0 when the key is absent; Consume passes it to
    /// BulkInsert as the batch size.
    /// </summary>
    private readonly int _batchSize;

    public OfflineResultsSavingService(NotificationsHub hubContext, IMapper mapper, IConfiguration config, ILogger<OfflineResultsSavingService> logger)
    {
      _mapper = mapper;
      _connectionString = config["sqlconnection:connectionString"];
      _batchSize = config.GetValue<int>("BatchSize");
      _hubContext = hubContext;

      _logger = logger;
      _logger.LogDebug("Started");
    }

    public void AssignParent(IExecutionSequence chainExecution)
    {
      _chainExecution = chainExecution;
    }

    /// <summary>
    /// The entity is mapped to a RunDTO inside the using block, so the mapping runs while the
    /// context is still open.
    /// </summary>
    public RunDTO GetRun(int runId)
    {
      RunDTO run = null;
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        run = _mapper.Map<RunDTO>(unitOfWork.Repository<Run>().GetById(runId));
      }

      return run;
    }

    /// <summary>
    /// Expects the simulation case to exist, because SimCaseLicenses is read straight from the
    /// lookup result.
    /// </summary>
    public string GetLicenseInfo(Guid simCaseId)
    {
      var licenseInfo = string.Empty;
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        licenseInfo = unitOfWork.Repository<SimulationCase>().GetByKey(simCaseId).SimCaseLicenses;
      }
      return licenseInfo;
    }

    /// <summary>
    /// An empty input skips the query and returns an empty list. Otherwise the definitions are
    /// loaded with their simulation object, and each object's full parent chain is then filled in.
    /// </summary>
    public ICollection<VariableDefinition> GetVariablesDefinitionsToExtract(
      ICollection<VariablesToExtract> variablesToExtract)
    {
      List<VariableDefinition> variableDefinitions = new List<VariableDefinition>();
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        if (variablesToExtract.Count > 0)
        {
          var variablesIds = variablesToExtract.Select(v => v.VariableDefinitionId).ToList();
          variableDefinitions = unitOfWork.Repository<VariableDefinition>().GetMany(
            var => variablesIds.Contains(var.VariableDefinitionId),
            null,
            source => source.Include(v => v.SimulationObject)).ToList();

        }
        foreach (var vd in variableDefinitions)
        {
          FillSimulationObjectParentRecursive(vd.SimulationObject, unitOfWork.Repository<SimulationObject>());
        }
        return variableDefinitions;
      }
    }

    /// <summary>
    /// Only runs of this request that are still InProcess change; a single SaveChanges after the
    /// loop writes all of them together.
    /// </summary>
    public void UpdateActiveRunsTo(Guid scenarioExecutionRequestId, RunStatus newStatus)
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        var activeRuns = unitOfWork.Repository<Run>().FindByCondition(
          x => x.ScenarioExecutionRequestId.Equals(scenarioExecutionRequestId) && x.Status == RunStatus.InProcess);
        foreach (var activeRun in activeRuns)
        {
          activeRun.Status = newStatus;
          unitOfWork.Repository<Run>().Update(activeRun);
        }
        unitOfWork.SaveChanges();
      }
    }

    /// <summary>
    /// The stored run is updated first, then the caller's in-memory oldRun gets the same status so
    /// the two copies agree.
    /// </summary>
    public void UpdateRunStatus(int runId, RunStatus newStatus, Run oldRun)
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        var run = unitOfWork.Repository<Run>().GetById(runId);
        run.Status = newStatus;
        unitOfWork.Repository<Run>().Update(run);
        unitOfWork.SaveChanges();
        oldRun.Status = newStatus;
      }
    }

    public void UpdateRunStatusIf(int runId, RunStatus newStatus, Run oldRun, Func<Run, bool> condition)
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        var run = unitOfWork.Repository<Run>().GetById(runId);
        // The condition is tested on the freshly loaded run, not on oldRun, so a status changed
        // elsewhere since oldRun was read is respected.
        if (condition(run))
        {
          run.Status = newStatus;
          unitOfWork.Repository<Run>().Update(run);
          unitOfWork.SaveChanges();
          oldRun.Status = newStatus;
        }
        else
        {
          // When the condition fails nothing is saved, and oldRun takes the stored status instead.
          oldRun.Status = run.Status; // Just update the object in memory
        }
      }
    }

    public void UpdateRunPropertyGeneratedFileName(int runId, string newGeneratedFileName)
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        var run = unitOfWork.Repository<Run>().GetById(runId);
        run.GeneratedFileName = newGeneratedFileName;
        unitOfWork.Repository<Run>().Update(run);
        unitOfWork.SaveChanges();
      }
    }

    /// <summary>
    /// Builds a RunResults summary for one execution request from its runs and per-run time logs,
    /// with ConcurrentExecutionService doing the aggregation.
    /// </summary>
    public RunResults GetExecutionRequestStatus(Guid key)
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        int numberOfOpenSimulators;
        var result = new RunResults();
        var runs = unitOfWork.Repository<Run>().GetMany(
          r => r.ScenarioExecutionRequestId == key);
        if(runs != null)
        { 
          // Grouping happens in memory after AsEnumerable: logs are sorted by TimeLogId, grouped
          // by RunId, and the groups are sorted by run id. AsQueryable only adapts the result to
          // the generator's parameter.
          var groupedTimeLogs = unitOfWork.Repository<TimeLog>().GetMany(
            l => l.ScenarioExecutionRequestId == key && l.RunId != null)
            .OrderBy(l => l.TimeLogId)
            .AsEnumerable()
            .GroupBy(l => l.RunId)
            .OrderBy(g => g.Key)
            .AsQueryable();

          // The open-simulator count comes from the active manager for this request; when no
          // manager is active, 1 is passed instead.
          var simulatorManager = ((ConcurrentExecutionService)_chainExecution).ActiveSimulatorManagers.FirstOrDefault(
              acs => acs.ScenarioExecutionRequestId == key);
          if (simulatorManager != null)
          {
            numberOfOpenSimulators = simulatorManager.GetNumberOfOpenSimulators();
            result = ((ConcurrentExecutionService)_chainExecution).RunResultsGenerator(groupedTimeLogs, runs,
              numberOfOpenSimulators);
          }
          else
          {
            result = ((ConcurrentExecutionService)_chainExecution).RunResultsGenerator(groupedTimeLogs,
            runs, 1);
          }
        }

        // The key is set even when no runs were found, in which case the summary is otherwise
        // empty.
        result.ScenarioExecutionRequestId = key;
        return result;
      }
    }

    public SimulationCase ReLoadSimulationCase(ScenarioExecutionRequest scenarioExecution)
    {
      // Null-safe: a null request, a null list or an empty list all give false.
      bool hasVariablesToExtract = scenarioExecution?.VariablesToExtract?.Count > 0;
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        if (hasVariablesToExtract)
        {
          // Only the simulation objects that own variables to extract are loaded, each with its
          // parent, and then their whole ancestor chain is filled in.
          var variableDefinitionIds = scenarioExecution.VariablesToExtract.Select(va => va.VariableDefinitionId).ToList();
          var variableDefinitions = unitOfWork.Repository<VariableDefinition>().GetMany(vd => variableDefinitionIds.Contains(vd.VariableDefinitionId),
                                                                  null,
                                                                  source => source.Include(v => v.SimulationObject)
                                                                                 .ThenInclude(so => so.Parent)).ToList();
          // Distinct keeps each object reference once, so an object shared by several definitions
          // is added and walked only once.
          var simObjectsWithVarsToExtract = variableDefinitions.Select(vd => vd.SimulationObject).Distinct().ToList();
          simObjectsWithVarsToExtract.ForEach(so => FillSimulationObjectParentRecursive(so, unitOfWork.Repository<SimulationObject>()));

          var simCaseToRun = unitOfWork.Repository<SimulationCase>().GetFirstOrDefault(x => x.SimulationCaseId == scenarioExecution.SimulationCaseId, null, null, true);

          // The case carries only these objects, not all of its simulation objects.
          simCaseToRun.AddSimulationObjects(simObjectsWithVarsToExtract);
          return simCaseToRun;
        }
        else
        {

          // Without variables to extract, the case is loaded with all its simulation objects,
          // their variable definitions and their direct parent only.
          return unitOfWork.Repository<SimulationCase>().GetFirstOrDefault(
            x => x.SimulationCaseId == scenarioExecution.SimulationCaseId,
              null,
              source => source.Include(s => s.SimulationObjects).ThenInclude(ol => ol.VariableDefinitions).
                                Include(s => s.SimulationObjects).ThenInclude(ol => ol.Parent));
        }
      }
    }

    public string Consume(CompiledResults results, Guid scenarioExecutionRequestId)
    {
      var exceptionMsg = string.Empty;
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        try
        {
          // The values are written in batches of _batchSize before any run status changes.
          unitOfWork.BulkInsert(results.VariableValues, _batchSize);
          foreach (var runId in results.RunIds)
          {
            var run = unitOfWork.Repository<Run>().GetById(runId);
            if (run != null)
            {
              run.Status = RunStatus.Completed;
              unitOfWork.Repository<Run>().Update(run);
            }
          }
          // All Completed statuses are saved in one call; if it throws, the catch marks the same
          // runs Failed.
          unitOfWork.SaveChanges();
        }
        catch
        {
          // Example: run ids 4 and 7 give the message text ending in "4,7".
          var runIds = string.Join(",", results.RunIds);
          exceptionMsg += $"Exception while saving to database the runs: {runIds}";
          // The entries of the failed attempt are dropped, so the runs are read again as stored.
          repositoryContext.ChangeTracker.Entries().ToList().ForEach(entry => entry.State = EntityState.Detached);
          // The runs are loaded again from storage after the failed entries are detached, and ids
          // without a stored run are skipped.
          foreach (var runId in results.RunIds)
          {
            var run = unitOfWork.Repository<Run>().GetById(runId);
            if (run != null)
            {
              run.Status = RunStatus.Failed;
              unitOfWork.Repository<Run>().Update(run);
            }
          }
          unitOfWork.SaveChanges();
        }
        finally
        {
          // Clears the caller's list so the saved values can be freed.
          results.VariableValues.Clear();
        }
      }


      // The summary uses a new context and is sent whether saving succeeded or failed. The method
      // returns an empty string on success.
      var queueStatus = GetExecutionRequestStatus(scenarioExecutionRequestId);
      _hubContext.NotifyRunEnded(scenarioExecutionRequestId, "Run Ended", queueStatus);
      return exceptionMsg;
    }

        
    /// <summary>
    /// Expects the run to exist; the flag is set and saved on its own.
    /// </summary>
    public void UpdateIsConvergedRunProperty(int RunId, bool isConverged)
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        var run = unitOfWork.Repository<Run>().GetById(RunId);
        run.isConverged = isConverged;
        unitOfWork.Repository<Run>().Update(run);
        unitOfWork.SaveChanges();
      }
    }

    /// <summary>
    /// Loads queue entries that are waiting for or ready for execution, with their request,
    /// variables to extract, runs, values, definitions and simulation objects. ToList runs the
    /// query before the context is disposed.
    /// </summary>
    public ICollection<ExecutionQueueInfo> LoadPendingExecutionInfos()
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        return unitOfWork.Repository<ExecutionQueueInfo>().GetMany(
          e => e.InQueueStatus == ExecutionQueueInfoStatus.WaitingForExecution ||
               e.InQueueStatus == ExecutionQueueInfoStatus.ReadyForExecution,
            null,
            null)
              .Include(e => e.ScenarioExecutionRequest)
              .ThenInclude(ser => ser.VariablesToExtract)
              .Include(e => e.ScenarioExecutionRequest)
              .ThenInclude(ser => ser.Runs)
              .ThenInclude(r => r.VariableValues)
              .ThenInclude(vv => vv.VariableDefinition)
              .ThenInclude(oo => oo.SimulationObject).ToList();
      }
    }

    public void UpdateExecutionInfo(Guid scenarioExecutionRequestId, ExecutionQueueInfoStatus inQueueStatus)
    {
      using (var repositoryContext = new RepositoryContext(_connectionString))
      {
        var unitOfWork = new RepositoryWrapper(repositoryContext);
        var executionInfo = unitOfWork.Repository<ExecutionQueueInfo>().GetFirstOrDefault(
          e => e.ScenarioExecutionRequestId.Equals(scenarioExecutionRequestId),
          null,
          null);
        // When the request has no queue entry, nothing is changed.
        if (executionInfo != null)
        {
          executionInfo.InQueueStatus = inQueueStatus;
          unitOfWork.Repository<ExecutionQueueInfo>().Update(executionInfo);
          unitOfWork.SaveChanges();
        }
      }
    }

    #region Auxiliary Methods

    /// <summary>
    /// Walks upward one parent at a time, with one lookup per level, and stops at a null or empty
    /// ParentId. Example: object A whose parent is B, where B has no parent, takes one lookup and
    /// sets A.Parent to B.
    /// </summary>
    private void FillSimulationObjectParentRecursive(SimulationObject simulationObject, IRepositoryBase<SimulationObject> simObjectsRepo)
    {
      if (simulationObject.ParentId.HasValue && simulationObject.ParentId != Guid.Empty)
      {
        simulationObject.Parent = simObjectsRepo.GetByKey((Guid)simulationObject.ParentId);
        FillSimulationObjectParentRecursive(simulationObject.Parent, simObjectsRepo);
      }
    }
    #endregion
  }
}
