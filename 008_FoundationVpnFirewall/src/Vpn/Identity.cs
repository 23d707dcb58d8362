using System;
using System.Globalization;
using System.Net;
using Foundation.Annotations;
using Foundation.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.Vpn.Identity
{
    public enum Protocol
    {
        Hydra,
        IPSec
    }

    public interface IAuthorizationStringBuilderFactory
    {
        IAuthorizationStringBuilder Create([NotNull] VpnOptions options, [NotNull] VpnConnectionProperties properties);
    }

    /// <summary>Builds the identity a connection presents to the VPN server.</summary>
    public interface IAuthorizationStringBuilder : IDisposable
    {
        IAuthorizationStringBuilder Protocol(Protocol protocol);

        IAuthorizationStringBuilder ServerEndPoint([NotNull] IPEndPoint endPoint);

        IAuthorizationStringBuilder ServerDomain([NotNull] string domain);

        string Build();
    }

    /// <summary>
    /// The identity is a compact JSON object: the product, its version and device hash, the
    /// location asked for, the connect reason, and what the protocol adds. (The backend's own
    /// format is not in the repository; the fields are those the callers supply.)
    /// </summary>
    internal sealed class AuthorizationStringBuilderFactory : IAuthorizationStringBuilderFactory
    {
        private readonly IProductInstance _productInstance;

        public AuthorizationStringBuilderFactory([NotNull] IProductInstance productInstance)
        {
            _productInstance = Check.NotNull(productInstance, nameof(productInstance));
        }

        public IAuthorizationStringBuilder Create(VpnOptions options, VpnConnectionProperties properties)
        {
            Check.NotNull(options, nameof(options));
            Check.NotNull(properties, nameof(properties));

            var identity = new JObject
            {
                ["product"] = _productInstance.PrimaryCanonicalName,
                ["app_version"] = _productInstance.Version?.ToString(),
                ["device_hash"] = _productInstance.DeviceHash?.Value,
                ["location"] = options.VirtualLocation.Code,
                ["reason"] = properties.ReportProperties?.Reason
            };
            return new Builder(identity);
        }

        private sealed class Builder : IAuthorizationStringBuilder
        {
            private JObject _identity;

            public Builder(JObject identity)
            {
                _identity = identity;
            }

            public IAuthorizationStringBuilder Protocol(Protocol protocol) => Set("protocol", protocol.ToString().ToLowerInvariant());

            public IAuthorizationStringBuilder ServerEndPoint(IPEndPoint endPoint) =>
                Set("server_endpoint", Check.NotNull(endPoint, nameof(endPoint)).ToString());

            public IAuthorizationStringBuilder ServerDomain(string domain) => Set("server_domain", Check.NotNull(domain, nameof(domain)));

            public string Build() => Identity.ToString(Formatting.None);

            public void Dispose() => _identity = null;

            private JObject Identity => _identity ?? throw new ObjectDisposedException(nameof(IAuthorizationStringBuilder));

            private IAuthorizationStringBuilder Set(string key, string value)
            {
                Identity[key] = value;
                return this;
            }
        }
    }
}
