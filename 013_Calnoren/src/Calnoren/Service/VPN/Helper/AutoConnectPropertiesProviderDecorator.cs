/*
 * Wraps an auto-connect properties provider and passes every property read and write through to
 * it. The three network trigger flags also follow the stored network settings. The constructor
 * copies their current values, then subscribes to changes so later settings updates overwrite the
 * flags. `IsEnabled` is only passed through and is never set from settings. Disposing ends the
 * subscription.
 */
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Extensions;
using Foundation.Networking;
using Calnoren.Common.Rpc;
using System;

namespace Calnoren.Service.VPN.Helper
{
  internal sealed class AutoConnectPropertiesProviderDecorator : IAutoConnectPropertiesProvider, IDisposable
  {
    private readonly IDisposable _networkSettingsObserver;

    public AutoConnectPropertiesProviderDecorator(
      IAutoConnectPropertiesProvider provider,
      IValueProviderCatalog valueProviderCatalog)
    {
      // Both arguments are checked for null before anything is read from them.
      NextProvider = provider.VerifyArgument(nameof(provider)).IsNotNull();
      valueProviderCatalog.VerifyArgument(nameof(valueProviderCatalog)).IsNotNull();

      IValueProvider<NetworkSettingsData> networkAccessSettingsProvider = valueProviderCatalog.Get<NetworkSettingsData>(
        DefaultValueKeys.NetworkSettings);

      // The initial copy is needed because the change handler only fires on later updates.
      NextProvider.TurnOnForOtherNetworks = networkAccessSettingsProvider.Value.AutoOn.Other;
      NextProvider.TurnOnForSafeHotspots = networkAccessSettingsProvider.Value.AutoOn.SafeWifiHotspots;
      NextProvider.TurnOnForUnsafeHotspots = networkAccessSettingsProvider.Value.AutoOn.UnsafeWifiHotspots;

      // Subscribing may not succeed. The observer can then stay null, which is why `Dispose` uses
      // `?.`.
      networkAccessSettingsProvider.TryObserveValueChanged(OnNetworkAccessSettingsChanged, out _networkSettingsObserver);
    }

    public bool IsEnabled { get => NextProvider.IsEnabled; set => NextProvider.IsEnabled = value; }

    public bool TurnOnForSafeHotspots { get => NextProvider.TurnOnForSafeHotspots; set => NextProvider.TurnOnForSafeHotspots = value; }

    public bool TurnOnForUnsafeHotspots { get => NextProvider.TurnOnForUnsafeHotspots; set => NextProvider.TurnOnForUnsafeHotspots = value; }

    public bool TurnOnForOtherNetworks { get => NextProvider.TurnOnForOtherNetworks; set => NextProvider.TurnOnForOtherNetworks = value; }

    /// <summary>
    /// This is the wrapped provider that stores every value.
    /// </summary>
    private IAutoConnectPropertiesProvider NextProvider { get; }

    public void Dispose()
    {
      // Without this call, settings changes would keep writing to the wrapped provider.
      _networkSettingsObserver?.Dispose();
    }

    /// <summary>
    /// The handler assigns through this class's setters, which forward to `NextProvider`. Values
    /// set earlier by callers are overwritten on each settings change.
    /// </summary>
    private void OnNetworkAccessSettingsChanged(object sender, ValueEventArgs<NetworkSettingsData> e)
    {
      NetworkTrigger networkTrigger = e.Value.AutoOn;

      TurnOnForOtherNetworks = networkTrigger.Other;
      TurnOnForSafeHotspots = networkTrigger.SafeWifiHotspots;
      TurnOnForUnsafeHotspots = networkTrigger.UnsafeWifiHotspots;
    }
  }
}
