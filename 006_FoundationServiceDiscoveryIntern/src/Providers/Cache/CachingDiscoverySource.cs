/*
 * Answers section queries for a VPN location from a per-location cache, falls back to embedded
 * sections, and forwards whatever is missing or expired to the next source in the chain. Each
 * requested item is classified first. A fresh cache hit is final. An expired or embedded value
 * goes into the result provisionally, and its metadata is still sent on. The next source's
 * sections then overwrite those entries, with bodies restored or defaulted, and are written to the
 * cache under a key that also depends on premium status. Failed forwards are handed to the
 * discovery scheduler for a later replay.
 */
using Foundation.Sdk;

namespace Foundation.ServiceDiscovery.Internal.Providers.Cache
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Annotations;
    using Common.Extensions;
    using Foundation.Common.Vpn;
    using Composition.Annotations;
    using Embedded;
    using Premium;

    internal sealed class CachingDiscoverySource : IServiceDiscoverySource
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        private IServiceDiscoveryCache _cache;
        private IDiscoveryScheduler _discoveryScheduler;
        private IUserStatus _userStatus;

        public CachingDiscoverySource(IServiceDiscoverySource nextSource)
        {
            NextSource = Check.NotNull(nextSource, nameof(nextSource));
        }

        /// <summary>
        /// Cache, DiscoveryScheduler and UserStatus are assigned from outside and used in
        /// QuerySections without checks, so all three must be set before the first query.
        /// </summary>
        internal IServiceDiscoveryCache Cache
        {
            get => _cache;
            [Externally]
            set => _cache = value;
        }

        internal IDiscoveryScheduler DiscoveryScheduler
        {
            get => _discoveryScheduler;
            [Externally]
            set => _discoveryScheduler = value;
        }

        internal IUserStatus UserStatus
        {
            get => _userStatus;
            [Externally]
            set => _userStatus = value;
        }

        private IServiceDiscoverySource NextSource { get; }

        public async Task<ICollection<Section>> QuerySections(VpnLocation virtualLocation, IReadOnlyCollection<SectionMetadata> items, CancellationToken cancellationToken)
        {
            #region Preconditions

            Check.NotNull(virtualLocation, nameof(virtualLocation));
            Check.HasNoNulls(items, nameof(items));

            #endregion

            // When there is no cache for the location, locationCache stays null, so every item
            // counts as a miss and nothing is written back at the end.
            var haveCache = Cache.TryGetForLocation(virtualLocation, out IServiceDiscoveryCache locationCache);

            if (Logger.IsDebugEnabled) Logger.Debug(CultureInfo.InvariantCulture, "Querying {0} for {1} sections", locationCache, items.Select(x => x.Key).Format('\''));

            // Keyed by section key only, so a section from the next source replaces the
            // provisional entry of the same key instead of adding a second one.
            var result = new Dictionary<SectionMetadata, Section>(items.Count, SectionMetadata.KeyComparer);
            var query = new List<SectionMetadata>();

            foreach (var item in items)
            {
                var resultsFound = false;
                Section cached = null;

                //NOTE: try get for cache
                if (haveCache &&
                    locationCache != null && locationCache.TryGetObject(GetCacheKeyForSection(item, UserStatus.IsPremium), out cached) && cached != null &&
                    cached.Metadata.ExpiresAt > DateTimeOffset.UtcNow && cached.ValueType != Newtonsoft.Json.Linq.JTokenType.None)
                {
                    // Add if cached item is valid
                    if (Logger.IsDebugEnabled) Logger.Debug(CultureInfo.InvariantCulture, "'{0}' --> hit", item.Key);

                    result.Add(cached.Metadata, cached);
                    resultsFound = true;
                }

                if (resultsFound == false)
                {
                    // Not availale or expired, query from embedded or add to next source
                    if (Logger.IsDebugEnabled) Logger.Debug(CultureInfo.InvariantCulture, "'{0}' --> {1}", item.Key, cached == null ? "miss" : "expired");

                    // Only a true miss falls back to the embedded copy; an expired cached section
                    // keeps its own stale value and metadata.
                    if (cached == null) cached = virtualLocation.GetEmbeddedSection(item.Key);

                    // A section without a value cannot serve as a result, so only its metadata is
                    // forwarded, or the request item when nothing was found.
                    if (cached == null || cached.ValueType == Newtonsoft.Json.Linq.JTokenType.None)
                    {
                        query.Add(cached?.Metadata ?? item);
                    }
                    else
                    {
                        SectionMetadata metadata = cached.Metadata;
                        result[metadata] = cached;
                        // The stale value is what the caller gets if the next source fails, and
                        // its metadata is forwarded so a bodiless reply matching it by id and
                        // timestamp can reuse this value below.
                        query.Add(metadata);
                    }
                }
            }

            // When every item is a fresh hit, the next source is never contacted.
            if (query.Count == 0) return result.Values;

            ICollection<Section> nonCached;
            try
            {
                // Query next source for non-cached/expired items
                nonCached = await NextSource.QuerySections(virtualLocation, query, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without scheduling a replay.
                throw;
            }
            catch (ServiceDiscoveryException exception)
            {
                Logger.Error(exception, "Failed to query missing and/or expired sections {0}.", query.Select(x => x.Key).Format('\''));
                // Every requested item is scheduled, not only the forwarded ones, and the caller
                // still gets the hits and provisional values gathered so far.
                DiscoveryScheduler.Schedule(virtualLocation, items);
                return result.Values;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to query missing and/or expired sections {0}.", query.Select(x => x.Key).Format('\''));
                // Unexpected failures are scheduled too, but they propagate to the caller.
                DiscoveryScheduler.Schedule(virtualLocation, items);
                throw;
            }

            // Update cache with result
            foreach (var section in nonCached)
            {
                var resolvedSection = section;
                if (resolvedSection.ValueType == Newtonsoft.Json.Linq.JTokenType.None)
                {
                    // A bodiless section whose id and timestamp match what was sent takes its body
                    // from the provisional result with the same key.
                    if (query.Contains(section.Metadata, SectionMetadata.IdTimestampComparer))
                    {
                        // Replace body
                        var localSection = result.Values.Find(resolvedSection.Metadata.Key);
                        if (localSection == null)
                        {
                            Logger.Error(CultureInfo.InvariantCulture, "Server returned empty value for section '{0}' and local value is also missing.", section.Metadata.Key);
                            // A skipped section stays out of the result and is not cached.
                            continue;
                        }

                        resolvedSection = resolvedSection.CloneWithValue(localSection.ExtractObjectInternal(false));
                    }
                    else
                    {
                        // A bodiless section that matches no sent metadata gets an empty JSON
                        // object as its value.
                        resolvedSection = resolvedSection.CloneWithValue(new Newtonsoft.Json.Linq.JObject());
                    }
                }

                var metadata = resolvedSection.Metadata;
                result[metadata] = resolvedSection;
                // Premium status is read again here, so the write uses whatever status holds at
                // this point.
                locationCache?.UpdateObject(GetCacheKeyForSection(metadata, UserStatus.IsPremium), resolvedSection);
            }

            return result.Values;
        }

        /// <summary>
        /// Separates free and premium copies of a section, e.g. key "dns" gives "[dns:premium]" for
        /// a premium user and "[dns:free]" otherwise.
        /// </summary>
        private static string GetCacheKeyForSection(SectionMetadata metadata, bool isPremium)
        {
            return "[" + metadata.Key + ":" + (isPremium ? "premium" : "free") + "]";
        }
    }
}
