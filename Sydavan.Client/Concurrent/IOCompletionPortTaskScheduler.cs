using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Runs the requests to one remote host on a fixed set of dedicated background threads, so
    /// that a slow host holds its own threads and not the shared thread pool's.
    /// </summary>
    internal class IOCompletionPortTaskScheduler : TaskScheduler
    {
        private BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        private int _maxConcurrencyLevel;

        public IOCompletionPortTaskScheduler(int maxConcurrencyLevel, int numberOfThreads)
        {
            _maxConcurrencyLevel = maxConcurrencyLevel;
            for (int i = 0; i < numberOfThreads; i++)
            {
                Thread worker = new Thread(() =>
                {
                    foreach (Task task in _tasks.GetConsumingEnumerable())
                    {
                        TryExecuteTask(task);
                    }
                });
                worker.IsBackground = true;
                worker.Start();
            }
        }

        public override int MaximumConcurrencyLevel
        {
            get
            {
                return _maxConcurrencyLevel;
            }
        }

        protected override void QueueTask(Task task)
        {
            _tasks.Add(task);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _tasks.ToArray();
        }
    }
}
