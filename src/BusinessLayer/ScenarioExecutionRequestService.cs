/*
 * Reads and writes scenario execution requests and their related runs, time logs, variables to
 * extract and execution queue entries through a shared repository wrapper. Writes go through
 * Create, Delete or BulkInsert and are then saved with BulkSave inside the same method. Reads use
 * GetFirstOrDefault with eager includes and tracking disabled. Run status comes from an archived
 * database when the utilities service returns an identifier for the request, and from the live
 * database otherwise. Run results hand the runs and grouped logs to the concurrent execution
 * service, and a capacity check compares the rows a request needs with the free space derived from
 * the reported database size.
 */
using BelneLia.MultiCase.BusinessLogic;
using BelneLia.MultiCase.BusinessLogic.Interfaces;
using BelneLia.SimulationService.DTOs;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Simulators;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BusinessLayer
{
    [ExcludeFromCodeCoverage]
    public class ScenarioExecutionRequestService : IScenarioExecutionRequestService
    {
        /// <summary>
        /// Every method here reads and saves through this one wrapper, except the archive read,
        /// which builds its own wrapper over a separate context.
        /// </summary>
        private readonly IRepositoryWrapper RepoWrapper;
        private ILogger<ScenarioExecutionRequestService> _logger;
        private UtilitiesService _utilities;
        public ScenarioExecutionRequestService(IRepositoryWrapper repoWrapper, ILogger<ScenarioExecutionRequestService> logger, UtilitiesService utilities)
        {
            RepoWrapper = repoWrapper;
            _logger = logger;
            _utilities = utilities;
        }

        /// <summary>
        /// The request is saved before returning, and the caller gets back the same instance it
        /// passed in.
        /// </summary>
        public ScenarioExecutionRequest CreateRequest(ScenarioExecutionRequest request)
        {
            RepoWrapper.Repository<ScenarioExecutionRequest>().Create(request);
            RepoWrapper.BulkSave();
            return request;
        }
        /// <summary>
        /// An unknown key does nothing and throws nothing. The timeout is raised to 600 only on the
        /// path where a request exists and is about to be deleted.
        /// </summary>
        public void DeleteScenario(Guid key)
        {
            var repository = RepoWrapper.Repository<ScenarioExecutionRequest>();
            ScenarioExecutionRequest request = repository.GetByKey(key);
            if (request != null)
            {
                RepoWrapper.SetTimeOut(600);
                repository.Delete(request);
                RepoWrapper.BulkSave();
            }
        }
        /// <summary>
        /// Returns null for an unknown request, so callers can tell a missing request apart from
        /// one with no runs, which gives an empty query. The query is deferred and runs only when
        /// enumerated.
        /// </summary>
        public IQueryable<Run> GetExecutionRequestStatus(Guid key)
        {
            ScenarioExecutionRequest request = RepoWrapper.Repository<ScenarioExecutionRequest>().GetByKey(key);
            if (request == null)
                return null;

            IQueryable<Run> result = RepoWrapper.Repository<Run>()
                      .GetMany(r => r.ScenarioExecutionRequestId == key);

            return result;
        }
        /// <summary>
        /// Loads the request with its case, its runs down to each value's definition and simulation
        /// object, and its variables to extract. Because tracking is off, changes to the result are
        /// not saved by a later BulkSave. Returns null when nothing matches.
        /// </summary>
        public ScenarioExecutionRequest GetScenarioExecutionRequest(Guid scenarioExecutionRequestId)
        {
            ScenarioExecutionRequest request = RepoWrapper.Repository<ScenarioExecutionRequest>()
                                                            .GetFirstOrDefault(
                                                                 predicate: c => c.ScenarioExecutionRequestId == scenarioExecutionRequestId,
                                                                                 include: source => source.Include(t => t.SimulationCase)
                                                                                                          .Include(t => t.Runs)
                                                                                                          .ThenInclude(r => r.VariableValues)
                                                                                                          .ThenInclude(vv => vv.VariableDefinition)
                                                                                                          .ThenInclude(oo => oo.SimulationObject)
                                                                                                          .Include(t => t.VariablesToExtract),
                                                                                 disableTracking: true
                                                                           );

            return request;
        }
        /// <summary>
        /// Same graph as GetScenarioExecutionRequest except that VariablesToExtract is not loaded.
        /// </summary>
        public ScenarioExecutionRequest GetExpandedScenarioExecutionRequest(Guid scenarioExecutionRequestId)
        {
            ScenarioExecutionRequest request = RepoWrapper.Repository<ScenarioExecutionRequest>()
                                                            .GetFirstOrDefault(
                                                                 predicate: c => c.ScenarioExecutionRequestId == scenarioExecutionRequestId,
                                                                                 include: source => source.Include(t => t.SimulationCase)
                                                                                                          .Include(t => t.Runs)
                                                                                                          .ThenInclude(r => r.VariableValues)
                                                                                                          .ThenInclude(vv => vv.VariableDefinition)
                                                                                                          .ThenInclude(oo => oo.SimulationObject),
                                                                                 disableTracking: true
                                                                           );

            return request;
        }
        /// <summary>
        /// The archive is checked first. A request that has an archived database identifier is
        /// never looked up in the live database. Either path returns the request with only its Runs
        /// loaded, or null.
        /// </summary>
        public ScenarioExecutionRequest getExecutionRequestRunStatus(Guid scenarioExecutionRequestId)
        {
            Guid? archivedDbIdentifier = _utilities.RequestArchievedDBIdentifier(scenarioExecutionRequestId);
            if (archivedDbIdentifier != null)
            {
                return getRequestRunStatusFromArchive((Guid)archivedDbIdentifier, scenarioExecutionRequestId);
            }
            ScenarioExecutionRequest request = RepoWrapper.Repository<ScenarioExecutionRequest>()
                                                            .GetFirstOrDefault(
                                                                 predicate: c => c.ScenarioExecutionRequestId == scenarioExecutionRequestId,
                                                                                include: source => source.Include(t => t.Runs),
                                                                                 disableTracking: true
                                                                           );
            return request;
        }
        public IQueryable<TimeLog> GetScenarioExecutionRequestLogs(Guid ScenarioExecutionRequestId)
        {
            // Deferred query over every time log of the request, including logs that have no
            // RunId.
            IQueryable<TimeLog> result = RepoWrapper.Repository<TimeLog>()
                      .GetMany(l => l.ScenarioExecutionRequestId == ScenarioExecutionRequestId);
            return result;
        }
        public IQueryable<IGrouping<int?, TimeLog>> GetGroupedScenarioExecutionRequestLogs(Guid ScenarioExecutionRequestId)
        {
            IQueryable<TimeLog> result = RepoWrapper.Repository<TimeLog>()
                      .GetMany(l => (l.ScenarioExecutionRequestId == ScenarioExecutionRequestId && l.RunId != null));
            // Logs without a RunId are excluded. Groups are ordered by RunId, each group's logs in saved order.
            return result.OrderBy(l => l.TimeLogId).AsEnumerable().GroupBy(l => l.RunId).OrderBy(g => g.Key).AsQueryable();
        }
        /// <summary>
        /// Returns a RunResults holding only the request id when the request does not exist,
        /// because runs is then null. chainExecution must be a ConcurrentExecutionService; any
        /// other implementation fails at the cast.
        /// </summary>
        public RunResults GetRunResults(Guid key, IMapper mapper, IExecutionSequence chainExecution)
        {
            int numberOfSimulators;
            RunResults runResults = new RunResults();
            var runs = GetExecutionRequestStatus(key);
            if (runs != null)
            {
                var logs = GetGroupedScenarioExecutionRequestLogs(key);
                // An active simulator manager for this request supplies its open simulator count,
                // so three open simulators pass 3 to the generator. With no active manager, 1 is
                // passed.
                var manager = ((ConcurrentExecutionService)chainExecution).ActiveSimulatorManagers.FirstOrDefault(acs => acs.ScenarioExecutionRequestId == key);
                if (manager != null)
                {
                    numberOfSimulators = manager.GetNumberOfOpenSimulators();

                    runResults = ((ConcurrentExecutionService)chainExecution).RunResultsGenerator(logs, runs, numberOfSimulators);
                }
                else
                {
                    runResults = ((ConcurrentExecutionService)chainExecution).RunResultsGenerator(logs, runs, 1);
                }

            }
            runResults.ScenarioExecutionRequestId = key;
            return runResults;
        }
        /// <summary>
        /// Each entry is looked up by its VariableDefinitionId one at a time. Only entries whose
        /// definition exists are bulk-inserted and saved. The ids with no definition are returned.
        /// For input A and B where only A exists, A is inserted and a list holding B comes back.
        /// </summary>
        public ICollection<Guid> StoreVariablesToExtract(Guid simulationCaseId, ICollection<VariablesToExtract> variablesToExtract)
        {
            var repo = RepoWrapper.Repository<VariableDefinition>();

            var variablesFound = variablesToExtract.Where(v => repo.GetByKey(v.VariableDefinitionId) != null).ToList();

            // Recomputes the missing ids with a second round of lookups rather than reusing
            // variablesFound.
            var variablesNotFound = GetNotFoundVariables(variablesToExtract.Select(v => v.VariableDefinitionId)).ToList();

            RepoWrapper.BulkInsert(variablesFound);
            RepoWrapper.BulkSave();

            return variablesNotFound;
        }


        /// <summary>
        /// Returns the ids with no matching VariableDefinition, in input order and with duplicates
        /// kept. The input is enumerated twice, and an empty input gives an empty list.
        /// </summary>
        public ICollection<Guid> GetNotFoundVariables(IEnumerable<Guid> variableToExtractIds)
        {
            var repo = RepoWrapper.Repository<VariableDefinition>();

            var variablesToExtractFound = variableToExtractIds.Where(v => repo.GetByKey(v) != null).ToList();

            return variableToExtractIds
                    .Where(var => !variablesToExtractFound.Contains(var))
                    .ToList();
        }
        /// <summary>
        /// Materialised with ToList, so the query runs here and not later in the caller.
        /// </summary>
        public ICollection<VariablesToExtract> GetVariablesToExtract(Guid scenarioExecutionRequestId)
        {
            return RepoWrapper.Repository<VariablesToExtract>()
                                                             .GetMany(
                                                                predicate: c => c.ScenarioExecutionRequestId == scenarioExecutionRequestId)
                                                             .ToList();
        }

        private string IdentifierToBlockName(string identifier, string caseType)
        {
            int streamsIndex = identifier.LastIndexOf("Streams");
            int blockIndex;
            if (caseType.Equals("Aspen Plus"))
            {
                blockIndex = identifier.LastIndexOf("Blocks");
            }
            else if (caseType.Equals("Hysys"))
            {
                blockIndex = identifier.LastIndexOf("UnitOps");
            }
            else
            {
                throw new Exception("Unknow CaseType");
            }
            if (streamsIndex > blockIndex)
            {
                return identifier.Substring(streamsIndex).Split('.')[1];
            }
            else
            {
                return identifier.Substring(blockIndex).Split('.')[1];
            }
        }

        /// <summary>
        /// Checks whether there is enough space for the Runs given the current number of stored rows (variablesToExtract * numberofRuns < AvailableSpace in variableValue)
        /// </summary>
        /// <returns></returns>
        public bool CheckAvailableSpaceForRuns(ScenarioExecutionRequestDTO scenarioExecutionRequestDTO)
        {
            int totalNumberOfVariableValues = 0;

            // Only the ids of the case's simulation objects are loaded, so they can be used to
            // count the definitions that belong to the case.
            List<Guid> simulationObjectsIds = RepoWrapper.Repository<SimulationObject>()
                                                        .GetMany(so => so.SimulationCaseId == scenarioExecutionRequestDTO.SimulationCaseId)
                                                        .Select(so => so.SimulationObjectId).ToList();

            int countall = RepoWrapper.Repository<VariableDefinition>()
                .GetMany(vd => simulationObjectsIds.Contains(vd.SimulationObjectId))
                .Count();

            // A null or empty selection means every variable of the case is stored, so the full
            // definition count is used.
            if (scenarioExecutionRequestDTO.VariablesToExtract == null || scenarioExecutionRequestDTO.VariablesToExtract.Count == 0)
            {
                //LOAD ALL
                totalNumberOfVariableValues = countall;
            }
            else
            {
                totalNumberOfVariableValues = scenarioExecutionRequestDTO.VariablesToExtract.Count;
            }

            // One stored value per variable per run. For example, 50 variables and 200 runs need
            // 10,000 rows.
            totalNumberOfVariableValues *= scenarioExecutionRequestDTO.Runs.Count;

            double usedSize = UsedSize();

            double rowSize = 90.0; //about 90 bytes

            // usedSize is in MB. The difference is converted to bytes. With 2048 MB used, (10240 -
            // 2048) * 1048576 = 8,589,934,592 bytes, and dividing by the 90-byte row size gives
            // about 95,443,718 rows.
            double freeSize = (10240 - usedSize) * (1024.0 * 1024.0);
                        

            double numberOfAvailableRows = freeSize / rowSize;

            _logger.LogInformation(string.Format("current db Size is {0}", usedSize));
            _logger.LogInformation(string.Format("current db available is {0}", freeSize));
            _logger.LogInformation(string.Format("available rows: {0}", numberOfAvailableRows));
            _logger.LogInformation(string.Format("number of variables to store: {0}", totalNumberOfVariableValues));

            // A request that exactly fills the available rows still passes. When usedSize is above
            // 10240, freeSize is negative and every request fails, including one that needs zero
            // rows.
            if (totalNumberOfVariableValues <= numberOfAvailableRows)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The wrapper returns the size as text in MB, and double.Parse reads it with the current
        /// culture's number format.
        /// </summary>
        public double UsedSize()
        {
            double currentDBsizeInMB = 0;
            try
            {
                // Size text that does not parse throws, so it is not taken as an empty database.
                currentDBsizeInMB = double.Parse(RepoWrapper.GetDataBaseSize());
            }
            catch (Exception e)
            {
                // Failures while reading the size are logged and rethrown, not reported as 0.
                _logger.LogError(e.Message, e);
                throw;
            }
            return currentDBsizeInMB;
        }

        /// <summary>
        /// Any earlier queue entry for the same request is removed first, so this path leaves one
        /// entry per request, marked qProcessing. The delete and the create are saved in two
        /// separate BulkSave calls.
        /// </summary>
        public ExecutionQueueInfo SaveExecutionInfoToDB(ScenarioExecutionRequest request, int maxDegreeOfParallelism)
        {
            ExecutionQueueInfo executionQueue = new ExecutionQueueInfo
            {
                ScenarioExecutionRequestId = request.ScenarioExecutionRequestId,
                MaxNumberOfSimulators = maxDegreeOfParallelism,
                InQueueStatus = ExecutionQueueInfoStatus.qProcessing
            };

            DeleteWorkFromQueue(request.ScenarioExecutionRequestId);

            RepoWrapper.Repository<ExecutionQueueInfo>().Create(executionQueue);
            RepoWrapper.BulkSave();

            // The navigation property is set after saving, so it only fills in the object returned
            // to the caller.
            executionQueue.ScenarioExecutionRequest = request;
            return executionQueue;
        }

        /// <summary>
        /// Removes only the first entry that matches the key and saves at once. It returns whether
        /// an entry was found and removed.
        /// </summary>
        public bool DeleteWorkFromQueue(Guid key)
        {
            var repository = RepoWrapper.Repository<ExecutionQueueInfo>();
            Boolean isDeleted = false;

            ExecutionQueueInfo info = repository.GetFirstOrDefault(predicate: e => e.ScenarioExecutionRequestId == key);
            if (info != null)
            {
                repository.Delete(info);
                RepoWrapper.BulkSave();
                isDeleted = true;
            }
            return isDeleted;
        }

        /// <summary>
        /// Returns null both when the request does not exist and when the request exists but its
        /// case loads as null.
        /// </summary>
        public SimulationCase GetSimulationCase(Guid scenarioRequestId)
        {
            ScenarioExecutionRequest request = RepoWrapper.Repository<ScenarioExecutionRequest>()
                                                                                 .GetFirstOrDefault(
                                                                                     predicate: (r => r.ScenarioExecutionRequestId.Equals(scenarioRequestId)),
                                                                                     include: (source => source.Include(t => t.SimulationCase)),
                                                                                     disableTracking: true);

            if (request != null)
            {
                return request.SimulationCase;
            }
            return null;
        }

        /// <summary>
        /// Opens a context on the archived database's connection string and disposes it before
        /// returning. The runs are loaded eagerly and untracked, so they stay readable after the
        /// context is gone. Returns null if the archive has no matching request.
        /// </summary>
        public ScenarioExecutionRequest getRequestRunStatusFromArchive(Guid archivedDbIdentifier, Guid scenarioExecutionRequestId)
        {
            ScenarioExecutionRequest request = null;
            using (RepositoryContext dbContext = new RepositoryContext(_utilities.ArchivedDbConnectionString(archivedDbIdentifier)))
            {
                IRepositoryWrapper dbReader = new RepositoryWrapper(dbContext);
                request = dbReader.Repository<ScenarioExecutionRequest>()
                                   .GetFirstOrDefault(
                                        predicate: c => c.ScenarioExecutionRequestId == scenarioExecutionRequestId,
                                                       include: source => source.Include(t => t.Runs),
                                        disableTracking: true
                                  );
            }
            return request;
        }

    }
}
