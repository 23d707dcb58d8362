using System;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Composition;

namespace Foundation.Networking
{
    /// <summary>Whether the machine is connected to a network and to the internet, and when that changes.</summary>
    public interface INetworkConnectivityProvider : IServiceControls
    {
        event ValueEventHandler<bool> IsConnectedChanged;

        event ValueEventHandler<bool> IsConnectedToInternetChanged;

        bool IsConnected { get; }

        bool IsConnectedToInternet { get; }

        /// <summary>Completes with true once the internet is reachable, false when cancelled.</summary>
        Task<bool> WaitForInternetConnection(CancellationToken token);

        /// <summary>Completes with true once the internet is reachable, false after the timeout or when cancelled.</summary>
        Task<bool> WaitForInternetConnection(TimeSpan timeout, CancellationToken token);
    }
}
