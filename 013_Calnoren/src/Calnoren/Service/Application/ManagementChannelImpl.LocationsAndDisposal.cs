/*
 * Handles changing the user's chosen location, loading the available locations, reading the active
 * wireless adapter and tearing down the channel once. A location change reconnects only while a
 * connection exists. Teardown takes each lock before disposing it, so a current holder finishes
 * its work first.
 */
namespace Calnoren.Service.Application
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using Foundation.Common;
  using Foundation.Common.Extensions;
  using Foundation.Common.Networking.Wireless;
  using Foundation.Common.Threading;
  using Foundation.Composition;
  using Foundation.ServiceDiscovery;
  using Foundation.ServiceDiscovery.VirtualLocations;
  using Foundation.Vpn;
  using Calnoren.Common.Rpc;
  using VpnLocation = Foundation.Common.Vpn.VpnLocation;

  public partial class ManagementChannelImpl : IManagementChannel
  {
    async Task SetUserLocationAsync(string location)
    {
      await SafeInvokeAsync(async () =>
      {
        // The comparison ignores case, so picking "Paris" while "paris" is stored changes nothing
        // and causes no reconnect.
        if (string.Equals(_virtualLocation.Value, location, StringComparison.OrdinalIgnoreCase))
          return;

        // The new value is stored even when disconnected; only an existing connection is
        // redirected right away.
        _virtualLocation.Value = location;

        if (_vpnConnectionService.IsDisconnected())
          return;

        await InternalConnectTo(location, "Location changed");
      }, "Set user location");
    }

    async Task<IEnumerable<VpnLocation>> LoadAvailableVpnLocationsAsync()
    {
      var response = await _virtualLocationsDiscoverer.QueryConfigurationAsync(CancellationToken.None).ConfigureAwait(false);
      // Each discovered location is mapped through CreateVpnLocation, so an empty response gives
      // an empty collection.
      return response.Locations.Select(CreateVpnLocation).ToReadOnlyCollection();
    }

    public async ValueTask DisposeAsync()
    {
      // Only the first caller sees the counter reach 1; repeated or concurrent calls return at
      // once, and the counter is never reset.
      if (Interlocked.Increment(ref _disposeCounter) == 1)
      {
        await ContextEx.SwitchToThreadPool(false);
        Logger.Trace("Destruction phase stage 1 started...");
        // Waiting for the lock lets any holder finish before the lock is disposed.
        await _uiConnectedLock.LockAsync();
        _uiConnectedLock.Dispose();

        Logger.Trace("UI lock disposed.");
        Logger.Trace("Destruction phase stage 1 completed.");

        await _servicePowerEventsLock.LockAsync();
        _servicePowerEventsLock.Dispose();

        Logger.Trace("Power service lock disposed.");
        _backendFactory.Dispose();
        Logger.Trace("Backend parameters disposed.");

        // The warning is only logged; the broadcaster is disposed regardless.
        if (!await _eventsBroadcaster.IsTargetCollectionEmptyAsync())
          Logger.Warn(CultureInfo.InvariantCulture, "{0} destruction won't occur as long as all event senders have not been disposed.", "Service events broadcaster");

        _eventsBroadcaster.Dispose();
        Logger.Trace("Service events broadcaster disposed.");

        _gracefulChecker.IsRunning = false;
        Logger.Trace("Service graceful checker stopped.");

        // Both the asynchronous and the synchronous dispose paths are attempted on the registry.
        await _serviceRegistry.TryAsyncDispose().ConfigureAwait(false);
        Disposable.TryDispose(_serviceRegistry);
        _dataContainerCatalog.Dispose();
        Disposable.TryDispose(_registryDataContainerFactory);

        Logger.Trace("Destruction phase stage 2 completed.");
      }
    }

    async Task<WlanNetworkAdapterInfo> GetWlanNetworkAdapterInfoCoreAsync()
    {
      await ContextEx.SwitchToThreadPool(true);
      // A missing active adapter yields null rather than an error; the lookup itself runs inside
      // the safe wrapper, so its failure is logged and answered as a fault.
      return SafeInvoke(() =>
      {
        var activeAdapter = _wlanService.GetActiveWlanAdapterInfo();
        return activeAdapter == null ? null : new WlanNetworkAdapterInfo(activeAdapter.Name, activeAdapter.IsSafeNetwork);
      }, "Get adapter name");
    }
  }
}
