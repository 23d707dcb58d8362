/*
 * Turns Network List Manager connectivity notifications into a plain ConnectivityChanged event
 * with empty arguments. The connection id and new connectivity value are dropped, so subscribers
 * must query the state themselves.
 */
#region Using Directives

using System;

using NLog;

#endregion

namespace Foundation.Networking
{
    internal sealed class NetworkEvents : INetworkEvents
    {
        #region Fields

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Kept in a field so the COM object holding the subscription stays referenced for this
        /// instance's lifetime.
        /// </summary>
        private readonly NETWORKLIST.NetworkListManagerClass _networkListManager;

        #endregion

        public NetworkEvents()
        {
            _networkListManager = new NETWORKLIST.NetworkListManagerClass();
            _networkListManager.NetworkConnectionConnectivityChanged += HandleConnectivityChanged;
        }

        #region INetworkEvents Members

        public event EventHandler ConnectivityChanged;

        #endregion

        private void HandleConnectivityChanged(Guid connectionid, NETWORKLIST.NLM_CONNECTIVITY newconnectivity)
        {
            Logger.Trace("HandleConnectivityChanged");

            ConnectivityChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
