/*
 * Execution settings: how many simulators may be used, one by default, and a cancellation token.
 */
using System.Threading;

namespace BelneLia.SimulationService.Simulators
{
    public class ExecutionOptions
    {
        public int MaxNumberOfSimulators { get; set; } = 1;
        public CancellationToken CancellationToken { get; set; }
    }
}
