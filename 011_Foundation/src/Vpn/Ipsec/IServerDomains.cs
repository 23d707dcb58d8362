using Foundation.Common.Data;

namespace Foundation.Vpn.Ipsec
{
    /// <summary>The IPsec servers of a location, as service discovery gives them.</summary>
    internal interface IServerDomains
    {
        /// <summary>The service-discovery section they came from, by its key.</summary>
        DynamicBag ConfigData { get; }

        /// <summary>The next server in turn; VpnException when the location has none.</summary>
        string GetNextDomain();
    }
}
