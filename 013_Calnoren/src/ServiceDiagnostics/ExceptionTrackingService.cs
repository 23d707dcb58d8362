/*
 * Records application errors as analytics events in two phases. Before the service exists,
 * SetupBootErrorHandling installs a static handler. That handler turns each exception into
 * app-error metadata, stamps it with the boot assembly version and appends it to transient
 * storage. Initialize then replaces that handler with an instance handler that sends errors
 * straight to the meta event tracker. It also replays stored items in the background, adding flag
 * and version properties before tracking them. Items that fail to track are appended through the
 * boot writer, and Dispose detaches the live handlers and tears down the exception policy.
 */
using Foundation.Analytics;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Extensions;
using Foundation.Sdk;
using Foundation.Tracking;
using Calnoren.Tracking;
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Immutable;
using Foundation.Composition;
using System.Collections.Generic;

namespace ServiceDiagnostics
{
    internal sealed class ExceptionTrackingService : IServiceControls, IDisposable
    {
        private static readonly ILogger Logger;
        private readonly IExceptionPreviewer _exceptionPreviewer;
        private readonly IMetaEventTracker _metaEventTracker;
        private readonly IEventTracker _eventTracker;
        private readonly IProductInstance _productInstance;
        private readonly IPathCatalog _pathCatalog;
        private static readonly Version BootAppVersion;
        /// <summary>
        /// Shared by the boot handler and by the fallback in TrackStoredError. It stays null if
        /// setup was never called or the writer constructor threw, and both users check for that.
        /// </summary>
        private static TransientStorageWriter _bootErrorWriter;

        static ExceptionTrackingService()
        {
            Logger = LogManager.GetCurrentClassLogger();
            BootAppVersion = typeof(ExceptionTrackingService).Assembly.GetProductVersion();
        }

        public ExceptionTrackingService(IExceptionPreviewer exceptionPreviewer, IEventTracker eventTracker, IMetaEventTracker metaEventTracker, IProductInstance productInstance, IPathCatalog pathCatalog)
        {
            _exceptionPreviewer = exceptionPreviewer ?? throw new ArgumentNullException(nameof(exceptionPreviewer));
            _metaEventTracker = metaEventTracker ?? throw new ArgumentNullException(nameof(metaEventTracker));
            _eventTracker = eventTracker ?? throw new ArgumentNullException(nameof(eventTracker));
            _productInstance = productInstance ?? throw new ArgumentNullException(nameof(productInstance));
            _pathCatalog = pathCatalog ?? throw new ArgumentNullException(nameof(pathCatalog));
        }

        /// <summary>
        /// Must run before any instance is built; the writer and boot handler created here stay
        /// active until Initialize removes the handler. Any failure after ExceptionPolicy.Setup is
        /// swallowed, so boot errors are then not recorded.
        /// </summary>
        public static void SetupBootErrorHandling()
        {
            ExceptionPolicy.Setup();

            try
            {
                _bootErrorWriter = new TransientStorageWriter(new BootPathCatalog());
                ExceptionManager.AddExceptionHandler(OnBootException);
#pragma warning disable 168
            }
            catch (Exception ex)
            {
                // nothing to do
            }
#pragma warning restore 168
        }

        /// <summary>
        /// Runs for each exception during boot. Every failure, including one while building the
        /// metadata, is swallowed, so this handler never throws back into the exception manager.
        /// </summary>
        private static void OnBootException(ExceptionInfo exceptionInfo)
        {
            if (_bootErrorWriter == null) return;
            try
            {
                TrackMetadata metadata = WellKnownEvent.BuildAppError(exceptionInfo);
                metadata = AddBootAppVersion(metadata);
                _bootErrorWriter.Append(metadata);
#pragma warning disable 168
            }
            catch (Exception ex)
            {
                // nothing to do
            }
#pragma warning restore 168
        }

        private static TrackMetadata AddBootAppVersion(TrackMetadata metadata)
        {
            metadata.Deconstruct(out var name, out var properties);
            var result = properties;
            if (result.ContainsKey(StringTable.Strings.Get(1538))) return metadata;
            if (result.IsReadOnly) result = new Dictionary<string, object>(result);
            result[StringTable.Strings.Get(1538)] = BootAppVersion.ToString(3);
            return new TrackMetadata(name, result);
        }

