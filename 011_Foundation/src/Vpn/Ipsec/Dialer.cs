/*
 * Dials a RAS entry asynchronously and turns the dialer's completion event into a task result.
 * DialAsync attaches its error, state and completion handlers to the one dialer created in the
 * constructor. InternalDialAsync then starts the dial and waits for the completion event, and
 * DialAsync awaits the outcome that HandleDialCompleted recorded. The handlers are detached again
 * on every exit, and RAS exceptions are rethrown as VPN exceptions.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Vpn.Ipsec.Ras;
using NLog;

namespace Foundation.Vpn.Ipsec
{
    internal sealed class Dialer : IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once per Dialer from the factory and released by Dispose.
        /// </summary>
        private readonly IDialer _rasDialer;

        public Dialer([NotNull] IRasFactory rasFactory)
        {
            Check.NotNull(rasFactory, nameof(rasFactory));

            _rasDialer = rasFactory.CreateDialer();
        }

        public async Task<ConnectionHandle> DialAsync([NotNull] IEntry entry, [NotNull] NetworkCredential credential, CancellationToken cancellationToken)
        {
            Check.NotNull(entry, nameof(entry));
            Check.NotNull(credential, nameof(credential));

            Logger.Trace(CultureInfo.InvariantCulture, "Start dialing {0}", entry.ProfileName);

            // Filled by HandleDialCompleted. Its task, not the handle InternalDialAsync returns,
            // gives DialAsync's result, so a cancelled or failed dial surfaces as a cancelled or
            // faulted task.
            var concludedTaskCompletionSource = new TaskCompletionSource<ConnectionHandle>();
            EventHandler<DialCompletedEventArgs> dialCompletedHandler = (sender, e) => HandleDialCompleted(e, concludedTaskCompletionSource);
            _rasDialer.Error += RasDialerOnError;
            // Subscribed before InternalDialAsync adds its own completion handler. With a default
            // event, handlers run in subscription order, so the outcome is recorded before
            // InternalDialAsync's wait ends.
            _rasDialer.DialCompleted += dialCompletedHandler;
            _rasDialer.StateChanged += HandleDialStateChanged;
            try
            {
                // Returns once the completion event has fired; the handle it returns is not used
                // here.
                await InternalDialAsync(entry, credential, cancellationToken).ConfigureAwait(false);
                // Yields the handle, the cancellation or the VPN exception that
                // HandleDialCompleted set.
                return await concludedTaskCompletionSource.Task.ConfigureAwait(false);
            }
            catch (RasException e)
            {
                // Covers RAS errors thrown directly by StartDial. Errors reported through the
                // completion event are converted in HandleDialCompleted instead.
                throw e.ToVpnException();
            }
            finally
            {
                // Detached on success, failure and cancellation alike, so a later dial on the same
                // dialer cannot complete this call's source.
                _rasDialer.Error -= RasDialerOnError;
                _rasDialer.DialCompleted -= dialCompletedHandler;
                _rasDialer.StateChanged -= HandleDialStateChanged;
            }
        }

        public void Dispose()
        {
            _rasDialer.Dispose();
        }

        private void HandleDialStateChanged(object sender, ValueEventArgs<RasDialState> e)
        {
            Logger.Trace($"{nameof(HandleDialStateChanged)}: {e.Value}");
        }

        /// <summary>
        /// Connected takes priority over Cancelled, and Cancelled over any error. The TrySet calls
        /// keep a second completion from throwing.
        /// </summary>
        private void HandleDialCompleted([NotNull] DialCompletedEventArgs e, [NotNull] TaskCompletionSource<ConnectionHandle> concludedTaskCompletionSource)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}: Connected={1} Cancelled={2} TimedOut={3}", nameof(HandleDialCompleted), e.Connected, e.Cancelled, e.TimedOut);
            if (e.Connected)
            {
                concludedTaskCompletionSource.TrySetResult(e.Handle);
            }
            else
            {
                if (e.Cancelled)
                {
                    concludedTaskCompletionSource.TrySetCanceled();
                }
                else
                {
                    if (e.Error != null)
                    {
                        // RAS errors use their own VPN conversion; any other error is wrapped with
                        // its message and kept as the inner exception.
                        if (e.Error is RasException rasException)
                        {
                            concludedTaskCompletionSource.TrySetException(rasException.ToVpnException());
                        }
                        else
                        {
                            concludedTaskCompletionSource.TrySetException(new VpnAdapterException(e.Error.Message, e.Error));
                        }
                    }
                    else
                    {
                        // A dial that ends neither connected nor cancelled and with no error, as a
                        // timeout may, still fails the call instead of leaving it waiting.
                        concludedTaskCompletionSource.TrySetException(new VpnAdapterException(e.TimedOut ? "The dial timed out." : "The dial did not connect.", null));
                    }
                }
            }
        }

        private async Task<ConnectionHandle> InternalDialAsync([NotNull] IEntry entry, [NotNull] NetworkCredential credential, CancellationToken token)
        {
            var dialCompletedTcs = new TaskCompletionSource<object>();
            // When the token fires, the registration cancels the dial in progress. Disposing it at
            // the end of the using stops a later cancellation from reaching the dialer.
            using (token.Register(_rasDialer.CancelDial))
            {
                // Only signals that the dial ended; DialAsync's handler reads the outcome itself.
                EventHandler<DialCompletedEventArgs> dialCompletedHandler = (sender, args) => { dialCompletedTcs.TrySetResult(null); };
                _rasDialer.DialCompleted += dialCompletedHandler;
                try
                {
                    // The handle StartDial gives is returned only after the completion event
                    // fires.
                    var handle = _rasDialer.StartDial(entry, credential);
                    await dialCompletedTcs.Task.ConfigureAwait(false);
                    return handle;
                }
                finally
                {
                    // Detached also when StartDial throws, so no handler is left on the dialer.
                    _rasDialer.DialCompleted -= dialCompletedHandler;
                }
            }
        }

        private void RasDialerOnError(object sender, System.IO.ErrorEventArgs e)
        {
            Logger.Warn(e.GetException(), nameof(RasDialerOnError));
        }
    }
}
