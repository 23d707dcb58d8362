using System;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Composition;
using Foundation.Networking.Vpn;
using Foundation.Vpn.Identity;
using Foundation.Vpn.Networking;

namespace Foundation.Vpn
{
    /// <summary>
    /// Registers the connection manager over the IVpnProtocols other modules append (IpsecModule,
    /// HydraModule), serving IVpnConnectionManager, IVpnStateInfo, INetworkStateAwareness,
    /// INetworkAdapterInfoService, IVpnSessionStatistics and IVpnSessionEvents, and the identity
    /// builder the protocols use. Publishes "IsTrafficDiverted" (a Bool that raises ValueChanged)
    /// in the given value-provider catalog.
    /// </summary>
    public sealed class VpnModule : ICompositionModule
    {
        public const string IsTrafficDivertedKey = "IsTrafficDiverted";

        private readonly IValueProviderRegistrar _valueProviderRegistrar;

        public VpnModule([NotNull] IValueProviderRegistrar valueProviderRegistrar)
        {
            _valueProviderRegistrar = Check.NotNull(valueProviderRegistrar, nameof(valueProviderRegistrar));
        }

        public void Register([NotNull] ICompositionRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));

            var trafficDiverted = new TrafficDivertedValue();
            _valueProviderRegistrar.Register<Bool>(IsTrafficDivertedKey, trafficDiverted);
            registrar.RegisterInstance(trafficDiverted);

            registrar.RegisterSingleton(new[]
            {
                typeof(IVpnConnectionManager), typeof(IVpnStateInfo), typeof(INetworkStateAwareness),
                typeof(INetworkAdapterInfoService), typeof(IVpnSessionStatistics), typeof(IVpnSessionEvents)
            }, typeof(VpnConnectionManager));
            registrar.RegisterSingleton<IAuthorizationStringBuilderFactory, AuthorizationStringBuilderFactory>();
        }
    }

    /// <summary>The catalog value "IsTrafficDiverted", set by the connection manager.</summary>
    internal sealed class TrafficDivertedValue : IValueProvider<Bool>, IValueChangedProvider<Bool>
    {
        private volatile Bool _value = Bool.False;

        public event EventHandler<ValueEventArgs<Bool>> ValueChanged;

        public Bool Value => _value;

        public void Set(bool value)
        {
            _value = value ? Bool.True : Bool.False;
            ValueChanged?.Invoke(this, new ValueEventArgs<Bool>(_value));
        }
    }
}
