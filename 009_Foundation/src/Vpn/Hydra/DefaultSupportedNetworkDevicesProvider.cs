/*
 * Supplies a fixed, immutable list of two network device names, built once in the constructor and
 * returned by SupportedNetworkDevices.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Foundation.Vpn.Hydra
{
    internal sealed class DefaultSupportedNetworkDevicesProvider : ISupportedNetworkDevicesProvider
    {
        public DefaultSupportedNetworkDevicesProvider()
        {
            SupportedNetworkDevices = ImmutableArray.CreateRange(
               new[]
                {
                    "aftap0901",
                    "tap0901"
                });
        }

        public IReadOnlyCollection<string> SupportedNetworkDevices { get; }
    }
}
