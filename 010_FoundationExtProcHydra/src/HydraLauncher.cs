using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using ActivationContext = Foundation.Common.Interop.ActivationContext;

namespace Foundation.ExtProc.Hydra
{
    /// <summary>Starts the helper process for AFVpn.Connect(IHydraLauncher).</summary>
    public interface IHydraLauncher
    {
        /// <summary>Starts the helper with a ready event it sets once its RPC object is registered.</summary>
        Task<AFVpnConnectParameters> Launch();

        /// <summary>The folder the helper keeps its own data in.</summary>
        string GetIsolatedStoragePath();
    }

    /// <summary>What a launch hands to AFVpn, which then owns the event and the process.</summary>
    public sealed class AFVpnConnectParameters
    {
        public AFVpnConnectParameters([NotNull] string eventName, [NotNull] EventWaitHandle readyEventWaitHandle, [NotNull] Process process, [NotNull] string executable)
        {
            EventName = Check.NotEmpty(eventName, nameof(eventName));
            ReadyEventWaitHandle = Check.NotNull(readyEventWaitHandle, nameof(readyEventWaitHandle));
            Process = Check.NotNull(process, nameof(process));
            Executable = Check.NotEmpty(executable, nameof(executable));
        }

        public string EventName { get; }

        public EventWaitHandle ReadyEventWaitHandle { get; }

        public Process Process { get; }

        public string Executable { get; }

        /// <summary>A handle of the process to use instead of Process; Zero uses Process.</summary>
        public IntPtr ProcessHandle { get; set; } = IntPtr.Zero;
    }

    public abstract class HydraLauncherBase : IHydraLauncher
    {
        /// <summary>Whether a launch stays on the caller's thread instead of moving to the thread pool (MTA).</summary>
        protected static bool DisableSwitchToMTA => AFVpn.DisableSwitchToMTA;

        public abstract Task<AFVpnConnectParameters> Launch();

        public abstract string GetIsolatedStoragePath();

        /// <summary>A name for the ready event, 16 upper-case hex digits.</summary>
        protected static string CreateRandomEventName() => AFVpn.CreateRandomEventName();

        /// <summary>
        /// The helper's command line: "--rdy EVENT", "--dbg" when the quirk ext-proc/hydra/dbg is set,
        /// "--log FILE" with the log file in the logs folder, and "--sev SEVERITY" when the quirk
        /// ext-proc/hydra/log/severity is set.
        /// </summary>
        protected static IEnumerable<string> BuildDefaultArgumentsList([NotNull] string eventName, [NotNull] string logsPath)
        {
            Check.NotEmpty(eventName, nameof(eventName));
            Check.NotEmpty(logsPath, nameof(logsPath));

            var arguments = new List<string> {"--rdy " + eventName};
            if (AFVpn.DebugBreakOnStart)
            {
                arguments.Add("--dbg");
            }

            arguments.Add("--log");
            arguments.Add("\"" + Path.Combine(logsPath, "hydra.log") + "\"");

            var severity = AFVpn.QuirkContainer["log"].Get<string>("severity").Value;
            if (!string.IsNullOrWhiteSpace(severity))
            {
                arguments.Add("--sev");
                arguments.Add(severity);
            }

            return arguments;
        }
    }

    /// <summary>
    /// The registration-free COM activation of the helper's interfaces from the afvpn.manifest beside
    /// this assembly. Calls that return records or arrays (full type-library automation) are
    /// marshalled through the type library (afvpn.tlb), which their context carries besides.
    /// </summary>
    internal sealed class AFVpnContext
    {
        private readonly Lazy<ActivationContext> _context;
        private readonly Lazy<ActivationContext> _typeLibContext;

        public AFVpnContext()
        {
            var directory = Path.GetDirectoryName(typeof(AFVpnContext).Assembly.Location) ?? string.Empty;
            var manifest = Path.Combine(directory, AFVpn.TypeLibManifestFile);
            _context = new Lazy<ActivationContext>(() => ActivationContext.Create(manifest));
            _typeLibContext = new Lazy<ActivationContext>(() => ActivationContext.Create(manifest, Path.Combine(directory, AFVpn.TypeLibFile)));
        }

        /// <summary>Activates the context on this thread until the result is disposed.</summary>
        public IDisposable ActivateForRpcCall(bool fullTypeLibAutomation) => (fullTypeLibAutomation ? _typeLibContext : _context).Value.Activate();
    }
}
