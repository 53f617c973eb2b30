/*
 * Hands one batch of compiled results to OfflineResultsSavingService for a fixed scenario
 * execution request, timing the save through the diagnostics time logger.
 */
using BelneLia.SimulationService.DiagnosticTools;
using System;
using BelneLia.SimulationService.Entities;
using System.Linq;

namespace BelneLia.MultiCase.BusinessLogic
{
    public class BatchConsumer
    {
        private Guid ScenarioExecutionRequestId;
        private OfflineResultsSavingService OfflineDatabaseService { get; set; }
        private Diagnostics Diagnostics { get; set; }

        public BatchConsumer(Guid scenarioExecutionRequestId, Diagnostics diagnostics, OfflineResultsSavingService offlineService)
        {
            ScenarioExecutionRequestId = scenarioExecutionRequestId;
            Diagnostics = diagnostics;
            OfflineDatabaseService = offlineService;
        }

        public void Save(CompiledResults resultsToSave)
        {
            // Null results and batches with no variable values are skipped, with no log entry and
            // no call to Consume.
            if (resultsToSave != null && resultsToSave.VariableValues.Count > 0)
            {
                string ids = string.Join(",", resultsToSave.RunIds);
                int idsLength = resultsToSave.RunIds.Count;
                // For run ids 3 and 7 the label reads SaveResults for runids (2):3,7, listed in
                // the collection's enumeration order.
                string metric = $"SaveResults for runids ({idsLength}):{ids}";
                Diagnostics.TimeLogger.Log(metric, "ConsumeExtractedSimulationResults", (log) =>
                {
                    // Whatever Consume returns is added onto the log entry's Error with +=, inside
                    // the timed callback.
                    log.Error += OfflineDatabaseService.Consume(resultsToSave, ScenarioExecutionRequestId);
                });
            }
        }
    }
}
