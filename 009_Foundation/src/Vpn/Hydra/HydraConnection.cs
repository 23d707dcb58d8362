/*
 * Wraps a running hydra host process as a VPN connection and reports when it ends unexpectedly.
 * The constructor builds the connection info and starts the final connection-log collector, then
 * subscribes to the host's error and exit events. The first of those events marks the connection
 * deceased and may raise Broken; later ones are ignored. DisconnectAsync stops the host and waits
 * for it to settle. DisposeAsync finishes log collection and stops the host, then runs the
 * synchronous Dispose, which releases everything and calls the caller's cleanup action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Interop;
using Foundation.Common.Threading;
using Foundation.ExtProc.Hydra;
using NLog;
using AFVpn = Foundation.ExtProc.Hydra.AFVpn;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraConnection : IVpnConnection
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly AFVpn _host;
        private readonly Action _cleanupAction;

        private readonly HydraConnectionInfo _connectionInfo;
        private readonly HydraFinalConnectionLogCollector _finalLogCollector;
        
        private readonly object _isDeceasedLock;
        private bool _isDeceased;

        public HydraConnection([NotNull] AFVpn host, [NotNull] NetworkDeviceInfo networkDeviceInfo,
            [NotNull] IVpnConnectionLogConsumer connectionLogConsumer, [NotNull] Action cleanupAction)
        {
            Check.NotNull(host, nameof(host));
            Check.NotNull(connectionLogConsumer, nameof(connectionLogConsumer));
            Check.NotNull(cleanupAction, nameof(cleanupAction));

            _host = host;
            _cleanupAction = cleanupAction;

            _finalLogCollector = new HydraFinalConnectionLogCollector(host, connectionLogConsumer);
            _connectionInfo = new HydraConnectionInfo(_host, networkDeviceInfo);

            _isDeceasedLock = new object();

            _host.ErrorOccurred += HostOnErrorOccurred;
            _host.Exited += HostOnExited;
        }

        public event EventHandler<ConnectionBrokenEventArgs> Broken;

        /// <summary>
        /// Yields one waiter for each way the host can finish stopping: a state change to Idle or
        /// Connected, any error, process exit, or the host's Exhausted task. DisconnectAsync hands
        /// them together to WhenAnyCancelRest.
        /// </summary>
        private IEnumerable<Func<CancellationToken, Task>> Listen()
        {
            yield return
                token => TaskServices.WaitForEventAsync<ValueEventArgs<OperationalState>>(
                    handler => _host.StateChanged += handler, handler => _host.StateChanged -= handler,
                    args => args.Value == OperationalState.Idle || args.Value == OperationalState.Connected, token);

            yield return
                token => TaskServices.WaitForEventAsync<ValueEventArgs<OperationalError>>(
                    handler => _host.ErrorOccurred += handler, handler => _host.ErrorOccurred -= handler, token);

            yield return
                token => TaskServices.WaitForEventAsync<ValueEventArgs<int>>(handler => _host.Exited += handler, handler => _host.Exited -= handler, token);

            yield return _ => _host.Exhausted;
        }

        public IVpnConnectionInfo Info => _connectionInfo;

        /// <summary>
        /// The collector is disposed first, so its final log is completed before the host is
        /// stopped.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _finalLogCollector.DisposeAsync().ConfigureAwait(false);
            await _host.Stop(0).ConfigureAwait(false);

            Dispose();
        }

        /// <summary>
        /// Releases in a fixed order: first the log collector and the connection info (which stops
        /// listening for traffic), then the caller's cleanup action, then the event handlers, and
        /// last the host itself.
        /// </summary>
        public void Dispose()
        {
            _finalLogCollector.Dispose();
            _connectionInfo.Dispose();

            _cleanupAction();

            _host.Exited -= HostOnExited;
            _host.ErrorOccurred -= HostOnErrorOccurred;

            _host.Dispose();
        }

        public async Task DisconnectAsync()
        {
            var disconnectErrorToken = new CancellationTokenSource();

            try
            {
                // The waiters are set up before Stop is called, so the event that ends stopping is
                // awaited from the start.
                var wrapper = TaskServices.WhenAnyCancelRest(Listen(), disconnectErrorToken.Token);
                await _host.Stop(0).ConfigureAwait(false);
                await wrapper.ConfigureAwait(false);
            }
            catch (ExtProcException e)
            {
                // Cancels the pending waiters before the host failure is rethrown as a
                // VpnException.
                disconnectErrorToken.Cancel();
                throw new VpnException(e.Message, e);
            }
            finally
            {
                disconnectErrorToken.Dispose();
            }
        }

        private void HostOnErrorOccurred(object sender, ValueEventArgs<OperationalError> e)
        {
            Logger.Trace($"{nameof(HostOnErrorOccurred)}: {e.Value}");

            if (TryTransitToDeceasedState())
            {
                var additionalInfo = ((int)e.Value).ToString(CultureInfo.InvariantCulture);
                // Invalid or expired credentials, denied content access and firewall ACL conflicts
                // are treated as final, so no reconnect is requested. Every other error asks for
                // one. The error is passed on as its number in invariant text.
                var shouldReconnect = e.Value is not (OperationalError.OE_ERR_CREDENTIAL_INVALID or OperationalError.OE_ERR_CREDENTIAL_EXPIRED
                                                          or OperationalError.OE_ERR_CONTENT_ACCESS_DENIED
                                                          or OperationalError.OE_ERR_FIREWAL_ACL_CONFLICT);

                Broken?.Invoke(this, new ConnectionBrokenEventArgs(shouldReconnect, additionalInfo));
            }
        }

        private void HostOnExited(object sender, ValueEventArgs<int> e)
        {
            Logger.Trace($"{nameof(HostOnExited)}: {e.Value}");

            // A zero exit code still uses up the single transition, so a clean exit raises nothing
            // and any later error goes unreported. A non-zero code such as 5 raises Broken with
            // reconnect set and the info "5:Terminated".
            if (TryTransitToDeceasedState() && e.Value != 0)
            {
                var additionalInfo = string.Format(CultureInfo.InvariantCulture, "{0}:Terminated", e.Value);

                Broken?.Invoke(this, new ConnectionBrokenEventArgs(true, additionalInfo));
            }
        }

        /// <summary>
        /// Returns true only for the first caller. The flag is never reset, so Broken is raised at
        /// most once per connection.
        /// </summary>
        private bool TryTransitToDeceasedState()
        {
            lock (_isDeceasedLock)
            {
                if (_isDeceased)
                {
                    return false;
                }

                _isDeceased = true;
                return true;
            }
        }
    }
}
