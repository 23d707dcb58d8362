using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.IO;
using Foundation.Common.Vpn;
using Newtonsoft.Json.Linq;

namespace Foundation.ServiceDiscovery
{
    /// <summary>Answers named configuration sections for a virtual location.</summary>
    public interface IServiceDiscoverySource
    {
        /// <summary>
        /// The sections found for the items; one that none of the sources has is missing from the
        /// result. The items' metadata names the versions the caller holds.
        /// </summary>
        Task<ICollection<Section>> QuerySections([NotNull] VpnLocation virtualLocation, [NotNull] IReadOnlyCollection<SectionMetadata> items, CancellationToken cancellationToken);
    }

    /// <summary>No answer from the service discovery server, or one of the wrong form.</summary>
    public sealed class ServiceDiscoveryException : Exception
    {
        public ServiceDiscoveryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The server's answer: {"sections":{"KEY":{"id":…,"timestamp":…,"expires":…,"value":{…}}}}.
    /// The properties other than "value" are the section's metadata; an entry without "value" is
    /// the server's "the version you hold is current".
    /// </summary>
    public static class ServiceDiscoveryDocument
    {
        public static IEnumerable<Section> EnumerateSections([NotNull] JObject sections)
        {
            foreach (var property in Check.NotNull(sections, nameof(sections)).Properties())
            {
                if (!(property.Value is JObject entry))
                {
                    throw new FileFormatException(null, $"Section '{property.Name}' is not an object ({property.Value.Type}).");
                }

                var metadata = (JObject) entry.DeepClone();
                var value = metadata["value"];
                metadata.Remove("value");
                yield return new Section(SectionMetadata.Create(property.Name, metadata), value);
            }
        }
    }

    /// <summary>Published on the event bus with the sections each server answer brought.</summary>
    public sealed class SectionsArrivedEvent
    {
        public SectionsArrivedEvent([NotNull] Section[] sections)
        {
            Sections = Check.NotNull(sections, nameof(sections));
        }

        public Section[] Sections { get; }
    }

    public enum ReportErrorCategory
    {
        Request,
        Processing
    }

    /// <summary>What one request to the server did, tracked as a meta event.</summary>
    public sealed class ServiceDiscoveryReport
    {
        public TimeDuration Duration { get; set; }
        public string Reason { get; set; }
        public string ServerDomain { get; set; }
        public IPAddress ServerIP { get; set; }
        public int? ServerPort { get; set; }
        /// <summary>Each requested section's key and the metadata token sent for it.</summary>
        public DynamicBag Notes { get; set; }
        /// <summary>None when the request succeeded.</summary>
        public ReportErrorCategory? ErrorCategory { get; set; }
        public string ErrorCode { get; set; }
    }

    public interface IServiceDiscoveryReportFactory
    {
        ServiceDiscoveryReport Create();
    }
}

namespace Foundation.ServiceDiscovery.Internal
{
    /// <summary>
    /// Stored sections, under keys of the caller's; TryGetForLocation gives the store of one
    /// location (the root store itself for an undefined location).
    /// </summary>
    internal interface IServiceDiscoveryCache : Composition.IServiceControls
    {
        bool TryGetObject<T>(string key, out T obj);

        void UpdateObject<T>(string key, T obj);

        bool TryGetForLocation(VpnLocation location, out IServiceDiscoveryCache cache);
    }

    /// <summary>Keeps failed queries to ask again later.</summary>
    internal interface IDiscoveryScheduler
    {
        void Schedule(VpnLocation virtualLocation, IReadOnlyCollection<SectionMetadata> items);
    }
}
