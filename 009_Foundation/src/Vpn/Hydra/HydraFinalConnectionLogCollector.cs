/*
 * Gathers the hydra connection log in the background right after a connection is made. The
 * constructor starts a task that fills the log at once, again five seconds later, and again thirty
 * seconds after that. The task always completes the consumer at the end. DisposeAsync cancels the
 * remaining waits and awaits the task, so the log is complete by the time it returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Interop;
using Foundation.ExtProc.Hydra;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraFinalConnectionLogCollector : IAsyncDisposable
    {
        private static readonly TimeSpan HydraSucceededDelay = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan HydraFailedDelay = TimeSpan.FromSeconds(30);

        [NotNull]
        private readonly Task _task;

        [NotNull]
        private readonly CancellationTokenSource _cancellationTokenSource;

        public HydraFinalConnectionLogCollector([NotNull] AFVpn host, [NotNull] IVpnConnectionLogConsumer connectionLogConsumer)
        {
            Check.NotNull(host, nameof(host));
            Check.NotNull(connectionLogConsumer, nameof(connectionLogConsumer));

            _cancellationTokenSource = new CancellationTokenSource();
            // Runs on the thread pool so the constructor returns immediately; even the first fill
            // happens on that task.
            _task = Task.Run(() => GatherInfoAsync(host, connectionLogConsumer, _cancellationTokenSource.Token));
        }

        private static async Task GatherInfoAsync([NotNull] AFVpn host, [NotNull] IVpnConnectionLogConsumer connectionLogConsumer, CancellationToken token)
        {
            try
            {
                HydraConnectionLogHelper.FillConnectionLog(host, connectionLogConsumer);

                try
                {
                    // Cancellation during either wait skips the remaining fills.
                    await Task.Delay(HydraSucceededDelay, token).ConfigureAwait(false);
                    HydraConnectionLogHelper.FillConnectionLog(host, connectionLogConsumer);

                    // The waits add up, so the last fill comes about 35 seconds after the first.
                    await Task.Delay(HydraFailedDelay, token).ConfigureAwait(false);
                    HydraConnectionLogHelper.FillConnectionLog(host, connectionLogConsumer);
                }
                catch (OperationCanceledException)
                {
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ExtProcException)
            {
            }
            catch (VpnException)
            {
            }
            finally
            {
                // Complete is called whether cancellation cut the delays short or filling the log
                // failed, so the consumer never waits for an unfinished log.
                connectionLogConsumer.Complete();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The token is cancelled before awaiting, so a pending delay ends at once instead of
            // running out its full time.
            _cancellationTokenSource.Cancel();
            await _task.ConfigureAwait(false);

            Dispose();
        }

        /// <summary>
        /// Disposes only the token source; it neither cancels nor waits for the task.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource.Dispose();
        }
    }
}
