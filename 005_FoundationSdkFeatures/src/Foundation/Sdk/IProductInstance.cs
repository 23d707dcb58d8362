using System;
using Foundation.Common.Data;

namespace Foundation.Sdk
{
    /// <summary>The installed product as the backend knows it.</summary>
    public interface IProductInstance
    {
        /// <summary>The product's brand, e.g. "calnoren".</summary>
        string Brand { get; }

        /// <summary>The product's canonical name, unique between products.</summary>
        string PrimaryCanonicalName { get; }

        Version Version { get; }

        /// <summary>The device identifier used with the backend.</summary>
        IValueProvider<string> DeviceHash { get; }

        /// <summary>The channel by which service discovery targets a set of backend servers; may be null.</summary>
        IValueProvider<string> ServiceDiscoveryChannel { get; }
    }
}
