/*
 * Starts the Hydra executable as a hidden child process and returns what a caller needs to work
 * with it. Launch checks that the configured path names an existing file. Unless
 * DisableSwitchToMTA is set, it leaves the apartment thread. It then creates a named manual-reset
 * event, puts its name on the command line, and starts the process with redirected output. On
 * success the event handle and the process go into the returned AFVpnConnectParameters. On any
 * failure both are disposed before the exception is rethrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Extensions;
using Foundation.Common.Interop;
using Foundation.Common.Threading;
using Foundation.ExtProc.Hydra;
using Foundation.Sdk;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Vpn.Hydra
{
    internal sealed class DefaultHydraLauncher : HydraLauncherBase
    {
        public DefaultHydraLauncher([NotNull] HydraExecutablePathProvider pathProvider, [NotNull] IPathCatalog pathCatalog)
        {
            Check.NotNull(pathProvider, nameof(pathProvider));
            Check.NotNull(pathCatalog, nameof(pathCatalog));

            _pathProvider = pathProvider;
            _pathCatalog = pathCatalog;
        }

        public override async Task<AFVpnConnectParameters> Launch()
        {
            Logger.Trace(nameof(Launch));

            var executablePath = _pathProvider.GetExecutablePath();
            // Null, empty or whitespace-only paths fail here, before any file-system access.
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new FileNotFoundException("Hydra executable path should not be empty!", executablePath);
            }

            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException("Hydra executable file doesn't exist.", executablePath);
            }

            if (File.GetAttributes(executablePath).HasFlags(FileAttributes.Directory))
            {
                throw new FileNotFoundException("Hydra executable is not a file.", executablePath);
            }

            string eventName;
            EventWaitHandle eventHandle;

            if (!DisableSwitchToMTA)
            {
                //Before starting a new process, we have to exit an apartment environment
                await ContextEx.SwitchToThreadPool(false);
            }

            eventName = CreateRandomEventName();
            bool createdNew;
            // The event is created unsignalled and manual-reset, so once it is set it stays set
            // for every waiter until it is reset.
            eventHandle = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                eventName,
                out createdNew);

            try
            {
                var logsPath = Path.Combine(_pathCatalog.WriteRootCommonDataPath, "logs");
                var parameters = BuildDefaultArgumentsList(eventName, logsPath);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = executablePath;
                // Parameters are joined with single spaces, and no quoting is added.
                startInfo.Arguments = string.Join(" ", parameters);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;

                Logger.Debug(CultureInfo.InvariantCulture,
                    "Starting '{0}' with ['{1}'] argument(s)", executablePath, string.Join("', '", parameters));
                var process = Process.Start(startInfo);

                try
                {
                    // A null return throws inside the inner try. The inner catch then runs with
                    // nothing to dispose, and the outer catch disposes the event handle.
                    if (process == null)
                    {
                        Logger.Error("Process.Start returned null");
                        throw new ExtProcException("Failed to start the process.");
                    }

                    // Ownership of the event handle and the process passes to the returned object.
                    // Nothing here disposes them on success.
                    return new AFVpnConnectParameters(
                        eventName,
                        eventHandle,
                        process,
                        executablePath);
                }
                catch
                {
                    process?.Dispose();
                    throw;
                }
            }
            catch
            {
                eventHandle.Dispose();
                throw;
            }
        }

        public override string GetIsolatedStoragePath()
        {
            // Delegates entirely to the path provider.
            return _pathProvider.BuildIsolatedStoragePath();
        }

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly HydraExecutablePathProvider _pathProvider;
        private readonly IPathCatalog _pathCatalog;
    }
}
