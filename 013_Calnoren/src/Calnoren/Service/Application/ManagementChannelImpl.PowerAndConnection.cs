/*
 * Connects the management RPC channel to the VPN service's power, connection, subscription and
 * network events. UI callback channels are registered in a shared events broadcaster and removed
 * when they close or fault. Each add or remove recomputes whether auto-connect is enabled. Service
 * events are forwarded to every registered client through that broadcaster. On suspend the current
 * tunnel state is stored in a field, and the wake-up handler reads it back to decide whether to
 * reconnect. The RPC methods pass connect, disconnect, latency and subscription requests to the
 * connection, latency and purchase services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Calnoren.Common.Rpc;
using Calnoren.Service.Backend;
using Calnoren.Service.Backend.Purchase;
using Calnoren.Service.Backend.Tracking;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.Common;
using Calnoren.Service.Management;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Serialization;
using Foundation.Common.Networking;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Threading;
using Foundation.Composition;
using Foundation.Networking;
using Foundation.Premium;
using Foundation.Tracking;
using Foundation.Vpn;

namespace Calnoren.Service.Application
{

public partial class ManagementChannelImpl :
    IManagementChannel
{
    /// <inheritdoc/>
    public async Task<bool> SetBundleState(BundleState state)
    {
        // Resolves the temporary-flag service from the connection service's registry on each call
        // instead of holding it in a field.
        var tempFlagService = Calnoren.Service.Backend.Purchase.PurchaseServiceExtensions.GetTempFlagService(_vpnConnectionService.ServiceRegistry);
        // The flag is true only for BundleState.Display and false for every other state; a failed
        // write throws out of this method instead of returning false.
        await tempFlagService.SetTempBundleFlagAsync(state == Calnoren.Common.Rpc.BundleState.Display);
        return true;
    }

    /// <inheritdoc/>
    public async Task<ClientState> GetClientState()
    {
        // A missing registry value reads as false, so clients see the policy as not accepted until
        // a write happens.
        var gdprPolicyAccepted = (await _registryDataContainer.ReadAsync(
            RegistryKeys.GdprPolicyAccepted,
            defaultValue: false)).Value;
        return new ClientState
        {
            GdprPolicyAccepted = gdprPolicyAccepted
        };
    }

    /// <inheritdoc/>
    public async Task<bool> SetClientState(ClientState state)
    {
        // Starts at true and ANDs in each write result, so one failed write makes the whole call
        // return false while the later writes still run.
        var result = true;
        result &= (await _registryDataContainer.WriteIfChangedAsync(
            RegistryKeys.GdprPolicyAccepted,
            state.GdprPolicyAccepted)).IsSuccess;

        return result;
    }

    /// <inheritdoc/>
    public bool IsFeatureEnabled(FeatureKey featureKey)
    {
        return SafeInvoke(() => FeatureManager.IsFeatureEnabled(featureKey), nameof(IsFeatureEnabled));
    }

    internal void HandlePowerEvent(PowerBroadcastStatus powerStatus)
    {
        Logger.Info(CultureInfo.InvariantCulture, "Received power status message: {0}", powerStatus);

        // Holding the lock serializes power events, so a resume cannot be handled while an earlier
        // suspend is still being processed under the lock.
        using (var releaser = _servicePowerEventsLock.Lock())
        {
            Task? powerEventTask = null;

            //Disconnect before going to sleep.
            //This is important since some network or OS drivers can be confused if we hold connection while
            //the OS is going to sleep. By disconnecting before going to sleep we can ensure that it wont happen.
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                // Records whether traffic was diverted at suspend time; HandleWakeupEvent later
                // reads this field to decide whether to reconnect.
                _wasConnectedBeforeSuspend = (bool)_isTrafficDiverted.Value;
                //since this method is called from power management message loop
                //we must return quickly so that the power manager would know that we have processed the message.
                powerEventTask = Task.Run(() => AsyncDisconnectClient());
            }
            //Automatic wake-up from sleep (LAN card sensor)
            //Connect back to the server if was connected before suspend
            else if (powerStatus == PowerBroadcastStatus.ResumeAutomatic)
            {
                // Only ResumeAutomatic triggers a reconnect attempt; other statuses are logged and
                // nothing else runs.
                powerEventTask = Task.Run(() => HandleWakeupEvent());
            }

            if (powerEventTask != null)
            {
                //but we still need to wait in case the event loop is about to shut us down.
                //if we don't wait then the sleep procedure might get interrupted
                Logger.Trace(CultureInfo.InvariantCulture, "Waiting until OnSuspend completed before letting machine sleep", powerStatus);
                // Waits at most one second, so the power message loop is never held longer than
                // that even if the disconnect or reconnect is slow; the task keeps running after
                // the timeout.
                var completed = powerEventTask.Wait(TimeSpan.FromSeconds(1));
                if (completed)
                {
                    Logger.Trace(CultureInfo.InvariantCulture, "OnSuspend task finished, letting machine sleep now", powerStatus);
                }
                else
                {
                    Logger.Trace(CultureInfo.InvariantCulture, "OnSuspend task didn't finish but letting machine sleep now anyway!", powerStatus);
                }
            }
        }
    }

    private void AddCallbackChannel(IManagementEvents callback)
    {
        // Event handlers are attached and the connect hook runs only when the broadcaster reports
        // that it added the target, so a rejected add leaves no handlers behind.
        if (_eventsBroadcaster.AddTarget(callback))
        {
            var communicationObject = callback as ICommunicationObject;
            if (communicationObject != null)
            {
                communicationObject.Faulted += HandleFaulted;
                communicationObject.Closing += HandleClosing;
            }
            OnClientConnected();
        }
    }

    private void RemoveCallbackChannel(IManagementEvents callback)
    {
        // Mirrors AddCallbackChannel: handlers are detached and the disconnect hook runs only when
        // the broadcaster reports a removal.
        if (_eventsBroadcaster.RemoveTarget(callback))
        {
            var communicationObject = callback as ICommunicationObject;
            if (communicationObject != null)
            {
                communicationObject.Faulted -= HandleFaulted;
                communicationObject.Closing -= HandleClosing;
            }
            OnClientDisconnected();
        }
    }

    private void OnClientConnected()
    {
        UpdateNetworkChangeManagerEnabledState();
    }

    private void OnClientDisconnected()
    {
        // Resets the first-run state before auto-connect is recomputed with one client fewer.
        FirstRunService.Reset();
        UpdateNetworkChangeManagerEnabledState();
    }

    private void HandleTrafficCountersChanged(
        object? sender,
        ValueEventArgs<VpnConnectionCounters> args)
    {
        // Deconstructs the counters into received and sent values and forwards them to every UI
        // client as bandwidth data.
        var (rx, tx) = args.Value;
        _eventsBroadcaster.OnBandwidthDataChanged(new() { RX = rx, TX = tx });
    }

    private async void HandleSubscriptionChanged(
        object? sender,
        ValueEventArgs<SubscriptionStatus> args)
    {
        // Stores true for any access type other than Free; IsPaidOnly reads this value when
        // auto-connect is recomputed.
        await _registryDataContainer.WriteIfChangedAsync(RegistryKeys.PremiumPaidOnly, args.Value.AccessType != Foundation.Common.Rpc.Subscription.AccessType.Free);
    }

    private void HandleDeviceHashChanged(object? sender, ValueEventArgs<string> args)
    {
        _eventsBroadcaster.OnDeviceHashChanged(args.Value);
    }

    private bool IsPaidOnly()
    {
        // Both the read result and the value must be true, so a missing key counts as not
        // paid-only.
        return _registryDataContainer.TryRead(RegistryKeys.PremiumPaidOnly, out bool isUserRequiredToHavePremiumAccess) & isUserRequiredToHavePremiumAccess;
    }

    private void HandleTrialwareStatusChanged(object? sender, ValueEventArgs<TrialwareStatus> args)
    {
        try
        {
            // Errors from broadcasting are logged here so they do not escape the event raiser.
            _eventsBroadcaster.OnTrialwareStatusChanged(args.Value);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to process event {Event}", nameof(HandleTrialwareStatusChanged));
        }
    }

    private void HandleClientChannelConnected(object? sender, EventArgs args)
    {
        // Both refreshes run as background tasks, so the connected event returns without waiting
        // for them.
        Task.Run(async () => await Calnoren.Service.Common.Settings.UpdateNotificationSettings(_registryDataContainer));
        Task.Run((Func<Task>)_purchaseFacade.UpdateSubscriptionConfigurationIfOutdated);
    }

    private void HandleClientChannelFaulted(object? sender, EventArgs e)
    {
        //VPN Connection Service needs to be stopped even if there is no valid client
        //connected regardless of service properties.
        if (!_vpnConnectionService.IsDisconnected())
        {
            // Stops the tunnel when the client channel faults, even if no client is left to
            // request it; nothing happens when the service is already disconnected.
            _vpnConnectionService.Disconnect("Management client channel Faulted");
        }
    }

    private bool AreUiClientConnected()
    {
        // Any registered callback target counts as a connected UI client.
        return !_eventsBroadcaster.IsTargetCollectionEmpty();
    }

    private Task<bool> WaitForUiClientConnected(TimeSpan timeout)
    {
        // Completes with the result of TaskServices.WaitUntil using AreUiClientConnected as the
        // condition and the given timeout.
        return TaskServices.WaitUntil(AreUiClientConnected, timeout);
    }

    private void HandleUpsellRequested(object? sender, ValueEventArgs<UpsellRequest> args)
    {
        var request = args.Value;
        Logger.Trace(CultureInfo.InvariantCulture, "Event: Upsell requested {0}", request);
        _eventsBroadcaster.OnUpsellRequested(request);
    }

    private void HandleGdprPolicyAcceptedChanged(object? sender, ValueEventArgs<Foundation.Common.Bool> args)
    {
        _eventsBroadcaster.OnGdprPolicyAcceptedChanged((bool)args.Value);
    }

    private void HandleClosing(object? sender, EventArgs args)
    {
        Logger.Trace("Closing callback channel.");
        _eventTracker.Track(EventNames.CallbackChannelClosed);
        // Closing and Faulted both go through RemoveCallbackChannel, so both paths detach handlers
        // and update auto-connect state the same way.
        RemoveCallbackChannel((IManagementEvents)sender!);
    }

    private void HandleFaulted(object? sender, EventArgs args)
    {
        Logger.Trace("Faulting callback channel.");
        _eventTracker.Track(EventNames.CallbackChannelClosed);
        RemoveCallbackChannel((IManagementEvents)sender!);
    }

    private void UpdateNetworkChangeManagerEnabledState()
    {
        // Enabled only when a UI client is connected and the user is either not paid-only or
        // premium. Example: one client, paid-only true, not premium gives true && (false || false)
        // = false.
        _autoConnectPropertiesProvider.IsEnabled = AreUiClientConnected() && (!IsPaidOnly() || _userStatus.IsPremium);
    }

    [SuppressMessage("Reliability",
        "CA2000:Dispose objects before losing scope. Object Logger is canceled through ProperlySubscribedTo method parameter",
        Justification = "False-positive")]
    private async Task HandleWakeupEvent()
    {
        /*
            It looks like there's a race condition involved.
            It might take too long for the network device to be reattached to the system from when it can be
            queried by NetworkInterface.GetAllNetworkInterfaces().

            We therefore will proceed once the network is up again; or if it takes to long, try a second time.
        */

        // First check if there is a connection and try and put it back up first.
        var wasConnectedBeforeSuspend = _wasConnectedBeforeSuspend;
        // A reconnect is tried only if the tunnel was up at suspend time and the service is now
        // disconnected.
        if (wasConnectedBeforeSuspend && _vpnConnectionService.IsDisconnected())
        {
            var reConnectionTask = Task.Run<bool>(
                async () =>
                {
                    // Allows up to five attempts; the counter is raised in finally, so failed,
                    // thrown and successful attempts all count.
                    int connectionIsEstablishedRetryCounter = 0;
                    int connectionIsEstablishedRetryLimit = 5;
                    bool successfull = false;
                    while (connectionIsEstablishedRetryCounter < connectionIsEstablishedRetryLimit && !successfull)
                    {
                        try
                        {
                            //since on router wakeup network was re-established
                            //reconnect to the server anyway to make connection up again
                            Logger.Info("Network interface is UP again. Connect if not connected");
                            // Connect is skipped when traffic is already diverted; the attempt
                            // then only confirms the state below.
                            if (!(bool)_isTrafficDiverted.Value)
                            {
                                await _vpnConnectionService.Connect(GetVpnConnectionPreferences().ConnectionReason).ConfigureAwait(false);
                            }

                            // An attempt succeeds only if traffic diversion turns true within two
                            // seconds; otherwise the loop tries again until the limit is reached.
                            successfull = (await _isTrafficDiverted.ChangesTo(true, TimeSpan.FromSeconds(2)) == ValueTaskResult.Success);
                            if (successfull)
                            {
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions are logged at trace level and the loop keeps going, so
                            // one failed connect does not end the retries.
                            Logger.Trace("Failed to re-connect");
                            Logger.Trace(e);
                        }
                        finally
                        {
                            connectionIsEstablishedRetryCounter += 1;
                            Logger.Trace($"Connecting retry: {connectionIsEstablishedRetryCounter} / {connectionIsEstablishedRetryLimit}");
                        }
                    }

                    return successfull;
                });

            await reConnectionTask;
        }
    }

    ///<inheritdoc/>
    public async Task UpdateLatency()
    {
        // Latency is measured only while connected; otherwise the call logs and returns without
        // error.
        if (VpnConnectionBackendExtensions.IsConnected(_vpnConnectionService))
        {
            await _latencyService.UpdateLatency();
        }
        else
        {
            Logger.Info("Can not update latency, when vpn is not connected!");
        }
    }

    ///<inheritdoc/>
    public TimeSpan GetCurrentLatency()
    {
        return _latencyService.Latency;
    }

    /// <inheritdoc/>
    public TimeSpan GetCurrentConnectedTime()
    {
        return _connectedTimeService.ConnectedTime;
    }



    /// <inheritdoc/>
    public async Task<SubscriptionStatus> QuerySubscription(bool invalidate)
    {
        // The current VPN adapter's remote address is passed only while connected; otherwise null
        // is sent with the invalidate flag.
        return await _purchaseFacade.QuerySubscription(
                VpnConnectionBackendExtensions.IsConnected(_vpnConnectionService) ? VpnServerNetworkSelector.CurrentVpnNetworkAdapter.RemoteEndPoint.Address : null,
                invalidate)
            .StatusChange();
    }

    /// <inheritdoc/>
    public async Task<ReferrerStatus> QueryReferrer()
    {
        var loginService = Calnoren.Service.Backend.Purchase.PurchaseServiceExtensions.GetLoginService(_vpnConnectionService.ServiceRegistry);
        try
        {
            return await loginService.GetReferralInvitation();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to query referrer.");
            // Rethrows after logging, so the caller still gets the original exception and its
            // stack trace.
            throw;
        }
    }

    private void TryPerformAutoLogin(IDataContainer registryDataContainer)
    {
        // Reads the stored credentials with an empty-string default, so a missing key behaves like
        // blank JSON and returns early.
        var credentialsSetValue = registryDataContainer.CreateValuable(
            RegistryKeys.CredentialsPreferences,
            string.Empty);
        var credentialsPreferencesJson = credentialsSetValue.Value;
        if (string.IsNullOrWhiteSpace(credentialsPreferencesJson))
        {
            return;
        }
        // Sign-in runs in the background from the JSON already copied into a local, so clearing
        // the stored value below does not affect it.
        Task.Run(async () =>
        {
            var preferences = credentialsPreferencesJson.FromJson<CredentialsPreferences>();
            await SignIn(preferences.ToSignInInfo());
        });
        // The stored credentials are cleared right after the background task starts, without
        // waiting for sign-in to finish or succeed.
        credentialsSetValue.Value = string.Empty;
    }

    private static ConnectionFailedState Map(NetworkAdapterStatus state)
    {
        // Turns adapter status into the failure reason reported to clients; any status not listed
        // here maps to Unknown.
        switch (state)
        {
            case NetworkAdapterStatus.Disabled:
                return ConnectionFailedState.AdapterDisabled;
            case NetworkAdapterStatus.Unavailable:
                return ConnectionFailedState.AdapterUnavailable;
            case NetworkAdapterStatus.Sleeping:
                return ConnectionFailedState.AdapterSleeping;
            case NetworkAdapterStatus.ConnectionFailed:
                return ConnectionFailedState.AdapterFailed;
            case NetworkAdapterStatus.NoConnection:
                return ConnectionFailedState.NoInternetConnection;
            default:
                return ConnectionFailedState.Unknown;
        }
    }

    private static string MapConnectionReason(ConnectionReason reason)
    {
        switch (reason)
        {
            // MainScreen and Shortcut both map to "Manual", so the two cannot be told apart after
            // mapping.
            case ConnectionReason.MainScreen:
            case ConnectionReason.Shortcut:
                return "Manual";
            case ConnectionReason.Invalidate:
                return "Invalidate";
            case ConnectionReason.ErrorReport:
                return "ErrorReport";
            case ConnectionReason.FirstRun:
                return "FirstRun";
            case ConnectionReason.DesktopIcon:
                return "DesktopIcon";
            default:
                // Unknown reasons are logged as a warning and fall back to the enum name, so
                // connecting still goes ahead.
                Logger.Warn("MapConnectionReason: Unknown connection reason logged - {Reason}", reason);
                return reason.ToString();
        }
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<string>> GetVpnProtocolOptionsAsync()
    {
        return _vpnConnectionService.GetVpnProtocolOptions();
    }

    /// <inheritdoc/>
    public async Task Connect(ConnectionReason reason)
    {
        await InternalConnect(MapConnectionReason(reason));
    }

    /// <inheritdoc/>
    public async Task ConnectTo(string location, ConnectionReason reason)
    {
        // Stores the requested location in the connection preferences before InternalConnect runs,
        // which the plain Connect method does not do.
        _vpnConnectionService.SetVpnConnectionPreferences(
            new VpnConnectionPreferences
            {
                ServerLocation = location
            });
        await InternalConnect(MapConnectionReason(reason));
    }

    /// <inheritdoc/>
    public async Task Disconnect(ConnectionReason reason)
    {
        // The service receives the fixed text "RPC request" with Wi-Fi settings applied; the
        // caller's reason is not forwarded.
        await _vpnConnectionService.Disconnect("RPC request", true, applyWifiSettings: true);
    }

    ///<inheritdoc/>
    public ConnectionState GetConnectionState()
    {
        return _vpnConnectionService.ConnectionState;
    }

    private IVpnConnectionService InitializeConnectionService(IServiceRegistry serviceRegistry)
    {
        var vpnConnectionService = serviceRegistry.GetInstance<IVpnConnectionService>();
        // Subscribes before returning the service, so every later state change is forwarded to UI
        // clients.
        vpnConnectionService.ConnectionStateChanged += HandleConnectionStateChanged;
        return vpnConnectionService;
    }

    private void HandleConnectionStateChanged(object? sender, ValueEventArgs<ConnectionState> args)
    {
        _eventsBroadcaster.OnConnectionStateChanged(args.Value);
    }

    private void HandlePrimaryIPv4NetworkInterfaceChanged(object? sender, PrimaryNetworkInterfaceChangedEventArgs args)
    {
        // The adapter counts as available when the new interface index is anything other than
        // Unknown.
        var isAdapterAvailable = args.NewValue != NetworkInterfaceIndex.Unknown;
        _eventsBroadcaster.OnAdapterChanged(new NetworkAdapterChangedEventArgs(isAdapterAvailable));
    }

    private void HandlePrimaryIPv4HardwareNetworkInterfaceChanged(object? sender, PrimaryNetworkInterfaceChangedEventArgs e)
    {
        // Passes the old and new interface values and the sleeping flag to clients unchanged.
        _eventsBroadcaster.OnHardwareAdapterChanged(e.OldValue, e.NewValue, e.Sleeping);
    }

}
}
