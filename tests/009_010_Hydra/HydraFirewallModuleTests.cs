using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Foundation.Common.Networking;
using Foundation.Firewall.Events;
using Foundation.Firewall.Modules;
using Foundation.Firewall.Rules;
using Foundation.Networking;
using Foundation.Networking.UnicastIPAddress;
using Foundation.Vpn.Hydra;
using Xunit;

namespace Tests.Hydra
{
    /// <summary>HydraFirewallModule with its context, catalog and address notifications played here.</summary>
    [Collection("Quirks")] // its busy threads are kept from running beside the timed VPN tests
    public sealed class HydraFirewallModuleTests : IFirewallModuleContext, INetworkInterfaceCatalog, IUnicastIPAddressNotificationSource
    {
        public event EventHandler<UnicastIPAddressRowEventArgs> UnicastIPAddressChanged;
        public IUdpEvents UdpEvents => null;
        void IFirewallModuleContext.UpdateRules() { }
        public FilteringRuleBuilder CreateFilteringRule(string name) => new FilteringRuleBuilder(name);
        public BindingRuleBuilder CreateBindingRule() => new BindingRuleBuilder();
        public IEnumerable<NetworkInterface> GetAllNetworkInterfaces() => NetworkInterface.GetAllNetworkInterfaces();
        void IUnicastIPAddressNotificationSource.Enable() { }
        void IUnicastIPAddressNotificationSource.Disable() { }
        public void Dispose() { }

        [Fact]
        public void WithdrawingAProcessPermitWhileTheAdaptersAddressesChangeDoesNotDeadlock()
        {
            var module = new HydraFirewallModule(this, this);
            ((IFirewallModule) module).Initialize(this);
            var index = (NetworkInterfaceIndex) FakeHelper.LoopbackIndex;
            module.PermitNetworkAdapter(index);
            var change = new UnicastIPAddressRowEventArgs(new UnicastIPAddressRow(IPAddress.Loopback, 8, index), MibNotificationType.Parameter);
            long rounds = 0, stop = 0;
            void Loop(Action action)
            {
                new Thread(() =>
                {
                    while (Interlocked.Read(ref stop) == 0)
                    {
                        action();
                        Interlocked.Increment(ref rounds);
                    }
                }) {IsBackground = true}.Start();
            }

            Loop(() => module.PermitProcess("p").Dispose());
            Loop(() => UnicastIPAddressChanged?.Invoke(this, change));
            var stuck = false;
            for (var i = 0; i < 5 && !stuck; i++)
            {
                var before = Interlocked.Read(ref rounds);
                Thread.Sleep(300);
                stuck = Interlocked.Read(ref rounds) == before;
            }

            Interlocked.Exchange(ref stop, 1);
            Assert.False(stuck, $"deadlocked after {rounds} rounds");
        }
    }
}
