/*
 * Stores service discovery objects in a persistent data container under keys derived from the
 * caller's keys and an entropy value kept in that container. Initialize must run before
 * TryGetObject or UpdateObject, because it builds the key deriver from entropy that is read from
 * the container or created and written on first use. TryGetForLocation serves an undefined
 * location from the root cache itself. For a defined location it hands out a nested cache over a
 * child container named by the location code, with its own entropy. These nested caches are held
 * only through weak references, so they can be collected and rebuilt on a later request.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.Caching;
using System.Security.Cryptography;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data.Persistence;
using Foundation.Common.Reflection;
using Foundation.Common.Security;
using Foundation.Common.Vpn;
using Foundation.Composition;
using JetBrains.Annotations;
using NLog;

namespace Foundation.ServiceDiscovery.Internal.Providers.Cache
{
	/// <summary>
	/// Caches service discovery objects.
	/// </summary>
	internal sealed class ServiceDiscoveryCache : IServiceDiscoveryCache
	{
		/// <summary>
		/// Used both as the byte count of generated entropy and as the length argument given to
		/// DeriveSecureString.
		/// </summary>
		private const int SecureKeyLength = 16; // 128 bits
		private readonly IDataContainer _dataContainer;
		private readonly MemoryCache _cache;
		/// <summary>
		/// A weak entry lets a nested cache be collected once no caller holds it; TryGetForLocation
		/// then builds a new one and replaces the dead entry.
		/// </summary>
		private readonly ConcurrentDictionary<VpnLocation, WeakReference<IServiceDiscoveryCache>> _cacheByLocation;
		/// <summary>
		/// Null until Initialize runs; TryGetObject and UpdateObject dereference it, so calling
		/// them earlier throws.
		/// </summary>
		private DeriveSecureString _keySecurer;

		public ServiceDiscoveryCache([NotNull] IDataContainer dataContainer)
		{
			Check.NotNull(dataContainer, nameof(dataContainer));

			_cacheByLocation = new ConcurrentDictionary<VpnLocation, WeakReference<IServiceDiscoveryCache>>();
			_cache = new MemoryCache(nameof(ServiceDiscoveryCache));
			// Every entry of this cache, including its entropy, lives in this child container, and
			// location caches open further children beneath it.
			_dataContainer = dataContainer.Open(@"ServiceDiscovery\Cache");
		}

		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}[{1}]", nameof(ServiceDiscoveryCache), _dataContainer);
		}

		public void Dispose()
		{
			_cache.Dispose();
			Disposable.TryDispose(_dataContainer);
		}

		public void Initialize()
		{
			_keySecurer = new DeriveSecureString(GetOrInitializeEntropy(_dataContainer), SecureKeyLength);
		}

		public bool TryGetObject<T>(string key, out T obj)
		{
			Check.NotEmpty(key, nameof(key));

			if (Logger.IsTraceEnabled)
			{
				Logger.Trace(CultureInfo.InvariantCulture, "Trying to get object '{0}' of type '{1}'", key, TypeTraits.GetPrettyTypeName<T>());
			}

			// The container never sees the caller's key, only the derived string.
			string secureKey = _keySecurer.DeriveString(key);

			bool result = _dataContainer.TryReadAny(secureKey, out obj);

			if (Logger.IsDebugEnabled)
			{
				Logger.Debug(CultureInfo.InvariantCulture, "Object '{0}' of type '{1}' is {2}", key, TypeTraits.GetPrettyTypeName<T>(), result ? "found" : "not found");
			}

			return result;
		}

		public void UpdateObject<T>(string key, T obj)
		{
			Check.NotEmpty(key, nameof(key));

			if (Logger.IsTraceEnabled)
			{
				Logger.Trace(CultureInfo.InvariantCulture, "Updating object '{0}' of type '{1}'", key, TypeTraits.GetPrettyTypeName<T>());
			}

			string secureKey = _keySecurer.DeriveString(key);

			// A failed write is only logged; the caller gets no signal, so a later TryGetObject
			// for the same key can miss.
			if (!_dataContainer.TryWriteAny(secureKey, obj))
			{
				Logger.Warn(CultureInfo.InvariantCulture, "{0}: Failed to update data container.", nameof(UpdateObject));
			}
		}

		public bool TryGetForLocation(VpnLocation location, out IServiceDiscoveryCache result)
		{
			Check.NotNull(location, nameof(location));

			// An undefined location has no child container of its own.
			if (!location.IsDefined)
			{
				result = this;
				return true;
			}

			bool tryCacheExists = _cacheByLocation.TryGetValue(location, out var tryCache);
			// An entry can exist whose target was collected; tryCacheExists stays true then, so
			// the loop below replaces that dead entry with TryUpdate instead of adding.
			if (tryCacheExists && tryCache.TryGetTarget(out result))
			{
				return true;
			}

			if (!_dataContainer.TryOpen(location.Code, out var container))
			{
				Logger.Error(CultureInfo.InvariantCulture, "{0}: Failed to open data container.", nameof(TryGetForLocation));
				result = null;
				return false;
			}

			try
			{
				var tryResult = new NestedCache(location, container);
				// Clearing the local keeps the finally block from disposing a container that
				// NestedCache now disposes.
				container = null; // owned by tryResult
				try
				{
					tryResult.Initialize();

					var weakResult = new WeakReference<IServiceDiscoveryCache>(tryResult);
					// Another thread may register the same location at the same time; the loop
					// retries until this instance is stored or a live instance from the other
					// thread is found, replacing an entry whose instance was collected.
					do
					{
						if (tryCacheExists)
						{
							// TryUpdate only succeeds while the entry is still the same dead weak
							// reference; if another thread changed it, continue jumps to the loop
							// condition, which reads the entry again.
							if (!_cacheByLocation.TryUpdate(location, weakResult, tryCache))
							{
								continue;
							}
							result = tryResult;
							return true;
						}

						// TryAdd fails if another thread added first; the loop condition then
						// rereads that entry.
						if (_cacheByLocation.TryAdd(location, weakResult))
						{
							result = tryResult;
							return true;
						}
					}
					while (!(tryCacheExists = _cacheByLocation.TryGetValue(location, out tryCache)) || !tryCache.TryGetTarget(out result));

					// The loop only ends here when another thread's live instance is already in
					// result, so the instance built here is discarded.
					tryResult.Dispose();
					return true;
				}
				catch
				{
					// Initialization or registration failed, so the new cache and the container it
					// owns are disposed before the exception is rethrown.
					tryResult.Dispose();
					throw;
				}
			}
			finally
			{
				// Container is non-null here only if NestedCache construction threw before taking
				// ownership of it.
				Disposable.TryDispose(container);
			}
		}

		private static CacheItemPolicy CreatePolicy(DateTimeOffset expiration)
		{
			return new CacheItemPolicy
			       {
				       AbsoluteExpiration = expiration,
				       RemovedCallback = HandleItemRemoved
			       };
		}

		/// <summary>
		/// Logs the key of a removed item and the reason the MemoryCache gives for the removal.
		/// </summary>
		private static void HandleItemRemoved(CacheEntryRemovedArguments args)
		{
			Logger.Info(CultureInfo.InvariantCulture, "Item '{0}' --> {1}", args.CacheItem.Key, args.RemovedReason);
		}

		private static byte[] GetOrInitializeEntropy(IDataContainer dataContainer)
		{
			// The entropy is kept under the empty-string key of the given container, so each
			// container has its own.
			if (!dataContainer.TryRead(string.Empty, TypeCache.ByteArray, out object entropy))
			{
				// On first use, entropy is derived from the class name and the current Stopwatch
				// timestamp.
				using (DeriveBytes nonSecureEntropy = ObjectProtector.CreateDeriveBytes(nameof(ServiceDiscoveryCache), BitConverter.GetBytes(System.Diagnostics.Stopwatch.GetTimestamp()), SecureKeyLength))
				{
					entropy = nonSecureEntropy.GetBytes(SecureKeyLength);

					// If this write fails, the current instance still uses the new entropy, but
					// the next call on this container finds none and generates different entropy.
					if (!dataContainer.TryWrite(string.Empty, entropy))
					{
						Logger.Warn("Failed to store entropy.");
					}
				}
			}

			return (byte[])entropy;
		}

		/// <summary>
		/// A per-location cache that owns its child container and follows the same
		/// derive-then-read/write steps as the root, with its own entropy.
		/// </summary>
		private sealed class NestedCache : IServiceDiscoveryCache
		{
			private DeriveSecureString _keySecurer;

			public NestedCache(VpnLocation location, IDataContainer dataContainer)
			{
				Location = location;
				DataContainer = dataContainer;
			}

			private VpnLocation Location { get; }

			private IDataContainer DataContainer { get; }

			public override string ToString()
			{
				return string.Format(CultureInfo.InvariantCulture, "{0}<{1}>[{2}]", nameof(NestedCache), Location, DataContainer);
			}

			public void Dispose()
			{
				Disposable.TryDispose(DataContainer);
			}

			public void Initialize()
			{
				// Must run before use, just as for the root; TryGetForLocation calls it before
				// registering the instance.
				_keySecurer = new DeriveSecureString(GetOrInitializeEntropy(DataContainer), SecureKeyLength);
			}

			public bool TryGetObject<T>(string key, out T obj)
			{
				Check.NotEmpty(key, nameof(key));

				if (Logger.IsTraceEnabled)
				{
					Logger.Trace(CultureInfo.InvariantCulture, "[{0}] Trying to get object '{1}' of type '{2}'", Location, key, TypeTraits.GetPrettyTypeName<T>());
				}

				string secureKey = _keySecurer.DeriveString(key);

				bool result = DataContainer.TryReadAny(secureKey, out obj);

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug(CultureInfo.InvariantCulture, "[{0}] Object '{1}' of type '{2}' is {3}", Location, key, TypeTraits.GetPrettyTypeName<T>(), result ? "found" : "not found");
				}

				return result;
			}

			public void UpdateObject<T>(string key, T obj)
			{
				if (Logger.IsTraceEnabled)
				{
					Logger.Trace(CultureInfo.InvariantCulture, "[{0}] Updating object '{1}' of type '{2}'", Location, key, TypeTraits.GetPrettyTypeName<T>());
				}

				string secureKey = _keySecurer.DeriveString(key);

				if (!DataContainer.TryWriteAny(secureKey, obj))
				{
					Logger.Warn(CultureInfo.InvariantCulture, "{0}: Failed to update data container", nameof(UpdateObject));
				}
			}

			public bool TryGetForLocation(VpnLocation location, out IServiceDiscoveryCache cache)
			{
				// Only one level of nesting exists: asking a location cache for another location
				// always throws.
				throw new NotSupportedException("Hierarchy of cache is not supported at this time.");
			}
		}
	}
}
