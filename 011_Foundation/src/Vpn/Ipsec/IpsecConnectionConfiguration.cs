/*
 * Holds the settings for one IPsec connection attempt. The constructor takes only collaborators
 * and adapters. LoadConfigurationAsync looks up server domains for the requested virtual location,
 * keeps the returned configuration data and next domain, and derives the credential either from
 * the options or from a freshly built authorization string. Until that call completes, the
 * options, properties, domain, credential and configuration getters throw
 * InvalidOperationException. Protocol, UnifiedSd and NetworkAdapters can be read at any time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Common.Networking;
using Foundation.Vpn.Identity;

namespace Foundation.Vpn.Ipsec
{
    internal sealed class IpsecConnectionConfiguration : IVpnConnectionAttemptInfo
    {
        private readonly IAuthorizationStringBuilderFactory _authorizationStringBuilderFactory;
        private readonly IpsecServerCatalog _serverCatalog;

        private VpnOptions _options;
        private VpnConnectionProperties _properties;
        private string _domain;
        private NetworkCredential _credentials;
        private DynamicBag _serviceDiscoveryContent;
        /// <summary>
        /// Set only after every load step succeeds, so a failed first load leaves the guarded
        /// getters throwing.
        /// </summary>
        private bool _isInitialized;

        public IpsecConnectionConfiguration(
            [NotNull] IAuthorizationStringBuilderFactory authorizationStringBuilderFactory,
            [NotNull] IpsecServerCatalog serverCatalog,
            [NotNull] IReadOnlyCollection<NetworkAdapter> adaptersToUse)
        {
            Check.NotNull(authorizationStringBuilderFactory, nameof(authorizationStringBuilderFactory));
            Check.NotNull(serverCatalog, nameof(serverCatalog));
            Check.NotNull(adaptersToUse, nameof(adaptersToUse));

            _authorizationStringBuilderFactory = authorizationStringBuilderFactory;
            _serverCatalog = serverCatalog;

            NetworkAdapters = adaptersToUse;
        }

        public string Domain
        {
            get
            {
                ThrowIfNotInitialized();
                return _domain;
            }
        }

        public NetworkCredential Credentials
        {
            get
            {
                ThrowIfNotInitialized();
                return _credentials;
            }
        }

        public VpnOptions Options
        {
            get
            {
                ThrowIfNotInitialized();
                return _options;
            }
        }

        public VpnConnectionProperties Properties
        {
            get
            {
                ThrowIfNotInitialized();
                return _properties;
            }
        }

        public string Protocol
        {
            get { return "IPSec"; }
        }

        public DynamicBag Configuration
        {
            get
            {
                ThrowIfNotInitialized();
                return _serviceDiscoveryContent;
            }
        }

        public bool UnifiedSd
        {
            get { return false; }
        }

        public IReadOnlyCollection<NetworkAdapter> NetworkAdapters { get; }

        public async Task LoadConfigurationAsync([NotNull] VpnOptions options, [NotNull] VpnConnectionProperties properties, CancellationToken token)
        {
            Check.NotNull(options, nameof(options));
            Check.NotNull(properties, nameof(properties));

            // Stored before the lookup, but not readable through the getters until the flag is set
            // at the end.
            _options = options;
            _properties = properties;

            var serviceDiscoveryResult = await _serverCatalog
                .GetServerDomains(options.VirtualLocation, token)
                .ConfigureAwait(false);
            _serviceDiscoveryContent = serviceDiscoveryResult.ConfigData;
            // This domain is also written into the authorization string, so credential creation
            // has to follow this line.
            _domain = serviceDiscoveryResult.GetNextDomain();

            _credentials = CreateCredential(options, properties, _domain);
            _isInitialized = true;
        }

        private NetworkCredential CreateCredential(VpnOptions options, VpnConnectionProperties properties, string serverDomain)
        {
            // A preset authorization string in the options takes precedence; the builder runs only
            // when none is given.
            var authorizationString = options.AuthorizationString ??
                                      BuildAuthorizationString(options, properties, serverDomain);
            return new NetworkCredential(authorizationString, "password1");
        }

        private string BuildAuthorizationString(VpnOptions options, VpnConnectionProperties properties, string serverDomain)
        {
            // The builder is disposed after Build has returned its string.
            using (var builder = _authorizationStringBuilderFactory.Create(options, properties))
            {
                builder.Protocol(Foundation.Vpn.Identity.Protocol.IPSec);
                // Pairs the wildcard address with the IPsec port; the server itself is given by
                // the domain set next.
                builder.ServerEndPoint(new IPEndPoint(IPAddress.Any, IpsecProtocol.Port));
                builder.ServerDomain(serverDomain);

                return builder.Build();
            }
        }

        /// <summary>
        /// Guard for the getters whose values come from LoadConfigurationAsync.
        /// </summary>
        private void ThrowIfNotInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Not initialized");
            }
        }
    }
}
