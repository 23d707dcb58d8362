/*
 * Reports whether the machine has network and internet connectivity, and raises change events.
 * Initialize must run before the properties are read, because it creates the Network List Manager
 * COM object and seeds the cached values. Each property read queries the live source, swaps the
 * result into the cached field and, if it differs, raises the matching event on a thread-pool
 * task. WaitForInternetConnection asks the checking strategy directly and touches neither cache
 * nor events.
 */
#region Using Directives

using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Threading;
using Foundation.Networking.Internet;

using JetBrains.Annotations;

using NLog;

#endregion

namespace Foundation.Networking
{
    internal sealed class NetworkConnectivityProvider : INetworkConnectivityProvider
    {
        #region Fields

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger(); //-V3090

        private readonly IInternetConnectionCheckingStrategy _internetConnectionCheckingStrategy;
        /// <summary>
        /// Last values seen; the Update methods swap them atomically to detect a change.
        /// </summary>
        private Bool _isConnected;
        private Bool _isConnectedToInternet;
        private NETWORKLIST.NetworkListManagerClass _networkListManager;

        #endregion

        public NetworkConnectivityProvider([NotNull] IInternetConnectionCheckingStrategy internetConnectionCheckingStrategy)
        {
            _internetConnectionCheckingStrategy = Check.NotNull(internetConnectionCheckingStrategy, nameof(internetConnectionCheckingStrategy));
        }

        #region INetworkConnectivityProvider Members

        public event ValueEventHandler<bool> IsConnectedChanged;

        public event ValueEventHandler<bool> IsConnectedToInternetChanged;

        /// <summary>
        /// Not a cached read: every access queries the COM object and may raise IsConnectedChanged.
        /// </summary>
        public bool IsConnected => UpdateIsConnected();

        public bool IsConnectedToInternet => UpdateIsConnectedToInternet();

        public void Dispose()
        {
            if (Marshal.IsComObject(_networkListManager)) Marshal.ReleaseComObject(_networkListManager);
        }

        public void Initialize()
        {
            _networkListManager = new NETWORKLIST.NetworkListManagerClass();

            _isConnected = _networkListManager.IsConnected;
            // Seeding here means the first property read raises an event only if the state changed
            // after Initialize.
            _isConnectedToInternet = _internetConnectionCheckingStrategy.IsConnectedToInternet;
        }

        public Task<bool> WaitForInternetConnection(CancellationToken token)
        {
            return TaskServices.WaitUntil(() => _internetConnectionCheckingStrategy.IsConnectedToInternet, token);
        }

        public Task<bool> WaitForInternetConnection(TimeSpan timeout, CancellationToken token)
        {
            return TaskServices.WaitUntil(() => _internetConnectionCheckingStrategy.IsConnectedToInternet, timeout, token);
        }

        #endregion

        private bool UpdateIsConnected()
        {
            var isConnected = _networkListManager.IsConnected;

            // Exchange stores the new value and returns the old one in one step, so only a reader
            // that observes the change logs it and raises the event.
            if (Interlocked.Exchange(ref _isConnected, isConnected) != isConnected)
            {
                // The previous value is logged as the negation of the new one, which holds because
                // a bool that changed can only have flipped.
                Logger.Trace(CultureInfo.InvariantCulture, "{0}: {1} has been changed from {2} to {3}.", nameof(UpdateIsConnected), nameof(IsConnected), !isConnected, isConnected);

                // Handlers run on a thread-pool task that is not awaited, so the property returns
                // before they finish.
                Task.Run(async () => { await IsConnectedChanged.SafeEmitAsyncParallel(this, isConnected).ConfigureAwait(false); });
            }

            return isConnected;
        }

        private bool UpdateIsConnectedToInternet()
        {
            var isConnected = _internetConnectionCheckingStrategy.IsConnectedToInternet;

            if (Interlocked.Exchange(ref _isConnectedToInternet, isConnected) != isConnected)
            {
                Logger.Trace(CultureInfo.InvariantCulture, "{0}: {1} has been changed from {2} to {3}.", nameof(UpdateIsConnectedToInternet), nameof(IsConnectedToInternet), !isConnected, isConnected);

                Task.Run(async () => { await IsConnectedToInternetChanged.SafeEmitAsyncParallel(this, isConnected).ConfigureAwait(false); });
            }

            return isConnected;
        }
    }
}
