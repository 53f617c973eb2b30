/*
 * Resolves dotted variable paths to variable definitions and loads their recorded values for a
 * scenario execution request. Paths are reduced to names by ExtractVariableName and matched
 * against independent definitions on the simulation objects of the request's case. The resulting
 * ids feed the value queries. Those queries use the live repository unless the request has an
 * archive identifier, in which case a short-lived context on the archive connection is queried
 * instead.
 */
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using BelneLia.MultiCase.BusinessLogic.Interfaces;
using Newtonsoft.Json;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class ScenarioExecutionResultService : IScenarioExecutionResultService
    {
        private readonly IRepositoryWrapper RepoWrapper;
        private ILogger<ScenarioExecutionResultService> Logger;
        private UtilitiesService _utilities;

        public ScenarioExecutionResultService(IRepositoryWrapper repoWrapper, ILogger<ScenarioExecutionResultService> logger, UtilitiesService utilities)
        {
            RepoWrapper = repoWrapper;
            Logger = logger;
            _utilities = utilities;
        }

        public IEnumerable<Guid> GetVariableDefinitionIds(List<string> varPaths, Guid ScenarioRequestId)
        {
            var variableDefinition = GetVariableDefinition(varPaths, ScenarioRequestId);
            return variableDefinition.Select(vd => vd.VariableDefinitionId);
        }

        public IQueryable<VariableDefinition> GetVariableDefinition(List<string> varPaths, Guid ScenarioRequestId)
        {
            var request = RepoWrapper.Repository<ScenarioExecutionRequest>().GetByKey(ScenarioRequestId);
            // The request is expected to be found, and its case id limits the search to that
            // case's simulation objects.
            var caseId = request.SimulationCaseId;

            //Extracting the Variable name from varPath
            var names = varPaths.Select(p =>
            {
                return ExtractVariableName(p);
            }
            );

            // Object ids are materialized into a list so the definition filter can test membership
            // against them.
            var objectIds = RepoWrapper.Repository<SimulationObject>().GetMany(so => so.SimulationCaseId == caseId).Select(so => so.SimulationObjectId).ToList();

            // Only independent definitions whose name equals an extracted name are kept; the query
            // is returned unexecuted as an IQueryable.
            var variableDefinition = RepoWrapper.Repository<VariableDefinition>().GetMany(vd => vd.IsDependent == false && objectIds.Contains(vd.SimulationObjectId) && names.Any(n => n == vd.Name));

            return variableDefinition;
        }

        public List<VariableValue> GetVariableValues(List<Guid> variableDefinitionIds, Guid scenarioExecutionRequestId)
        {
            var archivedIdentifier = _utilities.RequestArchievedDBIdentifier(scenarioExecutionRequestId);

            // A non-null identifier means the request's data is in an archive database, so the
            // live tables are not queried at all.
            if(archivedIdentifier != null)
            {
                return GetValuesFromArchive(archivedIdentifier.Value, variableDefinitionIds, scenarioExecutionRequestId);
            }

            // Only values from runs with Normal status are returned, with VariableDefinition and
            // Run loaded with each value.
            var variableValues = RepoWrapper.Repository<VariableValue>().GetMany(
                                v => variableDefinitionIds.Contains(v.VariableDefinitionId)
                                && v.Run.ScenarioExecutionRequestId == scenarioExecutionRequestId
                                && v.Run.Status == RunStatus.Normal,
                                include: source => source.Include(v => v.VariableDefinition)
                                            .Include(v => v.Run)
                                ).ToList();

            return variableValues;
        }

        public List<Run> GetRunsResults(Guid scenarioExecutionRequestId)
        {
            // Unlike GetVariableValues, this returns every run of the request regardless of status
            // and never consults the archive.
            List<Run> runs = RepoWrapper.Repository<Run>().GetMany(r => r.ScenarioExecutionRequestId == scenarioExecutionRequestId, include: source => source.Include(r => r.VariableValues)).ToList();

            return runs;
        }

        public List<VariableValue> GetVariablesByRun(List<Guid> variableDefinitionIds, Run r)
        {
            // Filters by run id only, with no run-status check, and loads VariableDefinition but
            // not Run.
            var variableValues = RepoWrapper.Repository<VariableValue>().GetMany(
                                        v => variableDefinitionIds.Contains(v.VariableDefinitionId)
                                            && v.RunId == r.RunId
                                        , include: source => source.Include(v => v.VariableDefinition)
                                        ).ToList();
            return variableValues;
        }

        public Guid? RequestArchievedDBIdentifier(Guid scenarioExecutionRequestId)
        {
            var archivedDate = RepoWrapper.Repository<RequestArchivedDate>().GetFirstOrDefault(r => r.ScenarioExecutionRequestId == scenarioExecutionRequestId);
            // Null when the request has no archived-date record; otherwise it is that record's
            // archive identifier.
            return archivedDate?.ArchivedDBIdentifier;
        }

        /// <summary>
        /// Get variable values from Archived DB specified by archivedDbIdentifier hosted in the same sql
        /// </summary>
        public List<VariableValue> GetValuesFromArchive(Guid archivedDbIdentifier, List<Guid> variableDefinitionIds, Guid scenarioExecutionRequestId)
        {
            var variableValues = new List<VariableValue>();

            using (var ctx = new RepositoryContext(_utilities.ArchivedDbConnectionString(archivedDbIdentifier)))
            {
                var archiveRepoWrapper = new RepositoryWrapper(ctx);

                // ToList runs the query inside the using block; deferring it would enumerate after
                // the per-call context is disposed.
                variableValues = archiveRepoWrapper.Repository<VariableValue>().GetMany(
                     v => variableDefinitionIds.Contains(v.VariableDefinitionId)
                    && v.Run.ScenarioExecutionRequestId == scenarioExecutionRequestId
                    && v.Run.Status == RunStatus.Normal,
                    include: source => source.Include(v => v.VariableDefinition)
                    .Include(v => v.Run)).ToList();
            }

            return variableValues;
        }

        /// <summary>
        /// Container segment names that ExtractVariableName skips while looking for the owning
        /// object segment.
        /// </summary>
        private static string[] predefinedSegments = { "FlowSheetObjects", "Streams", "UnitOps", "Logicals", "Utilities", "My SubFlowsheet.Streams" };

        private static string ExtractVariableName(string identifier)
        {
            // Segments 0 and 1 are never inspected. From index 2, the first non-container segment
            // is taken as the owner, and all later segments form the name. For example,
            // "A.B.UnitOps.Pump1.Outlet.Pressure" gives "Outlet.Pressure", and "A.B.Streams.S1"
            // gives "S1" because S1 is last.
            string[] segments = identifier.Split('.');

            for (int i = 2; i < segments.Length; i++)
            {
                if (!predefinedSegments.Contains(segments[i]))
                {
                    if (i == segments.Length - 1)
                    {
                        return segments[i];
                    }
                    else
                    {
                        // If the next segment is a container, the loop moves on;
                        // "A.B.S1.Streams.X" skips S1 and Streams and returns "X".
                        if (!predefinedSegments.Contains(segments[i + 1]))
                        {
                            var varName = segments[i + 1];
                            for (int j = i + 2; j < segments.Length; j++)
                            {
                                varName = varName + "." + segments[j];
                            }
                            return varName;
                        }
                    }
                }

            }
            // Reached when every segment from index 2 on is a container or the path has fewer than
            // three segments.
            return "";
        }
    }
}
