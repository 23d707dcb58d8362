using System;
using System.Collections.Generic;
using System.Net;

namespace Foundation.Vpn.Firewall.BypassDomains
{
    /// <summary>
    /// The domains whose addresses go outside the tunnel; the host implements it (013's
    /// BypassDomainsSettingsAdapter) and registers it.
    /// </summary>
    public interface IBypassDomainsSettings
    {
        IEnumerable<string> DomainsToBypass { get; }

        event EventHandler DomainsToBypassChanged;
    }

    /// <summary>Host routes for the answers of bypassed domains, remembered per answered name.</summary>
    internal interface IBypassDomainRoutingService
    {
        /// <summary>Routes the addresses outside the tunnel if the domain is (a subdomain of) a bypassed one; false if it is not.</summary>
        bool TryAddBypassRoutes(string domain, IEnumerable<IPAddress> addresses);

        /// <summary>Takes the new list; routes of answered names it no longer covers are deleted.</summary>
        void InvalidateDomains(IEnumerable<string> newDomainsToBypass);

        void CleanAllRoutes();
    }

    /// <summary>A host route to an address outside the tunnel, through the primary adapter.</summary>
    internal interface IBypassRouteService
    {
        /// <summary>True if the route is there (added now or before); false if it could not be added.</summary>
        bool AddBypassRoute(IPAddress address);

        /// <summary>Deletes a route this service added; false if it had none or the OS refused.</summary>
        bool DeleteBypassRoute(IPAddress address);
    }
}
