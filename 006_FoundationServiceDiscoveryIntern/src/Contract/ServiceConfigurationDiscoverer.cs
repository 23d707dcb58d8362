using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Vpn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.ServiceDiscovery
{
    /// <summary>Settings of the product that service discovery serves for every location, as T.</summary>
    public interface IServiceConfigurationDiscoverer<T> where T : class
    {
        /// <summary>The settings from their section; defaults (new T) when the section is not served.</summary>
        Task<T> QueryConfigurationAsync(CancellationToken cancellationToken);
    }

    /// <summary>Names the service-discovery section a settings class is read from.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceDiscoverySectionAttribute : Attribute
    {
        public ServiceDiscoverySectionAttribute([NotNull] string key)
        {
            Key = Check.NotEmpty(key, nameof(key));
        }

        public string Key { get; }
    }

    /// <summary>Reads T's section (its ServiceDiscoverySection) for no location in particular and deserializes it.</summary>
    internal sealed class ServiceConfigurationDiscoverer<T> : IServiceConfigurationDiscoverer<T> where T : class, new()
    {
        private readonly IServiceDiscoverySource _source;

        public ServiceConfigurationDiscoverer([NotNull] IServiceDiscoverySource source)
        {
            _source = Check.NotNull(source, nameof(source));
        }

        public async Task<T> QueryConfigurationAsync(CancellationToken cancellationToken)
        {
            var key = typeof(T).GetCustomAttribute<ServiceDiscoverySectionAttribute>()?.Key ??
                      throw new InvalidOperationException($"{typeof(T).Name} names no service-discovery section.");
            var sections = await _source.QuerySections(VpnLocation.Any, new[] {SectionMetadata.Create(key)}, cancellationToken).ConfigureAwait(false);
            try
            {
                return sections.Find(key)?.ExtractObject() is JObject value ? value.ToObject<T>() ?? new T() : new T();
            }
            catch (JsonException e)
            {
                throw new ServiceDiscoveryException($"Section '{key}' is not of the form of {typeof(T).Name}.", e);
            }
        }
    }
}

namespace Foundation.ServiceDiscovery.Experiments
{
    /// <summary>The experiments the backend runs on this product (section "experiments").</summary>
    [ServiceDiscoverySection("experiments")]
    public sealed class ExperimentsData
    {
        private HydraRpcExperiment _hydraRpcExperiment = new HydraRpcExperiment();

        [JsonProperty("hydra_rpc")]
        public HydraRpcExperiment HydraRpcExperiment
        {
            get => _hydraRpcExperiment;
            set => _hydraRpcExperiment = value ?? new HydraRpcExperiment();
        }

        /// <summary>The experiments by name, and whether each is on for this product.</summary>
        [JsonProperty("flags")]
        public System.Collections.Generic.Dictionary<string, bool> Flags { get; set; } = new System.Collections.Generic.Dictionary<string, bool>();
    }

    /// <summary>How long the Hydra helper may take to offer its RPC interface; zero leaves the helper's own floor.</summary>
    public sealed class HydraRpcExperiment
    {
        [JsonProperty("timeout_ms")]
        public int TimeoutMilliseconds { get; set; }

        public TimeSpan Timeout => TimeSpan.FromMilliseconds(Math.Max(0, TimeoutMilliseconds));
    }
}
