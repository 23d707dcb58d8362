/*
 * Measures upload speed over an ndt7 WebSocket using two concurrent tasks on the same socket.
 * UploadAsync keeps sending an 8192-byte binary message and updates a shared AppInfo.
 * ReportProgressAsync receives the server's text measurements and reports each one with that same
 * AppInfo object. When the upload ends, by reaching the limit, the socket leaving Open, or the
 * 10-second timer or caller cancelling, the reporter is told to stop and then awaited.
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
    internal static class NdtUploader
    {
        public static async Task UploadTestAsync(NdtOptions options, IProgress<MeasurementData> progress, CancellationToken cancellationToken)
        {
            Check.NotNull(options, nameof(options));
            Check.NotNull(progress, nameof(progress));

            using var webSocketClient = new ClientWebSocket();

            webSocketClient.Options.AddSubProtocol(NdtParameters.WebSocketSubProtocol);

            var serverUri = NdtParameters.SelectUri(options.Server, new[] { "wss:///ndt/v7/upload", "ws:///ndt/v7/upload" });

            try
            {
                await webSocketClient.ConnectAsync(serverUri, cancellationToken).ConfigureAwait(false);

                var httpReadTimeout = TimeSpan.FromSeconds(10);

                // The timer starts after connecting and limits the whole upload, not each send.
                using var timeoutCts = new CancellationTokenSource(httpReadTimeout);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                var appInfo = new AppInfo();

                using var buffer = DisposableBuffer.Rent<byte>(NdtParameters.InitialMessageSize);

                var bufferSegment = new ArraySegment<byte>(buffer, 0, buffer.Length);

                // create upload task

                var uploadTask = UploadAsync(webSocketClient, bufferSegment, appInfo, options, linkedCts.Token);

                // A separate source stops only the reporter, so it can be cancelled without
                // touching the upload token.
                using var progressCts = new CancellationTokenSource();
                using var progressLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token, progressCts.Token);

                // create progress reporter task

                var reportProgressTask = ReportProgressAsync(webSocketClient, progress, bufferSegment, appInfo, progressLinkedCts.Token);

                try
                {
                    // await upload to complete
                    await uploadTask.ConfigureAwait(false);
                }
                finally
                {
                    // signal progress task to exit
                    progressCts.Cancel();
                }

                // await progress to stop
                await reportProgressTask.ConfigureAwait(false);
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
        /// A tick is 100 ns, so 10 ticks make one microsecond.
        /// </summary>
        private static long GetTotalMicroseconds(TimeSpan timeSpan) => timeSpan.Ticks / 10;

        /// <summary>
        /// Sends pass CancellationToken.None, so cancellation is seen only between sends. With a
        /// limit of 1,000,000 bytes, 123 sends are made, 1,007,616 bytes in all, because the limit
        /// is checked only before each send.
        /// </summary>
        private static async Task UploadAsync(ClientWebSocket webSocketClient, ArraySegment<byte> buffer, AppInfo appInfo, NdtOptions options, CancellationToken cancellationToken)
        {
            var stopwatch = new Stopwatch();

            stopwatch.Start();

            while (webSocketClient.State == WebSocketState.Open && appInfo.ByteCount < options.BandwidthUsageLimit)
            {
                cancellationToken.ThrowIfCancellationRequested();

                await webSocketClient.SendAsync(buffer, WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);

                appInfo.ByteCount += buffer.Count;
                appInfo.ElapsedMicroseconds = GetTotalMicroseconds(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// The token is checked only before each receive, and the receive itself is not
        /// cancellable. After progressCts is cancelled, the loop still waits for the next message
        /// or for the socket to leave Open.
        /// </summary>
        private static async Task ReportProgressAsync(ClientWebSocket webSocketClient, IProgress<MeasurementData> progress, ArraySegment<byte> receiveBuffer, AppInfo appInfo, CancellationToken cancellationToken)
        {
            using var messageDeserializer = new MeasurementMessageDeserializer();

            while (webSocketClient.State == WebSocketState.Open)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var receiveResult = await webSocketClient.ReceiveAsync(receiveBuffer, CancellationToken.None).ConfigureAwait(false);

                // Binary frames carry no measurement and are skipped.
                if (receiveResult.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }

                var measurementData = messageDeserializer.Deserialize(new ArraySegment<byte>(receiveBuffer.Array!, offset: 0, receiveResult.Count), !receiveResult.EndOfMessage);

                if (!receiveResult.EndOfMessage || measurementData is null)
                {
                    continue;
                }

                // The report holds a reference to the live AppInfo, not a copy, so its values keep
                // changing while the upload runs.
                measurementData.AppInfo = appInfo;
                progress.Report(measurementData);
            }
        }
    }
}
