/*
 * Runs Ookla speed tests by starting the speedtest command line tool as a child process and
 * parsing its JSON output. Server lookup runs the tool with -L and reads a single JSON line. A
 * test run reads JSON lines until the output ends, reporting each one as progress. Both calls
 * first fetch the config URL from the configuration and pass it as a quoted argument. Failures
 * come back as SpeedtestException, except cancellation, which kills the process and propagates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Debugging;
using Foundation.Common.Extensions;
using Foundation.Common.Serialization;
using Logger = NLog.ILogger;

namespace Foundation.Speedtest.Ookla
{
    internal sealed class OoklaSpeedTestExecutor : ISpeedTest
    {
        /// <summary>
        /// Executable name used when the quirks settings give no "cli" path.
        /// </summary>
        const string SpeedTestApp = "speedtest.exe";

        private readonly IOoklaConfiguration _configuration;
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The tool runs with the directory holding this assembly as its working directory.
        /// </summary>
        private static readonly string WorkingDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

        public OoklaSpeedTestExecutor(IOoklaConfiguration configuration)
        {
            Check.NotNull(configuration, nameof(configuration));

            _configuration = configuration;

            Capabilities = SpeedtestCapabilities.Ping | SpeedtestCapabilities.Jitter | SpeedtestCapabilities.PacketLoss | SpeedtestCapabilities.Servers;
            // Id 0 is the marker that RunSpeedTest treats as "let the tool choose".
            DefaultServer = new OoklaServer
            {
                Id = 0,
                Location = "Auto"
            };
        }

        public SpeedtestCapabilities Capabilities { get; }

        public ISpeedtestServer DefaultServer { get; }
        private static Process CreateSpeedTestCliProcess(string args)
        {
            // A "cli" quirk value overrides the executable; null falls back to the bundled name.
            return new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Quirks.Instance["speedtest"]["ookla"].Get<string>("cli").Value ?? SpeedTestApp,
                    Arguments = args,

                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = WorkingDir
                }
            };
        }

        private static string FormatConfigUrlArgument(Uri configUrl)
        {
            string url = configUrl?.ToString().Replace("\"", string.Empty).TrimEnd('\\') ?? string.Empty;
            return $"--config-url=\"{url}\"";
        }

        public async Task<IReadOnlyCollection<ISpeedtestServer>> GetClosestServers()
        {
            Logger.Trace(nameof(GetClosestServers));

            OoklaServerLocation serverLocationDto = null;

            Uri configUrl = await _configuration.GetConfigUrlAsync().ConfigureAwait(false);
            Logger.Debug(CultureInfo.InvariantCulture, "Config url: [{0}]", configUrl);

            try
            {
                // -L lists servers and -f json prints them as one JSON document.
                string cliArgs = $"-L -f json {FormatConfigUrlArgument(configUrl)}";
                using (Process cmdProcess = CreateSpeedTestCliProcess(cliArgs))
                {
                    if (!cmdProcess.Start())
                    {
                        throw new SpeedtestException("Unable to start process [speedtest.exe] to retrieve speedtest servers.");
                    }

                    // Only the first output line is read, so the whole server list is expected on
                    // that line.
                    string output = await cmdProcess.StandardOutput.ReadLineAsync().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(output))
                    {
                        serverLocationDto = ObjectFormatter.FromJson<OoklaServerLocation>(output);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in this block is wrapped, including the SpeedtestException raised
                // when the process fails to start.
                throw new SpeedtestException("Unable to get a list of speed test servers.", ex);
            }

            // No output or no servers section gives an empty collection rather than null.
            return (IReadOnlyCollection<ISpeedtestServer>)serverLocationDto?.Servers ?? Enumerable.Empty<ISpeedtestServer>().ToReadOnlyCollection();
        }

        public async Task<ISpeedtestResult> RunSpeedTest(ISpeedtestServer server, IProgress<ISpeedtestResult> progress, CancellationToken cancellationToken)
        {
            Logger.Trace(nameof(RunSpeedTest));

            Check.NotNull(server, nameof(server));

            Uri configUrl = await _configuration.GetConfigUrlAsync().ConfigureAwait(false);
            Logger.Debug(CultureInfo.InvariantCulture, "Config url: [{0}]", configUrl);

            // A server of another type, or the default with Id 0, adds no -s argument.
            long id = (server as OoklaServer)?.Id ?? 0;
            
            // The jsonl format prints one JSON object per line for each progress update and for
            // the final result.
            string cliArgs = $"-f jsonl {FormatConfigUrlArgument(configUrl)}";
            if (id != 0)
            {
                cliArgs = $"{cliArgs} -s {id}";
            }

            try
            {
                using (Process cmdProcess = CreateSpeedTestCliProcess(cliArgs))
                {
                    if (!cmdProcess.Start())
                    {
                        throw new SpeedtestException("Unable to start process [speedtest.exe]");
                    }

                    OoklaSpeedtestResult lastResult = null;
                    try
                    {
                        string line = string.Empty;
                        // The loop ends when the tool closes its output; each non-empty line is
                        // reported, and the last one is kept.
                        while ((line = await cmdProcess.StandardOutput.ReadLineAsync()) != null)
                        {
                            // Cancellation is checked only between lines, not while waiting for
                            // the next one.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (!String.IsNullOrEmpty(line))
                            {
                                lastResult = ObjectFormatter.FromJson<OoklaSpeedtestResult>(line);
                                progress?.Report(lastResult);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Info("Quitting SpeedTest process.");
                        // The process is killed before the exception is rethrown so that the tool
                        // does not keep running the test.
                        cmdProcess.Kill();
                        throw;
                    }

                    if (lastResult == null)
                    {
                        throw new SpeedtestException("No output");
                    }

                    // A run is complete only if its last line has type "result"; otherwise the
                    // tool stopped early.
                    if (!lastResult.IsFinal)
                    {
                        throw new SpeedtestException("Interrupted");
                    }

                    return lastResult;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SpeedtestException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SpeedtestException(ex.Message, ex);
            }
        }
    }
}
