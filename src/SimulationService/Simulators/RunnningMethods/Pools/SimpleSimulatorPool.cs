using System;
using System.Collections.Concurrent;
using System.Threading;
using Simulators;

namespace BelneLia.SimulationService.Simulators.RunnningMethods.Pools
{
    /// <summary>
    /// The free simulators of a running method. Get waits for one until CancellationToken is
    /// cancelled.
    /// </summary>
    public class SimpleSimulatorPool
    {
        private readonly BlockingCollection<ISimulator> _simulators = new BlockingCollection<ISimulator>(new ConcurrentQueue<ISimulator>());

        public CancellationToken CancellationToken { get; set; }

        public ISimulator Get() => _simulators.Take(CancellationToken);

        public void Put(ISimulator simulator) => _simulators.Add(simulator);

        /// <summary>
        /// Takes a simulator, hands it to the action and puts it back.
        /// </summary>
        public void BorrowSimulator(Action<ISimulator> action)
        {
            var simulator = Get();
            try
            {
                action(simulator);
            }
            finally
            {
                Put(simulator);
            }
        }

        /// <summary>
        /// Closes the simulators left in the pool.
        /// </summary>
        public void CloseSimulators()
        {
            while (_simulators.TryTake(out var simulator))
            {
                simulator.Dispose();
            }
        }
    }
}
