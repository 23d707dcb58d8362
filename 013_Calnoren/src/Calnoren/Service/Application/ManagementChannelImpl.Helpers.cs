/*
 * Private helpers behind the management channel. They forward protocol, reconnect and
 * protocol-list calls to the VPN connection service, and they turn broken connections and adapter
 * failures into network events for the events broadcaster. They also raise upsell requests from
 * subscription changes and from a VPN-off request limited by a registry timestamp. Other helpers
 * read or write held values, report traffic counters and Wi-Fi adapter info, and replay installer
 * events queued in a file. HandleSubscriptionStatusChanged only runs after
 * TrySetupPaidUpsellRequests has subscribed it, and that happens only when IsPaidOnly holds.
 */
namespace Calnoren.Service.Application
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.ServiceModel;
    using System.Text;
    using System.Threading.Tasks;
    using Common;
    using Foundation.Common;
    using Foundation.Common.Data;
    using Foundation.Common.Data.Persistence;
    using Foundation.Common.Extensions;
    using Foundation.Common.Networking;
    using Foundation.Common.Networking.Wireless;
    using Foundation.Common.Rpc.Subscription;
    using Foundation.Common.Threading;
    using Foundation.Networking;
    using Foundation.Networking.Wireless;
    using Foundation.Rpc;
    using Foundation.Vpn;
    using Foundation.Vpn.Analytics;
    using Calnoren.Common.Rpc;
    using Calnoren.Common.Wcf;
    using Calnoren.Service;
    using Calnoren.Service.Backend;
    using Calnoren.Service.Backend.Tracking;
    using Calnoren.Service.Backend.VpnConnection;
    using Calnoren.Service.Common;
    using Calnoren.Service.Configuration;
    using Calnoren.Service.Management;
    using Newtonsoft.Json;
    using NLog;

    public partial class ManagementChannelImpl : IManagementChannel
    {

        private async Task<string> GetProtocolAsync()
        {
            return await _vpnConnectionService.GetProtocolAsync();
        }

        private async Task InternalReconnect()
        {
            await _vpnConnectionService.Reconnect();
        }


        /// <summary>
        /// The payload is a JSON object that is easier to send from client
        /// and deserialize because there is no need to define extra data struct.
        /// On the service side we have to parse it ourselves.
        /// </summary>
        private async Task TrackEventAsync(string eventName, string eventBody)
        {
            // The JSON body is tracked through SafeInvokeAsync, with the public operation name
            // TrackEvent passed for that wrapper's use.
            await SafeInvokeAsync<string, string>(TrackJsonEventAsync, eventName, eventBody, nameof(TrackEvent));
        }

        private void HandleConnectionBroken(object sender, EventArgs args)
        {
            HandleNetworkEvent(NetworkEvent.ConnectionBroken);
        }

        private void HandleNetworkError(Exception exception)
        {
            // Only a VpnAdapterException found by unwrapping the inner exceptions yields a
            // specific failed state; any other error is reported as Undefined.
            var connectionFailedState = ConnectionFailedState.Undefined;
            if (exception.TryUnwrapInnerException<VpnAdapterException>(out var vpnEx))
            {
                connectionFailedState = Map(vpnEx.AdapterStatus);
            }

            // The collision flag is stored in the interface configuration before the
            // UnexpectedError event is broadcast.
            HandleIpCollision(connectionFailedState);
            HandleNetworkEvent(NetworkEvent.UnexpectedError, connectionFailedState);
        }

        private void HandleNetworkEvent(
            NetworkEvent networkEvent,
            ConnectionFailedState failedState = ConnectionFailedState.Undefined)
        {
            // Broadcast failures are logged and swallowed, so an exception never reaches callers
            // such as the connection-broken handler; the event is then lost.
            try
            {
                _eventsBroadcaster.OnNetworkEvent(new NetworkEventArgs
                {
                    Event = networkEvent,
                    FailedState = failedState,
                });
            }
            catch (Exception exception)
            {
                Logger.Error(
                    exception,
                    CultureInfo.InvariantCulture,
                    "{0}: An error occurred while broadcasting a network event. The event '{1}' with failed state '{2}' is lost.",
                    nameof(HandleNetworkEvent),
                    networkEvent,
                    failedState);
            }
        }

        private void HandleIpCollision(ConnectionFailedState failedState)
        {
            if (failedState != ConnectionFailedState.IpCollision)
            {
                return;
            }

            // Rebuilds the current configuration through its builder with the collision flag set,
            // then stores the result back as the provider's new value.
            _vpnInterfaceConfigurationProvider.Value = VpnInterfaceConfiguration
                .CreateBuilder(_vpnInterfaceConfigurationProvider.Value)
                .WithCollision(true)
                .Build();
        }

        private void TrySetupPaidUpsellRequests()
        {
            // Outside paid-only mode nothing is wired, so subscription changes never trigger
            // upsell requests here. Subscribing the same handler twice would make it run twice per
            // change.
            if (!IsPaidOnly())
            {
                return;
            }

            UpdateNetworkChangeManagerEnabledState();
            _subscriptionProvider.ValueChanged += HandleSubscriptionStatusChanged;
        }

        private void TryRequestDisconnectedUpsellNotification()
        {
            if (!_registryDataContainer.TryRead(
                Consts.VpnOffRequestDatetimeRegistryKey,
                out DateTimeOffset lastVpnOffRequestUpsell))
            {
                // A missing or unreadable timestamp falls back to MinValue, so the first request
                // is always made.
                lastVpnOffRequestUpsell = DateTimeOffset.MinValue;
            }

            // Allows one VPN-off upsell per three days. If the last request was stored two days
            // ago, the elapsed 2 days is under 3 and the method returns; at 3 days or more it
            // requests again.
            if ((DateTimeOffset.UtcNow - lastVpnOffRequestUpsell) < TimeSpan.FromDays(3))
            {
                return;
            }

            _upsellRequestsManager.RequestUpsell(UpsellRequest.VpnOff);

            // The timestamp is written only after the request. If the write fails, the old value
            // stays and the next call requests the upsell again.
            if (!_registryDataContainer.TryWrite(
                Consts.VpnOffRequestDatetimeRegistryKey,
                DateTimeOffset.UtcNow))
            {
                Logger.Warn("System won't remember that the upsell was requested");
            }
        }

        private Task TrackJsonEventAsync(string @event, string body)
        {
            // Splits the JSON body into properties and tracks the event synchronously; the
            // completed task fits the async delegate shape that SafeInvokeAsync expects.
            TrackEvent(@event, body.GetProperties());
            return Foundation.Common.Threading.TaskServices.CompletedTask;
        }

        internal static string GetTagSuffix(
            string tag)
        {
            // Returns the second dash-separated token, or "0" when the tag is null or whitespace
            // or has no dash. For example, "build-42-x" gives "42", "release" gives "0", "-5"
            // gives "5" and "abc-" gives an empty string.
            if (string.IsNullOrWhiteSpace(tag))
            {
                return "0";
            }

            var tokens = tag.Split('-');

            if (tokens.Length < 2)
            {
                return "0";
            }

            return tokens[1];
        }



        private ConfigurablePropertyMetadata[] GetSensitiveProperties()
        {
            // Materialized once, so its count can size the result list.
            var properties = _configurationManager.GetAllProperties(sensitiveOnly: true).ToImmutableList();
            var result = new List<ConfigurablePropertyMetadata>(properties.Count);
            foreach (var property in properties)
            {
                // Scope types are cached under their full name, and a repeated name overwrites the
                // earlier entry. A property without a scope gets a null Scope and is not cached.
                var scopeName = property.Scope?.FullName;
                if (scopeName != null)
                {
                    _typeCache[scopeName] = property.Scope;
                }

                // Value is filled with the property's default value, not a current one.
                var entry = new ConfigurablePropertyMetadata
                {
                    Scope = scopeName,
                    Name = property.Name,
                    Value = property.DefaultValue,
                };

                result.Add(entry);
            }

            return result.ToArray();
        }

        private WlanNetworkAdapterInfo GetWlanNetworkAdapterInfo()
        {
            var tapAdapterNetworkInterface = _primaryNetworkInterfaceProvider
                .PrimaryIPv4HardwareNetworkInterface;
            // With no primary IPv4 hardware interface, null is returned without asking the WLAN
            // service.
            if (tapAdapterNetworkInterface == NetworkInterfaceIndex.Unknown)
            {
                return null;
            }

            var tapAdapterId = tapAdapterNetworkInterface.GetNetworkInterfaceGuid();
            var adapterInfo = _wlanService.GetWlanAdapterInfo(tapAdapterId);
            // Also null when the WLAN service returns no info for that interface GUID.
            return adapterInfo == null
                ? null
                : new WlanNetworkAdapterInfo(adapterInfo.Name, adapterInfo.IsSafeNetwork);
        }

        private Bool GetGdprPolicyAcceptedCore() => _gdprPolicyAcceptedHolder.Value;

        /// <summary>
        /// The assignment expression returns the stored value, so the caller gets back what was
        /// set.
        /// </summary>
        private Bool SetGdprPolicyAccepted(bool value) =>
            _gdprPolicyAcceptedHolder.Value = (Bool)value;

        private void ConfirmUpsellRequestCore(UpsellRequest value) =>
            _upsellRequestsManager.ConfirmRequest(value);

        private string SetLanguageCode(string value) => _languageCodeIso2.Value = value;

        private BandwidthData GetBandwidth()
        {
            // Counters is a (received, transmitted) pair, mapped to RX and TX.
            var (rx, tx) = _vpnSessionStatistics.Counters;
            return new BandwidthData { RX = rx, TX = tx };
        }



        private bool IsConnectedToInternet() => _networkConnectivityProvider.IsConnectedToInternet;


        private async Task SendPendingInstallerEventsAsync()
        {
            // Queued installer events live in PendingEvents/InstallerEvents under the common
            // application data path.
            var path = Path.Combine(_pathCatalog.ApplicationCommonDataPath, "PendingEvents", "InstallerEvents");
            // Waits ten seconds before any file access.
            await Task.Delay(TimeSpan.FromSeconds(10));

            try
            {
                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    using (var stream = fileInfo.OpenAsyncRead())
                    using (var reader = new StreamReader(stream))
                    {
                        string line;
                        // Each line is base64 of UTF-8 JSON for one event. A line that fails to
                        // decode or track is logged and skipped, and the loop continues. If
                        // decoding failed, the log shows an empty string because finalJson was
                        // never set.
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            var finalJson = string.Empty;
                            try
                            {
                                finalJson = Encoding.UTF8.GetString(Convert.FromBase64String(line));
                                TrackInstallerEvent(finalJson);
                            }
                            catch (Exception exception)
                            {
                                Logger.Error(exception, "Failed to backup event {0}", finalJson);
                            }
                        }
                    }

                    // Runs after the reader is disposed, once every line has been read. Lines that
                    // failed are deleted with the rest and are not retried.
                    fileInfo.Delete();
                }
            }
            catch (IOException exception)
            {
                Logger.Error(exception, "Processing pending events from file {0}", path);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "An error happens during fetching and sending pending installer events");
            }
        }

        private Task<IEnumerable<string>> GetSupportedProtocolsAsync() => _vpnConnectionService.GetSupportedProtocolsAsync();

        private void HandleSubscriptionStatusChanged(object sender, ValueEventArgs<SubscriptionStatus> subscriptionStatus)
        {
            Logger.Trace(
                CultureInfo.InvariantCulture,
                "SubscriptionProvider state updated: {0}",
                subscriptionStatus.Value);
            // Network change manager state is refreshed on every status change, before the upsell
            // decision.
            UpdateNetworkChangeManagerEnabledState();
            var subscription = subscriptionStatus.Value;

            // An anonymous user gets a DownloadView upsell attempt, and the package check is
            // skipped.
            if (subscription.IsAnonymous)
            {
                Logger.Trace("Need to make an upsell request because user is not logged in.");
                _upsellRequestsManager.TryRequestUpsell(UpsellRequest.DownloadView);
                return;
            }

            // Only paid VPN packages are considered. If none of them is a traffic-paid package, or
            // there are no paid VPN packages at all, a ConnectionsView upsell is attempted.
            if (!subscription.Packages.Where(HydraExtensions.IsPaidVpnPackage).Any(HydraExtensions.IsTrafficPaidPackage))
            {
                Logger.Trace("Need to make an upsell request because user has no paid traffic package.");
                _upsellRequestsManager.TryRequestUpsell(UpsellRequest.ConnectionsView);
                return;
            }

            Logger.Trace("Not going to request upsell because user has paid traffic package.");
        }
    }
}
