/*
 * Wraps an established RAS connection as a VPN connection and raises Broken when a watcher on its
 * handle reports a disconnect or an error. The constructor starts watching at once and builds the
 * connection info, which keeps a watcher of its own. DisconnectAsync hangs up through a separate
 * watcher and mutes the Broken path meanwhile, so a requested disconnect is not reported as an
 * interruption. DisposeAsync runs the supplied cleanup before releasing the watchers, while
 * Dispose alone skips the cleanup.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Threading;
using Foundation.Networking;
using Foundation.Vpn.Ipsec.Ras;
using NLog;

namespace Foundation.Vpn.Ipsec
{
    internal sealed class IpsecConnection : IVpnConnection
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IRasFactory _rasFactory;
        private readonly IConnection _connection;
        private readonly IpsecConnectionInfo _connectionInfo;
        /// <summary>
        /// Supplied by the creator and run only from DisposeAsync.
        /// </summary>
        private readonly Func<Task> _cleanupTask;
        private readonly IConnectionWatcher _connectionWatcher;

        public IpsecConnection(
            [NotNull] IRasFactory rasFactory,
            [NotNull] IConnection connection,
            [NotNull] INetworkInterfaceCatalog networkInterfaceCatalog,
            [NotNull] Func<Task> cleanupTask)
        {
            Check.NotNull(rasFactory, nameof(rasFactory));
            Check.NotNull(connection, nameof(connection));
            Check.NotNull(networkInterfaceCatalog, nameof(networkInterfaceCatalog));
            Check.NotNull(cleanupTask, nameof(cleanupTask));

            _rasFactory = rasFactory;
            _connection = connection;
            _cleanupTask = cleanupTask;
            _connectionInfo = new IpsecConnectionInfo(rasFactory, connection, networkInterfaceCatalog);

            _connectionWatcher = rasFactory.CreateConnectionWatcher();
            // Handlers are attached before Watch starts, so an event raised as soon as watching
            // begins still reaches them.
            _connectionWatcher.Disconnected += ConnectionWatcherOnDisconnected;
            _connectionWatcher.Error += ConnectionWatcherOnError;

            _connectionWatcher.Watch(connection.Handle);
        }

        public IVpnConnectionInfo Info => _connectionInfo;

        public event EventHandler<ConnectionBrokenEventArgs> Broken;

        public async ValueTask DisposeAsync()
        {
            // Cleanup runs first and is awaited; if it throws, Dispose is not reached.
            await _cleanupTask().ConfigureAwait(false);
            Dispose();
        }

        public void Dispose()
        {
            _connectionWatcher.Disconnected -= ConnectionWatcherOnDisconnected;
            _connectionWatcher.Error -= ConnectionWatcherOnError;

            _connectionWatcher.Dispose();
            _connectionInfo.Dispose();
        }

        public async Task DisconnectAsync()
        {
            Logger.Trace(nameof(DisconnectAsync));

            // A separate watcher, so waiting for the disconnect does not depend on the main
            // watcher's subscriptions.
            var disconnectWatcher = _rasFactory.CreateConnectionWatcher();
            var disconnectErrorToken = new CancellationTokenSource();

            try
            {
                disconnectWatcher.Watch(_connection.Handle);

                // Prevent the normal connection watcher from signaling the disconnect.
                _connectionWatcher.Disconnected -= ConnectionWatcherOnDisconnected;
                // Restores the Broken path when the block exits, whether HangUp succeeds or
                // throws.
                using (Disposable.Create(() => _connectionWatcher.Disconnected += ConnectionWatcherOnDisconnected))
                {
                    // The wait is set up before HangUp, so a disconnect event raised during the
                    // hang-up is caught.
                    var disconnectCompletedTask = TaskServices.WaitForEventAsync(
                        x => disconnectWatcher.Disconnected += x,
                        x => disconnectWatcher.Disconnected -= x,
                        disconnectErrorToken.Token);

                    await _connection.HangUp().ConfigureAwait(false);

                    await disconnectCompletedTask.ConfigureAwait(false);
                }
            }
            catch (RasException e)
            {
                // Cancels the still-pending wait before the exception leaves, since the disconnect
                // it awaits may never arrive.
                disconnectErrorToken.Cancel();
                throw e.ToVpnException();
            }
            finally
            {
                disconnectErrorToken.Dispose();
                disconnectWatcher.Dispose();
            }
        }

        private void ConnectionWatcherOnDisconnected(object sender, EventArgs e)
        {
            Logger.Trace(nameof(ConnectionWatcherOnDisconnected));
            Broken?.Invoke(this, new ConnectionBrokenEventArgs(false, "Unexpected connection interruption"));
        }

        private void ConnectionWatcherOnError(object sender, System.IO.ErrorEventArgs e)
        {
            Logger.Warn(e.GetException(), nameof(ConnectionWatcherOnError));

            // Passes true where the disconnect handler passes false, and takes its text from the
            // watcher's exception message.
            Broken?.Invoke(this, new ConnectionBrokenEventArgs(true, e.GetException().Message));
        }
    }
}
