using System;
using System.IO;
using BelneLia.SimulationService.DiagnosticTools;

namespace Simulators
{
    /// <summary>
    /// Opens a case file in the simulator of its kind: a .hsc case in a single-run simulator, a
    /// .bkp case in a batch simulator.
    /// </summary>
    public static class SimulatorFactory
    {
        public static ISimulator MakeSimulator(string caseFilePath, Diagnostics diagnostics)
        {
            return MakeSimulator(caseFilePath, diagnostics, false, Guid.Empty);
        }

        public static ISimulator MakeSimulator(string caseFilePath, Diagnostics diagnostics, bool forExecution, Guid scenarioExecutionRequestId)
        {
            switch (Path.GetExtension(caseFilePath).ToLowerInvariant())
            {
                case ".hsc":
                    return new CaseFileSimulator(caseFilePath);
                case ".bkp":
                    return new BatchCaseFileSimulator(caseFilePath);
                default:
                    throw new NotSupportedException($"No simulator can open {Path.GetFileName(caseFilePath)}");
            }
        }
    }
}
