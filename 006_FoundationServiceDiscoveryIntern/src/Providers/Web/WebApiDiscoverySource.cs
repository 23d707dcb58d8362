/*
 * Fetches service discovery sections over HTTP from a rotating list of endpoints. QuerySections
 * posts a compact JSON object with one entry per requested section, with product, device and
 * location details in the query string. It expects a JSON object whose "sections" property holds
 * the results, and publishes them on the event bus before returning them. Every attempt produces a
 * telemetry report with timing, server address and an error category and code. Any failure
 * advances the endpoint cycler, whose change handler moves the HTTP channel to the next base
 * address; request and document failures are rewrapped as ServiceDiscoveryException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Debugging;
using Foundation.Common.Diagnostics;
using Foundation.Common.Events;
using Foundation.Common.Extensions;
using Foundation.Common.IO;
using Foundation.Common.Vpn;
using Foundation.Common.Web;
using Foundation.Premium;
using Foundation.ServiceDiscovery.Internal.Embedded;
using Foundation.Sdk;
using Foundation.Tracking;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using INetworkEvents = Foundation.Networking.INetworkEvents;

namespace Foundation.ServiceDiscovery.Internal.Providers.Web
{
    internal sealed class WebApiDiscoverySource : IServiceDiscoverySource, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The first tick and every later one come one minute apart.
        /// </summary>
        private static readonly TimeSpan StatisticsTimerPeriod = TimeSpan.FromMinutes(1d);

        private readonly HttpChannel _channel;
        /// <summary>
        /// The endpoint list is read once per instance and shuffled, so instances may start on
        /// different endpoints; Cycle moves to the next one.
        /// </summary>
        private readonly CyclingValueProvider<Uri> _baseEndpointCycler = new CyclingValueProvider<Uri>(ServiceDiscoveryEndpoints.AsReadOnly().Shuffle());
        private readonly IDisposable _configurationChangePropagator;
        /// <summary>
        /// Request counts per section key, filled only while trace logging is enabled and emptied
        /// by each timer tick.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _statistics = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Null unless trace logging was enabled at construction; enabling it later starts no
        /// timer.
        /// </summary>
        private readonly Timer _statisticsTimer;

        public WebApiDiscoverySource([NotNull] IProductInstance product, [NotNull] INetworkEvents networkEvents, [NotNull] IMetaEventTracker eventTracker, [NotNull] IUserStatus userStatus, [NotNull] IEventBus eventBus, [NotNull] IServiceDiscoveryReportFactory reportFactory)
        {
            Product = Check.NotNull(product, nameof(product));
            NetworkEvents = Check.NotNull(networkEvents, nameof(networkEvents));
            EventTracker = Check.NotNull(eventTracker, nameof(eventTracker));
            UserStatus = Check.NotNull(userStatus, nameof(userStatus));
            EventBus = Check.NotNull(eventBus, nameof(eventBus));
            ReportFactory = Check.NotNull(reportFactory, nameof(reportFactory));

            // Requests time out after 15 seconds, responses are limited to 128 KiB (131072 bytes)
            // of JSON, and the idle limit is 5 seconds.
            var channelParameters = new ChannelParameters
            {
                Timeout = TimeSpan.FromSeconds(15d),
                MaxPayloadSize = 128L * 1024L,
                AcceptedMediaType = MediaType.Json,
                MaxIdleTime = TimeSpan.FromSeconds(5d),
                CertificateValidator = Common.Security.CertificateValidator.CreateDefaultPredicate(typeof(WebApiDiscoverySource))
            };
            // Starts on the cycler's current endpoint; later endpoints arrive through
            // HandleBaseEndpointValueChanged.
            _channel = new HttpChannel(_baseEndpointCycler.Value, channelParameters);

            // The propagator may stay null, which is why Dispose uses a null-conditional call.
            _baseEndpointCycler.TryObserveValueChanged(HandleBaseEndpointValueChanged, out _configurationChangePropagator);

            // The handler blocks until the channel is recycled; it is detached first in Dispose,
            // before the channel goes away.
            NetworkEvents.ConnectivityChanged += HandleConnectivityChanged;

            if (Logger.IsTraceEnabled) _statisticsTimer = new Timer(HandleStatisticsTimerTick, null, StatisticsTimerPeriod, StatisticsTimerPeriod);
        }

        /// <summary>
        /// The quirk "service-discovery"/"endpoints", a list of base URLs, when set; else the
        /// embedded endpoints.
        /// </summary>
        private static Uri[] ServiceDiscoveryEndpoints => Quirks.Instance["service-discovery"].Get<Uri[]>("endpoints").Value ?? ServiceDiscoveryResource.ServiceDiscoveryEndpoints;

        private IProductInstance Product { get; }
        private INetworkEvents NetworkEvents { get; }
        private IMetaEventTracker EventTracker { get; }
        private IUserStatus UserStatus { get; }
        private IEventBus EventBus { get; }
        private IServiceDiscoveryReportFactory ReportFactory { get; }

        public void Dispose()
        {
            NetworkEvents.ConnectivityChanged -= HandleConnectivityChanged;
            _configurationChangePropagator?.Dispose();
            _channel.Dispose();
            _statisticsTimer?.Dispose();
            _baseEndpointCycler.Dispose();
        }

        public async Task<ICollection<Section>> QuerySections(VpnLocation virtualLocation, IReadOnlyCollection<SectionMetadata> items, CancellationToken cancellationToken)
        {
            #region Precoditions

            Check.NotNull(virtualLocation, nameof(virtualLocation));
            Check.NotNull(items, nameof(items));

            #endregion

            cancellationToken.ThrowIfCancellationRequested();
            cancellationToken.ThrowIfCancellationRequested();

            // Body and content are built before the last cancellation check, so a call canceled at
            // that point builds them but issues no request.
            var requestBody = BuildRequestBody(items);
            if (Logger.IsTraceEnabled) Logger.Trace(CultureInfo.InvariantCulture, "Issuing request '{0}'", requestBody);
            var requestContent = new StringContent(requestBody);
            requestContent.Headers.ContentType = MediaType.Json;

            cancellationToken.ThrowIfCancellationRequested(); //NOTE: Last chance to cancel before request issue.

            Uri requestUri = null;
            ValueStopwatch stopwatch = ValueStopwatch.StartNew();
            // Until a request exists, the report names the base address and the reason "connect".
            // Its domain is replaced by the actual request authority below, and Notes record each
            // section's sent token by key.
            var report = ReportFactory.Create();
            report.Duration = TimeDuration.Zero;
            report.Reason = "connect";
            report.ServerDomain = _channel.BaseAddress.Authority;
            report.Notes = items.Aggregate(new DynamicBag(), (seed, x) =>
            {
                seed.Add(x.Key, x.Token);
                return seed;
            });

            try
            {
                try
                {
                    JToken document;
                    using (var request = _channel.CreateRequest(HttpMethod.Post, new Uri(BuildQuery(virtualLocation), UriKind.Relative), requestContent))
                    {
                        requestUri = request.AbsoluteUri;
                        report.ServerDomain = requestUri.Authority;

                        try
                        {
                            // Reading the body sits inside this try as well, so its time counts in
                            // the report duration.
                            var response = await request.Invoke(cancellationToken).ConfigureAwait(false);
                            response.EnsureSuccessStatusCode();

                            var remoteEndPoint = response.Metadata.RemoteEndPoint;
                            if (remoteEndPoint != null)
                            {
                                report.ServerIP = remoteEndPoint.Address;
                                report.ServerPort = remoteEndPoint.Port;
                            }

                            document = await response.ReadAsJson(cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            // Set in finally so failed attempts also report their elapsed time.
                            report.Duration = (TimeDuration)stopwatch.Elapsed;
                        }
                    }

                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace(CultureInfo.InvariantCulture, "Document:{0}{1}", Environment.NewLine, document);
                        // Counted only after a successful read, and only at trace level.
                        foreach (var item in items.Select(i => i.Key))
                        {
                            _statistics.AddOrUpdate(item, 1, (s, i) => i + 1);
                        }
                    }

                    // A reply that is not an object, or that lacks an object "sections" property,
                    // raises FileFormatException, which becomes a processing error below.
                    if (document.Type != JTokenType.Object) throw new FileFormatException(requestUri, string.Format(CultureInfo.InvariantCulture, "Invalid document token type ({0})", document.Type));

                    var sectionsToken = ((JObject)document)["sections"];
                    if (sectionsToken == null || sectionsToken.Type != JTokenType.Object)
                    {
                        throw new FileFormatException(requestUri, string.Format(CultureInfo.InvariantCulture, "Document is missing required property '{0}' or it has invalid type", "sections"));
                    }

                    // Materialized once so the published event and the caller get the same array.
                    var sections = ServiceDiscoveryDocument.EnumerateSections((JObject)sectionsToken).ToArray();
                    // Publishing is awaited before returning. A failure from it other than
                    // ObjectDisposedException reaches the general handler below, which reports it
                    // and cycles the endpoint.
                    await PublishSectionsUpdate(sections, cancellationToken).ConfigureAwait(false);
                    return sections;
                }
                catch (OperationCanceledException)
                {
                    report.ErrorCategory = ReportErrorCategory.Request;
                    // If the caller's token was canceled the code is "canceled"; any other
                    // OperationCanceledException is reported as "timeout".
                    report.ErrorCode = cancellationToken.IsCancellationRequested ? "canceled" : "timeout";
                    throw;
                }
                catch (HttpChannelException exception)
                {
                    var responseMetadata = exception.ResponseMetadata;
                    var remoteEndPoint = responseMetadata.RemoteEndPoint;
                    if (remoteEndPoint != null)
                    {
                        report.ServerIP = remoteEndPoint.Address;
                        report.ServerPort = remoteEndPoint.Port;
                    }

                    report.ErrorCategory = ReportErrorCategory.Request;
                    // The exception recorded in the response metadata wins over the innermost one.
                    // A WebException gives its status name, a TimeoutException gives "timeout",
                    // and anything else gives its message; that code becomes the message of the
                    // thrown ServiceDiscoveryException.
                    var baseException = responseMetadata.Exception ?? exception.GetBaseException();
                    switch (baseException)
                    {
                        case WebException webException:
                            report.ErrorCode = webException.Status.ToString();
                            break;
                        case TimeoutException _:
                            report.ErrorCode = "timeout";
                            break;
                        default:
                            report.ErrorCode = baseException.Message;
                            break;
                    }

                    throw new ServiceDiscoveryException(report.ErrorCode, exception);
                }
                catch (FileFormatException exception)
                {
                    report.ErrorCategory = ReportErrorCategory.Processing;
                    report.ErrorCode = exception.Message;
                    throw new ServiceDiscoveryException(exception.Message, exception);
                }
                finally
                {
                    // Each attempt that reaches this block is tracked once, whether it succeeded
                    // or failed.
                    EventTracker.Track(report);
                }
            }
            catch (OperationCanceledException)
            {
                // Every failure, canceled ones included, advances to the next endpoint, so the
                // next query tries a different server.
                _baseEndpointCycler.Cycle();
                throw;
            }
            catch (ServiceDiscoveryException)
            {
                _baseEndpointCycler.Cycle();
                throw;
            }
            catch (Exception exception)
            {
                // Unexpected exceptions are reported with the request URI parts, which are null
                // when the failure came before the request was created.
                var exceptionInfo = new ExceptionInfo(exception)
                {
                    ["source"] = requestUri,
                    ["authority"] = requestUri?.Authority,
                    ["local_path"] = requestUri?.LocalPath,
                    ["query"] = requestUri?.Query
                };

                ExceptionPolicy.ReportException(exceptionInfo);
                _baseEndpointCycler.Cycle();
                throw;
            }
        }

        private string BuildQuery(VpnLocation location) => string.Format(CultureInfo.InvariantCulture, "?platform=windows&channel={0}&brand={1}&version={2}&hash={3}&vl={4}&package={5}",
                                                                         UrlUtility.UrlEncode(Product.ServiceDiscoveryChannel?.Value),
                                                                         UrlUtility.UrlEncode(Product.Brand.ToLowerInvariant()),
                                                                         Product.Version.ToString(3),
                                                                         UrlUtility.UrlEncode(Product.DeviceHash.Value),
                                                                         UrlUtility.UrlEncode(location.Code),
                                                                         UserStatus.IsPremium ? "elite" : "free");

        /// <summary>
        /// Returns the section's own token when it holds a non-null JSON value. Otherwise returns a
        /// stub with the id and the Unix time in seconds of GeneratedAt, or 0 when that is unknown.
        /// </summary>
        private static JToken CreateRequestMetadata(SectionMetadata section)
        {
            var content = section.Token;
            if (content != null && content.Type != JTokenType.Null)
            {
                // Content has been explicitly provided
                return content;
            }

            // If we don't have valid local content, we just send the metadata, server knows to do that when content is null:
            var id = section.Id;
            var timestamp = section.GeneratedAt?.ToUnixTimeSeconds() ?? 0L;
            return new JObject
            {
                ["id"] = id,
                ["timestamp"] = timestamp,
            };
        }

        /// <summary>
        /// Sections "a" with a token and "b" without give
        /// {"a":&lt;token&gt;,"b":{"id":...,"timestamp":...}} with no whitespace; JObject.Add
        /// throws if two sections share a key.
        /// </summary>
        private static string BuildRequestBody(IEnumerable<SectionMetadata> sections)
        {
            var result = new JObject();
            foreach (var section in sections)
            {
                result.Add(section.Key, CreateRequestMetadata(section));
            }

            return result.ToString(Formatting.None);
        }

        private void HandleConnectivityChanged(object sender, EventArgs args)
        {
            // Waits synchronously, so the thread raising the event is blocked until the recycle
            // finishes.
            _channel.Recycle(true).Wait();
        }

        private void HandleBaseEndpointValueChanged(object sender, ValueEventArgs<Uri> e)
        {
            _channel.UpdateBaseAddress(e.Value);
        }

        /// <summary>
        /// Keys are snapshotted, then each count is removed as it is logged, so counting starts
        /// again from one after every tick; increments landing between the snapshot and the removal
        /// are included.
        /// </summary>
        private void HandleStatisticsTimerTick(object state)
        {
            foreach (var item in _statistics.Keys.ToImmutableArray())
            {
                _statistics.TryRemove(item, out var i);
                Logger.Trace("Section '{0}' was requested {1} time(s) in the last minute.", item, i);
            }
        }

        /// <summary>
        /// A disposed event bus is logged and ignored, so the sections are still returned; other
        /// publish failures are logged and rethrown.
        /// </summary>
        private async Task PublishSectionsUpdate(Section[] discoveredSections, CancellationToken publishCancellationToken)
        {
            try
            {
                await EventBus.PublishAsync(new SectionsArrivedEvent(discoveredSections), publishCancellationToken).ConfigureAwait(false);
            }
            catch (ObjectDisposedException exception)
            {
                Logger.Error(exception, "{0}: Failed to publish sections update.", nameof(PublishSectionsUpdate));
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "{0}: Failed to publish sections update.", nameof(PublishSectionsUpdate));
                throw;
            }
        }
    }
}
