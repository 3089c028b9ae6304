/*
 * Keeps queued tasks in a linked list and drains them with thread-pool work items, each of which
 * loops over the list until the list is empty or held. The lock on _tasks guards the list, the
 * worker count and the pause flag, and StartWorkers must run inside that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelraVex.ObmeRix
{
    /// <summary>
    /// Runs the queued tasks on at most a given number of thread-pool threads at once. While paused,
    /// the tasks already running go on, and no queued task starts until Continue is called. Once
    /// the token is cancelled, a pause no longer holds the queued tasks back, so that they can end.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> _tasks = new();
        private readonly int _maxDegreeOfParallelism;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Counts work items that are queued and not yet returned; it rises only in StartWorkers
        /// and falls only as a worker leaves.
        /// </summary>
        private int _runningWorkers;
        private bool _paused;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
            : this(maxDegreeOfParallelism, CancellationToken.None)
        {
        }

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism, CancellationToken cancellationToken)
        {
            // With a limit below one, no worker would ever start and queued tasks would never run.
            if (maxDegreeOfParallelism < 1)
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));

            _maxDegreeOfParallelism = maxDegreeOfParallelism;
            _cancellationToken = cancellationToken;
            // Restarts workers that left during a pause; if the token is already cancelled,
            // Register runs this callback at once.
            _cancellationToken.Register(() =>
            {
                lock (_tasks)
                    StartWorkers();
            });
        }

        public override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

        public bool IsPaused
        {
            get
            {
                lock (_tasks)
                    return _paused;
            }
        }

        public void Pause()
        {
            lock (_tasks)
                _paused = true;
        }

        public void Continue()
        {
            lock (_tasks)
            {
                _paused = false;
                StartWorkers();
            }
        }

        private bool IsHeld => _paused && !_cancellationToken.IsCancellationRequested;

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                StartWorkers();
            }
        }

        /// <summary>
        /// Starts workers up to the limit; called under the lock.
        /// </summary>
        private void StartWorkers()
        {
            // Starts one worker per queued task beyond the running count: with a limit of 4, one
            // running worker and two queued tasks, one worker starts, and then 2 > 2 ends the
            // loop.
            while (!IsHeld && _runningWorkers < _maxDegreeOfParallelism && _tasks.Count > _runningWorkers)
            {
                _runningWorkers++;
                ThreadPool.UnsafeQueueUserWorkItem(_ => RunQueuedTasks(), null);
            }
        }

        private void RunQueuedTasks()
        {
            while (true)
            {
                Task task;
                lock (_tasks)
                {
                    // The worker decrements under the same lock as the check in StartWorkers, so a
                    // task queued meanwhile is either taken here or makes a new worker start.
                    if (IsHeld || _tasks.Count == 0)
                    {
                        _runningWorkers--;
                        return;
                    }

                    task = _tasks.First.Value;
                    _tasks.RemoveFirst();
                }

                TryExecuteTask(task);
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            lock (_tasks)
            {
                // Inlining is refused while the scheduler is held, so a pause cannot be bypassed.
                if (IsHeld)
                    return false;
            }

            // A queued task runs inline only after it is removed from the list, so no worker can
            // also take it.
            if (taskWasPreviouslyQueued && !TryDequeue(task))
                return false;

            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (_tasks)
                return _tasks.Remove(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (_tasks)
                return _tasks.ToArray();
        }
    }
}
