/*
 * Holds reusable BatchConsumer objects in a concurrent blocking bag with no ordering, so parallel
 * workers borrow one with Get and return it with Put.
 */
using BelneLia.SimulationService.Entities;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace BelneLia.MultiCase.BusinessLogic
{
    [ExcludeFromCodeCoverage]
    public class BatchConsumerPool
    {
        public BatchConsumerPool()
        {
            Consumers = new BlockingCollection<BatchConsumer>(new ConcurrentBag<BatchConsumer>());
        }

        private BlockingCollection<BatchConsumer> Consumers { get; set; }

        /// <summary>
        /// Until set, this is the default token, which never cancels. Once it is cancelled, Get and
        /// Put throw OperationCanceledException.
        /// </summary>
        public CancellationToken Token { get; set; }

        public BatchConsumer Get()
        {
            // Blocks while the pool is empty, until another thread calls Put or Token is
            // cancelled.
            return Consumers.Take(Token);
        }

        public void Put(BatchConsumer c)
        {
            Consumers.Add(c, Token);
        }
    }
}
