/*
 * Counts worker threads out of and back into a fixed pool, letting at most one caller block until
 * enough threads come back. TryWaitForAvailableThreads either checks threads out at once or
 * records the request with a completion source. CheckInThreads returns threads and, once the
 * recorded request fits, checks those threads out for the waiter and completes its task. All
 * counters change under one lock, so callers must check in exactly the count they checked out.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace BelneLia.MultiCase.BusinessLogic.ExecutionSequence
{
    public class ConcurrentThreadsManager
    {
        public int MaxNumberOfWorkingThreads {get; private set;}
        public int ReservedThreads {get; private set;}
        public int CurrentlyUsedThreads {get; private set;}
        public int AvailableThreads {get; private set;}
        /// <summary>
        /// Thread count of the single pending request; zero means nobody is waiting.
        /// </summary>
        private int WaitingForThreads {get; set;}
        private TaskCompletionSource<bool> WaitForAvailableThreadsCompletionSource {get; set;}

        private object CheckInCheckOutLock = new object();

        public ConcurrentThreadsManager(int maxNumberOfWorkingThreads, int reservedThreads)
        {
            MaxNumberOfWorkingThreads = maxNumberOfWorkingThreads;
            ReservedThreads = reservedThreads;
            // Every later change moves the same count between AvailableThreads and
            // CurrentlyUsedThreads, so the two always sum to the maximum.
            AvailableThreads = MaxNumberOfWorkingThreads;
        }

        public bool TryWaitForAvailableThreads(int threadCount, CancellationToken ct)
        {
            var waiting = true;
            lock(CheckInCheckOutLock)
            {
                // When enough threads are free, they are taken immediately and the method returns
                // true without blocking.
                if(AreThreadsAvailable(threadCount))
                {
                    waiting = false;
                    CheckOutThreads(threadCount);
                }
                else
                {
                    // Only one waiter can be recorded; a second caller that cannot be served gets
                    // an exception instead of queuing.
                    if (WaitingForThreads != 0)
                    {
                        throw new BusinessLogicException("There was a previously pending request to wait for available threads.", StatusCodes.Status500InternalServerError);
                    }

                    WaitForAvailableThreadsCompletionSource = new TaskCompletionSource<bool>();
                    WaitingForThreads = threadCount;
                }
            }
            // Blocking happens outside the lock so that CheckInThreads can take the lock and
            // complete the task.
            if(waiting)
            {
                var ret = true;
                var waitingTask = WaitForAvailableThreadsCompletionSource.Task;
                try
                {
                    waitingTask.Wait(ct);
                }
                catch (System.OperationCanceledException)
                {
                    // Clears the pending request so that later check-ins do not check threads out
                    // for a caller that has already given up; threads a check-in already checked
                    // out for it are checked back in.
                    lock(CheckInCheckOutLock)
                    {
                        WaitingForThreads = 0;
                        if (waitingTask.IsCompleted)
                        {
                            CheckInThreads(threadCount);
                        }
                    }
                    // False tells the caller it holds no threads and must not check any in.
                    ret = false;
                }
                return ret;
            }
            return true;
        }

        public void CheckInThreads(int threadCount)
        {
            lock(CheckInCheckOutLock)
            {
                AvailableThreads += threadCount;
                CurrentlyUsedThreads  -= threadCount;

                // if there are pending requests for threads, and threads are now available, then return them
                if (WaitingForThreads != 0 && AreThreadsAvailable(WaitingForThreads) && !WaitForAvailableThreadsCompletionSource.Task.IsCanceled)
                {
                    // For example, with a maximum of 8, 6 in use and a waiter needing 4, checking
                    // in 2 leaves 4 available, so those 4 are checked out for the waiter before
                    // its task is released.
                    CheckOutThreads(WaitingForThreads);
                    WaitingForThreads = 0;
                    WaitForAvailableThreadsCompletionSource.SetResult(true);
                }
            }
        }

        private void CheckOutThreads(int threadCount)
        {
            AvailableThreads -= threadCount;
            CurrentlyUsedThreads += threadCount;
        }

        private bool AreThreadsAvailable(int threadCount)
        {
            // Equal counts fit: with 4 available, a request for 4 succeeds.
            return AvailableThreads >= threadCount;
        }
    }
}