        /// <summary>
        /// Only metadata whose name matches entry 1564, ignoring case, is changed. The flag set in
        /// the new map is named by entry 1892, with entry 1938 appended when fromStorage is true.
        /// </summary>
        private static TrackMetadata EnsureBootFlags(TrackMetadata metadata, bool fromStorage)
        {
            metadata.Deconstruct(out var name, out var properties);
            if (!string.Equals(name, StringTable.Strings.Get(1564), StringComparison.OrdinalIgnoreCase))
                return metadata;

            if (properties.TryGetValue(StringTable.Strings.Get(1586), out var value) &&
                value is IDictionary<string, object> flags)
            {
                if (flags.Count > 0) return metadata;
            }
            // A missing, non-dictionary or empty map is replaced by a fresh one holding the flag.
            flags = CreateFlags();

            if (properties.IsReadOnly) properties = new Dictionary<string, object>(properties);
            properties[StringTable.Strings.Get(1586)] = flags;
            return new TrackMetadata(name, properties);

            IDictionary<string, object> CreateFlags()
            {
                var flagName = StringTable.Strings.Get(1892);
                if (fromStorage) flagName += StringTable.Strings.Get(1938);
                return new Dictionary<string, object> { [flagName] = true };
            }
        }

        /// <summary>
        /// Undoes the subscriptions made in Initialize, then undoes the ExceptionPolicy.Setup done
        /// in SetupBootErrorHandling.
        /// </summary>
        public void Dispose()
        {
            ExceptionManager.RemoveExceptionHandler(OnException);
            ExceptionManager.PreviewException -= OnPreviewException;
            ExceptionPolicy.Teardown();
        }

        public void Initialize()
        {
            // clean boot error handlers if any, cause they are about to move to trackable location
            ExceptionManager.RemoveExceptionHandler(OnBootException);

            // Not awaited, so stored errors may be tracked alongside new live errors.
            Task.Run(ConsumeStoredErrorsAsync);

            ExceptionManager.AddExceptionHandler(OnException);
            ExceptionManager.PreviewException += OnPreviewException;
        }

        /// <summary>
        /// An existing version value is kept as it is, so items stamped at boot keep
        /// BootAppVersion. Otherwise undefinedVersion selects AssemblyExtensions.UndefinedVersion
        /// instead of the running product version.
        /// </summary>
        private TrackMetadata AddAppVersion(TrackMetadata metadata, bool undefinedVersion)
        {
            metadata.Deconstruct(out var name, out var properties);
            var result = properties;
            if (result.ContainsKey(StringTable.Strings.Get(1538))) return metadata;
            if (result.IsReadOnly) result = new Dictionary<string, object>(result);
            var version = undefinedVersion ? AssemblyExtensions.UndefinedVersion : _productInstance.Version;
            result[StringTable.Strings.Get(1538)] = version.ToString(3);
            return new TrackMetadata(name, result);
        }

        private async Task ConsumeStoredErrorsAsync()
        {
            try
            {
                // The reader hands stored metadata to ProcessStoredErrors. Only SEHException and
                // ArgumentException are caught here; any other exception ends the task, and
                // Initialize does not observe its result.
                using (var reader = new TransientStorageReader(ProcessStoredErrors, _pathCatalog))
                {
                    await reader.BeginConsume().ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is SEHException || ex is ArgumentException)
            {
                // nothing to do
            }
        }

        /// <summary>
        /// If Track throws, the error is logged and the item is appended through the boot writer
        /// instead. When that writer is null, the item goes nowhere further.
        /// </summary>
        private void TrackStoredError(TrackMetadata metadata)
        {
            try
            {
                metadata.Deconstruct(out var name, out var properties);
                _eventTracker.Track(name, properties.ToImmutableDictionary());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, StringTable.Strings.Get(1604));
                _bootErrorWriter?.Append(metadata);
            }
        }

        private void OnPreviewException(object sender, PreviewExceptionEventArgs args)
        {
            _exceptionPreviewer?.PreviewException(args);
        }

        /// <summary>
        /// A null argument throws. A failure while building or tracking the app error is logged
        /// with the exception message and stack trace, then passed to
        /// ExceptionPolicy.ReportException.
        /// </summary>
        private void OnException(ExceptionInfo exceptionInfo)
        {
            if (exceptionInfo == null) throw new ArgumentNullException(nameof(exceptionInfo));
            try
            {
                var appError = ExceptionInfoExtensions.CreateAppError(exceptionInfo);
                _metaEventTracker.Track(appError);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, StringTable.Strings.Get(1742), exceptionInfo.Message, exceptionInfo.StackTrace);
                ExceptionPolicy.ReportException(exceptionInfo);
            }
        }

        /// <summary>
        /// Each stored item first gets boot flags marked as coming from storage, then a version.
        /// Because AddAppVersion keeps existing values, boot-written items keep their boot version
        /// and only unstamped items receive the undefined version.
        /// </summary>
        private void ProcessStoredErrors(IEnumerable<TrackMetadata> items)
        {
            foreach (var item in items)
            {
                var metadata = EnsureBootFlags(item, true);
                metadata = AddAppVersion(metadata, true);
                TrackStoredError(metadata);
            }
        }
    }
}
