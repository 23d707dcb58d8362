/*
 * Measures download speed over an ndt7 WebSocket. It counts every received byte and reports each
 * complete server measurement, stamped with client-side byte and time counts. The test ends when
 * the socket leaves the Open state, a Close message arrives, the byte limit is reached, or 13
 * seconds pass. A timeout ends quietly, while the caller's cancellation propagates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Extensions;

namespace Foundation.Speedtest.Mlab.Api
{
    internal static class NdtDownloader
    {
        public static async Task DownloadTestAsync(NdtOptions options, IProgress<MeasurementData> progress, CancellationToken cancellationToken)
        {
            Check.NotNull(options, nameof(options));
            Check.NotNull(progress, nameof(progress));

            using var webSocketClient = new ClientWebSocket();

            webSocketClient.Options.AddSubProtocol(NdtParameters.WebSocketSubProtocol);

            // The secure URL is preferred; SelectUri returns the first of these keys found in the
            // server's Urls.
            var serverUri = NdtParameters.SelectUri(options.Server, new[] { "wss:///ndt/v7/download", "ws:///ndt/v7/download" });

            try
            {
                await webSocketClient.ConnectAsync(serverUri, cancellationToken).ConfigureAwait(false);

                var httpReadTimeout = TimeSpan.FromSeconds(13);

                // The timer starts after connecting and limits the whole receive loop, not each
                // single read.
                using var timeoutCts = new CancellationTokenSource(httpReadTimeout);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                using var messageDeserializer = new MeasurementMessageDeserializer();

                var stopwatch = new Stopwatch();
                long bytesDownloaded = 0;

                // Each receive can return up to 16,777,216 bytes.
                using var buffer = DisposableBuffer.Rent<byte>(NdtParameters.MaxMessageSize);

                stopwatch.Start();

                // The limit is checked only here, so the total can overshoot by up to one receive.
                while (webSocketClient.State == WebSocketState.Open && bytesDownloaded < options.BandwidthUsageLimit)
                {
                    var receiveResult = await webSocketClient.ReceiveAsync(new ArraySegment<byte>(buffer, 0, buffer.Length), linkedCts.Token).ConfigureAwait(false);

                    // Every frame counts toward the total, including text measurement frames.
                    bytesDownloaded += receiveResult.Count;

                    switch (receiveResult.MessageType)
                    {
                        case WebSocketMessageType.Text:
                            var measurement = messageDeserializer.Deserialize(new ArraySegment<byte>(buffer, 0, receiveResult.Count), !receiveResult.EndOfMessage);

                            if (receiveResult.EndOfMessage && measurement is not null)
                            {
                                // The server's measurement gets a new AppInfo built from this
                                // client's running totals.
                                measurement.AppInfo = new AppInfo
                                {
                                    ByteCount = bytesDownloaded,
                                    ElapsedMicroseconds = GetTotalMicroseconds(stopwatch.Elapsed),
                                };

                                progress.Report(measurement);
                            }

                            break;
                        case WebSocketMessageType.Close:
                            return;
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // read timeout
            }
            catch (WebSocketException exception) when (exception.InnerException is System.Net.WebException { Status: System.Net.WebExceptionStatus.RequestCanceled })
            {
                // A WebSocket failure caused by a cancelled request is reported as cancellation
                // with the caller's token.
                throw new OperationCanceledException(cancellationToken);
            }
            catch (WebSocketException exception)
            {
                throw new SpeedtestException(exception.Message, exception);
            }
            catch (IOException exception)
            {
                throw new SpeedtestException(exception.Message, exception);
            }
        }

        /// <summary>
        /// A tick is 100 ns, so 2.5 s, which is 25,000,000 ticks, gives 2,500,000 µs.
        /// </summary>
        private static long GetTotalMicroseconds(TimeSpan timeSpan) => timeSpan.Ticks / 10;
    }
}
