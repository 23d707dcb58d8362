/*
 * Handles the VPN connection side of the management channel. Public connect, connect-to-location
 * and disconnect calls go through SafeInvokeAsync at Debug log level to private helpers that call
 * the VPN connection service. The connect helpers look up the protocol first, then pass any
 * failure to HandleNetworkError and rethrow it. IP address and provider queries read from the
 * network information service. A protocol helper falls back to the Hydra UDP constant when the
 * stored setting is not among the offered options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

using Foundation.Backend;
using Foundation.Common;
using Foundation.Common.Rpc;
using Foundation.Networking.Web;
using Foundation.Premium;
using Foundation.Rpc;
using Foundation.ServiceDiscovery;
using Foundation.Sdk;
using Foundation.Tracking;

using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Common;
using NLog;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel
    {
        public async Task<IEnumerable<string>> GetSupportedDNNSServiceProtocolsAsync()
        {
            return await SafeInvokeAsync(GetSupportedProtocolsAsync, ExceptionLogLevel.Debug);
        }

        public async Task ConnectAsync(ConnectionReason reason)
        {
            // Connect runs only inside a WCF operation context; without one the call returns
            // without connecting.
            if (OperationContext.Current != null)
                await SafeInvokeAsync(InternalConnect, MapConnectionReason(reason), ExceptionLogLevel.Debug);
        }

        public async Task ConnectToAsync(string location, ConnectionReason reason)
        {
            await SafeInvokeAsync(InternalConnectTo, location, MapConnectionReason(reason), ExceptionLogLevel.Debug);
        }

        public async Task DisconnectAsync(ConnectionReason reason)
        {
            // The raw reason is passed here because InternalDisconnect maps it itself.
            await SafeInvokeAsync(InternalDisconnect, reason, ExceptionLogLevel.Debug);
        }

        public Task<string> GetIPAddressAsync()
        {
            return GetIPAddressAsyncCore();
        }

        public Task<string> GetInternetServiceProviderAsync()
        {
            return GetInternetServiceProviderAsyncCore();
        }

        private async Task<string> GetActiveVpnProtocolAsync()
        {
            string currentProtocol = _generalSettings.Value.VpnProtocol;

            IEnumerable<string> supportedProtocols = await GetVpnProtocolOptionsAsync().ConfigureAwait(false);

            // Matching ignores case; a stored protocol missing from the options is replaced in
            // settings, so later reads also get the fallback.
            if (!supportedProtocols.Contains(currentProtocol, StringComparer.OrdinalIgnoreCase))
                _generalSettings.Value.VpnProtocol = currentProtocol = Constants.ProtocolHydraUdp;

            return currentProtocol;
        }

        #region Implementation

        private async Task ReconnectAsync()
        {
            try
            {
                // Reconnect failures are logged and handled but, unlike the connect helpers, not
                // rethrown.
                await _vpnConnectionService.Reconnect();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "DNNS+ could not reconnect to VPN server");
                HandleNetworkError(ex);
            }
        }

        private async Task InternalConnect(string reason)
        {
            try
            {
                // The protocol lookup starts here and is awaited inline as the first argument of
                // the connect call.
                var currentProtocol = GetProtocolAsync().ConfigureAwait(false);

                await _vpnConnectionService.Connect(await currentProtocol, reason);
            }
            catch (Exception ex)
            {
                HandleNetworkError(ex);
                // Rethrowing after network error handling passes the original exception on to the
                // caller.
                throw;
            }
        }

        private async Task InternalConnectTo(string location, string reason)
        {
            try
            {
                var currentProtocol = GetProtocolAsync().ConfigureAwait(false);

                // The location is passed through unchanged, between the protocol and the reason.
                await _vpnConnectionService.ConnectTo(await currentProtocol, location, reason);
            }
            catch (Exception ex)
            {
                HandleNetworkError(ex);
                throw;
            }
        }

        private async Task InternalDisconnect(ConnectionReason reason)
        {
            await _vpnConnectionService.Disconnect(MapConnectionReason(reason));
        }

        private async Task<string> GetIPAddressAsyncCore()
        {
            // Each getter requests IP information on its own and cannot be cancelled.
            IIPInformation info = await _networkInformationService.GetIPInformationAsync(CancellationToken.None).ConfigureAwait(false);
            return info.Address.ToString();
        }

        private async Task<string> GetInternetServiceProviderAsyncCore()
        {
            IIPInformation info = await _networkInformationService.GetIPInformationAsync(CancellationToken.None).ConfigureAwait(false);
            return info.InternetServiceProvider;
        }

        #endregion
    }
}
