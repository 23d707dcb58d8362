using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foundation.Common.Web
{
    public sealed class ChannelParameters
    {
        /// <summary>For a whole request, response body included; past it the request is cancelled.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        /// <summary>The largest response body taken, in bytes; a larger one fails the request.</summary>
        public long MaxPayloadSize { get; set; } = int.MaxValue;

        /// <summary>Sent as the Accept header when set.</summary>
        public MediaTypeHeaderValue AcceptedMediaType { get; set; }

        /// <summary>How long an unused connection to the server is kept open, when set.</summary>
        public TimeSpan? MaxIdleTime { get; set; }

        /// <summary>Decides on the server's certificate when set; else the system does.</summary>
        public Func<X509Certificate2, X509Chain, SslPolicyErrors, bool> CertificateValidator { get; set; }
    }

    public static class MediaType
    {
        public static MediaTypeHeaderValue Json => new MediaTypeHeaderValue("application/json");
    }

    /// <summary>
    /// Requests to one server, on an HttpClient. Recycle replaces the client, so later requests
    /// open new connections; the old client is disposed once its last request ends.
    /// </summary>
    public sealed class HttpChannel : IDisposable
    {
        private static readonly ConditionalWeakTable<ServicePoint, StrongBox<IPEndPoint>> RemoteEndPoints = new ConditionalWeakTable<ServicePoint, StrongBox<IPEndPoint>>();

        private readonly ChannelParameters _parameters;
        private Uri _baseAddress;
        private ClientGeneration _current;
        private bool _isDisposed;

        public HttpChannel([NotNull] Uri baseAddress, [NotNull] ChannelParameters parameters)
        {
            _parameters = Check.NotNull(parameters, nameof(parameters));
            UpdateBaseAddress(baseAddress);
            _current = new ClientGeneration(CreateClient());
        }

        public Uri BaseAddress => Volatile.Read(ref _baseAddress);

        public void UpdateBaseAddress([NotNull] Uri baseAddress)
        {
            Check.NotNull(baseAddress, nameof(baseAddress));
            if (!baseAddress.IsAbsoluteUri)
            {
                throw new ArgumentException("The base address must be absolute.", nameof(baseAddress));
            }

            if (_parameters.MaxIdleTime is TimeSpan maxIdleTime)
            {
                ServicePointManager.FindServicePoint(baseAddress).MaxIdleTime = (int) maxIdleTime.TotalMilliseconds;
            }

            Volatile.Write(ref _baseAddress, baseAddress);
        }

        /// <summary>The request goes to the relative URI resolved against the base address.</summary>
        public HttpChannelRequest CreateRequest([NotNull] HttpMethod method, [NotNull] Uri relativeUri, HttpContent content = null)
        {
            Check.NotNull(method, nameof(method));
            Check.NotNull(relativeUri, nameof(relativeUri));
            ThrowIfDisposed();

            var message = new HttpRequestMessage(method, new Uri(BaseAddress, relativeUri)) {Content = content};
            if (_parameters.AcceptedMediaType != null)
            {
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(_parameters.AcceptedMediaType.MediaType));
            }

            return new HttpChannelRequest(this, message);
        }

        /// <summary>
        /// Later requests use a new client; with cancelPendingRequests the requests in flight on the
        /// old one are cancelled, else they finish first.
        /// </summary>
        public Task Recycle(bool cancelPendingRequests)
        {
            ThrowIfDisposed();

            var old = Interlocked.Exchange(ref _current, new ClientGeneration(CreateClient()));
            if (cancelPendingRequests)
            {
                old.Client.CancelPendingRequests();
            }

            old.Release();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _current.Client.CancelPendingRequests();
            _current.Release();
        }

        internal ClientGeneration Acquire()
        {
            while (true)
            {
                ThrowIfDisposed();
                var current = Volatile.Read(ref _current);
                if (current.TryAcquire())
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The server address of the latest connection opened to the URI's host, as reported to
        /// its service point when connecting (Mono's HttpClient reports none), else the host's
        /// own address when it is one.
        /// </summary>
        internal static IPEndPoint GetRemoteEndPoint(Uri uri)
        {
            if (RemoteEndPoints.TryGetValue(ServicePointManager.FindServicePoint(uri), out var box) && box.Value != null)
            {
                return box.Value;
            }

            return IPAddress.TryParse(uri.DnsSafeHost, out var address) ? new IPEndPoint(address, uri.Port) : null;
        }

        internal static void WatchRemoteEndPoint(Uri uri)
        {
            var servicePoint = ServicePointManager.FindServicePoint(uri);
            servicePoint.BindIPEndPointDelegate = (point, remoteEndPoint, retryCount) =>
            {
                RemoteEndPoints.GetOrCreateValue(point).Value = remoteEndPoint;
                return null;
            };
        }

        private HttpClient CreateClient()
        {
            var handler = new HttpClientHandler();
            var validator = _parameters.CertificateValidator;
            if (validator != null)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => validator(certificate, chain, errors);
            }

            return new HttpClient(handler)
            {
                Timeout = _parameters.Timeout,
                MaxResponseContentBufferSize = _parameters.MaxPayloadSize > int.MaxValue ? int.MaxValue : _parameters.MaxPayloadSize
            };
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(HttpChannel));
            }
        }

        /// <summary>
        /// A client and the count of its users: the channel while it is current, and each request
        /// in flight. The last to release it disposes it.
        /// </summary>
        internal sealed class ClientGeneration
        {
            private int _users = 1;

            public ClientGeneration(HttpClient client)
            {
                Client = client;
            }

            public HttpClient Client { get; }

            public bool TryAcquire()
            {
                while (true)
                {
                    var users = Volatile.Read(ref _users);
                    if (users == 0)
                    {
                        return false;
                    }

                    if (Interlocked.CompareExchange(ref _users, users + 1, users) == users)
                    {
                        return true;
                    }
                }
            }

            public void Release()
            {
                if (Interlocked.Decrement(ref _users) == 0)
                {
                    Client.Dispose();
                }
            }
        }
    }

    public sealed class HttpChannelRequest : IDisposable
    {
        private readonly HttpChannel _channel;
        private readonly HttpRequestMessage _message;
        private HttpChannelResponse _response;

        internal HttpChannelRequest(HttpChannel channel, HttpRequestMessage message)
        {
            _channel = channel;
            _message = message;
        }

        public Uri AbsoluteUri => _message.RequestUri;

        /// <summary>
        /// Sends the request once and takes the whole response body. A failure to get a response
        /// throws HttpChannelException; cancellation and the channel's timeout throw
        /// OperationCanceledException. Any status code gives a response.
        /// </summary>
        public async Task<HttpChannelResponse> Invoke(CancellationToken cancellationToken)
        {
            if (_response != null)
            {
                throw new InvalidOperationException("The request has already been sent.");
            }

            var generation = _channel.Acquire();
            try
            {
                HttpChannel.WatchRemoteEndPoint(AbsoluteUri);
                HttpResponseMessage message;
                try
                {
                    message = await generation.Client.SendAsync(_message, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    var metadata = new ResponseMetadata(HttpChannel.GetRemoteEndPoint(AbsoluteUri), null, ex.InnerException ?? ex);
                    throw new HttpChannelException($"The request to {AbsoluteUri} failed: {ex.GetBaseException().Message}", metadata, ex);
                }

                _response = new HttpChannelResponse(message, new ResponseMetadata(HttpChannel.GetRemoteEndPoint(AbsoluteUri), message.StatusCode, null));
                return _response;
            }
            finally
            {
                generation.Release();
            }
        }

        public void Dispose()
        {
            _response?.Dispose();
            _message.Dispose();
        }
    }

    public sealed class HttpChannelResponse : IDisposable
    {
        private static readonly JsonSerializerSettings SerializerSettings = JsonSettings.Create();

        private readonly HttpResponseMessage _message;

        internal HttpChannelResponse(HttpResponseMessage message, ResponseMetadata metadata)
        {
            _message = message;
            Metadata = metadata;
        }

        public HttpStatusCode StatusCode => _message.StatusCode;

        public ResponseMetadata Metadata { get; }

        /// <summary>Throws HttpChannelException unless the status code is 2xx.</summary>
        public HttpChannelResponse EnsureSuccessStatusCode()
        {
            if (!_message.IsSuccessStatusCode)
            {
                throw new HttpChannelException($"The server answered {(int) _message.StatusCode} ({_message.ReasonPhrase}) to {_message.RequestMessage?.RequestUri}.", Metadata, null);
            }

            return this;
        }

        /// <summary>
        /// The JSON body of a 2xx response as T; [DataContract]/[DataMember] names and IsRequired
        /// are honoured.
        /// </summary>
        public async Task<T> Deserialize<T>()
        {
            EnsureSuccessStatusCode();
            var text = await _message.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(text, SerializerSettings);
        }

        public async Task<JToken> ReadAsJson(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = await _message.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JToken.Parse(text);
        }

        public void Dispose()
        {
            _message.Dispose();
        }
    }

    public sealed class ResponseMetadata
    {
        public ResponseMetadata(IPEndPoint remoteEndPoint, HttpStatusCode? statusCode, Exception exception)
        {
            RemoteEndPoint = remoteEndPoint;
            StatusCode = statusCode;
            Exception = exception;
        }

        /// <summary>The server's address, where known.</summary>
        public IPEndPoint RemoteEndPoint { get; }

        /// <summary>None when no response came.</summary>
        public HttpStatusCode? StatusCode { get; }

        /// <summary>What kept the response from coming, if anything.</summary>
        public Exception Exception { get; }
    }

    public sealed class HttpChannelException : Exception
    {
        public HttpChannelException(string message, ResponseMetadata responseMetadata, Exception innerException) : base(message, innerException)
        {
            ResponseMetadata = responseMetadata;
        }

        public ResponseMetadata ResponseMetadata { get; }
    }
}
