using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Interop;
using Foundation.ExtProc.Hydra;
using Foundation.ExtProc.Hydra.ComTypes;

namespace Tests.Hydra
{
    /// <summary>
    /// What the helper does, in this process: its process is a shell that exits with the code Quit
    /// (or Exit) gives; its ITunnelManager is this object, registered in the (in-process) running
    /// object table as "sh:PID", with the ready event set. Tests then call back through Controller.
    /// </summary>
    internal sealed class FakeHelper : HydraLauncherBase, ITunnelManager, IDisposable
    {
        private readonly string _exitFile = Path.Combine(Path.GetTempPath(), "hydra-exit-" + Guid.NewGuid().ToString("N"));
        private IDisposable _registration;

        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();
        public ITunnelController Controller { get; private set; }
        /// <summary>By a handle of the test's own: AFVpn disposes the one it is given.</summary>
        public Process Process { get; private set; }
        public Exception AssignControllerFailure { get; set; }
        public Action<ITunnelController, ConcurrentQueue<string>> OnStart { get; set; } = (c, calls) =>
        {
            calls.Enqueue("Start");
            c.NotifyState(TunnelState.Connected);
        };
        public Guid SessionId { get; } = Guid.NewGuid();

        public CONNECTION_INFO ConnectionInfo { get; set; } = new CONNECTION_INFO
        {
            Connected = new[] {Host("a.example", 0, new IP_ADDR_INFO {Address = "10.0.0.1"}, new IP_ADDR_INFO {Address = 0x0A000002, State = 1, ErrorDetail = 7})},
            Failed = new[] {Host("b.example", 11001)}
        };

        public static int LoopbackIndex { get; } = NetworkInterface.GetAllNetworkInterfaces()
            .First(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback).GetIPProperties().GetIPv4Properties().Index;

        public static IP_ADDR_LIST Host(string name, int error, params IP_ADDR_INFO[] addresses) =>
            new IP_ADDR_LIST {HostName = name, DomainError = error, Addresses = addresses};

        public override Task<AFVpnConnectParameters> Launch()
        {
            var script = string.Format(CultureInfo.InvariantCulture, "-c \"while [ ! -f '{0}' ]; do sleep 0.05; done; exit $(cat '{0}')\"", _exitFile);
            var process = Process.Start(new ProcessStartInfo("/bin/sh", script) {UseShellExecute = false});
            Process = Process.GetProcessById(process.Id);
            _registration = OleAutomation.RegisterRunningObject("sh:" + process.Id, this);
            return Task.FromResult(new AFVpnConnectParameters(CreateRandomEventName(), new EventWaitHandle(true, EventResetMode.ManualReset), process, "/bin/sh"));
        }

        public override string GetIsolatedStoragePath() => Path.GetTempPath();

        public void Exit(int code, string call = "Exit ")
        {
            Calls.Enqueue(call + code);
            File.WriteAllText(_exitFile, code.ToString(CultureInfo.InvariantCulture));
        }

        public void Dispose()
        {
            _registration?.Dispose();
            Exit(0);
            Process?.WaitForExit(5000);
            File.Delete(_exitFile);
        }

        public void AssignController(ITunnelController controller) => Controller = AssignControllerFailure == null ? controller : throw AssignControllerFailure;

        public void AssignConfiguration(string configuration) => Calls.Enqueue("AssignConfiguration " + configuration);
        public void AssignInterfaceConfiguration(string local, string remote, string mask) => throw new NotSupportedException();
        public void AssignDnsAddress(string address) => throw new NotSupportedException();
        public string DebugGetConfiguration() => throw new NotSupportedException();
        public void AssignPemCertificate(string certificate) => throw new NotSupportedException();
        public void AssignIsolatedStoragePath(string path) => Calls.Enqueue("AssignIsolatedStoragePath " + path);

        public NETWORK_DEVICE_INFO InitNetworkDevice(NetworkDevice networkDevice, string[] supportedAdapters)
        {
            Calls.Enqueue("InitNetworkDevice " + string.Join(",", supportedAdapters));
            return new NETWORK_DEVICE_INFO {PrimaryAdapterIndex = (uint) LoopbackIndex, VirtualAdapterIndex = (uint) LoopbackIndex}; // the tunnel's adapter: lo
        }

        public void EnableIPLeakPrevention(bool enable) => Calls.Enqueue("EnableIPLeakPrevention " + enable);
        public void EnableAuditOutstandingSockets(bool enable) => Calls.Enqueue("EnableAuditOutstandingSockets " + enable);
        public void EnableAuditTraffic(bool enable) => Calls.Enqueue("EnableAuditTraffic " + enable);
        public void EnableDhcp(bool enable) => throw new NotSupportedException();

        public void Start() => OnStart(Controller, Calls);

        public CONNECTION_INFO QueryConnectionInfo() => ConnectionInfo;
        public TRAFFIC_COUNTERS QueryTrafficCounters() => default;
        public SOCKET_INFO[] QueryOutstandingSockets() => new SOCKET_INFO[0];
        public Guid QuerySessionId() => SessionId;
        public PROTECTED_SOCKET_INFO CreateProtectedSocket(int clientProcessId) => throw new NotSupportedException();
        public void ReleaseProtectedSocket(uint handle) => throw new NotSupportedException();

        public void Quit(int exitCode) => Exit(exitCode, "Quit ");

        public VERSION_INFO GetVersionInfo() => new VERSION_INFO {ProductVersion = new ushort[] {5, 2, 1}};

        /// <summary>sockaddr_in of 10.0.0.1:8443.</summary>
        public static readonly byte[] SockAddrV4 = {2, 0, 0x20, 0xFB, 10, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0};

        /// <summary>sockaddr_in6 of [::1]:53.</summary>
        public static readonly byte[] SockAddrV6 = {23, 0, 0, 53, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0};
    }
}
