/*
 * Runs a bandwidth test by launching an external command-line tool and reading its standard output
 * one line at a time. Each line has the form STATE>value. ParseOutputLine folds it into a single
 * ResultBuilder, and RunSpeedTest reports the builder's result after every line. A run succeeds
 * only if the output ends with a final result. Cancelling kills the tool, and other errors surface
 * as SpeedtestException. GetClosestServers offers no servers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Debugging;
using Foundation.Common.Extensions;
using NLog;

namespace Foundation.Speedtest.Bing
{
    internal sealed class BingSpeedTestExecutor : ISpeedTest
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Passed to the tool as -INTERVAL in milliseconds; 50 ms formats as "-INTERVAL 50" under
        /// the invariant culture.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(50);

        public SpeedtestCapabilities Capabilities { get; }

        public ISpeedtestServer DefaultServer { get; } = new BingSpeedtestServer();

        private static ISpeedtestResult ParseOutputLine(string line, ResultBuilder resultBuilder)
        {
            var tokens = line.Split('>');

            if (tokens.Length < 1)
            {
                throw new SpeedtestException("Unexpected output line: " + line);
            }

            // Everything after the first '>' is joined back together, so "ERROR>a>b" gives state
            // ERROR and value "a>b", and a line with no '>' gives an empty value.
            var state = tokens[0];
            var value = string.Join(">", tokens.Skip(1));

            // PING, DOWNLOAD and UPLOAD call Reset before setting their value, while IP does not;
            // ERROR and any unknown state end the run by throwing.
            switch (state)
            {
                case "IP":
                    resultBuilder.WithIPAddress(value);
                    break;

                case "PING":
                    resultBuilder.Reset().WithPing(value);
                    break;

                case "DOWNLOAD":
                    resultBuilder.Reset().WithDownload(value);
                    break;

                case "UPLOAD":
                    resultBuilder.Reset().WithUpload(value);
                    break;

                case "DONE":
                    // DONE holds ping, download and upload separated by colons, so
                    // "DONE>12:345:67" splits into "12", "345" and "67".
                    var results = value.Split(':');
                    if (results.Length != 3)
                    {
                        throw new SpeedtestException("Unexpected DONE state content: " + value);
                    }

                    resultBuilder.Complete()
                        .WithPing(results[0])
                        .WithDownload(results[1])
                        .WithUpload(results[2]);
                    break;

                case "ERROR":
                    throw new SpeedtestException("Error occured: " + value);

                default:
                    throw new SpeedtestException("Unexpected state: " + state);
            }

            return resultBuilder.Result;
        }

        private static Process CreateSpeedTestCliProcess(TimeSpan refreshInterval)
        {
            var directory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // The tool path is the speedtest/bing "cli" quirk when that is non-null, otherwise
            // Speedtest.Cli.exe. Redirecting stdout requires UseShellExecute to be false.
            var startInfo = new ProcessStartInfo
            {
                FileName = Quirks.Instance["speedtest"]["bing"].Get<string>("cli").Value ?? "Speedtest.Cli.exe",
                Arguments = string.Format(System.Globalization.CultureInfo.InvariantCulture, "-INTERVAL {0}", refreshInterval.TotalMilliseconds),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WorkingDirectory = directory
            };

            // The process is only created here; RunSpeedTest starts it and disposes it.
            return new Process { StartInfo = startInfo };
        }

        public Task<IReadOnlyCollection<ISpeedtestServer>> GetClosestServers()
        {
            return Task.FromResult<IReadOnlyCollection<ISpeedtestServer>>(Enumerable.Empty<ISpeedtestServer>().ToReadOnlyCollection());
        }

        public async Task<ISpeedtestResult> RunSpeedTest(ISpeedtestServer server, IProgress<ISpeedtestResult>? progress, CancellationToken cancellationToken)
        {
            Logger.Trace("RunSpeedTest");

            Check.NotNull(server, nameof(server));

            try
            {
                using var cmdProcess = CreateSpeedTestCliProcess(RefreshInterval);

                if (!cmdProcess.Start())
                {
                    throw new SpeedtestException("Unable to start process.");
                }

                var resultBuilder = new ResultBuilder(server);

                try
                {
                    string? line;

                    // ReadLineAsync returns null once the tool closes its output. The token is not
                    // passed to the read, so cancellation is noticed only after the next line
                    // arrives.
                    while ((line = await cmdProcess.StandardOutput.ReadLineAsync()) is not null)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Without this check, an empty line would parse to an empty state and
                        // throw in the default case.
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        var result = ParseOutputLine(line, resultBuilder);

                        progress?.Report(result);
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Info("Quitting SpeedTest process.");

                    // The tool is killed first so it does not keep running after cancellation.
                    cmdProcess.Kill();
                    throw;
                }

                // This covers output that ended before anything marked the result final, for
                // example because the tool exited early.
                if (!resultBuilder.Result.IsFinal)
                {
                    throw new SpeedtestException("Interrupted");
                }

                return resultBuilder.Result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SpeedtestException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Any other error, such as Process.Start failing to launch the tool, is wrapped
                // with its message kept.
                throw new SpeedtestException(exception.Message, exception);
            }
        }
    }
}
