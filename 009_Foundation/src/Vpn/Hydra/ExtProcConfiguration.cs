/*
 * Supplies directory paths for external tools and for per-key storage. The x86 and x64 tool
 * folders derive from a shared base, and storage folders sit under the path catalog's common data
 * root.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using Foundation.Annotations;
using Foundation.Common.Debugging;
using Foundation.Sdk;
using JetBrains.Annotations;
using NLog;

namespace Foundation.Vpn.Hydra
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal sealed class ExtProcConfiguration : IExtProcConfiguration
    {
        public ExtProcConfiguration([NotNull] IPathCatalog pathCatalog)
        {
            Check.NotNull(pathCatalog, nameof(pathCatalog));
            _pathCatalog = pathCatalog;
        }

        /// <summary>
        /// ToolsBase is evaluated again on each access, so the quirk value is read every time these
        /// properties are used.
        /// </summary>
        public string Tools32Directory => Path.Combine(ToolsBase, "x86");

        public string Tools64Directory => Path.Combine(ToolsBase, "x64");

        /// <summary>
        /// Only combines the root with key and logs both, and no directory is created here. For key
        /// "abc" the result is the root followed by "\abc". If key is rooted, Path.Combine returns
        /// key itself.
        /// </summary>
        public string GetOrCreateIsolatedStorageDirectory([NotNull] string key)
        {
            Check.NotNull(key, nameof(key));
            Logger.Trace(CultureInfo.InvariantCulture,
                "{0} {1}: {2}, {3}: {4}",
                new object[]
                {
                    nameof(GetOrCreateIsolatedStorageDirectory), nameof(key), key,
                    nameof(_pathCatalog.WriteRootCommonDataPath), _pathCatalog.WriteRootCommonDataPath
                });
            return Path.Combine(_pathCatalog.WriteRootCommonDataPath, key);
        }


        /// <summary>
        /// The entry assembly's folder (this assembly's where the host has no entry assembly), or the
        /// quirk ext-proc/hydra/tools. The x86 and x64 tool directories sit beneath it.
        /// </summary>
        private static string ToolsBase => Quirks.Instance["ext-proc"]["hydra"].Get<string>("tools").Value ?? Path.GetFullPath(Path.GetDirectoryName(
            (Assembly.GetEntryAssembly() ?? typeof(ExtProcConfiguration).Assembly).Location));

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IPathCatalog _pathCatalog;
    }
}
