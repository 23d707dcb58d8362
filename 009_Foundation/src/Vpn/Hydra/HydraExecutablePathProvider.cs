/*
 * Locates the hydra executable and prepares its per-user storage directory from the
 * external-process configuration. On a 64-bit OS the 64-bit tools directory is preferred, and any
 * problem with it falls back to the 32-bit one.
 */
using System;
using System.Globalization;
using System.IO;
using Foundation.Annotations;
using Foundation.FileSystemSecurity;
using NLog;

namespace Foundation.Vpn.Hydra
{
    internal sealed class HydraExecutablePathProvider
    {
        private const string VpnToolName = "hydra.exe";
        private const string IsolatedStorageKey = "afvpn";

        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        [NotNull]
        private readonly IExtProcConfiguration _configuration;

        public HydraExecutablePathProvider([NotNull] IExtProcConfiguration extProcConfiguration)
        {
            Check.NotNull(extProcConfiguration, nameof(extProcConfiguration));

            _configuration = extProcConfiguration;
        }

        public string GetExecutablePath()
        {
            // The 64-bit path is used only when the OS is 64-bit, the directory is configured and
            // exists, and it contains hydra.exe. Each failed check is logged as a warning.
            if (Environment.Is64BitOperatingSystem && _configuration.Tools64Directory != null)
            {
                if (Directory.Exists(_configuration.Tools64Directory))
                {
                    var executablePath = Path.Combine(_configuration.Tools64Directory, VpnToolName);
                    if (File.Exists(executablePath))
                    {
                        return executablePath;
                    }

                    _logger.Warn(CultureInfo.InvariantCulture, "Tools64Directory ('{0}') is missing required file '{1}'.", _configuration.Tools64Directory, VpnToolName);
                }
                else
                {
                    _logger.Warn(CultureInfo.InvariantCulture, "Tools64Directory ('{0}') doesn't point to a valid location.", _configuration.Tools64Directory);
                }
            }

            // The 32-bit path is returned without checking that the file exists.
            return Path.Combine(_configuration.Tools32Directory, VpnToolName);
        }

        [NotNull]
        public string BuildIsolatedStoragePath()
        {
            _logger.Trace($"{nameof(BuildIsolatedStoragePath)} {nameof(IsolatedStorageKey)}: {IsolatedStorageKey}.");

            var hydraIsolatedStorageRoot = _configuration.GetOrCreateIsolatedStorageDirectory(IsolatedStorageKey);

            var info = new DirectoryInfo(hydraIsolatedStorageRoot);
            if (info.Exists)
            {
                info.EnsureCurrentUserFullAccessRights();
                return hydraIsolatedStorageRoot;
            }

            info.Create();
            return hydraIsolatedStorageRoot;
        }
    }
}
