/*
 * Keeps a set of in-flight RPC tasks, each with a text description, so that shutdown can wait for
 * them. Watch adds a task and attaches a continuation that removes it again on completion. WaitAll
 * blocks on a snapshot of the set up to a timeout and logs a warning if it runs out.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using NLog;

namespace Foundation.Rpc.Client.Internal
{
    internal sealed class RpcInvocations
    {
        [NotNull] private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        [NotNull] private readonly ConcurrentDictionary<Task, string> _watchedTasks;

        public RpcInvocations()
        {
            _watchedTasks = new ConcurrentDictionary<Task, string>();
        }

        public void Watch([NotNull] Task task, [NotNull] string description)
        {
            Check.NotNull(task, nameof(task));
            Check.NotNull(description, nameof(description));

            // TryAdd rejects a task already watched, so each task gets exactly one removal
            // continuation and keeps its first description.
            if (_watchedTasks.TryAdd(task, description))
            {
                // Runs on completion of any kind, whether success, fault or cancellation, on the
                // default scheduler.
                task.ContinueWith(OnWatchedTaskCompleted, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        public void WaitAll(TimeSpan timeout)
        {
            // Both snapshots are taken up front, so tasks watched after this point are not waited
            // on.
            var tasks = _watchedTasks.Keys.ToArray();
            // The descriptions are taken separately from the tasks, so the warning may name a task
            // that finished in between.
            var descriptions = _watchedTasks.Values;

            try
            {
                if (!Task.WaitAll(tasks, timeout))
                {
                    // Lists every description from the snapshot, not only the tasks that are still
                    // running.
                    Logger.Warn(CultureInfo.InvariantCulture,
                                "One of the following RPC invocations did not complete within timeout [{0}] on dispose: {1}",
                                timeout,
                                string.Join(";", descriptions));
                }
            }
            catch (AggregateException)
            {
                // ignore faulted or cancelled tasks
            }
        }

        /// <summary>
        /// Called by the continuation from Watch, so a completed task leaves the set and is not
        /// waited on again.
        /// </summary>
        private void OnWatchedTaskCompleted(Task watchedTask)
        {
            _watchedTasks.TryRemove(watchedTask, out _);
        }
    }
}
