/*
 * Fetches IP information over HTTP from a configurable base URI and deserializes the reply into
 * IPInformation. Lookups and channel recycles both pass through one queue view, which is created
 * from a private TaskQueue with CreateCancelPrevious. Connectivity changes reach that queue
 * through the event handler hooked up in the constructor. DisposeAsync takes things apart in three
 * steps: it disposes the queue, unhooks the event and then disposes the channel.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Debugging;
using Foundation.Common.Threading;
using Foundation.Common.Web;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Networking.Web
{
    internal sealed class IPInformationService : IIPInformationService, IAsyncDisposable
    {
        /// <summary>
        /// Relative path of the lookup. Each request joins it to the channel's base URI and adds a
        /// random query value.
        /// </summary>
        private const string BaseRequest = "win-client-ipinfo";

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private readonly INetworkEvents _networkEvents;
        private readonly HttpChannel _httpChannel;
        /// <summary>
        /// Used only by GetIPInformationAsyncPrivate, to vary the query string.
        /// </summary>
        private readonly Random _random;
        private readonly TaskQueue _taskQueue;
        private readonly ITaskQueue _cancelPreviousTaskQueue;

        public IPInformationService([NotNull] INetworkEvents networkEvents)
        {
            Check.NotNull(networkEvents, nameof(networkEvents));

            _networkEvents = networkEvents;
            // The quirk networking/ip-information/url points the service at another server.
            _httpChannel = new HttpChannel(new Uri(Quirks.Instance["networking"]["ip-information"].Get<string>("url").Value ?? "https://www.ipinfo-provider.example"), new ChannelParameters
            {
                Timeout = Timeout
            });
            _random = new Random();
            _taskQueue = new TaskQueue();
            _cancelPreviousTaskQueue = ((ITaskQueue) _taskQueue).CreateCancelPrevious();

            // Subscribed last, once the channel and queues exist, because the handler uses both.
            // DisposeAsync removes it.
            _networkEvents.ConnectivityChanged += NetworkEventsOnConnectivityChanged;
        }

        [NotNull]
        [ItemNotNull]
        public async Task<IIPInformation> GetIPInformationAsync(CancellationToken cancellationToken)
        {
            Logger.Trace("GetIPInformationAsync");
            // The lookup runs as a queued task with the caller's token, and awaiting it returns
            // the deserialized result or rethrows its exception.
            return await _cancelPreviousTaskQueue.Enqueue(GetIPInformationAsyncPrivate, cancellationToken)
                .ConfigureAwait(false);
        }

        public void Dispose()
        {
        }

        public async ValueTask DisposeAsync()
        {
            // The queue goes first, then the event hookup, so the channel is disposed only after
            // the parts that use it are gone.
            await _taskQueue.DisposeAsync().ConfigureAwait(false);
            _networkEvents.ConnectivityChanged -= NetworkEventsOnConnectivityChanged;
            _httpChannel.Dispose();
        }

        private async Task<IIPInformation> GetIPInformationAsyncPrivate(CancellationToken cancellationToken)
        {
            Logger.Trace("Requesting IP information");
            // Example: if _random.Next() returns 42, the relative URI is
            // win-client-ipinfo?random=42. Invariant culture keeps the number free of locale
            // formatting, and the changing value keeps successive URLs apart.
            var relativeUri = new Uri(
                string.Format(CultureInfo.InvariantCulture, "{0}?random={1}", BaseRequest, _random.Next()),
                UriKind.Relative);
            // The request is disposed once the response is deserialized or an exception leaves the
            // block.
            using (var request = _httpChannel.CreateRequest(HttpMethod.Get, relativeUri))
            {
                try
                {
                    var response = await request.Invoke(cancellationToken).ConfigureAwait(false);
                    var ipInformation = await response.Deserialize<IPInformation>().ConfigureAwait(false);

                    Logger.Info(CultureInfo.InvariantCulture,
                        "Received IP information. IP: {0}; CountryCode: {1}",
                        ipInformation.AddressInternal, ipInformation.CountryCode);

                    return ipInformation;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is caught ahead of the general catch, so it is logged as a
                    // cancel rather than a failure. Both paths rethrow with throw;, which keeps
                    // the original stack trace.
                    Logger.Trace("Request cancelled");
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Trace("Failed to request IP information: " + ex.Message);
                    throw;
                }
            }
        }

        private void NetworkEventsOnConnectivityChanged(object sender, EventArgs e)
        {
            Logger.Trace("NetworkEventsOnConnectivityChanged");
            // The recycle is queued rather than run here, and its task is not awaited, so whatever
            // raised the event does not wait for it.
            _cancelPreviousTaskQueue.Enqueue(() =>
            {
                Logger.Trace("Recycling _httpChannel");
                return _httpChannel.Recycle(true);
            });
        }
    }
}
